<%@ Page Language="C#" AutoEventWireup="false" Inherits="Alteza.Connectors.Dam.Bynder.SitecoreXp.sitecore.shell.Controls.Rich_Text_Editor.Alteza.ConfigurableFile" %>
var BynderModuleSettings = {
    apiKeyValid: <%= Configuration.ApiKeyValid ? "true" : "false" %>,
    portalUrlEncoded: '<%= HttpUtility.JavaScriptStringEncode(Configuration.PortalUrlEncoded) %>'
};
