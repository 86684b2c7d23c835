using Sitecore.Shell.Applications.ContentEditor;
using Sitecore.Web.UI.Sheer;
using System;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Commands
{
    [Serializable]
    public class EditLink : Sitecore.Shell.Applications.WebEdit.Commands.EditLink
    {
        protected static new void Run(ClientPipelineArgs args)
        {
            var item = Sitecore.Context.ContentDatabase.GetItem(args?.Parameters["itemid"]);
            var field = item?.Fields[args?.Parameters["fieldid"]];

            // The lookups above are null-tolerant, so this single check covers missing arguments,
            // item and field.
            if (args == null || item == null || field == null)
            {
                return;
            }

            // Only on the postback carrying the dialog result, and only for this link type; other
            // fields pass through unchanged.
            if (field.TypeKey == "hdisgenerallink" && args.IsPostBack && args.HasResult)
            {
                var xmlValue = new XmlValue(field.Value, "link");
                var innerXml = xmlValue.Xml.InnerText;

                if (!string.IsNullOrEmpty(innerXml))
                {
                    // If we do not perform a replace here, the string value is escaped and the desired XML markup is lost. 
                    //      This is due to Sitecore performing a check against the link value within an ASPX file being submitted to the content editor.
                    //      Check GetModifiedItemFields in Sitecore.Shel.Applications.Contenteditor
                    //      Solution: Preserve the inner XML and wrap the <link> tag in a CDATA element. 
                    args.Result = args.Result.Replace("/>", "><![CDATA[" + innerXml + "]]></link>");
                }
            }

            // The base command must still run to store the result, including on the unchanged
            // path.
            Sitecore.Shell.Applications.WebEdit.Commands.EditLink.Run(args);
        }
    }
}
