/*
 * Serves a JavaScript response that reports whether this is the connector's first run and gives
 * the settings item ID, then clears the flag.
 */
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Services;
using System;
using System.Web;
using System.Web.UI;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.sitecore.shell.Alteza
{
    public class FirstRunCheck : Page
    {
        protected string IsFirstRun { get; private set; }
        protected string ConnectorSettingsItemId { get; private set; }

        protected override void OnPreLoad(EventArgs e)
        {
            Response.ContentType = "text/javascript";
            var isFirstRun = ServiceLocator.ConnectorConfigurationService?.IsFirstRun() ?? false;
            // Lowercased so the value reads as true or false in JavaScript.
            IsFirstRun = isFirstRun.ToString().ToLower();
            ConnectorSettingsItemId = ServiceLocator.ConnectorConfigurationService?.Configuration?.Local?.ConnectorSettingsItemId;
        }

        protected override void OnLoadComplete(EventArgs e)
        {
            // Runs after the flag was read in OnPreLoad, so only the first request sees true.
            ServiceLocator.ConnectorConfigurationService?.SetFirstRun();
        }
    }
}
