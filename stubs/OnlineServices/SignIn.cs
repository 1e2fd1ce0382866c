// Stand-in for Microsoft sign-in (login.microsoftonline.com, login.windows.net): the token endpoint (v1 and v2) for
// client credentials (secret or certificate assertion), authorization codes, refresh tokens and passwords, and a
// plain sign-in page that asks which account of the directory signs in and sends the browser back with a code (or,
// for an account it refuses, with the error).
using System.Net;
using System.Text.Json.Nodes;

namespace OnlineServices
{
    public static class SignIn
    {
        public static void Map(WebApplication app, Directory directory)
        {
            var login = Served.Group(app, "login.microsoftonline.com", "login.windows.net");
            // MSAL asks for instance metadata first; a 404 makes it take its built-in metadata.
            login.MapGet("/common/discovery/instance", () => Results.NotFound());
            login.MapPost("/{tenant}/oauth2/token", (HttpContext c, string tenant) => Token(c, directory, tenant));
            login.MapPost("/{tenant}/oauth2/v2.0/token", (HttpContext c, string tenant) => Token(c, directory, tenant));
            login.MapGet("/{tenant}/oauth2/authorize", (HttpContext c, string tenant) => Authorize(c, directory, tenant));
            login.MapPost("/{tenant}/oauth2/authorize", (HttpContext c, string tenant) => Authorize(c, directory, tenant));
            login.MapGet("/{tenant}/oauth2/v2.0/authorize", (HttpContext c, string tenant) => Authorize(c, directory, tenant));
            login.MapPost("/{tenant}/oauth2/v2.0/authorize", (HttpContext c, string tenant) => Authorize(c, directory, tenant));
        }

        /// <summary>The resource of a v1 request, or the resource of the first scope of a v2 request.</summary>
        public static string Audience(string resource, string scope)
        {
            if (!string.IsNullOrEmpty(resource))
            {
                return resource.TrimEnd('/');
            }
            var first = (scope ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(s => s.Contains("://")) ?? "https://graph.microsoft.com/.default";
            return first.Substring(0, first.LastIndexOf('/'));
        }

        /// <summary>A user's access token (with its refresh and id token) for a client and audience.</summary>
        public static JsonObject UserTokens(Tenant tenant, JsonObject user, string clientId, string audience, string scope)
        {
            var access = new JsonObject
            {
                ["kind"] = "access", ["aud"] = audience, ["tid"] = tenant.Id, ["oid"] = (string)user["id"],
                ["upn"] = (string)user["userPrincipalName"], ["unique_name"] = (string)user["userPrincipalName"],
                ["name"] = (string)user["displayName"], ["appid"] = clientId, ["azp"] = clientId,
                ["scp"] = string.Join(' ', (scope ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Substring(s.LastIndexOf('/') + 1)).Where(s => s != ".default" && s != "offline_access" && s != "openid" && s != "profile")),
                ["iss"] = "https://sts.windows.net/" + tenant.Id + "/"
            };
            var id = new JsonObject
            {
                ["kind"] = "id", ["aud"] = clientId, ["tid"] = tenant.Id, ["oid"] = (string)user["id"], ["sub"] = (string)user["id"],
                ["preferred_username"] = (string)user["userPrincipalName"], ["upn"] = (string)user["userPrincipalName"],
                ["name"] = (string)user["displayName"], ["iss"] = "https://login.microsoftonline.com/" + tenant.Id + "/v2.0"
            };
            var refresh = new JsonObject { ["kind"] = "refresh", ["tid"] = tenant.Id, ["oid"] = (string)user["id"], ["appid"] = clientId };
            var expires = DateTimeOffset.UtcNow.AddHours(1);
            return new JsonObject
            {
                ["token_type"] = "Bearer", ["scope"] = scope ?? "", ["resource"] = audience,
                ["expires_in"] = 3599, ["ext_expires_in"] = 3599, ["expires_on"] = expires.ToUnixTimeSeconds().ToString(),
                ["access_token"] = Tokens.Make(access, TimeSpan.FromHours(1)),
                ["refresh_token"] = Tokens.Make(refresh, TimeSpan.FromDays(90)),
                ["id_token"] = Tokens.Make(id, TimeSpan.FromHours(1))
            };
        }

        /// <summary>An authorization code for a user who signed in to a client.</summary>
        public static string Code(Tenant tenant, JsonObject user, string clientId, string redirectUri, string scope)
        {
            return Tokens.Make(new JsonObject
            {
                ["kind"] = "code", ["tid"] = tenant.Id, ["oid"] = (string)user["id"], ["appid"] = clientId,
                ["redirect_uri"] = redirectUri, ["scope"] = scope
            }, TimeSpan.FromMinutes(10));
        }

        /// <summary>The tenant and user of a code or refresh token of this program, or nulls.</summary>
        public static (Tenant tenant, JsonObject user, JsonObject claims) Redeem(Directory directory, string token, string kind)
        {
            var claims = Tokens.Read(token);
            if ((string)claims?["kind"] != kind)
            {
                return (null, null, null);
            }
            var tenant = directory.Find((string)claims["tid"]);
            var user = tenant?.Find("users", (string)claims["oid"]);
            return user == null ? (null, null, null) : (tenant, user, claims);
        }

        public static IResult Error(string error, string description, int status = 400)
        {
            return Results.Json(new JsonObject
            {
                ["error"] = error, ["error_description"] = description,
                ["error_codes"] = new JsonArray(int.Parse(description.Substring(6, description.IndexOf(':') - 6))),
                ["timestamp"] = DateTime.UtcNow.ToString("u"), ["trace_id"] = Guid.NewGuid().ToString()
            }, statusCode: status);
        }

        private static async Task<IResult> Token(HttpContext context, Directory directory, string tenantName)
        {
            var form = await context.Request.ReadFormAsync();
            var clientId = (string)form["client_id"];
            var audience = Audience(form["resource"], form["scope"]);
            lock (directory.Sync)
            {
                var tenant = tenantName is "common" or "organizations" ? null : directory.Find(tenantName);
                if (tenant == null && tenantName is not ("common" or "organizations"))
                {
                    return Error("invalid_request", "AADSTS90002: Tenant '" + tenantName + "' not found. Check to make sure you have the correct tenant ID and are signing into the correct cloud.");
                }
                var (home, application) = directory.FindApplication(clientId);
                if (application == null)
                {
                    return Error("unauthorized_client", "AADSTS700016: Application with identifier '" + clientId + "' was not found in the directory '" + tenantName + "'.");
                }
                if (!string.IsNullOrEmpty(form["client_secret"]) && !application["passwordCredentials"].AsArray().Any(p => (string)p["secretText"] == form["client_secret"]))
                {
                    return Error("invalid_client", "AADSTS7000215: Invalid client secret provided. Ensure the secret being sent in the request is the client secret value, not the client secret ID, for a secret added to app '" + clientId + "'.", 401);
                }
                if (!string.IsNullOrEmpty(form["client_assertion"]) && (string)Tokens.Read(form["client_assertion"])?["sub"] != clientId && !AssertionOf(form["client_assertion"], clientId))
                {
                    return Error("invalid_client", "AADSTS700027: Client assertion contains an invalid signature.", 401);
                }
                switch ((string)form["grant_type"])
                {
                    case "client_credentials":
                        if (tenant == null)
                        {
                            return Error("invalid_request", "AADSTS900023: Specified tenant identifier 'common' is neither a valid DNS name, nor a valid external domain.");
                        }
                        if (string.IsNullOrEmpty(form["client_secret"]) && string.IsNullOrEmpty(form["client_assertion"]))
                        {
                            return Error("invalid_client", "AADSTS7000218: The request body must contain the following parameter: 'client_assertion' or 'client_secret'.", 401);
                        }
                        return Results.Json(AppTokens(tenant, application, audience));
                    case "authorization_code":
                        var (codeTenant, user, code) = Redeem(directory, form["code"], "code");
                        if (user == null || (string)code["appid"] != clientId)
                        {
                            return Error("invalid_grant", "AADSTS70008: The provided authorization code or refresh token has expired due to inactivity. Send a new interactive authorization request for this user and resource.");
                        }
                        return Results.Json(UserTokens(codeTenant, user, clientId, audience, string.IsNullOrEmpty(form["scope"]) ? (string)code["scope"] : (string)form["scope"]));
                    case "refresh_token":
                        var (refreshTenant, refreshUser, _) = Redeem(directory, form["refresh_token"], "refresh");
                        if (refreshUser == null)
                        {
                            return Error("invalid_grant", "AADSTS700082: The refresh token has expired due to inactivity.");
                        }
                        if (tenant != null && tenant != refreshTenant)
                        {
                            // Another tenant's token endpoint: a partner's user in a customer tenant (PartnerCenter.cs), else refused.
                            return PartnerCenter.CustomerTokens(directory, refreshTenant, refreshUser, tenant, application, audience);
                        }
                        return Results.Json(UserTokens(refreshTenant, refreshUser, clientId, audience, form["scope"]));
                    case "password":
                        var (userTenant, account) = directory.FindUser(form["username"]);
                        if (account == null || (string)account["password"] != form["password"])
                        {
                            return Error("invalid_grant", "AADSTS50126: Error validating credentials due to invalid username or password.");
                        }
                        return Results.Json(UserTokens(userTenant, account, clientId, audience, form["scope"]));
                    default:
                        return Error("unsupported_grant_type", "AADSTS70003: The app requested an unsupported grant type '" + form["grant_type"] + "'.");
                }
            }
        }

        // A certificate assertion (MSAL): a signed JWT whose issuer is the client; the signature is not checked.
        private static bool AssertionOf(string assertion, string clientId)
        {
            var parts = assertion.Split('.');
            if (parts.Length != 3)
            {
                return false;
            }
            var body = parts[1].Replace('-', '+').Replace('_', '/');
            body = body.PadRight(body.Length + (4 - body.Length % 4) % 4, '=');
            var claims = JsonNode.Parse(Convert.FromBase64String(body));
            return (string)claims?["iss"] == clientId;
        }

        /// <summary>An application's access token in a tenant: the roles it was granted there (appRoleAssignments of its service principal).</summary>
        public static JsonObject AppTokens(Tenant tenant, JsonObject application, string audience)
        {
            var appId = (string)application["appId"];
            var principal = tenant["servicePrincipals"].OfType<JsonObject>().FirstOrDefault(p => (string)p["appId"] == appId);
            var roles = new JsonArray();
            foreach (var grant in (principal?["appRoleAssignments"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                roles.Add((string)grant["value"] ?? (string)grant["appRoleId"]);
            }
            var access = new JsonObject
            {
                ["kind"] = "access", ["aud"] = audience, ["tid"] = tenant.Id, ["oid"] = (string)principal?["id"] ?? appId,
                ["appid"] = appId, ["azp"] = appId, ["roles"] = roles, ["iss"] = "https://sts.windows.net/" + tenant.Id + "/"
            };
            var expires = DateTimeOffset.UtcNow.AddHours(1);
            return new JsonObject
            {
                ["token_type"] = "Bearer", ["expires_in"] = 3599, ["ext_expires_in"] = 3599, ["expires_on"] = expires.ToUnixTimeSeconds().ToString(),
                ["resource"] = audience, ["access_token"] = Tokens.Make(access, TimeSpan.FromHours(1))
            };
        }

        /// <summary>
        /// The sign-in page: asks which account signs in; a known account goes back to redirect_uri with a code (and
        /// the state), any other goes back with the error access_denied and why it was refused.
        /// </summary>
        private static async Task<IResult> Authorize(HttpContext context, Directory directory, string tenantName)
        {
            var query = context.Request.Query;
            var login = context.Request.HasFormContentType ? (string)(await context.Request.ReadFormAsync())["login"] : null;
            var (tenant, user, refusal) = Account(directory, tenantName, login);
            var redirect = (string)query["redirect_uri"];
            var separator = redirect?.Contains('?') == true ? "&" : "?";
            if (refusal != null && !string.IsNullOrEmpty(redirect))
            {
                // A refused account goes back to the application with the error, as a declined consent does.
                return Results.Redirect(redirect + separator + "error=access_denied&error_description=" + WebUtility.UrlEncode(refusal) + "&state=" + WebUtility.UrlEncode(query["state"]));
            }
            if (user == null)
            {
                return Page(context.Request.Path + context.Request.QueryString, refusal);
            }
            var code = Code(tenant, user, query["client_id"], redirect, query["scope"].ToString() is { Length: > 0 } s ? s : query["resource"]);
            return Results.Redirect(redirect + separator + "code=" + WebUtility.UrlEncode(code) + "&state=" + WebUtility.UrlEncode(query["state"]) + "&session_state=" + Guid.NewGuid());
        }

        /// <summary>The account that signs in on a page: a user of the directory (of the tenant named, unless common), or why it is refused.</summary>
        public static (Tenant tenant, JsonObject user, string refusal) Account(Directory directory, string tenantName, string login)
        {
            if (string.IsNullOrEmpty(login))
            {
                return (null, null, null);
            }
            lock (directory.Sync)
            {
                var (tenant, user) = directory.FindUser(login.Trim());
                var named = tenantName is null or "common" or "organizations" ? null : directory.Find(tenantName);
                if (user == null || (named != null && named != tenant))
                {
                    return (null, null, "AADSTS50034: The user account " + login + " does not exist in the directory.");
                }
                if ((bool?)user["accountEnabled"] == false)
                {
                    return (null, null, "AADSTS50057: The user account " + login + " is disabled.");
                }
                return (tenant, user, null);
            }
        }

        /// <summary>The plain sign-in page, posting the account back to the same address.</summary>
        public static IResult Page(string action, string refusal)
        {
            var html = "<!DOCTYPE html><html><head><title>Sign in</title></head><body><h1>Sign in</h1>"
                + (refusal == null ? "" : "<p id=\"error\">" + WebUtility.HtmlEncode(refusal) + "</p>")
                + "<form method=\"post\" action=\"" + WebUtility.HtmlEncode(action) + "\"><label>Account <input name=\"login\" type=\"email\"></label>"
                + "<button type=\"submit\">Sign in</button></form></body></html>";
            return Results.Content(html, "text/html", statusCode: refusal == null ? 200 : 400);
        }
    }
}
