// Stand-in for the Sitecore host (kernel): configuration from the include files, pipelines,
// events, services, logging and security. Only what the module calls, written from its callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Microsoft.Extensions.DependencyInjection;
using Sitecore.Abstractions;
using Sitecore.Buckets.FieldTypes;
using Sitecore.Data;
using Sitecore.LayoutService.Serialization;
using Sitecore.Web.UI.Sheer;

namespace Sitecore
{
    public static class Context
    {
        public static ClientPage ClientPage { get; set; } = new ClientPage();
        public static Database Database { get; set; }
        /// <summary>
        /// Always master here; in Sitecore it is the content database of the context site.
        /// </summary>
        public static Database ContentDatabase => Configuration.Factory.GetDatabase("master");
    }

    public static class Client
    {
        public static Database ContentDatabase => Configuration.Factory.GetDatabase("master");
    }

    public static class UIUtil
    {
        public static string GetUri(string path) => path;
    }
}

namespace Sitecore.Configuration
{
    /// <summary>
    /// The merged include files: every App_Config/Include/**/*.config under the application's base
    /// directory, in path order.
    /// </summary>
    public static class Factory
    {
        private static readonly Dictionary<string, Database> databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
        private static List<XmlDocument> includes;

        public static Database GetDatabase(string name)
        {
            lock (databases)
            {
                // Any name gives a database, empty at first; Sitecore only returns databases its
                // configuration defines.
                return databases.TryGetValue(name, out var db) ? db : databases[name] = new Database(name);
            }
        }

        public static IEnumerable<XmlElement> GetConfigNodes(string xpath)
        {
            if (includes == null)
            {
                var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Config", "Include");
                // Files are read once and simply concatenated; patch: attributes are not applied,
                // unlike Sitecore's configuration merge.
                includes = (Directory.Exists(folder) ? Directory.GetFiles(folder, "*.config", SearchOption.AllDirectories) : new string[0])
                    .OrderBy(f => f, StringComparer.Ordinal)
                    .Select(f => { var doc = new XmlDocument(); doc.Load(f); return doc; })
                    .ToList();
            }

            return includes.SelectMany(doc => doc.SelectNodes("/configuration/sitecore/" + xpath).OfType<XmlElement>());
        }

        /// <summary>
        /// Creates the type named by the node's type attribute through the service provider, and
        /// sets its properties from the child elements.
        /// </summary>
        public static object CreateObject(XmlElement node)
        {
            var type = Type.GetType(node.GetAttribute("type"), true);
            var instance = ActivatorUtilities.CreateInstance(DependencyInjection.ServiceLocator.ServiceProvider, type);
            foreach (var child in node.ChildNodes.OfType<XmlElement>())
            {
                var property = type.GetProperty(child.Name);
                // Only hint="list" is handled, adding each child's text; Sitecore also calls an
                // adder method for hint="list:Method", which this stub treats as a plain property.
                if (child.GetAttribute("hint") == "list")
                {
                    var list = (IList)property.GetValue(instance);
                    foreach (var entry in child.ChildNodes.OfType<XmlElement>())
                    {
                        list.Add(entry.InnerText);
                    }
                }
                else
                {
                    property.SetValue(instance, Convert.ChangeType(child.InnerText, property.PropertyType));
                }
            }

            return instance;
        }
    }

    public static class Settings
    {
        /// <summary>
        /// A later include file overrides an earlier one; a missing setting gives "".
        /// </summary>
        public static string GetSetting(string name)
        {
            return Factory.GetConfigNodes($"settings/setting[@name='{name}']").LastOrDefault()?.GetAttribute("value") ?? string.Empty;
        }
    }
}

namespace Sitecore.Pipelines
{
    public class PipelineArgs
    {
        public bool Aborted { get; private set; }

        public void AbortPipeline() => Aborted = true;
    }

    public static class CorePipeline
    {
        public static void Run(string pipelineName, PipelineArgs args)
        {
            var path = $"pipelines/{pipelineName}/processor | /configuration/sitecore/pipelines/group/pipelines/{pipelineName}/processor";
            foreach (var node in Configuration.Factory.GetConfigNodes(path))
            {
                if (args.Aborted)
                {
                    return;
                }

                // A new processor is built on every run; Sitecore creates each pipeline's
                // processors once and reuses them.
                var processor = Configuration.Factory.CreateObject(node);
                var method = processor.GetType().GetMethods().First(m => m.Name == (node.GetAttribute("method") is var name && name.Length > 0 ? name : "Process")
                    && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsInstanceOfType(args));
                try
                {
                    method.Invoke(processor, new object[] { args });
                }
                catch (TargetInvocationException ex)
                {
                    throw ex.InnerException;
                }
            }
        }
    }
}

namespace Sitecore.Events
{
    public class SitecoreEventArgs : EventArgs
    {
        public SitecoreEventArgs(string eventName, object[] parameters)
        {
            EventName = eventName;
            Parameters = parameters;
        }

        public string EventName { get; }
        public object[] Parameters { get; }
    }

    public static class Event
    {
        /// <summary>
        /// Calls each handler registered for the event with (sender, SitecoreEventArgs).
        /// </summary>
        public static void RaiseEvent(string eventName, params object[] parameters)
        {
            var args = new SitecoreEventArgs(eventName, parameters);
            foreach (var node in Configuration.Factory.GetConfigNodes($"events/event[@name='{eventName}']/handler"))
            {
                // Handlers are created anew on each raise; Sitecore creates configured handlers
                // once.
                var handler = Configuration.Factory.CreateObject(node);
                var method = handler.GetType().GetMethod(node.GetAttribute("method"), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                method.Invoke(handler, new object[] { null, args });
            }
        }

        public static T ExtractParameter<T>(EventArgs args, int index) where T : class
        {
            return (args as SitecoreEventArgs)?.Parameters.ElementAtOrDefault(index) as T;
        }
    }
}

namespace Sitecore.DependencyInjection
{
    public static class ServiceLocator
    {
        private static IServiceProvider serviceProvider;

        /// <summary>
        /// The host's own services and the include files' services/register entries.
        /// </summary>
        public static IServiceProvider ServiceProvider => serviceProvider ?? (serviceProvider = Build());

        private static IServiceProvider Build()
        {
            var services = new ServiceCollection()
                .AddSingleton<BaseClient, BaseClient>()
                .AddSingleton<SourceFilterBuilderFactory, SourceFilterBuilderFactory>()
                .AddSingleton<IFieldRenderer, FieldRenderer>();
            foreach (var node in Configuration.Factory.GetConfigNodes("services/register"))
            {
                // Every entry is registered as transient and any lifetime attribute is ignored;
                // Sitecore honours lifetime in services/register.
                services.AddTransient(Type.GetType(node.GetAttribute("serviceType"), true), Type.GetType(node.GetAttribute("implementationType"), true));
            }

            return services.BuildServiceProvider();
        }
    }
}

namespace Sitecore.Diagnostics
{
    public static class Log
    {
        /// <summary>
        /// Messages go to standard error with a level prefix, not to Sitecore's log files.
        /// </summary>
        public static void Info(string message, object owner) => Console.Error.WriteLine("INFO " + message);

        public static void Error(string message, object owner) => Console.Error.WriteLine("ERROR " + message);
    }

    public static class Assert
    {
        public static void ArgumentNotNull(object argument, string argumentName)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }
    }
}

namespace Sitecore.SecurityModel
{
    /// <summary>
    /// The stand-in has no security, so there is nothing to switch off.
    /// </summary>
    public class SecurityDisabler : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

namespace Sitecore.Security.Accounts
{
    /// <summary>
    /// Placeholder: the module imports this namespace and uses nothing from it.
    /// </summary>
    public abstract class Account
    {
    }
}

namespace Sitecore.Collections
{
    /// <summary>
    /// A missing key gives the default value.
    /// </summary>
    public class SafeDictionary<TValue> : Dictionary<string, TValue>
    {
        public new TValue this[string key]
        {
            get => TryGetValue(key, out var value) ? value : default;
            set => base[key] = value;
        }

        public void AddRange(SafeDictionary<TValue> values)
        {
            foreach (var pair in values)
            {
                this[pair.Key] = pair.Value;
            }
        }
    }
}
