/*
 * Decides what the portal's root page shows on each request, based on setup progress, database
 * errors, product loading and whether the user is signed in. Index fills the per-request fields
 * first, then checks in order: a registered action shows the progress page, a finished and loaded
 * setup leads to the app shell or login, an incomplete environment shows the welcome page, and
 * anything else redirects to an error URL. CheckError is shared by the finished path and the error
 * path. It turns a database error into a redirect target that differs for signed-in and anonymous
 * users.
 */
using Zalmevan.ActiveDirectory.Operations.Auth;
using Zalmevan.Common.Extensions;
using Zalmevan.Configurations;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Controllers;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.ProductCore.AppEnvironment;
using AppEnvironment = Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Tracking;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using IAppConfig = Zalmevan.ProductCore.AppEnvironment.AppConfig;
using DBService = Zalmevan.ProductCore.Persistence.DBService;
using AzureAppInfo = Zalmevan.Office365.Operations.Auth.AzureAppInfo;

namespace Zalmevan.WebPortal.Controllers
{
    public class HomeController : Controller
    {
        /// <summary>
        /// Set at the start of every Index call before any branch reads them, so no value is
        /// carried over from an earlier request.
        /// </summary>
        private bool hasFinished;
        private bool DirReadfile;
        private string htmlFileName;

        public virtual string DomainName { get; set; }

        [AllowAnonymous]
        public ActionResult Index()
        {
            // The empty property pattern only checks that User is not null before Identity is
            // read.
            var isAuthenticated = HttpContext.User is { } && HttpContext.User.Identity.IsAuthenticated;
            var initController = new InitOffice365Controller();
            hasFinished = initController.hasSetupFinished();
            DirReadfile = AppEnvironment.Plugins.Plugin.Office365.IsInitialized("dirRead.info");
            htmlFileName = "welcome-Office365.html";
            DomainName = "";
            if (ProductBase.HasLoaded)
            {
                var productConfig = ProductConfig.GetCurrentProductConfig();
                var productWhitelabelInfo = ProductConfig.GetWhiteLabelInfo();
                // When no product config exists, the view still gets a JSON object, built from the
                // installation's company and product names instead.
                if (productConfig != null)
                {
                    var productConfigInfo = new Dictionary<string, dynamic>
                    {
                        { "productNameConfig", productConfig },
                        { "whiteLabelInfo", productWhitelabelInfo }
                    };
                    ViewBag.productConfig = productConfigInfo.ToJsonString();
                }
                else
                {
                    var productConfigInfo = new Dictionary<string, dynamic>
                    {
                        { "companyName", InstallationConfig.companyName },
                        { "productName", InstallationConfig.productName }
                    };
                    ViewBag.productConfig = productConfigInfo.ToJsonString();
                }
            }

            // A registered action takes precedence over every other state, so the progress page is
            // shown even when the database is on error.
            if (ActionInfo.IsActionRegistered())
            {
                ViewBag.file = Path.Combine(AppHostedEnvironment.HostEnvironment.ContentRootPath, "wwwroot", "progress.html");
                return View();
            }
            // Only this branch is for a fully set-up, loaded product. A database error is still
            // checked first so that a broken database never opens the app shell.
            if (hasFinished && ProductBase.HasLoaded)
            {
                var errorUrl = CheckError(isAuthenticated);
                if (errorUrl != null)
                {
                    Tracker.UpdateUserEvent("InitialPage - Err", errorUrl);
                    return Redirect(errorUrl);
                }
                
                if (isAuthenticated)
                {
                    if (IAppConfig.IsDemoMode)
                    {
                        var selectedUser = DelegationContext.GetCurrentContext().GetImpersonatedOrLoggedInAccountObject();
                        var productConfig = ProductConfig.GetCurrentProductConfig();
                        // Dev mode keeps services that are still under development. A super admin
                        // sees every service. Other users see only services whose ServiceId is in
                        // allowedProducts, and a null list gives them none.
                        var licensedProducts = Zalmevan.ProductCore.MicroserviceManagement.InstallationLevel.ServiceStatus.CurrentStatus().Where(x => IAppConfig.IsDevMode || !x.isUnderDevelopment).Where(x => selectedUser.isSuperAdmin || (selectedUser.allowedProducts != null && selectedUser.allowedProducts.Contains(x.ServiceId))).ToJsonString();
                        var productSelectionConfigData = new { enableOption = true, products = licensedProducts, defaultProduct = productConfig.defaultProductId};
                        ViewBag.productSelectionConfigData = productSelectionConfigData;
                        ViewBag.isDemoApp = true;
                    }
                    ViewBag.file = Path.Combine(AppHostedEnvironment.HostEnvironment.ContentRootPath, "wwwroot", "index.html");
                    Tracker.UpdateUserEvent("InitialPage - Loading", "");

                    return View();
                }
                
                Tracker.UpdateUserEvent("Login Screen", "");
                // With skipLoginPage set, anonymous users go straight to the authorization
                // endpoint for the ProfileRead app, returning to "/", instead of the login page.
                if (AppConfig.ReadConfig<bool>("skipLoginPage"))
                    return Redirect(new AuthorizeController().GetAuthorizationEndpointForApp(AzureAppInfo.ProfileRead.name, "/", null, "General", null));
                return RedirectToAction("Index", "Login");
            }
     
            // Reached only when the previous branch did not return. Example: DirReadfile true,
            // isOnError false, hasFinished false gives the welcome page; DirReadfile true,
            // isOnError true, hasFinished false goes to the error branch.
            if (!DirReadfile || (!DBService.isOnError && !hasFinished) || !ProductBase.HasLoaded)
            {
                if (DomainName != "")
                {
                    Zalmevan.ActiveDirectory.Operations.Auth.TokenHandler.DefultDomainInfoCollection(DomainName);
                }
                else
                {
                    Tracker.UpdateUserEvent("Welcome Page", $"db:{DBService.isOnError} dirRead:{DirReadfile} setup:{hasFinished} productBase:{ProductBase.HasLoaded}");
                    ViewBag.file = Path.Combine(AppHostedEnvironment.HostEnvironment.ContentRootPath, "wwwroot", htmlFileName);
                    return View();
                }
            }
            else
            {
                // In recovery mode, an anonymous user facing a database error gets the login retry
                // page with the DbError id.
                if (!isAuthenticated && DBService.isOnError && IAppConfig.IsRecoveryMode)
                    return RedirectToAction("Retry", "Login", new { errorId = (int)LoginPageRetryEnum.DbError });

                // If CheckError returns null, signed-in users go to the "#/error" route and others
                // to the "error/" path under the application endpoint.
                var redirectUrl = CheckError(isAuthenticated) ?? (isAuthenticated ? "{0}#/error" : "{0}error/").FormatWith(ProductInfo.GetApplicationEndpoint(true));
                Tracker.UpdateUserEvent("Error Url", redirectUrl);
                return Redirect(redirectUrl);
            }

            // Returned only when DomainName is non-empty, after the domain info collection call.
            return new EmptyResult();
        }

        /// <summary>
        /// Returns null while the database is healthy. Otherwise signed-in users get the app error
        /// page, with title, description and hint URL-encoded from LanguageContent, and anonymous
        /// users get the login retry page with errorId=3.
        /// </summary>
        private string CheckError(bool isAuthenticated)
        {
            if (DBService.isOnError)
            {
                if (isAuthenticated)
                {
                    var errorUrl = "{0}error/app/#/error?title={1}&desc={2}&hint={3}".FormatWith(ProductInfo.GetApplicationEndpoint(true),
                        HttpUtility.UrlEncode(LanguageContent.error_database_title),
                        HttpUtility.UrlEncode(LanguageContent.error_database_desc),
                        HttpUtility.UrlEncode(LanguageContent.error_hint_restart));
                    return errorUrl;
                }
                return "{0}login/retry?errorId=3".FormatWith(ProductInfo.GetApplicationEndpoint(true));
            }
            return null;
        }
    }
}
