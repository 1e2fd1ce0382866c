// Stand-in for Microsoft Graph's SharePoint sites (graph.microsoft.com sites/root, v1.0 and beta): the root site of
// the caller's tenant, from the tenant's "sites" in the seed (the one that has "root"), in Graph's site shape. The
// product reads the SharePoint host name (siteCollection.hostname) from it; the sites themselves are served by
// the in-process CSOM stand-in (stubs/Microsoft.SharePoint.Client) under that host.
using System.Text.Json.Nodes;

namespace OnlineServices
{
    public static class GraphSites
    {
        public static void Map(WebApplication app, Directory directory)
        {
            var graph = Graph.Group(app);
            foreach (var version in new[] { "v1.0", "beta" })
            {
                graph.MapGet("/" + version + "/sites/root", (HttpContext c) => Root(c, directory));
            }
        }

        private static IResult Root(HttpContext context, Directory directory)
        {
            var tenant = Graph.TenantOf(context, directory);
            if (tenant == null)
            {
                return Graph.Unauthorized();
            }
            lock (directory.Sync)
            {
                var root = tenant["sites"].OfType<JsonObject>().FirstOrDefault(s => s["root"] != null);
                if (root == null)
                {
                    return Graph.Error(404, "itemNotFound", "Requested site could not be found");
                }
                var site = Graph.Select((JsonObject)root.DeepClone(), context.Request.Query["$select"]);
                site["@odata.context"] = "https://" + Graph.Host + "/" + context.Request.Path.Value.Split('/')[1] + "/$metadata#sites/$entity";
                return Results.Json(site);
            }
        }
    }
}
