// Stand-in for the Microsoft Graph answers about a tenant's licences that its first directory sync reads (AzureSync:
// SubscribedSku, then its post call): subscribedSkus with their consumed units counted from the users' assigned
// licences, and beta directory/subscriptions, one per subscription id of a SKU, in the SKU's state.
using System.Text.Json.Nodes;

namespace OnlineServices
{
    public static class GraphSubscriptions
    {
        public static void Map(WebApplication app, Directory directory)
        {
            var graph = Graph.Group(app);
            foreach (var version in new[] { "v1.0", "beta" })
            {
                graph.MapGet("/" + version + "/subscribedSkus", (HttpContext c) => Answer(c, directory, tenant => Skus(tenant)));
            }
            graph.MapGet("/beta/directory/subscriptions", (HttpContext c) => Answer(c, directory, tenant => Skus(tenant).SelectMany(sku =>
                (sku["subscriptionIds"] as JsonArray ?? new JsonArray()).Select(id => new JsonObject
                {
                    ["id"] = (string)id, ["commerceSubscriptionId"] = (string)id, ["skuId"] = (string)sku["skuId"], ["skuPartNumber"] = (string)sku["skuPartNumber"],
                    ["status"] = (string)sku["capabilityStatus"], ["totalLicenses"] = (int?)sku["prepaidUnits"]?["enabled"] ?? 0, ["isTrial"] = (bool?)sku["isTrial"] ?? false,
                    ["createdDateTime"] = (string)sku["createdDateTime"], ["nextLifecycleDateTime"] = (string)sku["nextLifecycleDateTime"],
                    ["ownerId"] = (string)sku["accountId"], ["ownerType"] = "Company", ["serviceStatus"] = sku["servicePlans"]?.DeepClone()
                }))));
        }

        private static IResult Answer(HttpContext context, Directory directory, Func<Tenant, IEnumerable<JsonObject>> items)
        {
            return Graph.Read(context, directory, tenant => Graph.List(context, null, items(tenant).ToList()));
        }

        /// <summary>The tenant's SKUs, each with the number of users that are assigned it.</summary>
        private static IEnumerable<JsonObject> Skus(Tenant tenant)
        {
            foreach (var sku in tenant["subscribedSkus"].OfType<JsonObject>())
            {
                var copy = Graph.Shape("subscribedSkus", sku);
                copy["consumedUnits"] = tenant["users"].Count(u => (u["assignedLicenses"] as JsonArray)?.Any(l => string.Equals((string)l["skuId"], (string)sku["skuId"], StringComparison.OrdinalIgnoreCase)) == true);
                yield return copy;
            }
        }
    }
}
