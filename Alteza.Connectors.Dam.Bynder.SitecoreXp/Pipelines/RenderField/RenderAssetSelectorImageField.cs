/*
 * Renders image fields of the DAM field types whose stored value is an <asset XML wrapper around a
 * JSON asset selection, turning the selection into <img> markup. Process sends plain image values
 * to the standard image renderer, ignores other fields, and for DAM values disables web edit
 * wrapping before calling RenderImages. RenderImages deserializes the selection and picks, for
 * each asset, the file named by the derivative parameter or the default derivative setting. It
 * then builds the HTML, wrapping several assets in a div. GetAltText supplies alt text from a
 * named metaproperty, falling back to the asset's description or name.
 */
using Sitecore.Pipelines.RenderField;
using Sitecore.Xml.Xsl;
using System.Linq;
using System.Web;
using Sitecore.Collections;
using Sitecore.Xml;
using Newtonsoft.Json;
using Sitecore.Shell.Applications.ContentEditor;
using Alteza.Api.Dam.Bynder.Models.Assets;
using Sitecore.Configuration;
using System;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Services;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Extensions;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Pipelines.RenderField
{
    public class RenderAssetSelectorImageField : GetImageFieldValue
    {
        public override void Process(RenderFieldArgs args)
        {
            // For the three DAM type keys, IsImage and IsDamImage split on the "<asset" prefix, so
            // a value is rendered either by the base class or here, never both.
            if (this.IsImage(args))
            {
                base.Process(args);

                return;
            }

            if (!this.IsDamImage(args))
            {
                // When the value is neither a standard image nor a DAM value, args.Result is left
                // as it was.
                return;
            }

            args.DisableWebEditFieldWrapping = true;
            args.DisableWebEditContentEditing = true;
            // Parameters are copied into WebEditParameters before RenderImages removes altProperty
            // and derivative from the same dictionary, so the copy still holds them.
            args.WebEditParameters.AddRange(args.Parameters);
            args.Result = RenderImages(args.FieldValue, args.Parameters);
        }

        protected override bool IsImage(RenderFieldArgs args)
        {
            switch (args.FieldTypeKey) {
                case "hdisimagesingleasset":
                case "hdisimagemultiasset":
                case "hdisimagesinglefile":
                    // A null field value gives null == false, which is false, so empty DAM fields
                    // are not sent to the base renderer.
                    return args?.FieldValue?.StartsWith("<asset", StringComparison.OrdinalIgnoreCase) == false;
                default:
                    return base.IsImage(args);
            }
        }

        protected bool IsDamImage(RenderFieldArgs args)
        {
            switch (args.FieldTypeKey)
            {
                case "hdisimagesingleasset":
                case "hdisimagemultiasset":
                case "hdisimagesinglefile":
                    // The prefix check ignores case, and a null value is not treated as a DAM
                    // image.
                    return args?.FieldValue?.StartsWith("<asset", StringComparison.OrdinalIgnoreCase) == true;
                default:
                    return false;
            }
        }

        public static RenderFieldResult RenderImages(string fieldValue, SafeDictionary<string> attributes)
        {
            // The field value is parsed as XML under a "root" element, and its inner text is the
            // JSON asset selection.
            var fieldxml = new XmlValue(fieldValue, "root")?.Xml?.InnerText;

            var assetSelection = JsonConvert.DeserializeObject<AssetSelection>(fieldxml);

            // The suffix starts as singleasset, becomes singlefile for a single-file selection, or
            // multiasset when more than one asset is chosen. For example, three assets give
            // "alteza-dam-multiasset".
            var assetSelectionTypeClassSuffix = "singleasset";
            if(assetSelection == null) return RenderFieldResult.Empty;
            
            if (assetSelection.Type == AssetSelectionType.File)
                assetSelectionTypeClassSuffix = "singlefile";
            else if (assetSelection.Assets.Count > 1)
                assetSelectionTypeClassSuffix = "multiasset"; 
            
            
            // altProperty and derivative only steer rendering and are removed so they don't reach
            // the attribute string. class is read but left in, so it is also emitted with the
            // other attributes on the wrapper div and on the file image.
            var property = attributes.GetValue("altProperty");
            var derivative = attributes.GetValue("derivative") ?? Settings.GetSetting("Alteza.Dam.Rendering.DefaultDerivative");
            var imgClass = attributes.GetValue("class");
            attributes.RemoveIgnoreCase("altProperty");
            attributes.RemoveIgnoreCase("derivative");

            // Each remaining parameter becomes key="value" with double quotes stripped from the
            // value, so style a"b gives style="ab".
            var attributesString = string.Join(" ", attributes.Select(kvp => kvp.Key + "=\"" + kvp.Value.Replace("\"", "") + "\""));
            
            string output = "";
            if (assetSelection.Type == AssetSelectionType.Assets)
            {
                if (assetSelectionTypeClassSuffix == "multiasset" && assetSelection.Assets.Count > 1)
                    output += "<div class=\"alteza-dam-image alteza-dam-" + assetSelectionTypeClassSuffix + "\" " + attributesString + ">";
                
                foreach (var asset in assetSelection.Assets)
                {
                    // The derivative is matched against file names ignoring case; an asset lacking
                    // it renders a fixed-size placeholder box naming the missing derivative
                    // instead of an image.
                    var assetFile = asset.Files.FirstOrDefault(f => f.Name.Equals(derivative, StringComparison.OrdinalIgnoreCase));
                    if (assetFile != null)
                    {
                        var imageAltText = GetAltText(asset, property);
                        output += "<img src=\"" + HttpUtility.HtmlAttributeEncode(assetFile.Url) + "\" " +
                                  string.Format("width=\"{0}\"", assetFile.Width).ReturnIfNotEmptyOrZero(assetFile.Width) + " " +
                                  string.Format("height=\"{0}\"", assetFile.Height).ReturnIfNotEmptyOrZero(assetFile.Height) + " " +
                                  ("alt=\"" + HttpUtility.HtmlAttributeEncode(imageAltText) + "\"").ReturnIfNotEmptyOrZero(imageAltText) + " " +
                                  ("class=\"" + HttpUtility.HtmlAttributeEncode(imgClass) + "\"").ReturnIfNotEmptyOrZero(imgClass) + " " +
                                  "/>";
                    }
                    else
                    {
                        output += "<div style=\"border:1px solid #000; width: 140px; height: 140px; padding: 10px;\">Could not display image. Derivative '" + HttpUtility.HtmlEncode(derivative) + "' not found.</div>";
                    }
                }
                
                if (assetSelectionTypeClassSuffix == "multiasset" && assetSelection.Assets.Count > 1)
                    output += "</div>";
            }

            // A file selection renders assetSelection.File directly, with alt text from the first
            // asset if there is one, and appends all remaining parameters, class included.
            if (assetSelection.Type == AssetSelectionType.File)
            {
                if (assetSelection.File != null)
                {
                    var firstAsset = assetSelection.Assets.FirstOrDefault();
                    var imageAltText = GetAltText(firstAsset, property);
                    output += "<img src=\"" + HttpUtility.HtmlAttributeEncode(assetSelection.File.Url) + "\" " +
                              string.Format("width=\"{0}\"", assetSelection.File.Width).ReturnIfNotEmptyOrZero(assetSelection.File.Width) + " " +
                              string.Format("height=\"{0}\"", assetSelection.File.Height).ReturnIfNotEmptyOrZero(assetSelection.File.Height) + " " +
                              ("alt=\"" + HttpUtility.HtmlAttributeEncode(imageAltText) + "\"").ReturnIfNotEmptyOrZero(imageAltText) + " " +
                              attributesString +
                              " />";
                }
            }

            // A selection of neither type produces an empty result string.
            return new RenderFieldResult(output);
        }

        private static string GetAltText(Asset asset, string property)
        {
            if (asset == null)
            {
                return null;
            }

            string metaPropertyText = null;
            // The fallback is HTML-decoded here because callers attribute-encode the result, so
            // already-encoded text isn't encoded twice.
            var fallbackText = HttpUtility.HtmlDecode(asset.Description.ReturnFirstNotEmpty(asset.Name));
            if (property != null && asset.MetaProperties.ContainsKey(property))
            {
                // Only the first value of the metaproperty is used; an empty list gives null and
                // so the fallback.
                metaPropertyText = asset.MetaProperties[property].FirstOrDefault();
            }

            return metaPropertyText ?? fallbackText;
        }
    }
}
