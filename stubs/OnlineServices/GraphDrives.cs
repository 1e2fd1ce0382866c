// Stand-in for Microsoft Graph's drives of SharePoint sites and OneDrives (graph.microsoft.com, v1.0 and beta), the
// paths of SiteItemManagement and SiteItemPermissionManagement (and their OneDrive forms): an item's web URL read
// through shares/{u!...}/site and /driveItem; a drive's items read, made (a folder under children, a file through an
// upload session), renamed, moved and deleted; an item's sharing links made (createLink), read (its permissions,
// shares/{u!...}/permission), granted to and revoked from people, their expiry changed and deleted.
// The Graph drives are this program's own store (the tenant's "drives"): a site and its drive are computed from the URL
// the request names (the host of the tenant's root site or its -my host; /sites/x, /teams/x, or /personal/x of a user
// of the directory, by the user principal name with '@' and '.' as '_', as the product forms it; then the library's
// name), and made on first use. The CSOM stand-in lives in the server's process; the service has one store behind both,
// so each file it stores is recorded here too, through the stand-ins' own channel (not one of Graph's paths):
// POST /standins/shares/{u!url}/file?size=N, which adds the file, and its missing folders, to the drive of the URL.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace OnlineServices
{
    public static class GraphDrives
    {
        private static readonly string[] LinkTypes = { "view", "edit", "review", "embed", "blocksDownload", "createOnly" };

        public static void Map(WebApplication app, Directory directory)
        {
            var graph = Graph.Group(app);
            foreach (var version in new[] { "v1.0", "beta" })
            {
                var v = "/" + version;
                graph.MapGet(v + "/shares/{share}/site", (HttpContext c, string share) => Graph.Read(c, directory, t => Shared(t, share) is { } d ? Results.Json(Site(d.drive)) : NotFound()));
                graph.MapGet(v + "/shares/{share}/driveItem", (HttpContext c, string share) => Graph.Read(c, directory, t =>
                    Shared(t, share) is { } d && d.item != null ? Results.Json(Shape(d.drive, d.item)) : NotFound()));
                graph.MapGet(v + "/shares/{share}/permission", (HttpContext c, string share) => Graph.Read(c, directory, t =>
                    Link(t, share) is { } l ? Results.Json(Permission(l.permission)) : NotFound()));
                graph.MapPost(v + "/shares/{share}/permission/grant", (Func<HttpContext, string, Task<IResult>>)((c, share) => Graph.WithBody(c, directory, (t, b) =>
                {
                    if (Link(t, share) is not { } l)
                    {
                        return NotFound();
                    }
                    return Grant(t, l.permission, b["recipients"]) ?? Results.Json(new JsonObject { ["value"] = new JsonArray(Permission(l.permission)) });
                })));
                graph.MapMethods(v + "/sites/{site}/drives/{drive}/{**rest}", new[] { "GET", "POST", "PATCH", "PUT", "DELETE" },
                    (Func<HttpContext, string, string, string, Task<IResult>>)((c, site, drive, rest) => Drive(c, directory, drive, rest)));
            }
            graph.MapPost("/standins/shares/{share}/file", (string share, long size) =>
            {
                lock (directory.Sync)
                {
                    return directory.Tenants.Select(t => Shared(t, share)).FirstOrDefault(s => s != null) is { } shared ? Record(shared.drive, shared.item, share, size) : NotFound();
                }
            });
        }

        private static IResult NotFound()
        {
            return Graph.Error(404, "itemNotFound", "The resource could not be found.");
        }

        private static IResult Invalid(string message)
        {
            return Graph.Error(400, "invalidRequest", message);
        }

        /// <summary>The drive and item (null when the path under the drive is missing) of a shared web URL, or null.</summary>
        private static (JsonObject drive, JsonObject item)? Shared(Tenant tenant, string share)
        {
            var url = Decode(share);
            if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return null;
            }
            var host = (string)tenant["sites"].FirstOrDefault(s => s["root"] != null)?["siteCollection"]?["hostname"] ?? "";
            var my = host.Contains('.') ? host.Insert(host.IndexOf('.'), "-my") : host;
            var parts = Uri.UnescapeDataString(uri.AbsolutePath).Split('/', StringSplitOptions.RemoveEmptyEntries);
            var personal = parts.Length >= 2 && parts[0].Equals("personal", StringComparison.OrdinalIgnoreCase);
            var skip = parts.Length >= 2 && new[] { "sites", "teams", "personal" }.Contains(parts[0].ToLower()) ? 2 : 0;
            if (!uri.Host.Equals(personal ? my : host, StringComparison.OrdinalIgnoreCase)
                || personal && !tenant["users"].Any(u => ((string)u["userPrincipalName"] ?? "").Replace('@', '_').Replace('.', '_').Equals(parts[1], StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }
            var name = parts.Length > skip ? parts[skip] : personal ? "Documents" : "Shared Documents";
            var webUrl = "https://" + uri.Host.ToLower() + string.Concat(parts.Take(skip).Select(p => "/" + p)) + "/" + name;
            var drive = tenant["drives"].OfType<JsonObject>().FirstOrDefault(d => ((string)d["webUrl"]).Equals(webUrl, StringComparison.OrdinalIgnoreCase));
            if (drive == null)
            {
                var site = uri.Host.ToLower() + "," + Hash(webUrl.Substring(0, webUrl.Length - name.Length - 1)) + "," + Hash(webUrl.Substring(0, webUrl.Length - name.Length) + "web");
                var root = new JsonObject { ["id"] = NewId(), ["name"] = "root", ["root"] = new JsonObject(), ["folder"] = new JsonObject(), ["createdDateTime"] = Now() };
                drive = new JsonObject
                {
                    ["id"] = "b!" + Hash(webUrl).Replace("-", ""), ["name"] = name, ["webUrl"] = webUrl, ["driveType"] = personal ? "business" : "documentLibrary",
                    ["siteId"] = site, ["items"] = new JsonArray(root), ["uploads"] = new JsonArray()
                };
                tenant["drives"].Add(drive);
            }
            var item = Root(drive);
            foreach (var part in parts.Skip(skip + 1))
            {
                item = Children(drive, item).FirstOrDefault(i => ((string)i["name"]).Equals(part, StringComparison.OrdinalIgnoreCase));
                if (item == null)
                {
                    break;
                }
            }
            return (drive, item);
        }

        /// <summary>Records the file of a shared web URL (the stand-ins' own channel): adds it and its missing folders, or sets its size.</summary>
        private static IResult Record(JsonObject drive, JsonObject item, string share, long size)
        {
            var path = Uri.UnescapeDataString(new Uri(Decode(share)).AbsolutePath).Substring(Uri.UnescapeDataString(new Uri((string)drive["webUrl"]).AbsolutePath).Length);
            var names = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var parent = Root(drive);
            foreach (var name in names.SkipLast(1))
            {
                parent = Children(drive, parent).FirstOrDefault(i => ((string)i["name"]).Equals(name, StringComparison.OrdinalIgnoreCase)) ?? Add(drive, parent, name, new JsonObject(), 0);
            }
            item ??= Add(drive, parent, names.Last(), null, size);
            item["size"] = size;
            item["lastModifiedDateTime"] = Now();
            return Results.Json(Shape(drive, item));
        }

        /// <summary>The sharing link of a shared link URL (u!...) with its item and drive, or null.</summary>
        private static (JsonObject drive, JsonObject item, JsonObject permission)? Link(Tenant tenant, string share)
        {
            var url = Decode(share);
            foreach (var drive in tenant["drives"].OfType<JsonObject>())
            {
                foreach (var item in drive["items"].AsArray().OfType<JsonObject>())
                {
                    var link = item["permissions"]?.AsArray().OfType<JsonObject>().FirstOrDefault(p => (string)p["link"]?["webUrl"] == url);
                    if (link != null)
                    {
                        return (drive, item, link);
                    }
                }
            }
            return null;
        }

        private static async Task<IResult> Drive(HttpContext context, Directory directory, string driveId, string rest)
        {
            var method = context.Request.Method;
            byte[] bytes = null;
            JsonObject body = null;
            if (method == "PUT")
            {
                using var buffer = new MemoryStream();
                await context.Request.Body.CopyToAsync(buffer);
                bytes = buffer.ToArray();
            }
            else
            {
                body = await Graph.Body(context.Request) as JsonObject;
            }
            body ??= new JsonObject();
            return Graph.Read(context, directory, tenant =>
            {
                var drive = tenant["drives"].OfType<JsonObject>().FirstOrDefault(d => (string)d["id"] == driveId);
                if (drive == null)
                {
                    return NotFound();
                }
                var parts = (rest ?? "").Split('/');
                if (parts[0] == "uploads" && parts.Length == 2 && method == "PUT")
                {
                    return Upload(drive, parts[1], context.Request.Headers.ContentRange, bytes);
                }
                // root, root:/a/b (a path under the root) or items/{id}[/...]; an item id with ":/name:/createUploadSession".
                JsonObject item;
                var at = 2;
                string upload = null;
                if (parts[0].StartsWith("root"))
                {
                    item = Root(drive);
                    foreach (var name in parts.Skip(1).Where(p => p.Length > 0).Select(p => p.TrimEnd(':')))
                    {
                        item = item == null ? null : Children(drive, item).FirstOrDefault(i => ((string)i["name"]).Equals(name, StringComparison.OrdinalIgnoreCase));
                    }
                    at = parts.Length;
                }
                else
                {
                    item = parts[0] == "items" && parts.Length > 1 ? Item(drive, parts[1].TrimEnd(':')) : null;
                    if (parts.Length > 2 && parts[1].EndsWith(':'))
                    {
                        upload = parts[2].TrimEnd(':');
                        at = 3;
                    }
                }
                if (item == null)
                {
                    return NotFound();
                }
                var next = parts.Skip(at).ToArray();
                switch (method, next.Length > 0 ? next[0] : "")
                {
                    case ("GET", ""):
                        return Results.Json(Shape(drive, item));
                    case ("PATCH", ""):
                        return Update(drive, item, body);
                    case ("DELETE", ""):
                        if (item["root"] != null)
                        {
                            return Graph.Error(403, "accessDenied", "The root folder of a drive can't be deleted.");
                        }
                        var gone = Below(drive, item).Append(item).ToList();
                        foreach (var i in gone)
                        {
                            drive["items"].AsArray().Remove(i);
                        }
                        return Results.NoContent();
                    case ("POST", "children"):
                        if (item["folder"] == null)
                        {
                            return Invalid("The parent item is not a folder.");
                        }
                        return Add(drive, item, (string)body["name"], body["folder"] != null ? new JsonObject() : null, 0) is { } made ? Results.Json(Shape(drive, made), statusCode: 201) : Conflict();
                    case ("POST", "createUploadSession"):
                        return Session(drive, item, upload ?? (string)body["name"]);
                    case ("POST", "createLink"):
                        return CreateLink(tenant, drive, item, body);
                    case (_, "permissions"):
                        return Permissions(tenant, item, method, next.Skip(1).ToArray(), body);
                }
                return Invalid("Unsupported request: " + method + " " + rest);
            });
        }

        private static IResult Conflict()
        {
            return Graph.Error(409, "nameAlreadyExists", "The specified item name already exists.");
        }

        private static IResult Update(JsonObject drive, JsonObject item, JsonObject body)
        {
            var parent = item;
            if (body["parentReference"]?["id"] is JsonNode to)
            {
                if (body["parentReference"]["driveId"] is JsonNode d && (string)d != (string)drive["id"])
                {
                    return Invalid("Moving an item to another drive is not supported.");
                }
                parent = Item(drive, (string)to);
                if (parent == null || parent["folder"] == null || Below(drive, item).Append(item).Contains(parent))
                {
                    return Invalid("The destination of the move is not a folder the item can go to.");
                }
            }
            else
            {
                parent = Item(drive, (string)item["parentId"]);
            }
            var name = (string)body["name"] ?? (string)item["name"];
            if (Children(drive, parent).Any(i => i != item && ((string)i["name"]).Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                return Conflict();
            }
            item["name"] = name;
            item["parentId"] = (string)parent["id"];
            item["lastModifiedDateTime"] = Now();
            return Results.Json(Shape(drive, item));
        }

        private static IResult Session(JsonObject drive, JsonObject folder, string name)
        {
            if (folder["folder"] == null || string.IsNullOrEmpty(name))
            {
                return Invalid("An upload session needs a folder and a file name.");
            }
            var id = NewId();
            drive["uploads"].AsArray().Add(new JsonObject { ["id"] = id, ["parentId"] = (string)folder["id"], ["name"] = name, ["received"] = 0L });
            return Results.Json(new JsonObject
            {
                ["uploadUrl"] = "https://" + Graph.Host + "/beta/sites/" + drive["siteId"] + "/drives/" + drive["id"] + "/uploads/" + id,
                ["expirationDateTime"] = DateTime.UtcNow.AddDays(1).ToString("o"), ["nextExpectedRanges"] = new JsonArray("0-")
            });
        }

        /// <summary>A chunk of an upload session (Content-Range bytes a-b/total); the last one makes (or replaces) the file.</summary>
        private static IResult Upload(JsonObject drive, string id, string range, byte[] bytes)
        {
            var session = drive["uploads"].AsArray().OfType<JsonObject>().FirstOrDefault(s => (string)s["id"] == id);
            var m = System.Text.RegularExpressions.Regex.Match(range ?? "", "^bytes (\\d+)-(\\d+)/(\\d+)$");
            if (session == null)
            {
                return NotFound();
            }
            if (!m.Success || long.Parse(m.Groups[1].Value) != (long)session["received"] || long.Parse(m.Groups[2].Value) - long.Parse(m.Groups[1].Value) + 1 != bytes.Length)
            {
                return Graph.Error(416, "invalidRange", "The Content-Range header doesn't match the bytes expected next.");
            }
            var received = long.Parse(m.Groups[2].Value) + 1;
            session["received"] = received;
            if (received < long.Parse(m.Groups[3].Value))
            {
                return Results.Json(new JsonObject { ["expirationDateTime"] = DateTime.UtcNow.AddDays(1).ToString("o"), ["nextExpectedRanges"] = new JsonArray(received + "-") }, statusCode: 202);
            }
            drive["uploads"].AsArray().Remove(session);
            var parent = Item(drive, (string)session["parentId"]);
            var old = Children(drive, parent).FirstOrDefault(i => ((string)i["name"]).Equals((string)session["name"], StringComparison.OrdinalIgnoreCase));
            if (old?["folder"] != null)
            {
                return Conflict();
            }
            if (old != null)
            {
                old["size"] = received;
                old["lastModifiedDateTime"] = Now();
                return Results.Json(Shape(drive, old));
            }
            return Results.Json(Shape(drive, Add(drive, parent, (string)session["name"], null, received)), statusCode: 201);
        }

        private static IResult CreateLink(Tenant tenant, JsonObject drive, JsonObject item, JsonObject body)
        {
            var scope = new[] { "anonymous", "organization", "users" }.FirstOrDefault(s => s.Equals((string)body["scope"], StringComparison.OrdinalIgnoreCase));
            var type = LinkTypes.FirstOrDefault(s => s.Equals((string)body["type"], StringComparison.OrdinalIgnoreCase));
            if (scope == null || type == null)
            {
                return Invalid("Invalid value for the link's " + (scope == null ? "scope" : "type") + ".");
            }
            var permissions = item["permissions"] as JsonArray ?? (JsonArray)(item["permissions"] = new JsonArray());
            var existing = scope == "users" ? null : permissions.OfType<JsonObject>().FirstOrDefault(p => (string)p["link"]?["scope"] == scope && (string)p["link"]?["type"] == type);
            if (existing != null)
            {
                return Results.Json(Permission(existing));
            }
            var host = new Uri((string)drive["webUrl"]).Host;
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(18)).Replace('+', '-').Replace('/', '_');
            var permission = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(), ["roles"] = new JsonArray(type == "edit" ? "write" : "read"), ["grantedToIdentitiesV2"] = new JsonArray(),
                ["link"] = new JsonObject { ["scope"] = scope, ["type"] = type, ["webUrl"] = "https://" + host + "/:" + (item["folder"] != null ? "f" : "u") + ":/" + ((string)drive["driveType"] == "business" ? "g" : "s") + "/" + token, ["preventsDownload"] = type == "blocksDownload" },
                ["hasPassword"] = scope == "anonymous" && !string.IsNullOrEmpty((string)body["password"])
            };
            if (scope == "anonymous" && body["expirationDateTime"] is JsonNode expiry && DateTimeOffset.TryParse((string)expiry, out var at) && at.Year > 1)
            {
                permission["expirationDateTime"] = at.UtcDateTime.ToString("o");
            }
            if (scope == "users" && Grant(tenant, permission, body["recipients"]) is { } refused)
            {
                return refused;
            }
            permissions.Add(permission);
            return Results.Json(Permission(permission), statusCode: 201);
        }

        /// <summary>Adds the recipients ({email}) to a link's people; null when done, else the refusal (a recipient who is no user of the directory).</summary>
        private static IResult Grant(Tenant tenant, JsonObject permission, JsonNode recipients)
        {
            var users = new List<JsonObject>();
            foreach (var email in (recipients as JsonArray ?? new JsonArray()).Select(r => (string)r?["email"]))
            {
                var user = tenant.Find("users", email);
                if (user == null)
                {
                    return Invalid("The recipient '" + email + "' could not be resolved to a user.");
                }
                users.Add(user);
            }
            var granted = permission["grantedToIdentitiesV2"].AsArray();
            foreach (var user in users.Where(u => !granted.Any(g => (string)g["user"]["id"] == (string)u["id"])))
            {
                granted.Add(new JsonObject { ["user"] = new JsonObject { ["id"] = (string)user["id"], ["displayName"] = (string)user["displayName"], ["email"] = (string)user["userPrincipalName"] } });
            }
            return null;
        }

        private static IResult Permissions(Tenant tenant, JsonObject item, string method, string[] rest, JsonObject body)
        {
            var permissions = item["permissions"] as JsonArray ?? new JsonArray();
            if (rest.Length == 0)
            {
                return method == "GET" ? Results.Json(new JsonObject { ["value"] = new JsonArray(permissions.OfType<JsonObject>().Select(p => (JsonNode)Permission(p)).ToArray()) }) : Invalid("Unsupported request.");
            }
            var permission = permissions.OfType<JsonObject>().FirstOrDefault(p => (string)p["id"] == rest[0]);
            if (permission == null)
            {
                return NotFound();
            }
            switch (method, rest.Length > 1 ? rest[1] : "")
            {
                case ("GET", ""):
                    return Results.Json(Permission(permission));
                case ("DELETE", ""):
                    permissions.Remove(permission);
                    return Results.NoContent();
                case ("PATCH", ""):
                    if (body["expirationDateTime"] != null)
                    {
                        if ((string)permission["link"]?["scope"] != "anonymous")
                        {
                            return Invalid("Only an anonymous link has an expiration date.");
                        }
                        permission["expirationDateTime"] = DateTimeOffset.Parse((string)body["expirationDateTime"]).UtcDateTime.ToString("o");
                    }
                    if (body["roles"] is JsonArray roles)
                    {
                        permission["roles"] = roles.DeepClone();
                    }
                    return Results.Json(Permission(permission));
                case ("POST", "revokeGrants"):
                    var emails = (body["grantees"] as JsonArray ?? new JsonArray()).Select(g => (string)g?["email"]).ToList();
                    var granted = permission["grantedToIdentitiesV2"].AsArray();
                    foreach (var g in granted.Where(g => emails.Contains((string)g["user"]["email"], StringComparer.OrdinalIgnoreCase)).ToList())
                    {
                        granted.Remove(g);
                    }
                    return Results.Json(Permission(permission));
            }
            return Invalid("Unsupported request.");
        }

        private static JsonObject Add(JsonObject drive, JsonObject parent, string name, JsonObject folder, long size)
        {
            if (string.IsNullOrWhiteSpace(name) || Children(drive, parent).Any(i => ((string)i["name"]).Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }
            var item = new JsonObject { ["id"] = NewId(), ["name"] = name, ["parentId"] = (string)parent["id"], ["createdDateTime"] = Now(), ["lastModifiedDateTime"] = Now(), ["size"] = size };
            item[folder != null ? "folder" : "file"] = folder ?? new JsonObject { ["mimeType"] = "application/octet-stream" };
            drive["items"].AsArray().Add(item);
            return item;
        }

        /// <summary>An item as Graph answers it: its web URL and parent reference (with the path under the drive's root) computed.</summary>
        private static JsonObject Shape(JsonObject drive, JsonObject item)
        {
            var copy = (JsonObject)item.DeepClone();
            copy.Remove("permissions");
            copy.Remove("parentId");
            var path = Path(drive, item);
            copy["webUrl"] = Escape((string)drive["webUrl"] + path);
            if (copy["folder"] is JsonObject folder)
            {
                folder["childCount"] = Children(drive, item).Count();
            }
            var parent = Item(drive, (string)item["parentId"]);
            copy["parentReference"] = new JsonObject { ["driveId"] = (string)drive["id"], ["driveType"] = (string)drive["driveType"], ["siteId"] = (string)drive["siteId"] };
            if (parent != null)
            {
                copy["parentReference"]["id"] = (string)parent["id"];
                copy["parentReference"]["path"] = "/drives/" + drive["id"] + "/root:" + Path(drive, parent);
            }
            return copy;
        }

        private static JsonObject Site(JsonObject drive)
        {
            var url = (string)drive["webUrl"];
            return new JsonObject { ["id"] = (string)drive["siteId"], ["webUrl"] = Escape(url.Substring(0, url.LastIndexOf('/'))), ["siteCollection"] = new JsonObject { ["hostname"] = new Uri(url).Host } };
        }

        private static JsonObject Permission(JsonObject permission)
        {
            var copy = (JsonObject)permission.DeepClone();
            var granted = copy["grantedToIdentitiesV2"].AsArray();
            copy["grantedToIdentities"] = new JsonArray(granted.Select(g => (JsonNode)new JsonObject { ["user"] = g["user"].DeepClone() }).ToArray());
            return copy;
        }

        private static string Path(JsonObject drive, JsonObject item)
        {
            var path = "";
            for (var i = item; i != null && i["root"] == null; i = Item(drive, (string)i["parentId"]))
            {
                path = "/" + i["name"] + path;
            }
            return path;
        }

        private static string Escape(string url)
        {
            var uri = new Uri(url);
            return "https://" + uri.Host + string.Concat(Uri.UnescapeDataString(uri.AbsolutePath).Split('/', StringSplitOptions.RemoveEmptyEntries).Select(p => "/" + Uri.EscapeDataString(p)));
        }

        private static JsonObject Root(JsonObject drive) => drive["items"].AsArray().OfType<JsonObject>().First(i => i["root"] != null);

        private static JsonObject Item(JsonObject drive, string id) => drive["items"].AsArray().OfType<JsonObject>().FirstOrDefault(i => (string)i["id"] == id);

        private static IEnumerable<JsonObject> Children(JsonObject drive, JsonObject item) => drive["items"].AsArray().OfType<JsonObject>().Where(i => (string)i["parentId"] == (string)item["id"]);

        private static IEnumerable<JsonObject> Below(JsonObject drive, JsonObject item) => Children(drive, item).SelectMany(c => Below(drive, c).Append(c));

        /// <summary>The URL of a sharing token ("u!" and the URL in unpadded base64url), or null.</summary>
        private static string Decode(string share)
        {
            if (share == null || !share.StartsWith("u!"))
            {
                return null;
            }
            var text = share.Substring(2).Replace('-', '+').Replace('_', '/');
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=')));
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static string Hash(string text) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(text.ToLower()))).ToString();

        private static string NewId() => "01" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

        private static string Now() => DateTime.UtcNow.ToString("o");
    }
}
