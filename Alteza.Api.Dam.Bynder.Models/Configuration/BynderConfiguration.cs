namespace Alteza.Api.Dam.Bynder.Models.Configuration
{
    /// <summary>
    /// Provides a configuration model for the Bynder connection.
    /// </summary>
    public class BynderConfiguration
    {
        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string PortalUrl { get; set; }

        /// <summary>
        /// Initialized so a loaded configuration without this section still has a non-null
        /// selector.
        /// </summary>
        public AssetSelectorConfiguration AssetSelector { get; set; } = new AssetSelectorConfiguration();
    }
}
