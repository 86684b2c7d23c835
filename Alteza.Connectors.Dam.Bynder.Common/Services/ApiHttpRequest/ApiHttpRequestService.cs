/*
 * Sends HTTP requests to an endpoint built from a domain and a controller path, adds an api-key
 * header, and deserializes the JSON response into the caller's type. Get puts its data in the
 * query string. Post, Put and Delete all pass through HandleJsonRequest, which sends the data as a
 * JSON body. EndpointDomain and EndpointController must be set before any call, because each
 * request creates a new HttpClient from the domain and a relative path from the controller. A
 * non-success status throws from EnsureSuccessStatusCode, and the body is then not read.
 */
using Alteza.Connectors.Dam.Bynder.Common.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Alteza.Connectors.Dam.Bynder.Common.Services.ApiHttpRequest
{
    public class ApiHttpRequestService : IApiHttpRequestService
    {
        public string EndpointDomain { get; set; }
        public string EndpointController { get; set; }

        public ApiHttpRequestService()
        {
        }

        /// <summary>
        /// Sends a GET to /{controller}/{methodName}, with data as sorted, escaped query
        /// parameters.
        /// </summary>
        public async Task<T> Get<T>(string apiKey, string methodName = null, IDictionary<string, string> data = null) where T : class
        {
            // A null or relative EndpointDomain makes the Uri constructor throw before any request
            // is sent.
            using var http = new HttpClient()
            {
                BaseAddress = new Uri(EndpointDomain),
            };

            var url = GetUrl(methodName);
            // The guard ensures ToQueryString sees a non-empty dictionary, so it never returns
            // null here and no bare "?" is added.
            if (data?.Count > 0)
            {
                url += $"?{data.ToQueryString()}";
            }

            using var req = new HttpRequestMessage
            {
                Method = HttpMethod.Get,
                RequestUri = new Uri(url, UriKind.RelativeOrAbsolute),
            };
            // Every request carries the key in an "api-key" header, and no other authentication is
            // added.
            req.Headers.Add("api-key", apiKey);
            using var response = await http.SendAsync(req).ConfigureAwait(continueOnCapturedContext: false);
            response.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false));
        }

        public async Task<T> Post<T>(string apiKey, string methodName = null, object data = null) where T : class
        {
            return await HandleJsonRequest<T>(apiKey, HttpMethod.Post, methodName, data).ConfigureAwait(continueOnCapturedContext: false);
        }

        public async Task<T> Put<T>(string apiKey, string methodName = null, object data = null) where T : class
        {
            return await HandleJsonRequest<T>(apiKey, HttpMethod.Put, methodName, data).ConfigureAwait(continueOnCapturedContext: false);
        }

        public async Task<T> Delete<T>(string apiKey, string methodName = null, object data = null) where T : class
        {
            return await HandleJsonRequest<T>(apiKey, HttpMethod.Delete, methodName, data).ConfigureAwait(continueOnCapturedContext: false);
        }

        #region Private

        /// <summary>
        /// Shared body of Post, Put and Delete. It sends data as a UTF-8 JSON body to the same URL
        /// form that Get uses.
        /// </summary>
        private async Task<T> HandleJsonRequest<T>(string apiKey, HttpMethod method, string methodName = null, object data = null) where T : class
        {
            using var http = new HttpClient()
            {
                BaseAddress = new Uri(EndpointDomain),
            };

            var url = GetUrl(methodName);
            // A null data argument serializes to the JSON text "null", so a body is still sent.
            var dataJson = JsonConvert.SerializeObject(data);

            using var req = new HttpRequestMessage
            {
                Method = method,
                RequestUri = new Uri(url, UriKind.RelativeOrAbsolute),
            };
            req.Headers.Add("api-key", apiKey);
            req.Content = new StringContent(dataJson, Encoding.UTF8, "application/json");
            using var response = await http.SendAsync(req).ConfigureAwait(continueOnCapturedContext: false);
            response.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false));
        }

        private string GetUrl(string methodName = null)
        {
            // Builds the path and collapses the double slash left by an empty part. Controller
            // "AssetTracker" with method "SubmitQueue" gives "/AssetTracker/SubmitQueue". With no
            // method, "/AssetTracker/" is trimmed to "/AssetTracker".
            return $"/{EndpointController}/{methodName}".Replace("//", "/").TrimEnd('/');
        }

        #endregion
    }
}
