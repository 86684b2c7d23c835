/*
 * Field serializer pipeline processor that sets the result to a new VideoFieldSerializer, which
 * turns rendered video markup into JSON properties.
 */
using Sitecore.LayoutService.Serialization;
using Sitecore.LayoutService.Serialization.Pipelines.GetFieldSerializer;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Pipelines.GetFieldSerializer
{
    public class GetVideoFieldSerializer : BaseGetFieldSerializer
    {
        public GetVideoFieldSerializer(IFieldRenderer fieldRenderer)
            : base(fieldRenderer)
        {
        }

        protected override void SetResult(GetFieldSerializerPipelineArgs args)
        {
            args.Result = new VideoFieldSerializer(FieldRenderer);
        }
    }
}
