/*
 * Code-behind for a page served as JavaScript that exposes the connector configuration, captured
 * at construction from the service locator.
 */
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Models.Configuration;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Services;
using System;
using System.Web;
using System.Web.UI;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.sitecore.shell.Controls.Rich_Text_Editor.Alteza
{
    public class ConfigurableFile : Page
    {
        public ConnectorConfiguration Configuration { get; }

        public ConfigurableFile() :
            this(ServiceLocator.ConnectorConfigurationService)
        {
        }

        public ConfigurableFile(IConnectorConfigurationService configuration)
        {
            // Holds the object that is current at construction; a later LoadConfiguration call
            // replaces the service's object and is not seen here.
            Configuration = configuration.Configuration;
        }

        protected override void OnPreLoad(EventArgs e)
        {
            Response.ContentType = "text/javascript";
        }

    }
}
