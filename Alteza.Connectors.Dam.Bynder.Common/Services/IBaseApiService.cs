/*
 * Contract for setting a service's API domain and controller and reporting whether that was done.
 */
namespace Alteza.Connectors.Dam.Bynder.Common.Services
{
    public interface IBaseApiService
    {
        bool EndpointSet { get; }
        void SetApiEndpoint(string domain, string controller);
    }
}
