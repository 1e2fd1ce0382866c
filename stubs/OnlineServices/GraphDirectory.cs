// Stand-in for Microsoft Graph's directory paths beside the plain collections (v1.0 and beta): deleted items by type
// (directory/deletedItems/microsoft.graph.user, …), one of them, its restore and its permanent deletion; the domains
// with the properties Graph gives every domain; the application role assignments granted on a service principal
// (appRoleAssignedTo, from the assignments its clients hold); users' photos (a user's "photo" in the seed); administrative units
// under directory/; and the company branding localizations of the organization (from the tenant's
// "brandingLocalizations", none when the seed has none) with their logos; invitations (a guest user of the address) and
// the tenant's group lifecycle policy (its "groupLifecyclePolicies": read, created once, updated, deleted; the groups added to
// and removed from it, kept in "groupLifecyclePolicyGroups", and the policies of a group); a group's renewal.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace OnlineServices
{
    public static class GraphDirectory
    {
        private static readonly Dictionary<string, string> Collections = new Dictionary<string, string>
        {
            ["user"] = "users", ["group"] = "groups", ["device"] = "devices", ["servicePrincipal"] = "servicePrincipals",
            ["application"] = "applications", ["administrativeUnit"] = "administrativeUnits"
        };

        public static void Map(WebApplication app, Directory directory)
        {
            var graph = Graph.Group(app);
            foreach (var version in new[] { "v1.0", "beta" })
            {
                var v = "/" + version;
                graph.MapGet(v + "/directory/deletedItems/microsoft.graph.{type}", (HttpContext c, string type) => Graph.Read(c, directory, t => Collections.ContainsKey(type)
                    ? Graph.List(c, Collections[type], t["deletedItems"].OfType<JsonObject>().Where(d => (string)d["@odata.type"] == "#microsoft.graph." + type))
                    : Graph.Error(400, "BadRequest", "Resource not found for the segment 'microsoft.graph." + type + "'.")));
                graph.MapGet(v + "/directory/deletedItems/{id}", (HttpContext c, string id) => Graph.Read(c, directory, t => Deleted(t, id) is { } item
                    ? Results.Json(Graph.Select(Graph.Shape(null, item), c.Request.Query["$select"])) : Graph.NotFound(id)));
                // A deleted item is also named after its type cast (microsoft.graph.group/{id}, the slash escaped).
                graph.MapPost(v + "/directory/deletedItems/{id}/restore", (HttpContext c, string id) => Graph.Read(c, directory, t =>
                    Restore(t, Regex.Replace(Uri.UnescapeDataString(id), "^microsoft\\.graph\\.\\w+/", ""))));
                graph.MapDelete(v + "/directory/deletedItems/{id}", (HttpContext c, string id) => Graph.Read(c, directory, t =>
                {
                    var item = Deleted(t, id);
                    if (item == null)
                    {
                        return Graph.NotFound(id);
                    }
                    t["deletedItems"].Remove(item);
                    return Results.NoContent();
                }));
                graph.MapGet(v + "/domains", (HttpContext c) => Graph.Read(c, directory, t => Graph.List(c, "domains", t["domains"].OfType<JsonObject>().Select(Domain))));
                graph.MapPost(v + "/invitations", (Func<HttpContext, Task<IResult>>)(c => Graph.WithBody(c, directory, Invite)));
                graph.MapGet(v + "/groupLifecyclePolicies", (HttpContext c) => Graph.Read(c, directory, t => Graph.List(c, null, t["groupLifecyclePolicies"].OfType<JsonObject>())));
                graph.MapPost(v + "/groupLifecyclePolicies", (Func<HttpContext, Task<IResult>>)(c => Graph.WithBody(c, directory, (t, b) =>
                {
                    if (t["groupLifecyclePolicies"].Count > 0)
                    {
                        return Graph.Error(400, "Request_BadRequest", "A lifecycle policy already exists for this tenant.");
                    }
                    var policy = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["groupLifetimeInDays"] = 180, ["managedGroupTypes"] = "All", ["alternateNotificationEmails"] = "" };
                    return Policy(t, policy, b) ?? Results.Json(t["groupLifecyclePolicies"].Last().DeepClone(), statusCode: 201);
                })));
                graph.MapPatch(v + "/groupLifecyclePolicies/{id}", (Func<HttpContext, string, Task<IResult>>)((c, id) => Graph.WithBody(c, directory, (t, b) =>
                    t["groupLifecyclePolicies"].OfType<JsonObject>().FirstOrDefault(p => (string)p["id"] == id) is { } policy ? Policy(t, policy, b) ?? Results.Json(policy.DeepClone()) : Graph.NotFound(id))));
                graph.MapDelete(v + "/groupLifecyclePolicies/{id}", (HttpContext c, string id) => Graph.Read(c, directory, t =>
                {
                    var policy = t["groupLifecyclePolicies"].OfType<JsonObject>().FirstOrDefault(p => (string)p["id"] == id);
                    if (policy == null)
                    {
                        return Graph.NotFound(id);
                    }
                    t["groupLifecyclePolicies"].Remove(policy);
                    return Results.NoContent();
                }));
                graph.MapPost(v + "/groupLifecyclePolicies/{id}/addGroup", (Func<HttpContext, string, Task<IResult>>)((c, id) => Graph.WithBody(c, directory, (t, b) => Scope(t, id, b, true))));
                graph.MapPost(v + "/groupLifecyclePolicies/{id}/removeGroup", (Func<HttpContext, string, Task<IResult>>)((c, id) => Graph.WithBody(c, directory, (t, b) => Scope(t, id, b, false))));
                graph.MapGet(v + "/groups/{id}/groupLifecyclePolicies", (HttpContext c, string id) => Graph.Read(c, directory, t => t.Find("groups", id) is { } group
                    ? Graph.List(c, null, t["groupLifecyclePolicies"].OfType<JsonObject>().Where(p => (string)p["managedGroupTypes"] == "All"
                        || (string)p["managedGroupTypes"] == "Selected" && t["groupLifecyclePolicyGroups"].Any(g => (string)g["policyId"] == (string)p["id"] && (string)g["groupId"] == (string)group["id"])))
                    : Graph.NotFound(id)));
                graph.MapPost(v + "/groups/{id}/renew", (HttpContext c, string id) => Graph.Read(c, directory, t =>
                {
                    var group = t.Find("groups", id);
                    if (group == null)
                    {
                        return Graph.NotFound(id);
                    }
                    group["renewedDateTime"] = DateTime.UtcNow.ToString("o");
                    return Results.NoContent();
                }));
                graph.MapGet(v + "/directory/administrativeUnits", (HttpContext c) => Graph.Read(c, directory, t => Graph.List(c, "administrativeUnits", t["administrativeUnits"].OfType<JsonObject>())));
                graph.MapGet(v + "/servicePrincipals/{id}/appRoleAssignedTo", (HttpContext c, string id) => Graph.Read(c, directory, t => t.Find("servicePrincipals", id) is { } resource
                    ? Graph.List(c, null, t["servicePrincipals"].OfType<JsonObject>().SelectMany(p => (p["appRoleAssignments"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                        .Where(a => string.Equals((string)a["resourceId"], (string)resource["id"], StringComparison.OrdinalIgnoreCase)).Select(a => (JsonObject)a.DeepClone()))
                    : Graph.NotFound(id)));
                graph.MapGet(v + "/users/{id}/photo/$value", (HttpContext c, string id) => Graph.Read(c, directory, t => Photo(t, id)));
                graph.MapGet(v + "/users/{id}/photos/{size}/$value", (HttpContext c, string id) => Graph.Read(c, directory, t => Photo(t, id)));
                graph.MapGet(v + "/organization/{orgId}/branding/localizations", (HttpContext c, string orgId) => Graph.Read(c, directory, t => orgId != t.Id
                    ? Graph.NotFound(orgId) : Graph.List(c, "organizationalBrandingLocalization", t["brandingLocalizations"].OfType<JsonObject>().Select(Branding))));
                graph.MapGet(v + "/organization/{orgId}/branding/localizations/{id}/{image}", (HttpContext c, string orgId, string id, string image) => Graph.Read(c, directory, t =>
                {
                    var localization = t["brandingLocalizations"].OfType<JsonObject>().FirstOrDefault(l => (string)l["id"] == id);
                    if (orgId != t.Id || localization == null || localization[image] is not JsonValue data)
                    {
                        return Graph.NotFound(id);
                    }
                    return Results.Bytes(Convert.FromBase64String((string)data), "image/png");
                }));
            }
        }


        /// <summary>POST invitations: a guest user for the address (its user principal name on the tenant's initial domain), answered as Graph's invitation.</summary>
        private static IResult Invite(Tenant tenant, JsonObject body)
        {
            var address = (string)body["invitedUserEmailAddress"] ?? "";
            var at = address.IndexOf('@');
            if (at < 1 || at == address.Length - 1 || address.Contains(' '))
            {
                return Graph.Error(400, "BadRequest", "The invited user email address is invalid.");
            }
            var initial = (string)tenant["domains"].FirstOrDefault(d => (bool?)d["isInitial"] == true)?["id"] ?? tenant.DefaultDomain;
            var user = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(), ["userPrincipalName"] = address.Replace('@', '_') + "#EXT#@" + initial, ["mail"] = address,
                ["displayName"] = address.Substring(0, at), ["userType"] = (string)body["invitedUserType"] ?? "Guest", ["accountEnabled"] = true, ["creationType"] = "Invitation",
                ["externalUserState"] = "PendingAcceptance", ["createdDateTime"] = DateTime.UtcNow.ToString("o"), ["assignedLicenses"] = new JsonArray()
            };
            tenant["users"].Add(user);
            return Results.Json(new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(), ["inviteRedeemUrl"] = "https://login.microsoftonline.com/redeem?rd=" + Uri.EscapeDataString((string)user["id"]),
                ["invitedUserEmailAddress"] = address, ["inviteRedirectUrl"] = (string)body["inviteRedirectUrl"], ["sendInvitationMessage"] = (bool?)body["sendInvitationMessage"] ?? false,
                ["invitedUserType"] = (string)user["userType"], ["status"] = "PendingAcceptance", ["invitedUser"] = new JsonObject { ["id"] = (string)user["id"] }
            }, statusCode: 201);
        }

        /// <summary>A group lifecycle policy set from a request's body (kept in the tenant's list), or Graph's refusal of a lifetime under 30 days.</summary>
        private static IResult Policy(Tenant tenant, JsonObject policy, JsonObject body)
        {
            var lifetime = (int?)body["groupLifetimeInDays"] ?? (int)policy["groupLifetimeInDays"];
            if (lifetime < 30)
            {
                return Graph.Error(400, "Request_BadRequest", "Invalid value specified for property 'groupLifetimeInDays' of resource 'GroupLifecyclePolicy'.");
            }
            foreach (var name in new[] { "groupLifetimeInDays", "managedGroupTypes", "alternateNotificationEmails" })
            {
                policy[name] = body[name]?.DeepClone() ?? policy[name]?.DeepClone();
            }
            if (!tenant["groupLifecyclePolicies"].Contains(policy))
            {
                tenant["groupLifecyclePolicies"].Add(policy);
            }
            return null;
        }

        /// <summary>addGroup and removeGroup: a group of the directory added to or removed from the groups a policy of Selected groups applies to.</summary>
        private static IResult Scope(Tenant tenant, string id, JsonObject body, bool add)
        {
            var policy = tenant["groupLifecyclePolicies"].OfType<JsonObject>().FirstOrDefault(p => (string)p["id"] == id);
            var group = tenant.Find("groups", (string)body["groupId"]);
            if (policy == null || group == null)
            {
                return Graph.NotFound(policy == null ? id : (string)body["groupId"]);
            }
            var entry = tenant["groupLifecyclePolicyGroups"].FirstOrDefault(g => (string)g["policyId"] == id && (string)g["groupId"] == (string)group["id"]);
            if (add && entry == null)
            {
                tenant["groupLifecyclePolicyGroups"].Add(new JsonObject { ["policyId"] = id, ["groupId"] = (string)group["id"] });
            }
            else if (!add && entry != null)
            {
                tenant["groupLifecyclePolicyGroups"].Remove(entry);
            }
            return Results.Json(new JsonObject { ["value"] = true });
        }

        private static JsonObject Deleted(Tenant tenant, string id)
        {
            return tenant["deletedItems"].OfType<JsonObject>().FirstOrDefault(d => string.Equals((string)d["id"], id, StringComparison.OrdinalIgnoreCase));
        }

        private static IResult Restore(Tenant tenant, string id)
        {
            var item = Deleted(tenant, id);
            var type = ((string)item?["@odata.type"])?.Replace("#microsoft.graph.", "");
            if (item == null || type == null || !Collections.ContainsKey(type))
            {
                return Graph.NotFound(id);
            }
            var collection = Collections[type];
            if (collection == "users" && tenant.Find("users", (string)item["userPrincipalName"]) != null)
            {
                return Graph.Error(400, "Request_BadRequest", "Another object with the same value for property userPrincipalName already exists.");
            }
            tenant["deletedItems"].Remove(item);
            item.Remove("deletedDateTime");
            item.Remove("@odata.type");
            tenant[collection].Add(item);
            return Results.Json(Graph.Shape(collection, item));
        }

        /// <summary>A user's photo (its "photo" in the seed, base64), or Graph's 404 when it has none.</summary>
        private static IResult Photo(Tenant tenant, string id)
        {
            var user = tenant.Find("users", id);
            if (user == null)
            {
                return Graph.NotFound(id);
            }
            return user["photo"] is JsonValue photo ? Results.Bytes(Convert.FromBase64String((string)photo), "image/jpeg") : Graph.Error(404, "ImageNotFound", "Exception of type 'Microsoft.Fast.Profile.Core.Exception.ImageNotFoundException' was thrown.");
        }

        /// <summary>A domain with the properties Graph answers for every domain, its password policy the directory's default where the seed sets none.</summary>
        private static JsonObject Domain(JsonObject domain)
        {
            var answer = (JsonObject)domain.DeepClone();
            answer["authenticationType"] ??= "Managed";
            answer["availabilityStatus"] ??= null;
            answer["isAdminManaged"] ??= true;
            answer["isRoot"] ??= true;
            answer["isVerified"] ??= true;
            answer["passwordNotificationWindowInDays"] ??= 14;
            answer["passwordValidityPeriodInDays"] ??= int.MaxValue;
            answer["supportedServices"] ??= new JsonArray();
            answer["state"] ??= null;
            return answer;
        }

        /// <summary>A branding localization without its images, which are read one by one.</summary>
        private static JsonObject Branding(JsonObject localization)
        {
            var answer = (JsonObject)localization.DeepClone();
            foreach (var image in new[] { "backgroundImage", "squareLogo", "bannerLogo", "headerLogo" })
            {
                answer.Remove(image);
            }
            return answer;
        }
    }
}
