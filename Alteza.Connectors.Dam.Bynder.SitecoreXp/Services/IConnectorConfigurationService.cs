/*
 * Connector configuration contract: the loaded configuration, a load call, a first-run check and
 * setter, the local API key, and a CSP header check.
 */
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Models.Configuration;
using System;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Services
{
    public interface IConnectorConfigurationService
    {
        ConnectorConfiguration Configuration { get; }
        void LoadConfiguration();
        bool IsFirstRun();
        void SetFirstRun();
        String GetLocalApiKey();
        bool ValidateCspHeaderConfig();
    }
}
