<%@ Page Language="C#" AutoEventWireup="false" Inherits="Alteza.Connectors.Dam.Bynder.SitecoreXp.sitecore.shell.Alteza.WebConfigUpdater" %>
