/*
 * Holds one configuration record: identifiers, Outseta, Bynder and asset tracker sections, a
 * remote logging switch and per-field settings; only Id carries an explicit JSON name, "id".
 */
using Newtonsoft.Json;

namespace Alteza.Api.Dam.Bynder.Models.Configuration
{
    /// <summary>
    /// Provides a configuration model instance.
    /// </summary>
    public class ConfigurationModel
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        public string ApiKey { get; set; }

        public string SystemId { get; set; }

        public string DataModelVersion { get; set; }

        /// <summary>
        /// Each section starts as an empty instance, while the field array below has no initializer
        /// and stays null until set.
        /// </summary>
        public OutsetaConfiguration Outseta { get; set; } = new OutsetaConfiguration();

        public BynderConfiguration Bynder { get; set; } = new BynderConfiguration();

        public AssetTrackerConfiguration AssetTracker { get; set; } = new AssetTrackerConfiguration();

        public bool EnableRemoteLogging { get; set; }

        public FieldConfiguration[] FieldConfiguration { get; set; }
    }
}
