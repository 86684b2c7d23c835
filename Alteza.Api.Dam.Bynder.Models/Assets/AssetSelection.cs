using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace Alteza.Api.Dam.Bynder.Models.Assets
{
    /// <summary>
    /// Provides an asset selection model.
    /// </summary>
    public class AssetSelection
    {
        /// <summary>
        /// Gets or sets the selection type.
        /// </summary>
        [JsonProperty("type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public AssetSelectionType Type { get; set; }

        /// <summary>
        /// Gets or sets the asset collection.
        /// </summary>
        [JsonProperty("assets", NullValueHandling = NullValueHandling.Ignore)]
        public List<Asset> Assets { get; set; } = new List<Asset>();

        /// <summary>
        /// Gets or sets the file value of the selection.
        /// </summary>
        [JsonProperty("file", NullValueHandling = NullValueHandling.Ignore)]
        public AssetFile File { get; set; }
    }
}
