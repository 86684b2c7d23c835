namespace Alteza.Api.Dam.Bynder.Models.AssetTracker
{
    /// <summary>
    /// Provides the model of one queued asset tracker event.
    /// </summary>
    public class AssetTrackerRequestModel
    {
        /// <summary>
        /// Gets or sets what happened to the item.
        /// </summary>
        public HttpMethod Method { get; set; }

        public string ItemId { get; set; }

        public string ItemName { get; set; }

        public string ItemPath { get; set; }

        public string VersionId { get; set; }

        /// <summary>
        /// Gets or sets the asset fields of the item.
        /// </summary>
        public FieldData[] Fields { get; set; }
    }
}
