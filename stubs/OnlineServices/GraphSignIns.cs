// Stand-in for Microsoft Graph's sign-in log and risk detections (auditLogs/signIns and
// identityProtection/riskDetections, v1.0 and beta): a sign-in record for each sign-in that this program's Microsoft
// sign-in and vendor auth relay issue (an account chosen on a sign-in page or a password grant: interactive; a refresh
// token: non-interactive; an application's client credentials: service principal), kept in the tenant's "signIns" beside
// any the seed holds, and the tenant's "riskDetections" of the seed. Lists are newest first, filtered by
// signInEventTypes/any(…), by ranges (createdDateTime ge … and … lt …) and by plain comparisons, and paged by $top
// (1000 by default) with @odata.nextLink.
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace OnlineServices
{
    public static class GraphSignIns
    {
        private const string GraphResource = "00000003-0000-0000-c000-000000000000";

        public static void Map(WebApplication app, Directory directory)
        {
            app.Use(async (context, next) => await Observe(context, next, directory));
            var graph = Graph.Group(app);
            foreach (var version in new[] { "v1.0", "beta" })
            {
                graph.MapGet("/" + version + "/auditLogs/signIns", (HttpContext c) => List(c, directory, "signIns", "createdDateTime"));
                graph.MapGet("/" + version + "/identityProtection/riskDetections", (HttpContext c) => List(c, directory, "riskDetections", "lastUpdatedDateTime"));
            }
        }

        /// <summary>Records the sign-ins of the sign-in page and of the token endpoint as they are answered.</summary>
        private static async Task Observe(HttpContext context, Func<Task> next, Directory directory)
        {
            var path = context.Request.Path.Value ?? "";
            var login = context.Request.Host.Host.StartsWith("login.", StringComparison.OrdinalIgnoreCase) && context.Request.Method == "POST" && Regex.IsMatch(path, "/oauth2/(v2\\.0/)?(token|authorize)$");
            var relay = path.EndsWith("/authhost/auth/handler") || path.EndsWith("/authhost/auth/refreshToken");
            if (!login && !relay)
            {
                await next();
                return;
            }
            var original = context.Response.Body;
            using var buffer = new MemoryStream();
            context.Response.Body = buffer;
            try
            {
                await next();
            }
            finally
            {
                context.Response.Body = original;
                buffer.Position = 0;
                await buffer.CopyToAsync(original);
            }
            var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
            JsonObject claims = null;
            string kind = null, client = null;
            if ((path.EndsWith("/authorize") || path.EndsWith("/handler")) && context.Response.StatusCode == 302)
            {
                var code = Regex.Match(context.Response.Headers.Location.ToString(), "[?&]code=([^&]+)");
                claims = code.Success ? Tokens.Read(Uri.UnescapeDataString(code.Groups[1].Value)) : null;
                (kind, client) = ("interactiveUser", "Browser");
            }
            else if (path.EndsWith("/refreshToken") && context.Response.StatusCode == 200)
            {
                var answer = JsonNode.Parse(Encoding.UTF8.GetString(buffer.ToArray())) as JsonObject;
                claims = answer?["authResult"] is JsonValue result ? Tokens.Read((string)JsonNode.Parse((string)result)?["accessToken"]) : null;
                (kind, client) = ("nonInteractiveUser", "Browser");
            }
            else if (path.EndsWith("/token") && context.Response.StatusCode == 200 && form != null)
            {
                var answer = JsonNode.Parse(Encoding.UTF8.GetString(buffer.ToArray())) as JsonObject;
                claims = Tokens.Read((string)answer?["access_token"]);
                (kind, client) = (string)form["grant_type"] switch
                {
                    "password" => ("interactiveUser", "Mobile Apps and Desktop clients"),
                    "refresh_token" => ("nonInteractiveUser", "Mobile Apps and Desktop clients"),
                    "client_credentials" => ("servicePrincipal", null),
                    _ => (null, null)
                };
            }
            if (claims == null || kind == null)
            {
                return;
            }
            lock (directory.Sync)
            {
                var tenant = directory.Find((string)claims["tid"]);
                var (_, application) = directory.FindApplication((string)claims["appid"]);
                if (tenant == null)
                {
                    return;
                }
                var user = tenant.Find("users", (string)claims["oid"]);
                tenant["signIns"].Add(Record(tenant, kind == "servicePrincipal" ? null : user, (string)claims["appid"], (string)application?["displayName"], kind, client, context));
            }
        }

        private static JsonObject Record(Tenant tenant, JsonObject user, string appId, string appName, string kind, string client, HttpContext context)
        {
            var agent = context.Request.Headers.UserAgent.ToString();
            return new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(), ["createdDateTime"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ"),
                ["userDisplayName"] = (string)user?["displayName"], ["userPrincipalName"] = (string)user?["userPrincipalName"], ["userId"] = (string)user?["id"] ?? "",
                ["userType"] = user == null ? null : ((string)user["userType"] ?? "Member").ToLowerInvariant(),
                ["appId"] = appId, ["appDisplayName"] = appName, ["appOwnerTenantId"] = tenant.Id,
                ["ipAddress"] = context.Connection.RemoteIpAddress?.ToString(), ["clientAppUsed"] = client, ["userAgent"] = agent,
                ["correlationId"] = Guid.NewGuid().ToString(), ["originalRequestId"] = Guid.NewGuid().ToString(),
                ["conditionalAccessStatus"] = "notApplied", ["isInteractive"] = kind == "interactiveUser",
                ["tokenIssuerName"] = "", ["tokenIssuerType"] = "AzureAD", ["processingTimeInMilliseconds"] = 0,
                ["riskDetail"] = "none", ["riskLevelAggregated"] = "none", ["riskLevelDuringSignIn"] = "none", ["riskState"] = "none",
                ["riskEventTypes"] = new JsonArray(), ["riskEventTypes_v2"] = new JsonArray(),
                ["resourceDisplayName"] = "Microsoft Graph", ["resourceId"] = GraphResource, ["resourceTenantId"] = tenant.Id, ["homeTenantId"] = tenant.Id,
                ["authenticationRequirement"] = "singleFactorAuthentication", ["authenticationMethodsUsed"] = new JsonArray(),
                ["signInEventTypes"] = new JsonArray(kind), ["servicePrincipalId"] = user == null ? appId : "", ["servicePrincipalName"] = user == null ? appName : null,
                ["status"] = new JsonObject { ["errorCode"] = 0, ["failureReason"] = "Other.", ["additionalDetails"] = null },
                ["deviceDetail"] = new JsonObject { ["deviceId"] = "", ["displayName"] = "", ["operatingSystem"] = "", ["browser"] = agent, ["isCompliant"] = false, ["isManaged"] = false, ["trustType"] = "" },
                ["location"] = new JsonObject { ["city"] = null, ["state"] = null, ["countryOrRegion"] = (string)tenant.Data["countryLetterCode"], ["geoCoordinates"] = new JsonObject() },
                ["appliedConditionalAccessPolicies"] = new JsonArray(), ["mfaDetail"] = new JsonObject { ["authMethod"] = null, ["authDetail"] = null }
            };
        }

        /// <summary>A page of a log, newest first, as the request's $filter and $top ask; $skiptoken is the offset of the next page.</summary>
        private static IResult List(HttpContext context, Directory directory, string log, string timeProperty)
        {
            var tenant = Graph.TenantOf(context, directory);
            if (tenant == null)
            {
                return Graph.Unauthorized();
            }
            var query = context.Request.Query;
            var filter = (string)query["$filter"] ?? "";
            var types = new List<string>();
            var any = Regex.Match(filter, "signInEventTypes/any\\(\\w+:(.*?)\\)\\s*(and|$)", RegexOptions.IgnoreCase);
            if (any.Success)
            {
                types.AddRange(Regex.Matches(any.Groups[1].Value, "'([^']*)'").Select(m => m.Groups[1].Value));
                filter = filter.Remove(any.Index, any.Length);
            }
            var ranges = Regex.Matches(filter, "(\\w+)\\s+(ge|gt|le|lt)\\s+([^\\s)]+)", RegexOptions.IgnoreCase).ToList();
            var rest = string.Join(" and ", Regex.Replace(filter, "(\\w+)\\s+(ge|gt|le|lt)\\s+([^\\s)]+)", "", RegexOptions.IgnoreCase)
                .Split(" and ").Select(f => f.Trim()).Where(f => f.Length > 0));
            lock (directory.Sync)
            {
                var items = tenant[log].OfType<JsonObject>()
                    .Where(i => types.Count == 0 || (i["signInEventTypes"] as JsonArray ?? new JsonArray("interactiveUser")).Any(t => types.Contains((string)t, StringComparer.OrdinalIgnoreCase)))
                    .Where(i => ranges.All(r => InRange(i, r.Groups[1].Value, r.Groups[2].Value.ToLowerInvariant(), r.Groups[3].Value)))
                    .Where(i => Graph.Matches(i, rest))
                    .OrderByDescending(i => (string)i[timeProperty], StringComparer.Ordinal).ToList();
                var skip = int.TryParse(query["$skiptoken"], out var s) ? s : 0;
                var top = int.TryParse(query["$top"], out var t) ? t : 1000;
                var answer = new JsonObject { ["@odata.context"] = "https://" + Graph.Host + "/" + context.Request.Path.Value.Split('/')[1] + "/$metadata#" + log };
                if (skip + top < items.Count)
                {
                    var others = string.Join("&", query.Where(q => q.Key != "$skiptoken").Select(q => q.Key + "=" + Uri.EscapeDataString(q.Value)));
                    answer["@odata.nextLink"] = "https://" + Graph.Host + context.Request.Path + "?" + others + (others.Length > 0 ? "&" : "") + "$skiptoken=" + (skip + top);
                }
                answer["value"] = new JsonArray(items.Skip(skip).Take(top).Select(i => (JsonNode)Graph.Select((JsonObject)i.DeepClone(), query["$select"])).ToArray());
                return Results.Json(answer);
            }
        }

        private static bool InRange(JsonObject item, string property, string op, string bound)
        {
            if (!DateTime.TryParse((string)item[property], null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var value) ||
                !DateTime.TryParse(bound.Trim('\''), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var limit))
            {
                return false;
            }
            return op switch { "ge" => value >= limit, "gt" => value > limit, "le" => value <= limit, _ => value < limit };
        }
    }
}
