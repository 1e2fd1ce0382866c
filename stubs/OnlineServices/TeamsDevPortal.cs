// Stand-in for the Teams developer portal (dev.teams.microsoft.com/{region}/api), the calls of the product's Teams
// bot set-up (BotSetupManager): aadapp/v2 (a new app registration in the caller's directory, which Graph then
// lists), aadapp/{id}/passwords (a new secret, which the token endpoint then takes) and their delete; botframework
// (the bot registrations of the tenant: list, create, update, delete); appdefinitions (the tenant's Teams apps:
// list, get, create, image, update, bots, override, statictabs, delete) and appdefinitions/{id}/manifest, the Teams
// app package (a zip of manifest.json and the two icons) built from the app definition. The caller's tenant and
// user come from its token, which must be one for the portal (aud https://dev.teams.microsoft.com); the portal's
// errors are a JSON string with the status.
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace OnlineServices
{
    public static class TeamsDevPortal
    {
        public const string Host = "dev.teams.microsoft.com";

        // What only the portal sets on an app definition: an update or override leaves these as they are.
        private static readonly string[] Owned = { "teamsAppId", "tenantId", "ownerAadId", "userList", "createdAt", "images" };

        public static void Map(WebApplication app, Directory directory)
        {
            var portal = Served.Group(app, Host);
            var api = "/{region}/api";
            portal.MapPost(api + "/aadapp/v2", (HttpRequest r) => Call(r.HttpContext, directory, CreateApp));
            portal.MapPost(api + "/aadapp/{id}/passwords", (HttpContext c, string id) => Call(c, directory, (t, u, b) => WithApp(t, id, a => GraphApps.AddPassword(t, a, new JsonObject()))));
            portal.MapDelete(api + "/aadapp/{id}/passwords/{keyId}", (HttpContext c, string id, string keyId) => Call(c, directory, (t, u, b) => WithApp(t, id, a => GraphApps.RemovePassword(t, a, new JsonObject { ["keyId"] = keyId }))));
            portal.MapGet(api + "/botframework", (HttpRequest r) => Call(r.HttpContext, directory, (t, u, b) => Results.Json(new JsonArray(t["devPortalBots"].Select(x => x.DeepClone()).ToArray()))));
            portal.MapPost(api + "/botframework", (HttpRequest r) => Call(r.HttpContext, directory, CreateBot));
            portal.MapPost(api + "/botframework/{botId}", (HttpContext c, string botId) => Call(c, directory, (t, u, b) => WithBot(t, botId, bot =>
            {
                foreach (var name in new[] { "name", "isSingleTenant", "messagingEndpoint", "description" })
                {
                    if (b?[name] != null)
                    {
                        bot[name] = b[name].DeepClone();
                    }
                }
                return Results.Json(bot.DeepClone());
            })));
            portal.MapDelete(api + "/botframework/{botId}", (HttpContext c, string botId) => Call(c, directory, (t, u, b) => WithBot(t, botId, bot =>
            {
                t["devPortalBots"].Remove(bot);
                return Results.Ok();
            })));
            portal.MapGet(api + "/appdefinitions", (HttpRequest r) => Call(r.HttpContext, directory, (t, u, b) => Results.Json(new JsonArray(t["devPortalApps"].OfType<JsonObject>().Select(Shape).ToArray()))));
            portal.MapPost(api + "/appdefinitions", (HttpRequest r) => Call(r.HttpContext, directory, CreateDefinition));
            portal.MapGet(api + "/appdefinitions/{id}", (HttpContext c, string id) => Call(c, directory, (t, u, b) => WithDefinition(t, id, d => Results.Json(Shape(d)))));
            portal.MapPost(api + "/appdefinitions/{id}", (HttpContext c, string id) => Call(c, directory, (t, u, b) => WithDefinition(t, id, d => Change(d, b, false))));
            portal.MapPost(api + "/appdefinitions/{id}/override", (HttpContext c, string id) => Call(c, directory, (t, u, b) => WithDefinition(t, id, d => Change(d, b, true))));
            portal.MapPost(api + "/appdefinitions/{id}/image", (HttpContext c, string id) => Call(c, directory, (t, u, b) => WithDefinition(t, id, d => Image(c, d, b))));
            portal.MapPost(api + "/appdefinitions/{id}/bots", (HttpContext c, string id) => Call(c, directory, (t, u, b) => WithDefinition(t, id, d => AddBot(t, d, b))));
            portal.MapPost(api + "/appdefinitions/{id}/statictabs", (HttpContext c, string id) => Call(c, directory, (t, u, b) => WithDefinition(t, id, d => StaticTabs(d, b))));
            portal.MapDelete(api + "/appdefinitions/{id}", (HttpContext c, string id) => Call(c, directory, (t, u, b) => WithDefinition(t, id, d =>
            {
                t["devPortalApps"].Remove(d);
                return Results.Ok();
            })));
            portal.MapGet(api + "/appdefinitions/{id}/manifest", (HttpContext c, string id) => Call(c, directory, (t, u, b) => WithDefinition(t, id, Package)));
        }

        /// <summary>Runs an answer over the caller's tenant and user (from its portal token) and the request's JSON body, under the directory's lock.</summary>
        private static async Task<IResult> Call(HttpContext context, Directory directory, Func<Tenant, JsonObject, JsonNode, IResult> answer)
        {
            var claims = Tokens.Bearer(context);
            if (claims == null || (string)claims["aud"] != "https://" + Host)
            {
                return Error(401, "Authorization has been denied for this request.");
            }
            var body = await Graph.Body(context.Request);
            lock (directory.Sync)
            {
                var tenant = directory.Find((string)claims["tid"]);
                var user = tenant?.Find("users", (string)claims["oid"]);
                return user == null ? Error(401, "Authorization has been denied for this request.") : answer(tenant, user, body);
            }
        }

        private static IResult Error(int status, string message)
        {
            return Results.Json(message, statusCode: status);
        }

        /// <summary>A new app registration of the caller's directory, as Graph answers it.</summary>
        private static IResult CreateApp(Tenant tenant, JsonObject user, JsonNode body)
        {
            if (string.IsNullOrWhiteSpace((string)body?["displayName"]))
            {
                return Error(400, "The application's displayName is required.");
            }
            var application = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(), ["appId"] = Guid.NewGuid().ToString(), ["displayName"] = (string)body["displayName"],
                ["signInAudience"] = (string)body["signInAudience"] ?? "AzureADMyOrg", ["createdDateTime"] = DateTime.UtcNow.ToString("o"),
                ["publisherDomain"] = tenant.DefaultDomain, ["passwordCredentials"] = new JsonArray(), ["keyCredentials"] = new JsonArray(),
                ["owners"] = new JsonArray((string)user["id"])
            };
            tenant["applications"].Add(application);
            return Results.Json(Graph.Shape("applications", application), statusCode: 201);
        }

        private static IResult WithApp(Tenant tenant, string id, Func<JsonObject, IResult> answer)
        {
            var application = tenant["applications"].OfType<JsonObject>().FirstOrDefault(a => string.Equals((string)a["id"], id, StringComparison.OrdinalIgnoreCase));
            return application == null ? Error(404, "Application " + id + " was not found.") : answer(application);
        }

        /// <summary>A bot registration of an app registration of the tenant; an app that has one already is refused with the portal's message.</summary>
        private static IResult CreateBot(Tenant tenant, JsonObject user, JsonNode body)
        {
            var botId = (string)body?["botId"];
            if (tenant.Find("applications", botId) == null || string.IsNullOrWhiteSpace((string)body["name"]))
            {
                return Error(400, "The bot needs the app id of an application of the tenant and a name.");
            }
            if (tenant["devPortalBots"].Any(b => string.Equals((string)b["botId"], botId, StringComparison.OrdinalIgnoreCase)))
            {
                return Error(409, "The bot name is already registered to another bot application.");
            }
            var bot = new JsonObject
            {
                ["botId"] = botId, ["name"] = (string)body["name"], ["description"] = (string)body["description"] ?? "",
                ["isSingleTenant"] = (bool?)body["isSingleTenant"] ?? false, ["messagingEndpoint"] = (string)body["messagingEndpoint"] ?? "",
                ["tenantId"] = tenant.Id, ["ownerAadId"] = (string)user["id"], ["createdAt"] = DateTime.UtcNow.ToString("o")
            };
            tenant["devPortalBots"].Add(bot);
            return Results.Json(bot.DeepClone(), statusCode: 201);
        }

        private static IResult WithBot(Tenant tenant, string botId, Func<JsonObject, IResult> answer)
        {
            var bot = tenant["devPortalBots"].OfType<JsonObject>().FirstOrDefault(b => string.Equals((string)b["botId"], botId, StringComparison.OrdinalIgnoreCase));
            return bot == null ? Error(404, "Bot " + botId + " was not found.") : answer(bot);
        }

        /// <summary>A new Teams app of the tenant from the fields given, owned by the caller.</summary>
        private static IResult CreateDefinition(Tenant tenant, JsonObject user, JsonNode body)
        {
            if (body is not JsonObject given || string.IsNullOrWhiteSpace((string)given["appName"]))
            {
                return Error(400, "The app needs an appName.");
            }
            var definition = (JsonObject)given.DeepClone();
            var now = DateTime.UtcNow.ToString("o");
            definition["teamsAppId"] = Guid.NewGuid().ToString();
            definition["tenantId"] = tenant.Id;
            definition["ownerAadId"] = (string)user["id"];
            definition["userList"] = new JsonArray(new JsonObject
            {
                ["tenantId"] = tenant.Id, ["aadId"] = (string)user["id"], ["displayName"] = (string)user["displayName"],
                ["userPrincipalName"] = (string)user["userPrincipalName"], ["isAdministrator"] = true
            });
            definition["createdAt"] = now;
            definition["updatedAt"] = now;
            definition["bots"] ??= new JsonArray();
            definition["staticTabs"] ??= new JsonArray();
            definition["images"] = new JsonObject();
            tenant["devPortalApps"].Add(definition);
            return Results.Json(Shape(definition), statusCode: 201);
        }

        private static IResult WithDefinition(Tenant tenant, string id, Func<JsonObject, IResult> answer)
        {
            var definition = tenant["devPortalApps"].OfType<JsonObject>().FirstOrDefault(d => string.Equals((string)d["teamsAppId"], id, StringComparison.OrdinalIgnoreCase));
            return definition == null ? Error(404, "App " + id + " was not found.") : answer(definition);
        }

        /// <summary>An app definition as the portal answers it (without the images it keeps).</summary>
        private static JsonObject Shape(JsonObject definition)
        {
            var copy = (JsonObject)definition.DeepClone();
            copy.Remove("images");
            return copy;
        }

        /// <summary>Update: the fields given replace the app's; override: the app becomes the fields given (bots and tabs included). The portal's own fields stay.</summary>
        private static IResult Change(JsonObject definition, JsonNode body, bool whole)
        {
            if (body is not JsonObject given)
            {
                return Error(400, "The app definition is missing.");
            }
            if (whole)
            {
                foreach (var name in definition.Select(p => p.Key).Where(n => !Owned.Contains(n)).ToList())
                {
                    definition.Remove(name);
                }
                definition["bots"] = new JsonArray();
                definition["staticTabs"] = new JsonArray();
            }
            foreach (var property in given.Where(p => !Owned.Contains(p.Key)).ToList())
            {
                definition[property.Key] = property.Value?.DeepClone();
            }
            definition["updatedAt"] = DateTime.UtcNow.ToString("o");
            return Results.Json(Shape(definition));
        }

        /// <summary>An icon of the app (base64 PNG, color or outline), kept by the app; the answer is the address the app's colorIcon or outlineIcon takes.</summary>
        private static IResult Image(HttpContext context, JsonObject definition, JsonNode body)
        {
            var type = (string)body?["imageType"];
            byte[] image;
            try
            {
                image = Convert.FromBase64String((string)body?["image"] ?? "");
            }
            catch (FormatException)
            {
                image = Array.Empty<byte>();
            }
            if (type is not ("color" or "outline") || image.Length < 8 || image[0] != 0x89 || image[1] != (byte)'P')
            {
                return Error(400, "The image must be a PNG and its imageType color or outline.");
            }
            var address = "https://" + Host + context.Request.Path.Value + "/" + type + "/" + Guid.NewGuid().ToString("N") + ".png";
            definition["images"].AsObject()[address] = Convert.ToBase64String(image);
            return Results.Json(address);
        }

        /// <summary>A bot of the app: one of the tenant's bot registrations.</summary>
        private static IResult AddBot(Tenant tenant, JsonObject definition, JsonNode body)
        {
            var botId = (string)body?["botId"];
            if (!tenant["devPortalBots"].Any(b => string.Equals((string)b["botId"], botId, StringComparison.OrdinalIgnoreCase)))
            {
                return Error(400, "Bot " + botId + " is not registered in the bot framework.");
            }
            definition["bots"] ??= new JsonArray();
            definition["bots"].AsArray().Add(body.DeepClone());
            definition["updatedAt"] = DateTime.UtcNow.ToString("o");
            return Results.Json(Shape(definition));
        }

        /// <summary>The app's static tabs become the list given; a tab without an objectId gets one.</summary>
        private static IResult StaticTabs(JsonObject definition, JsonNode body)
        {
            if (body is not JsonArray tabs || tabs.Any(t => string.IsNullOrEmpty((string)t?["name"]) || string.IsNullOrEmpty((string)t["contentUrl"])))
            {
                return Error(400, "Each static tab needs a name and a contentUrl.");
            }
            var kept = new JsonArray();
            foreach (var tab in tabs.OfType<JsonObject>())
            {
                var copy = (JsonObject)tab.DeepClone();
                if (!Guid.TryParse((string)copy["objectId"], out var objectId) || objectId == Guid.Empty)
                {
                    copy["objectId"] = Guid.NewGuid().ToString();
                }
                kept.Add(copy);
            }
            definition["staticTabs"] = kept;
            definition["updatedAt"] = DateTime.UtcNow.ToString("o");
            return Results.Json(Shape(definition));
        }

        /// <summary>The Teams app package of an app definition: manifest.json in the manifest schema of its manifestVersion, color.png and outline.png.</summary>
        private static IResult Package(JsonObject definition)
        {
            var images = definition["images"]?.AsObject();
            var color = (string)images?[(string)definition["colorIcon"] ?? ""];
            var outline = (string)images?[(string)definition["outlineIcon"] ?? ""];
            if (color == null || outline == null)
            {
                return Error(400, "The app's color and outline icons have not been uploaded.");
            }
            var version = (string)definition["manifestVersion"] ?? "1.25";
            var manifest = new JsonObject
            {
                ["$schema"] = "https://developer.microsoft.com/en-us/json-schemas/teams/v" + version + "/MicrosoftTeams.schema.json",
                ["manifestVersion"] = version, ["version"] = (string)definition["version"], ["id"] = (string)definition["teamsAppId"],
                ["developer"] = new JsonObject
                {
                    ["name"] = (string)definition["developerName"], ["websiteUrl"] = (string)definition["websiteUrl"],
                    ["privacyUrl"] = (string)definition["privacyUrl"], ["termsOfUseUrl"] = (string)definition["termsOfUseUrl"]
                },
                ["name"] = new JsonObject { ["short"] = (string)definition["shortName"], ["full"] = (string)definition["longName"] },
                ["description"] = new JsonObject { ["short"] = (string)definition["shortDescription"], ["full"] = (string)definition["longDescription"] },
                ["icons"] = new JsonObject { ["color"] = "color.png", ["outline"] = "outline.png" },
                ["accentColor"] = (string)definition["accentColor"] ?? "#FFFFFF",
                ["bots"] = new JsonArray((definition["bots"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(b => (JsonNode)new JsonObject
                {
                    ["botId"] = (string)b["botId"], ["scopes"] = b["scopes"]?.DeepClone() ?? new JsonArray(),
                    ["supportsFiles"] = (bool?)b["supportsFiles"] ?? false, ["isNotificationOnly"] = (bool?)b["isNotificationOnly"] ?? false
                }).ToArray()),
                ["staticTabs"] = new JsonArray((definition["staticTabs"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(t => (JsonNode)new JsonObject
                {
                    ["entityId"] = (string)t["entityId"], ["name"] = (string)t["name"], ["contentUrl"] = (string)t["contentUrl"],
                    ["scopes"] = t["scopes"]?.DeepClone() ?? new JsonArray()
                }).ToArray()),
                ["validDomains"] = new JsonArray()
            };
            if ((string)definition["supportsChannelFeatures"] is { Length: > 0 } features)
            {
                manifest["supportsChannelFeatures"] = features;
            }
            using var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (var (name, data) in new[] { ("manifest.json", System.Text.Encoding.UTF8.GetBytes(manifest.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }))), ("color.png", Convert.FromBase64String(color)), ("outline.png", Convert.FromBase64String(outline)) })
                {
                    using var entry = archive.CreateEntry(name).Open();
                    entry.Write(data, 0, data.Length);
                }
            }
            return Results.File(zip.ToArray(), "application/zip", (string)definition["appName"] + ".zip");
        }
    }
}
