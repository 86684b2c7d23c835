/*
 * Serializes a video field for the Layout Service. It renders the field to HTML, then reads the
 * attributes of the first video element and the src of the first nested source element into a
 * dictionary. That dictionary is written as a JSON object. When the active field configuration
 * enables it, an "asset" property with the first selected DAM asset is appended, as in the link
 * serializer. The rendered HTML is cached on the instance between calls.
 */
using HtmlAgilityPack;
using Sitecore.Data.Fields;
using Sitecore.LayoutService.Serialization;
using Sitecore.LayoutService.Serialization.FieldSerializers;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Extensions;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Services;
using Newtonsoft.Json;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Pipelines.GetFieldSerializer
{
    public class VideoFieldSerializer : BaseFieldSerializer
    {
        /// <summary>
        /// Once a non-blank render is stored here, GetRenderedValue returns it for every later call
        /// on this instance, whatever field is passed.
        /// </summary>
        private string renderedValue;
        
        public VideoFieldSerializer(IFieldRenderer fieldRenderer) : base(fieldRenderer)
        {
        }
        
        protected override void WriteValue(Field field, JsonTextWriter writer)
        {
            var renderedValue = GetRenderedValue(field);
            var videoHtmlProperties = this.ParseRenderedVideo(renderedValue);
            this.WriteVideoObject(videoHtmlProperties, field, writer);
        }
        
        protected virtual string GetRenderedValue(Field field, SerializationOptions options = null)
        {
            if (string.IsNullOrWhiteSpace(this.renderedValue))
            {
                // Null options mean editing is not disabled for this render.
                FieldRendererResult fieldRendererResult = this.RenderField(field, options?.DisableEditing ?? false);
                this.renderedValue = fieldRendererResult.ToString();
            }
            return this.renderedValue;
        }

        protected virtual IDictionary<string, string> ParseRenderedVideo(string renderedField)
        {
            var outProperties = new Dictionary<string, string>();

            var htmlDocument = new HtmlDocument();
            htmlDocument.LoadHtml(renderedField);

            // Blank markup yields an empty dictionary, which WriteVideoObject writes as an object
            // with no properties.
            if (htmlDocument.DocumentNode == null || !htmlDocument.DocumentNode.HasChildNodes)
            {
                return outProperties;
            }

            var videoNode = htmlDocument.DocumentNode.SelectSingleNode("//video");
            
            if (videoNode == null)
            {
                return outProperties;
            }

            foreach (var attribute in videoNode.Attributes)
            {
                // Values are HTML-decoded, and a repeated attribute name keeps its last value.
                outProperties[attribute.Name] = HttpUtility.HtmlDecode(attribute.Value);
            }
            
            // The source src replaces any src attribute taken from the video element itself; for
            // <video controls><source src="a.mp4"></source></video> the keys are controls and src,
            // with src "a.mp4".
            var firstSourceSrc = htmlDocument.DocumentNode.SelectSingleNode("//video//source")?.Attributes?.FirstOrDefault(a => a.Name == "src")?.Value;
            if (firstSourceSrc != null)
            {
                outProperties["src"] = HttpUtility.HtmlDecode(firstSourceSrc);
            }

            return outProperties;
        }
        
        protected void WriteVideoObject(IDictionary<string, string> videoHtmlProperties, Field field, JsonTextWriter writer)
        {
            writer.WriteStartObject();
            foreach (KeyValuePair<string, string> pair in videoHtmlProperties)
            {
                writer.WritePropertyName(pair.Key);
                writer.WriteValue(pair.Value);
            }

            // Same guard as the link serializer: missing or inactive configuration means no
            // "asset" property is written.
            if (ServiceLocator.ConnectorConfigurationService.Configuration.Remote.FieldConfiguration?.GetActiveConfiguration(field)?.EnableLayoutServiceAssetResult ?? false)
            {
                writer.WritePropertyName("asset");
                var asset = field.GetAssetSelection()?.Assets?.FirstOrDefault();
                writer.WriteRawValue(JsonConvert.SerializeObject(asset));
            }

            writer.WriteEndObject();
        }
    }
}
