/*
 * Contract for loading connector configuration with an API key and for checking the configured
 * OAuth2 credentials.
 */
using Alteza.Api.Dam.Bynder.Models.Configuration;

namespace Alteza.Connectors.Dam.Bynder.Common.Services.Configuration
{
    public interface IConfigurationApiService : IBaseApiService
    {
        ConfigurationModel GetConfiguration(string apiKey);
        bool ValidateOAuth2Credentials(string apiKey);
    }
}
