/*
 * Loads connector configuration from the configuration endpoint and checks OAuth2 credentials by
 * calling its ValidateOAuth2 method. Both calls block on the async request service and log errors
 * instead of throwing them. On failure, GetConfiguration falls back to an empty ConfigurationModel
 * and ValidateOAuth2Credentials returns false. The endpoint must be set through SetApiEndpoint
 * before either call.
 */
using Alteza.Api.Dam.Bynder.Models.Configuration;
using Alteza.Connectors.Dam.Bynder.Common.Services.ApiHttpRequest;
using System;
using System.Linq;

namespace Alteza.Connectors.Dam.Bynder.Common.Services.Configuration
{
    public class ConfigurationApiService : BaseApiService, IConfigurationApiService
    {

        public ConfigurationApiService(ILoggingService loggingService) : this(loggingService, ServiceLocator.ApiHttpRequestService)
        {
        }

        public ConfigurationApiService(ILoggingService loggingService, IApiHttpRequestService httpRequestService)
            : base(loggingService, httpRequestService)
        {
        }

        public ConfigurationModel GetConfiguration(string apiKey)
        {
            LoggingService.LogInfo($"Loading configuration from API. (EndpointDomain={ApiHttpRequestService.EndpointDomain}, EndpointController={ApiHttpRequestService.EndpointController})");
            try
            {
                // Sends a GET to the controller root with no query. Result blocks and wraps
                // failures in an AggregateException, hence the InnerException in the log.
                return ApiHttpRequestService.Get<ConfigurationModel>(apiKey).Result;
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Error occurred while loading configuration from API.", ex?.InnerException ?? ex);
            }

            // Reached only after an exception, so on failure the caller gets a default-constructed
            // model, not null.
            return new ConfigurationModel();
        }

        public bool ValidateOAuth2Credentials(string apiKey)
        {
            LoggingService.LogInfo($"Validating configured Bynder OAuth2 credentials. (EndpointDomain={ApiHttpRequestService.EndpointDomain}, EndpointController={ApiHttpRequestService.EndpointController})");
            try
            {
                // Any success status counts as valid and the response body is discarded. Any
                // exception, including a network error, leads to false.
                ApiHttpRequestService.Get<ConfigurationModel>(apiKey, "ValidateOAuth2").Wait();
                LoggingService.LogInfo($"Request succeeded: OAuth2 credentials are valid.");
                return true;
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Request failed: OAuth2 credentials are invalid.", ex?.InnerException ?? ex);
                return false;
            }
        }
    }
}
