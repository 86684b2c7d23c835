namespace Alteza.Api.Dam.Bynder.Models.Configuration
{
    /// <summary>
    /// Provides a configuration model for the outseta connection.
    /// </summary>
    public class OutsetaConfiguration
    {
        public string AccountId { get; set; }

        /// <summary>
        /// Nullable so an unknown plan stays distinct from false.
        /// </summary>
        public bool? PremiumPlan { get; set; }
    }
}
