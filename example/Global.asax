<%@ Application Language="C#" %>
<%@ Import Namespace="System.Web.Configuration" %>
<script runat="server">
    // Mono's default provider drops the adapters that App_Browsers declares; this one keeps them.
    class ConfigBrowserCapabilitiesProvider : HttpCapabilitiesProvider
    {
        public override HttpBrowserCapabilities GetBrowserCapabilities(HttpRequest request)
        {
            return (HttpBrowserCapabilities)HttpCapabilitiesBase.GetConfigCapabilities(null, request);
        }
    }

    void Application_Start(object sender, EventArgs e)
    {
        HttpCapabilitiesBase.BrowserCapabilitiesProvider = new ConfigBrowserCapabilitiesProvider();
    }
</script>
