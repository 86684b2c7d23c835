/*
 * Collects asset tracker events (item saved, item deleted, version deleted) in a static queue and
 * sends them as one batch when SubmitQueue runs. The event methods only build a request model and
 * add it under lockQueue, and nothing goes over the network until SubmitQueue. Because the queue
 * is static, events from every instance share it, and any instance's SubmitQueue posts them all.
 * The endpoint comes from BaseApiService, so SetApiEndpoint must be called before SubmitQueue.
 * Every public method logs failures instead of throwing them.
 */
using Alteza.Api.Dam.Bynder.Models.AssetTracker;
using Alteza.Connectors.Dam.Bynder.Common.Services.ApiHttpRequest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alteza.Connectors.Dam.Bynder.Common.Services.AssetTracker
{
    public class AssetTrackerApiService : BaseApiService, IAssetTrackerApiService
    {
        /// <summary>
        /// Static, so every instance shares it. Adds, snapshots and removals all take lockQueue.
        /// </summary>
        static List<AssetTrackerRequestModel> queue = new List<AssetTrackerRequestModel>();
        static object lockQueue = new object();

        /// <summary>
        /// ServiceLocator returns a new request service on each read, so each instance built this
        /// way keeps its own endpoint settings.
        /// </summary>
        public AssetTrackerApiService(ILoggingService loggingService) : this(loggingService, ServiceLocator.ApiHttpRequestService)
        {
        }

        public AssetTrackerApiService(ILoggingService loggingService, IApiHttpRequestService apiHttpRequestService) : base(loggingService, apiHttpRequestService)
        {
        }

        /// <summary>
        /// Queues a Post event that carries the item's name, path, version and field values.
        /// </summary>
        public void ItemSaved(string apiKey, string itemId, string itemName, string itemPath, string versionId, FieldData[] fields)
        {
            LoggingService.LogInfo($"AssetTrackerApiService.ItemSaved");
            try
            {
                var requestModel = new AssetTrackerRequestModel
                {
                    Method = HttpMethod.Post,
                    ItemId = itemId,
                    ItemName = itemName,
                    ItemPath = itemPath,
                    VersionId = versionId,
                    Fields = fields
                };

                AddToQueue(requestModel);
            }
            catch (Exception ex)
            {
                // Logs the inner exception when there is one, otherwise the exception itself.
                LoggingService.LogError($"Error occurred while calling AssetTracker API.", ex?.InnerException ?? ex);
            }
        }

        /// <summary>
        /// Queues a Delete event that identifies the item by its id alone.
        /// </summary>
        public void ItemDeleted(string apiKey, string itemId)
        {
            LoggingService.LogInfo($"AssetTrackerApiService.ItemDeleted");
            try
            {
                var requestModel = new AssetTrackerRequestModel
                {
                    Method = HttpMethod.Delete,
                    ItemId = itemId,
                };

                AddToQueue(requestModel);
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Error occurred while calling AssetTracker API.", ex?.InnerException ?? ex);
            }
        }

        /// <summary>
        /// Queues a DeleteVersion event for one version of an item.
        /// </summary>
        public void ItemVersionDeleted(string apiKey, string itemId, string versionId)
        {
            LoggingService.LogInfo($"AssetTrackerApiService.ItemDeleted");
            try
            {
                var requestModel = new AssetTrackerRequestModel
                {
                    Method = HttpMethod.DeleteVersion,
                    ItemId = itemId,
                    VersionId = versionId
                };

                AddToQueue(requestModel);
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Error occurred while calling AssetTracker API.", ex?.InnerException ?? ex);
            }
        }

        /// <summary>
        /// Sends every queued event in one POST to "{controller}/SubmitQueue", then removes the
        /// sent events from the queue.
        /// </summary>
        public void SubmitQueue(string apiKey)
        {
            LoggingService.LogInfo($"AssetTrackerApiService.SubmitQueue (EndpointDomain={ApiHttpRequestService.EndpointDomain}, EndpointController={ApiHttpRequestService.EndpointController}/SubmitQueue)");

            // With an empty queue the method returns early, so no empty batch is ever posted.
            if (queue.Count == 0)
            {
                LoggingService.LogInfo($"Queue is empty. API not called");
                return;
            }

            // ToArray takes a snapshot under the lock, so the array sent is fixed even if events
            // are added during the post.
            AssetTrackerRequestModel[] sent;
            lock (lockQueue)
            {
                sent = queue.ToArray();
            }

            try
            {
                LoggingService.LogInfo($"Queue contains {sent.Length} requests. Submitting to API.");
                // Wait blocks until the POST ends. A failure arrives wrapped in an
                // AggregateException, which is why the log unwraps InnerException.
                ApiHttpRequestService.Post<object>(apiKey, "SubmitQueue", sent).Wait();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error occurred while calling AssetTracker API.", ex?.InnerException ?? ex);
            }

            // Runs even after a failed post, so the events that failed are dropped and not
            // retried. Events added after the snapshot stay queued for the next submit.
            ClearQueue(sent);
        }

        /// <summary>
        /// Only path that adds to the queue. It is called by all three event methods.
        /// </summary>
        void AddToQueue(AssetTrackerRequestModel request)
        {
            lock (lockQueue)
            {
                queue.Add(request);
            }
        }

        void ClearQueue(AssetTrackerRequestModel[] sent)
        {
            lock (lockQueue)
            {
                LoggingService.LogInfo($"Clearing queue.");
                // Removes only entries found in the snapshot. For example, if three were sent and
                // two arrived during the POST, those two remain queued.
                queue.RemoveAll(sent.Contains);
            }
        }
    }
}
