using Zalmevan.Common.Utils;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Linq;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;

namespace Zalmevan.Office365.Operations.Auth
{
    using System.Collections.Generic;
    using Microsoft.Identity.Client;

    /// <summary>
    /// Flattened copy of an MSAL result, plus the refresh token that MSAL does not expose.
    /// </summary>
    public class MSALAuthenticationResultV2
    {
        public Guid clientId;
        public string accessToken;
        public string refreshToken;
        public UserInfo userInfo;
        public string UniqueId;
        public string TenantId;
        public DateTimeOffset ExpiresOn;
        public string IdToken;
        public IEnumerable<string> Scopes;
        public string TokenType;
        public long authorizerProfileId = -1;
        public string displayName;
        public MSALAuthenticationResultV2(AuthenticationResult authResult, string refreshToken, Guid clientId)
        {
            this.clientId = clientId;
            this.accessToken = authResult.AccessToken;
            this.refreshToken = refreshToken;
            this.IdToken = authResult.IdToken;
            // Identifier, ObjectId and TenantId are all filled from HomeAccountId.Identifier.
            this.userInfo = new UserInfo {Username = authResult.Account?.Username, Environment = authResult.Account?.Environment, HomeAccountId = new AccountIdV2()
            {
                Identifier = authResult.Account?.HomeAccountId?.Identifier,
                ObjectId = authResult.Account?.HomeAccountId?.Identifier,
                TenantId = authResult.Account?.HomeAccountId?.Identifier
            }
            };
            
            UniqueId = authResult.UniqueId;

            // When UniqueId is not a GUID, the object id is taken from the access token's "aai"
            // claim, as the text after "object:". A missing claim or an unreadable token is logged
            // and the raw value is kept.
            if (Guid.TryParse(authResult.UniqueId, out var uniqueId))
            {
                UniqueId = authResult.UniqueId;
            }
            else
            {
                try
                {
                    JwtSecurityTokenHandler jh = new JwtSecurityTokenHandler();
                    SecurityToken st = jh.ReadToken(accessToken);
                    if (st is JwtSecurityToken token)
                    {
                        var aai = token.Claims.FirstOrDefault(claim => claim.Type == "aai")?.Value;
                        UniqueId = aai.Substring(aai.IndexOf("object:") + "object:".Length).Trim();
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
            TenantId = authResult.TenantId;
            ExpiresOn = authResult.ExpiresOn;
            Scopes = authResult.Scopes;
            TokenType = authResult.TokenType;
            
            // A missing principal or claim yields the default value instead of throwing.
            displayName = ExceptionUtil.Try(() => authResult.ClaimsPrincipal.FindFirst("name")?.Value);
        }

        public MSALAuthenticationResultV2() { }
    }

    public class UserInfo
    {
        public string Username;
        public string Environment;
        public AccountIdV2 HomeAccountId;
    }

    public class AccountIdV2
    {
        public string Identifier;
        public string ObjectId;
        public string TenantId;
    }
    /// <summary>
    /// One shared HttpClient per factory. Its handler is what captures refresh tokens from MSAL's
    /// token responses.
    /// </summary>
    public class RefreshTokenExtractorMsalV2ClientFactory : IMsalHttpClientFactory
    {
        public RefreshTokenExtractionHandler _httpClientHandler = null;
        public HttpClient _httpClient = null;
        public RefreshTokenExtractorMsalV2ClientFactory()
        {
            _httpClientHandler = new RefreshTokenExtractionHandler();
            _httpClient = new HttpClient(_httpClientHandler);

        }

        public HttpClient GetHttpClient()
        {
            return _httpClient;
        }
    }
}
