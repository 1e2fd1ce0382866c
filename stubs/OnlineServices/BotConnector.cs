// Stand-in for the Bot Framework connector of Teams (smba.trafficmanager.net/{region}/v3, the product's
// BotConnectorClientUri): the calls of BotActivityHandler with a bot's token (aud https://api.botframework.com, from
// the token endpoint for the app of a bot registered through the Teams developer portal, TeamsDevPortal.cs). A
// conversation with a user of the bot's tenant is created once the bot's Teams app is installed for that user
// (Graph installedApps, GraphAppCatalog.cs), else refused as Teams does; a channel's conversation is the channel's
// id. Activities sent, replies, updates and deletes are kept per conversation, with the conversation's members.
// What a conversation was sent is read back with the bot's token through GET v3/conversations (the bot's
// conversations) and v3/conversations/{id}/activities (this program's own read-back: the connector has none).
using System.Text.Json.Nodes;

namespace OnlineServices
{
    public static class BotConnector
    {
        public static void Map(WebApplication app, Directory directory)
        {
            var connector = Served.Group(app, "smba.trafficmanager.net");
            var conversations = "/{region}/v3/conversations";
            connector.MapGet(conversations, (HttpRequest r) => Call(r.HttpContext, directory, (t, bot, b) => Results.Json(new JsonObject
            {
                ["conversations"] = new JsonArray(Conversations(t, bot).Select(v => (JsonNode)new JsonObject { ["id"] = (string)v["id"], ["members"] = v["members"].DeepClone() }).ToArray())
            })));
            connector.MapPost(conversations, (HttpRequest r) => Call(r.HttpContext, directory, Create));
            connector.MapGet(conversations + "/{id}/members", (HttpContext c, string id) => Call(c, directory, (t, bot, b) => WithConversation(t, bot, id, v => Results.Json(v["members"].DeepClone()))));
            connector.MapGet(conversations + "/{id}/activities", (HttpContext c, string id) => Call(c, directory, (t, bot, b) => WithConversation(t, bot, id, v => Results.Json(v["activities"].DeepClone()))));
            connector.MapPost(conversations + "/{id}/activities/{activityId?}", (HttpContext c, string id, string activityId) => Call(c, directory, (t, bot, b) => WithConversation(t, bot, id, v => Send(v, activityId, b))));
            connector.MapPut(conversations + "/{id}/activities/{activityId}", (HttpContext c, string id, string activityId) => Call(c, directory, (t, bot, b) => WithConversation(t, bot, id, v => WithActivity(v, activityId, a =>
            {
                foreach (var property in (b as JsonObject ?? new JsonObject()).Where(p => p.Key is not ("id" or "timestamp")).ToList())
                {
                    a[property.Key] = property.Value?.DeepClone();
                }
                a["lastModified"] = DateTime.UtcNow.ToString("o");
                return Results.Json(new JsonObject { ["id"] = (string)a["id"] });
            }))));
            connector.MapDelete(conversations + "/{id}/activities/{activityId}", (HttpContext c, string id, string activityId) => Call(c, directory, (t, bot, b) => WithConversation(t, bot, id, v => WithActivity(v, activityId, a =>
            {
                v["activities"].AsArray().Remove(a);
                return Results.Ok();
            }))));
        }

        /// <summary>Runs an answer over the tenant and bot registration of the caller's bot token and the request's JSON body, under the directory's lock.</summary>
        private static async Task<IResult> Call(HttpContext context, Directory directory, Func<Tenant, JsonObject, JsonNode, IResult> answer)
        {
            var claims = Tokens.Bearer(context);
            if (claims == null || (string)claims["aud"] != "https://api.botframework.com")
            {
                return Error(401, "Unauthorized", "Authorization has been denied for this request.");
            }
            var body = await Graph.Body(context.Request);
            lock (directory.Sync)
            {
                var tenant = directory.Find((string)claims["tid"]);
                var bot = tenant?["devPortalBots"].OfType<JsonObject>().FirstOrDefault(b => string.Equals((string)b["botId"], (string)claims["appid"], StringComparison.OrdinalIgnoreCase));
                return bot == null ? Error(401, "Unauthorized", "The bot " + claims["appid"] + " is not registered with the Bot Framework.") : answer(tenant, bot, body);
            }
        }

        /// <summary>The connector's error: {"error": {"code", "message"}}.</summary>
        private static IResult Error(int status, string code, string message)
        {
            return Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, statusCode: status);
        }

        private static IEnumerable<JsonObject> Conversations(Tenant tenant, JsonObject bot)
        {
            return tenant["botConversations"].OfType<JsonObject>().Where(v => (string)v["botId"] == (string)bot["botId"]);
        }

        private static IResult WithConversation(Tenant tenant, JsonObject bot, string id, Func<JsonObject, IResult> answer)
        {
            var conversation = Conversations(tenant, bot).FirstOrDefault(v => (string)v["id"] == id);
            return conversation == null ? Error(400, "BadArgument", "Conversation " + id + " was not found.") : answer(conversation);
        }

        private static IResult WithActivity(JsonObject conversation, string id, Func<JsonObject, IResult> answer)
        {
            var activity = conversation["activities"].AsArray().OfType<JsonObject>().FirstOrDefault(a => (string)a["id"] == id);
            return activity == null ? Error(404, "ActivityNotFound", "Activity " + id + " was not found.") : answer(activity);
        }

        /// <summary>
        /// A conversation of the bot: with a user of the tenant who has the bot's Teams app installed (the same one for
        /// the same user), or in a channel of a team of the tenant.
        /// </summary>
        private static IResult Create(Tenant tenant, JsonObject bot, JsonNode body)
        {
            var channel = (string)body?["channelData"]?["channel"]?["id"];
            var memberId = (string)(body?["members"] as JsonArray)?.FirstOrDefault()?["id"];
            if (!string.IsNullOrEmpty((string)body?["tenantId"]) && !string.Equals((string)body["tenantId"], tenant.Id, StringComparison.OrdinalIgnoreCase))
            {
                return Error(403, "Forbidden", "The bot's tenant is not " + body["tenantId"] + ".");
            }
            JsonArray members;
            string id;
            if (channel != null)
            {
                var team = tenant["teams"].OfType<JsonObject>().FirstOrDefault(t => (t["channels"] as JsonArray)?.Any(c => (string)c["id"] == channel) == true);
                if (team == null)
                {
                    return Error(404, "ConversationNotFound", "Channel " + channel + " was not found.");
                }
                id = channel;
                members = new JsonArray();
            }
            else
            {
                var user = tenant.Find("users", memberId);
                if (user == null)
                {
                    return Error(400, "BadArgument", "Member " + memberId + " is not a user of the tenant.");
                }
                if (!Installed(tenant, bot, user))
                {
                    return Error(403, "Forbidden", "The bot is not part of the conversation roster.");
                }
                members = new JsonArray(new JsonObject
                {
                    ["id"] = "29:" + (string)user["id"], ["name"] = (string)user["displayName"], ["aadObjectId"] = (string)user["id"],
                    ["userPrincipalName"] = (string)user["userPrincipalName"], ["email"] = (string)user["mail"], ["tenantId"] = tenant.Id, ["userRole"] = "user"
                });
                id = "a:" + (string)bot["botId"] + ":" + (string)user["id"];
            }
            if (Conversations(tenant, bot).All(v => (string)v["id"] != id))
            {
                tenant["botConversations"].Add(new JsonObject
                {
                    ["id"] = id, ["botId"] = (string)bot["botId"], ["isGroup"] = channel != null, ["members"] = members, ["activities"] = new JsonArray(),
                    ["createdDateTime"] = DateTime.UtcNow.ToString("o")
                });
            }
            return Results.Json(new JsonObject { ["id"] = id }, statusCode: 201);
        }

        /// <summary>Whether the user has a Teams app of the tenant's catalog installed whose definition carries the bot.</summary>
        private static bool Installed(Tenant tenant, JsonObject bot, JsonObject user)
        {
            return tenant["installedApps"].OfType<JsonObject>().Where(i => (string)i["userId"] == (string)user["id"]).Any(i =>
                (tenant.Find("teamsApps", (string)i["teamsAppId"])?["appDefinitions"] as JsonArray)?.OfType<JsonObject>()
                    .Any(d => (string)d["id"] == (string)i["teamsAppDefinitionId"] && string.Equals((string)d["bot"]?["id"], (string)bot["botId"], StringComparison.OrdinalIgnoreCase)) == true);
        }

        /// <summary>A message of the bot to the conversation (a reply when it names the activity it answers), kept with a new id.</summary>
        private static IResult Send(JsonObject conversation, string replyTo, JsonNode body)
        {
            if (body is not JsonObject activity || (string)activity["type"] != "message")
            {
                return Error(400, "BadArgument", "The activity must be of type message.");
            }
            var kept = (JsonObject)activity.DeepClone();
            kept["id"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "" + conversation["activities"].AsArray().Count;
            kept["timestamp"] = DateTime.UtcNow.ToString("o");
            kept["conversation"] = new JsonObject { ["id"] = (string)conversation["id"] };
            if (!string.IsNullOrEmpty(replyTo))
            {
                kept["replyToId"] = replyTo;
            }
            conversation["activities"].AsArray().Add(kept);
            return Results.Json(new JsonObject { ["id"] = (string)kept["id"] }, statusCode: 201);
        }
    }
}
