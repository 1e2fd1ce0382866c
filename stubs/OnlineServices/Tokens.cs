// Stand-in for the tokens of Microsoft sign-in: JWT-shaped, with the claims that the product reads (tid, oid, upn,
// aud, scp or roles, appid). The product checks no signature, so the tokens carry none. Authorization codes and
// refresh tokens are of the same shape, so that they stay valid across a restart of this program.
using System.Text;
using System.Text.Json.Nodes;

namespace OnlineServices
{
    public static class Tokens
    {
        public static string Make(JsonObject claims, TimeSpan lifetime)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            claims["iat"] = now;
            claims["nbf"] = now;
            claims["exp"] = now + (long)lifetime.TotalSeconds;
            return Encode("{\"typ\":\"JWT\",\"alg\":\"none\"}") + "." + Encode(claims.ToJsonString()) + ".";
        }

        /// <summary>The claims of a token, or null when it is not one of this program's or has expired.</summary>
        public static JsonObject Read(string token)
        {
            var parts = token?.Split('.');
            if (parts == null || parts.Length != 3)
            {
                return null;
            }
            try
            {
                var body = parts[1].Replace('-', '+').Replace('_', '/');
                body = body.PadRight(body.Length + (4 - body.Length % 4) % 4, '=');
                var claims = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(body))) as JsonObject;
                if (claims == null || (long?)claims["exp"] < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                {
                    return null;
                }
                return claims;
            }
            catch (FormatException)
            {
                return null;
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                // Another issuer's token (a client's signed assertion) may carry its times as strings.
                return null;
            }
        }

        /// <summary>The claims of the request's bearer token, or null.</summary>
        public static JsonObject Bearer(HttpContext context)
        {
            var header = context.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var claims = Read(header.Substring(7).Trim());
            return (string)claims?["kind"] == "access" ? claims : null;
        }

        private static string Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
