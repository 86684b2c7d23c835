/*
 * Abstract file field for the content editor that resolves "query:" sources through the SXA query
 * service when that assembly is loaded. In every other case it stores the source unchanged. ItemID
 * is passed to Resolve, so it must be set before Source for the query to run against the right
 * item. Whether the assembly is loaded is checked once per instance and cached.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Fields
{
    public abstract class SitecoreFileField : Sitecore.Shell.Applications.ContentEditor.File
    {
        /// <summary>
        /// Null until the first query source is set. After that it caches the assembly check for
        /// this instance.
        /// </summary>
        private bool? sxaLoaded;

        public string ItemID { get; set; }

        /// <summary>
        /// Declared with new, not override, so only assignments made through this type's reference
        /// run the resolving setter.
        /// </summary>
        public new string Source
        {
            get => base.Source;
            set
            {
                if (value == null)
                {
                    base.Source = value;
                }
                else
                {
                    // The prefix check ignores case, so "QUERY:..." is resolved too.
                    base.Source = value.StartsWith("query:", StringComparison.OrdinalIgnoreCase) ? ResolveSource(value) : value;
                }
            }
        }

        private string ResolveSource(string source)
        {
            if (!sxaLoaded.HasValue)
            {
                sxaLoaded = AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name.StartsWith("Sitecore.XA.Foundation.SitecoreExtensions"));
            }

            if (sxaLoaded == false)
            {
                return source;
            }

            try
            {
                var extensionsAssembly = Assembly.Load("Sitecore.XA.Foundation.SitecoreExtensions");
                var queryServiceType = extensionsAssembly.GetType("Sitecore.XA.Foundation.SitecoreExtensions.Services.IQueryService");
                if (queryServiceType == null)
                {
                    return source;
                }

                dynamic queryService = Sitecore.DependencyInjection.ServiceLocator.ServiceProvider.GetService(queryServiceType);
                // A null service or a null result falls back to the raw source. Binding or resolve
                // errors are caught below and give the same result.
                return queryService?.Resolve(source, ItemID) ?? source;
            }
            catch (Exception)
            {
                return source;
            }
        }
    }
}
