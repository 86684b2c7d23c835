/*
 * Content Editor warning step that tells users on the connector settings item when the
 * Content-Security-Policy header check fails. Process returns early unless there is an item, a
 * valid API key and a portal URL, the HideCspWarning field is not "1", and CSP validation fails.
 * Only then does it check the item's template. The message offers either an inline script that
 * calls a web.config updater page or, on XM Cloud, instructions to patch the build.
 */
using System.Diagnostics.CodeAnalysis;
using System.Web;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Services;
using Sitecore.Data;
using Sitecore.Data.Managers;
using Sitecore.Pipelines.GetContentEditorWarnings;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Pipelines.GetContentEditorWarnings;

public class CspHeaderWarning
{
    private const string ConnectorSettingsTemplateId = "{87F9486C-B6F2-49D9-9AF5-80A82A2D4919}";
    /// <summary>
    /// The script is flattened to one line, and its double quotes are swapped for single quotes so
    /// it fits inside a double-quoted onclick attribute. The return false stops the "#" link from
    /// navigating.
    /// </summary>
    [SuppressMessage("ReSharper", "StringLiteralTypo")]
    private readonly string patchScript = @"
jQuery.ajax(""/sitecore/shell/Alteza/WebConfigUpdater.aspx"").done((data) => {
  if (data.Success) {
    alert(""Successfully patched web.config.\nReloading the editor."");
    location.reload();
  }
  else {
    alert(data.Message);
  }
});
return false;
".Replace("\n", "").Replace("\r", "").Replace("  ", "").Replace("\"", "'");
    /// <summary>
    /// Filled with Replace rather than string.Format because the text contains literal braces in
    /// the postEvent call, which Format would reject.
    /// </summary>
    private readonly string infoText = @"<br>
Your <em>web.config</em> does not contain the appropiate Content-Security-Policy header configuration.<br>
Without this, the Bynder DAM Connector will not function properly.<br>
If your CSP headers are controlled by an external source such as a load balancer, this may be a false positive or you may need to update the configuration elsewhere.<br>
Consult the <a href=""https://docs.connector-portal.example"" style=""text-decoration: underline"" target=""_blank"">documentation</a> for more information.<br>
{0}
<a href=""javascript:scForm.postEvent(this,{type:''},'alteza:apikey:hidecspwarning(1)')"" style=""text-decoration: underline"">[Ignore and hide this warning]</a>
        ";
    private readonly string onPremInfo =
        @"<br><span style=""font-weight: bold"">Would you like to run a script that attempts to automatically fix this problem?<br><a href=""#"" onclick=""{0}"" style=""text-decoration: underline; color: #000"">[yes, run the script and recycle application pool]</a></span><br><br>";
    private readonly string xmCloudInfo =
        @"<br><span style=""font-weight: bold"">Because you are running on Sitecore XM Cloud, we cannot automate this task for you.<br>You must incorporate a web.config patch into your build process to update the Content-Security-Policy header configuration.</span><br><br>";
    private const string InfoTitle = @"<span style=""font-size: 15px"">Content-Security-Policy headers are not properly configured!</span>";

    public void Process(GetContentEditorWarningsArgs args)
    {
        if (args?.Item is null)
        {
            return;
        }

        var config = ServiceLocator.ConnectorConfigurationService.Configuration;
        if (!config.ApiKeyValid)
        {
            return;
        }

        if (string.IsNullOrEmpty(config.Remote.Bynder.PortalUrl))
        {
            return;
        }
            
        if (config.ConnectorSettingsItem["HideCspWarning"] == "1")
        {
            return;
        }
            
        if (ServiceLocator.ConnectorConfigurationService.ValidateCspHeaderConfig())
        {
            return;
        }

        // The template lookup runs only after every other condition has passed.
        var template = TemplateManager.GetTemplate(args.Item);
        if (template.DescendsFromOrEquals(new ID(ConnectorSettingsTemplateId)))
        {
            var scriptAdjusted = onPremInfo.Replace("{0}", patchScript);
            var text = infoText;
            // XM Cloud gets build instructions because the updater script is not offered there.
            // Elsewhere the placeholder receives the on-premises offer with the script embedded.
            if (ServiceLocator.ConnectorConfigurationService.Configuration.Local.IsXmCloud())
            {
                text = text.Replace("{0}", xmCloudInfo);
            }
            else
            {
                text = text.Replace("{0}", scriptAdjusted);
            }

            var warning = args.Add();
            warning.Title = InfoTitle;
            warning.Text = text;
        }
    }
}
