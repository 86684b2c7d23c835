/*
 * Extends the Sitecore content editor image field so that it can also hold a DAM selection, stored
 * in Value as AssetSelection JSON inside the CDATA of an <asset> element. HandleMessage routes
 * alteza:image:* messages to named protected methods through client pipelines. The select methods
 * open the asset selector dialog and, on postback, store the returned JSON. The remove and move
 * methods deserialize the stored selection, change its Assets list, serialize it back and redraw
 * the pane through UpdateSelectionHtml. DoRender draws the base image UI for values that are not
 * <asset> documents, and otherwise draws previews with links that post the same messages back.
 */
using Alteza.Api.Dam.Bynder.Models.Assets;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Extensions;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Models;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Services;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Sitecore;
using Sitecore.Data;
using Sitecore.Globalization;
using Sitecore.Pipelines;
using Sitecore.Resources.Media;
using Sitecore.Shell.Applications.ContentEditor;
using Sitecore.Shell.Applications.ContentManager;
using Sitecore.Web.UI.HtmlControls;
using Sitecore.Web.UI.Sheer;
using Image = Sitecore.Web.UI.HtmlControls.Image;
using SitecoreImageField = Sitecore.Shell.Applications.ContentEditor.Image;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Fields
{
    public class AssetSelectorImageField : SitecoreImageField
    {
        /// <summary>
        /// Inline CSS for each preview. The wrapper is positioned relative so that the absolutely
        /// positioned remove and sort links sit on the corners of its image.
        /// </summary>
        private const string StyleImageDiv = @"display:inline-block; position: relative; margin-right: 10px";
        private const string StyleRemoveLink = @"position: absolute; right: 5px; top: 5px; background: #fff; border: 1px solid #000; text-decoration: none; box-shadow: 2px 2px 2px rgba(0,0,0,0.5); border-radius: 5px";
        private const string StyleSortLink = @"position: absolute; bottom: 8px; background: #fff; border: 1px solid #000; text-decoration: none; font-size: 16px; padding: 0 3px; box-shadow: 2px 2px 2px rgba(0,0,0,0.5); border-radius: 5px";

        /// <summary>
        /// Read on each message and render for ApiKeyValid, the asset selector URL parameters and
        /// the preview derivative settings.
        /// </summary>
        public IConnectorConfigurationService ConfigurationService { get; set; }

        /// <summary>
        /// Resolves the configuration service from ServiceLocator; the other constructor takes it
        /// directly.
        /// </summary>
        public AssetSelectorImageField() : this(ServiceLocator.ConnectorConfigurationService)
        {
        }

        public AssetSelectorImageField(IConnectorConfigurationService connectorConfigurationService)
        {
            ConfigurationService = connectorConfigurationService;
        }

        public override void HandleMessage(Message message)
        {
            base.HandleMessage(message);
            // The base handler runs first for every message, so base image commands still work.
            // DAM handling then stops for messages addressed to another control, unnamed messages,
            // or an invalid API key.
            if (message["id"] != ID || string.IsNullOrWhiteSpace(message.Name) || !ConfigurationService.Configuration.ApiKeyValid)
            {
                return;
            }

            var args = new ClientPipelineArgs();
            // The asset id posted by a preview link, such as asset=a1 in
            // clearasset(id=...,asset=a1), becomes args.Message, which ClearAsset and MoveAsset
            // read.
            if (!string.IsNullOrEmpty(message["asset"]))
            {
                args.AddMessage(message["asset"] ?? string.Empty);
            }
            
            // Each known name starts a client pipeline that calls the protected method of that
            // name on this control. Only the remove and move commands pass the args holding the
            // asset id.
            switch (message.Name)
            {
                case "alteza:image:selectsinglefile":
                    Sitecore.Context.ClientPage.Start(this, "SelectSingleFile");
                    return;
                case "alteza:image:selectsingleasset":
                    Sitecore.Context.ClientPage.Start(this, "SelectSingleAsset");
                    return;
                case "alteza:image:selectmultiasset":
                    Sitecore.Context.ClientPage.Start(this, "SelectMultiAsset");
                    return;
                case "alteza:image:clearasset":
                    Sitecore.Context.ClientPage.Start(this, "ClearAsset", args);
                    return;
                case "alteza:image:moveright":
                    Sitecore.Context.ClientPage.Start(this, "MoveAssetRight", args);
                    return;
                case "alteza:image:moveleft":
                    Sitecore.Context.ClientPage.Start(this, "MoveAssetLeft", args);
                    return;
                case "alteza:image:clear":
                    Sitecore.Context.ClientPage.Start(this, "Clear");
                    return;
                case "alteza:image:properties":
                    Sitecore.Context.ClientPage.Start(this, "ShowPropertiesOverride");
                    return;
            }

            // Other messages, such as the base image commands (contentimage:*), are the base
            // field's own and keep Value. Any other DAM message that reaches this point empties
            // Value, and the field is marked modified only when Value was non-empty.
            if (!message.Name.StartsWith("alteza:image:", StringComparison.Ordinal))
            {
                return;
            }

            if (Value.Length > 0)
            {
                SetModified();
            }

            Value = string.Empty;
        }

        protected void SelectSingleAsset(ClientPipelineArgs args)
        {
            SelectAsset(args, AssetSelectorMode.SingleSelect);
        }

        protected void SelectMultiAsset(ClientPipelineArgs args)
        {
            SelectAsset(args, AssetSelectorMode.MultiSelect);
        }

        protected void SelectSingleFile(ClientPipelineArgs args)
        {
            SelectAsset(args, AssetSelectorMode.SingleSelectFile);
        }

        /// <summary>
        /// Runs in two phases. The first call opens the dialog and waits. The pipeline then calls
        /// this method again with IsPostBack set, carrying the dialog's result.
        /// </summary>
        protected void SelectAsset(ClientPipelineArgs args, AssetSelectorMode mode)
        {
            if (args.IsPostBack)
            {
                ProcessAssetSelectorResult(args);
                return;
            }

            string selectedValue = null;
            // Pre-selects the stored assets in the dialog. For example, stored assets with ids a1
            // and a2 give selectedValue "a1,a2".
            if (XmlValue?.Xml?.DocumentElement?.Name == "asset")
            {
                if (!string.IsNullOrEmpty(XmlValue?.Xml?.InnerText))
                {
                    var xmlValue = XmlValue.Xml.InnerText;
                    var currentSelection = JsonConvert.DeserializeObject<AssetSelection>(xmlValue);
                    if (currentSelection?.Assets?.Count > 0)
                    {
                        selectedValue = string.Join(",", currentSelection.Assets.Select(x => x.Id));
                    }
                }
            }

            var uri = UIUtil.GetUri("/AssetSelector/AssetSelector.aspx");
            // Passes the "image" field type, the mode name, the pre-selected ids and this field's
            // id, which lets the dialog apply per-field settings.
            uri += ConfigurationService.Configuration.GetAssetSelectorParameters(null, "image", mode.ToString(), null, selectedValue, null, null, null, GetFieldId(), "image");
            SheerResponse.ShowModalDialog(new ModalDialogOptions(uri)
            {
                Header = "Asset Selector",
                Width = "1250",
                Height = "800",
                Response = true
            });
            // Response = true above makes the dialog's return value arrive as args.Result when the
            // pipeline resumes.
            args.WaitForPostBack();
        }

        protected void ProcessAssetSelectorResult(ClientPipelineArgs args)
        {
            // Wraps the raw dialog result in the same <asset> CDATA form used everywhere else, so
            // the comparison below is made against the stored form.
            var xmlValue = "<asset><![CDATA[" + args.Result + "]]></asset>";
            // Nothing is written when the dialog is cancelled or returns the selection already
            // stored. This avoids a spurious modified flag.
            if (args.HasResult && !Value.Equals(xmlValue))
            {
                SetValue(xmlValue);
                UpdateSelectionHtml();
                SetModified();
            }
        }

        /// <summary>
        /// Removes one asset, matched by ordinal id equality. Removing the last asset sets Value to
        /// empty instead of an &lt;asset&gt; with an empty list, so the next render falls back to
        /// the base image UI.
        /// </summary>
        protected void ClearAsset(ClientPipelineArgs args)
        {
            if (XmlValue?.Xml?.DocumentElement?.Name != "asset")
            {
                return;
            }

            var removeId = args.Message?.Trim('\n').Trim('\n');
            var xmlValue = XmlValue.Xml.InnerText;
            var assetSelection = JsonConvert.DeserializeObject<AssetSelection>(xmlValue);
            var asset = assetSelection.Assets.FirstOrDefault(x => x.Id.Equals(removeId));
            assetSelection.Assets.Remove(asset);
            var newValue = assetSelection.Assets.Any() ? "<asset><![CDATA[" + JsonConvert.SerializeObject(assetSelection) + "]]></asset>" : string.Empty;
            SetValue(newValue);
            UpdateSelectionHtml();
            SetModified();
        }

        protected void MoveAssetRight(ClientPipelineArgs args)
        {
            MoveAsset(args, true);
        }

        protected void MoveAssetLeft(ClientPipelineArgs args)
        {
            MoveAsset(args, false);
        }

        /// <summary>
        /// Empties the value whether it held a DAM selection or a media library image.
        /// </summary>
        protected void Clear(ClientPipelineArgs args)
        {
            SetValue(string.Empty);
            UpdateSelectionHtml();
            SetModified();
        }

        /// <summary>
        /// The base properties dialog works on media library images. For an &lt;asset&gt; value, an
        /// alert is shown instead.
        /// </summary>
        protected void ShowPropertiesOverride(ClientPipelineArgs args)
        {
            if (XmlValue?.Xml?.DocumentElement?.Name == "asset")
            {
                SheerResponse.Alert(Translate.Text("You cannot show properties on DAM selections."));
                return;
            }

            ShowProperties(args);
        }

        protected override void DoRender(HtmlTextWriter output)
        {
            // With an invalid key, only the warning banner is drawn; the base image UI is not
            // rendered either.
            if (!ConfigurationService.Configuration.ApiKeyValid)
            {
                output.WriteLine(@"<div style=""color: #cc0000; background: #fbc200; font-weight: bold; padding: 5px;"">API key for <em>Bynder DAM Connector for Sitecore XP</em> is missing or has expired.</div>");
                return;
            }

            // Non-DAM values and empty <asset> elements render as a normal image field.
            if (XmlValue?.Xml?.DocumentElement?.Name != "asset" || string.IsNullOrEmpty(XmlValue?.Xml?.InnerText))
            {
                base.DoRender(output);
                return;
            }

            var xmlValue = XmlValue.Xml.InnerText;
            var selection = JsonConvert.DeserializeObject<AssetSelection>(xmlValue);
            // UpdateSelectionHtml replaces the contents of this ID_pane element by id, so the two
            // must stay in step.
            output.WriteLine("<div id=\"" + ID + "_pane\" class=\"scContentControlImagePane\" style=\"border-top: 1px solid #ccc\">");
            output.WriteLine(GetSelectionHtml(selection));
            output.WriteLine("</div>");
        }

        /// <summary>
        /// Removes the asset at its index and reinserts it one slot later or earlier. With [a,b,c],
        /// moving b right gives index 1, then [a,c], then an insert at 2 gives [a,c,b]. Moving b
        /// left inserts at 0, giving [b,a,c].
        /// </summary>
        private void MoveAsset(ClientPipelineArgs args, bool moveRight)
        {
            if (XmlValue?.Xml?.DocumentElement?.Name != "asset")
            {
                return;
            }

            var moveId = args.Message?.Trim('\n').Trim('\n');
            var xmlValue = XmlValue.Xml.InnerText;
            var assetSelection = JsonConvert.DeserializeObject<AssetSelection>(xmlValue);
            var assetIndex = assetSelection.Assets.FindIndex(x => x.Id.Equals(moveId));
            var asset = assetSelection.Assets[assetIndex];
            assetSelection.Assets.RemoveAt(assetIndex);
            if (moveRight)
            {
                assetSelection.Assets.Insert(assetIndex + 1, asset);
            }
            else
            {
                assetSelection.Assets.Insert(assetIndex - 1, asset);
            }

            var newValue = assetSelection.Assets.Any() ? "<asset><![CDATA[" + JsonConvert.SerializeObject(assetSelection) + "]]></asset>" : string.Empty;
            SetValue(newValue);
            UpdateSelectionHtml();
            SetModified();
        }

        /// <summary>
        /// Returns the 38 characters after "fld=" in ControlAttributes, the length of a GUID
        /// written with braces and hyphens. Returns null when "fld=" is absent.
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
            var html = new StringBuilder();
            var assetIndex = 0;
            // The preview derivative combines the field's DefaultEditorDerivative with the local
            // DefaultDerivative through ReturnFirstNotEmpty.
            var previewDerivative = ConfigurationService.Configuration.GetFieldConfiguration(GetFieldId(), "image").DefaultEditorDerivative
                .ReturnFirstNotEmpty(ConfigurationService.Configuration.Local.DefaultDerivative);
            html.AppendLine("<div class=\"scContentControlImageImage\" style=\"text-align:left; min-height: 128px\">");
            if (selection?.Type == AssetSelectionType.Assets)
            {
                foreach (var asset in selection.Assets)
                {
                    html.AppendLine("<div style=\"" + StyleImageDiv + "\">");
                    // Derivative names match case-insensitively. When an asset has no file with
                    // that name, a placeholder box naming the derivative is shown instead.
                    var file = asset.Files.FirstOrDefault(f => f.Name.Equals(previewDerivative, StringComparison.OrdinalIgnoreCase));
                    if (file != null)
                    {
                        html.AppendLine("<img id=\"" + ID + "_image\" src=\"" + HttpUtility.HtmlAttributeEncode(file.Url) + "\" height=\"160\" />");
                    }
                    else
                    {
                        html.AppendLine("<div style=\"border:1px solid #000; width: 140px; height: 140px; padding: 10px;\">Could not load preview. Derivative '" + HttpUtility.HtmlEncode(previewDerivative) + "' not found.</div>");
                    }
                    if (selection.Assets.Count > 0)
                    {
                        // The asset id is JavaScript-string encoded and then HTML-attribute
                        // encoded, because it sits in a quoted JS string inside an onclick
                        // attribute.
                        html.AppendLine("<a href=\"#\" style=\"" + StyleRemoveLink + "\" onclick=\"javascript:return scForm.postEvent(this,event,'alteza:image:clearasset(id=" + ID + ",asset=" + EncodeForPostEvent(asset.Id) + ")')\">&#10060;</a>");
                    }
                    if (selection.Assets.Count > 1)
                    {
                        // The right arrow appears on every asset except the last, and the left
                        // arrow on every asset except the first. With three assets, index 0 gets
                        // right only, index 1 gets both, and index 2 gets left only.
                        if (assetIndex <= selection.Assets.Count - 2)
                        {
                            html.AppendLine("<a href=\"#\" style=\"" + StyleSortLink + "; right: 5px\" onclick=\"javascript:return scForm.postEvent(this,event,'alteza:image:moveright(id=" + ID + ",asset=" + EncodeForPostEvent(asset.Id) + ")')\">&#129094;</a>");
                        }
                        if (assetIndex > 0)
                        {
                            html.AppendLine("<a href=\"#\" style=\"" + StyleSortLink + "; left: 5px\" onclick=\"javascript:return scForm.postEvent(this,event,'alteza:image:moveleft(id=" + ID + ",asset=" + EncodeForPostEvent(asset.Id) + ")')\">&#129092;</a>");
                        }
                    }
                    html.AppendLine("</div>");
                    assetIndex++;
                }
            }
            else if (selection?.Type == AssetSelectionType.File && selection.File != null)
            {
                var transformedAsset = selection.Assets.FirstOrDefault();
                var transformedAssetFile = transformedAsset?.Files.FirstOrDefault(f => f.Name.Equals(previewDerivative, StringComparison.OrdinalIgnoreCase));
                html.AppendLine("<div style=\"" + StyleImageDiv + "\">");
                html.AppendLine("<img src=\"" + HttpUtility.HtmlAttributeEncode(transformedAssetFile?.Url ?? selection.File.Url) + "\" height=\"160\" />");
                html.AppendLine("</div>");
            }

            html.AppendLine("</div>");
            html.AppendLine("<div id=\"" + ID + "_details\" class=\"scContentControlImageDetails\">");
            if (selection == null)
            {
                html.AppendLine("<div>" + Translate.Text("No media item selected.") + "</div>");
            }
            else if (selection.Assets.Count > 1 && selection.File == null)
            {
                html.AppendLine("<div>" + Translate.Text("These images are selected from the DAM.") + "</div>");
            }
            else
            {
                html.AppendLine("<div>" + Translate.Text("This image is selected from the DAM.") + "</div>");
                if (selection.File != null)
                {
                    // Finds the derivative name by matching the selected file URL against the
                    // first asset's file URLs. A URL containing /transform/ with no match is
                    // labelled "transformation", and anything else "unknown".
                    var derivative = selection.Assets.FirstOrDefault()?.Files?.FirstOrDefault(f => f.Url.Equals(selection.File.Url, StringComparison.OrdinalIgnoreCase))?.Name;
                    if (derivative == null && selection.File.Url.IndexOf("/transform/", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        derivative = "transformation";
                    }
                    html.AppendLine("<div>" + Translate.Text("Selected derivative:") + " " + HttpUtility.HtmlEncode(derivative ?? "unknown") + "</div>");
                }
            }
            html.AppendLine("</div>");
            return html.ToString();
        }

        private static string EncodeForPostEvent(string value)
        {
            return HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(value));
        }

        /// <summary>
        /// Called after each pipeline method changes Value. Redraws the pane on the client from the
        /// stored JSON and restarts the content editor validators.
        /// </summary>
        private void UpdateSelectionHtml()
        {
            var xmlValue = XmlValue.Xml.InnerText;
            var selection = JsonConvert.DeserializeObject<AssetSelection>(xmlValue);
            SheerResponse.SetInnerHtml(ID + "_pane", GetSelectionHtml(selection));
            SheerResponse.Eval("scContent.startValidators()");
        }
    }
}
