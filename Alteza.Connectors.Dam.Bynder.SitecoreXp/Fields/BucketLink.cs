/*
 * A Sitecore Link field that opens the bucket link dialog for the contentlink:bucketlink message
 * and passes it a search filter built from the field source. The parameterless constructor
 * resolves the client and the filter builder factory from the service provider. FieldID and ItemID
 * persist across postbacks in view state. GetHandle uses ItemID to load the item from the content
 * database, then uses that item, FieldID and Source to build the filter stored on the dialog's URL
 * handle.
 */
using System.Collections.Specialized;
using Microsoft.Extensions.DependencyInjection;
using Sitecore.Abstractions;
using Sitecore.Buckets.FieldTypes;
using Sitecore.Buckets.Util;
using Sitecore.DependencyInjection;
using Sitecore.Diagnostics;
using Sitecore.Shell.Applications.ContentEditor;
using Sitecore.Text;
using Sitecore.Web;
using Sitecore.Web.UI.Sheer;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Fields
{
    public class BucketLink : Link
    {
        private readonly BaseClient client;
        private readonly SourceFilterBuilderFactory filterBuilderFactory;

        public BucketLink()
          : this(ServiceProviderServiceExtensions.GetRequiredService<BaseClient>(ServiceLocator.ServiceProvider), ServiceProviderServiceExtensions.GetRequiredService<SourceFilterBuilderFactory>(ServiceLocator.ServiceProvider))
        {
        }

        /// <summary>
        /// Both dependencies are asserted non-null, because GetHandle uses them without checks.
        /// </summary>
        public BucketLink(BaseClient client, SourceFilterBuilderFactory filterBuilderFactory)
        {
            Assert.ArgumentNotNull(client, nameof(client));
            Assert.ArgumentNotNull(filterBuilderFactory, nameof(filterBuilderFactory));
            this.client = client;
            this.filterBuilderFactory = filterBuilderFactory;
        }

        public string FieldID
        {
            get
            {
                return this.GetViewStateString(nameof(FieldID));
            }
            set
            {
                this.SetViewStateString(nameof(FieldID), value);
            }
        }

        public string ItemID
        {
            get
            {
                return this.GetViewStateString(nameof(ItemID));
            }
            set
            {
                this.SetViewStateString(nameof(ItemID), value);
            }
        }

        public override void HandleMessage(Message message)
        {
            Assert.ArgumentNotNull(message, nameof(message));
            // Messages for other controls are dropped here and never reach the base handler.
            if (!(message["id"] == this.ID))
                return;
            if (message.Name == "contentlink:bucketlink")
            {
                // Opens the bucket link dialog at 1300 by 700; all other messages keep the base
                // Link behaviour.
                this.Insert("/sitecore/shell/Applications/Dialogs/Bucket link.aspx", new NameValueCollection()
                {
                    ["width"] = "1300",
                    ["height"] = "700"
                });
            }
            else
            {
                base.HandleMessage(message);
            }
        }

        protected override UrlHandle GetHandle()
        {
            var handle = base.GetHandle();
            // Each Build call reads a named setting from the source and maps it to a short key,
            // such as StartSearchLocation to location or FullTextQuery to text.
            var filterBuilder = this.filterBuilderFactory.CreateSourceFilterBuilder(this.client.ContentDatabase.GetItem(this.ItemID), this.FieldID, this.Source);
            filterBuilder.BuildLocationPart("StartSearchLocation", "location");
            filterBuilder.BuildFilterPart("Filter");
            filterBuilder.BuildPart("FullTextQuery", "text");
            filterBuilder.BuildPart("Language", "language");
            filterBuilder.BuildPart("SortField", "sort", false);
            filterBuilder.BuildPart("TemplateFilter", "template", true, true);
            // The parts are joined with the ";" and ":" separators. The handle gets a filter entry
            // only when the result is non-empty.
            string joinParts = filterBuilder.JoinParts(";", ":", filterBuilder.GetResult());
            if (!string.IsNullOrEmpty(joinParts))
                handle[Constants.FilterUrlHandleName] = joinParts;
            return handle;
        }
    }
}
