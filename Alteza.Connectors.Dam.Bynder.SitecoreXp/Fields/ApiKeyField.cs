/*
 * A Content Editor text field that responds to two Sheer messages: one reloads the connector
 * configuration, the other writes a flag on the connector settings item that hides a CSP warning.
 * HandleMessage filters incoming messages and starts a client pipeline that runs the matching
 * protected method. Both methods finish by asking the editor to reload the current item, whose ID
 * is cut out of the control attributes. The configuration they read and change is held by the
 * injected configuration service.
 */
using System;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Services;
using Sitecore.Pipelines;
using Sitecore.Security.Accounts;
using Sitecore.Shell.Applications.ContentEditor;
using Sitecore.Web.UI.Sheer;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Fields
{
    public class ApiKeyField : Text
    {
        public string ItemID { get; set; }

        public IConnectorConfigurationService ConfigurationService { get; set; }

        public ApiKeyField() : this(ServiceLocator.ConnectorConfigurationService)
        {
        }

        public ApiKeyField(IConnectorConfigurationService connectorConfigurationService)
        {
            ConfigurationService = connectorConfigurationService;
        }

        public override void HandleMessage(Sitecore.Web.UI.Sheer.Message message)
        {
            base.HandleMessage(message);
            // The hide-warning message is accepted from any sender while the API key is valid.
            // Otherwise a message must carry this control's id, and then either message name
            // passes whatever the key state.
            if ((ConfigurationService.Configuration.ApiKeyValid && message.Name == "alteza:apikey:hidecspwarning") || (message["id"] == ID && !string.IsNullOrWhiteSpace(message.Name)))
            {
                switch (message.Name)
                {
                    case "alteza:apikey:reload":
                    {
                        Sitecore.Context.ClientPage.Start(this, nameof(ReloadConfiguration));
                        break;
                    }
                    case "alteza:apikey:hidecspwarning":
                    {
                        Sitecore.Context.ClientPage.Start(this, nameof(HideCspWarning));
                        break;
                    }
                }
            }
        }

        protected void ReloadConfiguration(ClientPipelineArgs args)
        {
            ConfigurationService.LoadConfiguration();
            SheerResponse.Alert("Configuration has been reloaded.");
            // Reloading the item makes the editor re-render its fields with the newly loaded
            // configuration.
            Sitecore.Context.ClientPage.SendMessage(this, $"item:load(id={GetItemId()})");
        }

        protected void HideCspWarning(ClientPipelineArgs args)
        {
            // Without a settings item there is nowhere to store the flag, so the editor is not
            // reloaded either.
            if (ConfigurationService.Configuration.ConnectorSettingsItem == null)
            {
                return;
            }

            // Security is disabled so the settings item can be written whatever the current user's
            // rights.
            using (new Sitecore.SecurityModel.SecurityDisabler())
            {
                ConfigurationService.Configuration.ConnectorSettingsItem.Editing.BeginEdit();
                ConfigurationService.Configuration.ConnectorSettingsItem["HideCspWarning"] = "1";
                ConfigurationService.Configuration.ConnectorSettingsItem.Editing.EndEdit();
            }

            Sitecore.Context.ClientPage.SendMessage(this, $"item:load(id={GetItemId()})");
        }

        private string GetItemId()
        {
            // Expects "//master/" followed by a braced GUID, which is 38 characters, for example
            // "{0DE95AE4-41AB-4D01-9EB0-67441B7C2450}"; the 9 skips the marker itself.
            return ControlAttributes.Substring(ControlAttributes.IndexOf("//master/", StringComparison.Ordinal) + 9, 38);
        }
    }
}
