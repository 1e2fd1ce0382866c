// Stand-in for the directories behind Microsoft's online services: one in-memory directory per tenant, seeded from
// a JSON file ({"tenants":[{"id", "displayName", "domains":[…], "users":[…], "groups":[…], …}]}), each collection
// an array of objects in the shape Microsoft Graph answers. What the product writes changes it; Save keeps it in a file
// of the seed's shape, which Load reads at the next start in the seed's place, as the services keep what they were told.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OnlineServices
{
    public class Directory
    {
        public readonly List<Tenant> Tenants = new List<Tenant>();

        /// <summary>Every read and write of the directory holds this lock.</summary>
        public readonly object Sync = new object();

        private byte[] saved;

        public static Directory Load(string path)
        {
            var directory = new Directory();
            var seed = JsonNode.Parse(File.ReadAllText(path));
            foreach (var tenant in seed["tenants"].AsArray())
            {
                directory.Tenants.Add(new Tenant(tenant.AsObject()));
            }
            directory.saved = directory.Text();
            return directory;
        }

        /// <summary>Writes the directory to a file (a new file, then renamed over it) when it changed since it was loaded or last written.</summary>
        public void Save(string path)
        {
            lock (Sync)
            {
                var text = Text();
                if (text.AsSpan().SequenceEqual(saved))
                {
                    return;
                }
                File.WriteAllBytes(path + ".new", text);
                File.Move(path + ".new", path, true);
                saved = text;
            }
        }

        /// <summary>The directory as JSON in the seed's shape.</summary>
        private byte[] Text()
        {
            using var buffer = new MemoryStream();
            using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
            {
                writer.WriteStartObject();
                writer.WriteStartArray("tenants");
                foreach (var tenant in Tenants)
                {
                    tenant.Data.WriteTo(writer);
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            return buffer.ToArray();
        }

        /// <summary>The tenant of an id or of one of its domain names, or null.</summary>
        public Tenant Find(string idOrDomain)
        {
            return Tenants.FirstOrDefault(t => string.Equals(t.Id, idOrDomain, StringComparison.OrdinalIgnoreCase)
                || t["domains"].Any(d => string.Equals((string)d["id"], idOrDomain, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>The tenant and user of a sign-in name (user principal name or mail), or nulls.</summary>
        public (Tenant tenant, JsonObject user) FindUser(string name)
        {
            foreach (var tenant in Tenants)
            {
                var user = tenant.Find("users", name);
                if (user != null)
                {
                    return (tenant, user);
                }
            }
            return (null, null);
        }

        /// <summary>The application registration of a client id, in whichever tenant holds it, or nulls.</summary>
        public (Tenant tenant, JsonObject app) FindApplication(string appId)
        {
            foreach (var tenant in Tenants)
            {
                var app = tenant["applications"].OfType<JsonObject>().FirstOrDefault(a => string.Equals((string)a["appId"], appId, StringComparison.OrdinalIgnoreCase));
                if (app != null)
                {
                    return (tenant, app);
                }
            }
            return (null, null);
        }
    }

    public class Tenant
    {
        public readonly JsonObject Data;

        public Tenant(JsonObject data)
        {
            Data = data;
        }

        public string Id => (string)Data["id"];

        public string DefaultDomain => (string)this["domains"].FirstOrDefault(d => (bool?)d["isDefault"] == true)?["id"] ?? (string)this["domains"].FirstOrDefault()?["id"];

        /// <summary>A collection of the directory by name ("users", "groups", …), made empty when the seed has none.</summary>
        public JsonArray this[string collection]
        {
            get
            {
                if (Data[collection] is not JsonArray items)
                {
                    items = new JsonArray();
                    Data[collection] = items;
                }
                return items;
            }
        }

        /// <summary>An object of a collection by id, or by user principal name, mail or app id, or null.</summary>
        public JsonObject Find(string collection, string key)
        {
            if (key == null)
            {
                return null;
            }
            return this[collection].OfType<JsonObject>().FirstOrDefault(o =>
                Same(o, "id", key) || Same(o, "userPrincipalName", key) || Same(o, "mail", key) || Same(o, "appId", key));
        }

        /// <summary>An object of any of the directory object collections by id, with the collection it is in.</summary>
        public (string collection, JsonObject item) FindObject(string id)
        {
            foreach (var collection in new[] { "users", "groups", "devices", "servicePrincipals", "contacts", "applications", "directoryRoles", "administrativeUnits" })
            {
                var item = this[collection].OfType<JsonObject>().FirstOrDefault(o => Same(o, "id", id));
                if (item != null)
                {
                    return (collection, item);
                }
            }
            return (null, null);
        }

        private static bool Same(JsonObject item, string property, string value)
        {
            return item[property] is JsonValue v && v.TryGetValue<string>(out var s) && string.Equals(s, value, StringComparison.OrdinalIgnoreCase);
        }
    }
}
