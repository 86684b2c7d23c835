/*
 * Drives the module's pages and scripts through an in-process host whose Process takes a path and
 * a query string and returns the whole response text. Each test then checks the status line, the
 * content type and the settings written into the page or script. xUnit builds a new PageTests for
 * each test, so each test gets its own host. Tests that need state another host has not seen
 * create one with Host.Create and apply settings inside it through Invoke. The web.config test
 * rewrites the file on disk and restores the saved text in a finally block, so the edited policies
 * do not reach later tests.
 */
using System;
using System.IO;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Services;
using Xunit;

namespace Alteza.Tests
{
    /// <summary>
    /// The module's pages as ASP.NET serves them in the example host.
    /// </summary>
    public class PageTests
    {
        /// <summary>
        /// A new host per test, because xUnit constructs a fresh instance of this class for each
        /// fact.
        /// </summary>
        private readonly TestHost host = Alteza.Example.Host.Create<TestHost>();

        /// <summary>
        /// Passed to host.Invoke so the settings change runs inside that host. It returns null
        /// because callers use only its side effect.
        /// </summary>
        private static object License()
        {
            TestSite.Licensed(r => r.Bynder.PortalUrl = "https://portal.example/");
            return null;
        }

        [Fact]
        public void AssetSelectorPageCarriesTheQuerySettings()
        {
            var page = host.Process("/AssetSelector/AssetSelector.aspx", "mode=MultiSelect&assetTypes=image,,video&preselectedAssets=a1,a'2&apiKeyValid=True&searchTerm=it's&portalUrl=https://portal.example&apiKey=k&enabledUpload=True");
            Assert.StartsWith("200 OK\r\nContent-Type: text/html", page);
            // apiKeyValid and enabledUpload arrive as True but are written lower-cased into a 'x'
            // === 'true' comparison. The enabledUpload parameter is written out under the name
            // enableUpload.
            foreach (var setting in new[] { "mode: 'MultiSelect',", "assetTypes: ['image','video'],", "preselectedAssets: ['a1','a\\u00272'],", "apiKeyValid: 'true' === 'true',", "enableUpload: 'true' === 'true',", "defaultSearchTerm: 'it\\u0027s',", "portalUrl: 'https://portal.example',", "apiKey: 'k'," })
            {
                Assert.Contains(setting, page);
            }

            // With an empty query the page falls back to SingleSelect, en_US, empty arrays and a
            // false key check, and it still includes the selector script tag.
            page = host.Process("/AssetSelector/AssetSelector.aspx", "");
            foreach (var setting in new[] { "mode: 'SingleSelect',", "language: 'en_US',", "assetTypes: [],", "dam: 'bynder',", "preselectedAssets: [],", "apiKeyValid: 'false' === 'true',", "<script src=\"http://127.0.0.1:5080/scripts/assetselector.js\"></script>" })
            {
                Assert.Contains(setting, page);
            }
        }

        [Fact]
        public void WebConfigUpdaterPatchesThePolicyWithThePortal()
        {
            // The updater edits the web.config in the test's base directory, so the original text
            // is read first and written back in the finally block.
            var webConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web.config");
            var original = File.ReadAllText(webConfig);
            try
            {
                // No portal URL has been applied to this host yet, and the original policy is
                // reported as already valid.
                Assert.Contains("already contains a valid Content-Security-Policy", host.Process("/sitecore/shell/Alteza/WebConfigUpdater.aspx", ""));
                host.Invoke(License);
                // With the portal set, the updater returns a JSON success object. The file check
                // shows the portal appended inside the existing img-src and media-src directives.
                Assert.EndsWith("{\"Success\":true,\"Message\":\"\"}", host.Process("/sitecore/shell/Alteza/WebConfigUpdater.aspx", ""));
                Assert.Contains("img-src 'self' data: https://portal.example/ ; media-src 'self' data: https://portal.example/ ;", File.ReadAllText(webConfig));

                // A second host reads the file as patched above, so it finds the portal already
                // listed.
                var again = Alteza.Example.Host.Create<TestHost>();
                again.Invoke(License);
                Assert.Contains("already contains a valid Content-Security-Policy", again.Process("/sitecore/shell/Alteza/WebConfigUpdater.aspx", ""));

                // Stripping the img-src and media-src directives makes the updater add them. The
                // expected value shows them placed in media-src, img-src order ahead of
                // default-src.
                File.WriteAllText(webConfig, original.Replace("default-src 'self' 'unsafe-inline' 'unsafe-eval'; img-src 'self' data:; media-src 'self' data:;", "default-src 'self';"));
                again = Alteza.Example.Host.Create<TestHost>();
                // This host has had no settings applied, so it reports the missing portal URL.
                Assert.Contains("Bynder portal URL not configured", again.Process("/sitecore/shell/Alteza/WebConfigUpdater.aspx", ""));
                again.Invoke(License);
                Assert.Contains("{\"Success\":true", again.Process("/sitecore/shell/Alteza/WebConfigUpdater.aspx", ""));
                Assert.Contains("value=\"media-src 'self' data: https://portal.example/; img-src 'self' data: https://portal.example/; default-src 'self';", File.ReadAllText(webConfig));

                // Moving the name attribute after value leaves the header element in a form the
                // updater reports it cannot find.
                File.WriteAllText(webConfig, original.Replace("<add name=\"Content-Security-Policy\" value=\"default-src 'self' 'unsafe-inline' 'unsafe-eval'; img-src 'self' data:; media-src 'self' data:;", "<add value=\"default-src 'self';").Replace("'unsafe-inline'\" />", "'unsafe-inline'\" name=\"Content-Security-Policy\" />"));
                again = Alteza.Example.Host.Create<TestHost>();
                again.Invoke(License);
                Assert.Contains("Could not find Content-Security-Policy configuration in web.config.", again.Process("/sitecore/shell/Alteza/WebConfigUpdater.aspx", ""));
            }
            finally
            {
                // Runs even when an assertion fails.
                File.WriteAllText(webConfig, original);
            }
        }

        [Fact]
        public void FirstRunCheckLoadsTheSettingsItemOnlyOnce()
        {
            // The first request sees First Run set, so the script's condition is true and it posts
            // an item:load for the settings item. The request also stores False in that field, so
            // the second request's condition is false.
            var first = host.Process("/sitecore/shell/Alteza/FirstRunCheck.aspx", "");
            Assert.StartsWith("200 OK\r\nContent-Type: text/javascript", first);
            Assert.Contains("if (true) {\n    scForm.postEvent(this, { type: '' }, 'item:load(id={5B0B3A4E-9C1D-4F57-8E2A-6D3C1B7A9F10})');", first.Replace("\r\n", "\n"));
            Assert.Contains("if (false) {", host.Process("/sitecore/shell/Alteza/FirstRunCheck.aspx", ""));
            Assert.Equal("False", host.Invoke(() => ServiceLocator.ConnectorConfigurationService.Configuration.ConnectorSettingsItem["First Run"]));
        }

        [Fact]
        public void RichTextEditorSettingsScriptExposesTheConnectorSettings()
        {
            // Before settings are applied the script reports an invalid key. Afterwards it reports
            // a valid key and writes the portal URL encoded, with lower-case hex escapes.
            var script = host.Process("/sitecore/shell/Controls/Rich_Text_Editor/Alteza/BynderModuleSettings.js", "");
            Assert.StartsWith("200 OK\r\nContent-Type: text/javascript", script);
            Assert.Contains("apiKeyValid: false,", script);
            host.Invoke(License);
            script = host.Process("/sitecore/shell/Controls/Rich_Text_Editor/Alteza/BynderModuleSettings.js", "");
            Assert.Contains("apiKeyValid: true,", script);
            Assert.Contains("portalUrlEncoded: 'https%3a%2f%2fportal.example%2f'", script);
        }

        [Fact]
        public void ReferenceUpdaterPageCarriesTheKeyValidity()
        {
            // The query value is lower-cased into a string comparison, and a missing value becomes
            // 'false'.
            Assert.Contains("var apiKeyValid = 'true' === 'true';", host.Process("/sitecore/shell/Alteza/ReferenceUpdater/ReferenceUpdater.aspx", "apiKeyValid=True"));
            Assert.Contains("var apiKeyValid = 'false' === 'true';", host.Process("/sitecore/shell/Alteza/ReferenceUpdater/ReferenceUpdater.aspx", ""));
        }
    }
}
