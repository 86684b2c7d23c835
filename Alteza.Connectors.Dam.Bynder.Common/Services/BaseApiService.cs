/*
 * Base for the API services. It holds the logger and the HTTP request service given by the
 * subclass, and SetApiEndpoint writes the domain and controller into that request service.
 */
using Alteza.Connectors.Dam.Bynder.Common.Services.ApiHttpRequest;

namespace Alteza.Connectors.Dam.Bynder.Common.Services
{
    public abstract class BaseApiService : IBaseApiService
    {
        protected ILoggingService LoggingService { get; private set; }
        protected IApiHttpRequestService ApiHttpRequestService { get; private set; }

        /// <summary>
        /// Becomes true once SetApiEndpoint runs, whatever values are passed, and is never reset.
        /// </summary>
        public bool EndpointSet { get; private set; }

        protected BaseApiService(ILoggingService loggingService, IApiHttpRequestService apiHttpRequestService)
        {
            LoggingService = loggingService;
            ApiHttpRequestService = apiHttpRequestService;
        }

        public void SetApiEndpoint(string domain, string controller)
        {
            ApiHttpRequestService.EndpointDomain = domain;
            ApiHttpRequestService.EndpointController = controller;
            EndpointSet = true;
        }
    }
}
