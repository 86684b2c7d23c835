/*
 * Tests the DAM field controls by sending them the messages the content editor would post and
 * reading back what they record on Sitecore.Context.ClientPage. Each test sets up configuration
 * with Licensed or LoadConfiguration and builds a field whose ID matches the id in its messages
 * and whose ControlAttributes name the template field in fld. A message that opens a dialog leaves
 * a ShowModalDialog command and a waiting pipeline on the page. The test checks the dialog URL,
 * then calls Page.PostBack with a selection string, which resumes that pipeline. It then checks
 * the stored Value, the Modified flag and the pane HTML from the last SetInnerHtml command.
 */
using System;
using System.Linq;
using System.Web;
using Alteza.Api.Dam.Bynder.Models.Assets;
using Alteza.Api.Dam.Bynder.Models.Configuration;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Fields;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Services;
using Newtonsoft.Json;
using Sitecore.Shell.Applications.ContentEditor;
using Sitecore.Web.UI.Sheer;
using Xunit;
using static Alteza.Tests.TestSite;

namespace Alteza.Tests
{
    /// <summary>
    /// The content editor's DAM fields, driven as the content editor drives them.
    /// </summary>
    public class FieldTests
    {
        /// <summary>
        /// Read on each use, so once a test puts a new ClientPage on the context (as at 563), Page
        /// and PostBack act on that new page.
        /// </summary>
        private static ClientPage Page => Sitecore.Context.ClientPage;

        /// <summary>
        /// The stub ShowModalDialog records the dialog URL as the command's Value. Last fails when
        /// no dialog was opened, so these calls also assert that one was.
        /// </summary>
        private static string DialogUrl() => Commands("ShowModalDialog").Last().Value;

        /// <summary>
        /// The pane HTML a field sent back after its value changed. Only the most recent
        /// SetInnerHtml command is read.
        /// </summary>
        private static string Pane() => Commands("SetInnerHtml").Last().Value;

        [Fact]
        public void FieldsShowTheLicenceNoticeAndIgnoreMessagesWithoutAValidKey()
        {
            // Loads configuration without any licensed key, unlike the other tests, which start
            // from Licensed.
            ServiceLocator.ConnectorConfigurationService.LoadConfiguration();
            Sitecore.Context.ClientPage = new ClientPage();
            var image = new AssetSelectorImageField { ID = "F1", ControlAttributes = $" fld={Hero}" };
            var video = new AssetSelectorVideoField { ID = "F2", ControlAttributes = $" fld={Clip}" };
            var link = new AssetSelectorGeneralLinkField { ID = "F3", ControlAttributes = $" fld={Cta}" };
            var search = new AssetSelectorGeneralLinkSearchField { ID = "F4", ControlAttributes = $" fld={Related}" };
            // Each message names the command that would open a selector dialog. Without a valid
            // key the fields must not act on it.
            image.HandleMessage(new Message("alteza:image:selectmultiasset(id=F1)"));
            video.HandleMessage(new Message("alteza:video:selectsinglefile(id=F2)"));
            link.HandleMessage(new Message("alteza:link:insertdamlink(id=F3)"));
            search.HandleMessage(new Message("alteza:link:insertdamlink(id=F4)"));

            // Proves that none of the four messages opened a dialog or sent anything else to the
            // client page.
            Assert.Empty(Page.Commands);
            foreach (var html in new System.Web.UI.Control[] { image, video, link, search }.Select(Render))
            {
                Assert.Contains("API key for <em>Bynder DAM Connector for Sitecore XP</em> is missing or has expired.", html);
            }
        }

        [Fact]
        public void ImageFieldSelectsAssetsThroughTheSelectorDialog()
        {
            // The configuration's FieldId is the field's GUID without braces and lower-cased.
            // Matching it this way is what makes the asset types, search term and flags below
            // appear in the dialog URL.
            Licensed(r => r.FieldConfiguration = new[] { new FieldConfiguration { FieldId = Hero.Trim('{', '}').ToLower(), AssetTypes = "image,video", DefaultSearchTerm = "summer", HideLimitedUsage = true, StoreMetaProperties = true, DefaultEditorDerivative = "thumbnail" } });
            // Stored wraps a selection in the form the field keeps as its value. Here a1 and a2
            // are preselected.
            var field = new AssetSelectorImageField { ID = "F1", ControlAttributes = $" fld={Hero}", Value = Stored(Selection(AssetSelectionType.Assets, null, "a1", "a2")) };

            field.HandleMessage(new Message("alteza:image:selectmultiasset(id=F1)"));
            var url = DialogUrl();
            Assert.StartsWith("/AssetSelector/AssetSelector.aspx?language=", url);
            // Each part is bracketed by & so that it matches a whole query parameter and not a
            // prefix of another one. The last part has no trailing &.
            foreach (var part in new[] { "&mode=MultiSelect&", "&assettypes=image,video&", "&preselectedassets=a1,a2&", "&apiKey=hub-key&", "&apiKeyValid=True&", "&searchTerm=summer&", "&hideLimitedUsage=True&", "&storeMetaProperties=True", "&portalurl=https://portal.example&" })
            {
                Assert.Contains(part, url);
            }

            var selection = Selection(AssetSelectionType.Assets, null, "a3");
            // Resumes the pipeline left waiting by selectmultiasset. The new selection a3 replaces
            // a1,a2 rather than being added to them.
            Page.PostBack(selection);
            Assert.Equal(Stored(selection), field.Value);
            Assert.True(Page.Modified);
            Assert.Contains("src=\"https://dam.example/a3/thumbnail.jpg\"", Pane());
            // The re-rendered pane carries a remove message for each shown asset, built from the
            // field id and the asset id.
            Assert.Contains("alteza:image:clearasset(id=F1,asset=a3)", Pane());

            // The Thumbnail field has no field configuration, so the URL falls back to image only
            // and an empty preselection.
            var single = new AssetSelectorImageField { ID = "F5", ControlAttributes = $" fld={Thumbnail}" };
            single.HandleMessage(new Message("alteza:image:selectsingleasset(id=F5)"));
            Assert.Contains("&assettypes=image&mode=SingleSelect&", DialogUrl());
            Assert.Contains("&preselectedassets=&", DialogUrl());
            single.HandleMessage(new Message("alteza:image:selectsinglefile(id=F5)"));
            Assert.Contains("&mode=SingleSelectFile&", DialogUrl());
            // A fresh page clears the commands and the Modified flag before the pipeline is
            // started directly by its method name.
            Sitecore.Context.ClientPage = new ClientPage();
            Page.Start(single, "SelectSingleFile");
            // A null result fails HasResult, so the postback pass leaves the value empty and the
            // page unmodified.
            Page.PostBack(null);
            Assert.Equal("", single.Value);
            Assert.False(Page.Modified);
        }

        [Fact]
        public void ImageFieldRemovesAndMovesAssetsOneAtATime()
        {
            Licensed();
            var field = new AssetSelectorImageField { ID = "F1", ControlAttributes = $" fld={Gallery}", Value = Stored(Selection(AssetSelectionType.Assets, null, "a1", "a2", "a3")) };
            // Gives the asset ids in stored order. The value is an XML element whose inner text is
            // the JSON of an AssetSelection.
            string Order() => string.Join(",", JsonConvert.DeserializeObject<AssetSelection>(new XmlValue(field.Value, "asset").Xml.InnerText).Assets.Select(a => a.Id));

            // Trace: a1,a2,a3 with a1 moved right gives a2,a1,a3. Moving a3 left then gives
            // a2,a3,a1, and clearing a3 leaves a2,a1.
            field.HandleMessage(new Message("alteza:image:moveright(id=F1,asset=a1)"));
            Assert.Equal("a2,a1,a3", Order());
            field.HandleMessage(new Message("alteza:image:moveleft(id=F1,asset=a3)"));
            Assert.Equal("a2,a3,a1", Order());
            field.HandleMessage(new Message("alteza:image:clearasset(id=F1,asset=a3)"));
            Assert.Equal("a2,a1", Order());
            // a1 is now last, so its pane offers a move left but no move right.
            Assert.Contains("alteza:image:moveleft(id=F1,asset=a1)", Pane());
            Assert.DoesNotContain("alteza:image:moveright(id=F1,asset=a1)", Pane());
            field.HandleMessage(new Message("alteza:image:clearasset(id=F1,asset=a2)"));
            field.HandleMessage(new Message("alteza:image:clearasset(id=F1,asset=a1)"));
            // Removing the last asset empties the value instead of leaving an empty selection.
            Assert.Equal("", field.Value);
            Assert.Contains("No media item selected.", Pane());

            field.Value = Stored(Selection(AssetSelectionType.Assets, null, "a1"));
            // Clearing the whole field also asks the browser to run the content editor's
            // validators again.
            field.HandleMessage(new Message("alteza:image:clear(id=F1)"));
            Assert.Equal("", field.Value);
            Assert.Equal("scContent.startValidators()", Commands("Eval").Last().Value);
        }

        [Fact]
        public void ImageFieldPropertiesKeepTheValue()
        {
            Licensed();
            var dam = Stored(Selection(AssetSelectionType.Assets, null, "a1"));
            var field = new AssetSelectorImageField { ID = "F1", ControlAttributes = $" fld={Hero}", Value = dam };
            field.HandleMessage(new Message("alteza:image:properties(id=F1)"));
            // Single asserts that exactly one alert was sent. The DAM value must survive both the
            // module's properties message and the standard contentimage:properties one.
            Assert.Equal("You cannot show properties on DAM selections.", Commands("Alert").Single().Value);
            Assert.Equal(dam, field.Value);
            field.HandleMessage(new Message("contentimage:properties(id=F1)"));
            Assert.Equal(dam, field.Value);
            Assert.False(Page.Modified);

            // A media library value opens the standard properties dialog. Without a postback the
            // value and Modified flag stay as they were.
            field.Value = $"<image mediaid=\"{LogoId}\" />";
            field.HandleMessage(new Message("alteza:image:properties(id=F1)"));
            Assert.StartsWith("/sitecore/shell/Applications/Media/ImageProperties.aspx", DialogUrl());
            Assert.Equal($"<image mediaid=\"{LogoId}\" />", field.Value);
            Assert.False(Page.Modified);
        }

        [Fact]
        public void ImageFieldRendersTheDamPaneOrTheMediaLibraryPreview()
        {
            // The global entry applies to image fields without their own entry. The derivative
            // square is not in the asset's data, so the preview reports it as missing.
            Licensed(r => r.FieldConfiguration = new[] { new FieldConfiguration { FieldId = "global", DefaultEditorDerivative = "square" } });
            var field = new AssetSelectorImageField { ID = "F1", ControlAttributes = $" fld={Hero}", Value = Stored(Selection(AssetSelectionType.Assets, null, "a1", "a2")) };
            var html = Render(field);
            Assert.StartsWith("<div id=\"F1_pane\" class=\"scContentControlImagePane\"", html);
            // The pattern accepts the apostrophe either HTML-encoded or literal.
            Assert.Matches("Could not load preview. Derivative (&#39;|')square(&#39;|') not found.", html);
            Assert.Contains("These images are selected from the DAM.", html);

            Licensed();
            // A file selection whose URL is a transformation shows the webimage derivative as
            // preview and reports the derivative as transformation.
            field.Value = Stored(Selection(AssetSelectionType.File, "https://dam.example/a1/transform/crop.jpg", "a1"));
            html = Render(field);
            Assert.Contains("<img src=\"https://dam.example/a1/webimage.jpg\" height=\"160\" />", html);
            Assert.Contains("Selected derivative: transformation", html);

            // A media library value renders the classic preview. The field's own alt text is shown
            // next to the media item's default alt text.
            field.Value = $"<image mediaid=\"{LogoId}\" alt=\"Field alt\" />";
            html = Render(field);
            Assert.Contains("<iframe src=\"/-/media/Images/logo.ashx?h=90&mw=640\" id=\"F1_image\" alt=\"Logo\"", html);
            Assert.Contains("Dimensions: 200 x 90", html);
            Assert.Contains("Alternate Text: \"Field alt\" (Default Alternate Text: \"Logo\")", html);
            field.Value = "";
            Assert.Contains("No media item selected.", Render(field));
        }

        [Fact]
        public void VideoFieldSelectsAFileAndClearsIt()
        {
            // global-video is the catch-all entry for video fields. Its thumbnail derivative
            // becomes the poster of the preview below.
            Licensed(r => r.FieldConfiguration = new[] { new FieldConfiguration { FieldId = "global-video", DefaultEditorDerivative = "thumbnail" } });
            var field = new AssetSelectorVideoField { ID = "F2", ControlAttributes = $" fld={Clip}" };
            Assert.Contains("No video selected.", Render(field));
            field.HandleMessage(new Message("alteza:video:selectsinglefile(id=F2)"));
            Assert.Contains("&assettypes=video&mode=SingleSelectFile&", DialogUrl());

            var selection = Selection(AssetSelectionType.File, "https://dam.example/v1.mp4", "v1");
            Page.PostBack(selection);
            Assert.Equal(Stored(selection), field.Value);
            Assert.Contains("<video controls=\"controls\" poster=\"https://dam.example/v1/thumbnail.jpg\" style=\"height:160px\"><source src=\"https://dam.example/v1.mp4\"></source></video>", Pane());
            Assert.Contains("This video is selected from the DAM.", Render(field));
            // Reopening the selector preselects the file just stored.
            field.HandleMessage(new Message("alteza:video:selectsinglefile(id=F2)"));
            Assert.Contains("&preselectedassets=v1&", DialogUrl());

            field.HandleMessage(new Message("alteza:video:clear(id=F2)"));
            Assert.Equal("", field.Value);
            Assert.Contains("No video selected.", Pane());
        }

        [Fact]
        public void GeneralLinkFieldStoresTheDamLinkAndKeepsItOnAnExternalLink()
        {
            Licensed();
            var field = new AssetSelectorGeneralLinkField { ID = "F3", ControlAttributes = $" fld={Cta}" };
            field.HandleMessage(new Message("alteza:link:insertdamlink(id=F3)"));
            // A general link field asks for no particular asset types.
            Assert.Contains("&assettypes=&mode=SingleSelectFile&", DialogUrl());
            // A selection of assets instead of a single file is not stored by the link field, so
            // the value stays empty.
            Page.PostBack(Selection(AssetSelectionType.Assets, null, "d1"));
            Assert.Equal("", field.Value);

            // The angle brackets and & in the id and URL test escaping. The link attributes are
            // XML-escaped, while the CDATA section keeps the selection text unchanged.
            var selection = Selection(AssetSelectionType.File, "https://dam.example/f.pdf?a=1&b=<2>", "d<1>");
            field.HandleMessage(new Message("alteza:link:insertdamlink(id=F3)"));
            Page.PostBack(selection);
            var stored = $"<link text=\"Name d&lt;1&gt;\" linktype=\"external\" url=\"https://dam.example/f.pdf?a=1&amp;b=&lt;2&gt;\" title=\"Desc d&lt;1&gt;\"><![CDATA[{selection}]]></link>";
            Assert.Equal(stored, field.Value);
            Assert.True(Page.Modified);
            // The rendered input holds the stored XML attribute-encoded.
            Assert.Contains(HttpUtility.HtmlAttributeEncode(stored), Render(field));

            ExternalLinkKeepsTheSelection(field, "F3", selection);
        }

        [Fact]
        public void GeneralLinkSearchFieldOpensTheBucketLinkDialogWithTheSourceFilter()
        {
            Licensed();
            var field = new AssetSelectorGeneralLinkSearchField
            {
                ID = "F4",
                ControlAttributes = $" fld={Related}",
                ItemID = NewPage().ID.ToString(),
                FieldID = Related,
                Source = "StartSearchLocation={A1B2C3D4-0000-0000-0000-000000000000}&Filter=+_templatename:Page|-_name:Old&FullTextQuery=News&SortField=_Name&TemplateFilter={T1}|{T2}",
            };
            field.HandleMessage(new Message("contentlink:bucketlink(id=F4)"));
            var url = DialogUrl();
            Assert.StartsWith("/sitecore/shell/Applications/Dialogs/Bucket link.aspx?", url);
            // Trace of the Source: StartSearchLocation gives location, each |-separated Filter
            // term loses its + or - sign, FullTextQuery gives text, SortField is lower-cased into
            // sort, and each TemplateFilter id becomes its own template term.
            Assert.Equal("location:{A1B2C3D4-0000-0000-0000-000000000000};_templatename:Page;_name:Old;text:News;sort:_name;template:{T1};template:{T2}", HttpUtility.ParseQueryString(url.Substring(url.IndexOf('?')))["filter"]);
            // With an empty Source no filter parameter is added at all.
            field.Source = "";
            field.HandleMessage(new Message("contentlink:bucketlink(id=F4)"));
            Assert.DoesNotContain("filter=", DialogUrl());

            var selection = Selection(AssetSelectionType.File, "https://dam.example/g.pdf", "g1");
            field.HandleMessage(new Message("alteza:link:insertdamlink(id=F4)"));
            Assert.Contains("/AssetSelector/AssetSelector.aspx?", DialogUrl());
            Page.PostBack(selection);
            Assert.StartsWith("<link text=\"Name g1\" linktype=\"external\" url=\"https://dam.example/g.pdf\"", field.Value);
            ExternalLinkKeepsTheSelection(field, "F4", selection);
        }

        /// <summary>
        /// Shared by both link fields: a plain external link chosen afterwards still carries the
        /// DAM selection.
        /// </summary>
        private static void ExternalLinkKeepsTheSelection(Link field, string id, string selection)
        {
            field.HandleMessage(new Message($"alteza:link:externallink(id={id})"));
            Assert.StartsWith("/sitecore/shell/Applications/Dialogs/External link.aspx?", DialogUrl());
            Page.PostBack("<link linktype=\"external\" url=\"https://other.example\" />");
            // The self-closing result is opened up so that the earlier selection can be appended
            // as CDATA. Its attributes, including the space before >, are kept as the dialog
            // returned them.
            Assert.Equal($"<link linktype=\"external\" url=\"https://other.example\" ><![CDATA[{selection}]]></link>", field.Value);
        }
    }
}
