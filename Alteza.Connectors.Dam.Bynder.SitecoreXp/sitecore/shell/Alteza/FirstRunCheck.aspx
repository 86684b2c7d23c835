<%@ Page Language="C#" AutoEventWireup="false" Inherits="Alteza.Connectors.Dam.Bynder.SitecoreXp.sitecore.shell.Alteza.FirstRunCheck" %>
if (<%= IsFirstRun %>) {
    scForm.postEvent(this, { type: '' }, 'item:load(id=<%= HttpUtility.JavaScriptStringEncode(ConnectorSettingsItemId) %>)');
}
