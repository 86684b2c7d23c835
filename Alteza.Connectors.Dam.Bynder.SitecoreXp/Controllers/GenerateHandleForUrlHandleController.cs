/*
 * Returns a JSON string holding a field-editor URL for one item. Index URL-decodes the given ID,
 * loads the item from the master database and keeps its template fields whose names do not start
 * with "__" and whose type IsAssetField accepts. It wraps those fields in FieldEditorOptions and
 * then swaps the standard field editor page path for a custom page path. A missing ID gives 400
 * and an unknown item gives 404.
 */
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Shell.Applications.ContentManager;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Mvc;
using Sitecore.Configuration;
using Sitecore.Data.Items;
using Newtonsoft.Json;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Controllers
{
    public class GenerateHandleForUrlHandleController : Controller
    {
        public ActionResult Index(string sitecoreItemId)
        {
            // The check runs after decoding, so input that decodes to an empty string also gets
            // 400.
            var decodedItemId = HttpUtility.UrlDecode(sitecoreItemId);
            if (string.IsNullOrEmpty(decodedItemId))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "You must provide sitecore item id");
            }
            ID id = new ID(decodedItemId);
            Database masterDb = Factory.GetDatabase("master");
            Item item = masterDb.GetItem(id);
            if (item == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.NotFound, "Item with provided ID does not exist in database");
            }

            // Template.Fields includes inherited fields, and the "__" prefix filter drops the
            // standard system fields among them.
            IEnumerable<TemplateFieldItem> fields = item.Template.Fields.Where(x=>!x.Name.StartsWith("__"));
            fields = fields.Where(x => IsAssetField(x));
            List<FieldDescriptor> fieldList = new List<FieldDescriptor>();
            foreach (TemplateFieldItem field in fields)
            {
                // Each descriptor is bound to this item, so the editor opens this item's values
                // for the field.
                FieldDescriptor fieldDescriptor = new FieldDescriptor(item, field.Name);
                fieldList.Add(fieldDescriptor);
            }

            // If no field matches, the list is empty and a URL is still built and returned.
            var fieldEditor = new FieldEditorOptions(fieldList)
            {
                PreserveSections = false,
                SaveItem = true,
                IsInFrame = true,
                ShowSections = true
            };

            string url = fieldEditor.ToUrlString().ToString();
            // Replace is case-sensitive. If the generated URL does not contain this exact path, it
            // is returned unchanged.
            string customFieldEditorUrl = url.Replace("/sitecore/shell/applications/field editor.aspx", "/sitecore/shell/applications/Content Manager/CustomFieldEditor.aspx");

            return new ContentResult
            {
                ContentType = "application/json",
                Content = JsonConvert.SerializeObject(customFieldEditorUrl),
                ContentEncoding = Encoding.UTF8
            };
        }

        private bool IsAssetField(TemplateFieldItem field)
        {

            if (field == null)
            {
                return false;
            }
            // Type names are lowercased first, so "Rich Text" becomes "rich text" and matches.
            switch (field.Type.ToLower())
            {
                case "hdisimagesingleasset":
                case "hdisimagemultiasset":
                case "hdisimagesinglefile":
                case "hdisvideosinglefile":
                case "hdisgenerallink":
                case "hdisgenerallinksearch":
                case "hdisfile":
                case "rich text":
                    return true;
                default:
                    return false;
            }
        }

    }
}
