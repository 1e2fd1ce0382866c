/*
 * Serves the portal's anonymous login page and the screens around it. It shows the sign-in view,
 * renders failure screens chosen by an error id, handles emailed approval links, mails access
 * requests to the enabled admins and ends sessions. Each view-producing action first calls
 * LoginPreCheck, which fills ViewBag with the Office 365 sign-in URL, product links and branding
 * (through setBrandConfig). The action then adds its own ViewBag values before rendering the Index
 * view. Access requests depend on an encrypted "RequestAccess" cookie that holds a serialized
 * UserInfo.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.CSharp.RuntimeBinder;
using Zalmevan.Office365.Controllers;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Common;
using Zalmevan.ProductCore.AppEnvironment;
using AppEnvironment = Zalmevan.ProductCore.AppEnvironment;
using CoreHttpContext = Zalmevan.Common.CoreHttpContext;
using UserInfo = Zalmevan.Office365.Operations.Auth.UserInfo;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.DataBase.Pgsql;
using Zalmevan.ProductCore.DataBase.Pgsql.Backup;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.Configurations.Entities;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Operations.Mailing;
using Zalmevan.Configurations;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Nito.AsyncEx;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Approval;
using Zalmevan.ProductCore.Essentials.Approval.Config;

namespace Zalmevan.WebPortal.Controllers
{
    public class LoginController : Controller
    {
        /// <summary>
        /// Written only by SignOut, which returns it as the client's next destination.
        /// </summary>
        string redirectEndPoint;

        [AllowAnonymous]
        public ActionResult Index(string returnUrl = null, string note = null)
        {
            // Because && binds tighter than ||, a request that arrives before ProductBase has
            // loaded goes home whether or not anyone is signed in, and so does any authenticated
            // user.
            if (HttpContext.User != null && HttpContext.User.Identity.IsAuthenticated || !AppEnvironment.ProductBase.HasLoaded)
            {
                return RedirectToAction("index", "home");
            }
            else
            {
                // Called only for its ViewBag side effects. A null returnUrl passed here
                // explicitly replaces LoginPreCheck's "/" default.
                LoginPreCheck(returnUrl, note);
                return View();
            }
        }

        [AllowAnonymous]
        public ActionResult Approval(Guid approvalLinkId, int approvalResponse)
        {
            // A null result is treated as a link that has already been acted on, and the user is
            // sent to the login page with that note.
            var approvalData = ApprovalLinks.Get(approvalLinkId);
            if (approvalData != null)
            {
                bool isLoggedIn = HttpContext.User != null && HttpContext.User.Identity.IsAuthenticated;
                // A signed-in user is sent home, and the approval response is not recorded in that
                // case.
                if (isLoggedIn)
                {
                    return RedirectToAction("index", "home");
                }
                else
                {
                    // A userId of 0 marks a link that can be answered without signing in. The
                    // response is recorded at once with an empty comment, and the login page opens
                    // with "showAcessListForApproval" as its note. Any other link asks the user to
                    // log in first.
                    if (approvalData.userId == 0)
                    {
                        ApprovalManager.Approve(approvalData.approvalReqId, approvalData.approvalStageId, approvalData.approvalResponseId, approvalResponse, "", false);
                        return RedirectToAction("Index", "Login", new { note = "showAcessListForApproval" });
                    }
                    else
                        return RedirectToAction("Index", "Login", new { note = "Log in to respond to the approval." });
                }
            } 
            else
                return RedirectToAction("Index", "Login", new { note = "Oops! This request has already been addressed and cannot be processed again. " });

        }

        [AllowAnonymous]
        public ActionResult Retry(int errorId, string validUser, string currentUser, bool isDelegated = false, bool showInvite = false)
        {
            // DbError is exempt, so an authenticated user still reaches the database failure
            // screen. Every other error id sends a signed-in user home.
            if (HttpContext.User != null && HttpContext.User.Identity.IsAuthenticated && !(errorId == (int)LoginPageRetryEnum.DbError))
                return RedirectToAction("index", "home");
            
            LoginPreCheck();
            LoginPreCheck();
            // The note is cleared after LoginPreCheck, so only the matching branch below can set
            // it. showRequestAccess overrides the false that LoginPreCheck set.
            ViewBag.errorId = errorId;
            ViewBag.note = null;
            ViewBag.showRequestAccess = showInvite;

            // Each branch sets errorMsg, errorDesc and errorHint for the Index view. An
            // unrecognised id falls through to the general sign-in error.
            if (errorId == (int)LoginPageRetryEnum.UnauthorizedUser)
            {
                ViewBag.errorMsg = LanguageContent.unauthorized_access;
                // User-supplied names are HTML-encoded before they are formatted into messages the
                // view shows.
                ViewBag.errorDesc = LanguageContent.user_not_allowed_to_login__description.FormatWith(WebUtility.HtmlEncode(currentUser));
                ViewBag.isDelegated = isDelegated;
                // The Office 365 signout endpoint is a format string, filled here with the value
                // from ProductInfo.GetApplicationEndpoint(true).
                var signoutEndpoint = AzureAppSettings.office365SignoutEndpoint.FormatWith(ProductInfo.GetApplicationEndpoint(true));

                // If validUser contains "@", it is treated as an address and named in the hint.
                // Otherwise the hint refers to other administrators.
                if (validUser.IndexOf("@") >= 0)
                    ViewBag.errorHint = LanguageContent.user_not_allowed_to_login__troubleshoot.FormatWith(WebUtility.HtmlEncode(validUser), signoutEndpoint);
                else
                    ViewBag.errorHint = LanguageContent.user_not_allowed_to_login__troubleshoot_other_administrators.FormatWith(signoutEndpoint);
                ViewBag.note = LanguageContent.user_not_allowed_to_login__troubleshoot_other_administrators_note;
            }
            else if (errorId == (int)LoginPageRetryEnum.AuthError)
            {
                ViewBag.errorMsg = LanguageContent.error_genneral_signin_title;
                ViewBag.errorDesc = LanguageContent.error_getting_authCode_desc;
                ViewBag.errorHint = LanguageContent.error_general_signin_troubleshoot_withRetry;
            }
            else if (errorId == (int)LoginPageRetryEnum.DbError)
            {
                ViewBag.errorMsg = LanguageContent.error_genneral_signin_title;
                ViewBag.errorDesc = LanguageContent.error_database_desc;
                ViewBag.errorHint = LanguageContent.error_hint_restart;
                // The backup note, date and encryption flag are set only in recovery mode and only
                // when a full backup record exists.
                var latestBackup = PgsqlBackupStat.GetLatestBackupStat(BackupType.Full);

                if (AppConfig.IsRecoveryMode && latestBackup != null)
                {
                    ViewBag.note = LanguageContent.error_database_backup_available_note.FormatWith(latestBackup.reportDate.ToDD_MMM_YYYY());
                    ViewBag.backupDate = latestBackup.reportDate;
                    ViewBag.IsEncrypted = latestBackup.isEncrypted;
                }
            }
            else if (errorId == (int)LoginPageRetryEnum.UserDisabled)
            {
                // The disabled-user and not-set-up screens also expose the signout URL on its own
                // as o365SignOutUrl, apart from the copy inside the hint.
                var officeSignoutEndpoint = AzureAppSettings.office365SignoutEndpoint.FormatWith(ProductInfo.GetApplicationEndpoint(true));
                ViewBag.errorMsg = LanguageContent.error_disabled_signin_title;
                ViewBag.errorDesc = LanguageContent.error_disabled_account_in_product.FormatWith(WebUtility.HtmlEncode(validUser));
                ViewBag.errorHint = LanguageContent.user_not_allowed_to_login__troubleshoot_other_administrators.FormatWith(officeSignoutEndpoint);
                ViewBag.note = LanguageContent.user_not_allowed_to_login__troubleshoot_other_administrators_note;
                ViewBag.o365SignOutUrl = AzureAppSettings.office365SignoutEndpoint.FormatWith(ProductInfo.GetApplicationEndpoint(true));
            }
            else if (errorId == (int)LoginPageRetryEnum.ProductNotSetUp)
            {
                var officeSignout = AzureAppSettings.office365SignoutEndpoint.FormatWith(ProductInfo.GetApplicationEndpoint(true));
                // currentUser is displayed as the tenant name. It is encoded because the message
                // itself carries raw <b> markup.
                ViewBag.errorMsg = "The tenant '<b>" + WebUtility.HtmlEncode(currentUser) + "</b>' is not yet setup!";
                ViewBag.errorDesc = "Please request the product admin to setup the tenant in ZalmeVan portal by navigating to '<b>Settings > Tenant</b>'";
                ViewBag.errorHint = LanguageContent.user_not_allowed_to_login__troubleshoot_other_administrators.FormatWith(officeSignout);
                ViewBag.note = LanguageContent.user_not_allowed_to_login__troubleshoot_other_administrators_note;
                ViewBag.o365SignOutUrl = AzureAppSettings.office365SignoutEndpoint.FormatWith(ProductInfo.GetApplicationEndpoint(true));
            }
            else
            {
                ViewBag.errorMsg = LanguageContent.error_genneral_signin_title;
                ViewBag.errorDesc = LanguageContent.error_general_signin_desc;
                ViewBag.errorHint = LanguageContent.error_general_signin_troubleshoot;
            }
            return View("Index");
        }

        /// <summary>
        /// Sets the ViewBag values that every login screen shares and always returns null. The
        /// sign-in URL comes from AuthorizeController for the ProfileRead app, using returnUrl and
        /// the "General" value. The note is replaced only when one is given.
        /// </summary>
        private RedirectToRouteResult LoginPreCheck(string returnUrl = "/", string note = null)
        {
            ViewBag.o365SignInUrl = new AuthorizeController().GetAuthorizationEndpointForApp(AzureAppInfo.ProfileRead.name, returnUrl, null, "General", null);
            ViewBag.title = "Login to {0}".FormatWith(ProductConfig.productName);
            ViewBag.website = ProductConfig.websiteLink;
            ViewBag.support = WebSiteLink.supportUrl + "?ref=prdctLogin";
            // The bool read from the "beta" config is passed to the view as the lowercase string
            // "true" or "false".
            ViewBag.isBeta = ExceptionUtil.Try(() => AppConfig.ReadConfig<bool>("beta").ToString().ToLower());
            ViewBag.showRequestAccess = false;
            ViewBag.office365 = ProductNameConstants.ProductNameOffice365;
            if (note != null)
                ViewBag.note = note;
            
            setBrandConfig();
            return null;
        }

        /// <summary>
        /// Static, so it reads the cookie through the CoreHttpContext accessor rather than the
        /// controller's Request. The cookie is decrypted into a UserInfo, and every admin returned
        /// by GetEnabledAdmins(true) is mailed. The requester name is derived from the username.
        /// AsyncContext.Run blocks until the async send finishes and passes back its bool. Without
        /// the cookie the method returns false.
        /// </summary>
        public static bool ProfileRequestAccess()
        {
            var cookies = CoreHttpContext.HttpContextAccessorProxy.GetCurrentContext();
            string _RequestAccess = cookies.Request.Cookies["RequestAccess"];

            if (_RequestAccess != null)
            {
                string userJson = SecurityHelper.Decrypt(_RequestAccess);
                UserInfo userInfo = userJson.DeserializeFromJson<UserInfo>();
                var enabledSuperAdminsList = AccountManager.GetEnabledAdmins(true);

                return AsyncContext.Run(() => SendTemplateMail.RequestAccess(enabledSuperAdminsList, userInfo.Username, requesterName: ParseUtil.GetUserNameFromEmail(userInfo.Username)));
            }
            return false;
        }

        [AllowAnonymous]
        public object RequestAccess()
        {
            // The cookie is checked here as well, so a missing cookie yields the "Invalid Session"
            // error instead of the generic send failure. Every outcome is returned as a JSON
            // string.
            string _RequestAccess = this.Request.Cookies["RequestAccess"];
            if (_RequestAccess != null)
            {
                var updateAccessRequest = ProfileRequestAccess();
                if (updateAccessRequest)
                    return ApiResponse.Success("Successfully requested the product administrator(s).").ToJsonString();
                else
                    return ApiResponse.Error("Error while sending the request. Please retry after sometime.").ToJsonString();
            }
            else
                return ApiResponse.Error("Invalid Session. Login again and retry request.").ToJsonString();
        }

        /// <summary>
        /// Copies branding settings into ViewBag. Any exception is logged and swallowed, so the
        /// page still renders with whatever values were set before the failure.
        /// </summary>
        public void setBrandConfig()
        {
            try
            {
                ViewBag.companyName = ProductConfig.companyName;
                ViewBag.productName = ProductConfig.productName;
                ViewBag.imgSrc = ProductConfig.imgSrc;
                ViewBag.loginImg = ProductConfig.loginImg;
                ViewBag.supportMail = ProductConfig.mailId;
                ViewBag.socialMediaLinks = ProductConfig.socialMediaLinks;
                // Social links are shown only when they are enabled globally and at least one
                // entry's "show" value, cast to bool, is true.
                ViewBag.showSocialMediaLinks = ProductConfig.showSocialMediaLinks && ProductConfig.socialMediaLinks.Any(linkObj => (bool)linkObj.Value["show"]);
                ViewBag.isWhiteLabelApplied = ProductConfig.isWhiteLabelApplied;
                ViewBag.showCopyright = ProductConfig.brandingControl.showCopyright;
                ViewBag.showMspSupportMail = ProductConfig.brandingControl.showMspSupportMail;
                // Without imgPreference the product logo defaults to shown. Otherwise its
                // "loginPage" entry decides.
                if (ProductConfig.imgPreference != null)
                    ViewBag.setProductLogo = ProductConfig.imgPreference["loginPage"];
                else
                    ViewBag.setProductLogo = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        
        public string SignOut(string appName = null)
        {
            // The license refresh runs without being awaited, so signout does not wait on it. Its
            // failures are only logged.
            Task.Run(() =>
            {
                try
                {
                    ComputedLicenseDetails.FetchAndCompute(false, shouldFetchGracePeriod: false);
                }
                catch (Exception e)
                {
                   Log.Exception(e, "Error occurred on signout - task execution of updating license details from website and updating ComputedLicenseDetails");
                }
            });   
            
            AppAuthenticator.DestroySession(false);
            // The Active Directory product redirects to the site root. Otherwise demo mode goes to
            // the download page with ref=demo, and everything else goes to the Office 365 signout
            // endpoint filled with the application endpoint.
            if(appName == ProductNameConstants.ProductNameActiveDirectory)
            {
                redirectEndPoint = "/";
            }
            else
            {
                redirectEndPoint = AppConfig.IsDemoMode ? WebSiteLink.downloadPage + "?ref=demo" : 
                                                                AzureAppSettings.office365SignoutEndpoint.FormatWith(ProductInfo.GetApplicationEndpoint(true));
            }
            return redirectEndPoint;
        }
    }
}
