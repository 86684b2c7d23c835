/*
 * Builds and holds the connector configuration: local values from Sitecore settings, the settings
 * item and API key from the content database, and remote values fetched through the configuration
 * API service. The constructor loads everything at once, so a missing setting or malformed URI
 * makes construction fail. The loaded local configuration then drives the first-run flag, which is
 * read and cleared only on the master database. It also drives the check of the web.config
 * Content-Security-Policy header against the DAM domain chosen from the remote settings.
 */
using Alteza.Connectors.Dam.Bynder.Common;
using Alteza.Connectors.Dam.Bynder.Common.Services.Configuration;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Exceptions;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Models.Configuration;
using Sitecore;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Links;
using Sitecore.SecurityModel;
using System;
using System.Web;
using System.Xml;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Services
{
    public class ConnectorConfigurationService : IConnectorConfigurationService
    {
        private readonly ILoggingService loggingService;
        private readonly IConfigurationApiService configurationApiService;
        /// <summary>
        /// Database the settings item and API key are read from; the first-run methods act only
        /// when its name is master.
        /// </summary>
        private readonly Database database;

        public ConnectorConfiguration Configuration { get; private set; }

        public const String ConnectorSettingsTemplateId = "{87F9486C-B6F2-49D9-9AF5-80A82A2D4919}";
        public const String ApiKeyFieldId = "{B6F0100B-8721-40C6-99EB-3F8FEB299D7A}";
        public const String FirstRunFieldId = "{2E3EE356-44D6-4BA8-8287-8B00E14FF792}";

        /// <summary>
        /// Uses the context database, falling back to master when there is none.
        /// </summary>
        public ConnectorConfigurationService(ILoggingService loggingService, IConfigurationApiService configurationApiService) :
            this(loggingService, configurationApiService, Context.Database ?? Sitecore.Configuration.Factory.GetDatabase("master"))
        {
        }

        public ConnectorConfigurationService(ILoggingService loggingService, IConfigurationApiService configurationApiService, Database database)
        {
            this.loggingService = loggingService;
            this.configurationApiService = configurationApiService;
            this.database = database;
            LoadConfiguration();
        }

        public void LoadConfiguration()
        {
            // Local settings must come first because they supply the settings item ID and the API
            // endpoints used by every later step.
            Configuration = new ConnectorConfiguration { Local = GetLocalConfiguration() };

            Configuration.ConnectorSettingsItem = database?.GetItem(this.Configuration.Local.ConnectorSettingsItemId);

            // The endpoint has to be set before the remote configuration is requested; the key
            // passed may be null when the settings item lacks one.
            this.configurationApiService.SetApiEndpoint(Configuration.Local.ApiEndpointsDomain.ToString(), Configuration.Local.ApiEndpointsConfiguration.ToString());
            var apiKey = GetLocalApiKey();
            Configuration.Remote = configurationApiService.GetConfiguration(apiKey);


            // Only the Sitecore logging service gets the logging endpoint and remote-logging
            // values, and only after the remote configuration has been fetched.
            if (loggingService is SitecoreLoggingService sitecoreLoggingService)
            {
                sitecoreLoggingService.LoggingApiService.SetApiEndpoint(Configuration.Local.ApiEndpointsDomain.ToString(), Configuration.Local.ApiEndpointsLogging.ToString());
                sitecoreLoggingService.RemoteLoggingEnabled = Configuration.RemoteLoggingEnabled;
                sitecoreLoggingService.ApiKey = Configuration.ApiKey;
            }

            // Credentials are validated only when both client ID and secret are present; otherwise
            // the valid flag is not set here.
            if (!String.IsNullOrEmpty(Configuration.Remote.Bynder.ClientId) && !String.IsNullOrEmpty(Configuration.Remote.Bynder.ClientSecret))
            {
                Configuration.OAuth2CredentialsValid = configurationApiService.ValidateOAuth2Credentials(apiKey);
            }

            loggingService.LogInfo("Succesfully loaded configuration.");
        }

        public bool IsFirstRun()
        {
            // Any database other than master reports no first run. The flag itself is read from
            // master with security disabled, and only the exact text True counts, so a missing
            // item or field gives false.
            if (database.Name != "master")
            {
                return false;
            }

            using (new SecurityDisabler())
            {
                var db = Sitecore.Configuration.Factory.GetDatabase("master");
                var item = db?.GetItem(Configuration.Local.ConnectorSettingsItemId);
                return item?[FirstRunFieldId] == "True";
            }
        }

        public void SetFirstRun()
        {
            if (database.Name != "master")
            {
                return;
            }

            // Writes False into the flag so later IsFirstRun calls return false; a missing item is
            // left untouched.
            using (new SecurityDisabler())
            {
                var db = Sitecore.Configuration.Factory.GetDatabase("master");
                var item = db?.GetItem(Configuration.Local.ConnectorSettingsItemId);
                if (item != null)
                {
                    item.Editing.BeginEdit();
                    item[FirstRunFieldId] = "False";
                    item.Editing.EndEdit();
                }
            }
        }

        private LocalConfiguration GetLocalConfiguration()
        {
            // Required values go through GetSetting and throw when empty, while the two boolean
            // flags count as on only for true in any case. Domains must parse as absolute URIs and
            // endpoints as relative ones, or the Uri constructor throws.
            return new LocalConfiguration
            {
                ConnectorSettingsItemId = GetSetting("Alteza.Dam.Items.ConnectorSettings"),
                ApiEndpointsDomain = new Uri(GetSetting("Alteza.Dam.Api.Endpoints.Domain"), UriKind.Absolute),
                ApiEndpointsConfiguration = new Uri(GetSetting("Alteza.Dam.Api.Endpoints.Configuration"), UriKind.Relative),
                ApiEndpointsAssetTracker = new Uri(GetSetting("Alteza.Dam.Api.Endpoints.AssetTracker"), UriKind.Relative),
                ApiEndpointsLogging = new Uri(GetSetting("Alteza.Dam.Api.Endpoints.Logging"), UriKind.Relative),
                ApiScriptsDomain = new Uri(GetSetting("Alteza.Dam.Api.Scripts.Domain"), UriKind.Absolute),
                ApiScriptsAssetSelector = new Uri(GetSetting("Alteza.Dam.Api.Scripts.AssetSelector"), UriKind.Relative),
                WebDamCdn = GetSetting("Alteza.Dam.WebDamCdn"),
                RemoteLoggingEnabled = Settings.GetSetting("Alteza.Dam.RemoteLoggingEnabled").Equals("true", StringComparison.OrdinalIgnoreCase),
                EnableMigrationTools = Settings.GetSetting("Alteza.Dam.Bynder.EnableMigrationTools").Equals("true", StringComparison.OrdinalIgnoreCase),
                DefaultDerivative = GetSetting("Alteza.Dam.Rendering.DefaultDerivative"),
            };
        }

        /// <summary>
        /// Logs and throws ConfigurationException for a missing or empty setting, so loading stops
        /// at the first absent required value.
        /// </summary>
        private String GetSetting(String name)
        {
            var value = Settings.GetSetting(name);

            if (String.IsNullOrEmpty(value))
            {
                var message = $"Missing setting '{name}' in config file.";
                loggingService.LogError(message);
                throw new ConfigurationException(message);
            }

            return value;
        }

        public String GetLocalApiKey()
        {
            var item = database?.GetItem(Configuration.Local.ConnectorSettingsItemId);
            // The field value is trimmed, so a key of only whitespace is treated as missing and
            // yields null after logging.
            var apiKey = item?[new ID(ApiKeyFieldId)]?.Trim();

            if (String.IsNullOrEmpty(apiKey))
            {
                loggingService.LogError($"Missing API key. Check if item '{Configuration.Local.ConnectorSettingsItemId}' exists and contains the correct value.");
                return null;
            }

            return apiKey;
        }

        public bool ValidateCspHeaderConfig()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(HttpContext.Current.Server.MapPath("~/web.config"));

                // Only a header declared under a location element matches this path; no header, or
                // one without a value, counts as valid.
                var node = doc.SelectSingleNode("/configuration/location/system.webServer/httpProtocol/customHeaders/add[@name='Content-Security-Policy']");
                if (node == null || node.Attributes["value"]?.Value == null)
                {
                    return true;
                }

                var value = node.Attributes["value"]?.Value;

                String[] sources = { "img-src", "media-src" };

                var isValid = true;

                // Example: with value img-src 'self' data: P; media-src 'self', where P is the
                // expected domain, the img-src section contains P but the media-src section does
                // not, so the result is false.
                foreach (var source in sources)
                {
                    var targetIndex = value.IndexOf(source, StringComparison.OrdinalIgnoreCase);

                    // A missing directive falls back to default-src, so it is invalid only when
                    // default-src 'self' is present.
                    if (targetIndex == -1)
                    {
                        if (value.IndexOf("default-src 'self'", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            isValid = false;
                        }
                    }
                    else
                    {
                        // The section runs from the directive name to the next semicolon, or to
                        // the end of the value for the last directive.
                        var sectionEndIndex = value.IndexOf(";", targetIndex);
                        if (sectionEndIndex == -1)
                        {
                            sectionEndIndex = value.Length;
                        }
                        var sectionValue = value.Substring(targetIndex, sectionEndIndex - targetIndex);
                        // The WebDam CDN setting is the expected domain only when the remote DAM
                        // is webdam; otherwise the expected domain is the portal URL without
                        // leading or trailing slashes.
                        var domain = Configuration.Local.WebDamCdn;
                        if (!Configuration.Remote.Bynder.AssetSelector.Dam.Equals("webdam", StringComparison.OrdinalIgnoreCase))
                        {
                            domain = Configuration.Remote.Bynder.PortalUrl.Trim('/');
                        }
                        isValid = isValid && sectionValue.IndexOf(domain, StringComparison.OrdinalIgnoreCase) > -1;
                    }
                }

                return isValid;
            }
            catch
            {
                return true;
            }
        }
    }
}
