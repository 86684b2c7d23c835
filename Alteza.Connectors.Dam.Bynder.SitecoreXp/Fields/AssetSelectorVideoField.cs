/*
 * A Content Editor field that stores a Bynder video selection as <asset><![CDATA[json]]></asset>
 * and renders a preview of it. Messages for this control, received while the API key is valid,
 * start client pipelines. One opens the asset selector in single-file mode with any current asset
 * IDs preselected; the other removes one asset or clears the field. Every change runs in the same
 * order: SetValue rewrites the XmlValue in view state, UpdateSelectionHtml redraws the preview
 * pane, and SetModified marks the item as changed. DoRender and UpdateSelectionHtml both parse the
 * stored JSON and build the same pane HTML through GetSelectionHtml.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using Alteza.Api.Dam.Bynder.Models.Assets;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Extensions;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Models;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Services;
using Newtonsoft.Json;
using Sitecore.Globalization;
using Sitecore.Pipelines;
using Sitecore.Resources.Media;
using Sitecore.Shell.Applications.ContentEditor;
using Sitecore.Web.UI.Sheer;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Fields
{
    public class AssetSelectorVideoField : LinkBase
    {
        private const string StyleImageDiv = "display:inline-block; position: relative; margin-right: 10px";
        private const string StyleRemoveLink = "position: absolute; right: 5px; top: 5px; background: #fff; border: 1px solid #000; text-decoration: none; box-shadow: 2px 2px 2px rgba(0,0,0,0.5); border-radius: 5px";
        private const string StyleSortLink = "position: absolute; bottom: 8px; background: #fff; border: 1px solid #000; text-decoration: none; font-size: 16px; padding: 0 3px; box-shadow: 2px 2px 2px rgba(0,0,0,0.5); border-radius: 5px";

        public IConnectorConfigurationService ConfigurationService { get; set; }

        public AssetSelectorVideoField() : this(ServiceLocator.ConnectorConfigurationService)
        {
        }

        public AssetSelectorVideoField(IConnectorConfigurationService connectorConfigurationService)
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

            var messageArgs = new ClientPipelineArgs();
            // Only a non-empty "asset" value is passed to the clear pipeline, where it names the
            // asset to remove; without it the whole field is cleared.
            if (!string.IsNullOrEmpty(message["asset"]))
            {
                messageArgs.AddMessage(message["asset"] ?? string.Empty);
            }

            switch (message.Name)
            {
                case "alteza:video:selectsinglefile":
                {
                    Sitecore.Context.ClientPage.Start(this, nameof(SelectSingleFile));
                    break;
                }
                case "alteza:video:clear":
                {
                    // messageArgs carries the asset ID, if any, as the pipeline message;
                    // ClearAsset reads it from args.Message.
                    Sitecore.Context.ClientPage.Start(this, nameof(ClearAsset), messageArgs);
                    break;
                }
            }
        }

        protected void SelectSingleFile(ClientPipelineArgs args)
        {
            SelectAsset(args, AssetSelectorMode.SingleSelectFile);
        }

        /// <summary>
        /// Called once to open the dialog and again on postback with the dialog result.
        /// </summary>
        protected void SelectAsset(ClientPipelineArgs args, AssetSelectorMode mode)
        {
            if (args.IsPostBack)
            {
                ProcessAssetSelectorResult(args);
            }
            else
            {
                string selectedAssetId = null;
                // Preselection applies only when the stored root is <asset>. Its JSON asset IDs
                // are joined with commas, so assets "a1" and "b2" become "a1,b2".
                if (XmlValue?.Xml?.DocumentElement?.Name == "asset")
                {
                    if (!string.IsNullOrEmpty(XmlValue?.Xml?.InnerText))
                    {
                        var json = XmlValue.Xml.InnerText;
                        var selection = JsonConvert.DeserializeObject<AssetSelection>(json);
                        if (selection?.Assets?.Count > 0)
                        {
                            selectedAssetId = string.Join(",", selection.Assets.Select(x => x.Id));
                        }
                    }
                }

                var url = Sitecore.UIUtil.GetUri("/AssetSelector/AssetSelector.aspx");
                var fieldId = GetFieldId();
                // Limits the selector to videos and passes the mode, preselected IDs, field ID and
                // the "video" field type.
                url += ConfigurationService.Configuration.GetAssetSelectorParameters(assetTypes: "video", mode: mode.ToString(), preselectedAssets: selectedAssetId, sitecoreFieldId: fieldId, sitecoreFieldType: "video");
                var options = new Sitecore.Web.UI.Sheer.ModalDialogOptions(url)
                {
                    Header = "Asset Selector",
                    Width = "1250",
                    Height = "800",
                    Response = true
                };
                Sitecore.Web.UI.Sheer.SheerResponse.ShowModalDialog(options);
                args.WaitForPostBack();
            }
        }

        protected void ProcessAssetSelectorResult(ClientPipelineArgs args)
        {
            // The result is wrapped the way values are stored, so the comparison with Value
            // detects an unchanged selection and nothing is re-saved.
            var value = $"<asset><![CDATA[{args.Result}]]></asset>";
            if (args.HasResult && !Value.Equals(value))
            {
                SetValue(value);
                // The preview pane must be redrawn here, because a postback does not re-render the
                // field.
                UpdateSelectionHtml();
                SetModified();
            }
        }

        protected void ClearAsset(ClientPipelineArgs args)
        {
            if (XmlValue?.Xml?.DocumentElement?.Name != "asset")
            {
                return;
            }

            // With no asset given in the message, removeId is null, so no asset matches and the
            // ternary below yields an empty value.
            var removeId = args.Message?.Trim('\n').Trim('\n');
            var json = XmlValue.Xml.InnerText;
            var selection = JsonConvert.DeserializeObject<AssetSelection>(json);
            // Asset IDs are matched with an exact, case-sensitive string comparison.
            var asset = selection.Assets.FirstOrDefault(x => x.Id.Equals(removeId));
            selection.Assets.Remove(asset);
            // A clear that names no asset, or removing the last asset, clears the field to an
            // empty value rather than storing an empty list.
            var value = removeId != null && selection.Assets.Any() ? $"<asset><![CDATA[{JsonConvert.SerializeObject(selection)}]]></asset>" : string.Empty;
            SetValue(value);
            UpdateSelectionHtml();
            SetModified();
        }

        protected override void DoRender(HtmlTextWriter output)
        {
            if (!ConfigurationService.Configuration.ApiKeyValid)
            {
                output.WriteLine("<div style=\"color: #cc0000; background: #fbc200; font-weight: bold; padding: 5px;\">API key for <em>Bynder DAM Connector for Sitecore XP</em> is missing or has expired.</div>");
                return;
            }

            // For an empty field the inner text is empty, which Json.NET deserializes to null, and
            // the pane then shows the "No video selected" text.
            var json = XmlValue.Xml.InnerText;
            var selection = JsonConvert.DeserializeObject<AssetSelection>(json);
            // The "_pane" id is the target that UpdateSelectionHtml later replaces.
            output.WriteLine("<div id=\"" + ID + "_pane\" class=\"scContentControlImagePane\" style=\"border-top: 1px solid #ccc\">");
            output.WriteLine(GetSelectionHtml(selection));
            output.WriteLine("</div>");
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

            return ControlAttributes.Substring(ControlAttributes.IndexOf("fld=") + 4, 38);
        }

        private string GetSelectionHtml(AssetSelection selection)
        {
            var builder = new StringBuilder();
            // The poster derivative comes from the field-specific editor derivative, with the
            // configured local default passed as the alternative.
            var previewDerivative = ConfigurationService.Configuration.GetFieldConfiguration(GetFieldId(), "video").DefaultEditorDerivative.ReturnFirstNotEmpty(ConfigurationService.Configuration.Local.DefaultDerivative);
            builder.AppendLine("<div class=\"scContentControlImageImage\" style=\"text-align:left; min-height: 128px\">");
            // A player is drawn only for a file-type selection that has a file. The file URL is
            // the source, and the first asset's derivative is the poster.
            if (selection != null && selection.Type == AssetSelectionType.File && selection.File != null)
            {
                var asset = selection.Assets.FirstOrDefault();
                // Derivative names are compared case-insensitively. If none matches, the poster
                // URL is null and is encoded as such.
                var previewFile = asset?.Files.FirstOrDefault(f => f.Name.Equals(previewDerivative, StringComparison.OrdinalIgnoreCase));
                builder.AppendLine($"<video controls=\"controls\" poster=\"{HttpUtility.HtmlAttributeEncode(previewFile?.Url)}\" style=\"height:160px\"><source src=\"{HttpUtility.HtmlAttributeEncode(selection.File.Url)}\"></source></video>");
            }

            builder.AppendLine("</div>");
            builder.AppendLine($"<div id=\"{ID}_details\" class=\"scContentControlImageDetails\">");
            // Any non-null selection, including one without a file, gets the "selected from the
            // DAM" text.
            if (selection == null)
            {
                builder.AppendLine($"<div>{Translate.Text("No video selected.")}</div>");
            }
            else
            {
                builder.AppendLine($"<div>{Translate.Text("This video is selected from the DAM.")}</div>");
            }

            builder.AppendLine("</div>");
            return builder.ToString();
        }

        private void UpdateSelectionHtml()
        {
            var json = XmlValue.Xml.InnerText;
            var selection = JsonConvert.DeserializeObject<AssetSelection>(json);
            // Replaces the contents of the pane that DoRender wrote and restarts the editor
            // validators so they check the new value.
            Sitecore.Web.UI.Sheer.SheerResponse.SetInnerHtml((ID + "_pane"), GetSelectionHtml(selection));
            Sitecore.Web.UI.Sheer.SheerResponse.Eval("scContent.startValidators()");
        }

        protected XmlValue XmlValue
        {
            get
            {
                var obj = GetViewStateProperty("XmlValue", null) as XmlValue;
                // The first read creates an empty "video" value and stores it in view state, so
                // later reads and postbacks share one instance.
                return obj ?? (XmlValue = new XmlValue(string.Empty, "video"));
            }

            set => SetViewStateProperty("XmlValue", value, null);
        }

        public override string GetValue()
        {
            return XmlValue.ToString();
        }

        public override void SetValue(string value)
        {
            // GetValue and SetValue both go through the view-state XmlValue under the "video"
            // element name.
            XmlValue = new XmlValue(value, "video");
        }
    }
}
