/*
 * Renders the single-file DAM video field type as a <video> element with one <source>. Process
 * handles only that field type. Values holding a JSON asset selection with a file go to
 * RenderVideo after web edit wrapping is disabled; any other value goes to the standard image
 * renderer. RenderVideo copies the remaining parameters onto the video tag and adds alt text from
 * a metaproperty or from the asset's description or name, in the markup shape VideoFieldSerializer
 * parses.
 */
using Sitecore.Pipelines.RenderField;
using Sitecore.Xml.Xsl;
using System.Linq;
using System.Web;
using Sitecore.Data.Fields;
using Sitecore.Collections;
using Sitecore.Xml;
using Newtonsoft.Json;
using Sitecore.Shell.Applications.ContentEditor;
using Alteza.Api.Dam.Bynder.Models.Assets;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Extensions;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Pipelines.RenderField
{
    public class RenderAssetSelectorVideoField : GetImageFieldValue
    {
        public override void Process(RenderFieldArgs args)
        {
            // Every other field type is left untouched here, including types the base image
            // renderer would otherwise handle.
            if (!this.IsImage(args))
            {
                return;
            }

            if (!this.HasDamVideo(args))
            {
                // A value without a selected file falls back to the standard image rendering.
                base.Process(args);

                return;
            }

            args.DisableWebEditFieldWrapping = true;
            args.DisableWebEditContentEditing = true;
            // Copied before RenderVideo removes altProperty from the same dictionary, so web edit
            // still sees it.
            args.WebEditParameters.AddRange(args.Parameters);
            args.Result = RenderVideo(args.FieldValue, args.Parameters);
        }

        protected override bool IsImage(RenderFieldArgs args)
        {
            return args.FieldTypeKey == "hdisvideosinglefile";
        }

        protected bool HasDamVideo(RenderFieldArgs args)
        {
            // Same parse as RenderVideo: the inner text of the value wrapped in a "root" element
            // is the JSON selection.
            var fieldxml = new XmlValue(args.FieldValue, "root")?.Xml?.InnerText;

            var assetSelection = JsonConvert.DeserializeObject<AssetSelection>(fieldxml);

            return assetSelection?.File != null;
        }

        public static RenderFieldResult RenderVideo(string fieldValue, SafeDictionary<string> attributes)
        {
            var fieldxml = new XmlValue(fieldValue, "root")?.Xml?.InnerText;

            var assetSelection = JsonConvert.DeserializeObject<AssetSelection>(fieldxml);

            // Checked again here because RenderVideo is public and can be called without
            // HasDamVideo.
            if (assetSelection?.File == null) return RenderFieldResult.Empty;

            
            var property = attributes.GetValue("altProperty");
            attributes.RemoveIgnoreCase("altProperty");
            // Each remaining parameter becomes key="value" with double quotes stripped from the
            // value.
            var attributesString = string.Join(" ", attributes.Select(kvp => kvp.Key + "=\"" + kvp.Value.Replace("\"", "") + "\""));

            string output = "";
            // A selection whose Type is not File gives an empty string, even when File is set.
            if (assetSelection.Type == AssetSelectionType.File)
            {
                if (assetSelection.File != null)
                {
                    var firstAsset = assetSelection.Assets.FirstOrDefault();
                    var videoAltText = GetAltText(firstAsset, property);
                    // Lines end with CRLF, and the alt attribute passes through
                    // ReturnIfNotEmptyOrZero with the alt text before being added.
                    output += "<video " + attributesString + " " + ("alt=\"" + HttpUtility.HtmlAttributeEncode(videoAltText) + "\"").ReturnIfNotEmptyOrZero(videoAltText) + ">\r\n";
                    output += "<source src=\"" + HttpUtility.HtmlAttributeEncode(assetSelection.File.Url) + "\"></source>\r\n";
                    output += "</video>";
                }
            }

            return new RenderFieldResult(output);
        }

        /// <summary>
        /// Same rule as the image renderer: the first value of the named metaproperty, otherwise
        /// the decoded description-or-name fallback; a null asset gives no alt text.
        /// </summary>
        private static string GetAltText(Asset asset, string property)
        {
            if (asset == null)
            {
                return null;
            }

            string metaPropertyText = null;
            var fallbackText = HttpUtility.HtmlDecode(asset.Description.ReturnFirstNotEmpty(asset.Name));
            if (property != null && asset.MetaProperties.ContainsKey(property))
            {
                metaPropertyText = asset.MetaProperties[property].FirstOrDefault();
            }

            return metaPropertyText ?? fallbackText;
        }
    }
}
