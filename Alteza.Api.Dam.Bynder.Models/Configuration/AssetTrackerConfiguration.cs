namespace Alteza.Api.Dam.Bynder.Models.Configuration
{
    /// <summary>
    /// Provides a configuration model for the asset tracker service.
    /// </summary>
    public class AssetTrackerConfiguration
    {
        public bool Enable { get; set; }

        public bool EnableSync { get; set; }

        /// <summary>
        /// Base address of the content management instance used by the tracker.
        /// </summary>
        public string SitecoreCmUrl { get; set; }

    }
}
