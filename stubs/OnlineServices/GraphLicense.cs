// Stand-in for Microsoft Graph's licence paths (v1.0 and beta): users/{id}/assignLicense, which adds and removes
// the user's licences against the tenant's subscribedSkus (a SKU the tenant lacks, a user without usage location
// and a SKU with no unit left are refused as Graph refuses them), and users/{id}/licenseDetails. A user's
// assignedPlans and licenseAssignmentStates follow from its assignedLicenses and the service plans of those SKUs:
// they are computed for the seed's users at start and again at each assignment.
using System.Text.Json.Nodes;

namespace OnlineServices
{
    public static class GraphLicense
    {
        public static void Map(WebApplication app, Directory directory)
        {
            lock (directory.Sync)
            {
                foreach (var tenant in directory.Tenants)
                {
                    foreach (var user in tenant["users"].OfType<JsonObject>())
                    {
                        Apply(tenant, user, null);
                    }
                }
            }
            var graph = Graph.Group(app);
            foreach (var version in new[] { "v1.0", "beta" })
            {
                graph.MapPost("/" + version + "/users/{id}/assignLicense", (Func<HttpContext, string, Task<IResult>>)((c, id) => Assign(c, directory, id)));
                graph.MapGet("/" + version + "/users/{id}/licenseDetails", (HttpContext c, string id) =>
                {
                    var tenant = Graph.TenantOf(c, directory);
                    if (tenant == null)
                    {
                        return Graph.Unauthorized();
                    }
                    lock (directory.Sync)
                    {
                        var user = tenant.Find("users", id);
                        if (user == null)
                        {
                            return Graph.NotFound(id);
                        }
                        return Graph.List(c, "licenseDetails", Licenses(user).Select(l => Sku(tenant, (string)l["skuId"]) is { } sku ? new JsonObject
                        {
                            ["id"] = (string)sku["id"], ["skuId"] = (string)sku["skuId"], ["skuPartNumber"] = (string)sku["skuPartNumber"],
                            ["servicePlans"] = sku["servicePlans"]?.DeepClone()
                        } : null).Where(l => l != null));
                    }
                });
            }
        }

        private static async Task<IResult> Assign(HttpContext context, Directory directory, string id)
        {
            var tenant = Graph.TenantOf(context, directory);
            if (tenant == null)
            {
                return Graph.Unauthorized();
            }
            var body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
            lock (directory.Sync)
            {
                var user = tenant.Find("users", id);
                if (user == null)
                {
                    return Graph.NotFound(id);
                }
                if (body?["addLicenses"] is not JsonArray add || body["removeLicenses"] is not JsonArray remove)
                {
                    return Graph.Error(400, "Request_BadRequest", "Invalid value specified for property 'addLicenses' or 'removeLicenses' of resource 'User'.");
                }
                var licenses = Licenses(user).Select(l => (JsonObject)l.DeepClone()).ToList();
                foreach (var skuId in remove.Select(r => (string)r))
                {
                    if (!licenses.Any(l => string.Equals((string)l["skuId"], skuId, StringComparison.OrdinalIgnoreCase)))
                    {
                        return Graph.Error(400, "Request_BadRequest", "User does not have a corresponding license.");
                    }
                    licenses.RemoveAll(l => string.Equals((string)l["skuId"], skuId, StringComparison.OrdinalIgnoreCase));
                }
                foreach (var license in add.OfType<JsonObject>())
                {
                    var skuId = (string)license["skuId"];
                    var sku = Sku(tenant, skuId);
                    if (sku == null)
                    {
                        return Graph.Error(400, "Request_BadRequest", "License " + skuId + " does not correspond to a valid company License.");
                    }
                    if (string.IsNullOrEmpty((string)user["usageLocation"]))
                    {
                        return Graph.Error(400, "Request_BadRequest", "License assignment cannot be done for user with invalid usage location.");
                    }
                    var held = licenses.RemoveAll(l => string.Equals((string)l["skuId"], skuId, StringComparison.OrdinalIgnoreCase)) > 0;
                    var consumed = tenant["users"].OfType<JsonObject>().Count(u => Licenses(u).Any(l => string.Equals((string)l["skuId"], skuId, StringComparison.OrdinalIgnoreCase)));
                    if (!held && consumed >= ((int?)sku["prepaidUnits"]?["enabled"] ?? 0))
                    {
                        return Graph.Error(400, "Request_BadRequest", "Subscription for " + (string)sku["skuPartNumber"] + " does not have any available licenses.");
                    }
                    licenses.Add(new JsonObject { ["skuId"] = skuId, ["disabledPlans"] = license["disabledPlans"]?.DeepClone() ?? new JsonArray() });
                }
                user["assignedLicenses"] = new JsonArray(licenses.ToArray<JsonNode>());
                Apply(tenant, user, DateTime.UtcNow.ToString("o"));
                return Results.Json(Graph.Shape("users", user));
            }
        }

        private static JsonObject Sku(Tenant tenant, string skuId)
        {
            return tenant["subscribedSkus"].OfType<JsonObject>().FirstOrDefault(s => string.Equals((string)s["skuId"], skuId, StringComparison.OrdinalIgnoreCase));
        }

        private static IEnumerable<JsonObject> Licenses(JsonObject user)
        {
            return (user["assignedLicenses"] as JsonArray ?? new JsonArray()).OfType<JsonObject>();
        }

        /// <summary>The user's assignedPlans and licenseAssignmentStates from its assignedLicenses (an assignment time, or the user's creation for the seed's).</summary>
        private static void Apply(Tenant tenant, JsonObject user, string when)
        {
            when ??= (string)user["createdDateTime"] ?? DateTime.UtcNow.ToString("o");
            var plans = new JsonArray();
            var states = new JsonArray();
            foreach (var license in Licenses(user))
            {
                var skuId = (string)license["skuId"];
                var disabled = (license["disabledPlans"] as JsonArray ?? new JsonArray()).Select(p => (string)p).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var sku = Sku(tenant, skuId);
                foreach (var plan in (sku?["servicePlans"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    var planId = (string)plan["servicePlanId"];
                    plans.Add(new JsonObject
                    {
                        ["assignedDateTime"] = when, ["capabilityStatus"] = disabled.Contains(planId) ? "Deleted" : "Enabled",
                        ["service"] = (string)plan["service"] ?? (string)plan["servicePlanName"], ["servicePlanId"] = planId
                    });
                }
                states.Add(new JsonObject
                {
                    ["assignedByGroup"] = null, ["disabledPlans"] = new JsonArray(disabled.Select(d => (JsonNode)d).ToArray()), ["error"] = "None",
                    ["lastUpdatedDateTime"] = when, ["skuId"] = skuId, ["state"] = "Active"
                });
            }
            user["assignedPlans"] = plans;
            user["licenseAssignmentStates"] = states;
        }
    }
}
