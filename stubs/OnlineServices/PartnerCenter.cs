// Stand-in for the Partner Center API (api.partnercenter.microsoft.com/v1), the calls of the product's MSP customer
// sync (PartnerCenterServiceProvider): customers (the customers of the caller's partner tenant, a page at a time,
// the next page named by links.next with its uri and the MS-ContinuationToken header) and customers/{id}/
// applicationconsents (POST: the partner's application gets its service principal and delegated grants in the
// customer's directory; DELETE .../{appId}: it loses them). A partner's customers are its tenant's
// "partnerCenterCustomers" in the seed ({"tenantId", "relationshipToPartner"}), each a tenant of the directory. The
// caller's tenant and user come from its token, which must be one for Partner Center (aud
// https://api.partnercenter.microsoft.com); errors are Partner Center's JSON ({"code", "description", ...}).
// CustomerTokens is what Microsoft sign-in answers (SignIn.cs) when a user's refresh token is redeemed at another
// tenant's token endpoint: a token of that tenant when it is a customer of the user's tenant and the application
// was consented there, else the refusal of the service.
using System.Text.Json.Nodes;

namespace OnlineServices
{
    public static class PartnerCenter
    {
        public const string Host = "api.partnercenter.microsoft.com";

        /// <summary>Microsoft Graph's application id: the resource of the grants that a Graph token's scopes come from.</summary>
        private const string GraphAppId = "00000003-0000-0000-c000-000000000000";

        /// <summary>Customers a page when the request names no size: small, so that the seed's few customers take the paging that the product follows.</summary>
        private const int PageSize = 1;

        public static void Map(WebApplication app, Directory directory)
        {
            var api = Served.Group(app, Host);
            api.MapGet("/v1/customers", (HttpRequest r) => Call(r.HttpContext, directory, (t, u, b) => Customers(r.HttpContext, directory, t)));
            api.MapPost("/v1/customers/{id}/applicationconsents", (HttpContext c, string id) => Call(c, directory, (t, u, b) => WithCustomer(directory, t, id, customer => Consent(directory, t, customer, b))));
            api.MapDelete("/v1/customers/{id}/applicationconsents/{appId}", (HttpContext c, string id, string appId) => Call(c, directory, (t, u, b) => WithCustomer(directory, t, id, customer => RemoveConsent(customer, appId))));
        }

        /// <summary>Runs an answer over the caller's partner tenant and user (from its Partner Center token) and the request's JSON body, under the directory's lock.</summary>
        private static async Task<IResult> Call(HttpContext context, Directory directory, Func<Tenant, JsonObject, JsonNode, IResult> answer)
        {
            var claims = Tokens.Bearer(context);
            if (claims == null || (string)claims["aud"] != "https://" + Host)
            {
                return Error(401, 401, "Authentication failed: the request carries no valid token for Partner Center.");
            }
            var body = await Graph.Body(context.Request);
            lock (directory.Sync)
            {
                var tenant = directory.Find((string)claims["tid"]);
                var user = tenant?.Find("users", (string)claims["oid"]);
                return user == null ? Error(401, 401, "Authentication failed: the token's user was not found.") : answer(tenant, user, body);
            }
        }

        private static IResult Error(int status, int code, string description)
        {
            return Results.Json(new JsonObject
            {
                ["code"] = code, ["description"] = description, ["data"] = new JsonArray(), ["source"] = "PartnerFD"
            }, statusCode: status);
        }

        /// <summary>The customer tenants that the partner tenant records, with their relationship, in its order.</summary>
        private static IEnumerable<(Tenant tenant, string relationship)> CustomersOf(Directory directory, Tenant partner)
        {
            foreach (var entry in partner["partnerCenterCustomers"].OfType<JsonObject>())
            {
                var customer = directory.Find((string)entry["tenantId"]);
                if (customer != null)
                {
                    yield return (customer, (string)entry["relationshipToPartner"] ?? "reseller");
                }
            }
        }

        /// <summary>A page of the partner's customers from the position of the continuation token, with links.next to the rest.</summary>
        private static IResult Customers(HttpContext context, Directory directory, Tenant partner)
        {
            var query = context.Request.Query;
            var size = int.TryParse(query["size"], out var s) && s > 0 ? s : PageSize;
            var skip = 0;
            if (string.Equals(query["seekOperation"], "Next", StringComparison.OrdinalIgnoreCase))
            {
                var continuation = Tokens.Read(context.Request.Headers["MS-ContinuationToken"]);
                if ((string)continuation?["kind"] != "continuation" || (string)continuation["tid"] != partner.Id)
                {
                    return Error(400, 400, "The continuation token is missing or invalid.");
                }
                skip = (int)continuation["skip"];
            }
            var all = CustomersOf(directory, partner).ToList();
            var page = all.Skip(skip).Take(size).ToList();
            var links = new JsonObject { ["self"] = Link("/customers?size=" + size, null) };
            if (skip + size < all.Count)
            {
                var token = Tokens.Make(new JsonObject { ["kind"] = "continuation", ["tid"] = partner.Id, ["skip"] = skip + size }, TimeSpan.FromHours(1));
                links["next"] = Link("/customers?size=" + size + "&seekOperation=Next", token);
            }
            return Results.Json(new JsonObject
            {
                ["totalCount"] = page.Count,
                ["items"] = new JsonArray(page.Select(c => (JsonNode)Customer(c.tenant, c.relationship)).ToArray()),
                ["links"] = links,
                ["attributes"] = new JsonObject { ["objectType"] = "Collection" }
            });
        }

        private static JsonObject Link(string uri, string continuationToken)
        {
            var headers = new JsonArray();
            if (continuationToken != null)
            {
                headers.Add(new JsonObject { ["key"] = "MS-ContinuationToken", ["value"] = continuationToken });
            }
            return new JsonObject { ["uri"] = uri, ["method"] = "GET", ["headers"] = headers };
        }

        /// <summary>A customer as Partner Center answers it: its id is its tenant's id; the company profile names its initial domain.</summary>
        private static JsonObject Customer(Tenant customer, string relationship)
        {
            var domain = (string)customer["domains"].FirstOrDefault(d => (bool?)d["isInitial"] == true)?["id"] ?? customer.DefaultDomain;
            return new JsonObject
            {
                ["id"] = customer.Id,
                ["companyProfile"] = new JsonObject
                {
                    ["tenantId"] = customer.Id, ["domain"] = domain, ["companyName"] = (string)customer.Data["displayName"],
                    ["links"] = new JsonObject { ["self"] = Link("/customers/" + customer.Id + "/profiles/company", null) },
                    ["attributes"] = new JsonObject { ["objectType"] = "CustomerCompanyProfile" }
                },
                ["relationshipToPartner"] = relationship,
                ["allowDelegatedAccess"] = true,
                ["links"] = new JsonObject { ["self"] = Link("/customers/" + customer.Id, null) },
                ["attributes"] = new JsonObject { ["objectType"] = "Customer" }
            };
        }

        private static IResult WithCustomer(Directory directory, Tenant partner, string id, Func<Tenant, IResult> answer)
        {
            var customer = CustomersOf(directory, partner).Select(c => c.tenant).FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
            return customer == null ? Error(404, 404, "Customer " + id + " was not found: it is no customer of the partner.") : answer(customer);
        }

        /// <summary>
        /// The partner's application (registered in the partner's directory) gets its service principal in the customer's
        /// directory and the delegated scopes of the body's resourceAccesses, granted for all the customer's users; a
        /// consent that the application has there already is refused.
        /// </summary>
        private static IResult Consent(Directory directory, Tenant partner, Tenant customer, JsonNode body)
        {
            var appId = (string)body?["applicationId"];
            var (home, application) = directory.FindApplication(appId);
            if (application == null || home != partner)
            {
                return Error(400, 400, "Application " + appId + " is not an application of the partner's tenant.");
            }
            var principal = PrincipalOf(customer, appId);
            if (principal?["oauth2PermissionGrants"] is JsonArray { Count: > 0 })
            {
                return Error(409, 409, "Permission entry already exists for application " + appId + ".");
            }
            if (principal == null)
            {
                principal = new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString(), ["appId"] = appId, ["displayName"] = (string)application["displayName"],
                    ["appDisplayName"] = (string)application["displayName"], ["appOwnerOrganizationId"] = partner.Id,
                    ["servicePrincipalType"] = "Application", ["accountEnabled"] = true, ["createdDateTime"] = DateTime.UtcNow.ToString("o")
                };
                customer["servicePrincipals"].Add(principal);
            }
            var grants = new JsonArray();
            foreach (var access in (body["resourceAccesses"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                grants.Add(new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString(), ["clientId"] = (string)principal["id"], ["consentType"] = "AllPrincipals",
                    ["resourceAppId"] = (string)access["resourceAppId"],
                    ["scope"] = string.Join(' ', ((string)access["resourceScopes"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                });
            }
            principal["oauth2PermissionGrants"] = grants;
            return Results.Json(new JsonObject
            {
                ["applicationId"] = appId, ["applicationGrants"] = new JsonArray(grants.OfType<JsonObject>().Select(g => (JsonNode)new JsonObject
                {
                    ["enterpriseApplicationId"] = (string)g["resourceAppId"], ["scope"] = ((string)g["scope"]).Replace(' ', ',')
                }).ToArray())
            }, statusCode: 201);
        }

        /// <summary>The application's service principal in a tenant's directory, if it has one.</summary>
        private static JsonObject PrincipalOf(Tenant tenant, string appId) =>
            tenant["servicePrincipals"].OfType<JsonObject>().FirstOrDefault(p => string.Equals((string)p["appId"], appId, StringComparison.OrdinalIgnoreCase));

        /// <summary>The application loses its grants and service principal in the customer's directory.</summary>
        private static IResult RemoveConsent(Tenant customer, string appId)
        {
            var principal = PrincipalOf(customer, appId);
            if (principal == null)
            {
                return Error(404, 404, "No consent of application " + appId + " was found for the customer.");
            }
            customer["servicePrincipals"].Remove(principal);
            return Results.NoContent();
        }

        /// <summary>
        /// Microsoft sign-in's answer to a user's refresh token redeemed at another tenant's token endpoint (a partner's
        /// delegated admin for a customer): a token of that tenant for the user, with the scopes granted there to the
        /// application, when the tenant is a customer of the user's own tenant and the application was consented there;
        /// else refused as the service refuses a user who is not in the tenant, or an application without consent.
        /// </summary>
        public static IResult CustomerTokens(Directory directory, Tenant home, JsonObject user, Tenant tenant, JsonObject application, string audience)
        {
            var appId = (string)application["appId"];
            if (!CustomersOf(directory, home).Any(c => c.tenant == tenant))
            {
                return SignIn.Error("invalid_grant", "AADSTS50020: User account '" + user["userPrincipalName"] + "' from identity provider 'https://sts.windows.net/" + home.Id
                    + "/' does not exist in tenant '" + tenant.Data["displayName"] + "' and cannot access the application '" + appId + "'(" + application["displayName"]
                    + ") in that tenant. The account needs to be added as an external user in the tenant first. Sign out and sign in again with a different Azure Active Directory user account.");
            }
            var principal = PrincipalOf(tenant, appId);
            var granted = (principal?["oauth2PermissionGrants"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Where(g => audience != "https://graph.microsoft.com" || (string)g["resourceAppId"] == GraphAppId)
                .SelectMany(g => ((string)g["scope"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)).Distinct().ToList();
            if (granted.Count == 0)
            {
                return SignIn.Error("invalid_grant", "AADSTS65001: The user or administrator has not consented to use the application with ID '" + appId + "' named '"
                    + application["displayName"] + "'. Send an interactive authorization request for this user and resource.");
            }
            // The user's token for the tenant: the scopes are those granted there; the refresh token stays the user's own.
            var tokens = SignIn.UserTokens(tenant, user, appId, audience, string.Join(' ', granted));
            var refresh = Tokens.Read((string)tokens["refresh_token"]);
            refresh["tid"] = home.Id;
            tokens["refresh_token"] = Tokens.Make(refresh, TimeSpan.FromDays(90));
            tokens["scope"] = string.Join(' ', granted.Select(g => audience + "/" + g));
            return Results.Json(tokens);
        }
    }
}
