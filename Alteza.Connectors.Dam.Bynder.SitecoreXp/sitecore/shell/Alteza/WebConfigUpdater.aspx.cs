/*
 * Patches web.config so its Content-Security-Policy header allows images and media from the DAM
 * domain, and answers with JSON holding a success flag and a message. The patch works by text
 * search and replace on the first matching add tag, not by XML parsing.
 */
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Services;
using Newtonsoft.Json;
using System;
using System.Web;
using System.Web.UI;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.sitecore.shell.Alteza
{
    public class WebConfigUpdater : Page
    {
        protected override void OnPreLoad(EventArgs e)
        {
            var error = UpdateWebConfig();

            Response.ContentType = "text/json";
            // Success is true only for a null error, which means the file was written.
            Response.Write(JsonConvert.SerializeObject(new { Success = error == null, Message = error ?? "" }));
        }

        private String UpdateWebConfig()
        {
            var bynderConfig = ServiceLocator.ConnectorConfigurationService?.Configuration;
            var portal = bynderConfig?.Remote?.Bynder?.PortalUrl;

            if (bynderConfig != null)
            {
                // For a webdam selector the CDN setting replaces the portal URL, matching the
                // domain the CSP check expects.
                if (bynderConfig.Remote?.Bynder?.AssetSelector?.Dam?.Equals("webdam", StringComparison.OrdinalIgnoreCase) == true)
                {
                    portal = bynderConfig.Local?.WebDamCdn;
                }
            }

            if (ServiceLocator.ConnectorConfigurationService.ValidateCspHeaderConfig())
            {
                return "Web.config already contains a valid Content-Security-Policy header configuration.";
            }

            if (String.IsNullOrEmpty(portal))
            {
                return "Failed to patch web.config: Bynder portal URL not configured";
            }

            try
            {
                var webConfigPath = Server.MapPath("~/web.config");
                var webConfig = System.IO.File.ReadAllText(webConfigPath);
                // The tag is found by exact text, and only its opening part, up to the first
                // following >, is rewritten.
                var cspTagStart = webConfig.IndexOf("<add name=\"Content-Security-Policy\"", StringComparison.OrdinalIgnoreCase);

                if (cspTagStart == -1)
                {
                    return "Failed to patch web.config: Could not find Content-Security-Policy configuration in web.config.";
                }

                var prefix = webConfig.Substring(0, cspTagStart);
                var cspTagStartEnd = webConfig.IndexOf(">", cspTagStart);
                var cspTag = webConfig.Substring(cspTagStart, cspTagStartEnd - cspTagStart + 1);
                var suffix = webConfig.Substring(cspTagStartEnd + 1);

                // Example: img-src 'self' data: x becomes img-src 'self' data: P x, where P is the
                // portal. The original text stays as a prefix, so the checks below only fire when
                // it was absent.
                cspTag = cspTag.Replace("img-src 'self' data:", $"img-src 'self' data: {portal} ");
                cspTag = cspTag.Replace("media-src 'self' data:", $"media-src 'self' data: {portal} ");

                if (cspTag.IndexOf("img-src 'self' data:") == -1)
                {
                    // Directives are prepended after value=". For value="default-src 'self'" the
                    // result begins with media-src 'self' data: P; img-src 'self' data: P; because
                    // media-src is added second.
                    cspTag = cspTag.Replace("value=\"", $"value=\"img-src 'self' data: {portal}; ");
                }
                if (cspTag.IndexOf("media-src 'self' data:") == -1)
                {
                    cspTag = cspTag.Replace("value=\"", $"value=\"media-src 'self' data: {portal}; ");
                }

                System.IO.File.WriteAllText(webConfigPath, prefix + cspTag + suffix);
            }
            catch (Exception ex)
            {
                return "Failed to patch web.config: " + ex.Message;
            }

            return null;
        }
    }
}
