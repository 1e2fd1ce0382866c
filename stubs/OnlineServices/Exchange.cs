// Stand-in for the Exchange Online admin API (outlook.office365.com/adminapi/beta/{tenant}/InvokeCommand) that the
// product's ExchangeClient reaches through OutlookClient: a POST of {"CmdletInput":{"CmdletName","Parameters"}} with
// an app token for outlook.office365.com, answered with {"value":[{"_clixml":…}]} (the cmdlet's objects serialized by
// PSSerializer, one page a request, "Prefer: odata.maxpagesize=N", "@odata.nextLink" with $skiptoken) or with the
// error shape that OutlookClientException reads. The cmdlets (ExchangeCmdlets.cs) work on one recipient store per
// tenant, kept in the seed's tenant object under its own keys ("mailboxes", "distributionGroups", …): an object's
// PascalCase properties are what a cmdlet answers, its camelCase keys (statistics, permissions, inboxRules, …) what
// only this program keeps.
using System.Collections;
using System.Globalization;
using System.Management.Automation;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace OnlineServices
{
    public static partial class Exchange
    {
        public const string Host = "outlook.office365.com";

        /// <summary>A cmdlet that fails: the exception type and message of its error record.</summary>
        public class CmdletError : Exception
        {
            public readonly string Type;

            public CmdletError(string type, string message) : base(message)
            {
                Type = type;
            }

            public static CmdletError NotFound(Call call, string identity)
            {
                return new CmdletError("Microsoft.Exchange.Configuration.Tasks.ManagementObjectNotFoundException",
                    "The operation couldn't be performed because object '" + identity + "' couldn't be found on '" + call.Tenant.DefaultDomain + "'.");
            }
        }

        /// <summary>One cmdlet run: the tenant whose store it works on, its parameters and who runs it.</summary>
        public class Call
        {
            public Tenant Tenant;
            public string Name;
            public JsonObject Parameters;
            public string Caller;

            public bool Has(string name) => Parameters.Any(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase) && p.Value != null);

            public JsonNode this[string name] => Parameters.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

            public string Str(string name) => this[name] is JsonValue v ? v.ToString() : null;

            /// <summary>A switch or boolean parameter: present and not false.</summary>
            public bool Switch(string name) => Has(name) && !string.Equals(Str(name), "false", StringComparison.OrdinalIgnoreCase);

            /// <summary>A parameter that takes one value or many, as strings.</summary>
            public List<string> List(string name) => this[name] switch
            {
                JsonArray a => a.Select(x => x?.ToString()).Where(x => x != null).ToList(),
                JsonValue v => new List<string> { v.ToString() },
                _ => new List<string>()
            };

            /// <summary>The identity a cmdlet is run on, or its error when the parameter is missing.</summary>
            public string Identity(string name = "Identity")
            {
                return Str(name) ?? throw new CmdletError("System.Management.Automation.ParameterBindingException", "Cannot process command because of one or more missing mandatory parameters: " + name + ".");
            }
        }

        public static void Map(WebApplication app, Directory directory)
        {
            var exchange = Served.Group(app, Host);
            exchange.MapPost("/adminapi/beta/{tenant}/InvokeCommand", (HttpContext c, string tenant) => Invoke(c, directory, tenant));
        }

        private static async Task<IResult> Invoke(HttpContext context, Directory directory, string tenantName)
        {
            var claims = Tokens.Bearer(context);
            if (claims == null || !string.Equals(((string)claims["aud"])?.TrimEnd('/'), "https://" + Host, StringComparison.OrdinalIgnoreCase))
            {
                return Error(401, "Unauthorized", "The access token is missing, has expired or is not for " + Host + ".", null);
            }
            var body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
            var input = body?["CmdletInput"] as JsonObject;
            var name = (string)input?["CmdletName"];
            List<JsonObject> results;
            lock (directory.Sync)
            {
                var tenant = directory.Find(tenantName);
                if (tenant == null || !string.Equals(tenant.Id, (string)claims["tid"], StringComparison.OrdinalIgnoreCase))
                {
                    return Error(403, "Forbidden", "The token's tenant does not match the organization '" + tenantName + "'.", null);
                }
                // The anchor mailbox names the organization's system mailbox on one of its domains.
                var anchor = context.Request.Headers["X-AnchorMailbox"].ToString();
                var domain = anchor.Contains('@') ? anchor.Substring(anchor.LastIndexOf('@') + 1) : tenant.DefaultDomain;
                if (!tenant["domains"].Any(d => string.Equals((string)d["id"], domain, StringComparison.OrdinalIgnoreCase)))
                {
                    return Error(400, "BadRequest", "Error executing request.", "The anchor mailbox '" + anchor + "' is not in the organization.");
                }
                if (name == null || !Cmdlets.TryGetValue(name, out var cmdlet))
                {
                    return Failed(new CmdletError("System.Management.Automation.CommandNotFoundException",
                        "The term '" + name + "' is not recognized as a name of a cmdlet, function, script file, or executable program."));
                }
                var call = new Call
                {
                    Tenant = tenant, Name = name, Parameters = input["Parameters"] as JsonObject ?? new JsonObject(),
                    Caller = (string)claims["upn"] ?? (string)claims["appid"]
                };
                try
                {
                    results = cmdlet(call).Select(o => (JsonObject)o.DeepClone()).ToList();
                    Audit(call);
                }
                catch (CmdletError e)
                {
                    return Failed(e);
                }
            }
            var skip = int.TryParse(context.Request.Query["$skiptoken"], out var s) ? s : 0;
            var size = Regex.Match(context.Request.Headers["Prefer"].ToString(), @"odata\.maxpagesize=(\d+)") is { Success: true } m ? int.Parse(m.Groups[1].Value) : 1000;
            var page = new ArrayList(results.Skip(skip).Take(size).Select(ToPowerShell).ToList());
            var answer = new JsonObject
            {
                ["@odata.context"] = "https://" + Host + "/adminapi/beta/" + tenantName + "/$metadata#Collection(Exchange.GenericHashTable)",
                ["value"] = new JsonArray(new JsonObject { ["_clixml"] = PSSerializer.Serialize(page, 4) })
            };
            if (skip + size < results.Count)
            {
                answer["@odata.nextLink"] = "https://" + Host + "/adminapi/beta/" + tenantName + "/InvokeCommand?$skiptoken=" + (skip + size);
            }
            return Results.Json(answer);
        }

        private static IResult Failed(CmdletError error)
        {
            return Error(400, "InternalServerError", "Error executing cmdlet", error.Message, error.Type);
        }

        /// <summary>The error shape that OutlookClientException reads (details[0].message ends with the cmdlet's message after its last '|').</summary>
        private static IResult Error(int status, string code, string message, string detail, string type = null)
        {
            var error = new JsonObject { ["code"] = code, ["message"] = message };
            if (detail != null)
            {
                error["details"] = new JsonArray(new JsonObject { ["code"] = "Context", ["target"] = "", ["message"] = (type ?? code) + "|" + detail });
                error["innererror"] = new JsonObject
                {
                    ["message"] = detail, ["type"] = "Microsoft.Exchange.Admin.OData.Core.ODataServiceException",
                    ["internalexception"] = new JsonObject { ["message"] = detail, ["type"] = type ?? code }
                };
            }
            return Results.Json(new JsonObject { ["error"] = error }, statusCode: status);
        }

        /// <summary>An object as a cmdlet answers it: its PascalCase properties as note properties.</summary>
        private static PSObject ToPowerShell(JsonObject item)
        {
            var result = new PSObject();
            foreach (var (key, value) in item)
            {
                if (char.IsUpper(key[0]))
                {
                    result.Properties.Add(new PSNoteProperty(key, Value(value)));
                }
            }
            return result;
        }

        private static object Value(JsonNode node)
        {
            switch (node)
            {
                case null:
                    return null;
                case JsonArray array:
                    return new ArrayList(array.Select(Value).ToList());
                case JsonObject item:
                    return ToPowerShell(item);
            }
            var value = node.AsValue();
            if (value.TryGetValue<bool>(out var flag))
            {
                return flag;
            }
            if (value.TryGetValue<long>(out var number))
            {
                return number;
            }
            if (value.TryGetValue<double>(out var real))
            {
                return real;
            }
            var text = value.ToString();
            if (Regex.IsMatch(text, @"^\d{4}-\d\d-\d\dT\d\d:\d\d(:\d\d(\.\d+)?)?(Z|[+-]\d\d:\d\d)?$")
                && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date))
            {
                return date;
            }
            return text;
        }

        /// <summary>
        /// Whether an object matches an OPATH filter as the product writes them: comparisons "Name -eq 'value'"
        /// (-eq, -ne, -like, -notlike; a multi-valued property matches when one of its values does) joined by -and,
        /// -or, -not and parentheses.
        /// </summary>
        public static bool Matches(JsonObject item, string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
            {
                return true;
            }
            var tokens = Regex.Matches(filter, @"\(|\)|'(?:[^']|'')*'|""[^""]*""|-\w+|[^\s()]+").Select(t => t.Value).ToList();
            var position = 0;
            var result = Or(item, tokens, ref position);
            return result;
        }

        private static bool Or(JsonObject item, List<string> tokens, ref int position)
        {
            var result = And(item, tokens, ref position);
            while (position < tokens.Count && tokens[position].Equals("-or", StringComparison.OrdinalIgnoreCase))
            {
                position++;
                result |= And(item, tokens, ref position);
            }
            return result;
        }

        private static bool And(JsonObject item, List<string> tokens, ref int position)
        {
            var result = Term(item, tokens, ref position);
            while (position < tokens.Count && tokens[position].Equals("-and", StringComparison.OrdinalIgnoreCase))
            {
                position++;
                result &= Term(item, tokens, ref position);
            }
            return result;
        }

        private static bool Term(JsonObject item, List<string> tokens, ref int position)
        {
            if (tokens[position].Equals("-not", StringComparison.OrdinalIgnoreCase))
            {
                position++;
                return !Term(item, tokens, ref position);
            }
            if (tokens[position] == "(")
            {
                position++;
                var inner = Or(item, tokens, ref position);
                position++;
                return inner;
            }
            var property = tokens[position];
            var op = tokens[position + 1].ToLowerInvariant();
            var operand = tokens[position + 2];
            position += 3;
            operand = operand.StartsWith('\'') ? operand[1..^1].Replace("''", "'") : operand.Trim('"');
            if (operand.Equals("$true", StringComparison.OrdinalIgnoreCase) || operand.Equals("$false", StringComparison.OrdinalIgnoreCase))
            {
                operand = operand.Substring(1);
            }
            var values = Property(item, property) switch
            {
                JsonArray a => a.Select(v => v?.ToString()).ToList(),
                null => new List<string> { operand.Equals("$null", StringComparison.OrdinalIgnoreCase) ? "$null" : null },
                var v => new List<string> { v.ToString() }
            };
            var like = new Regex("^" + Regex.Escape(operand).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
            var any = values.Any(v => op.Contains("like") ? v != null && like.IsMatch(v) : string.Equals(v, operand, StringComparison.OrdinalIgnoreCase));
            return op is "-ne" or "-notlike" ? !any : any;
        }

        /// <summary>A property of an object by name, in any case.</summary>
        public static JsonNode Property(JsonObject item, string name)
        {
            return item.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        /// <summary>Whether an object is the one an identity names: its Guid, directory object id, names, addresses or distinguished name.</summary>
        public static bool Is(JsonObject item, string identity)
        {
            if (identity == null)
            {
                return false;
            }
            identity = identity.Trim();
            foreach (var key in new[] { "Guid", "ExchangeObjectId", "ExternalDirectoryObjectId", "Identity", "Name", "Alias", "DisplayName", "PrimarySmtpAddress", "UserPrincipalName", "WindowsEmailAddress", "DistinguishedName", "Id" })
            {
                if (item[key] is JsonValue v && string.Equals(v.ToString(), identity, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return item["EmailAddresses"] is JsonArray addresses && addresses.Any(a =>
                string.Equals(a?.ToString(), identity, StringComparison.OrdinalIgnoreCase)
                || string.Equals(a?.ToString().Substring(a.ToString().IndexOf(':') + 1), identity, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A size as cmdlets answer it ("2 GB (2,147,483,648 bytes)") from what a caller sends: a byte count, a
        /// size with its unit ("50GB", "1.5 MB"), or "Unlimited".
        /// </summary>
        public static string Size(string value)
        {
            if (value == null || value.Equals("Unlimited", StringComparison.OrdinalIgnoreCase) || value.Contains("bytes)"))
            {
                return value;
            }
            var m = Regex.Match(value.Replace(",", ""), @"^\s*([\d.]+)\s*(B|KB|MB|GB|TB)?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                throw new CmdletError("System.Management.Automation.ParameterBindingException", "Cannot convert value \"" + value + "\" to type \"Microsoft.Exchange.Data.ByteQuantifiedSize\".");
            }
            var units = new[] { "B", "KB", "MB", "GB", "TB" };
            var unit = Array.IndexOf(units, m.Groups[2].Success ? m.Groups[2].Value.ToUpperInvariant() : "B");
            var bytes = (long)(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * Math.Pow(1024, unit));
            var shown = bytes == 0 ? 0 : (int)Math.Min(4, Math.Floor(Math.Log(bytes, 1024)));
            return (bytes / Math.Pow(1024, shown)).ToString("0.###", CultureInfo.InvariantCulture) + " " + units[shown] + " (" + bytes.ToString("N0", CultureInfo.InvariantCulture) + " bytes)";
        }

        /// <summary>
        /// Records a change in the organization's unified audit log while its ingestion is on (Set-AdminAuditLogConfig),
        /// as an ExchangeAdmin record that Search-UnifiedAuditLog finds.
        /// </summary>
        private static void Audit(Call call)
        {
            if (call.Name.StartsWith("Get-") || call.Name.StartsWith("Search-") || (bool?)AuditConfig(call.Tenant)["UnifiedAuditLogIngestionEnabled"] != true)
            {
                return;
            }
            var now = DateTime.UtcNow;
            var parameters = new JsonArray();
            foreach (var (key, value) in call.Parameters)
            {
                parameters.Add(new JsonObject { ["Name"] = key, ["Value"] = value is JsonValue ? value.ToString() : value?.ToJsonString() });
            }
            var id = Guid.NewGuid().ToString();
            var data = new JsonObject
            {
                ["CreationTime"] = now.ToString("yyyy-MM-ddTHH:mm:ss"), ["Id"] = id, ["Operation"] = call.Name, ["OrganizationId"] = call.Tenant.Id,
                ["RecordType"] = 1, ["ResultStatus"] = "True", ["UserKey"] = call.Caller, ["UserType"] = 2, ["Version"] = 1, ["Workload"] = "Exchange",
                ["ObjectId"] = call.Str("Identity") ?? call.Str("Name") ?? "", ["UserId"] = call.Caller, ["ExternalAccess"] = false,
                ["OrganizationName"] = call.Tenant["domains"].Select(d => (string)d["id"]).FirstOrDefault(d => d.EndsWith(".onmicrosoft.com")) ?? call.Tenant.DefaultDomain,
                ["Parameters"] = parameters
            };
            call.Tenant["unifiedAuditLog"].Add(new JsonObject
            {
                ["RecordType"] = "ExchangeAdmin", ["CreationDate"] = now.ToString("o"), ["UserIds"] = call.Caller, ["Operations"] = call.Name,
                ["AuditData"] = data.ToJsonString(), ["Identity"] = id, ["IsValid"] = true, ["ObjectState"] = "Unchanged"
            });
        }
    }
}
