// Stand-in for the vendor's blog (006 WebSiteLink.blog, https://blog.vendor.example, named with no setting and so
// reached through the proxy): the WordPress posts feed that 007 SettingsController getBlogData passes on to the
// browser, newest first, from the posts of vendor.json.
using System.Text.Json.Nodes;

namespace OnlineServices
{
    public static class VendorSite
    {
        public static void Map(WebApplication app, JsonArray posts)
        {
            var blog = Served.Group(app, "blog.vendor.example");
            blog.MapGet("/wp-json/wp/v2/posts", (int? per_page, int? page) =>
            {
                var size = Math.Clamp(per_page ?? 10, 1, 100);
                var all = posts.OfType<JsonObject>().OrderByDescending(p => (string)p["date"]).ToList();
                var answer = new JsonArray(all.Skip(((page ?? 1) - 1) * size).Take(size).Select(p => (JsonNode)new JsonObject
                {
                    ["id"] = (int)p["id"], ["date"] = (string)p["date"], ["slug"] = (string)p["slug"],
                    ["link"] = "https://blog.vendor.example/" + (string)p["slug"] + "/",
                    ["title"] = new JsonObject { ["rendered"] = (string)p["title"] },
                    ["excerpt"] = new JsonObject { ["rendered"] = "<p>" + (string)p["excerpt"] + "</p>" }
                }).ToArray());
                return Results.Json(answer);
            });
        }
    }
}
