/*
 * Adds one of three status messages to the connector settings item in the Content Editor: API key
 * missing, invalid or ready. The local key is checked first, so an empty local key shows the
 * missing message even when a remote key exists. Otherwise the remote configuration's ApiKeyValid
 * chooses between ready and invalid.
 */
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Services;
using Sitecore.Data;
using Sitecore.Data.Managers;
using Sitecore.Pipelines.GetContentEditorWarnings;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Pipelines.GetContentEditorWarnings;

public class IntegrationServiceInfo
{
    public void Process(GetContentEditorWarningsArgs args)
    {
        if (args?.Item is null)
        {
            return;
        }

        var template = TemplateManager.GetTemplate(args.Item);
        // Uses the same connector settings template ID as CspHeaderWarning; items of other
        // templates get no message.
        if (!template.DescendsFromOrEquals(new ID("{87F9486C-B6F2-49D9-9AF5-80A82A2D4919}")))
        {
            return;
        }

        if (string.IsNullOrEmpty(ServiceLocator.ConnectorConfigurationService.GetLocalApiKey()))
        {
            MissingApiKey(args);
            return;
        }

        if (ServiceLocator.ConnectorConfigurationService.Configuration.ApiKeyValid)
        {
            ValidApiKey(args);
            return;
        }

        InvalidApiKey(args);
    }

    private void MissingApiKey(GetContentEditorWarningsArgs args)
    {
        var warning = args.Add();
        warning.Title = @"<span style=""font-size: 15px"">Lumen Connector Hub subscription is required</span>";
        warning.Text = @"<br>
The Bynder DAM Connector requires a Lumen Connector Hub subscription.<br>
You can create and manage your subscription at <a href=""https://portal.connector-portal.example"" style=""text-decoration: underline"" target=""_blank"">https://portal.connector-portal.example</a>.<br>
<br><span style=""font - weight: bold"">Enter your Lumen Connector Hub API key in the field below to start using the Bynder DAM Connector.</span>
";
    }

    /// <summary>
    /// Reached when a local key exists but the remote configuration holds no API key.
    /// </summary>
    private void InvalidApiKey(GetContentEditorWarningsArgs args)
    {
        var warning = args.Add();
        warning.Title = @"<span style=""font-size: 15px"">Lumen Connector Hub API key is invalid!</span>";
        warning.Text = @"<br>
The Bynder DAM Connector requires a Lumen Connector Hub subscription.<br>
The API key you have configured is either invalid or has expired.<br>
You can manage your subscription at <a href=""https://portal.connector-portal.example"" style=""text-decoration: underline"" target=""_blank"">https://portal.connector-portal.example</a>.<br>
";
    }

    /// <summary>
    /// The only one of the three messages that sets Icon, marking the ready state as information
    /// rather than a warning.
    /// </summary>
    private void ValidApiKey(GetContentEditorWarningsArgs args)
    {
        var warning = args.Add();
        warning.Title = @"<span style =""font-size: 15px"">Your Bynder DAM Connector is ready for use!</span>";
        warning.Text = @"<br>
You can easily manage your Bynder DAM Connector settings on the Lumen Connector Hub portal.<br>
Log into the portal at <a href=""https://portal.connector-portal.example"" style=""text-decoration: underline"" target=""_blank"">https://portal.connector-portal.example</a>.
";
        warning.Icon = "/sitecore/shell/themes/standard/Images/information.png";
    }
}
