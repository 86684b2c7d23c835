/*
 * Holds the local and remote connector settings together and turns them into the query string that
 * the asset selector page reads. Field-level entries from the remote configuration override caller
 * arguments where they are set, and fall back to global entries chosen by field type.
 */
using System;
using System.Linq;
using System.Web;
using Alteza.Api.Dam.Bynder.Models.Configuration;
using Sitecore;
using Sitecore.Data;
using Sitecore.Data.Items;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Models.Configuration;

public class ConnectorConfiguration
{
    public LocalConfiguration Local { get; set; }
    public ConfigurationModel Remote { get; set; }
    public Item ConnectorSettingsItem { get; set; }
    public bool OAuth2CredentialsValid = false;

    public string PortalUrlEncoded => HttpUtility.UrlEncode(Remote.Bynder.PortalUrl);
    public string ApiKey => Remote.ApiKey;
    public bool RemoteLoggingEnabled => Local.RemoteLoggingEnabled || Remote.EnableRemoteLogging;
    /// <summary>
    /// The key counts as valid whenever the remote configuration carries one, whatever its content.
    /// </summary>
    public bool ApiKeyValid => ApiKey != null;

    public string GetAssetSelectorParameters(string language = null,
        string assetTypes = null,
        string mode = null,
        string portalUrl = null,
        string preselectedAssets = null,
        string dam = null,
        string apiKey = null,
        bool? apiKeyValid = null,
        string sitecoreFieldId = null,
        string sitecoreFieldType = "image")
    {
        // Asset types set on the field configuration win over the assetTypes argument. Other null
        // arguments take remote defaults.
        var fieldConfig = GetFieldConfiguration(sitecoreFieldId, sitecoreFieldType);
        var effectiveAssetTypes = assetTypes;
        if (!string.IsNullOrEmpty(fieldConfig?.AssetTypes))
        {
            effectiveAssetTypes = fieldConfig?.AssetTypes;
        }

        // Values are concatenated as given. Bools and nullable bools print through interpolation
        // as "True" or "False", which the selector page lowercases, and missing field settings
        // print as empty strings.
        var url = "?language=" + (language ?? Remote.Bynder.AssetSelector.Language)
                               + "&assettypes=" + effectiveAssetTypes
                               + "&mode=" + mode
                               + "&portalurl=" + (portalUrl ?? Remote.Bynder.PortalUrl);

        url +=
            $"&preselectedassets={preselectedAssets}&dam={dam ?? Remote.Bynder.AssetSelector.Dam}&apiKey={apiKey ?? ApiKey}&apiKeyValid={apiKeyValid ?? ApiKeyValid}";

        url +=
            $"&enabledUpload={Remote.Bynder.AssetSelector.EnableUpload}&searchTerm={fieldConfig?.DefaultSearchTerm}&hideLimitedUsage={fieldConfig?.HideLimitedUsage}";
        url += $"&remoteLogging={RemoteLoggingEnabled}&storeMetaProperties={fieldConfig?.StoreMetaProperties}";

        return url;
    }

    /// <summary>
    /// Without a field ID, the global configuration for the field type applies.
    /// </summary>
    public FieldConfiguration GetFieldConfiguration(string fieldId, string fieldType = "image")
    {
        return GetFieldConfiguration(fieldId == null ? ID.Null : new ID(fieldId), fieldType);
    }

    public FieldConfiguration GetFieldConfiguration(ID fieldId, string fieldType = "image")
    {
        // Matches the stored field ID with or without braces and ignoring case, so "{AB12...}" and
        // "ab12..." select the same entry.
        var forField = Remote.FieldConfiguration?.FirstOrDefault(x =>
            x.FieldId.Equals(fieldId.ToString(), StringComparison.OrdinalIgnoreCase) ||
            x.FieldId.Equals(fieldId.ToString().Replace("{", "").Replace("}", ""),
                StringComparison.OrdinalIgnoreCase));
        if (forField is not null)
        {
            return forField;
        }

        // Link fields try "global-links" and then "global". Video fields try "global-video" and
        // then "global", and any other type uses "global". When nothing matches, or the remote
        // list is null, an empty FieldConfiguration is returned, so callers never receive null.
        if (fieldType == "link")
        {
            return Remote.FieldConfiguration?.FirstOrDefault(x => x.FieldId == "global-links") ??
                   Remote.FieldConfiguration?.FirstOrDefault(x => x.FieldId == "global") ??
                   new FieldConfiguration();
        }

        if (fieldType == "video")
        {
            return Remote.FieldConfiguration?.FirstOrDefault(x => x.FieldId == "global-video") ??
                   Remote.FieldConfiguration?.FirstOrDefault(x => x.FieldId == "global") ?? new FieldConfiguration();
        }

        return Remote.FieldConfiguration?.FirstOrDefault(x => x.FieldId == "global") ?? new FieldConfiguration();
    }
}
