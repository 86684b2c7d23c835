<%@ Page Language="C#" AutoEventWireup="false" Inherits="Alteza.Connectors.Dam.Bynder.SitecoreXp.AssetSelector.AssetSelector" %>
<!DOCTYPE html>
<html>
<head>
    <title>Asset Selector</title>
    <script>
        var assetSelectorSettings = {
            mode: '<%= HttpUtility.JavaScriptStringEncode(Mode) %>',
            language: '<%= HttpUtility.JavaScriptStringEncode(Language) %>',
            assetTypes: <%= AssetTypesJsArray %>,
            portalUrl: '<%= HttpUtility.JavaScriptStringEncode(PortalUrl) %>',
            dam: '<%= HttpUtility.JavaScriptStringEncode(Dam) %>',
            apiKey: '<%= HttpUtility.JavaScriptStringEncode(ApiKey) %>',
            preselectedAssets: <%= PreselectedAssetsJsArray %>,
            apiKeyValid: '<%= HttpUtility.JavaScriptStringEncode(ApiKeyValid) %>' === 'true',
            enableUpload: '<%= HttpUtility.JavaScriptStringEncode(EnableUpload) %>' === 'true',
            hideLimitedUsage: '<%= HttpUtility.JavaScriptStringEncode(HideLimitedUsage) %>' === 'true',
            defaultSearchTerm: '<%= HttpUtility.JavaScriptStringEncode(DefaultSearchTerm) %>',
            remoteLoggingEnabled: '<%= HttpUtility.JavaScriptStringEncode(RemoteLoggingEnabled) %>' === 'true',
            storeMetaProperties: '<%= HttpUtility.JavaScriptStringEncode(StoreMetaProperties) %>' === 'true'
        };
    </script>
    <script src="<%= HttpUtility.HtmlAttributeEncode(ScriptUrl.ToString()) %>"></script>
</head>
<body>
</body>
</html>
