// Stand-in for Microsoft Graph's Teams app catalog and app installations (v1.0 and beta): appCatalogs/teamsApps of
// the caller's tenant (listed with $filter on externalId and $expand=appDefinitions; an app package (zip with
// manifest.json) published as a new app, or as a new definition of an app, refused when that version is there
// already), and the apps installed for a user (users/{id}/teamwork/installedApps: listed with
// $expand=teamsAppDefinition and $filter on teamsApp/externalId, installed from the catalog through
// teamsApp@odata.bind, read, upgraded to the app's latest definition and removed).
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace OnlineServices
{
    public static class GraphAppCatalog
    {
        public static void Map(WebApplication app, Directory directory)
        {
            var graph = Graph.Group(app);
            foreach (var version in new[] { "v1.0", "beta" })
            {
                var catalog = "/" + version + "/appCatalogs/teamsApps";
                graph.MapGet(catalog, (HttpContext c) => Graph.Read(c, directory, t => Graph.List(c, null, t["teamsApps"].OfType<JsonObject>().Select(a => Shape(c, a)))));
                graph.MapGet(catalog + "/{id}", (HttpContext c, string id) => Graph.Read(c, directory, t => t.Find("teamsApps", id) is { } a ? Results.Json(Shape(c, a)) : Graph.NotFound(id)));
                graph.MapPost(catalog, (HttpRequest r) => Publish(r.HttpContext, directory, null));
                graph.MapPost(catalog + "/{id}/appDefinitions", (HttpContext c, string id) => Publish(c, directory, id));
                var installed = "/" + version + "/users/{user}/teamwork/installedApps";
                graph.MapGet(installed, (HttpContext c, string user) => Graph.Read(c, directory, t => t.Find("users", user) is { } u
                    ? Graph.List(c, null, Installations(t, u).Select(i => Installation(c, t, i)).Where(i => i != null))
                    : Graph.NotFound(user)));
                graph.MapGet(installed + "/{id}", (HttpContext c, string user, string id) => Graph.Read(c, directory, t => Installed(t, user, id) is { } i ? Results.Json(Installation(c, t, i)) : Graph.NotFound(id)));
                graph.MapPost(installed, async (HttpContext c, string user) =>
                {
                    var body = await JsonNode.ParseAsync(c.Request.Body) as JsonObject;
                    return Graph.Read(c, directory, t => Install(t, user, body));
                });
                graph.MapPost(installed + "/{id}/upgrade", (HttpContext c, string user, string id) => Graph.Read(c, directory, t =>
                {
                    var installation = Installed(t, user, id);
                    if (installation == null)
                    {
                        return Graph.NotFound(id);
                    }
                    installation["teamsAppDefinitionId"] = (string)Latest(t.Find("teamsApps", (string)installation["teamsAppId"]))?["id"];
                    return Results.NoContent();
                }));
                graph.MapDelete(installed + "/{id}", (HttpContext c, string user, string id) => Graph.Read(c, directory, t =>
                {
                    var installation = Installed(t, user, id);
                    if (installation == null)
                    {
                        return Graph.NotFound(id);
                    }
                    t["installedApps"].Remove(installation);
                    return Results.NoContent();
                }));
            }
        }

        /// <summary>An app of the catalog as Graph answers it, with its definitions when the request expands them.</summary>
        private static JsonObject Shape(HttpContext context, JsonObject app)
        {
            var copy = (JsonObject)app.DeepClone();
            if (!context.Request.Query["$expand"].ToString().Contains("appDefinitions"))
            {
                copy.Remove("appDefinitions");
            }
            return copy;
        }

        private static JsonObject Latest(JsonObject app)
        {
            return (app?["appDefinitions"] as JsonArray)?.OfType<JsonObject>().LastOrDefault();
        }

        /// <summary>Publishes the app package of the request: a new app of the catalog, or (with an app id) a new definition of that app.</summary>
        private static async Task<IResult> Publish(HttpContext context, Directory directory, string appId)
        {
            using var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            JsonObject manifest;
            try
            {
                using var archive = new ZipArchive(new MemoryStream(body.ToArray()), ZipArchiveMode.Read);
                using var reader = new StreamReader(archive.GetEntry("manifest.json")?.Open() ?? throw new InvalidDataException());
                manifest = JsonNode.Parse(reader.ReadToEnd()) as JsonObject;
            }
            catch (Exception e) when (e is InvalidDataException or System.Text.Json.JsonException)
            {
                manifest = null;
            }
            return Graph.Read(context, directory, tenant =>
            {
                if (manifest == null || string.IsNullOrEmpty((string)manifest["id"]) || string.IsNullOrEmpty((string)manifest["version"]))
                {
                    return Graph.Error(400, "BadRequest", "The app package must be a zip with a manifest.json that has an id and a version.");
                }
                var externalId = (string)manifest["id"];
                var app = appId == null ? null : tenant.Find("teamsApps", appId);
                if (appId != null && app == null)
                {
                    return Graph.NotFound(appId);
                }
                if (appId == null && tenant["teamsApps"].Any(a => (string)a["externalId"] == externalId))
                {
                    return Conflict("AppDefinitionAlreadyExists", "An app with the manifest id " + externalId + " is already in the catalog.");
                }
                if (app != null && (string)app["externalId"] != externalId)
                {
                    return Graph.Error(400, "BadRequest", "The manifest id " + externalId + " is not the id of app " + appId + ".");
                }
                if (app != null && app["appDefinitions"].AsArray().Any(d => (string)d["version"] == (string)manifest["version"]))
                {
                    return Conflict("TenantAppDefinitionManifestVersionAlreadyExists", "A definition of version " + manifest["version"] + " is already in the catalog.");
                }
                if (app == null)
                {
                    app = new JsonObject
                    {
                        ["id"] = Guid.NewGuid().ToString(), ["externalId"] = externalId, ["displayName"] = (string)manifest["name"]?["short"],
                        ["distributionMethod"] = "organization", ["appDefinitions"] = new JsonArray()
                    };
                    tenant["teamsApps"].Add(app);
                }
                var definition = new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString(), ["teamsAppId"] = (string)app["id"], ["displayName"] = (string)manifest["name"]?["short"],
                    ["version"] = (string)manifest["version"], ["publishingState"] = "published", ["shortDescription"] = (string)manifest["description"]?["short"],
                    ["description"] = (string)manifest["description"]?["full"], ["lastModifiedDateTime"] = DateTime.UtcNow.ToString("o"),
                    ["bot"] = (manifest["bots"] as JsonArray)?.FirstOrDefault() is JsonObject bot ? new JsonObject { ["id"] = (string)bot["botId"] } : null,
                    ["manifest"] = manifest.DeepClone()
                };
                app["appDefinitions"].AsArray().Add(definition);
                app["displayName"] = (string)definition["displayName"];
                if (appId == null)
                {
                    return Results.Json(Shape(context, app), statusCode: 201);
                }
                var answer = (JsonObject)definition.DeepClone();
                answer.Remove("manifest");
                return Results.Json(answer, statusCode: 201);
            });
        }

        private static IResult Conflict(string code, string message)
        {
            return Results.Json(new JsonObject
            {
                ["error"] = new JsonObject
                {
                    ["code"] = "Conflict", ["message"] = message,
                    ["innerError"] = new JsonObject { ["code"] = code, ["date"] = DateTime.UtcNow.ToString("s"), ["request-id"] = Guid.NewGuid().ToString() }
                }
            }, statusCode: 409);
        }

        /// <summary>The apps installed for a user, kept in the tenant's "installedApps".</summary>
        private static IEnumerable<JsonObject> Installations(Tenant tenant, JsonObject user)
        {
            return tenant["installedApps"].OfType<JsonObject>().Where(i => (string)i["userId"] == (string)user["id"]);
        }

        private static JsonObject Installed(Tenant tenant, string user, string id)
        {
            var owner = tenant.Find("users", user);
            return owner == null ? null : Installations(tenant, owner).FirstOrDefault(i => (string)i["id"] == id);
        }

        /// <summary>An installation as Graph answers it: its app and (with $expand) its definition; $filter on teamsApp/externalId.</summary>
        private static JsonObject Installation(HttpContext context, Tenant tenant, JsonObject installation)
        {
            var app = tenant.Find("teamsApps", (string)installation["teamsAppId"]);
            var definition = (app?["appDefinitions"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(d => (string)d["id"] == (string)installation["teamsAppDefinitionId"]);
            if (app == null || definition == null)
            {
                return null;
            }
            var answer = new JsonObject { ["id"] = (string)installation["id"], ["teamsApp"] = Shape(context, app) };
            if (context.Request.Query["$expand"].ToString().Contains("teamsAppDefinition"))
            {
                var shown = (JsonObject)definition.DeepClone();
                shown.Remove("manifest");
                answer["teamsAppDefinition"] = shown;
            }
            return Graph.Matches(answer, context.Request.Query["$filter"]) ? answer : null;
        }

        /// <summary>Installs an app of the catalog (teamsApp@odata.bind) for a user: its latest definition; an app installed already is refused.</summary>
        private static IResult Install(Tenant tenant, string userId, JsonObject body)
        {
            var user = tenant.Find("users", userId);
            if (user == null)
            {
                return Graph.NotFound(userId);
            }
            var bind = (string)body?["teamsApp@odata.bind"] ?? "";
            var app = tenant.Find("teamsApps", bind.Substring(bind.LastIndexOf('/') + 1));
            if (app == null)
            {
                return Graph.Error(404, "NotFound", "The app " + bind + " is not in the tenant's app catalog.");
            }
            if (Installations(tenant, user).Any(i => (string)i["teamsAppId"] == (string)app["id"]))
            {
                return Graph.Error(409, "Conflict", "The app is already installed for the user.");
            }
            var installation = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(), ["userId"] = (string)user["id"], ["teamsAppId"] = (string)app["id"], ["teamsAppDefinitionId"] = (string)Latest(app)["id"]
            };
            tenant["installedApps"].Add(installation);
            return Results.Json(new JsonObject { ["id"] = (string)installation["id"] }, statusCode: 201);
        }
    }
}
