/*
 * Holds per-field settings as plain settable properties with no validation; unset strings stay
 * null and HideLimitedUsage defaults to false.
 */
namespace Alteza.Api.Dam.Bynder.Models.Configuration
{
    public class FieldConfigurationModel
    {
        
        public string ApiKey { get; set; }

        public string FieldId { get; set; }

        public string FieldLabel { get; set; }

        public string DefaultSearchTerm { get; set; }

        public string AssetTypes { get; set; }

        public bool HideLimitedUsage { get; set; }
    }
}
