/*
 * A General Link field for the Content Editor that adds two ways to set a link. One picks a file
 * from the Bynder asset selector; the other opens Sitecore's external link dialog. HandleMessage
 * starts a client pipeline for either message, but only for this control and only while the API
 * key is valid. A DAM pick is stored as an external link whose CDATA body holds the selector's
 * JSON result. When the link is edited through the external link dialog, InsertLinkOverride copies
 * that JSON into the new link. While the key is invalid, DoRender shows a warning banner instead
 * of the field.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Web.UI;
using Alteza.Api.Dam.Bynder.Models.Assets;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Extensions;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Models;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Services;
using Newtonsoft.Json;
using Sitecore.Pipelines;
using Sitecore.Shell.Applications.ContentEditor;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Fields
{
    public class AssetSelectorGeneralLinkField : Link
    {
        public IConnectorConfigurationService ConfigurationService { get; set; }

        public AssetSelectorGeneralLinkField() : this(ServiceLocator.ConnectorConfigurationService)
        {
        }

        public AssetSelectorGeneralLinkField(IConnectorConfigurationService connectorConfigurationService)
        {
            ConfigurationService = connectorConfigurationService;
        }

        public override void HandleMessage(Sitecore.Web.UI.Sheer.Message message)
        {
            base.HandleMessage(message);
            if (message["id"] != ID || string.IsNullOrWhiteSpace(message.Name) || !ConfigurationService.Configuration.ApiKeyValid)
            {
                return;
            }

            switch (message.Name)
            {
                case "alteza:link:insertdamlink":
                {
                    Sitecore.Context.ClientPage.Start(this, nameof(SelectSingleFile));
                    break;
                }
                case "alteza:link:externallink":
                {
                    Sitecore.Context.ClientPage.Start(this, nameof(InsertExternalLink));
                    break;
                }
            }
        }

        protected void SelectSingleFile(Sitecore.Web.UI.Sheer.ClientPipelineArgs args)
        {
            // The pipeline runs twice. The first pass opens the modal dialog; the postback pass,
            // after the dialog closes, carries its result.
            if (args.IsPostBack)
            {
                ProcessAssetSelectorResult(args);
            }
            else
            {
                var url = Sitecore.UIUtil.GetUri("/AssetSelector/AssetSelector.aspx");
                var fieldId = GetFieldId();
                // The field ID and the "link" type are appended as query parameters, so the
                // selector knows which field and field kind it is serving.
                url += ConfigurationService.Configuration.GetAssetSelectorParameters(mode: AssetSelectorMode.SingleSelectFile.ToString(), sitecoreFieldId: fieldId, sitecoreFieldType: "link");
                var options = new Sitecore.Web.UI.Sheer.ModalDialogOptions(url)
                {
                    Header = "Asset Selector",
                    Width = "1250",
                    Height = "800",
                    Response = true
                };
                Sitecore.Web.UI.Sheer.SheerResponse.ShowModalDialog(options);
                // Suspends the pipeline until the dialog posts back, which re-enters this method
                // with IsPostBack set.
                args.WaitForPostBack();
            }
        }

        protected void InsertExternalLink(Sitecore.Web.UI.Sheer.ClientPipelineArgs args)
        {
            var parameters = new NameValueCollection
            {
                { "url", "/sitecore/shell/Applications/Dialogs/External link.aspx" },
                { "height", "425" }
            };
            // Starts a second pipeline on InsertLinkOverride and passes it the dialog path and
            // height as parameters; that method hands the args on to base.InsertLink.
            Sitecore.Context.ClientPage.Start(this, "InsertLinkOverride", parameters);
        }

        protected void InsertLinkOverride(Sitecore.Web.UI.Sheer.ClientPipelineArgs args)
        {
            // The current value is read before base.InsertLink runs, so the old CDATA payload can
            // still be reached after the dialog result has been applied.
            var value = GetValue();
            base.InsertLink(args);
            // Acts only on a real dialog result, and only when the previous value held DAM JSON in
            // a CDATA body.
            if (args.IsPostBack && !string.IsNullOrEmpty(args.Result) && args.Result != "undefined" && value.Contains("<![CDATA["))
            {
                var result = new XmlValue(args.Result, "link");
                var xmlValue = new XmlValue(value, "link");
                var cdata = xmlValue.Xml.InnerText;
                // Turns a self-closing link such as <link url="x" /> into <link url="x"
                // ><![CDATA[json]]></link>, so the DAM selection survives the external link edit.
                var newXmlValue = result.ToString().Replace("/>", $"><![CDATA[{cdata}]]></link>");
                SetValue(newXmlValue);
                SetModified();
            }
        }

        protected void ProcessAssetSelectorResult(Sitecore.Web.UI.Sheer.ClientPipelineArgs args)
        {
            // Skips both an empty result and a result equal to the stored value.
            if (args.HasResult && !Value.Equals(args.Result))
            {
                var selection = JsonConvert.DeserializeObject<AssetSelection>(args.Result);
                // Stops without changes unless the selection has at least one asset and a chosen
                // file.
                var asset = selection?.Assets?.FirstOrDefault();
                var file = selection?.File;
                if (asset == null || file == null)
                {
                    return;
                }

                // Name and description have invalid XML characters removed, and the URL has them
                // escaped. The raw selector JSON is kept in CDATA so later edits can read it back.
                var value = $"<link text=\"{asset.Name.RemoveInvalidXmlChars()}\" linktype=\"external\" url=\"{file.Url.EscapeInvalidXmlChars()}\" title=\"{asset.Description.RemoveInvalidXmlChars()}\"><![CDATA[{args.Result}]]></link>";
                SetValue(value);
                SetModified();
            }
        }

        protected override void DoRender(HtmlTextWriter output)
        {
            if (!ConfigurationService.Configuration.ApiKeyValid)
            {
                output.Write("<div style=\"color: #cc0000; background: #fbc200; font-weight: bold; padding: 5px;\">API key for <em>Bynder DAM Connector for Sitecore XP</em> is missing or has expired.</div>");
            }
            else
            {
                base.DoRender(output);
            }
        }

        /// <summary>
        /// Retrieve field ID from control attributes
        /// </summary>
        private string GetFieldId()
        {
            if (ControlAttributes.IndexOf("fld=") == -1)
            {
                return null;
            }

            // The 4 skips "fld=", and the 38 characters that follow are the braced field GUID.
            // Without "fld=", null is returned and the selector gets no field ID.
            return ControlAttributes.Substring(ControlAttributes.IndexOf("fld=") + 4, 38);
        }
    }
}
