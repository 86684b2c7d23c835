/*
 * Settings object for locally configured endpoints, script locations and switches;
 * ConnectorConfiguration exposes it as Local.
 */
using System;
using System.IO;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Models.Configuration;

public class LocalConfiguration
{
    public string ConnectorSettingsItemId { get; set; }
    public Uri ApiEndpointsDomain { get; set; }
    public Uri ApiEndpointsConfiguration { get; set; }
    public Uri ApiEndpointsAssetTracker { get; set; }
    public Uri ApiEndpointsLogging { get; set; }
    public Uri ApiScriptsDomain { get; set; }
    public Uri ApiScriptsAssetSelector { get; set; }
    public string WebDamCdn { get; set; }
    public bool RemoteLoggingEnabled { get; set; }
    public bool EnableMigrationTools { get; set; }
    public string DefaultDerivative { get; set; }
    public bool IsXmCloud()
    {
        // Detects XM Cloud by whether one assembly exists at a fixed absolute path, so the answer
        // depends on the host's disk layout.
        return File.Exists("c:\\inetpub\\wwwroot\\bin\\Sitecore.XmCloud.Common.dll");
    }
}
