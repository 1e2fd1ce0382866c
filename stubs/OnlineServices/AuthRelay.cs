// Stand-in for the vendor's auth relay (006 WebSiteLink.authHost, set by UrlConfig:authHostUrl; here under
// /authhost/ on the plain HTTP port): auth/handler, where LoginController's and AuthorizeController's links send the
// browser, auth/authCode and auth/refreshToken, which AzureAppAuthenticator asks for the authResult that TokenHandler
// reads. The relay signs in with the app registration of the directory that carries the product's app name
// ("authRelayApp": "profileRead", "dirWrite", …). A consent sent on to Microsoft sign-in (the loginRedirect of
// AuthorizeController authorizeserviceapp and getDelegatedServiceAppAuthorizeEndpointForModule) comes back here with
// its code and goes on to the product's address that asked for it.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Nodes;

namespace OnlineServices
{
    public static class AuthRelay
    {
        // state of a consent sent on to Microsoft sign-in → the product's address that takes its code.
        private static readonly ConcurrentDictionary<string, string> Consents = new ConcurrentDictionary<string, string>();

        public static void Map(WebApplication app, Directory directory)
        {
            var relay = app.MapGroup("/authhost/auth");
            // (HttpRequest, not HttpContext: a lambda of HttpContext returning a Task would be taken for a RequestDelegate.)
            relay.MapGet("/handler", (HttpRequest r) => Handler(r.HttpContext, directory));
            relay.MapPost("/handler", (HttpRequest r) => Handler(r.HttpContext, directory));
            relay.MapGet("/authCode", (HttpContext c) => Result(c, directory, c.Request.Query["code"], "code"));
            relay.MapGet("/refreshToken", (HttpContext c) => Result(c, directory, c.Request.Query["refreshToken"], "refresh"));
        }

        /// <summary>The app registration that the relay signs in with for a product app name, or nulls.</summary>
        private static (Tenant tenant, JsonObject app) App(Directory directory, string appName)
        {
            lock (directory.Sync)
            {
                foreach (var tenant in directory.Tenants)
                {
                    var app = tenant["applications"].OfType<JsonObject>().FirstOrDefault(a => (string)a["authRelayApp"] == appName);
                    if (app != null)
                    {
                        return (tenant, app);
                    }
                }
                return (null, null);
            }
        }

        private static async Task<IResult> Handler(HttpContext context, Directory directory)
        {
            var query = context.Request.Query;
            string redirect = query["redirect"];
            if (string.IsNullOrEmpty(redirect))
            {
                // Back from Microsoft sign-in (redirect_uri = this handler) with the code or the error of a consent.
                if (!Consents.TryRemove(query["state"].ToString(), out var back))
                {
                    return Results.Text("No sign-in is waiting for this answer.", statusCode: 400);
                }
                var answer = string.IsNullOrEmpty(query["code"]) ? "error=" + WebUtility.UrlEncode(query["error"]) + "&errorDescription=" + WebUtility.UrlEncode(query["error_description"]) : "code=" + WebUtility.UrlEncode(query["code"]);
                return Results.Redirect(back + "&" + answer + "&state=" + WebUtility.UrlEncode(query["state"]));
            }
            var productAddress = redirect + (redirect.Contains('?') ? "&" : "?") + "returnUrl=" + WebUtility.UrlEncode(query["returnUrl"]);
            if (!string.IsNullOrEmpty(query["loginRedirect"]))
            {
                Consents[query["state"]] = productAddress;
                return Results.Redirect(query["loginRedirect"]);
            }
            var (_, application) = App(directory, query["appName"]);
            if (application == null)
            {
                return SignIn.Page(context.Request.Path + context.Request.QueryString, "AADSTS700016: Application '" + query["appName"] + "' was not found in the directory.");
            }
            var login = context.Request.HasFormContentType ? (string)(await context.Request.ReadFormAsync())["login"] : null;
            var (tenant, user, refusal) = SignIn.Account(directory, null, login);
            if (user == null)
            {
                return SignIn.Page(context.Request.Path + context.Request.QueryString, refusal);
            }
            string code;
            lock (directory.Sync)
            {
                code = SignIn.Code(tenant, user, (string)application["appId"], redirect, query["resource"]);
            }
            return Results.Redirect(productAddress + "&code=" + WebUtility.UrlEncode(code));
        }

        /// <summary>
        /// The answer of auth/authCode and auth/refreshToken: {"authResult": the JSON text of the token result in
        /// the shape of the product's MSALAuthenticationResultV2}, or {"error": an AADSTS message}.
        /// </summary>
        private static IResult Result(HttpContext context, Directory directory, string token, string kind)
        {
            var query = context.Request.Query;
            var (_, application) = App(directory, query["appName"]);
            lock (directory.Sync)
            {
                var (tenant, user, claims) = SignIn.Redeem(directory, token, kind);
                var clientId = (string)application?["appId"];
                if (user == null || clientId == null || (string)claims["appid"] != clientId)
                {
                    return Results.Json(new JsonObject
                    {
                        ["error"] = kind == "code"
                            ? "AADSTS70008: The provided authorization code or refresh token has expired due to inactivity. Send a new interactive authorization request for this user and resource."
                            : "AADSTS700082: The refresh token has expired due to inactivity."
                    });
                }
                var scope = string.IsNullOrEmpty(query["accessEndpoint"]) ? (string)claims["scope"] : (string)query["accessEndpoint"];
                var tokens = SignIn.UserTokens(tenant, user, clientId, SignIn.Audience(null, scope), scope);
                var oid = (string)user["id"];
                var result = new JsonObject
                {
                    ["clientId"] = clientId, ["accessToken"] = (string)tokens["access_token"], ["refreshToken"] = (string)tokens["refresh_token"],
                    ["IdToken"] = (string)tokens["id_token"], ["TokenType"] = "Bearer",
                    ["userInfo"] = new JsonObject
                    {
                        ["Username"] = (string)user["userPrincipalName"], ["Environment"] = "login.microsoftonline.com",
                        ["HomeAccountId"] = new JsonObject { ["Identifier"] = oid + "." + tenant.Id, ["ObjectId"] = oid, ["TenantId"] = tenant.Id }
                    },
                    ["UniqueId"] = oid, ["TenantId"] = tenant.Id, ["displayName"] = (string)user["displayName"],
                    ["ExpiresOn"] = DateTimeOffset.FromUnixTimeSeconds(long.Parse((string)tokens["expires_on"])).ToString("o"),
                    ["Scopes"] = new JsonArray(scope.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => (JsonNode)s).ToArray())
                };
                return Results.Json(new JsonObject { ["authResult"] = result.ToJsonString() });
            }
        }
    }
}
