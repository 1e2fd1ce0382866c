/*
 * Builds URLs for an external authorization handler and token proxies, and gets or refreshes
 * access tokens for Azure apps. The endpoint builders point the handler back at this host's
 * office365/authorize/response route. GetAuthResultUsingAuthCode trades an auth code for a result
 * through the token proxy. GetAccessToken returns a stored token unless it is close to expiry, in
 * which case GetAccessTokenByRefreshToken calls the refresh proxy and writes the new tokens into
 * the cached auth record. Most failures are logged and turned into null, while
 * AdalServiceException is rethrown to the caller.
 */
using System.Net;
using System.Web;

using Zalmevan.Common;
using Zalmevan.Common.CoreHttpContext;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Controllers;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Tracking;

using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

using Newtonsoft.Json;

namespace Zalmevan.Office365.Operations.Auth;

public class AzureAppAuthenticator
{
    /// <summary>
    /// Needs an active HTTP context, because the redirect host and port come from the display URL
    /// of the current request.
    /// </summary>
    public static string GetAuthEndPoint(string appName)
    {
        var context = HttpContextAccessorProxy.GetCurrentContext();
        var AzureAppAuthResultReceiverEndpoint = $"{UrlUtil.GetHostNameWithPort(new Uri(context.Request.GetDisplayUrl()))}office365/authorize/response/{appName}";
        var authUrl = $"{AzureAppSettings.authHandlerUrl}?redirect={AzureAppAuthResultReceiverEndpoint}";
        return authUrl;
    }

    /// <summary>
    /// The requestId is appended to the receiver path, and GetCurrentEndpoint is used so that
    /// proxied requests are redirected to the proxy application endpoint.
    /// </summary>
    public static string GetAuthorizationEndpoint(string appName, string resource, string requestId, string returnUrl, string azureEnvironment)
    {
        var AzureAppAuthResultReceiverEndpoint = $"{GetCurrentEndpoint()}office365/authorize/response/{appName}/{requestId}";
        // Only returnUrl is URL-encoded here; all other values go into the query string as they
        // are.
        var authUrl = $"{AzureAppSettings.authHandlerUrl}?redirect={AzureAppAuthResultReceiverEndpoint}&resource={resource}&appName={appName}&version={AuthorizeController.Version}&returnUrl={HttpUtility.UrlEncode(returnUrl)}&azureEnvironment={azureEnvironment}&useNewApps=true";
        return authUrl;
    }

    public static string GetCurrentEndpoint()
    {
        var context = HttpContextAccessorProxy.GetCurrentContext();

        // A proxy header on the current request switches the base from this request's host to the
        // configured proxy application endpoint.
        var isProxyEndpoint = HttpContextAccessorProxy.IsProxyHeaderFound(context);

        return isProxyEndpoint ? ProductInfo.GetProxyApplicationEndpoint() : UrlUtil.GetHostNameWithPort(new Uri(context.Request.GetDisplayUrl()));
    }

    /// <summary>
    /// The proxy replies with a JSON object of strings whose "authResult" entry holds a serialized
    /// MSALAuthenticationResultV2. Any failure is logged with the app name and gives null,
    /// including an HTTP error status (GetResponse throws for these) and a missing "authResult"
    /// key.
    /// </summary>
    public static MSALAuthenticationResultV2 GetAuthResultUsingAuthCode(string appName, string authCode, string azureEnvironment)
    {
        try
        {
            var endPoint = $"{AzureAppSettings.authTokenProxyUrl}?appName={appName}&code={authCode}&accessEndpoint={AzureAppSettings.GetMicrosoftGrpahFullScope(azureEnvironment)}&version={AuthorizeController.Version}&useNewApps=true";

            var request = (HttpWebRequest)WebRequest.Create(endPoint);
            // Makes sure a header collection exists before the azure-environment header is added
            // to it.
            request.Headers = request.Headers ?? new WebHeaderCollection();
            request.Headers.Add("azure-environment", azureEnvironment);
            request.AutomaticDecompression = DecompressionMethods.GZip;
            var authResultAsJson = new Dictionary<string, string>();

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                using var resStream = response.GetResponseStream();
                using var streamReader = new StreamReader(resStream);
                var resultRaw = streamReader.ReadToEnd();
                authResultAsJson = resultRaw.DeserializeFromJson<Dictionary<string, string>>();
            }

            // A reply without an "authResult" key throws KeyNotFoundException here, and the catch
            // below turns that into a null result.
            var msAuthResult = JsonConvert.DeserializeObject<MSALAuthenticationResultV2>(authResultAsJson?["authResult"]);

            return msAuthResult;
        }
        catch (Exception ex)
        {
            Log.Exception(ex, appName);
        }

        return null;
    }

    /// <summary>
    /// Runs synchronously and only wraps GetAccessToken, always with forceNewToken left false.
    /// </summary>
    public static async Task<string> GetAccessTokenAsync(int tenantId, AzureAppInfo appInfo, string accessPoint)
    {
        return GetAccessToken(tenantId, appInfo, accessPoint);
    }

    /// <summary>
    /// AdalServiceException reaches the caller unchanged. Any other exception is logged and returns
    /// null.
    /// </summary>
    public static string GetAccessToken(int tenantId, AzureAppInfo appInfo, string accessPoint, bool forceNewToken = false)
    {
        string accessTokenAfterRenewal;

        try
        {
            accessTokenAfterRenewal = AzureAppInfo.GetTokenForMicrosoftGraphApp(tenantId, accessPoint, forceNewToken, false);
        }
        catch (AdalServiceException)
        {
            throw;
        }
        catch (Exception e)
        {
            Log.Exception(e);
            accessTokenAfterRenewal = null;
        }

        return accessTokenAfterRenewal;
    }

    /// <summary>
    /// Returns the stored access token while it is still valid, and otherwise renews it from the
    /// stored refresh token. A null auth record is logged as an error and returns null.
    /// </summary>
    public static string GetAccessToken(AzureAppInfo appInfo, Zalmevan.Office365.PersistentObjects.AzureAppAuthInfo appAuthInfo, string accessPoint)
    {
        try
        {
            if (appAuthInfo is not null)
            {
                return IsAccessTokenExpired(appAuthInfo)
                    ? GetAccessTokenByRefreshToken(appAuthInfo, appAuthInfo.refreshToken, accessPoint) : appAuthInfo.accessToken;
            }

            Log.Error($"This should not be logged - {appInfo.name} - {accessPoint}");
        }
        catch (AdalServiceException)
        {
            throw;
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }

        return null;
    }

    /// <summary>
    /// Both sides are compared as UTC ticks, with one minute added to the current time. For
    /// example, a token valid until 30 seconds from now is less than now plus 60 seconds, so it
    /// counts as expired. An exception here returns false, which keeps the current token.
    /// </summary>
    private static bool IsAccessTokenExpired(Zalmevan.Office365.PersistentObjects.AzureAppAuthInfo authResult)
    {
        try
        {
            var currentDateTimeWithBuffer = DateTimeOffset.UtcNow.AddMinutes(1); // add 1 minutes

            if (authResult.tokenValidity < currentDateTimeWithBuffer.UtcTicks)
            {
                Log.Info($"{authResult.tokenValidity} {currentDateTimeWithBuffer.UtcTicks}");
                return true;
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }

        return false;
    }

    /// <summary>
    /// Asks the refresh proxy for new tokens. The proxy's JSON reply carries either an "error" or
    /// an "authResult" string. Both outcomes update the cached auth record, not the appAuthInfo
    /// argument. Every error path ends in the catch at the bottom, so callers only ever see null.
    /// </summary>
    public static string GetAccessTokenByRefreshToken(Zalmevan.Office365.PersistentObjects.AzureAppAuthInfo appAuthInfo, string refreshToken, string accessEndpoint)
    {
        try
        {
            Log.Enabled("Refreshing the token...");

            Dictionary<string, string>? authResultAsJson = null;
            
            var endPoint = $"{AzureAppSettings.refreshTokenProxyUrl}?appName={appAuthInfo.appName}&refreshToken={refreshToken}&accessEndpoint={accessEndpoint}&version={AuthorizeController.Version}&useNewApps={appAuthInfo.isNewAppContext}";

            // The azure-environment header is derived from the tenant's sequence id.
            var authResult = HttpUtil.Get(endPoint, null, new Dictionary<string, string>{{ "azure-environment", MicrosoftEndpointUtil.GetAzureEnvironment(appAuthInfo.tenantSequenceId) }});

            // A null response leaves the dictionary null; the ContainsKey call below then throws,
            // and the outer catch returns null.
            authResultAsJson = authResult?.DeserializeFromJson<Dictionary<string, string>>();

            // For the MailSend app the cached record is held per authorizing user; for all other
            // apps it is held per tenant.
            var appAuthInfoCached = appAuthInfo.appName == AzureAppInfo.MailSend.name ? AzureAppAuthInfoCache.GetByUser(appAuthInfo.authorizerProfileId, appAuthInfo.appName) : AzureAppAuthInfoCache.GetByTenant(appAuthInfo.tenantSequenceId, appAuthInfo.appName);

            if (authResultAsJson.ContainsKey("error"))
            {
                var errorMessage = authResultAsJson["error"];
                Log.Error($"Error occured while fetching the accesstoken by refreshtoken, T:{appAuthInfo.tenantId}, appName:{appAuthInfo.appName}, errorMessage:{errorMessage}");

                // Error codes are matched as substrings of the error text. Codes in this list mark
                // the record as needing a new authorization, while any other error is only
                // reported to the tracker.
                if ((errorMessage.Contains("AADSTS70002") || errorMessage.Contains("AADSTS70000") 
                    || errorMessage.Contains("AADSTS50076") || errorMessage.Contains("AADSTS70008") 
                    || errorMessage.Contains("AADSTS500341") || errorMessage.Contains("AADSTS50057") 
                    || errorMessage.Contains("AADSTS90002") || errorMessage.Contains("AADSTS9002313") 
                    || errorMessage.Contains("AADSTS50079") || errorMessage.Contains("AADSTS50173") 
                    || errorMessage.Contains("AADSTS50158") || errorMessage.Contains("AADSTS40016") 
                    || errorMessage.Contains("AADSTS65001") || errorMessage.Contains("AADSTS135010")) 
                    || errorMessage.Contains("AADSTS700082"))
                {
                    // Only the first failure is written, so errorMsg and updateTime keep the first
                    // error until a later success clears the flag.
                    if (!appAuthInfoCached.authenticationRequired)
                    {
                        appAuthInfoCached.authenticationRequired = true;
                        appAuthInfoCached.errorMsg = errorMessage;
                        appAuthInfoCached.updateTime = DateTime.UtcNow;

                        AzureAppAuthInfoCache.Put(appAuthInfoCached);
                    }
                }
                else
                {
                    Tracker.UpdateAppEvent("GetAccessTokenByRefreshToken-Err", errorMessage);
                }

                // This exception is caught by this method's own catch, which logs it and returns
                // null.
                throw new Exception(errorMessage);
            }

            if (authResultAsJson.ContainsKey("authResult"))
            {
                var authenticationResult = JsonConvert.DeserializeObject<MSALAuthenticationResultV2>(authResultAsJson["authResult"]);

                appAuthInfoCached.refreshToken = authenticationResult.refreshToken;
                appAuthInfoCached.accessToken = authenticationResult.accessToken;
                // The stored validity is 10 seconds before the real expiry. For example, with
                // ExpiresOn at 12:00:00 the stored value is 11:59:50, and together with the
                // one-minute buffer in IsAccessTokenExpired a refresh starts once the time passes
                // 11:58:50.
                appAuthInfoCached.tokenValidity = authenticationResult.ExpiresOn.AddSeconds(-10).UtcTicks;
                appAuthInfoCached.authenticationRequired = false;
                appAuthInfoCached.errorMsg = string.Empty;
                appAuthInfoCached.updateTime = DateTime.UtcNow;

                AzureAppAuthInfoCache.Put(appAuthInfoCached);
                // The per-endpoint entry is keyed by the lower-cased access endpoint.
                appAuthInfoCached.tokenInfo[accessEndpoint.ToLower()] = authenticationResult;

                Log.Info($"T:{appAuthInfo.tenantId}, appName:{appAuthInfo.appName}, AuthInfo updated successfully, UpdatedTime:{appAuthInfo.updateTime}");

                return authenticationResult.accessToken;
            }

            // A reply with neither "error" nor "authResult" also gives null.
            Log.Error("ToDo: handle no authResult scenario");

            return null;
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }

        return null;
    }
}
