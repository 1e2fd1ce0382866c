using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Xunit;
using Zalmevan.Office365.Operations.Auth;

namespace Zalmevan.Tests.Office365
{
    public class SignInResponseTests
    {
        private class SignedInAccount : IAccount
        {
            public string Username { get; set; }
            public string Environment { get; set; }
            public AccountId HomeAccountId { get; set; }
        }

        private class TokenEndpoint : HttpMessageHandler
        {
            public string body;
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
                => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
        }

        [Fact]
        public void SignInResultBecomesSessionWithTenantAndObjectIdFromTheAccessToken()
        {
            var objectId = Guid.NewGuid();
            var tenantId = Guid.NewGuid().ToString();
            // A sign-in whose unique id is not a GUID: the object id is read from the token's "aai" claim.
            var accessToken = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims: new[] { new Claim("aai", "tenant:" + tenantId + " object:" + objectId) }));
            var account = new SignedInAccount { Username = "admin@contoso.example", Environment = "login.microsoftonline.com", HomeAccountId = new AccountId(objectId + "." + tenantId, objectId.ToString(), tenantId) };
            var principal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("name", "Contoso Admin") }));
            var expires = DateTimeOffset.UtcNow.AddHours(1);
            var signIn = new AuthenticationResult(accessToken, false, "live.com#admin", expires, expires, tenantId, account, "id-token",
                new[] { "https://graph.microsoft.com/.default" }, Guid.NewGuid(), "Bearer", null, principal);
            var clientId = Guid.NewGuid();

            var session = new MSALAuthenticationResultV2(signIn, "refresh-1", clientId);

            Assert.Equal(objectId.ToString(), session.UniqueId);
            Assert.Equal(tenantId, session.TenantId);
            Assert.Equal("refresh-1", session.refreshToken);
            Assert.Equal(clientId, session.clientId);
            Assert.Equal("admin@contoso.example", session.userInfo.Username);
            Assert.Equal("Contoso Admin", session.displayName);
            Assert.Equal(expires, session.ExpiresOn);
        }

        [Fact]
        public async Task TokenEndpointReplyLeavesItsRefreshToken()
        {
            var handler = new RefreshTokenExtractionHandler { InnerHandler = new TokenEndpoint { body = "{\"token_type\":\"Bearer\",\"access_token\":\"a\",\"refresh_token\":\"r-42\"}" } };
            var client = new HttpClient(handler);

            await client.PostAsync("https://login.example/common/oauth2/v2.0/token", new StringContent(""));
            Assert.Equal("r-42", handler._refreshToken);

            // Replies of other endpoints are passed through untouched.
            ((TokenEndpoint)handler.InnerHandler).body = "{\"refresh_token\":\"other\"}";
            await client.GetAsync("https://graph.example/v1.0/me");
            Assert.Equal("r-42", handler._refreshToken);
        }
    }
}
