// Stand-in for Microsoft Graph's delta queries of the directory (users, groups, contacts, directoryRoles, devices, applications,
// servicePrincipals, administrativeUnits and directoryObjects, v1.0 and beta): the first round answers every object
// of the caller's tenant, its link lists (members, owners, …) as "<list>@delta"; its last page carries an
// @odata.deltaLink whose token stands for the directory as that round saw it, and a later round with that token
// answers what changed since: new and changed objects, the links added and removed, and objects gone, marked
// "@removed" (reason "changed" while they are in deletedItems, else "deleted"). Pages of more than $top or the
// Prefer odata.maxpagesize (100 by default) go on through @odata.nextLink. Tokens live in this process only: one it
// did not give answers 410 (resync required), as Graph does for an expired token.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace OnlineServices
{
    public static class GraphDelta
    {
        private static readonly string[] Collections = { "users", "groups", "contacts", "directoryRoles", "devices", "applications", "servicePrincipals", "administrativeUnits", "directoryObjects" };

        private static readonly string[] Links = { "members", "owners", "registeredOwners", "registeredUsers" };

        /// <summary>What a round saw: the tenant, the collection, the $select and $filter of its first request, each object as it was.</summary>
        private record Round(string Tenant, string Collection, string Select, string Filter, Dictionary<string, JsonObject> Seen);

        private static readonly ConcurrentDictionary<string, Round> DeltaTokens = new ConcurrentDictionary<string, Round>();

        /// <summary>The rest of a round's answer past a page: the entries left and the token its last page gives.</summary>
        private static readonly ConcurrentDictionary<string, (string tenant, List<JsonObject> entries, string deltaToken)> SkipTokens = new ConcurrentDictionary<string, (string, List<JsonObject>, string)>();

        public static void Map(WebApplication app, Directory directory)
        {
            var graph = Graph.Group(app);
            foreach (var version in new[] { "v1.0", "beta" })
            {
                foreach (var collection in Collections)
                {
                    graph.MapGet("/" + version + "/" + collection + "/delta", (HttpContext c) => Delta(c, directory, collection));
                }
                graph.MapGet("/" + version + "/directory/administrativeUnits/delta", (HttpContext c) => Delta(c, directory, "administrativeUnits"));
            }
        }

        private static IResult Delta(HttpContext context, Directory directory, string collection)
        {
            var tenant = Graph.TenantOf(context, directory);
            if (tenant == null)
            {
                return Graph.Unauthorized();
            }
            var query = context.Request.Query;
            lock (directory.Sync)
            {
                List<JsonObject> entries;
                string deltaToken;
                if (!string.IsNullOrEmpty(query["$skiptoken"]))
                {
                    if (!SkipTokens.TryRemove(query["$skiptoken"], out var rest) || rest.tenant != tenant.Id)
                    {
                        return Gone();
                    }
                    (entries, deltaToken) = (rest.entries, rest.deltaToken);
                }
                else
                {
                    Round since = null;
                    if (!string.IsNullOrEmpty(query["$deltatoken"]) && (!DeltaTokens.TryGetValue(query["$deltatoken"], out since) || since.Tenant != tenant.Id || since.Collection != collection))
                    {
                        return Gone();
                    }
                    var select = since?.Select ?? (string)query["$select"];
                    var filter = since?.Filter ?? (string)query["$filter"];
                    var now = Objects(tenant, collection).Where(o => Graph.Matches(o.item, filter)).ToDictionary(o => (string)o.item["id"], o => o);
                    entries = new List<JsonObject>();
                    foreach (var (id, (itemCollection, item)) in now)
                    {
                        JsonObject before = null;
                        if (since != null && since.Seen.TryGetValue(id, out before) && JsonNode.DeepEquals(before, item))
                        {
                            continue;
                        }
                        entries.Add(Entry(tenant, itemCollection, item, before, select));
                    }
                    foreach (var id in since?.Seen.Keys.Where(k => !now.ContainsKey(k)) ?? Enumerable.Empty<string>())
                    {
                        var softDeleted = tenant["deletedItems"].OfType<JsonObject>().Any(d => (string)d["id"] == id);
                        entries.Add(new JsonObject { ["id"] = id, ["@removed"] = new JsonObject { ["reason"] = softDeleted ? "changed" : "deleted" } });
                    }
                    deltaToken = Guid.NewGuid().ToString("N");
                    DeltaTokens[deltaToken] = new Round(tenant.Id, collection, select, filter, now.ToDictionary(o => o.Key, o => (JsonObject)o.Value.item.DeepClone()));
                }

                var size = PageSize(context);
                var answer = new JsonObject { ["@odata.context"] = "https://" + Graph.Host + "/" + context.Request.Path.Value.Split('/')[1] + "/$metadata#" + collection + "/delta" };
                var link = "https://" + Graph.Host + context.Request.Path + "?";
                if (entries.Count > size)
                {
                    var skipToken = Guid.NewGuid().ToString("N");
                    SkipTokens[skipToken] = (tenant.Id, entries.Skip(size).ToList(), deltaToken);
                    answer["@odata.nextLink"] = link + "$skiptoken=" + skipToken;
                }
                else
                {
                    answer["@odata.deltaLink"] = link + "$deltatoken=" + deltaToken;
                }
                answer["value"] = new JsonArray(entries.Take(size).Select(e => (JsonNode)e.DeepClone()).ToArray());
                return Results.Json(answer);
            }
        }

        /// <summary>The objects of a delta collection with the collection each is in (directoryObjects: all of them).</summary>
        private static IEnumerable<(string collection, JsonObject item)> Objects(Tenant tenant, string collection)
        {
            var collections = collection == "directoryObjects" ? Collections.Where(c => c != "directoryObjects") : new[] { collection };
            return collections.SelectMany(c => tenant[c].OfType<JsonObject>().Select(i => (c, i)));
        }

        /// <summary>An object as a delta round answers it: its selected properties, and each link list as the links added since (all, the first time) and those removed.</summary>
        private static JsonObject Entry(Tenant tenant, string collection, JsonObject item, JsonObject before, string select)
        {
            var entry = Graph.Select(Graph.Shape(collection, item), select);
            var selected = string.IsNullOrEmpty(select) ? null : select.Split(',').Select(s => s.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var list in Links)
            {
                if (item[list] is not JsonArray links || (selected != null && !selected.Contains(list)))
                {
                    continue;
                }
                entry.Remove(list);
                var now = links.Select(l => (string)l).ToList();
                var was = (before?[list] as JsonArray)?.Select(l => (string)l).ToList() ?? new List<string>();
                var changes = new JsonArray();
                foreach (var id in now.Except(was))
                {
                    changes.Add(new JsonObject { ["@odata.type"] = "#microsoft.graph." + Type(tenant, id), ["id"] = id });
                }
                foreach (var id in was.Except(now))
                {
                    changes.Add(new JsonObject { ["@odata.type"] = "#microsoft.graph." + Type(tenant, id), ["id"] = id, ["@removed"] = new JsonObject { ["reason"] = "deleted" } });
                }
                if (changes.Count > 0 || before == null)
                {
                    entry[list + "@delta"] = changes;
                }
            }
            return entry;
        }

        private static readonly Dictionary<string, string> TypeNames = new Dictionary<string, string>
        {
            ["users"] = "user", ["groups"] = "group", ["devices"] = "device", ["servicePrincipals"] = "servicePrincipal", ["contacts"] = "orgContact",
            ["applications"] = "application", ["directoryRoles"] = "directoryRole", ["administrativeUnits"] = "administrativeUnit"
        };

        /// <summary>The Graph type name of a linked object; one no longer in the directory is taken for a user.</summary>
        private static string Type(Tenant tenant, string id)
        {
            return tenant.FindObject(id).collection is { } collection ? TypeNames[collection] : "user";
        }

        private static int PageSize(HttpContext context)
        {
            var prefer = Regex.Match(context.Request.Headers["Prefer"].ToString(), "odata\\.maxpagesize=(\\d+)");
            return prefer.Success ? int.Parse(prefer.Groups[1].Value) : int.TryParse(context.Request.Query["$top"], out var top) ? top : 100;
        }

        private static IResult Gone()
        {
            return Graph.Error(410, "SyncStateNotFound", "The sync state generation is not found. Resync required.");
        }
    }
}
