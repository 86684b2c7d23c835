/*
 * Sends single log entries to a remote logging endpoint as a JSON POST to the controller root, and
 * blocks until the call completes. Failures are reported through the local ILoggingService, if one
 * is present, and are not rethrown.
 */
using Alteza.Api.Dam.Bynder.Models.Logging;
using Alteza.Connectors.Dam.Bynder.Common.Services.ApiHttpRequest;
using System;

namespace Alteza.Connectors.Dam.Bynder.Common.Services.Logging
{
    public class LoggingApiService : BaseApiService, ILoggingApiService
    {
        public LoggingApiService(ILoggingService loggingService) : this(loggingService, ServiceLocator.ApiHttpRequestService)
        {
        }

        public LoggingApiService(ILoggingService loggingService, IApiHttpRequestService httpRequestService)
            : base(loggingService, httpRequestService)
        {
        }

        public void Log(string apiKey, string message, DateTime? date = null, string source = null, string stackTrace = null, string exceptionType = null)
        {
            // The null-conditional lets this service run without a local logger. The endpoint
            // values are read through the request service, which must be present.
            LoggingService?.LogInfo($"Calling remote logging API. (EndpointDomain={ApiHttpRequestService.EndpointDomain}, EndpointController={ApiHttpRequestService.EndpointController})");

            try
            {
                var requestModel = new LogRequestModel
                {
                    Date = date ?? DateTime.Now,
                    Message = message,
                    ExceptionType = exceptionType,
                    Source = source,
                    StackTrace = stackTrace
                };

                // The named data argument leaves methodName null, so the POST goes to
                // "/{controller}" itself.
                ApiHttpRequestService.Post<object>(apiKey, data: requestModel).Wait();
            }
            catch (Exception ex)
            {
                LoggingService?.LogError($"Error occurred while calling remote logging API.", ex?.InnerException ?? ex);
            }
        }
    }
}
