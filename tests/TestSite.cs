/*
 * Test fixtures for a DAM connector hosted on Sitecore: TestSite builds in-memory master items
 * once in its static constructor, a media item at a fixed ID and a page template whose DAM fields
 * use the public ID constants. Licensed changes the connector configuration held by ServiceLocator
 * and replaces the client page, so the configuration is shared by every test in the run. Selection
 * and Stored produce the JSON and stored form of a field value, while Render, Commands and HostLog
 * capture what code under test writes. Listener is a local HTTP endpoint that records requests,
 * and test parallelization is turned off for the assembly so this static state is not touched by
 * two tests at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Web.UI;
using Alteza.Api.Dam.Bynder.Models.Assets;
using Alteza.Api.Dam.Bynder.Models.Configuration;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Models.Configuration;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Services;
using Alteza.Example;
using Newtonsoft.Json;

using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Web.UI.Sheer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alteza.Tests
{
    /// <summary>
    /// The master database as a site holds it: the connector settings item, a media item and a page
    /// with each DAM field type.
    /// </summary>
    public static class TestSite
    {
        public const string Hero = "{11111111-0000-0000-0000-000000000001}";
        public const string Gallery = "{11111111-0000-0000-0000-000000000002}";
        public const string Thumbnail = "{11111111-0000-0000-0000-000000000003}";
        public const string Clip = "{11111111-0000-0000-0000-000000000004}";
        public const string Cta = "{11111111-0000-0000-0000-000000000005}";
        public const string Related = "{11111111-0000-0000-0000-000000000006}";
        public const string LogoId = "{22222222-0000-0000-0000-000000000001}";

        /// <summary>
        /// Static field initializers run before the static constructor body, so this item is
        /// created before the logo and the page template.
        /// </summary>
        public static readonly Item SettingsItem = Host.CreateConnectorSettingsItem(null);
        public static readonly Item Logo;
        private static readonly TemplateItem PageTemplate;

        static TestSite()
        {
            // The media template's field IDs are new on each run, so tests reach these fields by
            // name only.
            var media = new TemplateItem(ID.NewID, "Image", null,
                new TemplateFieldItem(ID.NewID, "Alt", "Single-Line Text"),
                new TemplateFieldItem(ID.NewID, "Height", "Single-Line Text"),
                new TemplateFieldItem(ID.NewID, "Dimensions", "Single-Line Text"));
            // A fixed ID lets tests refer to the logo by LogoId.
            Logo = Master.CreateItem(new ID(LogoId), "/sitecore/media library/Images/logo", media);
            Logo["Alt"] = "Logo";
            Logo["Height"] = "90";
            Logo["Dimensions"] = "200 x 90";
            // Only the six DAM fields get fixed IDs from the constants; Body, Title, Photo and
            // __Notes get fresh IDs and are found by name.
            PageTemplate = new TemplateItem(ID.NewID, "Page", null,
                new TemplateFieldItem(new ID(Hero), "Hero", "hdisimagesingleasset"),
                new TemplateFieldItem(new ID(Gallery), "Gallery", "hdisimagemultiasset"),
                new TemplateFieldItem(new ID(Thumbnail), "Thumbnail", "hdisimagesinglefile"),
                new TemplateFieldItem(new ID(Clip), "Clip", "hdisvideosinglefile"),
                new TemplateFieldItem(new ID(Cta), "Cta", "hdisgenerallink"),
                new TemplateFieldItem(new ID(Related), "Related", "hdisgenerallinksearch"),
                new TemplateFieldItem(ID.NewID, "Body", "Rich Text"),
                new TemplateFieldItem(ID.NewID, "Title", "Single-Line Text"),
                new TemplateFieldItem(ID.NewID, "Photo", "Image"),
                new TemplateFieldItem(ID.NewID, "__Notes", "Rich Text"));
        }

        /// <summary>
        /// The database is looked up again on every access, not cached.
        /// </summary>
        public static Database Master => Sitecore.Configuration.Factory.GetDatabase("master");

        /// <summary>
        /// Each call creates another item with a new ID at the same path, so pages from earlier
        /// tests are not reused.
        /// </summary>
        public static Item NewPage() => Master.CreateItem(ID.NewID, "/sitecore/content/Home/Page", PageTemplate);

        /// <summary>
        /// Behind the licence: the loaded configuration gets a remote configuration with an API key,
        /// as the hub would give it; the client page starts anew.
        /// </summary>
        public static ConnectorConfiguration Licensed(Action<ConfigurationModel> setup = null)
        {
            // This configuration object is shared, so these changes last into later tests until
            // Licensed runs again.
            var configuration = ServiceLocator.ConnectorConfigurationService.Configuration;
            configuration.Remote = new ConfigurationModel { ApiKey = "hub-key" };
            // The OAuth2 flag is reset here so a previous test's valid credentials do not carry
            // over.
            configuration.OAuth2CredentialsValid = false;
            configuration.Remote.Bynder.PortalUrl = "https://portal.example";
            configuration.Remote.Bynder.AssetSelector.Dam = "bynder";
            // The setup runs after the defaults, so it can override the portal URL or selector
            // settings.
            setup?.Invoke(configuration.Remote);
            // A new client page empties the command list that Commands reads.
            Sitecore.Context.ClientPage = new ClientPage();
            return configuration;
        }

        public static string Selection(AssetSelectionType type, string fileUrl, params string[] ids)
        {
            return JsonConvert.SerializeObject(new AssetSelection
            {
                Type = type,
                File = fileUrl == null ? null : new AssetFile { Name = "original", Url = fileUrl, Width = 800, Height = 600 },
                Assets = ids.Select(id => new Asset
                {
                    Id = id,
                    Name = "Name " + id,
                    Description = "Desc " + id,
                    Files = new[] { "webimage", "thumbnail" }.Select(d => new AssetFile { Name = d, Url = $"https://dam.example/{id}/{d}.jpg", Width = 400, Height = 300 }).ToList(),
                    MetaProperties = new Dictionary<string, string[]> { ["altText"] = new[] { "Alt " + id } },
                }).ToList(),
            });
        }

        /// <summary>
        /// Wraps the selection JSON in an asset element as CDATA, the form the field value takes
        /// when stored.
        /// </summary>
        public static string Stored(string selection) => "<asset><![CDATA[" + selection + "]]></asset>";

        public static string Render(Control control)
        {
            var output = new StringWriter();
            control.RenderControl(new HtmlTextWriter(output));
            return output.ToString();
        }

        /// <summary>
        /// Returns a new list holding only the commands with this name, in the order they were
        /// added.
        /// </summary>
        public static List<ClientCommand> Commands(string name) => Sitecore.Context.ClientPage.Commands.Where(c => c.Name == name).ToList();

        /// <summary>
        /// What the host's log gets while the action runs.
        /// </summary>
        public static string HostLog(Action action)
        {
            var log = new StringWriter();
            var error = Console.Error;
            // Console.Error is swapped for the whole process while the action runs.
            Console.SetError(log);
            try
            {
                action();
            }
            finally
            {
                // The original writer is restored even if the action throws; the exception then
                // propagates and no log is returned.
                Console.SetError(error);
            }

            return log.ToString();
        }
    }

    /// <summary>
    /// An HTTP endpoint on 127.0.0.1 that records each request ("POST /path body") and answers 200.
    /// </summary>
    public sealed class Listener : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public Listener()
        {
            // Port 0 lets the system pick a free port, which is released again before HttpListener
            // binds it.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            Url = new Uri($"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/");
            port.Stop();
            listener.Prefixes.Add(Url.ToString());
            listener.Start();
            // Serve is not awaited; it keeps accepting requests in the background until the
            // listener is closed.
            Serve();
        }

        public Uri Url { get; }
        public List<string> Requests { get; } = new List<string>();

        /// <summary>
        /// Runs while a request is in flight, before it is answered.
        /// </summary>
        public Action OnRequest { get; set; }

        public void Dispose() => listener.Close();

        private async void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // Closing the listener in Dispose makes GetContextAsync throw, which ends the
                    // loop.
                    return;
                }

                using (var body = new StreamReader(context.Request.InputStream))
                {
                    // Requests are added under a lock because the serving loop and the test can
                    // run on different threads.
                    lock (Requests)
                    {
                        Requests.Add($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {body.ReadToEnd()}");
                    }
                }

                // The client is not answered until OnRequest returns, so a test can act while the
                // request is still in flight.
                OnRequest?.Invoke();
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        }
    }

    /// <summary>
    /// The example host, with a call into its ASP.NET application for a test's own setup.
    /// </summary>
    public class TestHost : Host
    {
        /// <summary>
        /// Runs the action and returns its result unchanged.
        /// </summary>
        public object Invoke(Func<object> action) => action();
    }
}
