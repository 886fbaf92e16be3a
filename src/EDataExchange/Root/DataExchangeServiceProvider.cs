/*
 * Holds one process-wide instance, created during the type's static initialization, that hands out
 * a standard-error logger, so every caller of the global property shares that logger.
 */
using DataExchange.Interfaces;

namespace DataExchange.Root
{
	/// <summary>
	/// Provides the global data exchange services
	/// </summary>
	public class DataExchangeServiceProvider
	{
		private static readonly DataExchangeServiceProvider globalDataExchangeService = new DataExchangeServiceProvider();

		private readonly IDataExchangeLogger dataExchangeLogger = new StandardErrorLogger();

		public static DataExchangeServiceProvider GlobalDataExchangeService
		{
			get { return globalDataExchangeService; }
		}

		public IDataExchangeLogger DataExchangeLogger
		{
			get { return dataExchangeLogger; }
		}
	}
}
