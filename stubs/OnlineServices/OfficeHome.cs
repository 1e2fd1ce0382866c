// Stand-in for the Microsoft 365 home page (www.office.com), which the product opens to check that this machine
// reaches Microsoft's services (008 NetworkUtil.CheckForInternetConnection: the proxy set-up's SmartProxyConfiguration,
// api/appEnvironment/wwwEnabled): the page and its sign-in link to this program's Microsoft sign-in.
namespace OnlineServices
{
    public static class OfficeHome
    {
        public static void Map(WebApplication app)
        {
            Served.Group(app, "www.office.com").MapGet("/", () => Results.Content(
                "<!DOCTYPE html><html><head><title>Microsoft 365</title></head><body>"
                + "<a href=\"https://login.microsoftonline.com/common/oauth2/v2.0/authorize\">Sign in</a></body></html>", "text/html"));
        }
    }
}
