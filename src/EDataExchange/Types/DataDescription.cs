namespace DataExchange.Types
{
	/// <summary>
	/// Describes the data of a data exchange task by its settings strings
	/// </summary>
	public class DataDescription
	{
		private string providerInfo;
		private string dataInfo;
		private string taskInfo;
		private string identifier;

		public string ProviderInfo
		{
			get { return providerInfo; }
			set { providerInfo = value; }
		}
		public string DataInfo
		{
			get { return dataInfo; }
			set { dataInfo = value; }
		}
		public string TaskInfo
		{
			get { return taskInfo; }
			set { taskInfo = value; }
		}
		public string Identifier
		{
			get { return identifier; }
			set { identifier = value; }
		}
	}
}
