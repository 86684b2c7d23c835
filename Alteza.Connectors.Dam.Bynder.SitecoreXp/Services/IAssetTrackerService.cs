/*
 * Asset tracker contract: calls for saved, deleted and version-deleted items, an enabled check,
 * and queue submission.
 */
using Sitecore.Data.Items;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Services
{
    public interface IAssetTrackerService
    {
        void ItemSaved(Item item);
        void ItemDeleted(Item item);
        void ItemVersionDeleted(Item item);
        bool IsEnabled();
        void SubmitQueue();
    }
}
