/*
 * Replaces the Layout Service general link serializer so that a link field's JSON object can carry
 * the DAM asset picked in the field. WriteLinkObject first writes the link properties supplied by
 * the base serializer. When the active field configuration enables it, it then adds an "asset"
 * property holding the first selected asset. GetGeneralLinkFieldSerializer is the processor that
 * hands this class to the pipeline.
 */
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Services;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Extensions;
using Newtonsoft.Json;
using Sitecore.Data.Fields;
using Sitecore.LayoutService.Serialization;
using Sitecore.LayoutService.Serialization.FieldSerializers;
using Sitecore.LayoutService.Serialization.Pipelines.GetFieldSerializer;
using System.Collections.Generic;
using System.Linq;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Pipelines.GetFieldSerializer
{
    public class GeneralLinkFieldSerializer : Sitecore.LayoutService.Serialization.FieldSerializers.GeneralLinkFieldSerializer
    {
        public GeneralLinkFieldSerializer(IFieldRenderer fieldRenderer)
            : base(fieldRenderer)
        {
        }

        protected override void WriteLinkObject(
            IDictionary<string, string> properties,
            LinkField field,
            JsonTextWriter writer)
        {
            // Every base link property is written as a JSON string value, in dictionary order.
            writer.WriteStartObject();
            foreach (KeyValuePair<string, string> pair in properties)
            {
                writer.WritePropertyName(pair.Key);
                writer.WriteValue(pair.Value);
            }

            // A missing field configuration, or no active configuration for this field, counts as
            // disabled, and no "asset" property is written.
            if (ServiceLocator.ConnectorConfigurationService.Configuration.Remote.FieldConfiguration?.GetActiveConfiguration(field.InnerField)?.EnableLayoutServiceAssetResult ?? false)
            {
                writer.WritePropertyName("asset");
                var asset = field.InnerField?.GetAssetSelection()?.Assets?.FirstOrDefault();
                // WriteRawValue inserts the serialized JSON unchanged, so the asset appears as a
                // nested object; with no selection Json.NET writes null.
                writer.WriteRawValue(JsonConvert.SerializeObject(asset));
            }
            
            writer.WriteEndObject();
        }
    }
}
