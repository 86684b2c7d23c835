using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace Alteza.Api.Dam.Bynder.Models.Assets
{
    /// <summary>
    /// Provides a model for a digital asset managed in the portal.
    /// </summary>
    public class Asset : IComparable
    {
        /// <summary>
        /// Gets or sets the ID of the asset.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the name of the asset.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the description of the asset.
        /// </summary>
        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the type of the asset.
        /// </summary>
        [JsonProperty("assetType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public AssetType AssetType { get; set; }

        /// <summary>
        /// Gets or sets the creation date of the asset.
        /// </summary>
        [JsonProperty("createDate")]
        public DateTime? CreatedAt { get; set; }

        /// <summary>
        /// Gets or sets the publish date of the asset.
        /// </summary>
        [JsonProperty("publishDate")]
        public DateTime? PublishedAt { get; set; }

        /// <summary>
        /// Gets or sets the last meta update date of the asset.
        /// </summary>
        [JsonProperty("updateDate")]
        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// Gets or sets the files of the asset.
        /// </summary>
        [JsonProperty("files")]
        public IEnumerable<AssetFile> Files { get; set; }

        /// <summary>
        /// Each meta property maps to an array because one property can hold several values.
        /// </summary>
        [JsonProperty("metaproperties")]
        public Dictionary<string, string[]> MetaProperties { get; set; }

        /// <summary>
        /// Performs a comparison.
        /// </summary>
        /// <param name="obj">The object to compare against.</param>
        /// <returns>Zero when equal.</returns>
        public int CompareTo(object obj)
        {
            // Compares by ID, ignoring case, against another asset's ID or any other object's
            // ToString(); a null argument compares against null, so an asset with a non-null ID
            // sorts after it.
            return string.Compare(this.Id, obj is Asset asset ? asset.Id : obj?.ToString(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
