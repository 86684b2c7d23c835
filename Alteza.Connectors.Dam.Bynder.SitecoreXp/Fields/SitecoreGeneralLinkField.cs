/*
 * Abstract link field for the content editor that resolves "query:" sources through the SXA query
 * service when that assembly is loaded, and otherwise keeps the source as given. ItemID is passed
 * to Resolve, so set it before Source. The check for the loaded assembly runs at most once per
 * instance and is cached in sxaLoaded.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Fields
{
    public abstract class SitecoreGeneralLinkField : Sitecore.Shell.Applications.ContentEditor.Link
    {
        /// <summary>
        /// Tri-state: null means not yet checked, and true or false is the cached answer for this
        /// instance.
        /// </summary>
        private bool? sxaLoaded;

        public string ItemID { get; set; }

        /// <summary>
        /// Unlike the file field, this one overrides Source, so the resolving setter also runs when
        /// the value is set through a base Link reference.
        /// </summary>
        public override string Source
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
                    base.Source = value.StartsWith("query:", StringComparison.OrdinalIgnoreCase) ? ResolveSource(value) : value;
                }
            }
        }

        private string ResolveSource(string source)
        {
            if (!sxaLoaded.HasValue)
            {
                // Only assemblies already in the AppDomain count. Nothing is loaded just to probe.
                sxaLoaded = AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name.StartsWith("Sitecore.XA.Foundation.SitecoreExtensions"));
            }

            if(sxaLoaded == false)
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
                // Resolve is called dynamically, so a missing method fails only at run time and is
                // caught below, returning the raw source.
                return queryService?.Resolve(source, ItemID) ?? source;
            }
            catch (Exception)
            {
                return source;
            }
        }

    }
}
