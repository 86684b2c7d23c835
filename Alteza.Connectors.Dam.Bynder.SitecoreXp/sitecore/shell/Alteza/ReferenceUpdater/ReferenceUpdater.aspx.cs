/*
 * Web Forms page that exposes the apiKeyValid query-string value, lowercased, as a public string
 * property.
 */
using System;
using System.Web;
using System.Web.UI;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Extensions;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.sitecore.shell.Alteza.ReferenceUpdater
{
    public class ReferenceUpdater : Page
    {
        public string ApiKeyValid
        {
            get
            {
                // The null-conditional call returns null instead of throwing when the lookup
                // yields null, even with "false" passed as the fallback.
                return Request.QueryString.Get("apiKeyValid", "false")?.ToLower();
            }
        }
    }
}
