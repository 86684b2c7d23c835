/*
 * Contract for the JSON HTTP client the API services use. The two endpoint properties choose the
 * target, Get sends its data as query parameters, and the other three send it as a JSON body.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Alteza.Connectors.Dam.Bynder.Common.Services.ApiHttpRequest
{
    public interface IApiHttpRequestService
    {
        string EndpointDomain { get; set; }
        string EndpointController { get; set; }
        Task<T> Get<T>(string apiKey, string methodName = null, IDictionary<string, string> data = null) where T : class;
        Task<T> Post<T>(string apiKey, string methodName = null, object data = null) where T : class;
        Task<T> Put<T>(string apiKey, string methodName = null, object data = null) where T : class;
        Task<T> Delete<T>(string apiKey, string methodName = null, object data = null) where T : class;
    }
}
