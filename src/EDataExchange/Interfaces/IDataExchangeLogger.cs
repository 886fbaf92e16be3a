/*
 * Logging contract that takes the reporting object and a message, at error or warning level.
 */
namespace DataExchange.Interfaces
{
	public interface IDataExchangeLogger
	{
		void LogError(object sender, string message);
		void LogWarning(object sender, string message);
	}
}
