/*
 * Code-behind for the asset selector page. Each property reads one query-string parameter through
 * the Get extension, with a default such as "SingleSelect" or "false", and the page markup inlines
 * the result into its script. Flag values are lowercased because callers build them from C# bools,
 * which print as "True" or "False"; lowercase matches JavaScript literals. Comma lists become
 * JavaScript array literals, and ScriptUrl joins two configured URIs.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Extensions;
using Alteza.Connectors.Dam.Bynder.SitecoreXp.Services;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.AssetSelector;

public class AssetSelector : Page
{
    public string Mode => Request.QueryString.Get("mode", "SingleSelect");
    public string Language => Request.QueryString.Get("language", "en_US");

    public string AssetTypes => Request.QueryString.Get("assetTypes", "");

    /// <summary>
    /// Splits on commas, drops empty entries and JavaScript-encodes each item before quoting it.
    /// For example, "image,,video" becomes ['image','video'], and an empty value yields [].
    /// </summary>
    public string AssetTypesJsArray =>
        !string.IsNullOrEmpty(AssetTypes)
            ? $"['{string.Join("','", AssetTypes.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(x => HttpUtility.JavaScriptStringEncode(x)))}']"
            : "[]";
    public string PortalUrl => Request.QueryString.Get("portalUrl", "");

    public string Dam => Request.QueryString.Get("dam", "bynder");

    public string ApiKey => Request.QueryString.Get("apiKey", string.Empty);
    public string PreselectedAssets => Request.QueryString.Get("preSelectedAssets", string.Empty);

    public string PreselectedAssetsJsArray =>
        !string.IsNullOrEmpty(PreselectedAssets)
            ? $"['{string.Join("','", PreselectedAssets.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(x => HttpUtility.JavaScriptStringEncode(x)))}']"
            : "[]";
    public string ApiKeyValid => Request.QueryString.Get("apiKeyValid", "false")?.ToLower();
    public string EnableUpload => Request.QueryString.Get("enabledUpload", "false")?.ToLower();
    public string HideLimitedUsage => Request.QueryString.Get("hideLimitedUsage", "false")?.ToLower();
    public string DefaultSearchTerm => Request.QueryString.Get("searchTerm", string.Empty);
    public string RemoteLoggingEnabled => Request.QueryString.Get("remoteLogging", "false")?.ToLower();
    public string StoreMetaProperties => Request.QueryString.Get("storeMetaProperties", "false")?.ToLower();
    /// <summary>
    /// Resolves the configured asset-selector script path against the configured scripts domain
    /// using the Uri(base, relative) constructor.
    /// </summary>
    public Uri ScriptUrl => new Uri(ServiceLocator.ConnectorConfigurationService.Configuration.Local.ApiScriptsDomain, ServiceLocator.ConnectorConfigurationService.Configuration.Local.ApiScriptsAssetSelector);
}
