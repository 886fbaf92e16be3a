/*
 * Both levels write one standard-error line: the level, the sender's full type name in brackets,
 * then the message.
 */
using System;
using DataExchange.Interfaces;

namespace DataExchange.Root
{
	/// <summary>
	/// Writes log entries to standard error
	/// </summary>
	public class StandardErrorLogger : IDataExchangeLogger
	{
		public void LogError(object sender, string message)
		{
			Log("Error", sender, message);
		}
		public void LogWarning(object sender, string message)
		{
			Log("Warning", sender, message);
		}

		private void Log(string level, object sender, string message)
		{
			// The sender must not be null, since GetType is called on it.
			Console.Error.WriteLine(level + " [" + sender.GetType().FullName + "] " + message);
		}
	}
}
