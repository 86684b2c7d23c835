/*
 * Adds Content Editor warnings when an item based on the connector settings template is opened and
 * the remote connector configuration is incomplete or its credentials fail. Process reads the
 * shared configuration from ServiceLocator. It returns silently unless the API key is valid and
 * the item's template matches. It then runs three checks in a fixed order and stops at the first
 * that fails, so each call adds at most one warning. Each private helper appends one warning with
 * an HTML title and body to the pipeline args.
 */
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Models.Configuration;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Services;
using Sitecore.Data;
using Sitecore.Data.Managers;
using Sitecore.Diagnostics;
using Sitecore.Pipelines.GetContentEditorWarnings;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Pipelines.GetContentEditorWarnings
{
    public class ConfigurationWarning
    {
        /// <summary>
        /// Compared with DescendsFromOrEquals, so items on this template or on any template
        /// inheriting from it get the checks.
        /// </summary>
        private const string ConnectorSettingsTemplateId = "{87F9486C-B6F2-49D9-9AF5-80A82A2D4919}";

        public void Process(GetContentEditorWarningsArgs args)
        {
            // Null args, or args without an item, add no warning.
            if (args?.Item == null) return;
            var configuration = ServiceLocator.ConnectorConfigurationService.Configuration;
            // With an invalid API key none of the checks below run, so no configuration warning is
            // shown at all.
            if (!configuration.ApiKeyValid)
            {
                return;
            }

            // The item's template is looked up so that inheritance, not just the item's own
            // template ID, decides whether the checks apply.
            var template = TemplateManager.GetTemplate(args.Item);
            if (!template.DescendsFromOrEquals(new ID(ConnectorSettingsTemplateId)))
            {
                return;
            }

            // A missing portal URL is reported on its own, and the credential checks are skipped
            // until it is set.
            if (string.IsNullOrEmpty(configuration.Remote.Bynder.PortalUrl))
            {
                MissingPortalUrl(args);
                return;
            }

            // Client ID and secret are only required when the asset selector's Dam value equals
            // the literal here. Both operands of | are evaluated, and either one being empty is
            // enough to warn.
            if (configuration.Remote.Bynder.AssetSelector.Dam == "bynder" && (string.IsNullOrEmpty(configuration.Remote.Bynder.ClientId) | string.IsNullOrEmpty(configuration.Remote.Bynder.ClientSecret)))
            {
                MissingClientCredentials(args);
                return;
            }
            // Reached with both credentials set, or with any other Dam value; only then is the
            // validity flag consulted.
            if (!configuration.OAuth2CredentialsValid)
            {
                InvalidClientCredentials(args);
            }
        }
        
        private void MissingPortalUrl(GetContentEditorWarningsArgs args)
        {
            var warning = args.Add();
            warning.Title = "<span style=\"font-size: 15px\">Bynder Portal URL not configured</span>";
            warning.Text = @"<br>
There is no Bynder Portal URL configured for your subscription in the Fabrikam Connector Hub portal.<br>
You can manage this by logging in at <a href=""https://bynder.fabrikam.example"" style=""text-decoration: underline"" target=""_blank"">https://bynder.fabrikam.example</a>.<br>
<br>Consult the <a href=""https://docs.bynder.fabrikam.example"" style=""text-decoration: underline"" target=""_blank"">documentation</a> for more information.
";
        }

        private void MissingClientCredentials(GetContentEditorWarningsArgs args)
        {
            var warning = args.Add();
            warning.Title = "<span style=\"font-size: 15px\">Bynder OAuth2 client credentials not configured</span>";
            warning.Text = @"<br>
There are no OAuth2 client credentials configured for your subscription in the Fabrikam Connector Hub portal.<br>
You can manage this by logging in at <a href=""https://bynder.fabrikam.example"" style=""text-decoration: underline"" target=""_blank"">https://bynder.fabrikam.example</a>.<br>
<br>Failure to provide valid credentials may result in the Bynder DAM Connector not being fully functional.<br>
Consult the <a href=""https://docs.bynder.fabrikam.example"" style=""text-decoration: underline"" target=""_blank"">documentation</a> for more information.
";
        }
        
        private void InvalidClientCredentials(GetContentEditorWarningsArgs args)
        {
            var warning = args.Add();
            warning.Title = "<span style=\"font-size: 15px\">Bynder OAuth2 client credentials are invalid</span>";
            warning.Text = @"<br>
The OAuth2 client credentials configured for your subscription in the Fabrikam Connector Hub portal seem to be invalid (an error occurred while trying to authenticate with these credentials).<br>
You can manage this by logging in at <a href=""https://bynder.fabrikam.example"" style=""text-decoration: underline"" target=""_blank"">https://bynder.fabrikam.example</a>.<br>
<br>Failure to provide valid credentials will result in the Bynder DAM Connector not being fully functional.<br>
Consult the <a href=""https://docs.bynder.fabrikam.example"" style=""text-decoration: underline"" target=""_blank"">documentation</a> for more information.
";
        }
    }
}
