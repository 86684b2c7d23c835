/*
 * Reports which DAM assets a Sitecore item references to the remote asset tracker API when the
 * item is saved, deleted or loses a version, and flushes the tracker's queue on request. On save,
 * selections from asset fields and asset references parsed out of rich text HTML are merged into
 * one FieldData array. That array is sent along with the item's id, name, full path and version
 * number. The configuration service supplies the endpoint and API key. ItemSaved, ItemDeleted and
 * ItemVersionDeleted do not check the enable flags themselves. IsEnabled and SubmitQueue apply the
 * API key check and then the tracker enable check.
 */
using Alteza.Api.Dam.Bynder.Models.AssetTracker;
using Alteza.Api.Dam.Bynder.Models.Assets;
using Alteza.Connectors.Dam.Bynder.Common;
using Alteza.Connectors.Dam.Bynder.Common.Services.AssetTracker;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Extensions;
using HtmlAgilityPack;
using Sitecore.Data.Items;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Services
{
    /// <summary>
    /// Builds asset usage reports from item fields and rich text and forwards them to the tracker
    /// API.
    /// </summary>
    public class AssetTrackerService : IAssetTrackerService
    {
        /// <summary>
        /// The configuration is read through this service on every call, so a Configuration object
        /// replaced by a later LoadConfiguration is picked up without rebuilding this class.
        /// </summary>
        private readonly ILoggingService loggingService;
        private readonly IConnectorConfigurationService connectorConfigurationService;
        private readonly IAssetTrackerApiService assetTrackerApiService;

        /// <summary>
        /// Configuration.Local must already be loaded because the endpoint URIs are read here;
        /// ConnectorConfigurationService loads it in its own constructor.
        /// </summary>
        public AssetTrackerService(ILoggingService loggingService, IConnectorConfigurationService connectorConfigurationService, IAssetTrackerApiService assetTrackerApiService)
        {
            this.loggingService = loggingService;
            this.connectorConfigurationService = connectorConfigurationService;
            this.assetTrackerApiService = assetTrackerApiService;
            // The endpoint is set on every construction, since the locator makes a new instance
            // each time.
            this.assetTrackerApiService.SetApiEndpoint(connectorConfigurationService.Configuration.Local.ApiEndpointsDomain.ToString(), connectorConfigurationService.Configuration.Local.ApiEndpointsAssetTracker.ToString());
        }

        /// <summary>
        /// The item must not be null: the log line tolerates null through ?., but the field queries
        /// below dereference it.
        /// </summary>
        public void ItemSaved(Item item)
        {
            this.loggingService.LogInfo($"(itemId: '{item?.ID}', version: '{item?.Version}')");

            // Only asset fields holding a selection are reported; a null selection drops the
            // field.
            var assetFields = item.Fields
                .Where(f => f.IsAssetField())
                .Select(f => new FieldData
                {
                    FieldId = f.ID.ToString(),
                    FieldName = f.Name,
                    Value = f.GetAssetSelection()
                })
                .Where(f => f.Value != null)
                .ToArray();

            // Rich text fields are always reported when non-empty, even with zero assets, which
            // records that nothing is used.
            var htmlStringFields = item.Fields
                .Where(f => f.TypeKey == "rich text")
                .Where(f => !String.IsNullOrEmpty(f.Value))
                .Select(f => new FieldData
                {
                    FieldId = f.ID.ToString(),
                    FieldName = f.Name,
                    Value = new AssetSelection
                    {
                        Assets = this.GetAssetsFromHtml(f.Value)
                    }
                })
                .ToArray();

            // Asset fields come first, then rich text fields. An item with neither still sends an
            // empty array, so the save is reported anyway.
            var fieldData = assetFields.Concat(htmlStringFields).ToArray();

            var apiKey = connectorConfigurationService.Configuration.ApiKey;

            // The version goes as its number only; for example, version 3 is sent as "3".
            assetTrackerApiService.ItemSaved(
                apiKey,
                item.ID.ToString(),
                item.Name,
                item.Paths.FullPath,
                item.Version.Number.ToString(),
                fieldData);
        }

        public void ItemDeleted(Item item)
        {
            this.loggingService.LogInfo($"(itemId: '{item?.ID}')");

            var apiKey = connectorConfigurationService.Configuration.ApiKey;

            // Only the item id is sent, with no version or field data.
            assetTrackerApiService.ItemDeleted(apiKey, item.ID.ToString());
        }

        public void ItemVersionDeleted(Item item)
        {
            this.loggingService.LogInfo($"(itemId: '{item?.ID}', version: '{item?.Version}')");

            var apiKey = connectorConfigurationService.Configuration.ApiKey;

            // Sends the whole Version object's string form, whereas ItemSaved sends
            // Version.Number.
            assetTrackerApiService.ItemVersionDeleted(apiKey, item.ID.ToString(), item.Version.ToString());
        }

        /// <summary>
        /// The API key check is silent, and only the disabled-by-configuration case is logged.
        /// </summary>
        public bool IsEnabled()
        {
            if (!connectorConfigurationService.Configuration.ApiKeyValid)
            {
                return false;
            }

            if (!connectorConfigurationService.Configuration.Remote.AssetTracker.Enable)
            {
                this.loggingService.LogInfo("AssetTrackerService disabled by configuration.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Repeats the same two checks as IsEnabled inline, so the queue is never submitted without
        /// a valid key and the tracker enabled.
        /// </summary>
        public void SubmitQueue()
        {
            if (!connectorConfigurationService.Configuration.ApiKeyValid)
            {
                return;
            }

            if (!connectorConfigurationService.Configuration.Remote.AssetTracker.Enable)
            {
                this.loggingService.LogInfo("AssetTrackerService disabled by configuration.");
                return;
            }

            var apiKey = connectorConfigurationService.Configuration.ApiKey;

            assetTrackerApiService.SubmitQueue(apiKey);
        }

        /// <summary>
        /// Finds every element with data-damid; the name is the last path segment of src, else
        /// href, else the id.
        /// </summary>
        private List<Asset> GetAssetsFromHtml(String html)
        {
            try
            {
                HtmlDocument htmlDoc = new HtmlDocument();
                htmlDoc.LoadHtml(html);
                // SelectNodes yields null when nothing matches; the exception is swallowed and an
                // empty list is returned.
                var assets = htmlDoc.DocumentNode.SelectNodes("//*[@data-damid]")
                    .Select(n =>
                    {
                        // The XPath only matches elements that have data-damid, so the "" default
                        // applies only in name. An empty attribute still yields an asset with an
                        // empty id.
                        var id = n.GetAttributeValue("data-damid", "");
                        var name = id;

                        var srcValue = n.GetAttributeValue("src", null);
                        var hrefValue = n.GetAttributeValue("href", null);
                        var value = srcValue.ReturnFirstNotEmpty(hrefValue, "");

                        if (!String.IsNullOrEmpty(value))
                        {
                            name = value.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? id;
                        }

                        return new Asset
                        {
                            Id = id,
                            Name = name,
                        };
                    })
                    .ToList();


                return assets;
            }
            catch
            {
            }

            // Reached after any exception, including the null from SelectNodes when no element
            // matches. The caller then still reports the field, with an empty asset list.
            return new List<Asset>();
        }
    }
}
