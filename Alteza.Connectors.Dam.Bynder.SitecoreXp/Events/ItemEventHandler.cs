/*
 * Sends Sitecore item events for save, copy, delete and version delete to the asset tracker, and
 * on save also reloads the connector configuration when the saved item is the settings item. Each
 * handler pulls the item out of the event arguments and passes it on with an event type to
 * HandleAssetTracking. That method asks the tracker whether tracking is enabled on every event
 * before it dispatches. The parameterless constructor takes its services from ServiceLocator, and
 * the other constructor lets callers supply them.
 */
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Services;
using Sitecore.Data.Items;
using Sitecore.Events;
using System;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Events
{
    /// <summary>
    /// Handles events relating to Sitecore item events for save, copy, delete and version delete.
    /// </summary>
    public class ItemEventHandler
    {
        private enum ItemEventType
        {
            Saved,
            Deleted,
            VersionDeleted
        }

        private IConnectorConfigurationService ConfigurationService { get; set; }
        private IAssetTrackerService AssetTrackerService { get; set; }

        public ItemEventHandler() : this(ServiceLocator.ConnectorConfigurationService, ServiceLocator.AssetTrackerService)
        {
        }

        public ItemEventHandler(IConnectorConfigurationService connectorConfigurationService, IAssetTrackerService assetTrackerService)
        {
            this.ConfigurationService = connectorConfigurationService;
            this.AssetTrackerService = assetTrackerService;
        }

        protected void OnItemSaved(object sender, EventArgs args)
        {
            var item = Event.ExtractParameter<Item>(args, 0);
            HandleConfigUpdate(item);
            HandleAssetTracking(ItemEventType.Saved, item);
        }

        protected void OnItemCopied(object sender, EventArgs args)
        {
            // This handler reads the second event parameter (index 1), while every other handler
            // here reads the first.
            var item = Event.ExtractParameter<Item>(args, 1);
            HandleAssetTracking(ItemEventType.Saved, item);
        }

        /// <summary>
        /// This runs on the deleting event, so the tracker receives the item before it is removed.
        /// </summary>
        protected void OnItemDeleting(object sender, EventArgs args)
        {
            var item = Event.ExtractParameter<Item>(args, 0);
            HandleAssetTracking(ItemEventType.Deleted, item);
        }

        protected void OnItemVersionDeleted(object sender, EventArgs args)
        {
            var item = Event.ExtractParameter<Item>(args, 0);
            HandleAssetTracking(ItemEventType.VersionDeleted, item);
        }

        /// <summary>
        /// Reloads only when the item's ID matches the configured settings ID, compared ignoring
        /// case. A null item skips the early return, so it also triggers a reload.
        /// </summary>
        private void HandleConfigUpdate(Item item)
        {
            var connectorSettingsItemId = ConfigurationService.Configuration.Local.ConnectorSettingsItemId;

            // The saved item is not the settings item.
            if (item != null && !item.ID.ToString().Equals(connectorSettingsItemId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ConfigurationService.LoadConfiguration();
        }


        private void HandleAssetTracking(ItemEventType eventType, Item item)
        {
            var isEnabled = AssetTrackerService.IsEnabled();

            if (!isEnabled)
            {
                return;
            }
            // The switch has no default case, so an event type without a case does nothing.
            switch (eventType)
            {
                case ItemEventType.Saved:
                    AssetTrackerService.ItemSaved(item);
                    break;
                case ItemEventType.Deleted:
                    AssetTrackerService.ItemDeleted(item);
                    break;
                case ItemEventType.VersionDeleted:
                    AssetTrackerService.ItemVersionDeleted(item);
                    break;
            }
        }
    }
}
