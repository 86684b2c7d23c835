/*
 * An abstract image field for the Content Editor that renders its selected Sitecore media item as
 * a thumbnail with a details panel. DoRender resolves the item from the field's "mediaid"
 * attribute in the field's language, then builds the thumbnail URL and the details text from it.
 * The details panel reports the dimensions and alternate text, using the field's own attributes
 * alongside the media item's defaults.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Links.UrlBuilders;
using Sitecore.Resources.Media;
using Sitecore.Shell.Applications.ContentEditor;
using Sitecore.Web.UI.Sheer;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Fields
{
    public abstract class SitecoreImageField : Image
    {
        protected override void DoRender(HtmlTextWriter output)
        {
            Assert.ArgumentNotNull(output, nameof(output));
            var mediaItem = GetMediaItem();
            var src = GetSrc(mediaItem);
            var details = GetDetails(mediaItem);
            output.Write("<div id=\"" + ID + "_pane\" class=\"scContentControlImagePane\" style=\"border-top: 1px solid #ccc\">");
            output.Write("<div class=\"scContentControlImageImage\">");
            // The thumbnail loads in an iframe; when there is no media item its src is empty and
            // the alt text is blank.
            output.Write($"<iframe src=\"{src}\" id=\"{ID}_image\" alt=\"{HttpUtility.HtmlEncode(mediaItem?["Alt"] ?? string.Empty)}\" frameborder=\"0\" marginwidth=\"0\" marginheight=\"0\" width=\"100%\" height=\"128\" allowtransparency=\"allowtransparency\"></iframe>");
            output.Write("</div>");
            output.Write("<div id=\"" + ID + "_details\" class=\"scContentControlImageDetails\">");
            output.Write(details);
            output.Write("</div>");
            output.Write("</div>");
        }

        private string GetSrc(MediaItem mediaItem)
        {
            if (mediaItem == null)
            {
                return string.Empty;
            }

            var thumbnailOptions = MediaUrlBuilderOptions.GetThumbnailOptions(mediaItem);
            // A missing or non-numeric Height falls back to 128. Heights are capped at 128, so
            // "600" gives 128 and "90" gives 90.
            if (!int.TryParse(mediaItem.InnerItem["Height"], out var height))
            {
                height = 128;
            }
            thumbnailOptions.Height = Math.Min(128, height);
            thumbnailOptions.MaxWidth = 640;
            thumbnailOptions.UseDefaultIcon = true;
            // Width is capped at 640, and a default icon is shown when the media has no preview.
            return MediaManager.GetMediaUrl(mediaItem, thumbnailOptions);
        }

        private Item GetMediaItem()
        {
            var id = base.XmlValue.GetAttribute("mediaid");
            // An empty mediaid means no image is chosen; GetSrc and GetDetails then produce an
            // empty src and the "No media item selected." text.
            if (id.Length == 0)
            {
                return null;
            }

            var language = Sitecore.Globalization.Language.Parse(this.ItemLanguage);
            // The item is read from the client content database in the field's item language, so
            // language-specific fields such as Alt match that version.
            return Sitecore.Client.ContentDatabase.GetItem(id, language);
        }

        private string GetDetails(MediaItem mediaItem)
        {
            if (mediaItem == null)
            {
                return Translate.Text("No media item selected.");
            }

            var innerItem = mediaItem.InnerItem;
            var builder = new StringBuilder();
            builder.Append("<div>" + Translate.Text("This image is selected from the Sitecore Media Library.") + "</div>");
            builder.Append("<div style=\"padding:2px 0px 0px 0px\">");
            string dimensions = innerItem["Dimensions"];
            // Width and height are HTML-encoded because they come from the field value and are
            // written into markup.
            var width = HttpUtility.HtmlEncode(XmlValue.GetAttribute("width"));
            var height = HttpUtility.HtmlEncode(XmlValue.GetAttribute("height"));
            // When either override is set, both overrides are shown with the original dimensions;
            // otherwise only the original dimensions are shown.
            if (!string.IsNullOrEmpty(width) || !string.IsNullOrEmpty(height))
            {
                builder.Append(Translate.Text("Dimensions: {0} x {1} (Original: {2})", width, height, dimensions));
            }
            else
            {
                builder.Append(Translate.Text("Dimensions: {0}", dimensions));
            }

            builder.Append("</div>");
            builder.Append("<div style=\"padding:2px 0px 0px 0px\">");
            string defaultAlt = HttpUtility.HtmlEncode(innerItem["Alt"]);
            string alt = HttpUtility.HtmlEncode(XmlValue.GetAttribute("alt"));
            // Both alt texts are shown when both exist. Otherwise whichever one exists is shown,
            // and a warning appears when neither does.
            if (!string.IsNullOrEmpty(alt) && !string.IsNullOrEmpty(defaultAlt))
            {
                builder.Append(Translate.Text("Alternate Text: \"{0}\" (Default Alternate Text: \"{1}\")", alt, defaultAlt));
            }
            else if (!string.IsNullOrEmpty(alt))
            {
                builder.Append(Translate.Text("Alternate Text: \"{0}\"", alt));
            }
            else if (!string.IsNullOrEmpty(defaultAlt))
            {
                builder.Append(Translate.Text("Default Alternate Text: \"{0}\"", defaultAlt));
            }
            else
            {
                builder.Append(Translate.Text("Warning: Alternate Text is missing."));
            }

            builder.Append("</div>");
            return builder.ToString();
        }
    }
}
