// Stand-in for Microsoft Graph (graph.microsoft.com, v1.0 and beta): the directory collections of the caller's
// tenant (from its token), read with $filter, $select, $top, $count and paging, and changed by POST, PATCH and
// DELETE; group members and owners, memberOf and their $ref links; errors in Graph's shape. Paths that need more
// than a collection (delta, $batch, mail, …) are mapped by the files beside this one.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace OnlineServices
{
    public static class Graph
    {
        public const string Host = "graph.microsoft.com";

        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>
        {
            ["users"] = "user", ["groups"] = "group", ["devices"] = "device", ["servicePrincipals"] = "servicePrincipal",
            ["contacts"] = "orgContact", ["applications"] = "application", ["directoryRoles"] = "directoryRole",
            ["administrativeUnits"] = "administrativeUnit", ["domains"] = "domain", ["subscribedSkus"] = "subscribedSku"
        };

        public static RouteGroupBuilder Group(WebApplication app)
        {
            return Served.Group(app, Host);
        }

        public static void Map(WebApplication app, Directory directory)
        {
            var graph = Group(app);
            foreach (var version in new[] { "v1.0", "beta" })
            {
                graph.MapMethods("/" + version + "/{**path}", new[] { "GET", "POST", "PATCH", "PUT", "DELETE" }, (HttpContext c, string path) => Handle(c, directory, path));
            }
        }

        /// <summary>The caller's tenant (its token's tid), or null.</summary>
        public static Tenant TenantOf(HttpContext context, Directory directory)
        {
            var claims = Tokens.Bearer(context);
            return claims == null ? null : directory.Find((string)claims["tid"]);
        }

        /// <summary>Runs an answer over the caller's tenant under the directory's lock (401 without a token).</summary>
        public static IResult Read(HttpContext context, Directory directory, Func<Tenant, IResult> answer)
        {
            var tenant = TenantOf(context, directory);
            if (tenant == null)
            {
                return Unauthorized();
            }
            lock (directory.Sync)
            {
                return answer(tenant);
            }
        }

        /// <summary>The request's JSON body, or null when it has none.</summary>
        public static async Task<JsonNode> Body(HttpRequest request)
        {
            return request.ContentLength > 0 || request.Headers.TransferEncoding.Count > 0 ? await JsonNode.ParseAsync(request.Body) : null;
        }

        /// <summary>Runs an answer over the caller's tenant and the request's JSON body (an empty object when it has none).</summary>
        public static async Task<IResult> WithBody(HttpContext context, Directory directory, Func<Tenant, JsonObject, IResult> answer)
        {
            var body = await Body(context.Request) as JsonObject;
            return Read(context, directory, tenant => answer(tenant, body ?? new JsonObject()));
        }

        public static IResult Error(int status, string code, string message)
        {
            return Results.Json(new JsonObject
            {
                ["error"] = new JsonObject
                {
                    ["code"] = code, ["message"] = message,
                    ["innerError"] = new JsonObject { ["date"] = DateTime.UtcNow.ToString("s"), ["request-id"] = Guid.NewGuid().ToString(), ["client-request-id"] = Guid.NewGuid().ToString() }
                }
            }, statusCode: status);
        }

        public static IResult Unauthorized()
        {
            return Error(401, "InvalidAuthenticationToken", "Access token is empty or invalid.");
        }

        public static IResult NotFound(string id)
        {
            return Error(404, "Request_ResourceNotFound", "Resource '" + id + "' does not exist or one of its queried reference-property objects are not present.");
        }

        /// <summary>An object as Graph answers it: a copy with its @odata.type, without what only this program keeps (passwords, secrets, link lists).</summary>
        public static JsonObject Shape(string collection, JsonObject item)
        {
            var copy = (JsonObject)item.DeepClone();
            foreach (var kept in new[] { "password", "members", "owners" })
            {
                copy.Remove(kept);
            }
            if (Types.TryGetValue(collection ?? "", out var type))
            {
                copy["@odata.type"] = "#microsoft.graph." + type;
            }
            return copy;
        }

        /// <summary>A page of a list answer: $filter, $search, $select, $orderby, $top, $skiptoken and $count as the request asks.</summary>
        public static IResult List(HttpContext context, string collection, IEnumerable<JsonObject> items)
        {
            var query = context.Request.Query;
            var list = items.Where(i => Matches(i, query["$filter"])).Where(i => Searched(i, query["$search"])).ToList();
            if (!string.IsNullOrEmpty(query["$orderby"]))
            {
                var order = query["$orderby"].ToString().Split(' ');
                list = list.OrderBy(i => i[order[0]]?.ToString(), StringComparer.OrdinalIgnoreCase).ToList();
                if (order.Length > 1 && order[1] == "desc")
                {
                    list.Reverse();
                }
            }
            var skip = int.TryParse(query["$skiptoken"], out var s) ? s : 0;
            var top = int.TryParse(query["$top"], out var t) ? t : 100;
            var page = list.Skip(skip).Take(top).Select(i => Select(Shape(collection, i), query["$select"]));
            var answer = new JsonObject { ["@odata.context"] = "https://" + Host + "/" + context.Request.Path.Value.Split('/')[1] + "/$metadata#" + collection };
            if (query["$count"] == "true")
            {
                answer["@odata.count"] = list.Count;
            }
            if (skip + top < list.Count)
            {
                var rest = string.Join("&", query.Where(q => q.Key != "$skiptoken").Select(q => q.Key + "=" + Uri.EscapeDataString(q.Value)));
                answer["@odata.nextLink"] = "https://" + Host + context.Request.Path + "?" + rest + (rest.Length > 0 ? "&" : "") + "$skiptoken=" + (skip + top);
            }
            answer["value"] = new JsonArray(page.ToArray<JsonNode>());
            return Results.Json(answer);
        }

        public static JsonObject Select(JsonObject item, string select)
        {
            if (string.IsNullOrEmpty(select))
            {
                return item;
            }
            var keep = select.Split(',').Select(s => s.Trim()).Append("@odata.type").Append("id").ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var name in item.Select(p => p.Key).ToList())
            {
                if (!keep.Contains(name))
                {
                    item.Remove(name);
                }
            }
            return item;
        }

        private static bool Searched(JsonObject item, string search)
        {
            if (string.IsNullOrEmpty(search))
            {
                return true;
            }
            var m = Regex.Match(search.Trim('"'), "^(\\w+):(.*)$");
            return m.Success && (item[m.Groups[1].Value]?.ToString() ?? "").Contains(m.Groups[2].Value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The OData filters the product sends: eq/ne/startswith/endswith on a property (a/b for nested), joined by and/or, and any(x:x eq 'v') / any(x:x/p eq 'v') on a list.</summary>
        public static bool Matches(JsonObject item, string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
            {
                return true;
            }
            var ors = Regex.Split(filter, "\\s+or\\s+", RegexOptions.IgnoreCase);
            if (ors.Length > 1)
            {
                return ors.Any(f => Matches(item, f));
            }
            var ands = Regex.Split(filter, "\\s+and\\s+", RegexOptions.IgnoreCase);
            if (ands.Length > 1)
            {
                return ands.All(f => Matches(item, f));
            }
            var f1 = filter.Trim().Trim('(', ')').Trim();
            var any = Regex.Match(f1, "^([\\w/]+)/any\\(\\w+:\\s*\\w+(/[\\w/]+)?\\s+eq\\s+(.+)\\)$");
            if (any.Success)
            {
                var list = Value(item, any.Groups[1].Value) as JsonArray;
                var wanted = Literal(any.Groups[3].Value);
                return list != null && list.Any(e => string.Equals(any.Groups[2].Success ? Value(e as JsonObject, any.Groups[2].Value.TrimStart('/'))?.ToString() : e?.ToString(), wanted, StringComparison.OrdinalIgnoreCase));
            }
            var call = Regex.Match(f1, "^(startswith|endswith)\\(([\\w/]+),\\s*(.+)\\)$", RegexOptions.IgnoreCase);
            if (call.Success)
            {
                var value = Value(item, call.Groups[2].Value)?.ToString() ?? "";
                var wanted = Literal(call.Groups[3].Value);
                return call.Groups[1].Value.ToLower() == "startswith" ? value.StartsWith(wanted, StringComparison.OrdinalIgnoreCase) : value.EndsWith(wanted, StringComparison.OrdinalIgnoreCase);
            }
            var compare = Regex.Match(f1, "^([\\w/$]+)\\s+(eq|ne|in)\\s*(.+)$", RegexOptions.IgnoreCase);
            if (compare.Success)
            {
                var value = Value(item, compare.Groups[1].Value);
                var text = value is JsonValue jv && jv.TryGetValue<bool>(out var b) ? (b ? "true" : "false") : value?.ToString();
                switch (compare.Groups[2].Value.ToLower())
                {
                    case "in":
                        return compare.Groups[3].Value.Trim('(', ')').Split(',').Any(v => string.Equals(Literal(v), text, StringComparison.OrdinalIgnoreCase));
                    case "ne":
                        return !string.Equals(Literal(compare.Groups[3].Value), text, StringComparison.OrdinalIgnoreCase);
                    default:
                        return string.Equals(Literal(compare.Groups[3].Value), text, StringComparison.OrdinalIgnoreCase);
                }
            }
            return true;
        }

        private static string Literal(string text)
        {
            text = text.Trim();
            return text == "null" ? null : text.Trim('\'').Replace("''", "'");
        }

        private static JsonNode Value(JsonObject item, string path)
        {
            JsonNode node = item;
            foreach (var part in path.Split('/'))
            {
                // list/$count: the number of the list's items (assignedLicenses/$count ne 0).
                node = part == "$count" && node is JsonArray list ? JsonValue.Create(list.Count) : (node as JsonObject)?[part];
            }
            return node;
        }

        private static async Task<IResult> Handle(HttpContext context, Directory directory, string path)
        {
            var tenant = TenantOf(context, directory);
            if (tenant == null)
            {
                return Unauthorized();
            }
            var body = await Body(context.Request) as JsonObject;
            var method = context.Request.Method;
            var segments = (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
            lock (directory.Sync)
            {
                if (segments.Count > 0 && segments[0] == "me")
                {
                    segments[0] = "users";
                    segments.Insert(1, (string)Tokens.Bearer(context)["oid"]);
                }
                if (segments.Count == 0 || !Collection(segments[0]))
                {
                    return Error(400, "BadRequest", "Resource not found for the segment '" + (segments.FirstOrDefault() ?? "") + "'.");
                }
                var collection = segments[0];
                if (collection == "organization")
                {
                    return Results.Json(new JsonObject { ["value"] = new JsonArray(Organization(tenant)) });
                }
                if (segments.Count == 1)
                {
                    return method == "POST" ? Add(tenant, collection, body) : List(context, collection, tenant[collection].OfType<JsonObject>());
                }
                if (segments.Count == 2 && segments[1] == "$count")
                {
                    if (context.Request.Headers["ConsistencyLevel"] != "eventual")
                    {
                        return Error(400, "Request_BadRequest", "$count is not currently supported.");
                    }
                    return Results.Text(tenant[collection].OfType<JsonObject>().Count(i => Matches(i, context.Request.Query["$filter"])).ToString());
                }
                var item = tenant.Find(collection, segments[1]);
                if (item == null)
                {
                    return NotFound(segments[1]);
                }
                if (segments.Count == 2)
                {
                    switch (method)
                    {
                        case "PATCH":
                            foreach (var property in body ?? new JsonObject())
                            {
                                if (property.Key.EndsWith("@odata.bind"))
                                {
                                    // members@odata.bind / owners@odata.bind add links, as POST {list}/$ref does.
                                    var list = property.Key.Split('@')[0];
                                    item[list] ??= new JsonArray();
                                    foreach (var added in Links(body, property.Key).Where(l => !item[list].AsArray().Any(e => (string)e == (string)l)))
                                    {
                                        item[list].AsArray().Add(added);
                                    }
                                    continue;
                                }
                                item[property.Key] = property.Value?.DeepClone();
                            }
                            return Results.NoContent();
                        case "DELETE":
                            tenant[collection].Remove(item);
                            item["deletedDateTime"] = DateTime.UtcNow.ToString("o");
                            item["@odata.type"] = "#microsoft.graph." + Types[collection];
                            tenant["deletedItems"].Add(item);
                            foreach (var group in tenant["groups"].OfType<JsonObject>())
                            {
                                Unlink(group, "members", (string)item["id"]);
                                Unlink(group, "owners", (string)item["id"]);
                            }
                            return Results.NoContent();
                        default:
                            return Results.Json(Select(Shape(collection, item), context.Request.Query["$select"]));
                    }
                }
                return Navigate(context, tenant, collection, item, segments.Skip(2).ToList(), body);
            }
        }

        private static bool Collection(string name)
        {
            return Types.ContainsKey(name) || name == "organization";
        }

        private static JsonObject Organization(Tenant tenant)
        {
            var domains = new JsonArray(tenant["domains"].OfType<JsonObject>().Select(d => (JsonNode)new JsonObject
            {
                ["name"] = (string)d["id"], ["isDefault"] = (bool?)d["isDefault"] ?? false, ["isInitial"] = (bool?)d["isInitial"] ?? false,
                ["capabilities"] = "Email, OfficeCommunicationsOnline", ["type"] = "Managed"
            }).ToArray());
            var organization = new JsonObject
            {
                ["@odata.type"] = "#microsoft.graph.organization", ["id"] = tenant.Id, ["displayName"] = (string)tenant.Data["displayName"],
                ["tenantType"] = "AAD", ["countryLetterCode"] = (string)tenant.Data["countryLetterCode"], ["createdDateTime"] = (string)tenant.Data["createdDateTime"],
                ["verifiedDomains"] = domains, ["assignedPlans"] = new JsonArray(), ["technicalNotificationMails"] = new JsonArray()
            };
            // The other properties that the product reads (TenantDetail), from the seed's tenant when it has them.
            foreach (var name in new[] { "city", "country", "street", "state", "postalCode", "preferredLanguage", "defaultUsageLocation", "businessPhones", "marketingNotificationEmails",
                "securityComplianceNotificationMails", "securityComplianceNotificationPhones", "provisionedPlans", "onPremisesLastSyncDateTime", "onPremisesSyncEnabled",
                "isMultipleDataLocationsForServicesEnabled", "partnerTenantType", "privacyProfile", "directorySizeQuota" })
            {
                organization[name] = tenant.Data[name]?.DeepClone();
            }
            return organization;
        }

        private static IResult Add(Tenant tenant, string collection, JsonObject body)
        {
            if (body == null)
            {
                return Error(400, "Request_BadRequest", "Empty Payload. JSON content expected.");
            }
            var item = (JsonObject)body.DeepClone();
            if (collection == "users")
            {
                var upn = (string)item["userPrincipalName"];
                if (string.IsNullOrEmpty(upn) || string.IsNullOrEmpty((string)item["displayName"]))
                {
                    return Error(400, "Request_BadRequest", "Invalid value specified for property 'userPrincipalName' of resource 'User'.");
                }
                var domain = upn.Substring(upn.IndexOf('@') + 1);
                if (!tenant["domains"].Any(d => string.Equals((string)d["id"], domain, StringComparison.OrdinalIgnoreCase)))
                {
                    return Error(400, "Request_BadRequest", "The domain portion of the userPrincipalName property is invalid. You must use one of the verified domain names in your organization.");
                }
                if (tenant.Find("users", upn) != null)
                {
                    return Error(400, "Request_BadRequest", "Another object with the same value for property userPrincipalName already exists.");
                }
                item["password"] = (string)item["passwordProfile"]?["password"];
                item.Remove("passwordProfile");
                item["assignedLicenses"] ??= new JsonArray();
                item["userType"] ??= "Member";
            }
            if (collection == "groups")
            {
                item["members"] = new JsonArray(Links(item, "members@odata.bind"));
                item["owners"] = new JsonArray(Links(item, "owners@odata.bind"));
                item.Remove("members@odata.bind");
                item.Remove("owners@odata.bind");
                if ((bool?)item["mailEnabled"] == true && item["mail"] == null)
                {
                    item["mail"] = (string)item["mailNickname"] + "@" + tenant.DefaultDomain;
                }
            }
            if (collection == "applications")
            {
                item["appId"] = Guid.NewGuid().ToString();
                item["passwordCredentials"] ??= new JsonArray();
            }
            item["id"] = Guid.NewGuid().ToString();
            item["createdDateTime"] = DateTime.UtcNow.ToString("o");
            tenant[collection].Add(item);
            return Results.Json(Shape(collection, item), statusCode: 201);
        }

        private static JsonNode[] Links(JsonObject item, string property)
        {
            return (item[property] as JsonArray ?? new JsonArray()).Select(l => (JsonNode)JsonValue.Create(l.ToString().Substring(l.ToString().LastIndexOf('/') + 1))).ToArray();
        }

        private static void Unlink(JsonObject group, string list, string id)
        {
            var links = group[list] as JsonArray;
            var link = links?.FirstOrDefault(l => (string)l == id);
            if (link != null)
            {
                links.Remove(link);
            }
        }

        /// <summary>members, owners, memberOf and transitiveMemberOf of an object, and the $ref links that add and remove members and owners.</summary>
        private static IResult Navigate(HttpContext context, Tenant tenant, string collection, JsonObject item, List<string> rest, JsonObject body)
        {
            var id = (string)item["id"];
            switch (rest[0])
            {
                case "members":
                case "owners":
                    if (item[rest[0]] is not JsonArray links)
                    {
                        links = new JsonArray();
                        item[rest[0]] = links;
                    }
                    if (rest.Count == 2 && rest[1] == "$ref" && context.Request.Method == "POST")
                    {
                        var added = body?["@odata.id"]?.ToString() ?? "";
                        var addedId = added.Substring(added.LastIndexOf('/') + 1);
                        if (tenant.FindObject(addedId).item == null)
                        {
                            return NotFound(addedId);
                        }
                        if (links.Any(l => (string)l == addedId))
                        {
                            return Error(400, "Request_BadRequest", "One or more added object references already exist for the following modified properties: '" + rest[0] + "'.");
                        }
                        links.Add(addedId);
                        return Results.NoContent();
                    }
                    if (rest.Count == 3 && rest[2] == "$ref" && context.Request.Method == "DELETE")
                    {
                        if (!links.Any(l => (string)l == rest[1]))
                        {
                            return NotFound(rest[1]);
                        }
                        Unlink(item, rest[0], rest[1]);
                        return Results.NoContent();
                    }
                    var objects = links.Select(l => tenant.FindObject((string)l)).Where(o => o.item != null)
                        .Where(o => rest.Count != 2 || !rest[1].StartsWith("microsoft.graph.") || Types[o.collection] == rest[1].Substring(16)).Select(o => Shape(o.collection, o.item));
                    return List(context, null, objects);
                case "memberOf":
                case "transitiveMemberOf":
                    var groups = new[] { "groups", "directoryRoles" }.SelectMany(c => tenant[c].OfType<JsonObject>().Where(g => (g["members"] as JsonArray)?.Any(l => (string)l == id) == true).Select(g => Shape(c, g)));
                    return List(context, null, groups);
                default:
                    return Error(400, "BadRequest", "Resource not found for the segment '" + rest[0] + "'.");
            }
        }
    }
}
