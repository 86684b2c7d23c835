using Newtonsoft.Json;

namespace Alteza.Api.Dam.Bynder.Models.Assets
{
    /// <summary>
    /// Provides the file model for a digital asset in the portal.
    /// </summary>
    public class AssetFile
    {
        /// <summary>
        /// Gets or sets the file name.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the file download URL.
        /// </summary>
        [JsonProperty("url")]
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets the file width in pixels.
        /// </summary>
        [JsonProperty("width", NullValueHandling = NullValueHandling.Ignore)]
        public int Width { get; set; }

        /// <summary>
        /// Gets or sets the file height in pixels.
        /// </summary>
        [JsonProperty("height", NullValueHandling = NullValueHandling.Ignore)]
        public int Height { get; set; }

        /// <summary>
        /// Gets or sets the file size in bytes.
        /// </summary>
        [JsonProperty("fileSize", NullValueHandling = NullValueHandling.Ignore)]
        public long FileSize { get; set; }
    }
}
