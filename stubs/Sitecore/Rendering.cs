// Stand-in for the Sitecore host (rendering): the renderField pipeline's arguments and base
// processors, media URLs, content editor warnings, the Layout Service's field serializers, the
// bucket link filter and SXA's Open Graph repository. Only what the module calls, written from its
// callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Sitecore.Collections;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.LayoutService.Serialization;
using Sitecore.LayoutService.Serialization.FieldSerializers;
using Sitecore.Links.UrlBuilders;
using Sitecore.Pipelines;
using Sitecore.Pipelines.RenderField;
using Sitecore.Shell.Applications.ContentEditor;
using Sitecore.XA.Feature.SiteMetadata.Models;
using Sitecore.Xml.Xsl;

namespace Sitecore.Xml.Xsl
{
    public class RenderFieldResult
    {
        public RenderFieldResult(string firstPart)
        {
            FirstPart = firstPart;
        }

        public static RenderFieldResult Empty => new RenderFieldResult(string.Empty);

        public string FirstPart { get; }

        public override string ToString() => FirstPart;
    }
}

namespace Sitecore.Pipelines.RenderField
{
    public class RenderFieldArgs : PipelineArgs
    {
        public RenderFieldArgs(Field field)
        {
            Item = field.Item;
            FieldTypeKey = field.TypeKey;
            FieldValue = field.Value;
        }

        public Item Item { get; }
        public string FieldTypeKey { get; }
        public string FieldValue { get; }
        public SafeDictionary<string> Parameters { get; } = new SafeDictionary<string>();
        public SafeDictionary<string> WebEditParameters { get; } = new SafeDictionary<string>();
        public bool DisableWebEditFieldWrapping { get; set; }
        public bool DisableWebEditContentEditing { get; set; }
        public RenderFieldResult Result { get; set; }
    }

    /// <summary>
    /// Renders an image field's media item as &lt;img&gt;.
    /// </summary>
    public class GetImageFieldValue
    {
        public virtual void Process(RenderFieldArgs args)
        {
            if (!IsImage(args))
            {
                return;
            }

            // Render parameters such as width, height or class are ignored, and only src and alt
            // are written; Sitecore's image renderer also applies those parameters and the field's
            // own width, height and other attributes.
            var xml = new XmlValue(args.FieldValue, "image");
            var mediaItem = args.Item.Database.GetItem(xml.GetAttribute("mediaid"));
            args.Result = mediaItem == null ? RenderFieldResult.Empty : new RenderFieldResult(
                $"<img src=\"{HttpUtility.HtmlAttributeEncode(Resources.Media.MediaManager.GetMediaUrl(mediaItem, new MediaUrlBuilderOptions()))}\" alt=\"{HttpUtility.HtmlAttributeEncode(xml.GetAttribute("alt").Length > 0 ? xml.GetAttribute("alt") : mediaItem["Alt"])}\" />");
        }

        protected virtual bool IsImage(RenderFieldArgs args) => args.FieldTypeKey == "image";
    }

    /// <summary>
    /// Renders a link field as &lt;a&gt;.
    /// </summary>
    public class GetLinkFieldValue
    {
        public void Process(RenderFieldArgs args)
        {
            if (SkipProcessor(args))
            {
                return;
            }

            var xml = new XmlValue(args.FieldValue, "link");
            // Only url, title and text are used; Sitecore's link renderer also resolves internal
            // links through their item id and adds target, class, query string and anchor.
            args.Result = new RenderFieldResult(
                $"<a href=\"{HttpUtility.HtmlAttributeEncode(xml.GetAttribute("url"))}\" title=\"{HttpUtility.HtmlAttributeEncode(xml.GetAttribute("title"))}\">{HttpUtility.HtmlEncode(xml.GetAttribute("text"))}</a>");
        }

        protected virtual bool SkipProcessor(RenderFieldArgs args) => args.FieldTypeKey != "general link" && args.FieldTypeKey != "link";
    }
}

namespace Sitecore.Web.UI.WebControls
{
    /// <summary>
    /// Renders a field through the renderField pipeline.
    /// </summary>
    public static class FieldRenderer
    {
        public static string Render(Field field)
        {
            var args = new RenderFieldArgs(field);
            CorePipeline.Run("renderField", args);
            return args.Result?.ToString() ?? field.Value;
        }
    }
}

namespace Sitecore.Links.UrlBuilders
{
    public class MediaUrlBuilderOptions
    {
        public int? Height { get; set; }
        public int? MaxWidth { get; set; }
        public bool? UseDefaultIcon { get; set; }
        public bool? AlwaysIncludeServerUrl { get; set; }

        public static MediaUrlBuilderOptions GetThumbnailOptions(MediaItem item) => new MediaUrlBuilderOptions { Height = 128 };
    }
}

namespace Sitecore.Resources.Media
{
    public static class MediaManager
    {
        /// <summary>
        /// E.g. "/-/media/Images/logo.ashx?h=128&amp;mw=640" for /sitecore/media library/Images/logo.
        /// </summary>
        public static string GetMediaUrl(MediaItem item, MediaUrlBuilderOptions options)
        {
            var path = item.InnerItem.Paths.FullPath.Replace("/sitecore/media library", string.Empty);
            var query = string.Join("&", new[] { options.Height == null ? null : "h=" + options.Height, options.MaxWidth == null ? null : "mw=" + options.MaxWidth }.Where(p => p != null));
            return (options.AlwaysIncludeServerUrl == true ? "http://localhost" : string.Empty) + "/-/media" + path + ".ashx" + (query.Length > 0 ? "?" + query : string.Empty);
        }
    }
}

namespace Sitecore.Pipelines.GetContentEditorWarnings
{
    public class GetContentEditorWarningsArgs : PipelineArgs
    {
        public GetContentEditorWarningsArgs(Item item)
        {
            Item = item;
        }

        public Item Item { get; }
        public List<ContentEditorWarning> Warnings { get; } = new List<ContentEditorWarning>();

        public ContentEditorWarning Add()
        {
            var warning = new ContentEditorWarning();
            Warnings.Add(warning);
            return warning;
        }

        public class ContentEditorWarning
        {
            public string Title { get; set; }
            public string Text { get; set; }
            public string Icon { get; set; }
        }
    }
}

namespace Sitecore.LayoutService.Serialization
{
    public interface IFieldRenderer
    {
        FieldRendererResult RenderField(Field field, bool disableEditing);
    }

    /// <summary>
    /// The host's field renderer: the renderField pipeline.
    /// </summary>
    public class FieldRenderer : IFieldRenderer
    {
        /// <summary>
        /// disableEditing is ignored, so the field always goes through the renderField pipeline
        /// unchanged; the Layout Service's renderer uses it to switch off editing markup.
        /// </summary>
        public FieldRendererResult RenderField(Field field, bool disableEditing) => new FieldRendererResult(Web.UI.WebControls.FieldRenderer.Render(field));
    }

    public class FieldRendererResult
    {
        private readonly string html;

        public FieldRendererResult(string html)
        {
            this.html = html;
        }

        public override string ToString() => html;
    }

    public class SerializationOptions
    {
        public bool DisableEditing { get; set; }
    }
}

namespace Sitecore.LayoutService.Serialization.FieldSerializers
{
    public abstract class BaseFieldSerializer
    {
        protected BaseFieldSerializer(IFieldRenderer fieldRenderer)
        {
            FieldRenderer = fieldRenderer;
        }

        protected IFieldRenderer FieldRenderer { get; }

        /// <summary>
        /// Writes the field as a property named after it.
        /// </summary>
        public void Serialize(Field field, JsonTextWriter writer)
        {
            writer.WritePropertyName(field.Name);
            WriteValue(field, writer);
        }

        protected abstract void WriteValue(Field field, JsonTextWriter writer);

        protected FieldRendererResult RenderField(Field field, bool disableEditing) => FieldRenderer.RenderField(field, disableEditing);
    }

    public class ImageFieldSerializer : BaseFieldSerializer
    {
        public ImageFieldSerializer(IFieldRenderer fieldRenderer) : base(fieldRenderer)
        {
        }

        /// <summary>
        /// The image properties are the attributes of the first &lt;img&gt; of the rendered field, HTML-decoded.
        /// </summary>
        protected override void WriteValue(Field field, JsonTextWriter writer)
        {
            var html = new HtmlDocument();
            html.LoadHtml(RenderField(field, false).ToString());
            var imageProperties = new Dictionary<string, string>();
            foreach (var attribute in html.DocumentNode.SelectSingleNode("//img")?.Attributes ?? Enumerable.Empty<HtmlAttribute>())
            {
                imageProperties[attribute.Name] = HttpUtility.HtmlDecode(attribute.Value);
            }

            WriteImageObject(imageProperties, field, writer);
        }

        protected virtual void WriteImageObject(IDictionary<string, string> imageProperties, Field field, JsonTextWriter writer)
        {
            writer.WriteRawValue(JsonConvert.SerializeObject(imageProperties));
        }
    }

    public class GeneralLinkFieldSerializer : BaseFieldSerializer
    {
        public GeneralLinkFieldSerializer(IFieldRenderer fieldRenderer) : base(fieldRenderer)
        {
        }

        protected override void WriteValue(Field field, JsonTextWriter writer)
        {
            LinkField linkField = field;
            WriteLinkObject(linkField.GetAttributes(), linkField, writer);
        }

        protected virtual void WriteLinkObject(IDictionary<string, string> properties, LinkField field, JsonTextWriter writer)
        {
            writer.WriteRawValue(JsonConvert.SerializeObject(properties));
        }
    }
}

namespace Sitecore.LayoutService.Serialization.Pipelines.GetFieldSerializer
{
    public class GetFieldSerializerPipelineArgs : PipelineArgs
    {
        public Field Field { get; set; }
        public BaseFieldSerializer Result { get; set; }
    }

    /// <summary>
    /// Sets the result for the field types listed in FieldTypes.
    /// </summary>
    public abstract class BaseGetFieldSerializer
    {
        protected BaseGetFieldSerializer(IFieldRenderer fieldRenderer)
        {
            FieldRenderer = fieldRenderer;
        }

        protected IFieldRenderer FieldRenderer { get; }
        public List<string> FieldTypes { get; } = new List<string>();

        public void Process(GetFieldSerializerPipelineArgs args)
        {
            if (args.Result == null && FieldTypes.Contains(args.Field.TypeKey))
            {
                SetResult(args);
            }
        }

        protected abstract void SetResult(GetFieldSerializerPipelineArgs args);
    }
}

namespace Sitecore.Abstractions
{
    public class BaseClient
    {
        public virtual Database ContentDatabase => Client.ContentDatabase;
    }
}

namespace Sitecore.Buckets.Util
{
    public static class Constants
    {
        public const string FilterUrlHandleName = "filter";
    }
}

namespace Sitecore.Buckets.FieldTypes
{
    public class SourceFilterBuilderFactory
    {
        public SourceFilterBuilder CreateSourceFilterBuilder(Item item, string fieldId, string source) => new SourceFilterBuilder(source);
    }

    /// <summary>
    /// Turns a bucket field's Source, e.g. "StartSearchLocation={…}&amp;Filter=+a:b|-c:d", into
    /// filter parts such as "location:{…}".
    /// </summary>
    public class SourceFilterBuilder
    {
        private readonly Dictionary<string, string> source;
        private readonly List<KeyValuePair<string, string>> parts = new List<KeyValuePair<string, string>>();

        public SourceFilterBuilder(string source)
        {
            this.source = (source ?? string.Empty).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(setting => setting.Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : string.Empty);
        }

        public void BuildLocationPart(string name, string key) => BuildPart(name, key);

        /// <summary>
        /// Each '|'-separated filter, e.g. "+_templatename:Page", is a part of its own.
        /// </summary>
        public void BuildFilterPart(string name)
        {
            foreach (var filter in Setting(name).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = filter.TrimStart('+', '-').Split(new[] { ':' }, 2);
                parts.Add(new KeyValuePair<string, string>(pair[0], pair.Length > 1 ? pair[1] : string.Empty));
            }
        }

        /// <summary>
        /// Adds "key:value" for a setting of the source; lower-cased unless keepCase, and one part
        /// per '|'-separated value when splitValues.
        /// </summary>
        public void BuildPart(string name, string key, bool keepCase = true, bool splitValues = false)
        {
            var value = Setting(name);
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            foreach (var entry in splitValues ? value.Split('|') : new[] { value })
            {
                parts.Add(new KeyValuePair<string, string>(key, keepCase ? entry : entry.ToLowerInvariant()));
            }
        }

        public List<KeyValuePair<string, string>> GetResult() => parts;

        private string Setting(string name) => source.TryGetValue(name, out var value) ? value : string.Empty;

        public string JoinParts(string partSeparator, string keySeparator, List<KeyValuePair<string, string>> result)
        {
            return string.Join(partSeparator, result.Select(p => p.Key + keySeparator + p.Value));
        }
    }
}

namespace Sitecore.XA.Feature.SiteMetadata.Models
{
    public class MetaTagModel
    {
        public ID Id { get; set; }
        public string Property { get; set; }
        public string Content { get; set; }
    }
}

namespace Sitecore.XA.Feature.SiteMetadata.Repositories.OpenGraphMetadata
{
    /// <summary>
    /// The page being rendered.
    /// </summary>
    public static class PageContext
    {
        public static Item Current { get; set; }
    }

    /// <summary>
    /// The Open Graph tag for a field of the current page: its value.
    /// </summary>
    public class OpenGraphMetadataRepository
    {
        public MetaTagModel GetTag(string property, ID fieldId) => GetMetatag(property, fieldId);

        protected virtual MetaTagModel GetMetatag(string property, ID fieldId)
        {
            var value = PageContext.Current.Fields[fieldId]?.Value;
            return string.IsNullOrEmpty(value) ? null : new MetaTagModel { Id = fieldId, Property = property, Content = value };
        }
    }
}
