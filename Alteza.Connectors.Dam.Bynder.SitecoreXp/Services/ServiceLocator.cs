/*
 * Creates the connector's configuration and logging services lazily, each once under its own lock,
 * and builds a new asset tracker service on every access.
 */
using Alteza.Connectors.Dam.Bynder.Common;
using Alteza.Connectors.Dam.Bynder.Common.Services.AssetTracker;
using Alteza.Connectors.Dam.Bynder.Common.Services.Configuration;
using Alteza.Connectors.Dam.Bynder.Common.Services.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Services
{
    public static class ServiceLocator
    {
		private static volatile IConnectorConfigurationService connectorConfigurationService;
		private static volatile ILoggingService loggingService;
		private static object lockConfiguration = new object();
		private static object lockLogging = new object();

		public static IConnectorConfigurationService ConnectorConfigurationService
		{
			get
			{
				lock (lockConfiguration)
				{
					// Building the configuration service loads the whole configuration and also
					// takes the logging lock; if it throws, the field stays null and the next
					// access tries again.
					return connectorConfigurationService ?? (connectorConfigurationService = new ConnectorConfigurationService(LoggingService, new ConfigurationApiService(LoggingService)));
				}
			}
		}

		public static ILoggingService LoggingService
		{
			get
			{
				lock (lockLogging)
				{
					return loggingService ?? (loggingService = new SitecoreLoggingService(new LoggingApiService(loggingService)));
				}
			}
		}

        public static IAssetTrackerService AssetTrackerService
        {
            get
            {
                // Not cached: each access returns a new instance that shares the cached services.
                return new AssetTrackerService(LoggingService, ConnectorConfigurationService, new AssetTrackerApiService(LoggingService));
            }
        }
    }
}
