namespace Alteza.Api.Dam.Bynder.Models.Configuration
{
    /// <summary>
    /// Provides a configuration model for the asset selector.
    /// </summary>
    public class AssetSelectorConfiguration
    {
        public string Language { get; set; }

        public string Dam { get; set; }

        public bool EnableUpload { get; set; }

        /// <summary>
        /// Used when no derivative name is configured; an explicit null from JSON would replace it.
        /// </summary>
        public string PreviewDerivativeName { get; set; } = "webimage";
    }
}
