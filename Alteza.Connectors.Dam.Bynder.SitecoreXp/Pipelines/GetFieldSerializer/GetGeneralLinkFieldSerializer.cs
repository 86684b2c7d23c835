/*
 * Field serializer pipeline processor that sets the result to this project's
 * GeneralLinkFieldSerializer, built with the field renderer this processor received.
 */
using Sitecore.LayoutService.Serialization;
using Sitecore.LayoutService.Serialization.Pipelines.GetFieldSerializer;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Pipelines.GetFieldSerializer
{
    public class GetGeneralLinkFieldSerializer : BaseGetFieldSerializer
    {
        public GetGeneralLinkFieldSerializer(IFieldRenderer fieldRenderer)
            : base(fieldRenderer)
        {
        }

        protected override void SetResult(GetFieldSerializerPipelineArgs args)
        {
            args.Result = new GeneralLinkFieldSerializer(FieldRenderer);
        }
    }
}
