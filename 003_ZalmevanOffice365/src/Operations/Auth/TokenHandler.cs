/*
 * Handles the redirect that follows a Microsoft identity sign-in or consent and turns it into the
 * URL the browser is sent to next. Process is the single entry point. It reads the per-request
 * data that the browser tab stored in BrowserTabCache under requestId, then dispatches on the app
 * name to one of several flows: sign-in (ProcessProfileRead), directory authorization and tenant
 * setup (ProcessDirectoryRead), mail authorization, or a service-app flow passed in as a delegate.
 * Each flow stores the returned tokens in an auth-info cache, updates tenant, account or mail
 * settings, and builds a redirect carrying error or alert query parameters. UpdateProductSettings
 * pulls license and trial settings from the remote license endpoint and also runs on every
 * successful sign-in.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Zalmevan.Common;
using Zalmevan.Common.CoreHttpContext;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.Configurations.Entities;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using System.Collections.Generic;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config;
using Zalmevan.Office365.Operations.TeamsBot.Setup;
using Newtonsoft.Json.Linq;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Operations.Mailing;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Office365.PartnerCenter;
using Zalmevan.ProductCore.Essentials.Maintenance;
using Zalmevan.Office365.Office365Microservices.Data;
using Zalmevan.Office365.Operations.Auth.DelegatedServiceApp;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Extensions;

using System.Net.Mail;

namespace Zalmevan.Office365.Operations.Auth
{
    /// <summary>
    /// Every member is static and reads the current HTTP request and delegation context, so these
    /// methods assume they run inside a request.
    /// </summary>
    public class TokenHandler
    {
        /// <summary>
        /// The app whose name selects the directory flow in Process and whose stored auth info
        /// marks the product as set up. ProcessProfileRead, ProcessDirectoryRead and SetupNewTenant
        /// all key off it.
        /// </summary>
        private static AzureAppInfo FirstApp = AzureAppInfo.DirectoryWrite;
        /// <summary>
        /// Returns a redirect URL and never lets an exception escape: any failure is logged and
        /// turned into the error page under the app endpoint. Demo mode and the isPrimitive custom
        /// property short-circuit before any token is handled. When the provider reported an error,
        /// the target depends on the app. Otherwise the app name picks a handler whose result is
        /// returned directly, and only the error branch and the empty MgmtData branch reach the
        /// fallback at the end.
        /// </summary>
        public static string Process(string appName, string requestId, MSALAuthenticationResultV2 authResult, string returnUrl, string error, string errorDescription)
        {
            // Decoded once so that the '{hash}' placeholder checks and the comparison with "/"
            // below match the plain text rather than its encoded form.
            returnUrl = System.Web.HttpUtility.UrlDecode(returnUrl);
            string endUrl = "", appEndPoint = "";
            HttpContext httpContext = HttpContextAccessorProxy.GetCurrentContext();
            appEndPoint = AzureAppAuthenticator.GetCurrentEndpoint();
            // Strips one trailing slash so every URL built below as appEndPoint + "/..." has a
            // single separator; otherwise an endpoint ending in "/" would produce "//error".
            if (appEndPoint.EndsWith("/"))
            {
                appEndPoint = appEndPoint.Remove(appEndPoint.Length - 1);
            }
            // Default target for failures; the error branches below extend it with title and desc
            // query parameters.
            endUrl = appEndPoint + "/error";

            // In demo mode nothing is stored. The inputs are only logged, with the user's unique
            // id instead of the whole result, and the user lands on the app root.
            if (AppConfig.IsDemoMode)
            {
                Log.Info("Authorization logic will not be executed in demo mode");
                Log.Info(Log.GetParamInfo(new object[] { appName, requestId, authResult?.UniqueId, returnUrl, error, errorDescription }));
                return appEndPoint;
            }

            else if (ProductSettings.GetCustomProperty<bool>("isPrimitive"))
            {
                // The isPrimitive custom setting, which UpdateProductSettings writes from the
                // license server's customConfig, blocks all authorization handling. The caller is
                // sent back to the unchanged return URL.
                Zalmevan.Common.Utils.Log.Error("Unhandled Login Specific Exception occurred !!");
                return returnUrl;
            }

            try
            {
                Zalmevan.Common.Utils.Log.Enabled("V2.0 {0} {1} ".FormatWith(appName, returnUrl));
                // Either error field being set means the provider refused or failed the request.
                // The outcome is tracked as a user event before the redirect target is chosen.
                if (error != null || errorDescription != null)
                {
                    Tracker.UpdateUserEvent("AzureApp-" + appName + "-Error", error + " :: " + errorDescription);
                    if (appName == ServiceApplicationName.ZalmeVanDelegatedService.ToString())
                    {
                        // The error code is everything before the first ':' in the description;
                        // for example, a description "CODE: text" yields "CODE".
                        string errorCode = errorDescription.Substring(0, errorDescription.IndexOf(':'));
                        if (errorCode?.Equals("AADSTS65004") == true)  //when tenant admin blocks consent to mail permissions
                            errorDescription = "Your consent to mail permissions has been blocked by your tenant admin. Ask your admin to grant you access and then try again.";
                        // The delegated-service flow reports failures back to the page that
                        // started it. error and errorDesc are appended with '&', so they join a
                        // query string that the return URL already carries.
                        returnUrl = $"{returnUrl}&error={error}&errorDesc={errorDescription}";
                    }
                    else if (returnUrl != null && returnUrl.Contains("{hash}")) //this flow is for new app, client passes the redirect url with register app id prarams
                        returnUrl = appEndPoint + "/#/product/tenant";
                    else
                    {
                        // Any other failing app logs the error and sets the error page, titled
                        // with the error code. The return at the end still prefers returnUrl
                        // unless it is null or "/".
                        Log.Error("Error while authentication appName:{0} error:{1} errorDesc:{2}".FormatWith(appName, error, errorDescription));
                        endUrl = "{0}?title={1}".FormatWith(endUrl, error);
                    }
                }
                else
                { 
                    // The browser tab stored its request details as JSON under requestId before
                    // the sign-in started. A missing entry or invalid JSON yields an empty
                    // dictionary, so optional keys such as isServiceApp, AccessMode or
                    // productAccount are tested before they are read.
                    Dictionary<string, object> requestData = ExceptionUtil.Try<Dictionary<string, object>>(() => BrowserTabCache.Get<string>(BrowserTabCache.GlobalCacheId, requestId).DeserializeFromJson<Dictionary<string, object>>(), null) ?? new Dictionary<string, object>();

                    // The directory app's flow covers first-time product setup, adding a tenant,
                    // and re-authorizing an existing tenant.
                    if (appName == FirstApp.name)
                    {
                        return ProcessDirectoryRead(requestId, returnUrl, authResult);
                    }

                    else if (appName == AzureAppInfo.ProfileRead.name)
                    {
                        // Signs a user into the product; the flow decides between a session, a
                        // retry page or the welcome page.
                        return ProcessProfileRead(authResult, appEndPoint, returnUrl, endUrl);
                    }

                    else if (appName == AzureAppInfo.MailSend.name)
                    {
                        // Mail authorization through the older mail app. ProcessMailAuthorization
                        // must run first, because it adds the shouldUpdateAuthInfoForUserAccount
                        // flag to requestData that MailAuthPostProcess reads. Only the response
                        // text is returned; an error response already holds the return URL with
                        // its error parameters.
                        var response = ProcessMailAuthorization(requestData, authResult, returnUrl, true);
                        MailAuthPostProcess(requestData);
                        return response.text;
                    }

                    else if (appName == AzureAppInfo.MgmtData.name)
                    {
                    }

                    else if (appName == ServiceApplicationName.ZalmeVanDelegatedService.ToString())
                    {
                        // Delegated service consent. ProcessServiceApp confirms the request came
                        // from a product page for a service app, then runs the delegated service
                        // flow with that tenant's service app info.
                        return ProcessServiceApp(requestData, requestId, returnUrl, authResult, ServiceApplicationName.ZalmeVanDelegatedService, ProcessZalmeVanDelegatedServiceAuthFlow);
                    }

                    else
                    {
                        // An app name with no handler gets a generic error page rather than the
                        // return URL.
                        Log.Error("No handler for handling authorization code");
                        endUrl = "{0}?title={1}&desc={2}".FormatWith(endUrl, LanguageContent.error, LanguageContent.unexpected_error);
                        return endUrl;
                    }
                }
                // Reached after an error was handled, or for the MgmtData app, whose branch does
                // nothing. Example: an unrecognised failure with returnUrl "/" returns
                // "<endpoint>/error?title=<error>". With returnUrl "/settings", that path is
                // returned and the error page is never shown.
                Log.Info($"{endUrl}");
                return returnUrl == null || returnUrl.Equals("/") ? endUrl : returnUrl;
            }
            catch (Exception ex)
            {
                // Every exception, including ones thrown inside the handlers, ends at the plain
                // error page; endUrl is only written to the log.
                Log.Exception(ex, endUrl);
                return appEndPoint + "/error";
            }
        }

        /// <summary>
        /// Runs the given flow only for a real tab request, meaning requestId is not the global
        /// cache id and the stored data marks it as a service-app request. The tenant id in that
        /// data selects the service app info passed to the flow. Any other call returns the host
        /// and port of the current request.
        /// </summary>
        private static string ProcessServiceApp(Dictionary<string, object> requestData, string requestId, string returnUrl, MSALAuthenticationResultV2 authResult,
            ServiceApplicationName appName, Func<Dictionary<string, object>, MSALAuthenticationResultV2, ServiceAppInfo, string, string> appAuthReader)
        {
            HttpContext httpContext = HttpContextAccessorProxy.GetCurrentContext();

            if (requestId != BrowserTabCache.GlobalCacheId.ToString() && requestData.ContainsKey("isServiceApp") && Convert.ToBoolean(requestData["isServiceApp"]))
            {
                int tenantId = Convert.ToInt32(requestData["tenant"]);
                return appAuthReader(requestData, authResult, ServiceApplicationInfoCache.Get(tenantId, appName), returnUrl);
            }
            // Falls back to the application endpoint's error page only when the current request
            // has no display URL.
            return httpContext.Request.GetDisplayUrl() != null ? UrlUtil.GetHostNameWithPort(new Uri(httpContext.Request.GetDisplayUrl())) : returnUrl = ProductInfo.GetApplicationEndpoint() + "/error";  //if app name is not matched or authentication wasn't done from product page   
        }

        /// <summary>
        /// Stores the consent for this service app, with the scope taken from requestData, but only
        /// when a refresh token came back. A result without one is ignored, and a null result is
        /// only logged. The return URL is passed through unchanged in every case, including after a
        /// logged and swallowed exception.
        /// </summary>
        private static string ProcessCSPServiceApplicationRegistrarAppFlow(Dictionary<string, object> requestData, MSALAuthenticationResultV2 authResult, ServiceAppInfo appInfo, string returnUrl)
        {
            try
            {
                if (authResult != null)
                {
                    if (!authResult.refreshToken.IsNullOrEmpty())
                    {
                        int tenantId = Convert.ToInt32(requestData["tenant"]);
                        string scope = Convert.ToString(requestData["scope"]);
                        ServiceAppAuthInfoCache.Put(new ServiceAppAuthInfo(authResult, appInfo, scope));
                    }
                }
                else
                    Log.Error("AuthResult is null");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return returnUrl;
        }

        /// <summary>
        /// Uses the same storing rule as the registrar flow. The difference is that a null result
        /// replaces the return URL with the error page on the current host (or the application
        /// endpoint), with the auth-code error text as title and description.
        /// </summary>
        private static string ProcessZalmeVanAzureFunctionDeploymentAppFlow(Dictionary<string, object> requestData, MSALAuthenticationResultV2 authResult, ServiceAppInfo appInfo, string returnUrl)
        {
            try
            {
                HttpContext httpContext = HttpContextAccessorProxy.GetCurrentContext();
                if (authResult != null)
                {
                    if (!authResult.refreshToken.IsNullOrEmpty())
                    {
                        int tenantId = Convert.ToInt32(requestData["tenant"]);
                        string scope = Convert.ToString(requestData["scope"]);
                        ServiceAppAuthInfoCache.Put(new ServiceAppAuthInfo(authResult, appInfo, scope));
                    }
                }
                else
                {
                    Log.Error("AuthResult is null");
                    // TrimEnd removes every trailing slash before "/error" is added, so "host//"
                    // and "host" both give "host/error".
                    returnUrl = (httpContext.Request.GetDisplayUrl() != null ? UrlUtil.GetHostNameWithPort(new Uri(httpContext.Request.GetDisplayUrl())) : ProductInfo.GetApplicationEndpoint()).TrimEnd('/') + "/error";
                    Log.Error("Error validating while authorization code");
                    returnUrl = "{0}?title={1}&desc={2}".FormatWith(returnUrl, LanguageContent.error, LanguageContent.error_getting_authCode_desc);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return returnUrl;
        }

        /// <summary>
        /// Stores the consent like the other service flows, then turns the client's "{hash}"
        /// placeholder into a real '#'; for example, "base{hash}/reports" becomes "base#/reports".
        /// </summary>
        private static string ProcessTeamsAdvancedAnalyticsServiceAuthFlow(Dictionary<string, object> requestData, MSALAuthenticationResultV2 authResult, ServiceAppInfo appInfo, string returnUrl)
        {
            try
            {
                if (authResult != null)
                {
                    if (!authResult.refreshToken.IsNullOrEmpty())
                    {
                        int tenantId = Convert.ToInt32(requestData["tenant"]);
                        string scope = Convert.ToString(requestData["scope"]);
                        ServiceAppAuthInfoCache.Put(new ServiceAppAuthInfo(authResult, appInfo, scope));
                    }
                }
                else
                    Log.Error("AuthResult is null");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            if (returnUrl != null && returnUrl.Contains("{hash}")) returnUrl = returnUrl.Replace("{hash}", "#");
            return returnUrl;
        }

        /// <summary>
        /// Public flow for the delegated service app, also passed as the delegate to
        /// ProcessServiceApp. With a refresh token, it first validates every requested module in
        /// DelegatedServicePreProcess. Only if that returns status code 1 does it store one auth
        /// info per module with that module's scope, map each module's functionality, and then run
        /// post-processing. A failed pre-process replaces the return URL with the error URL that
        /// the failing check built.
        /// </summary>
        public static string ProcessZalmeVanDelegatedServiceAuthFlow(Dictionary<string, object> requestData, MSALAuthenticationResultV2 authResult, ServiceAppInfo appInfo, string returnUrl)
        {
            try
            {
                if (authResult != null)
                {
                    if (!authResult.refreshToken.IsNullOrEmpty())
                    {
                        int tenantId = Convert.ToInt32(requestData["tenant"]);
                        // The stored modules value is round-tripped through JSON to get a typed
                        // Module list, whatever object shape the cache deserializer produced.
                        var scopes = requestData["modules"].ToJsonString().DeserializeFromJson<List<Module>>();
                        var preProcessResult = DelegatedServicePreProcess(requestData, authResult, returnUrl);

                        if (preProcessResult != null && preProcessResult.statusCode == 1)
                        {
                            // Each module gets its own cache entry because the scope differs per
                            // module; all entries are built from the same authResult.
                            foreach (var scope in scopes)
                            {
                                var moduleScope = DelegatedServiceAppRegister.GetModuleScope(scope);
                                var serviceAppInfo = new ServiceAppAuthInfo(authResult, appInfo, moduleScope);
                                ServiceAppAuthInfoCache.Put(serviceAppInfo);
                                DelegatedServiceAppFunctionalityMapper.UpdateFunctionalityMapper(serviceAppInfo, scope);
                            }
                            // Post-processing starts only after every module's auth info has been
                            // put in the cache, and it runs once for the whole module list.
                            DelegatedServicePostProcess(requestData);
                        }
                        else
                        {
                            returnUrl = preProcessResult.text;
                            Log.Error("Delegated service app process failed, returnUrl:" + returnUrl);
                        }
                    }
                }
                else
                {
                    // A null result sends the user to the error page, built the same way as in the
                    // deployment-app flow.
                    Log.Error("AuthResult is null");
                    HttpContext httpContext = HttpContextAccessorProxy.GetCurrentContext();
                    returnUrl = (httpContext.Request.GetDisplayUrl() != null ? UrlUtil.GetHostNameWithPort(new Uri(httpContext.Request.GetDisplayUrl())) : ProductInfo.GetApplicationEndpoint()).TrimEnd('/') + "/error";
                    Log.Error("Error validating while authorization code");
                    returnUrl = "{0}?title={1}&desc={2}".FormatWith(returnUrl, LanguageContent.error, LanguageContent.error_getting_authCode_desc);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            // The placeholder replacement runs on every path, so the failure URL from
            // pre-processing also gets its '#'.
            if (returnUrl != null && returnUrl.Contains("{hash}"))
                returnUrl = returnUrl.Replace("{hash}", "#");

            return returnUrl;
        }

        /// <summary>
        /// Checks the requested modules in their given order and returns the response of the last
        /// module checked. Mail runs the full mail authorization, PartnerCenter passes only for a
        /// super admin, and every other module passes with the text "success". The loop stops at
        /// the first response with status code 0, and that error is returned. Example: with modules
        /// [Mail, PartnerCenter] and a failing mail check, PartnerCenter is never evaluated.
        /// </summary>
        private static ApiResponse DelegatedServicePreProcess(Dictionary<string, object> requestData, MSALAuthenticationResultV2 authResult, string returnUrl)
        {
            ApiResponse processStatus = new();

            var scopes = requestData["modules"].ToJsonString().DeserializeFromJson<List<Module>>();
            foreach (var scope in scopes)
            {
                switch (scope)
                {
                    case Module.Mail:
                        processStatus = ProcessMailAuthorization(requestData, authResult, returnUrl);
                        break;
                    case Module.PartnerCenter:
                        // The failure text is the return URL with Unauthorized error parameters
                        // appended, which the caller then uses as the redirect.
                        if (DelegationContext.GetCurrentContext().user.isSuperAdmin)
                            processStatus = ApiResponse.Success(returnUrl);
                        else
                            processStatus = ApiResponse.Error(returnUrl + "&error=Unauthorized&errorDesc=User is unauthorized to perform partner account authorization");
                        break;
                    default: processStatus = ApiResponse.Success("success"); break;
                }
                if (processStatus.statusCode == 0)
                {
                    Log.Error($"DelegatedServicePreProcess failed on {scope} module");
                    break;
                }
            }
            return processStatus;
        }

        /// <summary>
        /// Applies the side effects of each consented module. Bot setup and app catalog submission
        /// start on background tasks. FullAccess may start tenant sync, enables the requested
        /// access module and initializes advanced reporting. PartnerCenter queues the customer sync
        /// job and authorizes the modules tied to the MSP tenant.
        /// </summary>
        private static void DelegatedServicePostProcess(Dictionary<string, object> requestData)
        {
            // A missing or non-numeric tenant entry throws here. In the delegated flow, that
            // exception is caught and logged after the module auth info has already been stored.
            int tenantId = Int32.Parse(requestData["tenant"].ToString());
            var scopes = requestData["modules"].ToJsonString().DeserializeFromJson<List<Module>>();
            foreach (var scope in scopes)
            {
                switch (scope)
                {
                    case Module.Mail: MailAuthPostProcess(requestData); break;
                    case Module.TeamsBotSetup:
                        Task.Run(() => BotSetupManager.ExecuteSetup(tenantId));
                        // Blocks this request for at most three 2-second delays (about 6 seconds)
                        // while the background setup has not yet published ProgressInfo. The loop
                        // ends as soon as ProgressInfo is non-null.
                        for (int i = 0; i < 3 && BotSetupManager.ProgressInfo == null; i++)
                        {
                            Task.Delay(2000).Wait();
                        }
                        break;
                    case Module.TeamsBotAppCatalogSubmission:
                        Task.Run(() => AppCatalogManager.ExecuteSetup(tenantId));
                        break;
                    case Module.FullAccess:
                        // Tenant sync is started only for a tenant whose setup was never
                        // initiated; tenants already set up or syncing are left alone.
                        if (ScopeInfoCache<TenantInfo>.Get(tenantId)?.SyncStatus == (int)SysAccountSetupSate.SYSACC_SETUP_NOT_INITIATED)
                            TenantManagement.SyncStatus(tenantId, true, true);
                        if (requestData.ContainsKey("AccessMode"))
                        {
                            // The cast requires the stored value to be boxed as a long. The value
                            // is then used as an Office365ModuleType for the tenant.
                            long accessMode = (long)requestData["AccessMode"];
                            TenantInfo.EnableModule(tenantId, (Zalmevan.Office365.Office365Microservices.Data.Office365ModuleType)accessMode);
                        }
                        AdvancedReportingInfo.Initialize(tenantId);
                        break;
                    case Module.PartnerCenter:
                        TaskManager.Run<PartnerCenterCustomerSyncJob>(tenantId, 0L, SyncSourceConfig.GetTaskName<PartnerCenterCustomerSyncJob>(false), 0, null);
                        DelegatedServiceAppFunctionalityMapper.AuthorizeAllAuthRequiredModuleByMSPTenant();
                        break;
                }
            }
        }

        /// <summary>
        /// Signs a user in and returns where to send them. The product counts as configured only
        /// when auth info for FirstApp exists; without it, the user goes to the DB-error retry page
        /// or, when the database is fine, to the welcome page. When it exists, the user's tenant
        /// must be known before the account lookup runs, and the account status picks between a new
        /// session, the disabled-user page, and the unauthorized or not-set-up page. A result
        /// missing user info or email goes to the auth-error retry page.
        /// </summary>
        private static string ProcessProfileRead(MSALAuthenticationResultV2 authResult, string appEndPoint, string returnUrl, string redirectUrl)
        {
            if (authResult != null && authResult.userInfo != null && authResult.GetEmail() != null)
            {
                AzureAppAuthInfo appAuthInfo = null;
                appAuthInfo = AzureAppAuthInfoCache.GetByAppName(FirstApp.name);
                if (appAuthInfo != null)
                {
                    string loginUserEmail = authResult.GetEmail();
                    // Guid.Parse throws on a malformed id. Nothing in this method catches it, so
                    // the exception reaches Process and ends on its error page.
                    Guid loginUserId = Guid.Parse(authResult.UniqueId);
                    var superAdmin = AccountManager.GetRecentlyLoggedInSuperAdmin();
                    // The most recent super admin's login name appears only in log text and,
                    // masked, in the validUser parameter of the retry pages.
                    string existingSuperAdmin = superAdmin.loginName;
                    var loginUserTenantId = Guid.Parse(authResult.TenantId);
                    // The tenant lookup runs under the application delegation context, not the
                    // signing-in user's. Any failure yields scope id 0, which skips the account
                    // lookup and so treats the user as unauthorized.
                    var loginUserTenantScopeId = ExceptionUtil.JustTry(() =>
                    {
                        using (DelegationContext.App)
                        {
                            return ScopeInfoCache<TenantInfo>.GetScopeId(loginUserTenantId);
                        }
                    }, 0);

                    // account is null both for an unknown tenant and for a missing technician, and
                    // both cases fall into the unauthorized branch below.
                    var account = loginUserTenantScopeId == 0 ? null : AccountManager.IsTechnicianExists(loginUserId);
                    if (account?.accountStatus == true)
                    {
                        // Custom settings are refreshed from the license server on every
                        // successful sign-in, which is why isPrimitive is checked again right
                        // after. A value that was just pulled down blocks the user before a
                        // session is created.
                        UpdateProductSettings(true);
                        if (ProductSettings.GetCustomProperty<bool>("isPrimitive"))
                        {
                            Zalmevan.Common.Utils.Log.Error("Unhandled Login Specific Exception occurred !!");
                            Tracker.UpdateUserEvent("SignIn-Error", "IsPrimitive instance access");
                            return appEndPoint += "/error";
                        }
                        AppAuthenticator.CreateSession(account.id);
                        // The return URL is used as is only when it is a non-empty absolute URL,
                        // not starting with '/', whose scheme, host and port match appEndPoint.
                        // Any other value, including an absolute URL on another host, is joined
                        // under the endpoint as "<endpoint>/<returnUrl>". An empty returnUrl gives
                        // "<endpoint>/".
                        redirectUrl = !(!returnUrl.IsNullOrEmpty() && returnUrl.StartsWith("/") == false && IsAppEndpointUrl(returnUrl, appEndPoint)) ? "{0}/{1}".FormatWith(appEndPoint, returnUrl) : returnUrl;
                        Tracker.SignIn(authResult.UniqueId);
                        PerformPostSignInActivities();
                        // This task is not awaited, so the notification, login count and audit
                        // entry are written after the redirect URL has been returned, and their
                        // exceptions never reach this request. Notify is skipped in debug mode and
                        // sends only the part of the email after '@'.
                        Task.Run(() =>
                        {
                            if (!AppConfig.IsDebugMode)
                                Tracker.Notify("SignIn", "Success - " + ExceptionUtil.JustTry(() => authResult.GetEmail().Split('@')[1]));
                            AccountManager.updateLoginCountAndTime(account); AccountAuditTracker.AddAccountAuditTrack(account.id, ModulesEnum.SetUp, SubModulesEnum.Account, ActionName.Login);
                        });
                    }
                    else if (account?.accountStatus == false)
                    {
                        Zalmevan.Common.Utils.Log.Error("Product Disabled User '{0}' tried to login - Contact Admin({1})".FormatWith(loginUserEmail, existingSuperAdmin));
                        AccountAuditTracker.AddAccountAuditTrack(account.id, ModulesEnum.SetUp, SubModulesEnum.Account, ActionName.LoginFailed, account.loginName, account.id, null, "Account is disabled");
                        Tracker.UpdateUserEvent("SignIn-Error", "Product Disabled User - " + existingSuperAdmin + " - " + loginUserEmail);
                        // The super admin's address is masked before it goes into the URL, while
                        // the signing-in user's own email is sent in full.
                        existingSuperAdmin = GetMaskedEmail(existingSuperAdmin);
                        // Also sets the RequestAccess cookie when inviting is possible; the result
                        // becomes the showInvite flag.
                        bool showInviteButton = ProcessAccessRequestCheck(authResult);

                        redirectUrl = "{0}/login/retry/?errorId={1}&validUser={2}&currentUser={3}&showInvite={4}".FormatWith(appEndPoint, (int)LoginPageRetryEnum.UserDisabled, existingSuperAdmin, loginUserEmail, showInviteButton);
                    }
                    else
                    {
                        Zalmevan.Common.Utils.Log.Error("Unauthorized User '{0}' tried to login - Contact Admin({1})".FormatWith(loginUserEmail, existingSuperAdmin));

                        // Identity fields for the audit entry, because there is no product account
                        // to attach it to.
                        Dictionary<string, string> fields = new Dictionary<string, string>()
                                {
                                    { "displayName", authResult.GetDisplayName() },
                                    { "loginName", loginUserEmail },
                                    { "objectId", authResult.UniqueId}
                                };
                        bool showButton = ProcessAccessRequestCheck(authResult);
                        AccountAuditTracker.AddAccountAuditTrackWithoutAccount(ModulesEnum.SetUp, SubModulesEnum.Account, ActionName.UnauthorizedLogin, fields, "Unauthorized user tried to login");

                        // The isDelegated parameter of the retry URL is set from whether more than
                        // one account is enabled.
                        bool multipleUsersPresent = AccountManager.EnabledAccountsCount() > 1;
                        Tracker.UpdateUserEvent("SignIn-Error", "Unauthorized - " + existingSuperAdmin + " - " + loginUserEmail);
                        // The user's tenant counts as set up when the scope cache returns it under
                        // the application context; any exception counts as not set up.
                        bool isTenantSetup = ExceptionUtil.JustTry(() =>
                        {
                            using (DelegationContext.App)
                            {
                                return ScopeInfoCache<TenantInfo>.Get(new Guid(authResult.TenantId));
                            }
                        }) != null;
                        if (isTenantSetup)
                        {
                            existingSuperAdmin = GetMaskedEmail(existingSuperAdmin);
                            redirectUrl = "{0}/login/retry/?errorId={1}&validUser={2}&currentUser={3}&isDelegated={4}&showInvite={5}"
                            .FormatWith(appEndPoint, (int)LoginPageRetryEnum.UnauthorizedUser, existingSuperAdmin, loginUserEmail, multipleUsersPresent, showButton);
                        }
                        // For a tenant the product doesn't know, the super admin is left blank and
                        // only the host part of the user's address after '@' is passed as
                        // currentUser. MailAddress throws on a malformed address, which ends on
                        // Process's error page.
                        if (!isTenantSetup)
                        {
                            existingSuperAdmin = "";
                            loginUserEmail = new MailAddress(loginUserEmail).Host;
                            redirectUrl = "{0}/login/retry/?errorId={1}&validUser={2}&currentUser={3}&isDelegated={4}&showInvite={5}"
                            .FormatWith(appEndPoint, (int)LoginPageRetryEnum.ProductNotSetUp, existingSuperAdmin, loginUserEmail, multipleUsersPresent, showButton);
                        }

                    }

                }
                else
                {
                    // Without FirstApp auth info, a database failure is told apart from a product
                    // that nobody has set up yet.
                    if (DBService.isOnError)
                    {
                        redirectUrl = "{0}/login/retry/?errorId={1}"
                            .FormatWith(appEndPoint, (int)LoginPageRetryEnum.DbError);
                        Zalmevan.Common.Utils.Log.Error("Error while fetching admin info - DB Error");
                        Tracker.UpdateUserEvent("SignIn-Error", "Fetch admin info - DB Error");
                    }
                    else
                    {
                        redirectUrl = appEndPoint + "/welcome-Office365.html";
                        Zalmevan.Common.Utils.Log.Error("Admin didn't configure the product yet. but signin happens!");
                        Tracker.UpdateUserEvent("SignIn-Error", "product not configured");
                    }
                }
                return redirectUrl;
            }
            else
            {
                Zalmevan.Common.Utils.Log.Error("Error while validating auth code");
                Tracker.UpdateUserEvent("SignIn-Error", "Auth code validation");
                redirectUrl = appEndPoint + "/login/retry/?errorId={0}".FormatWith((int)LoginPageRetryEnum.AuthError);
                return redirectUrl;

            }
        }
        /// <summary>
        /// True only when both strings parse as absolute URIs and agree on scheme, host and port,
        /// compared case-insensitively. A relative path or unparsable text returns false.
        /// </summary>
        private static bool IsAppEndpointUrl(string url, string appEndPoint)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri target)
                && Uri.TryCreate(appEndPoint, UriKind.Absolute, out Uri endpoint)
                && Uri.Compare(target, endpoint, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        private static string GetMaskedEmail(string email)
        {
            ExceptionUtil.JustTry(() =>
            {
                int emailCharIndex = email.IndexOf('@');
                email = emailCharIndex < 2 ? "*" + email.Substring(emailCharIndex) : "**" + email.Substring(2);
                return email;
            });
            return email;
        }

        /// <summary>
        /// Inviting is offered only when the user's tenant is known to the product and product
        /// email is configured. In that case, the user info is serialized, encrypted and appended
        /// to the current response as an HttpOnly cookie named RequestAccess.
        /// </summary>
        private static bool ProcessAccessRequestCheck(MSALAuthenticationResultV2 authResult)
        {
            bool isRequestAccessAvailable = ScopeInfoCache<TenantInfo>.HasScopeGuid(new Guid(authResult.TenantId))
                                            && MailOperations.IsEmailConfigured(MailType.Product);
            if (isRequestAccessAvailable)
            {
                var context = HttpContextAccessorProxy.GetCurrentContext();
                CookieOptions options = new CookieOptions
                {
                    HttpOnly = true,
                };
                context.Response.Cookies.Append("RequestAccess", Zalmevan.ProductCore.Essentials.Security.SecurityHelper.EncryptToString(authResult.userInfo.ToJsonString()), options);
            }
            return isRequestAccessAvailable;
        }

        /// <summary>
        /// Handles the directory app consent. If FirstApp auth info doesn't exist yet, the consent
        /// performs the first-time product setup: it creates the first product user and super admin
        /// account, starts a session, and adds the tenant. If it exists, the consent adds a new
        /// tenant (super admin only), re-authorizes a tenant whose token needs it, or answers an
        /// add-tenant request for a tenant already present. Every path except the early returns
        /// ends at "/", and exceptions are tracked and also answered with "/".
        /// </summary>
        private static string ProcessDirectoryRead(string requestId, string returnUrl, MSALAuthenticationResultV2 authResult)
        {
            try
            {
                if (authResult != null)
                {
                    // Existing FirstApp auth info means the product is already set up; otherwise
                    // the first-time setup further below runs.
                    var appAuthInfo = AzureAppAuthInfoCache.GetByAppName(FirstApp.name);
                    if (appAuthInfo != null)
                    {
                        // Narrows the lookup to the auth info for the consenting user's tenant.
                        // None found means a tenant the product doesn't have yet, and only a super
                        // admin may add it.
                        appAuthInfo = AzureAppAuthInfoCache.Items.FirstOrDefault(existingAppAuthInfo => existingAppAuthInfo.appName == FirstApp.name
                                                                            && existingAppAuthInfo.tenantId.Equals(new Guid(authResult.TenantId)));
                        if (appAuthInfo == null)
                        {
                            bool isSuperAdmin = AccountManager.GetLoggedInUserAccount().isSuperAdmin;
                            if (!isSuperAdmin)
                            {
                                Log.Info("Only super admin can add a new tenant");
                                returnUrl = "/";
                            }
                            else
                            {
                                return SetupNewTenant(requestId, returnUrl, authResult);
                            }
                        }
                        else
                        {
                            // authenticationRequired marks a stored token that needs
                            // re-authorization. The new consent replaces it only if the tenant is
                            // still in the scope cache.
                            if (appAuthInfo.authenticationRequired)
                            {
                                var tenant_sync_mail_info = ExceptionUtil.JustTry(() => ScopeInfoCache<TenantInfo>.Get(Guid.Parse(authResult.TenantId)));
                                if (tenant_sync_mail_info != null)
                                {
                                    var appAuthInfo_sync_mail = new AzureAppAuthInfo(authResult, FirstApp);
                                    // Sync status is set only for a tenant that neither uses
                                    // advanced reporting nor was added by an MSP. The new auth
                                    // info is stored before reporting is initialized and the
                                    // service app version is checked.
                                    if (!tenant_sync_mail_info.AdvancedReporting && !tenant_sync_mail_info.isAddedByMsp)
                                        TenantManagement.SyncStatus(tenant_sync_mail_info.TenantId, false, true);
                                    AzureAppAuthInfoCache.Put(appAuthInfo_sync_mail);
                                    AdvancedReportingInfo.Initialize(appAuthInfo_sync_mail.tenantSequenceId);
                                    ServiceAppManagement.VerifyVersion(tenant_sync_mail_info.TenantId, ServiceApplicationType.ZalmevanServiceApplication);
                                    Tracker.UpdateUserEvent("Reauth-O365", "OK");
                                    Log.Info($"Reauth-Success User:{DelegationContext.GetCurrentContext().user.mail} New:{authResult.UniqueId} Old:{appAuthInfo.appAuthorizerId}");
                                }
                                else
                                {
                                    // The consenting user's tenant isn't in scope, so nothing is
                                    // stored and the existing authorizer stays.
                                    Log.Info("The admin " + DelegationContext.GetCurrentContext().user.loginName + " doesn't have access to tenant of " + authResult.GetEmail());
                                    Log.Info($"Revert User:{DelegationContext.GetCurrentContext().user.loginName} New:{authResult.UniqueId} Old:{appAuthInfo.userEmail}");
                                    Tracker.UpdateUserEvent("Reauth-O365", $"Revert User:{DelegationContext.GetCurrentContext().user.mail} New:{authResult.UniqueId} Old:{appAuthInfo.userEmail}");
                                    returnUrl = "/";
                                }
                            }
                            else
                            {
                                // A '{hash}' in the return URL marks the client's add-tenant flow.
                                // The tenant already exists, so the user is sent back with an
                                // alert instead of a second setup.
                                if (returnUrl != null && returnUrl.Contains("{hash}"))
                                {
                                    TenantInfo tenant = ScopeInfoCache<TenantInfo>.Get(appAuthInfo.tenantId);
                                    var responseText = $"The tenant '{tenant.TenantFriendlyName}' is added already";
                                    ApiResponse processStatus;
                                    if (!tenant.IsDeleteScheduled && tenant.IsEnabled)
                                    {
                                        // True only for a non-null result with a non-empty refresh
                                        // token: a null result makes the left side null, and null
                                        // == true is false.
                                        if (!authResult?.refreshToken.IsNullOrEmpty() == true)
                                        {
                                            var appAuthInfo_sync_token = new AzureAppAuthInfo(authResult, FirstApp);
                                            AzureAppAuthInfoCache.Put(appAuthInfo_sync_token);
                                        }
                                        // Example: "base{hash}/tenant/{tenantId}" for tenant 7
                                        // becomes "base#/tenant/7".
                                        returnUrl = returnUrl.Replace("{hash}", "#").Replace("{tenantId}", tenant.TenantId.ToString());
                                        processStatus = ApiResponse.Success(responseText + ".");
                                    }
                                    else
                                    {
                                        // Disabled or delete-scheduled tenants go to the tenant
                                        // list instead, keeping only the text before the first
                                        // "{hash}". Example: "base{hash}/tenant/{tenantId}"
                                        // becomes "base#/product/tenant".
                                        string returnUrlPart = returnUrl.Split(new string[] { "{hash}" }, StringSplitOptions.None)[0];
                                        returnUrl = returnUrlPart + "#/product/tenant";
                                        if (tenant.IsDeleteScheduled) responseText += ", but it has been scheduled for delete.";
                                        else if (!tenant.IsEnabled) responseText += ", but it has been in disabled state.";
                                        processStatus = ApiResponse.Success(responseText);
                                    }
                                    // The ApiResponse is serialized to JSON and appended after the
                                    // fragment as the alert query value.
                                    returnUrl += "?alert=" + processStatus.ToJsonString();
                                    Log.Info(returnUrl);
                                    return returnUrl;
                                }
                                else
                                {
                                    // Re-consent outside the add-tenant flow. For an enabled
                                    // tenant not scheduled for delete, a fresh refresh token
                                    // replaces the stored one, and the delegated service app is
                                    // set up if this tenant has none yet.
                                    TenantInfo tenant_infinity = ScopeInfoCache<TenantInfo>.Get(appAuthInfo.tenantId);
                                    if (!tenant_infinity.IsDeleteScheduled && tenant_infinity.IsEnabled)
                                    {
                                        if (!authResult?.refreshToken.IsNullOrEmpty() == true)
                                        {
                                            var appAuthInfo_sync_token = new AzureAppAuthInfo(authResult, FirstApp);
                                            AzureAppAuthInfoCache.Put(appAuthInfo_sync_token);
                                            if (ServiceApplicationInfoCache.Get(tenant_infinity.TenantId, ServiceApplicationName.ZalmeVanDelegatedService) == null)
                                            {
                                                var serviceApplicationManagement = new ServiceAppManagement(tenant_infinity.TenantId, ServiceApplicationType.Get(1));
                                                serviceApplicationManagement.Setup();
                                            }
                                        }
                                    }
                                    // Logged as unnecessary because the stored token was not
                                    // marked as needing re-authorization.
                                    Log.Info($"Unnecessary Reauth Performed: User:{DelegationContext.GetCurrentContext().user.loginName} New:{authResult.GetEmail()} Old:{appAuthInfo.userEmail}");
                                }
                                returnUrl = "/";
                            }
                        }
                    }
                    else if (authResult.GetEmail() != null)
                    {
                        // First-time product setup. The consenting user becomes a product user of
                        // the first tenant, the account table is synced from it, and the first
                        // account in the database becomes the signed-in super admin. Guid.Parse
                        // throws on malformed ids, which the catch below turns into a redirect to
                        // "/".
                        Guid objectId = Guid.Parse(authResult.UniqueId);
                        Guid tenantGuid = Guid.Parse(authResult.TenantId);
                        ProductUser productUser = new ProductUser()
                        {
                            DataSourceType = Office365DelegationControl.Tenant.id,
                            DataSourceTypeId = TenantInfo.FirstTenantId,
                            ObjectId = objectId,
                            DisplayName = authResult.GetDisplayName(),
                            UserPrincipalName = authResult.GetEmail(),
                            AccountId = 1,
                            AccountEnabled = true
                        };
                        DBService.Insert(new ProductDataSourceMapping(productUser.DroidId, productUser.ObjectId, productUser.DataSourceType, productUser.DataSourceTypeId), false);
                        DBService.Insert(productUser, false);
                        Account.CreateEntityTrackingProfile();
                        using (DelegationContext.App)
                        {
                            EntityTracker.SyncFor<Account>();
                        }
                        // The first account returned after the sync just above is taken as the
                        // super admin. Its login fields are set and written through TableCache
                        // before the session is created for it.
                        Account superAdmin = DBService.FetchDatabaseFirstItem<Account>(null);
                        superAdmin.lastLoginTime = DateTime.UtcNow;
                        superAdmin.noOfLogin = 1;
                        superAdmin.addedByObjectId = objectId;
                        superAdmin.addedByDisplayName = authResult.GetDisplayName();
                        TableCache.Put(superAdmin);
                        AccountAuditTracker.AddAccountAuditTrack(superAdmin.id, ModulesEnum.SetUp, SubModulesEnum.Account, ActionName.Login);
                        AppAuthenticator.CreateSession(superAdmin.id);
                        // The tenant is added under the new super admin's delegation context, and
                        // the tenant's SuperAdminLastLoginTime copies the login time set above.
                        using (DelegationContext.User(superAdmin.id))
                        {
                            var tenantAddConfig = new AzureAppAuthInfo(authResult, FirstApp);
                            var scope = TenantInfo.AddNewTenant(tenantAddConfig, false, true);
                            scope.SuperAdminLastLoginTime = superAdmin.lastLoginTime;
                            ScopeInfoCache<TenantInfo>.Update(scope);
                            Tracker.UpdateUserEvent("Setup-O365", authResult.GetEmail());

                            Plugin.Office365.CreateInitFile("dirRead.info");

                            // The setup time is written only once; later setups keep the first
                            // value.
                            if (ProductSettings.GetCustomProperty("SetupTime-O365") == null)
                            {
                                ProductSettings.SetCustomProperty("SetupTime-O365", DateTime.UtcNow);
                            }
                            // Reporting the setup to the installation log runs in the background.
                            // When the first report returns the string "false", machine details
                            // are sent and the report is tried once more. Any other result,
                            // including the empty string returned after an error, ends there.
                            Task.Run(() =>
                            {
                                var isUpdated = OfficeSetup(authResult);
                                if (isUpdated == "false")
                                {
                                    var os = ExceptionUtil.Try(() => Environment.OSVersion);
                                    string osName = ExceptionUtil.Try(() => WindowsUtil.GetOperatingSystem());
                                    string appType = "";
                                    if (AppConfig.HasConfig("AppType"))
                                    {
                                        appType = AppConfig.ReadConfig<string>("AppType");
                                    }
                                    Task.Run(() =>
                                    {
                                        HttpUtil.Get(WebSiteLink.installationLogUrl + "machineInfo",
                                        new Dictionary<string, string>() {
                                            { "id",  Tracker.installationId},
                                            { "version", InstallationConfig.productVersion},
                                            { "machineName", Environment.MachineName},
                                            { "osId", os.VersionString + " :: " +os.ServicePack},
                                            { "osName", osName},
                                            { "appType", appType }
                                        });
                                    }).Wait();
                                    OfficeSetup(authResult);
                                }
                            });
                        }
                    }
                }
                // Every path that doesn't return early ends at the product root, including
                // re-authorization, reverts and first-time setup.
                returnUrl = "/";
            }
            catch (Exception e)
            {
                // Failures are tracked and logged and still answered with "/", so Process never
                // sees them.
                Tracker.UpdateUserEvent("DirRead-Error", e.Message);
                Log.Exception(e);
                returnUrl = "/";
            }
            return returnUrl;
        }

        /// <summary>
        /// Sends the tenant id and setup account to the installation log and returns the response
        /// text. The call runs on a separate task that is waited for, so the caller is still
        /// blocked. An exception is logged and the empty string is returned, which the caller does
        /// not treat as "false".
        /// </summary>
        private static string OfficeSetup(MSALAuthenticationResultV2 authResult)
        {  //To store service account info in installation database
            string isUpdated = "";
            try
            {   //for setup info
                Task.Run(() =>
                {
                    isUpdated = HttpUtil.Get(WebSiteLink.installationLogUrl + "officeSetup",
                    new Dictionary<string, string>()
                    {
                        { "id" , Tracker.installationId},
                        { "tenantId" , authResult.TenantId},
                        { "setupAcc" , authResult.GetEmail()}
                    }, null, false);
                }).Wait();
                return isUpdated;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "unknown error occured while inserting setupAcc");
                return isUpdated;
            }
        }

        /// <summary>
        /// Reads the requested access level from the tab's stored data. The defaults are
        /// advancedReporting false and AccessMode 32. An AccessMode entry turns advanced reporting
        /// on and supplies the mode. The older advancedReporting entry turns it on by its presence
        /// alone, whatever its value, and keeps the default mode. The global cache id carries no
        /// request data, so it keeps the defaults.
        /// </summary>
        private static string SetupNewTenant(string requestId, string returnUrl, MSALAuthenticationResultV2 authResult)
        {
            bool advancedReporting = false;
            long AccessMode = 32;
            if (requestId != BrowserTabCache.GlobalCacheId.ToString())
            {
                var requestData = ExceptionUtil.Try<Dictionary<string, object>>(() => BrowserTabCache.Get<string>(BrowserTabCache.GlobalCacheId, requestId).DeserializeFromJson<Dictionary<string, object>>(), null) ?? new Dictionary<string, object>();
                {
                    advancedReporting = requestData.ContainsKey("AccessMode");
                    if (advancedReporting)
                        AccessMode = (long)requestData["AccessMode"];
                    else
                    {
                        advancedReporting = requestData.ContainsKey("advancedReporting");    //v2 legacy setup body
                    }
                }
            }
            return SetupNewTenantPhaseII(new AzureAppAuthInfo(authResult, FirstApp), advancedReporting, AccessMode, returnUrl);
        }

        /// <summary>
        /// Public second half of tenant setup, shared with callers that already hold auth info.
        /// Only a super admin may add a tenant; anyone else gets "/". A tenant that comes back
        /// scheduled for delete is sent to the tenant list with an error alert linking to the
        /// license page, with the link label chosen by whether CostingOnHoldReason equals 2.
        /// Otherwise the requested module is enabled when advanced reporting was asked for, and the
        /// placeholders are filled in.
        /// </summary>
        public static string SetupNewTenantPhaseII(IDelegatedApplicationAuthInfoBasic authInfo, bool advancedReporting, long AccessMode, string returnUrl, bool isPartnerAppContext = false)
        {
            if (Account.IsSuperAdmin())
            {
                TenantInfo tenantScope = TenantInfo.AddNewTenant(authInfo, advancedReporting, true, isPartnerAppContext: isPartnerAppContext);
                if (tenantScope.IsDeleteScheduled)
                {
                    // returnUrl must not be null here; Split keeps only the text before the first
                    // "{hash}".
                    string returnUrlPart = returnUrl.Split(new string[] { "{hash}" }, StringSplitOptions.None)[0];
                    string redirectUrl = returnUrlPart + "#/product/tenant";
                    ApiResponse processStatus = ApiResponse.Error(tenantScope.LicenseStatus, new Dictionary<string, string>() { {tenantScope.CostingOnHoldReason == 2 ? "Manage License" : "Upgrade Licensed Users", "/product/license" } });
                    returnUrl = redirectUrl + "?alert=" + processStatus.ToJsonString();
                }
                else
                {
                    if (advancedReporting)
                        TenantInfo.EnableModule(tenantScope.TenantId, (Office365ModuleType)AccessMode);
                    returnUrl = returnUrl.Replace("{hash}", "#").Replace("{tenantId}", tenantScope.TenantId.ToString());
                }
                Log.Info("ReturnURL: " + returnUrl);
                return returnUrl;
            }
            else
            {
                Log.ToDo("Inform If: User has no permission to set up a new tenant.");
                return "/";
            }
        }

        /// <summary>
        /// Overload for callers that hold a raw authentication result instead of a tab request. It
        /// adds the tenant and re-reads it from the scope cache by tenant id. It then either logs
        /// the license error for a tenant scheduled for delete or enables advanced reporting when
        /// requested. Non-super-admins are ignored without any message or result.
        /// </summary>
        public static void SetupNewTenant(MSALAuthenticationResultV2 authResult, bool advancedReporting, AzureAppInfo authorizingAppInfo, bool isPartnerAppContext = false, string tenantFriendlyName = null)
        {
            if (Account.IsSuperAdmin())
            {
                var authInfo = new AzureAppAuthInfo(authResult, authorizingAppInfo);
                var tenantScope = TenantInfo.AddNewTenant(authInfo, advancedReporting, true, tenantFriendlyName, isPartnerAppContext);
                tenantScope = ScopeInfoCache<TenantInfo>.Get(authInfo.tenantId);
                if (tenantScope.IsDeleteScheduled)
                {
                    Zalmevan.Common.Utils.Log.Error($"Tenant:{tenantScope.TenantGuid} aka {tenantScope.TenantId} ;License status:{tenantScope.LicenseStatus};errorInfo: Upgrade Tenant Pack /product/license");
                }
                else
                {
                    if (advancedReporting)
                        TenantManagement.EnableAdvancedReporting(tenantScope.TenantId);
                }
            }
        }
        /// <summary>
        /// Pulls this installation's custom settings from the license server and merges them
        /// locally. A null response is treated as the site or network being down and is only
        /// tracked; an empty one means there is nothing to apply. The JSON may hold trialConfig,
        /// featuresConfig, customConfig and addonsConfig, each applied on its own. Every exception
        /// is logged and swallowed, so sign-in continues even when this fails.
        /// </summary>
        public static void UpdateProductSettings(bool computedLicenseDetailsRefresh = false)
        {
            try
            {
                ProductSettings productSettings = ProductSettings.Get();
                string data = HttpUtil.Post(string.Concat(WebSiteLink.licenseHost, "api/license/update/v2/getCustomSettings"), new Dictionary<string, string>()
            {
                {
                    "installationId",
                    productSettings.installationId
                }
            }, null, null, "application/json; utf-8");
                if (data == null)
                {
                    Zalmevan.Common.Utils.Log.Enabled(" Net Down when calculating Product settings to upgrade");
                    Tracker.UpdateUserEvent("ProductSettings-Err", "ZalmeVan site is down or network disconnected while calling getCustomSettings for " + productSettings.installationId);
                }
                else if (!data.IsNullOrEmpty())
                {
                    Dictionary<string, object> customSettings = data.DeserializeFromJson<Dictionary<string, object>>();
                    // A missing key leaves the dictionary null, which the customConfig and
                    // addonsConfig checks below treat as nothing to apply.
                    Dictionary<string, object> customConfig = customSettings.ContainsKey("customConfig") ? (customSettings["customConfig"].ToJsonString().DeserializeFromJson<Dictionary<string, object>>()) : default(Dictionary<string, object>);
                    Dictionary <string, object> addonsConfig = customSettings.ContainsKey("addonsConfig") ? (customSettings["addonsConfig"].ToJsonString().DeserializeFromJson<Dictionary<string, object>>()) : default(Dictionary<string, object>);

                    if (customSettings.ContainsKey("trialConfig"))
                    {
                        if (customSettings["trialConfig"] != null)
                        {
                            // Trial merge: only products and scopes already in the local
                            // trialConfig are touched, and a cloud date can push an end date later
                            // but never earlier.
                            var cloudTrialConfig = (customSettings["trialConfig"].ToJsonString().DeserializeFromJson<Dictionary<string, ProductSettingsTrialConfig>>());
                            Dictionary<string, ProductSettingsTrialConfig> trialConfig = ProductSettings.Get().trialConfig;
                            foreach (KeyValuePair<string, ProductSettingsTrialConfig> kv in cloudTrialConfig)
                            {
                                if (!trialConfig.ContainsKey(kv.Key))
                                {
                                    //unknown product found in cloud
                                    continue;
                                }
                                else
                                {
                                    var trialInfo_cloud = trialConfig[kv.Key].trialInfo;
                                    foreach (KeyValuePair<string, List<DateTime>> kv_item in kv.Value.trialInfo)
                                    {
                                        if (trialInfo_cloud.ContainsKey(kv_item.Key))
                                        {
                                            // Index 1 of each date list is the end date. Example:
                                            // a cloud end date ten days after the local one
                                            // replaces it and forces the trial extension; an equal
                                            // or earlier cloud date is only logged.
                                            if (trialInfo_cloud[kv_item.Key][1] < kv_item.Value[1])
                                            {
                                                trialInfo_cloud[kv_item.Key][1] = kv_item.Value[1];
                                                ComputedLicenseDetails.ForceExtendTrial(kv.Key, kv_item.Key);
                                            }
                                            else
                                            {
                                                Zalmevan.Common.Utils.Log.Info("Existing endDate is greater than date from Cloud!");
                                            }
                                        }
                                        else
                                        {
                                            //unknown scope found in cloud
                                        }
                                    }
                                    // The merged entries are written back for each known product,
                                    // even when no date changed.
                                    trialConfig[kv.Key].trialInfo = trialInfo_cloud;
                                    ProductSettings.UpdateTrialInfo(kv.Key, trialConfig[kv.Key]);
                                }
                                Zalmevan.Common.Utils.Log.Info("Custom trialConfig updated for " + kv.Key + " - " + trialConfig[kv.Key].ToJsonString());
                            }
                        }
                    }

                    if (customSettings.ContainsKey("featuresConfig"))
                    {
                        if (customSettings["featuresConfig"] != null)
                        {
                            // Feature settings from the cloud are passed on as a whole; a null
                            // value is ignored.
                            var featuresConfig = (customSettings["featuresConfig"].ToJsonString().DeserializeFromJson<Dictionary<string, CustomFeatureConfig>>());
                            ProductSettings.UpdateCustomFeaturesConfig(featuresConfig);
                        }
                    }
                    else
                    {
                        Log.Info("No custom featuresConfig found!");
                    }

                    if (customConfig != null && customConfig.Count != 0)
                    {
                        Zalmevan.Common.Utils.Log.Enabled("Upgrading product settings " + productSettings.installationId + ". details are " + customConfig.ToJsonString());
                        Zalmevan.Common.Utils.Log.Info("Existing productSettings customConfiguration is " + productSettings.customConfig.ToJsonString());
                        // trialInfo comes from the "trialInfo" custom property and starts empty
                        // when that property is missing. customConfig keys that match a trial
                        // scope carry a new end date.
                        Dictionary<string, List<DateTime>> trialInfo =
                            ProductSettings.GetCustomProperty("trialInfo")?.ToJsonString()?.DeserializeFromJson<Dictionary<string, List<DateTime>>>() ??
                            new();
                        foreach (KeyValuePair<string, object> kv in customConfig)
                        {
                            if (trialInfo.ContainsKey(kv.Key))
                            {
                                DateTime value = (DateTime)kv.Value;
                                // In dev mode the cloud date always wins, even when it is earlier;
                                // otherwise it is taken only when it is strictly later.
                                if (AppConfig.IsDevMode)
                                {
                                    trialInfo[kv.Key][1] = (DateTime)kv.Value;
                                    Zalmevan.Common.Utils.Log.Info(" ProductSettings customConfig propertyName " + kv.Key + " newValue " + kv.Value + " updated (devMode)");
                                }
                                else if (value > trialInfo[kv.Key][1])
                                {
                                    trialInfo[kv.Key][1] = (DateTime)kv.Value;
                                    Zalmevan.Common.Utils.Log.Info(" ProductSettings customConfig propertyName " + kv.Key + " newValue " + kv.Value + " updated");
                                }
                                else
                                {
                                    Zalmevan.Common.Utils.Log.Info(" ProductSettings customConfig propertyName " + kv.Key + " newValue " + kv.Value + " not updated as existing value " + trialInfo[kv.Key][1] + " is greater.");
                                }
                            }
                            else
                            {
                                // Keys that aren't trial scopes are feature switches, matched
                                // ignoring case. isPrimitive is written on every update, and a
                                // null or unparsable value stores false, which lifts the block
                                // that Process and ProcessProfileRead apply.
                                if (kv.Key.Equals("isPrimitive", StringComparison.OrdinalIgnoreCase))
                                {
                                    bool isPrimitive = false;
                                    if (kv.Value != null)
                                    {
                                        Boolean.TryParse(kv.Value.ToString(), out isPrimitive);
                                    }
                                    ProductSettings.SetCustomProperty("isPrimitive", isPrimitive);
                                }
                                else if (kv.Key.Equals("brandingControl", StringComparison.OrdinalIgnoreCase))
                                {
                                    // A null or undeserializable branding value leaves the current
                                    // branding untouched.
                                    if (kv.Value != null)
                                    {
                                        var brandingControlObject = kv.Value.ToJsonString()?.DeserializeFromJson<BrandingControl>();
                                        if (brandingControlObject != null)
                                        {
                                            ProductConfig.SetBrandingControl(brandingControlObject);
                                        }
                                    }
                                }
                                else if (kv.Key.Equals("isManagePartnerAccountEnabled", StringComparison.OrdinalIgnoreCase))
                                {
                                    // A null value leaves the partner-account state alone, while
                                    // an unparsable value sets it to false.
                                    if (kv.Value != null)
                                    {
                                        bool allowPartnerAccountAdding = false;
                                        Boolean.TryParse(kv.Value.ToString(), out allowPartnerAccountAdding);
                                        ProductConfig.SetManagePartnerAccountState(allowPartnerAccountAdding);
                                    }
                                }
                                else
                                {
                                    Zalmevan.Common.Utils.Log.Info("Trial is not activated for " + kv.Key + " (newValue " + kv.Value + ")");
                                }
                            }
                        }
                        // The trial dictionary is saved even when no entry changed. License
                        // details are recomputed only when the caller asks, as sign-in does.
                        ProductSettings.SetCustomProperty("trialInfo", trialInfo);
                        if (computedLicenseDetailsRefresh)
                        {
                            ComputedLicenseDetails.Refresh(true, "");
                        }
                    }
                    else
                    {
                        Zalmevan.Common.Utils.Log.Info("No upgrade in product settings customConfig");
                    }

                    if (addonsConfig != null)
                    {
                        // Addon settings are both applied to the in-memory licenser and persisted
                        // in the cache under the addons key.
                        CostableEntityLicenser.customAddonsConfig = addonsConfig.ToJsonString().DeserializeFromJson<CustomAddonsConfig>();
                        CacheManager.Put(CustomAddonsConfig.persistentCacheKey, addonsConfig, true);
                    }
                    else
                    {
                        Zalmevan.Common.Utils.Log.Info("Nothing in addons!");
                    }
                }
                else
                {
                    Zalmevan.Common.Utils.Log.Info("No upgrade in product settings");
                }
            }
            catch (Exception ex)
            {
                Zalmevan.Common.Utils.Log.Exception(ex, "Error occurred on updating product custom config ");
            }
        }
        /// <summary>
        /// The only post-sign-in work is the disk free-space check.
        /// </summary>
        private static void PerformPostSignInActivities()
        {
            DiskWatcher.VerifyFreeSpace(false);
        }

        /// <summary>
        /// Validates and stores the mail-sending consent. It returns success with the return URL,
        /// or an error whose text is the return URL plus error, errorDesc and sharedMailbox
        /// parameters. The auth result is bound to the product account profile when the product
        /// account isn't set up yet and the user is a super admin, or whenever the request asks for
        /// the product account. In that case it records in requestData whether the user's own mail
        /// auth info should follow. A super admin authorizing for themselves instead has the
        /// product-account link removed.
        /// </summary>
        private static ApiResponse ProcessMailAuthorization(Dictionary<string, object> requestData, MSALAuthenticationResultV2 authResult, string returnUrl, bool isOldMailApp = false)
        {
            var moduleScope = DelegatedServiceAppRegister.GetModuleScope(Module.Mail);
            var isProductAccount = requestData.ContainsKey("productAccount") && (bool)requestData["productAccount"];
            // && binds tighter than ||, so this reads (not set up and super admin) or
            // isProductAccount.
            if (!MailAppSettings.Get().isProductAccountSetup && DelegationContext.GetCurrentContext().user.isSuperAdmin || isProductAccount)
            {
                authResult.authorizerProfileId = MailAppSettings.ProductAccountProfileId;
                var user = DelegationContext.GetCurrentContext().user;
                var userAccountAuthInfo = DelegatedServiceAppFunctionalityMapper.GetServiceAppAuthInfo(user.id, Module.Mail);

                // A user without mail auth info always gets the product account's update.
                // Otherwise the update follows only if the stored email matches the first linked
                // profile and the shared mailbox agrees.
                var shouldUpdateAuthInfoForUserAccount = userAccountAuthInfo is null;
                if (!shouldUpdateAuthInfoForUserAccount)
                {
                    var connectedProfiles = ProfileTypeAccountManager.Get<List<string>>(MailAppSettingsHelper.ProductAndUserAccountLinkerCacheKey, ModulesEnum.Essentials, user.id);
                    if (!connectedProfiles.IsNullOrEmpty())
                    {
                        var mailBoxPrimaryEmail = connectedProfiles.FirstOrDefault() ?? string.Empty;  // acknowledged by client, this should be primary email or shared mailbox email
                        var sharedMailbox = connectedProfiles.ElementAtOrDefault(1) ?? string.Empty;

                        var sharedMailBoxInfo = SharedMailBoxInfo.Get(user.id);
                        // Example: with linked profiles [primary, shared], a stored email equal to
                        // primary in any case, and a stored shared mailbox equal to shared in
                        // exact case, the result is true. A different stored email gives false.
                        // With no stored shared mailbox info, true needs a non-empty linked shared
                        // mailbox.
                        shouldUpdateAuthInfoForUserAccount = userAccountAuthInfo.userEmail.Equals(mailBoxPrimaryEmail, StringComparison.OrdinalIgnoreCase)
                                                                && ((sharedMailBoxInfo == null && sharedMailbox.IsNotNullOrNonEmpty()) || string.Equals(sharedMailBoxInfo?.userSharedMailbox ?? string.Empty, sharedMailbox));
                    }
                }
                // Dictionary.Add throws if the key is already present. MailAuthPostProcess reads
                // this flag later from the same dictionary.
                requestData.Add("shouldUpdateAuthInfoForUserAccount", shouldUpdateAuthInfoForUserAccount);
            }
            else if (DelegationContext.GetCurrentContext().user.isSuperAdmin)
            {
                //removing the account linking if product account is not altered
                ProfileSettingsManager.Delete(MailAppSettingsHelper.ProductAndUserAccountLinkerCacheKey, ModulesEnum.Essentials, ProfileTypeAccountManager.profileType, DelegationContext.GetCurrentContext().user.id);
            }

            // requestData must hold the tenant id; the auth info is built against that tenant's
            // delegated service app and the mail module scope.
            ServiceAppAuthInfo appAuthInfo_sync_token = new ServiceAppAuthInfo(authResult, ServiceApplicationInfoCache.Get(Convert.ToInt32(requestData["tenant"]), ServiceApplicationName.ZalmeVanDelegatedService), moduleScope);

            // All checks and storage run only for a positive tenant sequence id. Otherwise the
            // method still tracks the event and returns success without storing anything.
            if (appAuthInfo_sync_token.tenantSequenceId > 0)
            {
                string sharedMailboxEmail = null, validationStatus = default;
                sharedMailboxEmail = requestData.ContainsKey("sharedMailboxEmail") ? (string)requestData["sharedMailboxEmail"] : null;
                // validationStatus is the first element of a JSON array, converted to text.
                validationStatus = requestData.ContainsKey("validationStatus") ? ((JArray)requestData["validationStatus"]).ToObject<List<object>>()[0].ToString() : null;

                //sharedmailbox provided by user
                //validating if the authorized user account tenant processed is same as delegated tenant of sharedmailbox
                if (!sharedMailboxEmail.IsNotNullOrNonEmpty() is false)
                {
                    // Reached only when a shared mailbox email was supplied, because the condition
                    // above reads (!x) is false. The mailbox's tenant, looked up by its domain,
                    // must be the same tenant as the authorizing token's.
                    string domainName = ParseUtil.GetDomainNameFromEmail(sharedMailboxEmail);
                    var tenant = TenantInfo.GetUsingDomain(domainName, true);
                    var sharedMailboxScopeId = tenant.TenantId;
                    var authorizingScopeId = appAuthInfo_sync_token.tenantSequenceId;

                    if (sharedMailboxScopeId != authorizingScopeId)
                    {
                        Log.Error("Tenant in the authorizing user account doesn't matches with sharedMailbox tenant.");
                        string msg = "The authorizing user account should belong to the same tenant in which the shared mailbox exists.";
                        return ApiResponse.Error($"{returnUrl}&error=Tenant Mismatch Error!&errorDesc={msg}&sharedMailbox={sharedMailboxEmail}");
                    }
                }

                // The authorizing user's tenant is found by the domain of their username and must
                // have advanced reporting enabled.
                var authorizingEmail = authResult.userInfo.Username;
                var authorizingDomain = ParseUtil.GetDomainNameFromEmail(authorizingEmail);
                var authorizingTenant = TenantInfo.GetUsingDomain(authorizingDomain, true);
                var advancedReporting = authorizingTenant.AdvancedReporting;
                if (!advancedReporting)
                {
                    Log.Error("Advanced Reporting not enabled for the tenant " + authorizingTenant.TenantName);
                    string msg = $"Can't authorize {authorizingEmail}. Enable Advanced Reporting for the tenant {authorizingTenant.TenantName} and Try Again";
                    return ApiResponse.Error($"{returnUrl}&error=AdvancedReportingError&errorDesc={msg}&sharedMailbox={sharedMailboxEmail}");
                }

                //validating if the tenant of authorizing user account tenant has valid exchange subscription
                bool isExchangeSubscription = false;
                // License details are read through the service app for this tenant; a null result
                // is reported as a token failure.
                var user = SharedMailboxSettings.GetUserDetails(authorizingEmail, appAuthInfo_sync_token.tenantSequenceId, "licensedetails");

                if (user == null)
                {
                    Log.Error("Unable to fetch token for authorization from service app");
                    string msg = "Unexpected error while fetching token for authorization. Try Again";
                    return ApiResponse.Error($"{returnUrl}&error=ServiceAppTokenError&errorDesc={msg}&sharedMailbox={sharedMailboxEmail}");
                }

                isExchangeSubscription = SharedMailboxSettings.CheckExchangeLicense(authorizingEmail, user);
                if (!isExchangeSubscription)
                {
                    Log.Error(authorizingEmail + " doesn't have Exchange license");
                    string msg = "Authorized user account doesn't have a valid Exchange Online license. Use a valid Microsoft 365 account with mailbox.";
                    return ApiResponse.Error($"{returnUrl}&error=Exchange License Missing Error!&errorDesc={msg}&sharedMailbox={sharedMailboxEmail}");
                }

                // A supplied shared mailbox is assigned to the authorizing account. Without one,
                // shared-mailbox sending is turned off for the product account profile or for the
                // current user.
                if (sharedMailboxEmail.IsNotNullOrNonEmpty())
                    SharedMailboxSettings.AssignSharedMailbox(authorizingEmail, sharedMailboxEmail, validationStatus, appAuthInfo_sync_token);
                else
                    SharedMailboxSettings.DisableSharedMailbox(isProductAccount? MailAppSettings.ProductAccountProfileId : DelegationContext.GetCurrentContext().userId);

                // Only the older mail app also stores an AzureAppAuthInfo under MailSend.
                if (isOldMailApp)
                {
                    AzureAppAuthInfoCache.Put(new AzureAppAuthInfo(authResult, AzureAppInfo.MailSend));  //mail end will always come after tenant setup, so appAuthInfo.tenantId will be not null 
                }

                AccountAuditTracker.AddAccountAuditTrack(DelegationContext.GetCurrentContext().userId, ModulesEnum.Mailing, SubModulesEnum.Send, ActionName.Authorize,
                    sharedMailboxEmail.IsNotNullOrNonEmpty() ? sharedMailboxEmail : appAuthInfo_sync_token.userEmail, appAuthInfo_sync_token.authorizerProfileId, MailAppSettings.Get(),
                        "Authorized to send email from " + appAuthInfo_sync_token.userEmail + " for the " + (MailAppSettings.Get().scheduleEmailType == ScheduleEmailType.ProductAccount ? "product" : "user"));
            }
            // The tracked value is whether an auth result was present. It is recorded on every
            // path that reaches this line, including a tenant sequence id of zero.
            Tracker.UpdateUserEvent($"ServiceApp-{ServiceApplicationName.ZalmeVanDelegatedService}-Success", (authResult != null).ToString());

            return ApiResponse.Success(returnUrl);
        }

        /// <summary>
        /// Applies the product-account update after a mail consent, using the flag that
        /// ProcessMailAuthorization added. The update runs when the product account isn't set up
        /// yet and the user is a super admin, or when the request asked for the product account;
        /// otherwise nothing changes here.
        /// </summary>
        private static void MailAuthPostProcess(Dictionary<string, object> requestData)
        {
            // A missing key counts as false, as when ProcessMailAuthorization took a branch that
            // doesn't add it.
            var shouldUpdateAuthInfoForUserAccount = requestData.ContainsKey("shouldUpdateAuthInfoForUserAccount") && (bool)requestData["shouldUpdateAuthInfoForUserAccount"];  //only on edit and update
            var mailAppSettings = MailAppSettings.Get();

            if (!mailAppSettings.isProductAccountSetup && DelegationContext.GetCurrentContext().user.isSuperAdmin)//Post process
            {
                MailAppSettingsHelper.UpdateProductAccount(shouldUpdateAuthInfoForUserAccount);
            }
            else
            {
                //update to product account setting and auth info
                var isProductAccount = requestData.ContainsKey("productAccount") && (bool)requestData["productAccount"];
                if (isProductAccount) //auth info is already updated as per the above authorization route - ProcessMailAuthorization
                {
                    Log.Info("Updating Product Account as per Request");
                    MailAppSettingsHelper.UpdateProductAccount(shouldUpdateAuthInfoForUserAccount);
                }
            }
        }
    }
}
