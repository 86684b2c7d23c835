/*
 * Checks that every type named in the include config resolves. It then follows the connector
 * configuration service through start-up, settings-item warnings, the API key field, asset
 * tracking and remote logging. Most tests change settings with TestSite.Licensed and read results
 * through ServiceLocator, the Sitecore pipelines and HostLog, which returns the log text written
 * during its callback. Listener records each HTTP request it receives as text, and its OnRequest
 * action runs while a request is being handled. That is how queue changes during a post are
 * exercised.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using Alteza.Api.Dam.Bynder.Models.AssetTracker;
using Alteza.Api.Dam.Bynder.Models.Assets;
using Alteza.Connectors.Dam.Bynder.Common.Services.ApiHttpRequest;
using Alteza.Connectors.Dam.Bynder.Common.Services.AssetTracker;
using Alteza.Connectors.Dam.Bynder.Common.Services.Logging;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Fields;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Services;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Tasks;
using Newtonsoft.Json;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Events;
using Sitecore.Pipelines;
using Sitecore.Pipelines.GetContentEditorWarnings;
using Sitecore.Web.UI.Sheer;
using Xunit;
using static Alteza.Tests.TestSite;

namespace Alteza.Tests
{
    /// <summary>
    /// Start-up, warnings, the API key field, asset tracking and remote logging, through the
    /// include config.
    /// </summary>
    public class StartupTests
    {
        [Fact]
        public void EveryRegistrationInTheIncludeConfigLoads()
        {
            // Collects every config node that names a type. The count check makes sure the include
            // config was actually loaded, since with no nodes the loop would pass with nothing
            // checked.
            var nodes = Factory.GetConfigNodes("descendant::*[@type or @serviceType]").ToList();
            Assert.True(nodes.Count > 15);
            foreach (var node in nodes)
            {
                foreach (var attribute in new[] { "type", "serviceType", "implementationType" }.Where(node.HasAttribute))
                {
                    // throwOnError makes any unresolvable type name fail the test. When a method
                    // attribute is present it must name an instance method, public or not.
                    var type = Type.GetType(node.GetAttribute(attribute), true);
                    if (node.HasAttribute("method"))
                    {
                        Assert.NotNull(type.GetMethod(node.GetAttribute("method"), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic));
                    }
                }
            }
        }

        [Fact]
        public void StartUpLoadsTheConfigurationAndTheRefusingHubLeavesTheKeyInvalid()
        {
            // initialize runs before the settings item is edited and the configuration reloaded.
            CorePipeline.Run("initialize", new PipelineArgs());
            var service = ServiceLocator.ConnectorConfigurationService;
            // The surrounding spaces show that GetLocalApiKey trims the key. The remote load
            // fails, so ApiKeyValid stays false and the error is logged.
            SettingsItem["API Key"] = " local-key ";
            var log = HostLog(service.LoadConfiguration);

            Assert.Equal(SettingsItem, service.Configuration.ConnectorSettingsItem);
            Assert.Equal("http://127.0.0.1:5080/", service.Configuration.Local.ApiEndpointsDomain.ToString());
            Assert.Equal("local-key", service.GetLocalApiKey());
            Assert.False(service.Configuration.ApiKeyValid);
            Assert.Contains("Error occurred while loading configuration from API.", log);

            // An empty key returns null and logs a missing-key message.
            SettingsItem["API Key"] = "";
            log = HostLog(() => Assert.Null(service.GetLocalApiKey()));
            Assert.Contains("Missing API key", log);
        }

        [Fact]
        public void SettingsItemWarningsFollowTheKeyAndTheRemoteConfiguration()
        {
            var service = ServiceLocator.ConnectorConfigurationService;
            // Each step should yield exactly the listed warnings. No key asks for a subscription,
            // a key that fails remote loading is invalid, and an applied configuration reports
            // ready plus at most one portal or credential problem.
            SettingsItem["API Key"] = "";
            service.LoadConfiguration();
            Assert.Equal(new[] { "subscription is required" }, Warnings(SettingsItem));
            SettingsItem["API Key"] = "local-key";
            service.LoadConfiguration();
            Assert.Equal(new[] { "API key is invalid" }, Warnings(SettingsItem));

            // OAuth2CredentialsValid is set on the returned configuration, so this is the one step
            // that reports ready with nothing else.
            Licensed(r => { r.Bynder.ClientId = "id"; r.Bynder.ClientSecret = "secret"; }).OAuth2CredentialsValid = true;
            Assert.Equal(new[] { "ready for use" }, Warnings(SettingsItem));
            Licensed(r => r.Bynder.PortalUrl = null);
            Assert.Equal(new[] { "ready for use", "Portal URL not configured" }, Warnings(SettingsItem));
            Licensed();
            // Licensed() with no changes has no client credentials. Setting them without marking
            // them valid reports them as invalid.
            Assert.Equal(new[] { "ready for use", "client credentials not configured" }, Warnings(SettingsItem));
            Licensed(r => { r.Bynder.ClientId = "id"; r.Bynder.ClientSecret = "secret"; });
            Assert.Equal(new[] { "ready for use", "client credentials are invalid" }, Warnings(SettingsItem));
            // Ordinary pages get none of these warnings.
            Assert.Empty(Warnings(NewPage()));
        }

        [Fact]
        public void CspWarningOffersThePatchScriptWhenThePolicyLacksThePortal()
        {
            // Runs in its own host, with HttpContext.Current set before the warnings pipeline
            // runs.
            var host = Alteza.Example.Host.Create<TestHost>();
            var warnings = (string)host.Invoke(() =>
            {
                HttpContext.Current = new HttpContext(new SimpleWorkerRequest("default.aspx", "", new StringWriter()));
                var configuration = Licensed();
                var args = new GetContentEditorWarningsArgs(configuration.ConnectorSettingsItem);
                CorePipeline.Run("getContentEditorWarnings", args);
                // With HideCspWarning set to 1 the second run has no CSP warning. The HIDDEN
                // marker separates the two runs for the last assertion.
                configuration.ConnectorSettingsItem["HideCspWarning"] = "1";
                var hidden = new GetContentEditorWarningsArgs(configuration.ConnectorSettingsItem);
                CorePipeline.Run("getContentEditorWarnings", hidden);
                return string.Join("\n", args.Warnings.Select(w => w.Title + w.Text)) + "\nHIDDEN " + string.Join("\n", hidden.Warnings.Select(w => w.Title));
            });

            Assert.Contains("Content-Security-Policy headers are not properly configured!", warnings);
            Assert.Contains("jQuery.ajax('/sitecore/shell/Alteza/WebConfigUpdater.aspx')", warnings);
            Assert.DoesNotContain("Content-Security-Policy", warnings.Substring(warnings.IndexOf("HIDDEN")));
        }

        [Fact]
        public void ApiKeyFieldReloadsTheConfigurationAndHidesTheCspWarning()
        {
            var before = Licensed();
            // The field's ID matches the id in the reload message, and data-uri points the field
            // at the settings item.
            var field = new ApiKeyField { ID = "FIELD0", ControlAttributes = $" data-uri=\"sitecore://master/{SettingsItem.ID}?lang=en\"" };
            // The reload replaces the configuration object, shows an alert and queues an item:load
            // for the settings item.
            field.HandleMessage(new Message("alteza:apikey:reload(id=FIELD0)"));

            Assert.NotSame(before, ServiceLocator.ConnectorConfigurationService.Configuration);
            Assert.Equal("Configuration has been reloaded.", Commands("Alert").Single().Value);
            Assert.Equal($"item:load(id={SettingsItem.ID})", Sitecore.Context.ClientPage.Messages.Single());

            // The first hide message leaves the field empty. After Licensed() the same message
            // stores 1.
            SettingsItem["HideCspWarning"] = "";
            field.HandleMessage(new Message("alteza:apikey:hidecspwarning(1)"));
            Assert.Equal("", SettingsItem["HideCspWarning"]);
            Licensed();
            field.HandleMessage(new Message("alteza:apikey:hidecspwarning(1)"));
            Assert.Equal("1", SettingsItem["HideCspWarning"]);
        }

        [Fact]
        public void ItemEventsAreQueuedAndTheAgentSubmitsThemToTheHub()
        {
            using (var hub = new Listener())
            {
                // Tracking is enabled and the endpoint is pointed at the listener. One agent run
                // flushes anything already queued, and Clear discards what that run sent.
                var configuration = Licensed(r => r.AssetTracker.Enable = true);
                configuration.Local.ApiEndpointsDomain = hub.Url;
                new AssetTrackerAgent().Run();
                hub.Requests.Clear();
                var page = NewPage();
                page["Hero"] = Stored(Selection(AssetSelectionType.Assets, null, "a1"));
                page["Body"] = "<p><img data-damid=\"r1\" src=\"https://dam.example/x/pic.jpg\" /></p>";
                var copy = NewPage();

                // The four events queue Post, Post for the copy, Delete and DeleteVersion. The
                // single agent run sends them together in one SubmitQueue request.
                Event.RaiseEvent("item:saved", page);
                Event.RaiseEvent("item:copied", page, copy);
                Event.RaiseEvent("item:deleting", page);
                Event.RaiseEvent("item:versionRemoved", page);
                new AssetTrackerAgent().Run();

                var request = hub.Requests.Single();
                Assert.StartsWith("POST /api/assettracker/SubmitQueue ", request);
                // The JSON array starts at the first '[' after the request line and headers.
                var queue = JsonConvert.DeserializeObject<AssetTrackerRequestModel[]>(request.Substring(request.IndexOf('[')));
                Assert.Equal(new[] { "Post", "Post", "Delete", "DeleteVersion" }, queue.Select(q => q.Method.ToString()));
                Assert.Equal(new[] { page.ID, copy.ID, page.ID, page.ID }.Select(id => id.ToString()), queue.Select(q => q.ItemId));
                // The delete has no version. The saved item lists Hero's selection and Body's
                // data-damid image, named from the last segment of its src.
                Assert.Equal(new[] { "1", "1", null, "1" }, queue.Select(q => q.VersionId));
                Assert.Equal(page.Paths.FullPath, queue[0].ItemPath);
                Assert.Equal(new[] { "Hero:a1", "Body:r1" }, queue[0].Fields.Select(f => f.FieldName + ":" + string.Join(",", f.Value.Assets.Select(a => a.Id))));
                Assert.Equal("pic.jpg", queue[0].Fields[1].Value.Assets[0].Name);

                // A save made while tracking is disabled is not queued, so the later run with
                // tracking enabled sends nothing and the request count stays at one.
                Licensed().Local.ApiEndpointsDomain = hub.Url;
                Event.RaiseEvent("item:saved", page);
                Licensed(r => r.AssetTracker.Enable = true).Local.ApiEndpointsDomain = hub.Url;
                new AssetTrackerAgent().Run();
                Assert.Single(hub.Requests);
            }
        }

        [Fact]
        public void SavingTheSettingsItemReloadsTheConfiguration()
        {
            // Saving the settings item through BeginEdit and EndEdit reloads the configuration.
            // Saving any other item keeps the same instance.
            var before = Licensed();
            SettingsItem.Editing.BeginEdit();
            SettingsItem.Editing.EndEdit();
            Assert.NotSame(before, ServiceLocator.ConnectorConfigurationService.Configuration);
            var unchanged = Licensed();
            Event.RaiseEvent("item:saved", NewPage());
            Assert.Same(unchanged, ServiceLocator.ConnectorConfigurationService.Configuration);
        }

        [Fact]
        public void FailedSubmitDropsTheQueueAndEventsQueuedDuringAPostWaitForTheNext()
        {
            var logger = ServiceLocator.LoggingService;
            var tracker = new AssetTrackerApiService(logger, new ApiHttpRequestService());
            // This endpoint is expected to fail. The failed submit logs the error and drops the
            // queued {A}, so the next submit to the listener finds the queue empty and makes no
            // request.
            tracker.SetApiEndpoint("http://127.0.0.1:1/", "api/assettracker");
            tracker.ItemDeleted("key", "{A}");
            Assert.Contains("Error occurred while calling AssetTracker API.", HostLog(() => tracker.SubmitQueue("key")));
            using (var hub = new Listener())
            {
                tracker.SetApiEndpoint(hub.Url.ToString(), "api/assettracker");
                Assert.Contains("Queue is empty. API not called", HostLog(() => tracker.SubmitQueue("key")));
                Assert.Empty(hub.Requests);

                tracker.ItemDeleted("key", "{B}");
                // OnRequest queues {C} while {B} is being posted. {C} stays out of that post and
                // is sent alone by the next submit.
                hub.OnRequest = () => tracker.ItemDeleted("key", "{C}");
                tracker.SubmitQueue("key");
                hub.OnRequest = null;
                tracker.SubmitQueue("key");
                Assert.Equal(2, hub.Requests.Count);
                Assert.Contains("\"ItemId\":\"{B}\"", hub.Requests[0]);
                Assert.DoesNotContain("{B}", hub.Requests[1]);
                Assert.Contains("\"ItemId\":\"{C}\"", hub.Requests[1]);
            }
        }

        [Fact]
        public void RemoteLoggingPostsOnlyWhenEnabledAndTheHostLogAlwaysGetsTheLine()
        {
            // After LoadConfiguration the wired logger has an endpoint set, but remote logging is
            // off.
            ServiceLocator.ConnectorConfigurationService.LoadConfiguration();
            var wired = (SitecoreLoggingService)ServiceLocator.LoggingService;
            Assert.True(wired.LoggingApiService.EndpointSet);
            Assert.False(wired.RemoteLoggingEnabled);

            using (var hub = new Listener())
            {
                // A separate logger aimed at the listener. Errors always reach the host log, while
                // posts to api/logging happen only after RemoteLoggingEnabled is set, one request
                // per entry, with the exception type included.
                var logger = new SitecoreLoggingService(new LoggingApiService(null)) { ApiKey = "hub-key" };
                logger.LoggingApiService.SetApiEndpoint(hub.Url.ToString(), "api/logging");
                Assert.Contains("ERROR", HostLog(() => logger.LogError("not sent")));
                Assert.Empty(hub.Requests);

                logger.RemoteLoggingEnabled = true;
                var log = HostLog(() => { logger.LogInfo("sent info"); logger.LogError("sent error", new InvalidOperationException("boom")); });
                Assert.Contains("sent error", log);
                Assert.Equal(2, hub.Requests.Count);
                Assert.StartsWith("POST /api/logging ", hub.Requests[0]);
                Assert.Contains("sent info", hub.Requests[0]);
                Assert.Contains("\"ExceptionType\":\"System.InvalidOperationException\"", hub.Requests[1]);
            }
        }

        /// <summary>
        /// Maps each warning title to the single known phrase it contains. Single throws when a
        /// title matches none or several phrases, so an unexpected warning fails the test.
        /// </summary>
        private static string[] Warnings(Item item)
        {
            var args = new GetContentEditorWarningsArgs(item);
            CorePipeline.Run("getContentEditorWarnings", args);
            var known = new[] { "subscription is required", "API key is invalid", "ready for use", "Portal URL not configured", "client credentials not configured", "client credentials are invalid" };
            return args.Warnings.Select(w => known.Single(w.Title.Contains)).ToArray();
        }
    }
}
