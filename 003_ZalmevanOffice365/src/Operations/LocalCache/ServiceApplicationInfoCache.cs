/*
 * Keeps, in process-wide static state, each tenant's service application records loaded from the
 * database, and the access tokens obtained for them from the Microsoft identity platform. Tokens
 * come from client credentials, stored refresh tokens, authorization codes or a certificate on
 * disk. Token callers go through a cache lookup first. On a miss they fetch a new token and store
 * the response with an added "expiryTime" in ticks, either per tenant, app and scope or per user.
 * Initialize must have loaded the app records before any token call, since every fetch reads the
 * client id and secret from them. For tenant-level tokens, the cache lookup must also run before
 * the store, because the lookup creates the nested dictionaries that the store indexes into.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Auth.DelegatedServiceApp;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Persistence;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NHibernate;
using Nito.AsyncEx;
using Polly;
using UserInfo = Zalmevan.Office365.Operations.Auth.UserInfo1;

namespace Zalmevan.Office365.Operations.LocalCache
{
    /// <summary>
    /// Static members do all the work. The single instance member exists to satisfy ITokenProvider
    /// and forwards to the static GetAuthToken.
    /// </summary>
    public class ServiceApplicationInfoCache : ITokenProvider
    {
        /// <summary>
        /// Maps tenant id to app type to the app record. In memory, key and certKey hold decrypted
        /// values. Initialize replaces the whole map, while Persist edits it in place.
        /// </summary>
        private static Dictionary<int, Dictionary<ServiceApplicationName, ServiceAppInfo>> AppInfo = new Dictionary<int, Dictionary<ServiceApplicationName, ServiceAppInfo>>();
        /// <summary>
        /// Maps tenant id to app type to a resource key (the lowercased scope plus ";" plus the
        /// app-context flag). The value is the token response fields plus "expiryTime". A null
        /// value marks a key that has been looked up but not yet filled.
        /// </summary>
        private static ConcurrentDictionary<int, ConcurrentDictionary<ServiceApplicationName, ConcurrentDictionary<string, ConcurrentDictionary<string, object>>>> TokenInfoByTenant = new ConcurrentDictionary<int, ConcurrentDictionary<ServiceApplicationName, ConcurrentDictionary<string, ConcurrentDictionary<string, object>>>>();

        /// <summary>
        /// Per-user token cache. Entries are replaced by Remove then Add, so TokenInfoByUser
        /// equality decides which entry is overwritten. It is a plain HashSet, so every access
        /// takes TokenInfoByUsersLock.
        /// </summary>
        private static HashSet<TokenInfoByUser> TokenInfoByUsers = new HashSet<TokenInfoByUser>();
        /// <summary>
        /// Guards every read and write of TokenInfoByUsers, including replacing and clearing
        /// entries.
        /// </summary>
        private static readonly object TokenInfoByUsersLock = new object();
        /// <summary>
        /// Rebuilds the app cache from the database and drops every cached token, tenant and user
        /// alike. Any exception is logged and swallowed, which leaves the previous app cache in place.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                Log.Info("Initializing ServiceApplicationInfoCache...");
                // The app cache is built in a local dictionary and swapped in once complete, so a
                // reader keeps the previous full snapshot while the reload runs.
                var appInfoMap = new Dictionary<int, Dictionary<ServiceApplicationName, ServiceAppInfo>>();
                // The token caches are reset before the database read. They therefore start empty
                // even when the read throws and the old app cache is kept.
                TokenInfoByTenant = new ConcurrentDictionary<int, ConcurrentDictionary<ServiceApplicationName, ConcurrentDictionary<string, ConcurrentDictionary<string, object>>>>();
                TokenInfoByUsers = new HashSet<TokenInfoByUser>();

                IList<ServiceAppInfo> allServiceApps;
                using (ISession session = DBService.GetSession(false))
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        allServiceApps = session.CreateCriteria<ServiceAppInfo>().List<ServiceAppInfo>();
                        trans.Commit();
                    }
                }

                foreach (ServiceAppInfo appInfo in allServiceApps)
                {
                    // Rows hold encrypted secrets, and the cached copies hold plaintext. Persist
                    // encrypts again only for the database write.
                    appInfo.key = SecurityHelper.Decrypt(appInfo.key);
                    if(appInfo.certKey!=null)
                        appInfo.certKey = SecurityHelper.Decrypt(appInfo.certKey);

                    if (!appInfoMap.ContainsKey(appInfo.tenantId))
                        appInfoMap.Add(appInfo.tenantId, new Dictionary<ServiceApplicationName, ServiceAppInfo>());

                    // A second row for the same tenant and app type is logged and skipped; the
                    // first row is kept and later rows still load.
                    if (!appInfoMap[appInfo.tenantId].TryAdd((ServiceApplicationName)appInfo.serviceAppType, appInfo))
                        Log.Error($"Duplicate ServiceApp for tenantId:{appInfo.tenantId} app :{appInfo.serviceAppType}");
                }
                // Assigning the finished map in a single step is the swap the comment above
                // describes.
                AppInfo = appInfoMap;
            }
            catch (Exception e)
            {
                Log.Exception(e, "Error while initializing ServiceApplicationInfoCache");
            }
        }

        /// <summary>
        /// Drops every tenant and user token but leaves the app records alone, so the next token
        /// call fetches fresh tokens.
        /// </summary>
        public static void RemoveTokensInCache()
        {
            TokenInfoByTenant.Clear();
            lock (TokenInfoByUsersLock)
                TokenInfoByUsers.Clear();
        }

        /// <summary>
        /// An unknown tenant or app type surfaces as KeyNotFoundException from the indexers. It is
        /// logged and turned into a null return, so callers must check for null.
        /// </summary>
        public static ServiceAppInfo Get(int tenantId, ServiceApplicationName appName = ServiceApplicationName.ZalmeVanServiceApplication)
        {
            try
            {
                return AppInfo[tenantId][appName];
            }
            catch (KeyNotFoundException)
            {
                Log.Error($"No ServiceApp found for tenantId:{tenantId} app :{appName.ToString()}");

            }
            catch (Exception e)
            {
                Log.Exception(e, tenantId.ToString());
            }

            return null;
        }

        /// <summary>
        /// Returns the cached inner dictionary itself when the tenant is known. An unknown tenant
        /// gets a new empty dictionary that is not stored.
        /// </summary>
        public static Dictionary<ServiceApplicationName, ServiceAppInfo> GetAllServiceApps(int tenantId)
        {

            if (AppInfo.ContainsKey(tenantId))
                return AppInfo[tenantId];

            return new Dictionary<ServiceApplicationName, ServiceAppInfo>();
        }

        /// <summary>
        /// Looks the app up through the cache, deletes its row, then reloads everything via
        /// Initialize, which also discards all cached tokens for every tenant.
        /// </summary>
        public static bool Delete(int tenantId, ServiceApplicationName appType = ServiceApplicationName.ZalmeVanServiceApplication)
        {
            try
            {
                ServiceAppInfo existingServiceApp = Get(tenantId, appType);
                if (existingServiceApp != null)
                {
                    
                    Log.Info($"Deleting Service App for tenant:{tenantId}");
                    DBService.Delete(existingServiceApp);
                    Initialize();
                }
                else
                    Log.Info($"Unable to Delete Service App for tenant:{tenantId}");
                
                // True only means nothing threw. A missing app is logged and still reported as
                // success.
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, $"TenantId:{tenantId}");
                return false;
            }
        }

        /// <summary>
        /// Chooses update or insert by whether the cache already holds this tenant and app type,
        /// not by querying the database. The same object then becomes the cached entry.
        /// </summary>
        public static bool Persist(ServiceAppInfo serviceAppInfo)
        {
            string key = serviceAppInfo.key;
            // Encrypts both secrets on the object itself just for the database call. They are set
            // back to plaintext at the end, so the cached object matches what Initialize produces.
            serviceAppInfo.key = SecurityHelper.EncryptToString(key);
            
            string certKey = serviceAppInfo.certKey;
            serviceAppInfo.certKey = SecurityHelper.EncryptToString(certKey);

            // A known pair is updated in the database and its cache slot is overwritten with this
            // object.
            if (AppInfo.ContainsKey(serviceAppInfo.tenantId) && AppInfo[serviceAppInfo.tenantId].ContainsKey((ServiceApplicationName) serviceAppInfo.serviceAppType))
            {
                DBService.Update(serviceAppInfo);
                AppInfo[serviceAppInfo.tenantId][(ServiceApplicationName)serviceAppInfo.serviceAppType] = serviceAppInfo;
            }
            else
            {
                DBService.Insert(serviceAppInfo);
                // A new pair is added to the tenant's existing dictionary, or a dictionary is
                // created for a tenant not yet cached.
                if (AppInfo.ContainsKey(serviceAppInfo.tenantId) && AppInfo[serviceAppInfo.tenantId].NotContainsKey((ServiceApplicationName) serviceAppInfo.serviceAppType))
                    AppInfo[serviceAppInfo.tenantId].Add((ServiceApplicationName)serviceAppInfo.serviceAppType, serviceAppInfo);
                else
                    AppInfo.Add(serviceAppInfo.tenantId, new Dictionary<ServiceApplicationName, ServiceAppInfo>
                    {
                        {(ServiceApplicationName) serviceAppInfo.serviceAppType, serviceAppInfo}
                    });
            }

            // Restores the plaintext values, so the object now held in AppInfo carries usable
            // secrets.
            serviceAppInfo.key = key;
            serviceAppInfo.certKey = certKey;
            return true;
        }

        /// <summary>
        /// Runs synchronously despite the Task return type. It resolves the Graph scope for the
        /// tenant and uses the default app with application context.
        /// </summary>
        public static async Task<string> GetTokenForGraph(int tenantId, bool forceNewToken=false)
        {
            return GetAuthToken(tenantId, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId), forceNewToken);
        }
        /// <summary>
        /// Wraps GetAuthToken in a single "Authorization: Bearer &lt;token&gt;" header, passing
        /// through the app and context choice.
        /// </summary>
        public static Dictionary<string, string> GetAuthHeader(int tenantId, string scope, bool forceNewToken = false, ServiceApplicationName appName = ServiceApplicationName.ZalmeVanServiceApplication, bool isAppContext =  true)
        {
            return new Dictionary<string, string>
            {
                {"Authorization", "Bearer " + GetAuthToken(tenantId, scope, forceNewToken, appName, isAppContext)}
            };
        }

        /// <summary>
        /// Builds the per-scope cache key. For example, scope "user.read" with app context false
        /// gives "user.read;False", since bool.ToString yields "True" or "False".
        /// </summary>
        private static string GetResourceKey(string resource, bool isAppContext)
        {
            return resource + ";" + isAppContext.ToString();
        }

        /// <summary>
        /// Redeems an authorization code through MSAL, using the app's client secret. The custom
        /// HTTP client factory captures the raw refresh token, which is stored on the result model
        /// alongside the client id.
        /// </summary>
        internal static MSALAuthenticationResultV2 GetAuthResultUsingAuthCode(int tenantId, string scope, int appNameInt, string code, string replyAddress)
        {
            try
            {
                var tokenEndPoint = MicrosoftEndpointUtil.GetMicrosoftTokenEndpointV2(tenantId);
                // Only the first space-separated scope is sent. For example, "a b" is logged and
                // reduced to "a".
                if (scope.Split(' ').Length > 1)
                    Log.Info("Using first scope to fetch refreshtoken as multiple scope is not supported; scope used:" + scope.Split(' ')[0]);
                scope = scope.Split(' ')[0];

                MSALAuthenticationResultV2? resultMsal = null;
                int maxRetries = 3; // Maximum number of retries
                int delaySeconds = 10; // Delay between retries in seconds

                // Makes up to three attempts with a 10-second blocking sleep between them. After
                // the third failure the loop ends and null is returned.
                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    try
                    {
                        // The app is looked up again on every attempt. A missing app is logged and
                        // ends the loop through the break below, without retrying.
                        var appInfo = Get(tenantId, (ServiceApplicationName)appNameInt);
                        if (appInfo != null)
                        {
                            var httpClientFactory = new RefreshTokenExtractorMsalV2ClientFactory();
                            // Initialize the ConfidentialClientApplication
                            var app = ConfidentialClientApplicationBuilder.Create(appInfo.clientId.ToString())
                                .WithClientSecret(appInfo.key)
                                .WithAuthority(MicrosoftEndpointUtil.GetAuthorityUrl(tenantId))
                                .WithHttpClientFactory(httpClientFactory) // Set the custom HTTP client factory
                                .WithRedirectUri(replyAddress)
                                .Build();

                            // Acquire the token using the authorization code
                            var result = app.AcquireTokenByAuthorizationCode(new[] { scope }, code).ExecuteAsync().Result;

                            // Map the result to the custom AuthenticationResultModel if needed
                            var model = new MSALAuthenticationResultV2(result, httpClientFactory._httpClientHandler._refreshToken, appInfo.clientId);
                            if (model.refreshToken.IsNullOrEmpty())
                                Log.Info("refresh token not found in auth result");
                            resultMsal = model;
                        }
                        else
                        {
                            Log.Error($"App info return as null, T:{tenantId}, appNameInt:{appNameInt}");
                        }

                        // Reached after success or a missing app. Only an exception skips it and
                        // leads to another attempt.
                        break;
                    }
                    catch (MsalServiceException e)
                    {
                        Log.Exception(e);
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                    }

                    // Optional delay before retrying
                    if (attempt < maxRetries)
                    {
                        // Sleeps only after attempts 1 and 2, so total wait before giving up is at
                        // most 20 seconds.
                        Log.Info($"Retrying in {delaySeconds} seconds (Attempt {attempt} of {maxRetries})...");
                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(delaySeconds));
                    }
                }
                return resultMsal;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }
        /// <summary>
        /// The delegated app takes its own token path, keyed by module. Every other app goes
        /// through the scope-based cache below.
        /// </summary>
        public static string GetAuthToken(int tenantId, string scope, bool forceNewToken, ServiceApplicationName appName, bool isAppContext, Module module)
        {
            if(appName == ServiceApplicationName.ZalmeVanDelegatedService)
                return DelegatedServiceAppTokenGenerator.GetAccessTokenForTenant(tenantId, module, forceNewToken);
            
            return GetAuthToken(tenantId, scope, forceNewToken, appName, isAppContext);

        }

        /// <summary>
        /// ITokenProvider entry point, fixed to the default service application and application
        /// context.
        /// </summary>
        public string GetAuthToken(int tenantId, string scope, bool forceNewToken = false) => GetAuthToken(tenantId, scope, forceNewToken, ServiceApplicationName.ZalmeVanServiceApplication, true);

        /// <summary>
        /// Returns a cached token, or fetches and caches a new one. It returns null when the app is
        /// unknown, the fetch fails or anything throws.
        /// </summary>
        public static string GetAuthToken(int tenantId, string scope, bool forceNewToken = false, ServiceApplicationName appName = ServiceApplicationName.ZalmeVanServiceApplication, bool isAppContext =  true)
        {
            try
            {
                // Checking the app first keeps FetchAccessToken from reading secrets off a null
                // record.
                if (Get(tenantId, appName) is null)
                {
                    Log.Error($"Service App '{appName}' not found for Tenant:{tenantId}.");
                    return null;
                }

                Dictionary<string, object> tokenInfo = null;
                // Besides reading, this call creates the nested dictionaries and the null
                // placeholder for the key, which the indexers below depend on.
                var cachedToken = GetTokenFromTokenInfoByTenantCache(tenantId, scope, forceNewToken, appName, isAppContext);
                if (cachedToken.IsNotNullOrNonEmpty())
                    return cachedToken;
                
                tokenInfo = FetchAccessToken(tenantId, scope, appName, isAppContext);

                // When a fetch fails, whatever token is still stored under this key is returned,
                // even if it is inside the expiry margin or a new token was forced. With only the
                // placeholder present, nothing is returned.
                if (tokenInfo is null)
                    if (TokenInfoByTenant[tenantId][appName].ContainsKey(GetResourceKey(scope.ToLower(),isAppContext)) && TokenInfoByTenant[tenantId][appName][GetResourceKey(scope.ToLower(), isAppContext)] != null)
                        return TokenInfoByTenant[tenantId][appName][GetResourceKey(scope.ToLower(),isAppContext)]["access_token"]?.ToString();

                if(tokenInfo != null)
                {
                    // The key built here uses the lowercased scope, matching the cache lookup.
                    TokenInfoByTenant[tenantId][appName][GetResourceKey(scope.ToLower(),isAppContext)] = new ConcurrentDictionary<string, object>(tokenInfo);
                    return tokenInfo?["access_token"].ToString();
                }
                else
                    Log.Error(" FetchAccessToken returns null");
            }
            catch(Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        /// <summary>
        /// Lowercases the scope, so "User.Read" and "user.read" share one entry. It returns a
        /// stored token only when a refresh is not forced and the token expires more than five
        /// minutes from now. For example, a token stored at 10:00 with expiryTime 10:58 is served
        /// until 10:53.
        /// </summary>
        public static string GetTokenFromTokenInfoByTenantCache(int tenantId, string scope, bool forceNewToken, ServiceApplicationName appName = ServiceApplicationName.ZalmeVanServiceApplication, bool isAppContext =  true)
        {
            scope = scope.ToLower();
            ConcurrentDictionary<string, object> tokenInfo = null;

            // These checks create missing levels, so after this method the tenant, app and
            // resource key always exist, the last one possibly with a null value.
            if (!TokenInfoByTenant.ContainsKey(tenantId))
                TokenInfoByTenant[tenantId] = new ConcurrentDictionary<ServiceApplicationName, ConcurrentDictionary<string, ConcurrentDictionary<string, object>>>();

            if (!TokenInfoByTenant[tenantId].ContainsKey(appName))
                TokenInfoByTenant[tenantId][appName] = new ConcurrentDictionary<string, ConcurrentDictionary<string, object>>();

            if (!TokenInfoByTenant[tenantId][appName].ContainsKey(GetResourceKey(scope, isAppContext)))
                TokenInfoByTenant[tenantId][appName][GetResourceKey(scope, isAppContext)] = null;

            if (TokenInfoByTenant[tenantId][appName].ContainsKey(GetResourceKey(scope, isAppContext)))
                tokenInfo = TokenInfoByTenant[tenantId][appName][GetResourceKey(scope, isAppContext)];

            // The cast works because "expiryTime" is always stored as a boxed long of ticks. Any
            // other type stored there would make it throw.
            if (!forceNewToken && tokenInfo != null)
            {
                var expTime = (long)tokenInfo["expiryTime"];
                if (expTime > DateTime.UtcNow.AddMinutes(5).Ticks)
                    return tokenInfo["access_token"].ToString();
            }
            return null;
        }

        /// <summary>
        /// Application context uses client credentials. Otherwise a stored refresh token for the
        /// tenant is tried instead.
        /// </summary>
        private static Dictionary<string, object> FetchAccessToken(int tenantId, string scope, ServiceApplicationName appName = ServiceApplicationName.ZalmeVanServiceApplication, bool isAppContext =  true)
        {
            // This path loops over every authorized context of the tenant and app, and the first
            // one that yields a token wins.
            if(!isAppContext)
                return FetchAccessTokenByRefreshToken(tenantId, scope, appName);

            // Polly retries only on exceptions, up to three more runs 30 seconds apart. An error
            // body returns null at once without retrying.
            return Policy.Handle<Exception>().WaitAndRetry(3,retryAttempt => TimeSpan.FromSeconds(30), RetryUtil.onRetry)
                .Execute(() =>
                    {
                        var url = MicrosoftEndpointUtil.GetMicrosoftTokenEndpointV2(tenantId);
                        var app = Get(tenantId, appName);
                        var bodyParam = new Dictionary<string, string>
                        {
                            {"grant_type", "client_credentials"},
                            {"client_id", app.clientId.ToString()},
                            {"client_secret", app.key},
                            {"scope", scope}
                        };

                        string response = HttpUtil.PostAsForm(url, null, null, bodyParam);
                        var token = response.DeserializeFromJson<Dictionary<string, object>>();
                        // A response carrying "error_description" counts as failure, as does one
                        // that does not deserialize.
                        if (token is null || token.ContainsKey("error_description"))
                        {
                            Log.Error("Returning Null Token. Response:" + (response ?? "empty response received"));
                            return null;
                        }

                        // Expiry is set 100 seconds before the reported lifetime. For example,
                        // expires_in 3599 gives now plus 3499 seconds. If that value cannot be
                        // read, now plus 1680 seconds is used.
                        token["expiryTime"] = ExceptionUtil.Try<long?>(() =>
                        {
                            var validity = DateTime.UtcNow;
                            validity = validity.AddSeconds(Convert.ToInt32(token["expires_in"]) - 100);
                            return validity.Ticks;
                        }, null) ?? DateTime.UtcNow.AddSeconds(1680).Ticks;

                        return token;
                    }
                );
        }

        /// <summary>
        /// Per-user variant. A cache miss loads this account's stored authorization and redeems its
        /// refresh token, then caches the result under the account, tenant, authorizer, scope and
        /// app.
        /// </summary>
        public static string GetAccessTokenForUser(long accountId, int tenantId, Guid appAuthorizerId, string scope, bool forceNewToken = false, ServiceApplicationName appName = ServiceApplicationName.ZalmeVanServiceApplication)
        {
            try
            {
                Dictionary<string, object> tokenInfo = null;
                var cachedToken = GetAccessTokenFromTokenInfoByUserCache(accountId, tenantId, appAuthorizerId, scope, forceNewToken, appName);
                if (cachedToken != null)
                {
                    return cachedToken;
                }
                // A null result here is passed on, and the refresh-token method logs it and
                // returns null.
                ServiceAppAuthInfo serviceAppAuthInfo = ServiceAppAuthInfoCache.GetServiceAppAuthInfo(accountId, tenantId, appName, appAuthorizerId);
                tokenInfo = FetchAccessTokenByRefreshToken(tenantId, scope, appName, serviceAppAuthInfo);
                if (tokenInfo != null)
                {
                    var info = new TokenInfoByUser(accountId, tenantId, appName, appAuthorizerId, scope);
                    info.TokenInfo = tokenInfo;
                    lock (TokenInfoByUsersLock)
                    {
                        // Remove then Add replaces any entry that TokenInfoByUser treats as equal,
                        // so the set holds only the latest token for that identity.
                        TokenInfoByUsers.Remove(info);
                        TokenInfoByUsers.Add(info);
                    }
                    return tokenInfo["access_token"].ToString();
                }

                return null;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        /// <summary>
        /// Unlike the tenant cache, the scope is compared as given, without lowercasing. The expiry
        /// margin is one minute rather than five.
        /// </summary>
        public static string GetAccessTokenFromTokenInfoByUserCache(long accountId, int tenantId, Guid appAuthorizerId, string scope, bool forceNewToken, ServiceApplicationName appName = ServiceApplicationName.ZalmeVanServiceApplication)
        {
            if (!forceNewToken)
            {
                TokenInfoByUser info;
                // Scans the set under the lock and uses the first entry matching all five fields.
                lock (TokenInfoByUsersLock)
                    info = TokenInfoByUsers.Where(x => x.AccountId == accountId && x.TenantId == tenantId && x.AppAuthorizerId == appAuthorizerId && x.Scope == scope && x.ServiceApplicationName == appName).FirstOrDefault();
                if (info != null)
                {
                    var tokenInfo = info.TokenInfo;
                    var expTime = (long)tokenInfo["expiryTime"];
                    // For example, expiryTime 10:30 means the token is served until 10:29.
                    if (expTime > DateTime.UtcNow.AddMinutes(1).Ticks)
                        return tokenInfo["access_token"].ToString();
                }
            }
            return null;
        }


        /// <summary>
        /// Tries each authorization context of the tenant and app in list order and returns the
        /// first token obtained. It returns null when there are none or all fail.
        /// </summary>
        public static Dictionary<string, object> FetchAccessTokenByRefreshToken(int tenantId, string scope, ServiceApplicationName appName)
        {
            try
            {
                var appAuthList = ServiceAppAuthInfoCache.GetByTenant(tenantId, appName).ToList();
                if (appAuthList.Count == 0)
                {
                    Log.Error($"No Authenticated Context T: {tenantId} resource:{scope} appp:{appName}");
                    return null;
                }
                // Each context gets its own full retry cycle inside the called overload, so a long
                // list can take a while.
                foreach (ServiceAppAuthInfo appAuthInfo in appAuthList)
                {
                    var response = FetchAccessTokenByRefreshToken(tenantId, scope, appName, appAuthInfo);

                    if (response != null)
                    {
                        return response;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
            return null;
        }

        /// <summary>
        /// Redeems one stored refresh token. On success it writes the rotated refresh token and
        /// status back through Put. On listed failures it flags the authorization as needing
        /// re-authentication. It returns the token fields with "expiryTime", or null.
        /// </summary>
        public static Dictionary<string, object> FetchAccessTokenByRefreshToken(int tenantId, string scope, ServiceApplicationName appName, IDelegatedApplicationAuthInfoBasic appAuthInfo)
        {
            string response = null;
            try
            {
                ServiceAppInfo appInfo = Get(tenantId, appName);
                // For a tenant added by an MSP, delegated-app authorizations issued to the MSP's
                // client id are redeemed with the MSP tenant's app credentials instead of the
                // tenant's own.
                if(ScopeInfoCache<TenantInfo>.Get(tenantId,true).isAddedByMsp && appName == ServiceApplicationName.ZalmeVanDelegatedService && TenantInfo.mspTenantInfo != null && appAuthInfo?.appClientId == Get(TenantInfo.mspTenantId, appName).clientId)
                    appInfo = Get(TenantInfo.mspTenantId, appName);
                else
                    appInfo = Get(tenantId, appName);
                if (appInfo == null || appAuthInfo == null)
                {
                    Log.Error($"T:{tenantId} unable to fetch access token [appInfo:{appInfo != null}, appAuthInfo:{appAuthInfo != null}]");
                    return null;
                }

                // An authorization belonging to another tenant is refused. The exception is caught
                // below, so the caller just gets null.
                if (appAuthInfo.tenantSequenceId != tenantId)
                {
                    Log.Error("Prohibited action");

                    appAuthInfo = null;
                    throw new NotSupportedException();
                }

                // Retries run only when the lambda throws, up to three more times 30 seconds
                // apart. "offline_access" is added to the scope so a new refresh token comes back.
                Policy.Handle<Exception>().WaitAndRetry(3, retryAttempt => TimeSpan.FromSeconds(30), RetryUtil.onRetry)
                        .Execute(() =>
                        {
                            var url = MicrosoftEndpointUtil.GetMicrosoftTokenEndpointV2(tenantId);

                            var bodyParam = new Dictionary<string, string>
                        {
                            {"grant_type", "refresh_token"},
                            {"refresh_token", appAuthInfo.refreshToken},
                            {"client_id", appInfo.clientId.ToString()},
                            {"client_secret", appInfo.key},
                            {"scope", scope+" offline_access"}
                        };
                            // A failed post is only logged. The response then keeps its earlier
                            // value, and if it is still null, deserializing it throws, which hands
                            // the attempt back to the retry policy.
                            try
                            {
                                response = HttpUtil.PostAsForm(url, null, null, bodyParam);
                            }
                            catch (Exception e)
                            {
                                Log.Exception(e);
                            }
                            // The error body is only examined here. Its content still falls
                            // through to the check below, which returns null because no refresh
                            // token is present.
                            var responseData = JsonConvert.DeserializeObject<Dictionary<string, object>>(response);
                            if (responseData!=null && responseData.ContainsKey("error_description"))
                            {
                                var failedReason = responseData["error_description"].ToString();
                                Log.Error(
                                    $"Error occurred while fetching the access token by refresh token, T:{appAuthInfo.tenantId}, appName:{appAuthInfo.appName}, errorMessage:{failedReason}");

                                // These listed codes mean the stored consent can no longer be
                                // used. Other error codes are logged without changing the
                                // authorization's state.
                                if (failedReason.Contains("AADSTS70002") || failedReason.Contains("AADSTS70000") ||
                                    failedReason.Contains("AADSTS50076") || failedReason.Contains("AADSTS70008") ||
                                    failedReason.Contains("AADSTS500341") || failedReason.Contains("AADSTS50057") ||
                                    failedReason.Contains("AADSTS90002") || failedReason.Contains("AADSTS9002313") ||
                                    failedReason.Contains("AADSTS50079") || failedReason.Contains("AADSTS50173") ||
                                    failedReason.Contains("AADSTS50158") || failedReason.Contains("AADSTS40016") ||
                                    failedReason.Contains("AADSTS65001") || failedReason.Contains("AADSTS900144") ||
                                    failedReason.Contains("AADSTS135010") || failedReason.Contains("AADSTS700082") )
                                {
                                    // Flagging happens only on the first such failure. That keeps
                                    // the stored error message and update time from being
                                    // rewritten on every call, and avoids reinitializing reporting
                                    // again.
                                    if (!appAuthInfo.authenticationRequired)
                                    {
                                        appAuthInfo.authenticationRequired = true;
                                        appAuthInfo.errorMsg = failedReason;
                                        appAuthInfo.updateTime = DateTime.UtcNow;
                                        appAuthInfo.Put();

                                        AdvancedReportingInfo.Initialize(tenantId, false);
                                    }

                                }
                            }
                        });

                // Reaching this point with a response requires a new refresh token in it. Without
                // one, nothing is stored and null is returned.
                if (response is not null)
                {
                    var authResult = JsonConvert.DeserializeObject<GraphAuthenticationResult>(response);
                    // This check also covers an error body, which deserializes without a
                    // refresh_token.
                    if (String.IsNullOrEmpty(authResult?.refresh_token))
                    {
                        return null;
                    }

                    // The provider may rotate refresh tokens, so the new one replaces the old
                    // before it is persisted. A success also clears any earlier re-authentication
                    // flag.
                    appAuthInfo.refreshToken = authResult.refresh_token;
                    appAuthInfo.accessToken = authResult.access_token;
                    appAuthInfo.tokenValidity = DateTimeOffset.UtcNow.AddMinutes(30).UtcTicks;
                    appAuthInfo.authenticationRequired = false;
                    appAuthInfo.errorMsg = string.Empty;
                    appAuthInfo.updateTime = DateTime.UtcNow;
                    appAuthInfo.Put();

                    var token = response.DeserializeFromJson<Dictionary<string, object>>();
                    if (token == null)
                    {
                        Log.Enabled("Returning Null Token.");
                        return null;
                    }

                    // Expiry is set 40 seconds before the reported lifetime. For example,
                    // expires_in 3600 gives now plus 3560 seconds. If that fails, 0 ticks makes
                    // both caches treat the token as already expired.
                    token["expiryTime"] = ExceptionUtil.Try(() =>
                    {
                        var validity = DateTime.UtcNow;
                        validity = validity.AddSeconds(authResult.expires_in - 40);
                        return validity.Ticks;
                    }, 0L);
                    return token;
                }
                else
                    return null;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
            
        }


        /// <summary>
        /// Gets an app-only token through MSAL with the tenant's certificate file and certKey
        /// password. With throwExcep the MSAL error is rethrown to the caller, otherwise it is
        /// logged and null is returned.
        /// </summary>
        public static string FetchAccessTokenByCert(int tenantId, string resource, bool throwExcep = false)
        {
            try
            {
                var domain = ScopeInfoCache<TenantInfo>.GetScopeGuid(tenantId).ToString();
                string authority = MicrosoftEndpointUtil.GetLoginEndpoint(tenantId) + domain;
                // The certificate is expected at configDirectory\<tenantId>\<CertName>.pfx.
                string pathToCert = Plugin.Office365.configDirectory + "\\" + tenantId + "\\" + ServiceApplicationType.ZalmevanServiceApplication.CertName + ".pfx";
                var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(pathToCert, Get(tenantId, ServiceApplicationName.ZalmeVanServiceApplication).certKey, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet);

                string cliendId = Get(tenantId, ServiceApplicationName.ZalmeVanServiceApplication).clientId.ToString();
                var app = ConfidentialClientApplicationBuilder.Create(cliendId).WithAuthority(authority).WithCertificate(cert).WithCacheOptions(CacheOptions.EnableSharedCacheOptions).Build();
                // Blocking on .Result wraps failures in AggregateException, which is why a second
                // catch digs out the MSAL exception.
                var result = app.AcquireTokenForClient(new[]{resource}).ExecuteAsync().Result;
                return result.AccessToken;
            }
            catch (MsalServiceException e)
            {
                if(throwExcep)
                    throw e;
                else
                    Log.Exception(e, "");
            }
            catch (AggregateException exception)
            {
                // Holds the first MsalServiceException found among the inner exceptions.
                Exception msalServiceException = null;
                // Handle rethrows, as a new AggregateException, any inner exception that is not an
                // MsalServiceException, so only the MSAL case continues past this call.
                exception.Handle(x => {
                    if (x is MsalServiceException) {
                        msalServiceException = x;
                        return true;
                    }

                    return false;
                });
                if(throwExcep)
                    throw msalServiceException ?? exception;

                Log.Exception(exception, "");
            }
            return null;
        }

        /// <summary>
        /// Probes certificate authentication and returns a status code: 0 for a token, -2 when the
        /// message contains AADSTS500014, and -1 for every other failure.
        /// </summary>
        public static int TryFetchAccessTokenByCert(int tenantId, string resource,bool isRetry = false)
        {
            try
            {
                string token = FetchAccessTokenByCert(tenantId, resource, true);
                // FetchAccessTokenByCert returns null only when it swallowed an error, which maps
                // to -1.
                return token!=null?0:-1;
            }
            catch (MsalServiceException e)
            {
                Log.Info(e.ToJsonString(true));
                // An expired certificate key triggers one renewal of the app's key or secret, a
                // 10-second wait, and a single recursive retry with isRetry set so the renewal
                // cannot loop.
                if (e.Message.Contains("AADSTS700027") && e.Message.Contains("The key used is expired"))
                {
                    if (!isRetry)
                    {
                            
                        Log.Info($"Certificate expired for tenant : T:{tenantId}. Trying to renew...");
                        ServiceAppManagement.GetZalmevanServiceApplicationManagement(tenantId).UpdateKeyOrSecret(true, true);
                        System.Threading.Thread.Sleep(10000);
                        return TryFetchAccessTokenByCert(tenantId, resource, true);
                    }
                    else
                    {
                        Log.Info($"Certificate Expiration handling is failed for tenant : T:{tenantId}");
                    }

                }

                // Also checked after a failed renewal retry, so a later error of this kind still
                // maps to -2.
                if(e.Message.Contains("AADSTS500014"))
                    return -2;
                    
                    
                Log.Exception(e, "");
            }
            catch (Exception e)
            {
                Log.Error("UnExpected Exception Occurred");
                Log.Exception(e);
            }

            return -1;
        }

        /// <summary>
        /// App-only token through MSAL with the certificate. The tenant is given as its GUID rather
        /// than as an authority URL, and any failure is logged and yields null.
        /// </summary>
        public static string GetAccessTokenForClient(int TenantId, string[] scopes)
        {
            try
            {
                ServiceAppInfo appInfo = Get(TenantId, ServiceApplicationName.ZalmeVanServiceApplication);
                string pathToCert = Plugin.Office365.configDirectory + "\\" + TenantId + "\\" + ServiceApplicationType.ZalmevanServiceApplication.CertName + ".pfx";

                var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(pathToCert, Get(TenantId, ServiceApplicationName.ZalmeVanServiceApplication).certKey, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet);

                // Any tenant GUID stored on the app record is used in preference to the tenant
                // scope GUID.
                var clientApp = ConfidentialClientApplicationBuilder.Create(appInfo.clientId.ToString()).WithCertificate(cert).WithTenantId(GetTenantGuid(TenantId).ToString()).Build();

                // AsyncContext.Run blocks on the async MSAL call and unwraps its exception,
                // instead of wrapping it as .Result would.
                AuthenticationResult authRes = AsyncContext.Run(() => clientApp.AcquireTokenForClient(scopes).ExecuteAsync());

                var token = authRes.AccessToken;
                return token;
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }
            return null;
        }

        /// <summary>
        /// Uses the app record's tenant GUID when the app exists and the GUID is set. Otherwise it
        /// falls back to the tenant's scope GUID.
        /// </summary>
        public static Guid GetTenantGuid(int tenantId)
        {
            ServiceAppInfo appInfo = Get(tenantId, ServiceApplicationName.ZalmeVanServiceApplication);
            if (appInfo == null || appInfo.tenantGuid == Guid.Empty)
            {
                return ScopeInfoCache<TenantInfo>.GetScopeGuid(tenantId);
            }

            return appInfo.tenantGuid;
        }

        /// <summary>
        /// Resolves the delegated app's authorization for an identifier, module and auth scope
        /// through the functionality mapper. A Profile scope caches in the user set, and other
        /// scopes cache in the tenant cache under the identifier cast to int. It returns null when
        /// no mapper exists or the token cannot be obtained.
        /// </summary>
        public static string GetAccessTokenFromDelegatedService(long identifier, Module module, bool forceNewToken, AuthScope authScope, bool doReAuthUsingMSP = true)
        {
            var mapper = DelegatedServiceAppFunctionalityMapper.GetFunctionalityMapper(identifier, module, authScope);

            if (mapper != null)
            {
                string scope = mapper.Scopes.Join(" ");
                var resourceKey = GetResourceKey(scope.ToLower(), false);

                // For non-Profile scopes this lookup also creates the nested tenant-cache entries
                // that the store at the end of the method relies on.
                var tokenFromTokenInfoByTenant = authScope == AuthScope.Profile ? 
                    GetAccessTokenFromTokenInfoByUserCache(mapper.AppAuthorizerProfileId, mapper.TenantId, mapper.AppAuthorizerId, scope, forceNewToken, ServiceApplicationName.ZalmeVanDelegatedService): 
                    GetTokenFromTokenInfoByTenantCache((int)identifier, scope, forceNewToken, ServiceApplicationName.ZalmeVanDelegatedService, false);
                
                if (tokenFromTokenInfoByTenant.IsNotNullOrNonEmpty())
                {
                    return tokenFromTokenInfoByTenant;
                }

                var appName = ServiceApplicationName.ZalmeVanDelegatedService;
                
                var appAuthInfo = ServiceAppAuthInfoCache.GetServiceAppAuthInfo(mapper.AppAuthorizerProfileId, mapper.TenantId, appName, mapper.AppAuthorizerId);
                var tokenInfo = (Dictionary<string, object>)null;
                // A null authorization is handled inside the fetch, which logs and returns null.
                tokenInfo = FetchAccessTokenByRefreshToken(mapper.TenantId, scope, appName, appAuthInfo);

                // Runs after the fetch because the fetch may have just set or cleared
                // authenticationRequired. The mapper is updated only when its copy differs.
                if(appAuthInfo != null && mapper.AuthenticationRequired != appAuthInfo.authenticationRequired)
                    DelegatedServiceAppFunctionalityMapper.UpdateFunctionalityMapper(appAuthInfo, module);
                
                if(tokenInfo is null)
                {
                    Log.Error($"Token info returned as null, module:{module}, doReAuthUsingMSP:{doReAuthUsingMSP}");
                    // When the authorization needs re-authentication and the tenant is MSP-managed
                    // and allowed to authorize this module through the MSP, the whole lookup runs
                    // once more with doReAuthUsingMSP off, so it cannot recurse again.
                    if (doReAuthUsingMSP && appAuthInfo != null && appAuthInfo.authenticationRequired && ScopeInfoCache<TenantInfo>.Get(mapper.TenantId).isAddedByMsp && 
                        DelegatedServiceAppFunctionalityMapper.IsModuleAuthorizedUsingMSP(mapper.TenantId, module) && DelegatedServiceAppFunctionalityMapper.AuthUsingMSPTenant(mapper.TenantId, module))
                    {
                        return GetAccessTokenFromDelegatedService(identifier, module, forceNewToken, authScope, false);
                    }

                    return null;
                }

                // Profile tokens are replaced in the user set by Remove then Add, like per-user
                // tokens, and never reach the tenant cache.
                if (authScope == AuthScope.Profile)
                {
                    var info = new TokenInfoByUser(identifier, mapper.TenantId, ServiceApplicationName.ZalmeVanDelegatedService, mapper.AppAuthorizerId, scope);
                    info.TokenInfo = tokenInfo;
                    lock (TokenInfoByUsersLock)
                    {
                        TokenInfoByUsers.Remove(info);
                        TokenInfoByUsers.Add(info);
                    }
                    return tokenInfo["access_token"].ToString();
                }

                // Uses resourceKey built from the lowercased scope, matching the lookup above.
                TokenInfoByTenant[(int)identifier][appName][resourceKey] = new ConcurrentDictionary<string, object>(tokenInfo);
                return tokenInfo?["access_token"].ToString();
            }

            Log.Error($"DelegatedServiceAppFunctionalityMapper not found, id:{identifier}, module:{module}, authscope:{authScope}");
            return null;
        }

        /// <summary>
        /// Returns null when the mapper or the authorization cannot be found.
        /// </summary>
        public static string GetRefreshTokenOfDelegatedServiceApp(long id, Module module, AuthScope authScope)
        {
            return GetAuthInfo(id, module, authScope)?.refreshToken;
        }

        /// <summary>
        /// Finds the delegated app's stored authorization through the mapper's authorizer profile,
        /// tenant and authorizer ids. Failures are logged and give null.
        /// </summary>
        public static IDelegatedApplicationAuthInfoBasic GetAuthInfo(long id, Module module, AuthScope authScope)
        {
            try
            {
                var mapper = DelegatedServiceAppFunctionalityMapper.GetFunctionalityMapper(id, module, authScope);
                if(mapper == null)
                {
                    Log.Error($"functionality mapper not found. [{id},{module.ToString()},{authScope.ToString()}]");
                    return null;
                }
                ServiceAppAuthInfo appAuthInfo = ServiceAppAuthInfoCache.GetServiceAppAuthInfo(mapper.AppAuthorizerProfileId, mapper.TenantId, ServiceApplicationName.ZalmeVanDelegatedService, mapper.AppAuthorizerId);
                if (appAuthInfo != null)
                    return appAuthInfo;

                Log.Error($"Service app auth info not found. Id:{id}, Module:{module}, AuthScope:{authScope}");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        /// <summary>
        /// The error flag on Obsolete makes any call to this method a compile error.
        /// </summary>
        [Obsolete("use MSAL library Instead", true)]
        public static void ApplyUserInfo(GraphAuthenticationResult tokenInfo)
        {
            try
            {
                // The user-info endpoint comes from the discovery document when it lists one. A
                // listed but null value becomes an empty string, and otherwise the default
                // endpoint is kept.
                var discoveryUrl = "https://login.microsoftonline.com/common/v2.0/.well-known/openid-configuration";

                string userInfoEndpoint = "https://graph.microsoft.com/oidc/userinfo";
                string userInfoConfig = HttpUtil.Get(discoveryUrl);
                if (!userInfoConfig.IsNullOrEmpty())
                {
                    var jObject = JObject.Parse(userInfoConfig);
                    if (jObject.ContainsKey("userinfo_endpoint"))
                    {
                        userInfoEndpoint = jObject["userinfo_endpoint"]?.ToString() ?? "";
                    }
                }
                var response = HttpUtil.Get(userInfoEndpoint, null, new Dictionary<string, string>
                {
                    {"Authorization", "Bearer " + tokenInfo.access_token}
                });
                tokenInfo.UserInfo = JsonConvert.DeserializeObject<UserInfo>(response);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Removes one tenant and app's token bucket and that pair's per-user tokens, leaving the
        /// app records and other apps' tokens in place.
        /// </summary>
        public static void ClearCache(int tenantId, ServiceApplicationName appName)
        {
            if (TokenInfoByTenant.ContainsKey(tenantId) && TokenInfoByTenant[tenantId].ContainsKey(appName))
            {
                // Removing the whole app level means the next lookup rebuilds the nested
                // dictionaries from scratch.
                TokenInfoByTenant[tenantId].Remove(appName, out _);
            }

            lock (TokenInfoByUsersLock)
                TokenInfoByUsers.RemoveWhere(x => x.TenantId == tenantId && x.ServiceApplicationName == appName);
        }
    }
}
