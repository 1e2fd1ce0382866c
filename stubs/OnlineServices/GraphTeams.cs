// Stand-in for Microsoft Graph's Teams paths of TeamManagement and ChannelManagement (v1.0 and beta): a team is a
// Microsoft 365 group of the directory with an entry of the same id in the tenant's "teams" (its settings, archive
// state and channels).
// teams (create: a new group with its General channel, answered 202 with the team in the Location header, as Graph
// does), groups/{id}/team (a team of an existing group), teams/{id} (read, settings update), clone, archive and
// unarchive; the team's members (the group's members and owners, as conversation members with their roles) read,
// added one by one or through members/add, their roles changed and removed; channels created, read, updated,
// archived and deleted (with the moderation settings of a standard channel), and the members of private and shared channels.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace OnlineServices
{
    public static class GraphTeams
    {
        private static readonly string[] Settings = { "memberSettings", "guestSettings", "messagingSettings", "funSettings", "discoverySettings" };

        public static void Map(WebApplication app, Directory directory)
        {
            var graph = Graph.Group(app);
            foreach (var version in new[] { "v1.0", "beta" })
            {
                var v = "/" + version;
                graph.MapPost(v + "/teams", (Func<HttpContext, Task<IResult>>)(c => Graph.WithBody(c, directory, (t, b) => Create(t, b, null))));
                graph.MapPost(v + "/teams/{id}/clone", (Func<HttpContext, string, Task<IResult>>)((c, id) => Graph.WithBody(c, directory, (t, b) => Team(t, id) is { } team ? Create(t, b, team) : Graph.NotFound(id))));
                graph.MapPut(v + "/groups/{id}/team", (Func<HttpContext, string, Task<IResult>>)((c, id) => Graph.WithBody(c, directory, (t, b) =>
                {
                    var group = t.Find("groups", id);
                    if (group == null)
                    {
                        return Graph.NotFound(id);
                    }
                    MakeTeam(t, group, b);
                    return Results.Json(Shape(t, group), statusCode: 201);
                })));
                graph.MapGet(v + "/groups/{id}/team", (HttpContext c, string id) => Graph.Read(c, directory, t => Team(t, id) is { } team ? Results.Json(Shape(t, team)) : Graph.NotFound(id)));
                graph.MapGet(v + "/teams/{id}", (HttpContext c, string id) => Graph.Read(c, directory, t => Team(t, id) is { } team ? Results.Json(Graph.Select(Shape(t, team), c.Request.Query["$select"])) : Graph.NotFound(id)));
                graph.MapPatch(v + "/teams/{id}", (Func<HttpContext, string, Task<IResult>>)((c, id) => Graph.WithBody(c, directory, (t, b) =>
                {
                    var team = Team(t, id);
                    if (team == null)
                    {
                        return Graph.NotFound(id);
                    }
                    foreach (var property in b)
                    {
                        if (Settings.Contains(property.Key) && property.Value is JsonObject settings)
                        {
                            Merge(Entry(t, id)[property.Key].AsObject(), settings);
                        }
                        else if (property.Key is "displayName" or "description" or "visibility")
                        {
                            team[property.Key] = property.Value?.DeepClone();
                        }
                    }
                    return Results.NoContent();
                })));
                graph.MapPost(v + "/teams/{id}/archive", (HttpContext c, string id) => Graph.Read(c, directory, t => Archive(t, id, null, true)));
                graph.MapPost(v + "/teams/{id}/unarchive", (HttpContext c, string id) => Graph.Read(c, directory, t => Archive(t, id, null, false)));

                graph.MapGet(v + "/teams/{id}/members", (HttpContext c, string id) => Graph.Read(c, directory, t => Team(t, id) is { } team ? Graph.List(c, null, Members(t, team)) : Graph.NotFound(id)));
                graph.MapGet(v + "/teams/{id}/members/{member}", (HttpContext c, string id, string member) => Graph.Read(c, directory, t =>
                    Team(t, id) is { } team && Members(t, team).FirstOrDefault(m => (string)m["id"] == member) is { } found ? Results.Json(found) : Graph.NotFound(member)));
                graph.MapPost(v + "/teams/{id}/members", (Func<HttpContext, string, Task<IResult>>)((c, id) => Graph.WithBody(c, directory, (t, b) =>
                    Team(t, id) is { } team ? Add(t, team, b, out var added) is { } refusal ? refusal : Results.Json(added, statusCode: 201) : Graph.NotFound(id))));
                graph.MapPost(v + "/teams/{id}/members/add", (Func<HttpContext, string, Task<IResult>>)((c, id) => Graph.WithBody(c, directory, (t, b) =>
                {
                    var team = Team(t, id);
                    if (team == null)
                    {
                        return Graph.NotFound(id);
                    }
                    var results = new JsonArray();
                    foreach (var value in (b["values"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    {
                        var refusal = Add(t, team, value, out var added);
                        results.Add(new JsonObject
                        {
                            ["@odata.type"] = "#microsoft.graph.aadUserConversationMemberResult", ["userId"] = (string)added?["userId"] ?? UserOf(value),
                            ["error"] = refusal == null ? null : new JsonObject { ["code"] = "NotFound", ["message"] = "User not found." }
                        });
                    }
                    return Results.Json(new JsonObject { ["value"] = results });
                })));
                graph.MapPatch(v + "/teams/{id}/members/{member}", (Func<HttpContext, string, string, Task<IResult>>)((c, id, member) => Graph.WithBody(c, directory, (t, b) =>
                {
                    var team = Team(t, id);
                    if (team == null || !Members(t, team).Any(m => (string)m["id"] == member))
                    {
                        return Graph.NotFound(member);
                    }
                    SetRole(team, member, (b["roles"] as JsonArray)?.Any(r => (string)r == "owner") == true);
                    return Results.Json(Members(t, team).First(m => (string)m["id"] == member));
                })));
                graph.MapDelete(v + "/teams/{id}/members/{member}", (HttpContext c, string id, string member) => Graph.Read(c, directory, t =>
                {
                    var team = Team(t, id);
                    if (team == null || !Members(t, team).Any(m => (string)m["id"] == member))
                    {
                        return Graph.NotFound(member);
                    }
                    Remove(team["members"], member);
                    Remove(team["owners"], member);
                    return Results.NoContent();
                }));

                graph.MapGet(v + "/teams/{id}/channels", (HttpContext c, string id) => Graph.Read(c, directory, t => Team(t, id) != null ? Graph.List(c, null, Entry(t, id)["channels"].AsArray().OfType<JsonObject>().Select(Channel)) : Graph.NotFound(id)));
                graph.MapPost(v + "/teams/{id}/channels", (Func<HttpContext, string, Task<IResult>>)((c, id) => Graph.WithBody(c, directory, (t, b) =>
                {
                    var team = Team(t, id);
                    if (team == null)
                    {
                        return Graph.NotFound(id);
                    }
                    if (Entry(t, id)["channels"].AsArray().Any(ch => string.Equals((string)ch["displayName"], (string)b["displayName"], StringComparison.OrdinalIgnoreCase)))
                    {
                        return Graph.Error(400, "NameAlreadyExists", "Channel name already existed, please use other name.");
                    }
                    var channel = NewChannel((string)b["displayName"], (string)b["description"], (string)b["membershipType"] ?? "standard");
                    foreach (var member in (b["members"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    {
                        channel["members"].AsArray().Add(new JsonObject { ["userId"] = UserOf(member), ["roles"] = member["roles"]?.DeepClone() ?? new JsonArray() });
                    }
                    Entry(t, id)["channels"].AsArray().Add(channel);
                    return Results.Json(Channel(channel), statusCode: 201);
                })));
                graph.MapGet(v + "/teams/{id}/channels/{channel}", (HttpContext c, string id, string channel) => Graph.Read(c, directory, t => ChannelOf(t, id, channel) is { } ch ? Results.Json(Graph.Select(Channel(ch), c.Request.Query["$select"])) : Graph.NotFound(channel)));
                graph.MapPatch(v + "/teams/{id}/channels/{channel}", (Func<HttpContext, string, string, Task<IResult>>)((c, id, channel) => Graph.WithBody(c, directory, (t, b) =>
                {
                    var ch = ChannelOf(t, id, channel);
                    if (ch == null)
                    {
                        return Graph.NotFound(channel);
                    }
                    Merge(ch, b);
                    return Results.NoContent();
                })));
                graph.MapDelete(v + "/teams/{id}/channels/{channel}", (HttpContext c, string id, string channel) => Graph.Read(c, directory, t =>
                {
                    var ch = ChannelOf(t, id, channel);
                    if (ch == null)
                    {
                        return Graph.NotFound(channel);
                    }
                    if ((string)ch["displayName"] == "General")
                    {
                        return Graph.Error(400, "BadRequest", "Cannot delete the General channel of a team.");
                    }
                    Entry(t, id)["channels"].AsArray().Remove(ch);
                    return Results.NoContent();
                }));
                graph.MapPost(v + "/teams/{id}/channels/{channel}/archive", (HttpContext c, string id, string channel) => Graph.Read(c, directory, t => Archive(t, id, channel, true)));
                graph.MapPost(v + "/teams/{id}/channels/{channel}/unarchive", (HttpContext c, string id, string channel) => Graph.Read(c, directory, t => Archive(t, id, channel, false)));
                graph.MapGet(v + "/teams/{id}/channels/{channel}/members", (HttpContext c, string id, string channel) => Graph.Read(c, directory, t =>
                    ChannelOf(t, id, channel) is { } ch ? Graph.List(c, null, ChannelMembers(t, Team(t, id), ch)) : Graph.NotFound(channel)));
                graph.MapGet(v + "/teams/{id}/channels/{channel}/members/{member}", (HttpContext c, string id, string channel, string member) => Graph.Read(c, directory, t =>
                    ChannelOf(t, id, channel) is { } ch && ChannelMembers(t, Team(t, id), ch).FirstOrDefault(m => (string)m["id"] == member) is { } found ? Results.Json(found) : Graph.NotFound(member)));
                graph.MapPost(v + "/teams/{id}/channels/{channel}/members", (Func<HttpContext, string, string, Task<IResult>>)((c, id, channel) => Graph.WithBody(c, directory, (t, b) =>
                {
                    var ch = ChannelOf(t, id, channel);
                    var user = t.Find("users", UserOf(b));
                    if (ch == null || user == null)
                    {
                        return Graph.NotFound(ch == null ? channel : UserOf(b));
                    }
                    if ((string)ch["membershipType"] == "standard")
                    {
                        return Graph.Error(400, "BadRequest", "Members of a standard channel are the members of its team.");
                    }
                    ch["members"].AsArray().Add(new JsonObject { ["userId"] = (string)user["id"], ["roles"] = b["roles"]?.DeepClone() ?? new JsonArray() });
                    return Results.Json(ChannelMembers(t, Team(t, id), ch).First(m => (string)m["userId"] == (string)user["id"]), statusCode: 201);
                })));
                graph.MapPatch(v + "/teams/{id}/channels/{channel}/members/{member}", (Func<HttpContext, string, string, string, Task<IResult>>)((c, id, channel, member) => Graph.WithBody(c, directory, (t, b) =>
                {
                    var ch = ChannelOf(t, id, channel);
                    var entry = ch?["members"].AsArray().OfType<JsonObject>().FirstOrDefault(m => (string)m["userId"] == member);
                    if (entry == null)
                    {
                        return Graph.NotFound(member);
                    }
                    entry["roles"] = b["roles"]?.DeepClone() ?? new JsonArray();
                    return Results.Json(ChannelMembers(t, Team(t, id), ch).First(m => (string)m["id"] == member));
                })));
                graph.MapDelete(v + "/teams/{id}/channels/{channel}/members/{member}", (HttpContext c, string id, string channel, string member) => Graph.Read(c, directory, t =>
                {
                    var entry = ChannelOf(t, id, channel)?["members"].AsArray().OfType<JsonObject>().FirstOrDefault(m => (string)m["userId"] == member);
                    if (entry == null)
                    {
                        return Graph.NotFound(member);
                    }
                    ChannelOf(t, id, channel)["members"].AsArray().Remove(entry);
                    return Results.NoContent();
                }));
            }
        }


        /// <summary>The group of a team id, when it has a team.</summary>
        private static JsonObject Team(Tenant tenant, string id)
        {
            var group = tenant.Find("groups", id);
            return group != null && Entry(tenant, (string)group["id"]) != null ? group : null;
        }

        /// <summary>The team entry of a group id in the tenant's "teams".</summary>
        private static JsonObject Entry(Tenant tenant, string id)
        {
            return tenant["teams"].OfType<JsonObject>().FirstOrDefault(t => string.Equals((string)t["id"], id, StringComparison.OrdinalIgnoreCase));
        }

        private static JsonObject ChannelOf(Tenant tenant, string team, string channel)
        {
            return Team(tenant, team) == null ? null : Entry(tenant, (string)Team(tenant, team)["id"])["channels"].AsArray().OfType<JsonObject>().FirstOrDefault(c => (string)c["id"] == channel);
        }

        /// <summary>A user id named by a conversation member's user@odata.bind (…/users('id') or …/users/id) or its userId.</summary>
        private static string UserOf(JsonObject member)
        {
            var bind = (string)member?["user@odata.bind"];
            if (bind != null)
            {
                var m = Regex.Match(bind, "users(?:\\('([^']+)'\\)|/([^/?]+))");
                return m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            }
            return (string)member?["userId"];
        }

        private static void MakeTeam(Tenant tenant, JsonObject group, JsonObject body, JsonArray channels = null)
        {
            var team = new JsonObject { ["id"] = (string)group["id"], ["isArchived"] = false, ["createdDateTime"] = DateTime.UtcNow.ToString("o") };
            foreach (var setting in Settings)
            {
                team[setting] = body[setting]?.DeepClone() ?? new JsonObject();
            }
            team["channels"] = channels ?? new JsonArray(NewChannel("General", (string)group["description"], "standard"));
            tenant["teams"].Add(team);
            group["resourceProvisioningOptions"] = new JsonArray("Team");
            group["members"] ??= new JsonArray();
            group["owners"] ??= new JsonArray();
        }

        private static JsonObject NewChannel(string name, string description, string membershipType)
        {
            return new JsonObject
            {
                ["id"] = "19:" + Guid.NewGuid().ToString("N") + "@thread.tacv2", ["displayName"] = name, ["description"] = description,
                ["membershipType"] = membershipType, ["createdDateTime"] = DateTime.UtcNow.ToString("o"), ["isArchived"] = false, ["members"] = new JsonArray(),
                // Moderation of a standard channel other than General (beta's moderationSettings), everyone posting and replying at first.
                ["moderationSettings"] = membershipType != "standard" || name == "General" ? null : new JsonObject
                {
                    ["userNewMessageRestriction"] = "everyone", ["replyRestriction"] = "everyone", ["allowNewMessageFromBots"] = true, ["allowNewMessageFromConnectors"] = true
                }
            };
        }

        /// <summary>POST teams (and clone): a new Microsoft 365 group with its team, the members and owners the body binds.</summary>
        private static IResult Create(Tenant tenant, JsonObject body, JsonObject source)
        {
            var name = (string)body["displayName"];
            if (string.IsNullOrEmpty(name))
            {
                return Graph.Error(400, "BadRequest", "Team display name is required.");
            }
            var nickname = (string)body["mailNickname"] ?? Regex.Replace(name, "[^A-Za-z0-9]", "") + Guid.NewGuid().ToString("N").Substring(0, 4);
            var group = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(), ["displayName"] = name, ["description"] = (string)body["description"] ?? (string)source?["description"],
                ["mailNickname"] = nickname, ["mail"] = nickname + "@" + tenant.DefaultDomain, ["mailEnabled"] = true, ["securityEnabled"] = false,
                ["groupTypes"] = new JsonArray("Unified"), ["visibility"] = (string)body["visibility"] ?? (string)source?["visibility"] ?? "Private",
                ["createdDateTime"] = DateTime.UtcNow.ToString("o"), ["members"] = new JsonArray(), ["owners"] = new JsonArray()
            };
            var parts = ((string)body["partsToClone"] ?? "").ToLowerInvariant().Split(',', StringSplitOptions.TrimEntries);
            JsonArray channels = null;
            if (source != null && parts.Contains("channels"))
            {
                channels = new JsonArray(Entry(tenant, (string)source["id"])["channels"].AsArray().OfType<JsonObject>().Select(c => (JsonNode)NewChannel((string)c["displayName"], (string)c["description"], (string)c["membershipType"])).ToArray());
            }
            MakeTeam(tenant, group, source != null && parts.Contains("settings") ? Entry(tenant, (string)source["id"]) : body, channels);
            if (source != null && parts.Contains("members"))
            {
                group["members"] = source["members"].DeepClone();
                group["owners"] = source["owners"].DeepClone();
            }
            foreach (var member in (body["members"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                if (Add(tenant, group, member, out _) is { } refusal)
                {
                    return refusal;
                }
            }
            tenant["groups"].Add(group);
            return Accepted((string)group["id"]);
        }

        /// <summary>Graph's answer to a long-running team operation: 202 with the team and the operation in the Location header.</summary>
        private static IResult Accepted(string teamId)
        {
            return new LocationResult("/teams('" + teamId + "')/operations('" + Guid.NewGuid() + "')", "/teams('" + teamId + "')");
        }

        private sealed class LocationResult : IResult
        {
            private readonly string location, content;

            public LocationResult(string location, string content)
            {
                this.location = location;
                this.content = content;
            }

            public Task ExecuteAsync(HttpContext context)
            {
                context.Response.StatusCode = 202;
                context.Response.Headers.Location = location;
                context.Response.Headers.ContentLocation = content;
                return Task.CompletedTask;
            }
        }

        /// <summary>Archives or unarchives a team, or one of its channels.</summary>
        private static IResult Archive(Tenant tenant, string id, string channel, bool archived)
        {
            var target = channel == null ? (Team(tenant, id) == null ? null : Entry(tenant, (string)Team(tenant, id)["id"])) : ChannelOf(tenant, id, channel);
            if (target == null)
            {
                return Graph.NotFound(channel ?? id);
            }
            target["isArchived"] = archived;
            return Accepted(id);
        }

        /// <summary>A member added to a team's group (owner role: also an owner), or the refusal for a user the directory lacks.</summary>
        private static IResult Add(Tenant tenant, JsonObject team, JsonObject member, out JsonObject added)
        {
            added = null;
            var user = tenant.Find("users", UserOf(member));
            if (user == null)
            {
                return Graph.NotFound(UserOf(member));
            }
            var id = (string)user["id"];
            if (!team["members"].AsArray().Any(m => (string)m == id))
            {
                team["members"].AsArray().Add(id);
            }
            SetRole(team, id, (member["roles"] as JsonArray)?.Any(r => (string)r == "owner") == true);
            added = Members(tenant, team).First(m => (string)m["id"] == id);
            return null;
        }

        private static void SetRole(JsonObject team, string userId, bool owner)
        {
            Remove(team["owners"], userId);
            if (owner)
            {
                team["owners"].AsArray().Add(userId);
            }
        }

        private static void Remove(JsonNode list, string id)
        {
            var entry = list?.AsArray().FirstOrDefault(e => (string)e == id);
            if (entry != null)
            {
                list.AsArray().Remove(entry);
            }
        }

        /// <summary>The conversation members of a team: its group's members and owners (owners with the owner role), a member's id being its user's.</summary>
        private static IEnumerable<JsonObject> Members(Tenant tenant, JsonObject team)
        {
            var owners = team["owners"].AsArray().Select(o => (string)o).ToHashSet();
            return team["members"].AsArray().Select(m => (string)m).Union(owners).Select(id => tenant.Find("users", id)).Where(u => u != null)
                .Select(u => Member(u, owners.Contains((string)u["id"]) ? "owner" : (string)u["userType"] == "Guest" ? "guest" : null));
        }

        private static IEnumerable<JsonObject> ChannelMembers(Tenant tenant, JsonObject team, JsonObject channel)
        {
            if ((string)channel["membershipType"] == "standard")
            {
                return Members(tenant, team);
            }
            return channel["members"].AsArray().OfType<JsonObject>().Select(m => (tenant.Find("users", (string)m["userId"]), m))
                .Where(p => p.Item1 != null).Select(p => Member(p.Item1, (p.m["roles"] as JsonArray)?.Select(r => (string)r).FirstOrDefault()));
        }

        private static JsonObject Member(JsonObject user, string role)
        {
            return new JsonObject
            {
                ["@odata.type"] = "#microsoft.graph.aadUserConversationMember", ["id"] = (string)user["id"], ["roles"] = role == null ? new JsonArray() : new JsonArray(role),
                ["displayName"] = (string)user["displayName"], ["userId"] = (string)user["id"], ["email"] = (string)user["mail"] ?? (string)user["userPrincipalName"],
                ["tenantId"] = null, ["visibleHistoryStartDateTime"] = "0001-01-01T00:00:00Z"
            };
        }

        /// <summary>A team as Graph answers it: the group's name, description and visibility with the team's state and settings.</summary>
        private static JsonObject Shape(Tenant tenant, JsonObject group)
        {
            var team = (JsonObject)Entry(tenant, (string)group["id"]).DeepClone();
            team.Remove("channels");
            team["id"] = (string)group["id"];
            team["displayName"] = (string)group["displayName"];
            team["description"] = (string)group["description"];
            team["visibility"] = ((string)group["visibility"] ?? "private").ToLowerInvariant();
            team["internalId"] = "19:" + ((string)group["id"]).Replace("-", "") + "@thread.tacv2";
            team["webUrl"] = "https://teams.microsoft.com/l/team/" + Uri.EscapeDataString((string)team["internalId"]);
            return team;
        }

        private static JsonObject Channel(JsonObject channel)
        {
            var answer = (JsonObject)channel.DeepClone();
            answer.Remove("members");
            return answer;
        }

        /// <summary>A PATCH of a team or channel: displayName and description, and the settings objects merged property by property.</summary>
        private static void Merge(JsonObject target, JsonObject body)
        {
            foreach (var property in body)
            {
                // Property names are matched whatever their case (a beta PATCH of a channel sends ModerationSettings).
                var key = target.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, property.Key, StringComparison.OrdinalIgnoreCase)) ?? property.Key;
                if (property.Value is JsonObject settings && target[key] is JsonObject existing)
                {
                    foreach (var setting in settings)
                    {
                        existing[setting.Key] = setting.Value?.DeepClone();
                    }
                }
                else if (key != "id" && key != "members")
                {
                    target[key] = property.Value?.DeepClone();
                }
            }
        }
    }
}
