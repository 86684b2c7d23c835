/*
 * Exercises the connector's field handling by running Sitecore pipelines directly: renderField for
 * HTML, getFieldSerializer for Layout Service JSON and getContentEditorFields for the editor. It
 * also calls the webedit:editlink command, the field editor URL controller, the OpenGraph metadata
 * repository and the item extension methods. Items come from TestSite's NewPage and Master, and
 * values are written as raw field XML or as selections built with Selection and Stored. Each test
 * compares exact markup or JSON. Licensed replaces the remote configuration between steps, and its
 * field entries decide whether Layout Service output includes the asset.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using Alteza.Api.Dam.Bynder.Models.Assets;
using Alteza.Api.Dam.Bynder.Models.Configuration;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Controllers;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Extensions;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Fields;
using Newtonsoft.Json;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.LayoutService.Serialization.Pipelines.GetFieldSerializer;
using Sitecore.Pipelines;
using Sitecore.Pipelines.RenderField;
using Sitecore.Shell;
using Sitecore.Shell.Applications.ContentEditor.Pipelines.GetContentEditorFields;
using Sitecore.Shell.Framework.Commands;
using Sitecore.XA.Feature.SiteMetadata.Repositories.OpenGraphMetadata;
using Xunit;
using static Alteza.Tests.TestSite;

namespace Alteza.Tests
{
    /// <summary>
    /// Site rendering, Layout Service JSON and the module's other handlers.
    /// </summary>
    public class RenderingTests
    {
        /// <summary>
        /// Runs renderField for one field. Parameters are alternating name/value pairs, so an odd
        /// count indexes past the end of the array. The method returns null when the pipeline
        /// leaves Result unset, and the Title case relies on that.
        /// </summary>
        private static string RenderField(Item item, string field, params string[] parameters)
        {
            var args = new RenderFieldArgs(item.Fields[field]);
            // Steps by two: ("class", "hero") becomes Parameters["class"] = "hero".
            for (var i = 0; i < parameters.Length; i += 2)
            {
                args.Parameters[parameters[i]] = parameters[i + 1];
            }

            CorePipeline.Run("renderField", args);
            return args.Result?.ToString();
        }

        /// <summary>
        /// Resolves the field's serializer through getFieldSerializer and wraps its output in an
        /// outer object. The serializer writes the field name itself, so the result reads
        /// {"Hero":{...}}.
        /// </summary>
        private static string Serialize(Item item, string field)
        {
            var args = new GetFieldSerializerPipelineArgs { Field = item.Fields[field] };
            CorePipeline.Run("getFieldSerializer", args);
            var output = new StringWriter();
            var writer = new JsonTextWriter(output);
            writer.WriteStartObject();
            args.Result.Serialize(args.Field, writer);
            writer.WriteEndObject();
            return output.ToString();
        }

        [Fact]
        public void DamImagesRenderFromTheRequestedDerivative()
        {
            var page = NewPage();
            // A multi-asset field renders a wrapping div that carries the extra parameters such as
            // data-x. Inside it is one img per asset, using the requested derivative, with alt
            // taken from the asset property named by altProperty.
            page["Gallery"] = Stored(Selection(AssetSelectionType.Assets, null, "a1", "a2"));
            var html = RenderField(page, "Gallery", "derivative", "thumbnail", "altProperty", "altText", "data-x", "1");
            Assert.StartsWith("<div class=\"alteza-dam-image alteza-dam-multiasset\" data-x=\"1\"><img src=\"https://dam.example/a1/thumbnail.jpg\" width=\"400\" height=\"300\" alt=\"Alt a1\"  />", html);
            Assert.EndsWith("<img src=\"https://dam.example/a2/thumbnail.jpg\" width=\"400\" height=\"300\" alt=\"Alt a2\"  /></div>", html);

            // Without a derivative parameter a single asset uses webimage and its description for
            // alt. An unknown derivative produces an error message whose quotes come back
            // HTML-encoded, hence the &#39; replacement.
            page["Hero"] = Stored(Selection(AssetSelectionType.Assets, null, "a1"));
            Assert.Equal("<img src=\"https://dam.example/a1/webimage.jpg\" width=\"400\" height=\"300\" alt=\"Desc a1\" class=\"hero\" />", RenderField(page, "Hero", "class", "hero"));
            Assert.Contains("Could not display image. Derivative 'nope' not found.", RenderField(page, "Hero", "derivative", "nope").Replace("&#39;", "'"));

            // A File selection renders its stored URL directly, with 800x600 instead of the
            // 400x300 that the derivatives report.
            page["Thumbnail"] = Stored(Selection(AssetSelectionType.File, "https://dam.example/a1/crop.jpg", "a1"));
            Assert.Equal("<img src=\"https://dam.example/a1/crop.jpg\" width=\"800\" height=\"600\" alt=\"Desc a1\" class=\"c\" />", RenderField(page, "Thumbnail", "class", "c"));

            // Plain Sitecore image XML in the same field still renders as a media library image.
            page["Hero"] = $"<image mediaid=\"{LogoId}\" />";
            Assert.Equal("<img src=\"/-/media/Images/logo.ashx\" alt=\"Logo\" />", RenderField(page, "Hero"));
        }

        [Fact]
        public void VideoAndDamLinksRender()
        {
            var page = NewPage();
            // A video File selection becomes a video element with the stored URL as its source,
            // the field parameters as attributes and the description as alt. An empty value
            // renders as an empty string.
            page["Clip"] = Stored(Selection(AssetSelectionType.File, "https://dam.example/v1.mp4", "v1"));
            Assert.Equal("<video controls=\"controls\" alt=\"Desc v1\">\r\n<source src=\"https://dam.example/v1.mp4\"></source>\r\n</video>", RenderField(page, "Clip", "controls", "controls"));
            page["Clip"] = "";
            Assert.Equal("", RenderField(page, "Clip"));

            // Both link fields render a plain anchor when the CDATA payload is an empty JSON
            // object.
            foreach (var field in new[] { "Cta", "Related" })
            {
                page[field] = "<link text=\"Read\" linktype=\"external\" url=\"https://dam.example/f.pdf\" title=\"Doc\"><![CDATA[{}]]></link>";
                Assert.Equal("<a href=\"https://dam.example/f.pdf\" title=\"Doc\">Read</a>", RenderField(page, field));
            }

            // Title is not an asset field, so link XML in it produces no result and the helper
            // returns null.
            page["Title"] = "<link url=\"x\" />";
            Assert.Null(RenderField(page, "Title"));
        }

        [Fact]
        public void LayoutServiceAddsTheAssetWhenTheFieldConfigurationAsksForIt()
        {
            var page = NewPage();
            page["Hero"] = Stored(Selection(AssetSelectionType.Assets, null, "a1"));
            // The CDATA part of the link XML holds the serialized selection for document d1.
            page["Cta"] = $"<link text=\"Read\" linktype=\"external\" url=\"https://dam.example/f.pdf\"><![CDATA[{Selection(AssetSelectionType.File, "https://dam.example/f.pdf", "d1")}]]></link>";
            page["Clip"] = Stored(Selection(AssetSelectionType.File, "https://dam.example/v1.mp4", "v1"));
            // Common prefix of the Hero output. When present, the asset object follows alt.
            const string hero = "{\"Hero\":{\"src\":\"https://dam.example/a1/webimage.jpg\",\"width\":\"400\",\"height\":\"300\",\"alt\":\"Desc a1\"";

            // A "global" entry with EnableLayoutServiceAssetResult adds an asset object to image,
            // link and video output alike.
            Licensed(r => r.FieldConfiguration = new[] { new FieldConfiguration { FieldId = "global", EnableLayoutServiceAssetResult = true } });
            Assert.StartsWith(hero + ",\"asset\":{\"id\":\"a1\",\"name\":\"Name a1\"", Serialize(page, "Hero"));
            Assert.StartsWith("{\"Cta\":{\"text\":\"Read\",\"linktype\":\"external\",\"url\":\"https://dam.example/f.pdf\",\"asset\":{\"id\":\"d1\"", Serialize(page, "Cta"));
            Assert.StartsWith("{\"Clip\":{\"alt\":\"Desc v1\",\"src\":\"https://dam.example/v1.mp4\",\"asset\":{\"id\":\"v1\"", Serialize(page, "Clip"));

            // An entry for Gallery alone covers none of these three fields, so their output stops
            // after the standard properties. The same holds with no field entries at all.
            Licensed(r => r.FieldConfiguration = new[] { new FieldConfiguration { FieldId = Gallery, EnableLayoutServiceAssetResult = true } });
            Assert.Equal(hero + "}}", Serialize(page, "Hero"));
            Assert.Equal("{\"Cta\":{\"text\":\"Read\",\"linktype\":\"external\",\"url\":\"https://dam.example/f.pdf\"}}", Serialize(page, "Cta"));
            Assert.Equal("{\"Clip\":{\"alt\":\"Desc v1\",\"src\":\"https://dam.example/v1.mp4\"}}", Serialize(page, "Clip"));
            Licensed();
            Assert.Equal(hero + "}}", Serialize(page, "Hero"));
        }

        [Fact]
        public void FieldEditorUrlListsTheDamAndRichTextFields()
        {
            // Index takes a URL-encoded item ID. An empty value gives 400, an unknown ID gives 404
            // and a found item gives a JSON string holding the editor URL.
            var controller = new GenerateHandleForUrlHandleController();
            Assert.Equal(400, ((HttpStatusCodeResult)controller.Index("")).StatusCode);
            Assert.Equal(404, ((HttpStatusCodeResult)controller.Index(WebUtility.UrlEncode(ID.NewID.ToString()))).StatusCode);

            var page = NewPage();
            var result = (ContentResult)controller.Index(WebUtility.UrlEncode(page.ID.ToString()));
            Assert.Equal("application/json", result.ContentType);
            var url = JsonConvert.DeserializeObject<string>(result.Content);
            Assert.StartsWith("/sitecore/shell/applications/Content Manager/CustomFieldEditor.aspx?fields=", url);
            // The fields value is itemId:fieldName pairs joined by '|'. It covers the DAM fields
            // and Body in the order shown, and leaves out Title.
            var fields = System.Web.HttpUtility.ParseQueryString(url.Substring(url.IndexOf('?')))["fields"];
            Assert.Equal(string.Join("|", new[] { "Hero", "Gallery", "Thumbnail", "Clip", "Cta", "Related", "Body" }.Select(f => page.ID + ":" + f)), fields);
        }

        [Fact]
        public void EditLinkCommandKeepsTheStoredSelectionOnDamLinks()
        {
            var page = NewPage();
            // Both fields start with a stored selection in CDATA, and the same new link is posted
            // to each.
            page["Cta"] = "<link text=\"Old\" linktype=\"external\" url=\"https://old.example\"><![CDATA[{\"type\":\"File\"}]]></link>";
            page["Related"] = "<link text=\"Old\" linktype=\"external\" url=\"https://old.example\"><![CDATA[{\"type\":\"File\"}]]></link>";
            foreach (var field in new[] { Cta, Related })
            {
                // A fresh ClientPage is set before each command, and the posted link XML answers
                // the edit through PostBack.
                Sitecore.Context.ClientPage = new Sitecore.Web.UI.Sheer.ClientPage();
                var context = new CommandContext();
                context.Parameters["itemid"] = page.ID.ToString();
                context.Parameters["fieldid"] = field;
                CommandManager.GetCommand("webedit:editlink").Execute(context);
                Sitecore.Context.ClientPage.PostBack("<link text=\"New\" linktype=\"external\" url=\"https://new.example\" />");
            }

            // Cta keeps its stored selection after the edit, while Related holds only the posted
            // link.
            Assert.Equal("<link text=\"New\" linktype=\"external\" url=\"https://new.example\" ><![CDATA[{\"type\":\"File\"}]]></link>", page["Cta"]);
            Assert.Equal("<link text=\"New\" linktype=\"external\" url=\"https://new.example\" />", page["Related"]);
        }

        [Fact]
        public void ContentEditorHidesTheListedSystemFieldsUnlessTheUserShowsThem()
        {
            // Runs the editor field pipeline on the settings item and returns the shown field
            // names, comma-joined.
            string Shown()
            {
                var args = new GetContentEditorFieldsArgs { Item = SettingsItem };
                CorePipeline.Run("getContentEditorFields", args);
                return string.Join(",", args.Fields.Select(f => f.Name));
            }

            // With system fields hidden only API Key shows. Turning ShowSystemFields on adds First
            // Run and HideCspWarning, and the option is set back to false so later tests see the
            // hidden state.
            Assert.Equal("API Key", Shown());
            UserOptions.ContentEditor.ShowSystemFields = true;
            Assert.Equal("API Key,First Run,HideCspWarning", Shown());
            UserOptions.ContentEditor.ShowSystemFields = false;
        }

        [Fact]
        public void OpenGraphTagsUseTheDamFileOrTheMediaUrl()
        {
            // The repository reads the current page, so PageContext.Current is set to the new
            // item.
            var repository = (OpenGraphMetadataRepository)Sitecore.DependencyInjection.ServiceLocator.ServiceProvider.GetService(typeof(OpenGraphMetadataRepository));
            var page = PageContext.Current = NewPage();
            page["Hero"] = Stored(Selection(AssetSelectionType.Assets, null, "a1"));
            page["Gallery"] = $"<image mediaid=\"{LogoId}\" />";
            page["Title"] = "Welcome";

            // Hero's asset gives its webimage URL, and Gallery's media image gives an absolute
            // localhost media URL. The empty Thumbnail gives no tag, and og:title takes Title's
            // text.
            Assert.Equal("https://dam.example/a1/webimage.jpg", repository.GetTag("og:image", new ID(Hero)).Content);
            Assert.Equal("http://localhost/-/media/Images/logo.ashx", repository.GetTag("og:image", new ID(Gallery)).Content);
            Assert.Null(repository.GetTag("og:image", new ID(Thumbnail)));
            var title = repository.GetTag("og:title", page.Fields["Title"].ID);
            Assert.Equal("og:title", title.Property);
            Assert.Equal("Welcome", title.Content);
        }

        [Fact]
        public void SelectionsAreReadFromCode()
        {
            var page = NewPage();
            page["Gallery"] = Stored(Selection(AssetSelectionType.Assets, null, "a1", "a2"));
            page["Thumbnail"] = Stored(Selection(AssetSelectionType.File, "https://dam.example/a1/crop.jpg", "a1"));
            Assert.Equal(2, page.GetAssetSelection("Gallery").Assets.Count);
            // On a multi-asset field GetSingleAsset returns the first asset.
            Assert.Equal("a1", page.GetSingleAsset(new ID(Gallery)).Id);
            Assert.Equal(new[] { "a1", "a2" }, page.GetMultiAssets("Gallery").Select(a => a.Id));
            Assert.Equal("https://dam.example/a1/crop.jpg", page.GetSingleFile(new ID(Thumbnail)).Url);
            // CompareTo ignores case, so A1 compares equal to a1.
            Assert.Equal(0, page.GetSingleAsset("Gallery").CompareTo(new Asset { Id = "A1" }));
            // A separate template whose File field has type hdisfile, to show GetSingleFile reads
            // fields on other templates too.
            var download = Master.CreateItem(ID.NewID, "/sitecore/content/Home/Download", new TemplateItem(ID.NewID, "Download", null, new TemplateFieldItem(ID.NewID, "File", "hdisfile")));
            download["File"] = Stored(Selection(AssetSelectionType.File, "https://dam.example/d1.pdf", "d1"));
            Assert.Equal("https://dam.example/d1.pdf", download.GetSingleFile("File").Url);
            // GetDerivative finds "thumbnail" when asked for "THUMBNAIL".
            Assert.Equal("https://dam.example/a2/thumbnail.jpg", page.GetMultiAssets(new ID(Gallery)).Last().GetDerivative("THUMBNAIL").Url);
            // A file request on an Assets selection returns null, as does a selection request on a
            // plain text field.
            Assert.Null(page.GetSingleFile("Gallery"));
            Assert.False(page.IsAssetField("Title"));
            Assert.Null(page.GetAssetSelection("Title"));

            // Broken JSON inside the field is logged and GetAssetSelection returns null instead of
            // throwing.
            page["Hero"] = "<asset><![CDATA[{]]>";
            Assert.Contains("failed to extract JSON from field", HostLog(() => Assert.Null(page.GetAssetSelection("Hero"))));

            // IDs match regardless of case, and a field's own entry wins over GLOBAL. Hero gets h,
            // Clip falls back to g, and an empty array returns null.
            var configurations = new[] { new FieldConfiguration { FieldId = "GLOBAL", DefaultSearchTerm = "g" }, new FieldConfiguration { FieldId = Hero.ToLower(), DefaultSearchTerm = "h" } };
            Assert.Equal("h", configurations.GetActiveConfiguration(page.Fields["Hero"]).DefaultSearchTerm);
            Assert.Equal("g", configurations.GetActiveConfiguration(page.Fields["Clip"]).DefaultSearchTerm);
            Assert.Null(configurations.Take(0).ToArray().GetActiveConfiguration(page.Fields["Clip"]));
        }

        [Fact]
        public void FieldConfigurationLookupFallsBackByFieldType()
        {
            // Hero's entry uses the ID without braces. For the lookups below, the field's own
            // entry comes first, then global-links for link fields, then global, so Cta gets l and
            // Clip gets g.
            var configuration = Licensed(r => r.FieldConfiguration = new[]
            {
                new FieldConfiguration { FieldId = "global", AssetTypes = "g" },
                new FieldConfiguration { FieldId = "global-links", AssetTypes = "l" },
                new FieldConfiguration { FieldId = Hero.Trim('{', '}'), AssetTypes = "h" },
            });
            Assert.Equal("h", configuration.GetFieldConfiguration(new ID(Hero), "link").AssetTypes);
            Assert.Equal("l", configuration.GetFieldConfiguration(new ID(Cta), "link").AssetTypes);
            Assert.Equal("g", configuration.GetFieldConfiguration(new ID(Clip), "video").AssetTypes);
            // The configuration object obtained earlier still returns an entry for Clip after
            // Licensed() is called again.
            Licensed();
            Assert.NotNull(configuration.GetFieldConfiguration(new ID(Clip), "video"));
        }

        [Fact]
        public void QuerySourcesStayAsTheyAreWithoutTheSxaExtension()
        {
            // Without the SXA extension a query: source, in either case, comes back exactly as
            // set, and a plain path also round-trips unchanged.
            var file = new FileField { Source = "query:./ancestor::*" };
            var link = new LinkField { Source = "QUERY:./child" };
            Assert.Equal("query:./ancestor::*", file.Source);
            Assert.Equal("QUERY:./child", link.Source);
            link.Source = "/sitecore/content";
            Assert.Equal("/sitecore/content", link.Source);
        }

        /// <summary>
        /// Subclasses used only so this test can construct the connector's field controls.
        /// </summary>
        private class FileField : SitecoreFileField
        {
        }

        private class LinkField : SitecoreGeneralLinkField
        {
        }
    }
}
