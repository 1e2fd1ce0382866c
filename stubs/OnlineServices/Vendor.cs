// Stand-in for the vendor hosts of 006 WebSiteLink: the licence host (/licensehost/, VendorLicense.cs) and the AI
// host (/aihost, VendorAi.cs), reached through the product's UrlConfig settings on the plain HTTP port, and the
// vendor's blog, reached through the proxy (VendorSite.cs). The product calls nothing on the vendor site itself
// (UrlConfig:hostURL, /site/): it only hands its links to the browser. vendor.json holds the vendor's data: the AI
// host's report catalogue and the blog's posts. Each request to a vendor host is written to the output.
using System.Text.Json.Nodes;

namespace OnlineServices
{
    public static class Vendor
    {
        public static void Map(WebApplication app, Directory directory)
        {
            app.Use(async (context, next) =>
            {
                await next(context);
                var path = context.Request.Path.Value ?? "";
                if (path.StartsWith("/licensehost/") || path.StartsWith("/aihost/") || context.Request.Host.Host.EndsWith(".vendor.example"))
                {
                    Console.WriteLine($"vendor {context.Request.Method} {context.Request.Host}{path}{context.Request.QueryString} -> {context.Response.StatusCode}");
                }
            });
            var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "vendor.json")));
            VendorLicense.Map(app);
            VendorAi.Map(app, data["reports"].AsArray());
            VendorSite.Map(app, data["posts"].AsArray());
        }
    }
}
