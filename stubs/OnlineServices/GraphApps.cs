// Stand-in for the Microsoft Graph paths of app registrations beyond the directory collections (Graph.cs) that adding
// a tenant takes (ServiceAppManagement through ApplicationReq and ServicePrincipalReq): applications/{id}/addPassword
// and removePassword, whose secret the token endpoint then takes (SignIn.cs), and servicePrincipals/{id}/
// appRoleAssignments, the application roles that an app token of the tenant carries (SignIn.AppTokens).
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace OnlineServices
{
    public static class GraphApps
    {
        public static void Map(WebApplication app, Directory directory)
        {
            var graph = Graph.Group(app);
            graph.MapPost("/v1.0/applications/{id}/addPassword", (HttpRequest r, string id) => Change(r.HttpContext, directory, "applications", id, AddPassword));
            graph.MapPost("/v1.0/applications/{id}/removePassword", (HttpRequest r, string id) => Change(r.HttpContext, directory, "applications", id, RemovePassword));
            graph.MapPost("/v1.0/servicePrincipals/{id}/appRoleAssignments", (HttpRequest r, string id) => Change(r.HttpContext, directory, "servicePrincipals", id, Assign));
            graph.MapGet("/v1.0/servicePrincipals/{id}/appRoleAssignments", (HttpContext c, string id) =>
            {
                var tenant = Graph.TenantOf(c, directory);
                if (tenant == null)
                {
                    return Graph.Unauthorized();
                }
                lock (directory.Sync)
                {
                    var principal = tenant.Find("servicePrincipals", id);
                    return principal == null ? Graph.NotFound(id) : Graph.List(c, null, Assignments(principal).OfType<JsonObject>());
                }
            });
        }

        private static async Task<IResult> Change(HttpContext context, Directory directory, string collection, string id, Func<Tenant, JsonObject, JsonObject, IResult> change)
        {
            var tenant = Graph.TenantOf(context, directory);
            if (tenant == null)
            {
                return Graph.Unauthorized();
            }
            var body = await Graph.Body(context.Request) as JsonObject;
            lock (directory.Sync)
            {
                var item = tenant.Find(collection, id);
                return item == null ? Graph.NotFound(id) : change(tenant, item, body ?? new JsonObject());
            }
        }

        /// <summary>A new secret of the application (its keyId as the caller gives it, else a new one), answered once with its text.</summary>
        public static IResult AddPassword(Tenant tenant, JsonObject application, JsonObject body)
        {
            var asked = body["passwordCredential"] as JsonObject ?? new JsonObject();
            var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(30)).Replace('+', '~').Replace('/', '_');
            var credential = new JsonObject
            {
                ["customKeyIdentifier"] = null, ["displayName"] = (string)asked["displayName"],
                ["startDateTime"] = (string)asked["startDateTime"] ?? DateTime.UtcNow.ToString("o"),
                ["endDateTime"] = (string)asked["endDateTime"] ?? DateTime.UtcNow.AddYears(2).ToString("o"),
                ["keyId"] = (string)asked["keyId"] ?? Guid.NewGuid().ToString(), ["hint"] = secret.Substring(0, 3), ["secretText"] = secret
            };
            if (application["passwordCredentials"] is not JsonArray credentials)
            {
                credentials = new JsonArray();
                application["passwordCredentials"] = credentials;
            }
            credentials.Add(credential);
            return Results.Json(credential.DeepClone());
        }

        public static IResult RemovePassword(Tenant tenant, JsonObject application, JsonObject body)
        {
            var credentials = application["passwordCredentials"] as JsonArray ?? new JsonArray();
            var credential = credentials.FirstOrDefault(p => string.Equals((string)p["keyId"], (string)body["keyId"], StringComparison.OrdinalIgnoreCase));
            if (credential == null)
            {
                return Graph.Error(404, "Request_ResourceNotFound", "No password credential found with keyId " + body["keyId"] + ".");
            }
            credentials.Remove(credential);
            return Results.NoContent();
        }

        /// <summary>An application role of a resource's service principal granted to the principal: the role's value goes into its app tokens.</summary>
        private static IResult Assign(Tenant tenant, JsonObject principal, JsonObject body)
        {
            var resource = tenant.Find("servicePrincipals", (string)body["resourceId"]);
            if (resource == null || !string.Equals((string)body["principalId"], (string)principal["id"], StringComparison.OrdinalIgnoreCase))
            {
                return Graph.Error(400, "Request_BadRequest", "Invalid value specified for property 'resourceId' or 'principalId' of resource 'AppRoleAssignment'.");
            }
            var role = (resource["appRoles"] as JsonArray ?? new JsonArray()).FirstOrDefault(r => string.Equals((string)r["id"], (string)body["appRoleId"], StringComparison.OrdinalIgnoreCase));
            if (role == null)
            {
                return Graph.Error(400, "Request_BadRequest", "Permission being assigned was not found on application '" + resource["appId"] + "'.");
            }
            if (Assignments(principal).Any(a => (string)a["appRoleId"] == (string)role["id"] && (string)a["resourceId"] == (string)resource["id"]))
            {
                return Graph.Error(400, "Request_BadRequest", "Permission being assigned already exists on the object.");
            }
            var assignment = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(), ["appRoleId"] = (string)role["id"], ["value"] = (string)role["value"], ["createdDateTime"] = DateTime.UtcNow.ToString("o"),
                ["principalId"] = (string)principal["id"], ["principalType"] = "ServicePrincipal", ["principalDisplayName"] = (string)principal["displayName"],
                ["resourceId"] = (string)resource["id"], ["resourceDisplayName"] = (string)resource["displayName"]
            };
            Assignments(principal).Add(assignment);
            return Results.Json(assignment.DeepClone(), statusCode: 201);
        }

        private static JsonArray Assignments(JsonObject principal)
        {
            if (principal["appRoleAssignments"] is not JsonArray assignments)
            {
                assignments = new JsonArray();
                principal["appRoleAssignments"] = assignments;
            }
            return assignments;
        }
    }
}
