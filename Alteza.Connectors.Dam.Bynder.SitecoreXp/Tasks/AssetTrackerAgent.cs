/*
 * Runs the asset tracker service's queue submission; the parameterless constructor takes the
 * service from the service locator.
 */
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Services;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Tasks
{
    public class AssetTrackerAgent
    {
        private IAssetTrackerService AssetTrackerService { get; set; }

        /// <summary>
        /// The locator returns a new service per call, so each agent gets its own.
        /// </summary>
        public AssetTrackerAgent() 
            : this(ServiceLocator.AssetTrackerService)
        {
        }

        public AssetTrackerAgent(IAssetTrackerService assetTrackerService)
        {
            AssetTrackerService = assetTrackerService;
        }

        public void Run()
        {
            AssetTrackerService.SubmitQueue();
        }
    }
}
