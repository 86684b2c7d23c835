/*
 * Builds Open Graph meta tags for the current page, overriding the SXA repository for fields that
 * the IsAssetField extension accepts. Other fields go to the base logic. Asset fields use the URL
 * of the first file of their single asset. Failing that, values with image markup resolve to an
 * absolute media URL.
 */
namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Services
{
    using System.Linq;

    using Sitecore.Data.Fields;
    using Sitecore.Data.Items;
    using Sitecore.Data.Templates;
    using Sitecore.Links.UrlBuilders;
    using Sitecore.Resources.Media;
    using Sitecore.XA.Feature.SiteMetadata.Models;
    using Sitecore.XA.Feature.SiteMetadata.Repositories.OpenGraphMetadata;

    using Alteza.Connectors.Dam.Bynder.SitecoreXp.Extensions;

    public class SxaOpenGraphMetadataRepository : OpenGraphMetadataRepository
    {
        protected override MetaTagModel GetMetatag(string property, Sitecore.Data.ID fieldId)
        {
            Field field = PageContext.Current.Fields[fieldId];
            // A missing field or an empty value produces no tag.
            if (string.IsNullOrEmpty(field?.Value))
            {
                return null;
            }
            if (!field.IsAssetField())
            {
                return base.GetMetatag(property, fieldId);
            }
            var asset = field.GetSingleAsset();
            // The null checks send a missing asset or an empty file list on to the image check
            // instead of throwing.
            var file = asset?.Files?.FirstOrDefault();
            if (file != null)
            {
                return new MetaTagModel
                {
                    Id = fieldId,
                    Property = property,
                    Content = file.Url
                };
            }
            // The value is treated as image field XML and read through ImageField.
            if (field.Value.StartsWith("<image"))
            {
                return new MetaTagModel
                {
                    Id = fieldId,
                    Property = property,
                    Content = GetImageUrl(field)
                };
            }
            // An asset field with neither a file nor image markup produces no tag.
            return null;
        }

        private string GetImageUrl(Field field)
        {
            if (field == null)
            {
                return string.Empty;
            }
            var imageField = (ImageField)field;
            // An image field with no linked media item gives an empty content string, not null.
            if (imageField?.MediaItem == null)
            {
                return string.Empty;
            }
            MediaItem mediaItem = imageField.MediaItem;
            MediaUrlBuilderOptions options = new MediaUrlBuilderOptions
            {
                AlwaysIncludeServerUrl = true
            };
            return MediaManager.GetMediaUrl(mediaItem, options);
        }
    }
}
