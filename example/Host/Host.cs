using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Pipelines;

namespace Alteza.Example
{
    /// <summary>
    /// Does Sitecore's part for the module's pages and no more: creates the connector settings item,
    /// runs the initialize pipeline inside the ASP.NET application, and processes one request.
    /// Usage: mono Host.exe /AssetSelector/AssetSelector.aspx "mode=MultiSelect&amp;assetTypes=image,video"
    /// </summary>
    public class Host : MarshalByRefObject
    {
        public Host()
        {
            CreateConnectorSettingsItem(Environment.GetEnvironmentVariable("ALTEZA_API_KEY"));
            CorePipeline.Run("initialize", new PipelineArgs());
        }

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: mono Host.exe <virtual path> [query]");
                return 2;
            }

            Console.Write(Create<Host>().Process(args[0], args.Length > 1 ? args[1] : string.Empty));
            return 0;
        }

        /// <summary>
        /// Starts the ASP.NET application on the folder of this program, which the build makes a web
        /// root, and creates T inside it.
        /// </summary>
        public static T Create<T>() where T : Host
        {
            return (T)ApplicationHost.CreateApplicationHost(typeof(T), "/", AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>
        /// The connector settings item as a Sitecore site holds it: the API key, the first-run flag
        /// "True" and the CSP warning flag.
        /// </summary>
        public static Item CreateConnectorSettingsItem(string apiKey)
        {
            var template = new TemplateItem(new ID("{87F9486C-B6F2-49D9-9AF5-80A82A2D4919}"), "Connector Settings", null,
                new TemplateFieldItem(new ID("{B6F0100B-8721-40C6-99EB-3F8FEB299D7A}"), "API Key", "Single-Line Text"),
                new TemplateFieldItem(new ID("{2E3EE356-44D6-4BA8-8287-8B00E14FF792}"), "First Run", "Single-Line Text"),
                new TemplateFieldItem(new ID("{C1E3D6A2-7F4B-4E1D-9B8A-2D5C6E7F8A90}"), "HideCspWarning", "Checkbox"));
            var item = Factory.GetDatabase("master").CreateItem(new ID(Settings.GetSetting("Alteza.Dam.Items.ConnectorSettings")), "/sitecore/system/Modules/Alteza/Connector Settings", template);
            item["API Key"] = apiKey;
            item["First Run"] = "True";
            return item;
        }

        /// <summary>
        /// The response to one GET request: the status and content type, a blank line, the body.
        /// </summary>
        public string Process(string virtualPath, string query)
        {
            var output = new StringWriter();
            var request = new WorkerRequest(virtualPath, query, output);
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne(TimeSpan.FromSeconds(15));
            return $"{request.Status}\r\nContent-Type: {request.ContentType}\r\n\r\n{output}";
        }

        public override object InitializeLifetimeService() => null;

        private class WorkerRequest : SimpleWorkerRequest
        {
            private readonly string path;

            public WorkerRequest(string path, string query, TextWriter output) : base(path.TrimStart('/'), query, output)
            {
                this.path = path;
            }

            public System.Threading.ManualResetEvent Done { get; } = new System.Threading.ManualResetEvent(false);
            public string Status { get; private set; }
            public string ContentType { get; private set; }

            public override string GetUriPath() => path;

            public override string GetFilePath() => path;

            public override string GetPathInfo() => string.Empty;

            public override string GetFilePathTranslated() => Path.Combine(GetAppPathTranslated(), path.TrimStart('/'));

            public override void SendStatus(int statusCode, string statusDescription) => Status = $"{statusCode} {statusDescription}";

            public override void SendKnownResponseHeader(int index, string value)
            {
                if (index == HeaderContentType)
                {
                    ContentType = value;
                }
            }

            public override void EndOfRequest()
            {
                base.EndOfRequest();
                Done.Set();
            }
        }
    }
}
