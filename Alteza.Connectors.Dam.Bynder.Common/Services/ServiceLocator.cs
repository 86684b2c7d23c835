/*
 * Supplies the default HTTP request service. Each read creates a new instance, so services built
 * through it do not share endpoint settings.
 */
using Alteza.Connectors.Dam.Bynder.Common.Services.ApiHttpRequest;

namespace Alteza.Connectors.Dam.Bynder.Common.Services
{
    static class ServiceLocator
    {
        internal static IApiHttpRequestService ApiHttpRequestService => new ApiHttpRequestService();
    }
}
