/*
 * Holds settings for one field, with its own API key, data model version and field ID, plus
 * search, display and storage switches; AssetTypes is one string, not AssetType values.
 */
namespace Alteza.Api.Dam.Bynder.Models.Configuration
{
    public class FieldConfiguration
    {
        public string ApiKey { get; set; }

        public string DataModelVersion { get; set; }

        public string FieldId { get; set; }

        public string FieldLabel { get; set; }

        public string DefaultSearchTerm { get; set; }

        public string AssetTypes { get; set; }

        public bool HideLimitedUsage { get; set; }

        public bool EnableLayoutServiceAssetResult { get; set; }

        public string DefaultEditorDerivative { get; set; }

        public bool StoreMetaProperties { get; set; }
    }
}
