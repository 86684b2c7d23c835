/*
 * Initialize pipeline step that reads the connector configuration service at startup and discards
 * the value, so any work its getter does runs then.
 */
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Services;
using Sitecore.Pipelines;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Pipelines.Initialize
{
    public class LoadConfiguration
    {
        public void Process(PipelineArgs args)
        {
            var configuration = ServiceLocator.ConnectorConfigurationService;
        }
    }
}
