/*
 * Extends the Layout Service image serializer so the image JSON object also gets an "asset"
 * property with the first selected DAM asset when the field's active configuration enables it.
 */
using Sitecore.Data.Fields;
using Sitecore.LayoutService.Serialization;
using System.Collections.Generic;
using System.Linq;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Extensions;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Services;
using Newtonsoft.Json;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Pipelines.GetFieldSerializer
{
    /// <summary>
    /// Image serializer that adds the selected DAM asset after the standard image properties when
    /// configuration allows.
    /// </summary>
    public class ImageFieldSerializer : Sitecore.LayoutService.Serialization.FieldSerializers.ImageFieldSerializer
    {
        public ImageFieldSerializer(IFieldRenderer fieldRenderer) : base(fieldRenderer)
        {
        }
        
        /// <summary>
        /// Writes the image properties in dictionary order, so any asset key comes last in the
        /// object.
        /// </summary>
        protected override void WriteImageObject(IDictionary<string, string> imageProperties, Field field, JsonTextWriter writer)
        {
            writer.WriteStartObject();
            foreach (KeyValuePair<string, string> imageProperty in imageProperties)
            {
                writer.WritePropertyName(imageProperty.Key);
                writer.WriteValue(imageProperty.Value);
            }
            
            // A missing field configuration, or no active configuration for this field, counts as
            // disabled and no asset key is written.
            if (ServiceLocator.ConnectorConfigurationService.Configuration.Remote.FieldConfiguration?.GetActiveConfiguration(field)?.EnableLayoutServiceAssetResult ?? false)
            {
                writer.WritePropertyName("asset");
                // Only the first selected asset is written; a missing selection or asset list also
                // gives null.
                var asset = field.GetAssetSelection()?.Assets?.FirstOrDefault();
                // Serialized as raw JSON, so no asset selected gives a JSON null.
                writer.WriteRawValue(JsonConvert.SerializeObject(asset));
            }
            
            writer.WriteEndObject();
        }
    }
}
