/*
 * Runs the OAuth authorization-code flow against Microsoft identity endpoints for this product's
 * Azure apps and per-tenant service apps. An outgoing step (GetAuthorizationEndpointForApp,
 * AuthorizeServiceApp, GetDelegatedServiceAppAuthorizationEndpoint) builds an authorization URL.
 * When it has extra context, such as a caller object or the service-app flag, tenant and scope, it
 * stores that as JSON in BrowserTabCache under a fresh GUID, which travels as the requestId. The
 * callback (Response, ResponseV3630, CollectCodeForServiceApp) reads that entry back to decide how
 * to redeem the code, then redirects the browser. A handful of status, scope and setup endpoints
 * share the same caches and the IsLocalRedirect host check.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Common;
using Zalmevan.Configurations.Entities;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management;
using Zalmevan.Office365.Operations.Auth.DelegatedServiceApp;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Filters.Encode;
using Zalmevan.ProductCore.Essentials.Security;
using Microsoft.AspNetCore.Mvc;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Zalmevan.ProductCore.Essentials.Results;
using Zalmevan.Configurations;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.LocalCache;
using Microsoft.AspNetCore.Http.Extensions;

namespace Zalmevan.Office365.Controllers
{
    /// <summary>
    /// All routes below sit under office365/authorize, and every redirect-producing action sends a
    /// 301 Moved.
    /// </summary>
    [Route("office365/authorize")]
    [ApiController]
    [SkipResponseTransform]
    public class AuthorizeController : ControllerBase
    {
        /// <summary>
        /// Process-wide static shared by every request and every controller instance; setVersion
        /// overwrites it for all of them.
        /// </summary>
        public static string Version = "3.0";
        /// <summary>
        /// Callback for ordinary and service-app authorizations. The azureEnvironment query value
        /// wins; otherwise the request header is used, then the configured default.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("response/{appName}/{requestId}")]
        [AllowAnonymous]
        public HttpResponseMessage Response(string appName, string requestId, string code, string state,
            string returnUrl, string error, string errorDescription, string azureEnvironment = null)
        {
            // Resolving here means the environment is fixed before the code is redeemed, so
            // GetAuthResult and the token exchange agree on which cloud to call.
            azureEnvironment = azureEnvironment ?? GetAzureEnvironmetFromHeader();
            var authResult = GetAuthResult(appName, requestId, code, state, returnUrl, error, errorDescription, azureEnvironment);
            return ProcessAuthResult(authResult, appName, requestId, returnUrl, error, errorDescription);
        }

        /// <summary>
        /// Reads the azure-environment request header. If the header is absent, or reading the
        /// context throws (for example when there is no current request), it falls back to
        /// AppConfig.azureEnvironment, logging any exception rather than letting it propagate.
        /// </summary>
        private static string GetAzureEnvironmetFromHeader()
        {
            try
            {
                var context = Common.CoreHttpContext.HttpContextAccessorProxy.GetCurrentContext();
                var headers = context.Request.Headers;
                return headers?.ContainsKey("azure-environment") == true
                    ? (string)headers["azure-environment"]
                    : ProductCore.AppEnvironment.AppConfig.azureEnvironment;
            }
            catch(Exception ex) 
            {
                Common.Utils.Log.Exception(ex);
            }
            return ProductCore.AppEnvironment.AppConfig.azureEnvironment;
        }

        /// <summary>
        /// Chooses how to redeem the authorization code. The global cache id means no stored
        /// context, so the ordinary app path is used. Any other requestId is looked up in
        /// BrowserTabCache as a JSON dictionary written by one of the outgoing endpoints.
        /// </summary>
        private MSALAuthenticationResultV2 GetAuthResult(string appName, string requestId, string code, string state,
            string returnUrl, string error, string errorDescription, string azureEnvironment = null)
        {
            MSALAuthenticationResultV2 authResult = null;
            if (requestId != BrowserTabCache.GlobalCacheId.ToString())
            {
                // When the lookup or deserialization yields null, the ?? gives an empty
                // dictionary, so a missing or expired entry silently takes the ordinary app path
                // instead of the service-app path.
                var dic = ExceptionUtil.Try(() =>
                            BrowserTabCache.Get<string>(BrowserTabCache.GlobalCacheId, requestId)
                                .DeserializeFromJson<Dictionary<string, object>>()
                           )
                          ?? new Dictionary<string, object>();
                // Service-app entries must carry tenant and scope, and appName must be a
                // ServiceApplicationName member name; Enum.Parse throws for any other name. The
                // reply address passed is authHandlerUrl, the same redirect_uri the service-app
                // authorization URLs are built with.
                if (dic.ContainsKey("isServiceApp") && Convert.ToBoolean(dic["isServiceApp"]))
                    authResult = ServiceApplicationInfoCache.GetAuthResultUsingAuthCode(Convert.ToInt32(dic["tenant"]), dic["scope"].ToString(),
                            (int)Enum.Parse(typeof(ServiceApplicationName), appName), code, AzureAppSettings.authHandlerUrl);
                else
                    authResult = AzureAppAuthenticator.GetAuthResultUsingAuthCode(appName, code, azureEnvironment);
            }
            else
                authResult = AzureAppAuthenticator.GetAuthResultUsingAuthCode(appName, code, azureEnvironment);
            return authResult;
        }

        /// <summary>
        /// Hands the token result to TokenHandler.Process, which yields the redirect target, then
        /// issues a 301 to it.
        /// </summary>
        private HttpResponseMessage ProcessAuthResult(MSALAuthenticationResultV2 authResult, string appName, string requestId, string returnUrl,
            string error, string errorDescription)
        {
            var redirectUrl = TokenHandler.Process(appName, requestId, authResult, returnUrl, error, errorDescription);

            if (redirectUrl == "/") redirectUrl = new Uri(Request.GetDisplayUrl()).GetLeftPart(UriPartial.Authority);
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.Moved);
            response.Headers.Location = new Uri(redirectUrl);
            // The redirect actually sent is written to HttpContext.Response; the returned message
            // carries the same status and Location.
            HttpContext.Response.StatusCode = ((int)System.Net.HttpStatusCode.Moved);
            HttpContext.Response.Headers.Location = redirectUrl;
            return response;
        }

        /// <summary>
        /// Route without a requestId segment; it passes the global cache id, so GetAuthResult
        /// always takes the ordinary app path and no stored context is consulted.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("response/{appName}")]
        public HttpResponseMessage ResponseV3630(string appName, string code, string state, string returnUrl, string error, string errorDescription)
        {

            return Response(appName, BrowserTabCache.GlobalCacheId.ToString(), code, state, returnUrl, error, errorDescription);
        }

        [AcceptVerbs("GET")]
        [Route("setVersion")]
        public void setVersion(string version)
        {
            AuthorizeController.Version = version;
        }

        /// <summary>
        /// Returns the authorization URL for a named Azure app, or null (logged) when the name is
        /// not in AzureAppInfo.Items.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("requestUrl/{appName}")]
        [AllowAnonymous]
        public string GetAuthorizationEndpointForApp(string appName, string returnUrl = "/", string obj = null,
            string azureEnvironment = "General", string resource = null)
        {
            AzureAppInfo appInfo = null;
            AzureAppInfo.Items.TryGetValue(appName, out appInfo);
            // A configured azureEnvironment overrides whatever the caller passed, including the
            // "General" default.
            azureEnvironment = AppConfig.HasConfig("azureEnvironment") ? AppConfig.azureEnvironment : azureEnvironment;
            if (appInfo == null)
            {
                Log.Error($"app '{appName}' not found.");
                return null;
            }

            var requestId = BrowserTabCache.GlobalCacheId.ToString();
            // Only when the caller supplies obj is a fresh GUID used and obj stored under it, so
            // the callback can find it again; without obj the global id is sent and the callback
            // skips the cache.
            if (obj != null)
            {
                requestId = RandomUtil.GuidAsString();
                BrowserTabCache.Put(BrowserTabCache.GlobalCacheId, requestId, obj);
            }

            // With no explicit resource, the full Microsoft Graph scope for the chosen environment
            // is requested.
            resource = resource != null ? resource : AzureAppSettings.GetMicrosoftGrpahFullScope(azureEnvironment);
            return AzureAppAuthenticator.GetAuthorizationEndpoint(appName, resource, requestId, returnUrl, azureEnvironment);
        }

        [AcceptVerbs("GET")]
        [Route("tenantApp/{appName}")]
        public string GetCodeForTenantApp(string appName, string code, string state = null, string error = null, string errorDescription = null)
        {
            try
            {
                return "OK";
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "Error";
            }
        }       

        /// <summary>
        /// Callback for service-app consent. State is expected as
        /// "tenantId;resource;userId;appNumber;redirectUrl", e.g. "12;R;5;3;X" gives tenantId 12,
        /// resource R, user 5, app 3 and redirect X.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("collectauth")]
        public HttpResponseMessage CollectCodeForServiceApp(string code = null, string state = null, string session_state = null, string error = null, string error_description = null, string replyAddress = "/")
        {
            string appUrl = HttpContext.Request.GetDisplayUrl() != null ? UrlUtil.GetHostNameWithPort(new Uri(HttpContext.Request.GetDisplayUrl())) : ProductInfo.GetApplicationEndpoint(true);
            try
            {
                var tenantId = -1;
                var appNameInt = -1;
                string resource = null;
                var redirectUrl = "/";
                long userTechnitianId = -1;
                // Parsing runs inside JustTry; fields not reached keep the defaults above (-1,
                // null and "/"), so a short or malformed state still proceeds with those values.
                ExceptionUtil.JustTry(() =>
                {
                    var arr = state.Split(';');
                    tenantId = int.Parse(arr[0]);
                    resource = arr[1];
                    userTechnitianId = long.Parse(arr[2]);
                    appNameInt = int.Parse(arr[3]);
                    redirectUrl = arr[4];
                });
                // Only an absolute http or https URL on the current request's host is kept;
                // anything else falls back to "/".
                if (redirectUrl != "/" && !IsLocalRedirect(redirectUrl)) redirectUrl = "/";
                var serviceAppInfo = ServiceApplicationInfoCache.Get(tenantId, (ServiceApplicationName)appNameInt);
                Log.Enabled($"from rediect response :{tenantId} {appNameInt} {state}");
                // The default reply address is this same collectauth route on the current host.
                // The code redemption must present the redirect URI the code was issued for.
                if (replyAddress == "/") replyAddress = appUrl + "office365/authorize/collectauth/";
                var authResult = ServiceApplicationInfoCache.GetAuthResultUsingAuthCode(tenantId, resource, appNameInt, code, replyAddress);

                if (redirectUrl == "/") redirectUrl = new Uri(HttpContext.Request.GetDisplayUrl()).GetLeftPart(UriPartial.Authority);
                var response = new HttpResponseMessage(System.Net.HttpStatusCode.Moved);
                response.Headers.Location = new Uri(redirectUrl);
                HttpContext.Response.StatusCode = ((int)System.Net.HttpStatusCode.Moved);
                HttpContext.Response.Headers.Location = redirectUrl;
                return response;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            // Reached only after an exception: the browser is sent to the application root instead
            // of the stored redirect.
            var response1 = new HttpResponseMessage(System.Net.HttpStatusCode.Moved);
            response1.Headers.Location = new Uri(appUrl);
            HttpContext.Response.StatusCode = ((int)System.Net.HttpStatusCode.Moved);
            HttpContext.Response.Headers.Location = appUrl;
            return response1;
        }

        /// <summary>
        /// Super-admin entry point that ensures the tenant's service app exists, then redirects the
        /// browser through the app authorization endpoint with a tenant consent request embedded.
        /// </summary>
        [AcceptVerbs("GET","POST")]
        [Route("authorizeserviceapp")]
        [AllowSuperAdminOnly]
        public HttpResponseMessage AuthorizeServiceApp(int tenantId, string resource, int serviceAppNameInt, string returnUrl = "/")
        {
            var appUrl = HttpContext.Request.GetDisplayUrl() != null ? UrlUtil.GetHostNameWithPort(new Uri(HttpContext.Request.GetDisplayUrl())) : ProductInfo.GetApplicationEndpoint(true);
            try
            {
                var serviceAppName = (ServiceApplicationName)serviceAppNameInt;

                var serviceAppInfo = ServiceApplicationInfoCache.Get(tenantId, serviceAppName);
                // If the app is not cached, Setup creates it and the code waits two seconds before
                // re-reading the cache; a second miss throws and ends in the error redirect below.
                if (serviceAppInfo == null)
                {
                    var managementServiceApp = new ServiceAppManagement(tenantId, ServiceApplicationType.Get((int)serviceAppName));
                    managementServiceApp.Setup();
                    Thread.Sleep(2000);

                    serviceAppInfo = ServiceApplicationInfoCache.Get(tenantId, serviceAppName);
                    if (serviceAppInfo == null)
                        ExceptionUtil.ThrowException("Can't Create Service App");
                }


                // isServiceApp=true with tenant and scope is exactly what GetAuthResult looks for
                // to redeem the code with the service app. The entry is keyed by the requestId
                // generated next.
                var dictionary = new Dictionary<string, object>
                {
                    {"tenant", tenantId}, {"tenantId", tenantId}, {"scope", resource}, { "isServiceApp", true }
                };
                var obj = GenericExtension.ToJsonString(dictionary);
                var requestId = RandomUtil.GuidAsString();
                BrowserTabCache.Put(BrowserTabCache.GlobalCacheId, requestId, obj);
                string state = Guid.NewGuid().ToString();
                // Direct tenant authorize request for the service app's client id with a forced
                // consent prompt, offline_access added to the scope and authHandlerUrl as
                // redirect_uri.
                string authorizationRequest =
                    $"{MicrosoftEndpointUtil.GetAuthorizationEndpoint(tenantId)}?" +
                    $"&Prompt=consent" +
                    $"&client_id={serviceAppInfo.clientId}&response_type=code" +
                    $"&redirect_uri={AzureAppSettings.authHandlerUrl}&response_mode=query" +
                    $"&scope={resource} offline_access" +
                    $"&state={state}";

                var response = new HttpResponseMessage(System.Net.HttpStatusCode.Moved);
               
                // The outer URL comes from AzureAppAuthenticator for this service app name. The
                // tenant request rides along URL-encoded as loginRedirect, and both carry the same
                // state GUID.
                string redirect_to = AzureAppAuthenticator.GetAuthorizationEndpoint($"{serviceAppName}", resource, requestId, returnUrl, MicrosoftEndpointUtil.GetAzureEnvironment(tenantId)) + $"&loginRedirect={System.Web.HttpUtility.UrlEncode(authorizationRequest)}" + $"&state={state}";
                response.Headers.Location = new Uri(redirect_to);
                HttpContext.Response.StatusCode = ((int)System.Net.HttpStatusCode.Moved);
                HttpContext.Response.Headers.Location = redirect_to;
                return response;
            }
            catch (DroidException ex)
            {
                Log.Exception(ex);
                var response1 = new HttpResponseMessage(System.Net.HttpStatusCode.Moved);
                response1.Headers.Location = new Uri(HttpContext.Request.GetDisplayUrl() != null ? UrlUtil.GetHostNameWithPort(new Uri(HttpContext.Request.GetDisplayUrl())) : ProductInfo.GetApplicationEndpoint(true) + "/error?" + ex.Message);
                HttpContext.Response.StatusCode = ((int)System.Net.HttpStatusCode.Moved);
                HttpContext.Response.Headers.Location = HttpContext.Request.GetDisplayUrl() != null ? UrlUtil.GetHostNameWithPort(new Uri(HttpContext.Request.GetDisplayUrl())) : ProductInfo.GetApplicationEndpoint(true) + "/error?" + ex.Message;
                return response1;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            var response2 = new HttpResponseMessage(System.Net.HttpStatusCode.Moved);
            response2.Headers.Location = new Uri(HttpContext.Request.GetDisplayUrl() != null ? UrlUtil.GetHostNameWithPort(new Uri(HttpContext.Request.GetDisplayUrl())) : ProductInfo.GetApplicationEndpoint(true) + "/error");
            HttpContext.Response.StatusCode = ((int)System.Net.HttpStatusCode.Moved);
            HttpContext.Response.Headers.Location = HttpContext.Request.GetDisplayUrl() != null ? UrlUtil.GetHostNameWithPort(new Uri(HttpContext.Request.GetDisplayUrl())) : ProductInfo.GetApplicationEndpoint(true) + "/error";
            return response2;
        }

        /// <summary>
        /// Single-module variant; the module number is turned into a one-item list string and
        /// forwarded to the multi-module overload.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("getDelegatedServiceAppAuthorizeEndpointForModule")]
        public string GetDelegatedServiceAppAuthorizationEndpoint(int tenantId, int module, 
            string userEmail = null, string returnUrl = "/", string obj = null)
        {
            return GetDelegatedServiceAppAuthorizationEndpoint(tenantId, module.ToString(), userEmail, returnUrl, obj);
        }

        /// <summary>
        /// Builds the delegated service app authorization URL for the modules given as
        /// comma-separated numbers, e.g. "1, 3" becomes modules 1 and 3. A null or empty string
        /// yields an empty list. Any failure, including a non-numeric entry, is logged and null is
        /// returned.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("getDelegatedServiceAppAuthorizeEndpointForModules")]
        public string GetDelegatedServiceAppAuthorizationEndpoint(int tenantId, string modulesString,
            string userEmail = null, string returnUrl = "/", string obj = null)
        {
            try
            {
                List<Module> modules = new List<Module>(); 
                if(modulesString != null && modulesString != string.Empty)
                {
                    var splitedModules = modulesString.Split(',');
                    foreach (var md in splitedModules)
                    {
                        modules.Add((Module)int.Parse(md.Trim()));
                    }
                }
                // Module prerequisites run before the service app lookup, so they are in place
                // whether or not the app already exists.
                DelegatedServiceAppRegister.ExecutePrerequisitesProcess(tenantId, modules);
                var serviceAppName = ServiceApplicationName.ZalmeVanDelegatedService;

                var serviceAppInfo = ServiceApplicationInfoCache.Get(tenantId, serviceAppName);
                if (serviceAppInfo == null)
                {
                    var managementServiceApp = new ServiceAppManagement(tenantId, ServiceApplicationType.Get((int)serviceAppName));
                    managementServiceApp.Setup();
                    Thread.Sleep(2000);

                    serviceAppInfo = ServiceApplicationInfoCache.Get(tenantId, serviceAppName);
                    if (serviceAppInfo is null)
                        ExceptionUtil.ThrowException("Can't Create Service App");
                }

                // Caller-supplied keys are copied first. If obj already holds tenant, scope,
                // isServiceApp or modules, Dictionary.Add throws and the method returns null.
                Dictionary<string, object> dict = new Dictionary<string, object>();
                if(obj != null) {
                    var objDict = obj.DeserializeFromJson<Dictionary<string, object>>();
                    foreach (var item in objDict)
                    {
                        dict.Add(item.Key, item.Value);
                    }
                }
                dict.Add("tenant", tenantId);
                dict.Add("scope", DelegatedServiceAppRegister.GetModuleScope(modules));
                dict.Add("isServiceApp", true);
                dict.Add("modules", modules);

                var jsonObject = GenericExtension.ToJsonString(dict);
                var requestId = RandomUtil.GuidAsString();
                BrowserTabCache.Put(BrowserTabCache.GlobalCacheId, requestId, jsonObject);
                string state = Guid.NewGuid().ToString();

                // The prompt is consent when any chosen module needs tenant-level scope and login
                // otherwise; login_hint is added only when userEmail is given.
                string redirectUri = $"{MicrosoftEndpointUtil.GetAuthorizationEndpoint(tenantId)}?" + $"client_id={serviceAppInfo.clientId}&response_type=code" + $"&redirect_uri={AzureAppSettings.authHandlerUrl}&response_mode=query" + $"&state={state}" + $"&scope={DelegatedServiceAppRegister.GetModuleScope(modules)} offline_access" + $"{(userEmail != null ? "&login_hint=" + userEmail : "")}" + (modules.Any(module => DelegatedServiceAppRegister.GetAuthScopesOfModule(module).Contains(AuthScope.Tenant)) ? "&prompt=consent" : "&prompt=login");
                // Same wrapping as AuthorizeServiceApp: the app endpoint with the tenant request
                // URL-encoded as loginRedirect and a shared state value.
                var redirectTo = $"{AzureAppAuthenticator.GetAuthorizationEndpoint($"{serviceAppName}", DelegatedServiceAppRegister.GetModuleScope(modules), requestId, returnUrl, MicrosoftEndpointUtil.GetAzureEnvironment(tenantId))}" + $"&loginRedirect={System.Web.HttpUtility.UrlEncode(redirectUri)}" + $"&state={state}";

                return redirectTo;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }
        
        /// <summary>
        /// Runs service app setup for the tenant and maps Setup's boolean to Success or Error; any
        /// exception is logged and reported as Error.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("createapp")]
        [AllowSuperAdminOnly]
        public ApiResponse createApp(int tenantId, string resource, int serviceAppNameInt)
        {
            var serviceAppInfo = ServiceApplicationInfoCache.Get(tenantId, (ServiceApplicationName)serviceAppNameInt);
            try
            {
                var managementServiceApp = new ServiceAppManagement(tenantId, ServiceApplicationType.Get(serviceAppNameInt));
                return managementServiceApp.Setup() ? ApiResponse.Success() : ApiResponse.Error();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return ApiResponse.Error();
        }

        [AcceptVerbs("GET")]
        [Route("recreate-test")]
        [AllowSuperAdminOnly]
        public HttpResponseMessage recreate_test(int tenantId)
        {
            
            // Sets up the regular service application first and the delegated service second, in
            // that order.
            var managementServiceApp = new ServiceAppManagement(tenantId, ServiceApplicationType.ZalmevanServiceApplication);
            managementServiceApp.Setup();

            var managementServiceApp2 = new ServiceAppManagement(tenantId, ServiceApplicationType.ZalmeVanDelegatedService);
            managementServiceApp2.Setup();
            return null;
        }

        /// <summary>
        /// Only the "graph" audience is recognized, giving the tenant's Graph endpoint plus
        /// subScope, e.g. the Graph endpoint followed by ".default". Any other audience returns the
        /// literal text "unKnown audience" rather than an error.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("scope")]
        public string GetScope(int tenantId, string audience = "graph", string subScope = ".default")
        {
            switch (audience)
            {
                case "graph":
                    return MicrosoftEndpointUtil.GetMicrosoftGraphEndpoint(tenantId) + subScope;
            }
            return "unKnown audience";
        }

        /// <summary>
        /// Redirects to redirectTo only when the signature verifies for "anonymous" and the
        /// URL-decoded target is on the current host; otherwise to the current request's scheme,
        /// host and port.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("verifySignaure")]
        [AllowAnonymous]
        public HttpResponseMessageResult VerifySignaure(string signature, string redirectTo)
        {
            var isValid = SignatureVerifier.VerifySignature(signature, "anonymous");
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.Moved);
            if (isValid && IsLocalRedirect(System.Web.HttpUtility.UrlDecode(redirectTo)))
            {
                response.Headers.Location = new Uri(System.Web.HttpUtility.UrlDecode(redirectTo));
            }
            else
            {
                var applicationEndpoint = new Uri(Request.GetDisplayUrl()).GetLeftPart(UriPartial.Authority);
                response.Headers.Location = new Uri(applicationEndpoint);
            }
            return new HttpResponseMessageResult(response);
        }

        /// <summary>
        /// Builds a 301 to the login retry page on the application endpoint, e.g. errorId 2 gives
        /// "/login/retry/?errorId=2&amp;validUser=...&amp;currentUser=...".
        /// </summary>
        private HttpResponseMessage LoginError(int errorId, string validUser, string currentUser)
        {
            var redirectUrl = "/login/retry/?errorId={0}&validUser={1}&currentUser={2}"
                .FormatWith(errorId, validUser, currentUser);
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.Moved);
            response.Headers.Location = new Uri($"{ProductInfo.GetApplicationEndpoint(true)}{redirectUrl}");
            return response;
        }

        /// <summary>
        /// True only for an absolute URI with http or https scheme whose host equals the current
        /// request host, ignoring case. A relative path such as "/home" is rejected because it is
        /// not an absolute http or https URI, and the port is not compared.
        /// </summary>
        private bool IsLocalRedirect(string url)
        {
            var current = new Uri(HttpContext.Request.GetDisplayUrl());
            return Uri.TryCreate(url, UriKind.Absolute, out var target)
                && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps)
                && string.Equals(target.Host, current.Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lists every Module name except None, as strings in enum declaration order.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("getAllDelgatedServiceAppModule")]
        public object GetAllDelgatedServiceAppModule()
        {
            var allModules = Enum.GetValues(typeof(Module))
                .Cast<Module>().Where(e => e != Module.None).Select(e => e.ToString()).ToList();

            return allModules;
        }

        /// <summary>
        /// True only when a functionality mapper exists and flags AuthenticationRequired; no mapper
        /// means false.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("getDelegatedAppReauthStatus")]
        public bool GetDelegatedAppReauthStatus(long id, Module module, AuthScope authScope = AuthScope.Tenant)
        {
            var functionalityMapper = DelegatedServiceAppFunctionalityMapper.GetFunctionalityMapper(id, module, authScope);
            return functionalityMapper?.AuthenticationRequired ?? false;
        }

        /// <summary>
        /// FullAccess for a tenant added by an MSP always needs delegated auth. Otherwise it is
        /// needed exactly when a functionality mapper exists for the tenant, module and scope.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("getDelegatedAppAuthStatus")]
        public bool IsDelegatedAppAuthNeeded(long id, Module module, AuthScope authScope = AuthScope.Tenant)
        {
            var tenantInfo = ScopeInfoCache<TenantInfo>.Get((int)id);
            if (module == Module.FullAccess && tenantInfo.isAddedByMsp)
                return true;
            var functionalityMapper = DelegatedServiceAppFunctionalityMapper.GetFunctionalityMapper(id, module, authScope);
            return (functionalityMapper != null);
        }

        [AcceptVerbs("GET")]
        [Route("testAuthenticate/{appName}/{requestId}")]
        [AllowAnonymous]
        public HttpResponseMessage testAuthenticate(string appName, string requestId, string code, string state,
            string returnUrl, string error, string errorDescription,string filter = "", string module="")
        {
            try
            {
                // String concatenation treats a null returnUrl as empty, so the result starts with
                // "&filter=".
                returnUrl = returnUrl + "&filter=" + filter;
                return Response(appName, requestId, code, state, returnUrl, error, errorDescription);
            }
            catch (Exception ex)
            {
                // Any exception from the callback is logged and answered with 400 Bad Request
                // instead of a redirect.
                Common.Utils.Log.Error("Error"+ex,Array.Empty<object>());
                return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
            }
        }
    }
}
