/*
 * A general-link field for the Content Editor with two extra commands: picking a DAM asset in a
 * modal selector, and inserting an external link without losing the data stored in the link's
 * CDATA. HandleMessage routes commands addressed to this control into Sheer client pipelines,
 * which call SelectSingleFile or InsertExternalLink by name. Each pipeline method runs once to
 * open a dialog and runs again on postback to handle the result. The stored value is link XML
 * whose CDATA holds the raw JSON selection.
 */
using System.Collections.Specialized;
using System.Linq;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Extensions;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Models;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Services;
using Newtonsoft.Json;
using Sitecore.Data;
using Sitecore.Diagnostics;
using Sitecore.Shell.Applications.ContentEditor;
using Sitecore.Web.UI.HtmlControls;
using Sitecore.Web.UI.Sheer;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Fields;

public class AssetSelectorGeneralLinkSearchField : BucketLink
{
    public IConnectorConfigurationService ConfigurationService { get; set; }

    /// <summary>
    /// Lets the field be created without arguments while still taking its configuration service
    /// from ServiceLocator.
    /// </summary>
    public AssetSelectorGeneralLinkSearchField() : this(ServiceLocator.ConnectorConfigurationService)
    {
    }

    public AssetSelectorGeneralLinkSearchField(IConnectorConfigurationService connectorConfigurationService)
    {
        ConfigurationService = connectorConfigurationService;
    }

    public override void HandleMessage(Message message)
    {
        base.HandleMessage(message);

        // Base handling has already run, so standard link commands still work. This check ignores
        // messages for other field controls, unnamed messages, and both custom commands while the
        // API key is invalid.
        if (message["id"] != ID ||
            string.IsNullOrWhiteSpace(message.Name) ||
            !ConfigurationService.Configuration.ApiKeyValid
           )
        {
            return;
        }

        switch (message.Name)
        {
            case "alteza:link:insertdamlink":
                Sitecore.Context.ClientPage.Start(this, "SelectSingleFile");
                break;
            case "alteza:link:externallink":
                Sitecore.Context.ClientPage.Start(this, "InsertExternalLink");
                break;
        }
    }

    /// <summary>
    /// The first call opens the selector for a single file, passing this field's ID and the type
    /// "link" so field-specific configuration applies. The postback call processes the JSON the
    /// dialog returns.
    /// </summary>
    protected void SelectSingleFile(ClientPipelineArgs args)
    {
        if (args.IsPostBack)
        {
            ProcessAssetSelectorResult(args);
        }
        else
        {
            var url = Sitecore.UIUtil.GetUri("/AssetSelector/AssetSelector.aspx");
            url += ConfigurationService.Configuration.GetAssetSelectorParameters(
                null,
                null,
                AssetSelectorMode.SingleSelectFile.ToString(),
                null,
                null,
                null,
                null,
                null,
                GetFieldId(),
                "link");
            SheerResponse.ShowModalDialog(new ModalDialogOptions(url)
            {
                Header = "Asset Selector",
                Width = "1250",
                Height = "800",
                Response = true
            });
            args.WaitForPostBack();
        }
    }

    protected void InsertExternalLink(ClientPipelineArgs args)
    {
        // Call sitecore.net LinkField base with overriden method
        var parameters = new NameValueCollection
        {
            { "url", "/sitecore/shell/Applications/Dialogs/External link.aspx" },
            { "height", "425" }
        };
        Sitecore.Context.ClientPage.Start(this, "InsertLinkOverride", parameters);
    }

    protected void InsertLinkOverride(ClientPipelineArgs args)
    {
        // Read before InsertLink so that the CDATA payload of the old value is still available
        // after the dialog result is applied.
        var value = GetValue();
        InsertLink(args);

        // Fix problem where dialog loses cdata and description
        if (args.IsPostBack && !string.IsNullOrEmpty(args.Result) && args.Result != "undefined" && value.Contains("<![CDATA["))
        {
            var result = new XmlValue(args.Result, "link");
            var current = new XmlValue(value, "link");
            var cdata = current.Xml.InnerText;
            // Turns the self-closing element from the dialog into one that carries the old CDATA.
            // For example, <link ... /> becomes <link ...><![CDATA[old JSON]]></link>.
            var newXmlValue = result.ToString().Replace("/>", $"><![CDATA[{cdata}]]></link>");
            SetValue(newXmlValue);
            SetModified();
        }
    }

    protected void ProcessAssetSelectorResult(ClientPipelineArgs args)
    {
        // Skips when the dialog returned nothing or returned the value already stored. A selection
        // with no asset or no file leaves the field unchanged.
        if (args.HasResult && !Value.Equals(args.Result))
        {
            var selection = JsonConvert.DeserializeObject<Api.Dam.Bynder.Models.Assets.AssetSelection>(args.Result);
            var asset = selection?.Assets?.FirstOrDefault();
            var assetFile = selection?.File;
            
            if (asset == null || assetFile == null)
            {
                return;
            }

            // The asset name, file URL and description fill the link attributes. The full JSON
            // goes into CDATA, which InsertLinkOverride carries over on later external-link edits.
            var value =
                $"<link text=\"{asset.Name.RemoveInvalidXmlChars()}\" linktype=\"external\" url=\"{assetFile.Url.EscapeInvalidXmlChars()}\" title=\"{asset.Description.RemoveInvalidXmlChars()}\"><![CDATA[{args.Result}]]></link>";

            SetValue(value);
            SetModified();
        }
    }

    protected override void DoRender(System.Web.UI.HtmlTextWriter output)
    {
        if (!ConfigurationService.Configuration.ApiKeyValid)
        {
            output.Write(
                "<div style=\"color: #cc0000; background: #fbc200; font-weight: bold; padding: 5px;\">API key for <em>Bynder DAM Connector for Sitecore XP</em> is missing or has expired.</div>");
        }
        else
        {
            base.DoRender(output);
        }
    }

    private string GetFieldId()
    {
        if (ControlAttributes.IndexOf("fld=") == -1)
        {
            return null;
        }
        // Takes the 38 characters after "fld=", the length of a braced GUID. A null ID makes the
        // configuration fall back to the global link settings.
        return ControlAttributes.Substring(ControlAttributes.IndexOf("fld=") + 4, 38);
    }
}
