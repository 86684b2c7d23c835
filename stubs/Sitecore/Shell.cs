// Stand-in for the Sitecore host (content editor and Sheer UI): the field control bases, the
// client page that runs client pipelines, and the client commands it records for the host to read.
// Only what the module calls, written from its callers.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Xml;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Data.Templates;
using Sitecore.Pipelines;
using Sitecore.Text;
using Sitecore.Web;
using Sitecore.Web.UI.Sheer;

namespace Sitecore.Web.UI.Sheer
{
    /// <summary>
    /// A message as scForm.postEvent sends it: name(key=value,…).
    /// </summary>
    public class Message
    {
        private readonly Dictionary<string, string> arguments = new Dictionary<string, string>();

        public Message(string text)
        {
            var open = text.IndexOf('(');
            Name = open < 0 ? text : text.Substring(0, open);
            if (open >= 0)
            {
                foreach (var part in text.Substring(open + 1).TrimEnd(')').Split(','))
                {
                    var pair = part.Split(new[] { '=' }, 2);
                    arguments[pair[0].Trim()] = pair.Length > 1 ? pair[1] : string.Empty;
                }
            }
        }

        public string Name { get; }

        public string this[string key] => arguments.TryGetValue(key, out var value) ? value : null;
    }

    public class ClientPipelineArgs : PipelineArgs
    {
        public bool IsPostBack { get; set; }
        public string Result { get; set; }
        public bool HasResult => !string.IsNullOrEmpty(Result) && Result != "undefined";
        public NameValueCollection Parameters { get; set; } = new NameValueCollection();
        public string Message { get; private set; }
        internal bool Waiting { get; set; }

        public void AddMessage(string message) => Message += message + "\n";

        public void WaitForPostBack() => Waiting = true;
    }

    public class ModalDialogOptions
    {
        public ModalDialogOptions(string url)
        {
            Url = url;
        }

        public string Url { get; }
        public string Header { get; set; }
        public string Width { get; set; }
        public string Height { get; set; }
        public bool Response { get; set; }
    }

    /// <summary>
    /// One command sent to the browser, e.g. ("SetInnerHtml", "FIELD1_pane", html).
    /// </summary>
    public class ClientCommand
    {
        public string Name { get; set; }
        public string Target { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Runs client pipelines: Start calls the named method; a method that waits for a postback is
    /// called again by PostBack with the dialog's result.
    /// </summary>
    public class ClientPage
    {
        private object waitingTarget;
        private MethodInfo waitingMethod;
        private ClientPipelineArgs waitingArgs;

        public List<ClientCommand> Commands { get; } = new List<ClientCommand>();
        public List<string> Messages { get; } = new List<string>();
        public bool Modified { get; set; }

        public void Start(object target, string methodName) => Start(target, methodName, new ClientPipelineArgs());

        public void Start(object target, string methodName, NameValueCollection parameters) => Start(target, methodName, new ClientPipelineArgs { Parameters = parameters });

        public void Start(object target, string methodName, ClientPipelineArgs args)
        {
            var method = Enumerable.Repeat(target.GetType(), 1)
                .Concat(AncestorsOf(target.GetType()))
                .Select(t => t.GetMethod(methodName, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(ClientPipelineArgs) }, null))
                .First(m => m != null);
            Invoke(target, method, args);
        }

        /// <summary>
        /// The postback pass of the waiting pipeline, with the dialog's result.
        /// </summary>
        public void PostBack(string result)
        {
            var args = waitingArgs;
            args.IsPostBack = true;
            args.Result = result;
            Invoke(waitingTarget, waitingMethod, args);
        }

        /// <summary>
        /// This stub only records the message text, whereas Sitecore's ClientPage dispatches the
        /// message to the handler it names.
        /// </summary>
        public void SendMessage(object sender, string message) => Messages.Add(message);

        private void Invoke(object target, MethodInfo method, ClientPipelineArgs args)
        {
            args.Waiting = false;
            try
            {
                method.Invoke(method.IsStatic ? null : target, new object[] { args });
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }

            if (args.Waiting)
            {
                waitingTarget = target;
                waitingMethod = method;
                waitingArgs = args;
            }
        }

        private static IEnumerable<Type> AncestorsOf(Type type)
        {
            for (var t = type.BaseType; t != null; t = t.BaseType)
            {
                yield return t;
            }
        }
    }

    public static class SheerResponse
    {
        /// <summary>
        /// Only the header and URL are recorded. Width, Height and Response, which Sitecore uses to
        /// size the dialog and return its result, are ignored here.
        /// </summary>
        public static void ShowModalDialog(ModalDialogOptions options) => Send("ShowModalDialog", options.Header, options.Url);

        public static void Alert(string text) => Send("Alert", null, text);

        public static void SetInnerHtml(string id, string html) => Send("SetInnerHtml", id, html);

        public static void Eval(string script) => Send("Eval", null, script);

        private static void Send(string name, string target, string value)
        {
            // Commands are appended to the current ClientPage for a caller to read, where Sitecore
            // writes them into the response sent to the browser.
            global::Sitecore.Context.ClientPage.Commands.Add(new ClientCommand { Name = name, Target = target, Value = value });
        }
    }
}

namespace Sitecore.Web.UI.HtmlControls
{
    /// <summary>
    /// Only the target of an alias in the module; no member is used.
    /// </summary>
    public class Image : System.Web.UI.Control
    {
    }
}

namespace Sitecore.Web
{
    /// <summary>
    /// Values handed to a dialog; ToString gives them as a query string.
    /// </summary>
    public class UrlHandle
    {
        private readonly NameValueCollection values = new NameValueCollection();

        public string this[string key]
        {
            get => values[key];
            set => values[key] = value;
        }

        /// <summary>
        /// This stub puts the values straight into the query string, where Sitecore keeps them on
        /// the server and passes only a handle in the URL.
        /// </summary>
        public override string ToString() => string.Join("&", values.AllKeys.Select(k => k + "=" + HttpUtility.UrlEncode(values[k])));
    }
}

namespace Sitecore.Text
{
    public class UrlString
    {
        public UrlString(string path)
        {
            Path = path;
        }

        public string Path { get; }
        public NameValueCollection Parameters { get; } = new NameValueCollection();

        public override string ToString() => Path + "?" + string.Join("&", Parameters.AllKeys.Select(k => k + "=" + HttpUtility.UrlEncode(Parameters[k])));
    }
}

namespace Sitecore.Shell
{
    public static class UserOptions
    {
        public static class ContentEditor
        {
            public static bool ShowSystemFields { get; set; }
        }
    }
}

namespace Sitecore.Shell.Applications.ContentEditor
{
    /// <summary>
    /// An XML field value; a value that is empty or not XML gives an empty root element.
    /// </summary>
    public class XmlValue
    {
        public XmlValue(string xml, string rootName)
        {
            Xml = new XmlDocument();
            try
            {
                Xml.LoadXml(xml);
            }
            catch (XmlException)
            {
                Xml.LoadXml($"<{rootName} />");
            }
        }

        public XmlDocument Xml { get; }

        public string GetAttribute(string name) => Xml.DocumentElement.GetAttribute(name);

        public override string ToString() => Xml.DocumentElement.HasAttributes || Xml.DocumentElement.HasChildNodes ? Xml.OuterXml : string.Empty;
    }

    /// <summary>
    /// Base of the content editor's field controls: the value, the attributes and source the
    /// content editor gives, view state, and rendering through DoRender.
    /// </summary>
    public abstract class EditorControl : System.Web.UI.Control
    {
        public virtual string Value
        {
            get => GetValue();
            set => SetValue(value);
        }

        public string ControlAttributes { get; set; } = string.Empty;
        public virtual string Source { get; set; }
        public string ItemLanguage { get; set; } = "en";

        public virtual string GetValue() => GetViewStateString("Value");

        public virtual void SetValue(string value) => SetViewStateString("Value", value);

        public virtual void HandleMessage(Message message)
        {
        }

        public void SetModified() => global::Sitecore.Context.ClientPage.Modified = true;

        protected string GetViewStateString(string key) => ViewState[key] as string ?? string.Empty;

        protected void SetViewStateString(string key, string value) => ViewState[key] = value;

        protected object GetViewStateProperty(string key, object defaultValue) => ViewState[key] ?? defaultValue;

        protected void SetViewStateProperty(string key, object value, object defaultValue) => ViewState[key] = Equals(value, defaultValue) ? null : value;

        protected virtual void DoRender(HtmlTextWriter output)
        {
            output.Write($"<input id=\"{ID}\" value=\"{HttpUtility.HtmlAttributeEncode(GetValue())}\" {ControlAttributes} />");
        }

        protected override void Render(HtmlTextWriter writer) => DoRender(writer);

        /// <summary>
        /// Opens the dialog, and stores its result as the value on the postback.
        /// </summary>
        protected void ShowDialog(ClientPipelineArgs args, ModalDialogOptions options)
        {
            if (!args.IsPostBack)
            {
                SheerResponse.ShowModalDialog(options);
                args.WaitForPostBack();
            }
            else if (args.HasResult)
            {
                SetValue(args.Result);
                SetModified();
            }
        }
    }

    public class Text : EditorControl
    {
    }

    public class File : EditorControl
    {
    }

    public abstract class LinkBase : EditorControl
    {
    }

    public class Link : LinkBase
    {
        /// <summary>
        /// Opens the link dialog named by the url parameter, and stores its result on the postback.
        /// </summary>
        protected virtual void InsertLink(ClientPipelineArgs args)
        {
            var url = args.Parameters["url"] + "?" + GetHandle();
            ShowDialog(args, new ModalDialogOptions(url) { Width = args.Parameters["width"], Height = args.Parameters["height"], Response = true });
        }

        protected void Insert(string url, NameValueCollection parameters)
        {
            parameters["url"] = url;
            global::Sitecore.Context.ClientPage.Start(this, nameof(InsertLink), parameters);
        }

        protected virtual UrlHandle GetHandle()
        {
            var handle = new UrlHandle();
            handle["va"] = GetValue();
            return handle;
        }
    }

    public class Image : EditorControl
    {
        protected XmlValue XmlValue { get; set; } = new XmlValue(string.Empty, "image");

        public override string GetValue() => XmlValue.ToString();

        public override void SetValue(string value) => XmlValue = new XmlValue(value, "image");

        /// <summary>
        /// Opens the image properties dialog, and stores its result on the postback.
        /// </summary>
        protected void ShowProperties(ClientPipelineArgs args)
        {
            ShowDialog(args, new ModalDialogOptions("/sitecore/shell/Applications/Media/ImageProperties.aspx?" + HttpUtility.UrlEncode(GetValue())) { Response = true });
        }
    }
}

namespace Sitecore.Shell.Applications.ContentEditor.Pipelines.GetContentEditorFields
{
    public class GetContentEditorFieldsArgs : PipelineArgs
    {
        public Item Item { get; set; }
        public List<Field> Fields { get; } = new List<Field>();
    }

    /// <summary>
    /// Adds each field of the item that can be shown.
    /// </summary>
    public class GetFields
    {
        public void Process(GetContentEditorFieldsArgs args)
        {
            args.Fields.AddRange(args.Item.Fields.Where(f => CanShowField(f, new TemplateField())));
        }

        /// <summary>
        /// Every field passes in this stub, whatever the template field and the ShowSystemFields
        /// option. Sitecore's processor filters fields, for example hiding system fields unless
        /// that option is on.
        /// </summary>
        protected virtual bool CanShowField(Field field, TemplateField templateField) => true;
    }
}

namespace Sitecore.Shell.Applications.ContentManager
{
    public class FieldDescriptor
    {
        public FieldDescriptor(Item item, string fieldName)
        {
            ItemId = item.ID.ToString();
            FieldName = fieldName;
        }

        public string ItemId { get; }
        public string FieldName { get; }
    }

    public class FieldEditorOptions
    {
        private readonly IEnumerable<FieldDescriptor> fields;

        public FieldEditorOptions(IEnumerable<FieldDescriptor> fields)
        {
            this.fields = fields;
        }

        public bool PreserveSections { get; set; }
        public bool SaveItem { get; set; }
        public bool IsInFrame { get; set; }
        public bool ShowSections { get; set; }

        public UrlString ToUrlString()
        {
            var url = new UrlString("/sitecore/shell/applications/field editor.aspx");
            url.Parameters["fields"] = string.Join("|", fields.Select(f => f.ItemId + ":" + f.FieldName));
            url.Parameters["preservesections"] = PreserveSections ? "1" : "0";
            url.Parameters["saveitem"] = SaveItem ? "1" : "0";
            url.Parameters["frame"] = IsInFrame ? "1" : "0";
            url.Parameters["sections"] = ShowSections ? "1" : "0";
            return url;
        }
    }
}

namespace Sitecore.Shell.Framework.Commands
{
    public class CommandContext
    {
        public NameValueCollection Parameters { get; } = new NameValueCollection();
    }

    public abstract class Command
    {
        public abstract void Execute(CommandContext context);
    }

    public static class CommandManager
    {
        /// <summary>
        /// The command registered under the name in the include files.
        /// </summary>
        public static Command GetCommand(string name)
        {
            var node = Configuration.Factory.GetConfigNodes($"commands/command[@name='{name}']").LastOrDefault();
            return node == null ? null : (Command)Configuration.Factory.CreateObject(node);
        }
    }
}

namespace Sitecore.Shell.Applications.WebEdit.Commands
{
    /// <summary>
    /// Opens the link dialog for a field of an item, and stores its result in the field on the
    /// postback.
    /// </summary>
    public class EditLink : Framework.Commands.Command
    {
        public override void Execute(Framework.Commands.CommandContext context)
        {
            global::Sitecore.Context.ClientPage.Start(this, "Run", new NameValueCollection(context.Parameters));
        }

        protected static void Run(ClientPipelineArgs args)
        {
            var item = Context.ContentDatabase.GetItem(args.Parameters["itemid"]);
            if (!args.IsPostBack)
            {
                SheerResponse.ShowModalDialog(new ModalDialogOptions("/sitecore/shell/Applications/Dialogs/General link.aspx") { Response = true });
                args.WaitForPostBack();
            }
            else if (args.HasResult)
            {
                item.Editing.BeginEdit();
                item[args.Parameters["fieldid"]] = args.Result;
                item.Editing.EndEdit();
            }
        }
    }
}
