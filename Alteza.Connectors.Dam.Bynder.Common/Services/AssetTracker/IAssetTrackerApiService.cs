/*
 * Contract for queuing asset tracker events per item and version, and for sending the queued
 * events to the API in one batch with SubmitQueue.
 */
using Alteza.Api.Dam.Bynder.Models.AssetTracker;

namespace Alteza.Connectors.Dam.Bynder.Common.Services.AssetTracker
{
    public interface IAssetTrackerApiService : IBaseApiService
    {
        void ItemSaved(string apiKey, string itemId, string itemName, string itemPath, string versionId, FieldData[] fields);
        void ItemDeleted(string apiKey, string itemId);
        void ItemVersionDeleted(string apiKey, string itemId, string versionId);
        void SubmitQueue(string apiKey);
    }
}
