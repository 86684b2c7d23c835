/*
 * Field serializer pipeline processor that sets the pipeline result to a new ImageFieldSerializer,
 * built with the field renderer this processor received.
 */
using Sitecore.LayoutService.Serialization;
using Sitecore.LayoutService.Serialization.Pipelines.GetFieldSerializer;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Pipelines.GetFieldSerializer
{
    public class GetImageFieldSerializer : BaseGetFieldSerializer
    {
        public GetImageFieldSerializer(IFieldRenderer fieldRenderer)
            : base(fieldRenderer)
        {
        }

        protected override void SetResult(GetFieldSerializerPipelineArgs args)
        {
            args.Result = new ImageFieldSerializer(FieldRenderer);
        }
    }
}
