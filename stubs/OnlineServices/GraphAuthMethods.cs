// Stand-in for Microsoft Graph's authentication method paths that the MFA collection reads (v1.0 and beta): a user's
// authentication/methods (the password every user has, and the methods of the tenant's "authenticationMethods" in
// the seed, each naming its userId), the temporary access passes among them (read, created, deleted),
// authentication/requirements (its per-user MFA state, "disabled" unless the tenant's "perUserMfa" names it), and
// reports/authenticationMethods/userRegistrationDetails computed from them; and
// the links of any directory object (directoryObjects/{id} and users/{id}: memberOf, ownedObjects, directReports,
// registeredDevices, ownedDevices) that the restore of a deleted object reads.
using System.Text.Json.Nodes;

namespace OnlineServices
{
    public static class GraphAuthMethods
    {
        // Graph's id of every user's password method.
        private const string PasswordMethodId = "28c10230-6103-485e-b985-444c60001490";
        private const string TapType = "#microsoft.graph.temporaryAccessPassAuthenticationMethod";

        private static readonly Dictionary<string, string> Registered = new Dictionary<string, string>
        {
            ["microsoftAuthenticatorAuthenticationMethod"] = "microsoftAuthenticatorPush", ["phoneAuthenticationMethod"] = "mobilePhone",
            ["emailAuthenticationMethod"] = "email", ["fido2AuthenticationMethod"] = "fido2", ["windowsHelloForBusinessAuthenticationMethod"] = "windowsHelloForBusiness",
            ["softwareOathAuthenticationMethod"] = "softwareOneTimePasscode", ["temporaryAccessPassAuthenticationMethod"] = "temporaryAccessPass"
        };

        public static void Map(WebApplication app, Directory directory)
        {
            var graph = Graph.Group(app);
            foreach (var version in new[] { "v1.0", "beta" })
            {
                var v = "/" + version;
                graph.MapGet(v + "/users/{id}/authentication/methods", (HttpContext c, string id) => Graph.Read(c, directory, t => t.Find("users", id) is { } user
                    ? Results.Json(new JsonObject
                    {
                        ["@odata.context"] = "https://" + Graph.Host + v + "/$metadata#users('" + (string)user["id"] + "')/authentication/methods",
                        ["value"] = new JsonArray(Methods(t, user).Select(m => (JsonNode)m).ToArray())
                    })
                    : Graph.NotFound(id)));
                graph.MapGet(v + "/users/{id}/authentication/temporaryAccessPassMethods", (HttpContext c, string id) => Graph.Read(c, directory, t => t.Find("users", id) is { } user
                    ? Graph.List(c, null, Methods(t, user).Where(m => (string)m["@odata.type"] == TapType)) : Graph.NotFound(id)));
                graph.MapPost(v + "/users/{id}/authentication/temporaryAccessPassMethods", (Func<HttpContext, string, Task<IResult>>)((c, id) => Graph.WithBody(c, directory, (t, b) =>
                {
                    var user = t.Find("users", id);
                    if (user == null)
                    {
                        return Graph.NotFound(id);
                    }
                    var pass = new JsonObject
                    {
                        ["userId"] = (string)user["id"], ["@odata.type"] = TapType, ["id"] = Guid.NewGuid().ToString(), ["createdDateTime"] = DateTime.UtcNow.ToString("o"),
                        ["startDateTime"] = (string)b["startDateTime"] ?? DateTime.UtcNow.ToString("o"), ["lifetimeInMinutes"] = (int?)b["lifetimeInMinutes"] ?? 60,
                        ["isUsableOnce"] = (bool?)b["isUsableOnce"] ?? false, ["isUsable"] = true, ["methodUsabilityReason"] = "EnabledByPolicy"
                    };
                    t["authenticationMethods"].Add(pass);
                    var answer = (JsonObject)pass.DeepClone();
                    answer.Remove("userId");
                    // The pass itself is given only in the answer to its creation.
                    answer["temporaryAccessPass"] = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Substring(0, 8);
                    return Results.Json(answer, statusCode: 201);
                })));
                graph.MapDelete(v + "/users/{id}/authentication/temporaryAccessPassMethods/{method}", (HttpContext c, string id, string method) => Graph.Read(c, directory, t =>
                {
                    var user = t.Find("users", id);
                    var pass = t["authenticationMethods"].OfType<JsonObject>().FirstOrDefault(m => (string)m["id"] == method && (string)m["userId"] == (string)user?["id"] && (string)m["@odata.type"] == TapType);
                    if (pass == null)
                    {
                        return Graph.NotFound(user == null ? id : method);
                    }
                    t["authenticationMethods"].Remove(pass);
                    return Results.NoContent();
                }));
                graph.MapGet(v + "/users/{id}/authentication/requirements", (HttpContext c, string id) => Graph.Read(c, directory, t => t.Find("users", id) is { } user
                    ? Results.Json(new JsonObject
                    {
                        ["@odata.context"] = "https://" + Graph.Host + v + "/$metadata#users('" + (string)user["id"] + "')/authentication/requirements",
                        ["perUserMfaState"] = (string)t["perUserMfa"].OfType<JsonObject>().FirstOrDefault(p => (string)p["userId"] == (string)user["id"])?["state"] ?? "disabled"
                    })
                    : Graph.NotFound(id)));
                graph.MapGet(v + "/reports/authenticationMethods/userRegistrationDetails", (HttpContext c) => Graph.Read(c, directory, t =>
                    Graph.List(c, "userRegistrationDetails", t["users"].OfType<JsonObject>().Select(u => RegistrationDetails(t, u)))));
                foreach (var (collection, link) in new[] { "directoryObjects", "users" }.SelectMany(c => new[] { "memberOf", "ownedObjects", "directReports", "registeredDevices", "ownedDevices" }.Select(l => (c, l))))
                {
                    graph.MapGet(v + "/" + collection + "/{id}/" + link, (HttpContext c, string id) => Graph.Read(c, directory, t =>
                    {
                        var (_, item) = t.FindObject(id);
                        item ??= t.Find("users", id);
                        if (item == null)
                        {
                            return Graph.NotFound(id);
                        }
                        return Graph.List(c, null, Links(t, (string)item["id"], link));
                    }));
                }
            }
        }


        private static IEnumerable<JsonObject> Methods(Tenant tenant, JsonObject user)
        {
            yield return new JsonObject
            {
                ["@odata.type"] = "#microsoft.graph.passwordAuthenticationMethod", ["id"] = PasswordMethodId,
                ["password"] = null, ["createdDateTime"] = (string)user["createdDateTime"]
            };
            foreach (var method in tenant["authenticationMethods"].OfType<JsonObject>().Where(m => (string)m["userId"] == (string)user["id"]))
            {
                var answer = (JsonObject)method.DeepClone();
                answer.Remove("userId");
                yield return answer;
            }
        }

        /// <summary>A user's registration details: the methods it has registered beside its password, and what they make it capable of.</summary>
        private static JsonObject RegistrationDetails(Tenant tenant, JsonObject user)
        {
            var methods = Methods(tenant, user).Select(m => ((string)m["@odata.type"]).Replace("#microsoft.graph.", ""))
                .Where(Registered.ContainsKey).Select(m => Registered[m]).Distinct().ToList();
            var mfa = methods.Any(m => m != "email");
            var isAdmin = tenant["directoryRoles"].OfType<JsonObject>().Any(r => (r["members"] as JsonArray)?.Any(m => (string)m == (string)user["id"]) == true);
            return new JsonObject
            {
                ["id"] = (string)user["id"], ["userPrincipalName"] = (string)user["userPrincipalName"], ["userDisplayName"] = (string)user["displayName"],
                ["userType"] = ((string)user["userType"] ?? "Member").ToLowerInvariant(), ["isAdmin"] = isAdmin,
                ["isSsprRegistered"] = methods.Count > 0, ["isSsprEnabled"] = false, ["isSsprCapable"] = false,
                ["isMfaRegistered"] = mfa, ["isMfaCapable"] = mfa && (bool?)user["accountEnabled"] != false,
                ["isPasswordlessCapable"] = methods.Any(m => m is "fido2" or "windowsHelloForBusiness"),
                ["isSystemPreferredAuthenticationMethodEnabled"] = false, ["systemPreferredAuthenticationMethods"] = new JsonArray(),
                ["methodsRegistered"] = new JsonArray(methods.Select(m => (JsonNode)m).ToArray()),
                ["defaultMfaMethod"] = methods.FirstOrDefault(m => m != "email") ?? "none", ["userPreferredMethodForSecondaryAuthentication"] = "none",
                ["lastUpdatedDateTime"] = DateTime.UtcNow.ToString("o")
            };
        }

        /// <summary>The objects an object is linked to: the groups, roles and units that hold it, what it owns, its reports and its devices.</summary>
        private static IEnumerable<JsonObject> Links(Tenant tenant, string id, string link)
        {
            bool Holds(JsonObject o, string list) => (o[list] as JsonArray)?.Any(m => (string)m == id) == true;
            IEnumerable<JsonObject> Of(string collection, string list) => tenant[collection].OfType<JsonObject>().Where(o => Holds(o, list)).Select(o => Graph.Shape(collection, o));
            return link switch
            {
                "memberOf" => Of("groups", "members").Concat(Of("directoryRoles", "members")).Concat(Of("administrativeUnits", "members")),
                "ownedObjects" => Of("groups", "owners").Concat(Of("applications", "owners")).Concat(Of("servicePrincipals", "owners")),
                "directReports" => tenant["users"].OfType<JsonObject>().Where(u => (string)u["manager"] == id).Select(u => Graph.Shape("users", u)),
                "registeredDevices" => Of("devices", "registeredUsers"),
                _ => Of("devices", "registeredOwners")
            };
        }
    }
}
