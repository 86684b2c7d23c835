/*
 * Makes the link-field render processor also render fields of the two custom general-link type
 * keys checked below.
 */
using Sitecore;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Pipelines.RenderField;
using Sitecore.Data.Fields;
using Sitecore.Resources;
using Sitecore.Web;
using Sitecore.Web.UI.WebControls;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Pipelines.RenderField
{
    public class RenderAssetSelectorGeneralLinkField : Sitecore.Pipelines.RenderField.GetLinkFieldValue
    {
        protected override bool SkipProcessor(RenderFieldArgs args)
        {
            // Skips only when the base would skip and the key matches neither custom key.
            return base.SkipProcessor(args) 
                && args.FieldTypeKey != "hdisgenerallink" 
                && args.FieldTypeKey != "hdisgenerallinksearch";
        }
    }
}
