<%@ Page Language="C#" AutoEventWireup="false" Inherits="Alteza.Connectors.Dam.Bynder.SitecoreXp.sitecore.shell.Alteza.ReferenceUpdater.ReferenceUpdater" %>
<!DOCTYPE html>
<html>
<head>
    <title>Reference Updater</title>
    <script>
        var apiKeyValid = '<%= HttpUtility.JavaScriptStringEncode(ApiKeyValid) %>' === 'true';
    </script>
</head>
<body>
</body>
</html>
