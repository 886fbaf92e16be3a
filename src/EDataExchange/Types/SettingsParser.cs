using System;
using System.Configuration;
using System.Globalization;

namespace DataExchange.Types
{
	public static class SettingsParser
	{
		/// <summary>
		/// returns the value of the key from the program's appSettings or the default value when the key is absent
		/// </summary>
		public static T GetAppSetting<T>(string key, T defaultValue)
		{
			T result = defaultValue;
			string value = ConfigurationManager.AppSettings[key];
			if (value != null)
			{
				result = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
			}
			return result;
		}

		/// <summary>
		/// returns the value of the name in a "Name=Value;Name=Value" settings string or null when it is absent
		/// </summary>
		public static string GetSetting(string settings, string name)
		{
			string result = null;
			if (settings != null)
			{
				foreach (string pair in settings.Split(';'))
				{
					int idx = pair.IndexOf('=');
					if (idx >= 0
						&& string.Equals(pair.Substring(0, idx).Trim(), name, StringComparison.OrdinalIgnoreCase))
					{
						result = pair.Substring(idx + 1).Trim();
						break;
					}
				}
			}
			return result;
		}
	}
}
