/*
 * Serves the portal's settings API. The profile endpoint fills one large key-value map with the
 * current or impersonated user's identity, licensing, mail state, feature flags, date formats and
 * patch state, then returns it as JSON text with status 200. The other endpoints do the following:
 * fetch a remote product config and blog posts, record a contact email, check a report folder
 * path, set a product flag and start a pro trial. Contact email state is shared with the profile
 * endpoint through the updateMe cookie in demo mode and the contactEmail cache key otherwise.
 * Every endpoint except the blog one catches its own exceptions and returns a fallback value
 * instead of an error status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Configurations;
using Zalmevan.ProductCore.Essentials.AddonInfoCards;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Zalmevan.ProductCore.HeadlessChrome;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Controllers;
using Zalmevan.Office365.Helpers.Patch;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Mailing;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;
using NHibernate.Criterion;
using Newtonsoft.Json;
using ProductConfig = Zalmevan.ProductCore.AppEnvironment.ProductConfig;
using AppSettings = Zalmevan.ProductCore.AppEnvironment.AppSettings;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.DataBase.Pgsql;
using System.Globalization;
using System.Security.Claims;
using System.Threading.Tasks;
using Zalmevan.ProductCore.Essentials.Maintenance;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using System.Text;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Essentials.Settings;

#pragma warning disable 1591
namespace Zalmevan.WebPortal.Controllers
{
    /// <summary>
    /// Routes resolve under api/settings, and the ApiController attribute binds simple parameters
    /// such as appName and email from the query string.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class SettingsController : ControllerBase
    {
        /// <summary>
        /// To get the profile settings of an user
        /// </summary>
        /// <returns>Profile setting</returns>
        [Route("profile")]
        public IActionResult GetProfileSettings(string appName)
        {
            // Only this message's status is read later, and no path below changes it, so the
            // profile response is 200 even when building the map fails.
            HttpResponseMessage resp = new HttpResponseMessage(HttpStatusCode.OK);
            // Values are dynamic because entries mix strings, numbers, booleans, nested
            // dictionaries and domain objects; the whole map is serialized once at the end.
            var profileData = new Dictionary<string, dynamic>();

            var returnString = string.Empty;

            // If anything not wrapped in ExceptionUtil.Try throws, filling stops there, but the
            // keys already set are still serialized and returned; later keys are simply absent.
            try
            {
                var identityKey = HttpContext.User.Identity.Name;
                profileData["UserName"] = identityKey;
                profileData["AppName"] = appName;
                // Starts as the authenticated user's id; the impersonation branch may replace it,
                // and the account, mail, export and delegation lookups below all use the final
                // value.
                var loggedInAccountId = AppAuthenticator.GetLoggedInUserId();

                // Demo mode fills fixed identity values and skips the claims, delegation and
                // account lookups entirely.
                if (AppConfig.IsDemoMode)
                {
                    profileData["loginEmail"] = "";
                    // Reads the cookie that UpdateContactEmail sets in demo mode; a missing or
                    // non-boolean cookie makes bool.Parse throw, which Try absorbs instead of
                    // ending the request.
                    profileData["updateMe"] =
                        ExceptionUtil.Try<object>(() => (object)bool.Parse(HttpContext.Request.Cookies["updateMe"]) ?? false);
                    profileData["demo"] = true;
                    // Only these two app names get a scopeType in demo mode; any other appName
                    // leaves the key unset.
                    if (ProductNameConstants.ProductNameActiveDirectory.Equals(appName))
                    {
                        profileData["scopeType"] = 50; //AD Tenants
                    }
                    else if (ProductNameConstants.ProductNameOffice365.Equals(appName))
                    {
                        profileData["scopeType"] = 1; //TenantInfo
                    }
                    profileData["scopeId"] = 1;
                    profileData["UserName"] = "Demo User";
                    // Fixed placeholder thumbnail kept as base64 text and sent unchanged in the
                    // photo key.
                    profileData["photo"] =
                        "/9j/4AAQSkZJRgABAQEBLAEsAAD/2wBDAAgGBgcGBQgHBwcJCQgKDBQNDAsLDBkSEw8UHRofHh0aHBwgJC4nICIsIxwcKDcpLDAxNDQ0Hyc5PTgyPC4zNDL/2wBDAQkJCQwLDBgNDRgyIRwhMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjL/wAARCAAwADADASIAAhEBAxEB/8QAHwAAAQUBAQEBAQEAAAAAAAAAAAECAwQFBgcICQoL/8QAtRAAAgEDAwIEAwUFBAQAAAF9AQIDAAQRBRIhMUEGE1FhByJxFDKBkaEII0KxwRVS0fAkM2JyggkKFhcYGRolJicoKSo0NTY3ODk6Q0RFRkdISUpTVFVWV1hZWmNkZWZnaGlqc3R1dnd4eXqDhIWGh4iJipKTlJWWl5iZmqKjpKWmp6ipqrKztLW2t7i5usLDxMXGx8jJytLT1NXW19jZ2uHi4+Tl5ufo6erx8vP09fb3+Pn6/8QAHwEAAwEBAQEBAQEBAQAAAAAAAAECAwQFBgcICQoL/8QAtREAAgECBAQDBAcFBAQAAQJ3AAECAxEEBSExBhJBUQdhcRMiMoEIFEKRobHBCSMzUvAVYnLRChYkNOEl8RcYGRomJygpKjU2Nzg5OkNERUZHSElKU1RVVldYWVpjZGVmZ2hpanN0dXZ3eHl6goOEhYaHiImKkpOUlZaXmJmaoqOkpaanqKmqsrO0tba3uLm6wsPExcbHyMnK0tPU1dbX2Nna4uPk5ebn6Onq8vP09fb3+Pn6/9oADAMBAAIRAxEAPwD3+ue1bxTBZO0FqgnmXhjn5FP9aPFOrNZWq2sDbZpxyw6qv+J/xrhq6qFBSXNI4MVinB8kNzWm8S6tMc/avLHpGgH/ANeiHxLq0Jz9q8wekiA//Xrkrs61eyTrpVvKYIH8t5I1BYtjJxntz2pls+uafd2kOrQOYbtikbuAGVgM84/rS+tYf2nsreWwvqeL9l7bm6X31sep6T4pgvXWC6QQTNwpz8jH+hroa8lrufC2rNe2rWs7bpoBwx6sv+I/wp16CiuaI8LinN8k9znPEsxm1+4yeE2oPwA/qTWTWt4lhMOv3GRxJtcfiB/UGufvdSstOTdeXUUPszfMfoOtdcGlBM4Kqk6sl1udToiQJayGEbTJJvkH+1gA/wAqi16KGSO2eXl4nZ4x/tFSv6ZzXNeEfEUOpXGuXPmyQ2lpFE0SmPcWyWBJA9Tj6UeLfE1rYyaDdxSyT2d5FMZcR7SMMqghT6EMPevCWHtiuf7N73/H8z6J1pPB8v27Wt+H5fiW61vDUxh1+3weH3IfxB/qBXP2WpWOopus7qKb2VvmH4da6Dw1CZtft8DiPc5/AH+pFe7NpwbPnaSkqsV1uafxF029ufDVzeaXG730EZACfeKdyPcDJFfNUjb1ZyxYt1YnJNfY1ea+MvhFYa9LLfaRMmn30h3SIVzDK3qQOVPuPyry3JtJM92MYxba6nnXw7nEMfiSM4PmaZjn/fC/+zU/4jzJLH4ZjjVUWPSxwowB8xX/ANlq9pHw/wDFuh39ws2miWKaAxGWCZWU/MrDuD/D6U/WvAPi3Xr61SHTRFFb24hEs8yqo+Zm9Sf4vSr09n8w+2eaRtsAdWKlTwwOCK+lfh1pt5beGra81ON0vp4gCr/eCds+5GCaxvBvwisNBlivtXmTUL6M7o0C4hib1APLH3P5V6VUKTSaQSjGTTfQ/9k=";
                }
                else
                {
                    // Non-demo identity comes from the authenticated principal's claims.
                    var claims = HttpContext.User.Claims;
                    if (claims == null)
                    {
                        Log.Error("Not an authenticated session");
                    }

                    // This claim type is the same string as ClaimTypes.UserData; its value is
                    // parsed as a JSON object, and the name and email keys are read from it below.
                    var userDataClaim =
                        claims?.FirstOrDefault(c =>
                            c.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/userdata");

                    // Both checks above only log; execution carries on to the deserialization.
                    if (userDataClaim == null)
                    {
                        Log.Error("Not an authenticated session");
                    }
                    // Parsed into a dictionary so that name and email can be looked up by key in
                    // the normal branch.
                    Dictionary<string, dynamic> userInfo = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(userDataClaim.Value);

                    // The delegation context decides whether the profile describes the signed-in
                    // user or the account being impersonated.
                    var delegationContext = DelegationContext.GetCurrentContext();

                    // While impersonating, the profile describes the target account; if that
                    // account cannot be loaded, UserName and loginEmail fall back to the
                    // impersonation name.
                    if (delegationContext.impersonation.isSet)
                    {
                        //User is impersonating
                        var impersonateAccount = AccountManager.GetTechnicianById(delegationContext.impersonation.accountId);
                        profileData["objectId"] = ExceptionUtil.Try(() => impersonateAccount.sourceObjectId);
                        profileData["UserName"] =
                            ExceptionUtil.Try(() => impersonateAccount == null ? delegationContext.impersonation.name : impersonateAccount.displayName);
                        profileData["loginEmail"] =
                            ExceptionUtil.Try(() => impersonateAccount == null ? delegationContext.impersonation.name : impersonateAccount.mail);
                        // True whenever the cache returns a non-null value under contactEmail,
                        // which is the key UpdateContactEmail writes outside demo mode.
                        profileData["updateMe"] = CacheManager.Get("contactEmail") != null;
                        profileData["scopeType"] = ExceptionUtil.Try(() => impersonateAccount.dataSourceType);
                        profileData["scopeId"] = ExceptionUtil.Try(() => impersonateAccount.dataSourceTypeId);
                        // Moves all later lookups to the impersonated account's id when that
                        // account exists; otherwise the signed-in user's id is kept.
                        loggedInAccountId = ExceptionUtil.Try(() => (int?)impersonateAccount?.id ?? loggedInAccountId);
                        profileData["photo"] = ExceptionUtil.Try(() => impersonateAccount.thumbnail);
                    }
                    else
                    {
                        // Loads the signed-in user's own account; Try stops a lookup failure from
                        // reaching the outer catch.
                        Account _account = ExceptionUtil.Try(() => AccountManager.GetTechnicianById(DelegationContext.GetCurrentContext().user.id));

                        // Inner try: a failure anywhere in this block logs and skips the rest of
                        // this branch's keys, but the shared keys after the branch are still
                        // filled.
                        try
                        {
                            // Called before any account field is read, so if it throws, none of
                            // this branch's keys are set.
                            _account.UpdateDataSourceProps();
                            if (ProductNameConstants.ProductNameActiveDirectory.Equals(appName))
                            {
                                profileData["loginUrl"] = "/";

                                // Collects the tenant ids that are not scheduled for deletion;
                                // when none remain, the query is skipped and licensedUsers stays
                                // unset.
                                var tenants = ScopeInfoCache<TenantInfo>.GetEnumerator().Where(t => !t.IsDeleteScheduled).Select(t => t.TenantId).ToList();
                                if (tenants.Any())
                                {
                                    // The session exists only for this one query and is disposed
                                    // right after it.
                                    using (var session = DBService.GetSession())
                                    {
                                        // Sums LicensedUsers over the listed tenants and takes the
                                        // single projected row; for example, tenants with 50 and
                                        // 120 licensed users give 170.
                                        profileData["licensedUsers"] = ExceptionUtil.Try(() => session.CreateCriteria<TenantInfo>()
                                            .SetProjection(Projections.Sum("LicensedUsers"))
                                            .Add(Restrictions.In("TenantId", tenants))
                                            .List<int>()[0]);
                                    }
                                }
                            }
                            else if (ProductNameConstants.ProductNameOffice365.Equals(appName))
                                profileData["loginUrl"] = ExceptionUtil.Try(() =>
                                        new AuthorizeController().GetAuthorizationEndpointForApp(AzureAppInfo.ProfileRead.name, "{0}"));
                            // Each field is wrapped on its own, so one missing property does not
                            // stop the others from being set.
                            profileData["photo"] = ExceptionUtil.Try(() => _account.thumbnail);
                            profileData["objectId"] = ExceptionUtil.Try(() => _account.sourceObjectId);
                            profileData["droidId"] = ExceptionUtil.Try(() => _account.objectId);
                            // Prefers the name from the userdata claim and falls back to the
                            // identity name when the claim did not parse.
                            profileData["UserName"] = ExceptionUtil.Try(() => userInfo == null ? identityKey : userInfo["name"]);
                            // Uses the identity name when the claim has no email key.
                            profileData["loginEmail"] = ExceptionUtil.Try(() => userInfo == null || !userInfo.ContainsKey("email") ? identityKey : userInfo["email"]);
                            profileData["updateMe"] = CacheManager.Get("contactEmail") != null;
                            profileData["scopeType"] = ExceptionUtil.Try(() => _account.dataSourceType);
                            profileData["scopeId"] = ExceptionUtil.Try(() => _account.dataSourceTypeId);
                        }
                        catch (Exception ex)
                        {
                            // Logged only; the shared section below still runs.
                            Log.Exception(ex);
                        }
                    }
                }

                // Shared section for every mode: reloads the account for the final id, which is
                // the impersonated one if it was switched above.
                var account = ExceptionUtil.Try(() => AccountManager.GetTechnicianById(loggedInAccountId));
                profileData["id"] = loggedInAccountId;
                // Null-conditional, so a missing account gives a null login name rather than an
                // exception.
                profileData["superAdminUPN"] = ExceptionUtil.Try(() => account?.loginName);
                profileData["productVersion"] = InstallationConfig.productVersion;
                profileData["hotfixPatchVersion"] = InstallationConfig.hotfixPatchVersion;
                profileData["mailConfigured"] = ExceptionUtil.Try(() => MailOperations.IsEmailConfigured(MailType.Product));
                profileData["mailUpdateEnabled"] = ExceptionUtil.Try(() => MailAppSettingsHelper.CanUserUpdateEmail());
                profileData["installedRoot"] = ProductFolder.installedRoot;
                profileData["installedRootMacro"] = ProductFolder.installedRootMacro;

                // A mail error is reported only when scheduled mail uses Populate mode and this
                // user's auth info says authentication is required; otherwise mailError stays
                // null.
                var mailAppSettings = MailAppSettings.Get();
                string mailError = null;
                if (mailAppSettings.scheduleEmailType == ScheduleEmailType.Populate)
                {
                    var authInfo = Mailer.GetAuthInfoObject(loggedInAccountId);
                    if (authInfo != null)
                        if (authInfo.authenticationRequired) mailError = authInfo.errorMsg;
                }
                profileData["mailError"] = mailError;
                //Licensing Section..
                profileData["RootProducts"] = GlobalProductItems.RootProducts;
                // The Office 365 app name is mapped to a different id for the license tables;
                // every other app name is used as is.
                var licensedProductId = appName == ProductNameConstants.ProductNameOffice365 ? ProductNameConstants.ProductNameO365: appName;

                var globalLicenseDetails = GlobalLicenseDetails.Get();
                profileData["g_LCds"] = globalLicenseDetails.activeLicenseDetailsByProduct;
                var licenseDetails = ComputedLicenseDetails.GetByProduct(licensedProductId);
                var globalProductItems = GlobalProductItems.Get();
                // The product item tables are indexed by the mapped license id from above, not by
                // the raw appName.
                profileData["allItems"] = globalProductItems.GlobalProductItemsByPacks[licensedProductId];
                profileData["byEdition"] = globalProductItems.DefaultEditionItemsByProduct[licensedProductId];
                profileData["addOnInfoCards"] = AddonInfoCardsConfig.AddOnInfoCardsCache;
                profileData["license"] = licenseDetails;

                profileData["freeTrialActivationInfo"] = Office365_Version_5136_to_6000.CheckFreeProPlusTrialEligibility();

                profileData["productUrl"] = ProductInfo.GetApplicationEndpoint(false);
                //Others..
                profileData["notification"] = new Dictionary<string, dynamic>()
                {
                    {"notification", " Top bar notification" },
                    { "ButtonName", " Buy Admin Pack" },
                    { "ButtonLink", " link" }
                };
                profileData["productSettings"] = ProductSettings.Get();
                profileData["exportSettings"] = ChromeExporter.GetMaskedUserExportSettings(loggedInAccountId);
                // Always false while impersonating; otherwise the account's flag, or null when no
                // account was loaded.
                profileData["isSuperAdmin"] = DelegationContext.GetCurrentContext().impersonation.isSet ? false : account?.isSuperAdmin;
                // Each config flag is read inside its own Try, so a missing key does not stop the
                // remaining flags from being set.
                profileData["alpha"] = ExceptionUtil.Try(() => AppConfig.ReadConfig<bool>("alpha"));
                profileData["isBeta"] = ExceptionUtil.Try(() => AppConfig.ReadConfig<bool>("beta"));
                profileData["notifBeta"] = ExceptionUtil.Try(() => AppConfig.ReadConfig<bool>("notifBeta"));
                profileData["isDebugMode"] = ExceptionUtil.Try(() => Zalmevan.ProductCore.AppEnvironment.AppConfig.ReadConfig<bool>("debug"));
                profileData["isDevMode"] = ExceptionUtil.Try(() => Zalmevan.ProductCore.AppEnvironment.AppConfig.ReadConfig<bool>("dev"));
                profileData["ShowRowCountInQVInDashboards"] = ExceptionUtil.Try(() => Zalmevan.ProductCore.AppEnvironment.AppConfig.ReadConfig<bool>("ShowRowCountInQVInDashboards"));
                profileData["allowCustomDashboardCustomization"] = ExceptionUtil.Try(() => Zalmevan.ProductCore.AppEnvironment.AppConfig.ReadConfig<bool>("allowCustomDashboardCustomization"));
                profileData["isDevTableMode"] = ExceptionUtil.Try(() => AppConfig.ReadConfig<bool>("devTable"));
                profileData["scopeInfo"] =
                    ExceptionUtil.Try(() => UserScopeCache.GetDisplayList() as Dictionary<int, Dictionary<string, dynamic>>);
                // True when any management profile applies to this user for the delegation control
                // derived from the current product id; it drives the report message and the access
                // flags further down.
                bool hasM365Delegation = ExceptionUtil.Try(() => DelegationRuleManager.GetAppliedManagementProfileForUser(loggedInAccountId, AppSettings.DelegationControlUserIdUsingServerId(MicroserviceContext.GetCurrentContext().GetCurrentProductId())).Any());
                profileData["hasM365Delegation"] = hasM365Delegation;
                profileData["firstDayOfWeek"] = DateRangeUtil.GetFirstDayOfWeek().ToString();

                // This key is written again after the date formats with settingsCache, and that
                // later value is the one the client receives.
                profileData["ProfileSettingsCache"] =
                    ExceptionUtil.Try(() => Zalmevan.ProductCore.Essentials.Caching.ProfileSettingsManager.GetCurrentUserProductCache());
                profileData["isWhiteLabelEnabled"] = ProductConfig.brandingControl.isWhiteLabelEnabled;
                profileData["isManagePartnerAccountEnabled"] = ProductConfig.isManagePartnerAccountEnabled;
                // Null when there is no consumption record yet.
                profileData["isReachedCriticalDiskPercent"] = ProductDriveConsumption.GetLatestProductConsumption()?.reachedStopPercent;
                profileData["isDbUpgradeAvailable"] = PgsqlUpdateManager.isDbUpdateAvailable;
                profileData["lastNotifiedToSuperAdmins"] = PgsqlUpdateManager.lastNotifiedToSuperAdmins;
                profileData["isOldLhs"] = ExceptionUtil.Try(() => Zalmevan.ProductCore.Essentials.Caching.CacheManager.Get(ReportBoard.boardConfigKey));

                // Version update detection: the cached value is returned only when the key exists;
                // otherwise the client gets 0.
                var result = false;
                try
                {
                    // The key is built from the installed version; for example, productVersion X
                    // gives the key "Version-X-Update".
                    if (CacheManager.HasKey("Version-" + InstallationConfig.productVersion + "-Update"))
                    {
                        result = true;
                    }
                }
                catch (KeyNotFoundException e)
                {
                    // A missing key is an expected case and is logged as info; other failures are
                    // logged as exceptions, and in both cases the result stays false.
                    result = false;
                    Log.Info("Version update key not found for " + InstallationConfig.productVersion);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
                profileData["versionUpdate"] = result ? ExceptionUtil.Try(() => CacheManager.Get("Version-" + InstallationConfig.productVersion + "-Update")) : 0;
                // Date and time patterns come from the server thread's current culture, not from
                // the browser.
                var dotNetCulture = CultureInfo.CurrentCulture;
                var dateFormat = dotNetCulture.DateTimeFormat;
                var fields = new Dictionary<string, string>();
                ExceptionUtil.Try(() =>
                {
                    // These en-US style patterns are used only when the culture has no
                    // DateTimeFormat.
                    var shortDatePattern = dateFormat?.ShortDatePattern ?? "M/d/yyyy";
                    var longDatePattern = dateFormat?.LongDatePattern ?? "dddd, MMMM d, yyyy";
                    var shortTimePattern = dateFormat?.ShortTimePattern ?? "h:mm tt";
                    var longTimePattern = dateFormat?.LongTimePattern ?? "h:mm:ss tt";

                    fields["shortDateFormat"] = shortDatePattern;
                    fields["longDateFormat"] = longDatePattern;
                    fields["shortTimeFormat"] = shortTimePattern;
                    fields["longTimeFormat"] = longTimePattern;
                    // h is the 12-hour specifier and t the AM/PM marker, and Contains is
                    // case-sensitive, so "h:mm tt" gives true and "HH:mm" gives false.
                    profileData["is12HoursFormat"] = shortTimePattern.Contains("h") || shortTimePattern.Contains("t");
                });
                profileData["machineDateFormats"] = fields;
                // True when the headless Chrome support check fails, so the client can warn before
                // an export.
                profileData["showWarningForExport"] = !ChromeEngine.VerifySupport();
                profileData["ProfileSettingsCache"] = ExceptionUtil.Try(() => Zalmevan.ProductCore.Essentials.Caching.ProfileSettingsManager.settingsCache);
                var siTimePattern = dotNetCulture.DateTimeFormat.ShortTimePattern;
                // Recomputed outside any Try from the same culture; this value replaces the one
                // set inside the lambda above.
                profileData["is12HoursFormat"] = siTimePattern.Contains("h") || siTimePattern.Contains("t");
                // Two-letter ISO language code of the current culture, such as "en".
                profileData["regionalLangFormat"] = dotNetCulture.TwoLetterISOLanguageName;
                // JustTry means a failure here only leaves reportMsg unset.
                ExceptionUtil.JustTry(() =>
                {
                    // Only users with Microsoft 365 delegation get a message listing the
                    // delegation controls they hold.
                    if (hasM365Delegation)
                    {
                        var prodDelControls = new List<string>();
                        foreach (DelegationControl pdc in DelegationManager.GetMatchingDelegationControls(AppSettings.DelegationPrefixName(appName)))
                        {
                            // The tenant-level control is skipped, so it never appears in the
                            // listed names.
                            if (pdc.id.EqualsAnyOf(AppSettings.DelegationControlTenantId(appName)))
                            {
                                continue;
                            }
                            if (DelegationRuleManager.UserHasDelegation(loggedInAccountId, pdc.id))
                            {
                                prodDelControls.Add(pdc.displayNameSingular);
                            }
                        }
                        // The collected singular display names are joined into readable text by
                        // the value transformer and placed into the sentence.
                        profileData["reportMsg"] =
                            "Though you have access to more reports and dashboard, We are showing only the reports and dashboards related to " +
                            ValueTransformer.ArrayTransformer_withCommaPlusAnd(prodDelControls) + ". This limitation is based on the Microsoft 365 delegation assigned to you.";
                    }
                });

                // Access counts as limited when the user has Microsoft 365 delegation or the
                // account has a granular role; hasFullAccess is the negation of this.
                var hasLowLevelDelegation = ExceptionUtil.Try(() => hasM365Delegation || account.hasGranularRole);
                profileData["hasLowLevelDelegation"] = hasLowLevelDelegation;
                profileData["hasFullAccess"] = !hasLowLevelDelegation;
                // Granted to a super admin who is not impersonating, or to anyone with a
                // management-actions profile; this line is not wrapped in Try, so a failure here
                // ends filling through the outer catch.
                profileData["hasManagementActionAccess"] = (DelegationContext.GetCurrentContext().impersonation.isSet ? false : account?.isSuperAdmin) == true || DelegationRuleManager.GetAppliedManagementProfileForUser(loggedInAccountId, EssentialsDelegationControl.ManagementActions.id).Any();
                profileData["isPurchasedBeforeMultiTenantRelease"] = ComputedLicenseDetails.IsPurchasedBeforeMultiTenantRelease();

                profileData["requiresHigherPSVersion"] = ExchPsClient.isRequiresHigherPSVersion;

                //* Patched Version
                try
                {
                    // The version counts as patched only when both the Office 365 and the
                    // Essentials patch batches succeeded; patchedTime comes from the Office 365
                    // batch's first run.
                    var isOfficePatchSuccessful = BatchExecutionTracker.IsPatchSuccessful(Plugin.Office365.name);
                    var isEssentialsPatchSuccessful = BatchExecutionTracker.IsPatchSuccessful(Plugin.Essentials.name);
                    if (isEssentialsPatchSuccessful && isOfficePatchSuccessful)
                    {
                        profileData["isPatchedVersion"] = true;
                        profileData["patchedTime"] = BatchExecutionTracker.GetExecutionInfo(Plugin.Office365.name).firstExecutionTime;
                    }
                    else
                        profileData["isPatchedVersion"] = false;

                    // The portal settings error is exposed only when its showErrorPopUp flag is
                    // set.
                    var errorObject = PortalSetting.GetErrorObject();
                    if (errorObject != null && errorObject.showErrorPopUp)
                    {
                        profileData["portalSettingsError"] = errorObject;
                    }
                }
                catch (Exception e)
                {
                    // Logged here so that a patch-state failure does not hide the keys already
                    // set.
                    Log.Exception(e);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            // The format string is only "{0}", so returnString is exactly the serialized map.
            returnString = "{0}".FormatWith(profileData.ToJsonString());
            resp.Content = new StringContent(returnString, System.Text.Encoding.UTF8, "text/plain");
            
            // The JSON travels as a string body, and the client parses it itself.
            IActionResult returnData = new ObjectResult(returnString)
            {
                StatusCode = (int?)resp.StatusCode
            };
            return returnData;
        }

        [AcceptVerbs("GET")]
        [Route("getProductGlobalConfig")]
        public Dictionary<string, object> getProductGlobalConfig()
        {
            try
            {
                // Asks the license host for the global product config.
                string remotePackStatusResponse = HttpUtil.Get(WebSiteLink.licenseHost + "api/license/website/getProductGlobalConfig");
                // An empty reply becomes an empty dictionary, just as an error does below, so
                // callers cannot tell "no config" from a failed request.
                return remotePackStatusResponse.IsNullOrEmpty()
                    ? new Dictionary<string, object>()
                    : JsonConvert.DeserializeObject<Dictionary<string, object>>(remotePackStatusResponse);
            }
            catch (Exception e)
            {
                Log.Exception(e, "unknown error occured while processing");
                return new Dictionary<string, object>();
            }
        }

        [HttpGet]
        [Route("updatecontactemail")]
        public bool UpdateContactEmail(string email)
        {
            try
            {
                // Demo mode stores the email nowhere locally: it sets a cookie for the profile's
                // updateMe flag and forwards the email to the license host.
                if (AppConfig.IsDemoMode)
                {
                    var oneHourFromNow = DateTime.Now.AddHours(1);

                    // The cookie lasts one hour and cannot be read by scripts; GetProfileSettings
                    // reads it back in demo mode.
                    var cookieUpdateMe = new Microsoft.AspNetCore.Http.CookieOptions
                    {
                        Expires = oneHourFromNow,
                        HttpOnly = true
                    };

                    HttpContext.Response.Cookies.Append("updateMe", "true", cookieUpdateMe);

                    if (email != null) email = "demo: " + email;

                    var url = "{0}api/product/getupdate".FormatWith(WebSiteLink.licenseHost);

                    var queryParams = new Dictionary<string, string>
                    {
                        {"email", email}
                    };

                    // The remote response is ignored; only an exception changes the result.
                    HttpUtil.Get(url, queryParams);
                }
                else
                {
                    // Convert.ToString turns a null cache value into an empty string, so the first
                    // email is always stored and later ones only when they differ.
                    var preEmail = Convert.ToString(CacheManager.Get("contactEmail"));
                    var loggedInAccountId = AppAuthenticator.GetLoggedInUserId();
                    if (preEmail.IsNullOrEmpty() || preEmail != email) CacheManager.Put("contactEmail", email, true);
                    // The registration call runs in the background without being awaited, so its
                    // failures never reach this try and do not change the returned true.
                    Task.Run(() =>
                    {
                        HttpUtil.Get(WebSiteLink.installationLogUrl + "registerProduct", new Dictionary<string, string> {
                        {"id", Tracker.installationId},
                        { "regAcc", email },
                        { "profileId", loggedInAccountId.ToString() }
                    }, null, false);
                    });

                }
                // True means the email was accepted and the remote call was started; false only
                // when something above threw.
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, email);
            }
            return false;
        }

        [Route("checkFolder")]
        [AcceptVerbs("GET", "POST")]
        public dynamic CheckFolder(string folderPath)
        {
            var returnObject = new Dictionary<string, dynamic>();
            // Starts as Failure, so an exception leaves Failure with no Message.
            returnObject["result"] = "Failure";
            try
            {
                // Macros in the path are expanded for the current product before any check, so the
                // checks see the real path.
                folderPath = ScheduledReportInfo.ExpandMacroValues(MicroserviceContext.GetCurrentContext().GetCurrentProductId(), folderPath);
                // Checks run in order: safe name, then existence, then access; the first one that
                // fails decides the message.
                if (DirectoryUtil.IsSafeDirectoryName(folderPath))
                {
                    if (DirectoryUtil.HasPathExists(folderPath))
                    {
                        if (DirectoryUtil.HasAccessToPath(folderPath))
                        {
                            returnObject["result"] = "Success";
                        }
                        else
                        {
                            returnObject["Message"] = "Access to folder is denied";
                        }
                    }
                    else
                    {
                        // Returned when the expanded path does not exist; this endpoint does not
                        // create the folder.
                        returnObject["Message"] = "Failed to create folder";
                    }
                }
                else
                {
                    returnObject["Message"] = "Directory name contains special characters.";
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return returnObject;
        }

        [Route("setShownTourFirstTime")]
        [AcceptVerbs("POST")]
        public dynamic SetShownTourFirstTime(string propertyName = "")
        {
            try
            {
                // An empty or missing property name skips the write and falls through to "Error".
                if (!propertyName.IsNullOrEmpty())
                {
                    // Sets the named custom product property to true and returns whatever
                    // SetCustomProperty returns.
                    return ProductSettings.SetCustomProperty(propertyName, true);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return "Error";
        }

        [AcceptVerbs("GET")]
        [Route("getBlogData")]
        public string getBlogData()
        {
            // Caps the request at 20 posts from the blog's posts REST endpoint.
            var pageRestriction = 20;
            // No try here: a failed request propagates to the framework instead of returning a
            // fallback.
            return HttpUtil.Get($"{WebSiteLink.blog}/wp-json/wp/v2/posts?per_page={pageRestriction}");
        }

        [AcceptVerbs("GET","POST")]
        [Route("startProTrial")]
        public dynamic StartProTrial()
        {
            Log.Info("Started");
            try
            {
                // The trial starts only when the eligibility check returns a positive number.
                if (Version_4002_to_5000.CheckProTrialEligibility() > 0)
                {
                    // The five component trials start before the trial record is written, so a
                    // failure below leaves them started while the method returns the error
                    // response.
                    O365LicenseComponents.ReportPack.StartTrial();
                    O365LicenseComponents.AuditPack.StartTrial();
                    O365LicenseComponents.ReportPackPro.StartTrial();
                    O365LicenseComponents.AuditPackPro.StartTrial();
                    O365LicenseComponents.AddOnPack.StartTrial();
                    var trialInfo = ProductSettings.GetCustomProperty("trialInfo");

                    // The stored value is round-tripped through JSON into a typed map; a missing
                    // value gives an empty map, and a malformed value throws because of
                    // throwExceptionOnError.
                    var trialInfoValue = ((trialInfo == null
                        ? null
                        : trialInfo.ToJsonString())?.
                            DeserializeFromJson<Dictionary<string, List<DateTime>>>(throwExceptionOnError: true))
                                            ?? new Dictionary<string, List<DateTime>>();
                    // Records a 15-day window in UTC; a trial started at 10:00 ends at 10:00
                    // fifteen days later. Other keys already in the map are kept.
                    trialInfoValue["ProductTrial"] = new List<DateTime> { DateTime.UtcNow, DateTime.UtcNow.AddDays(15) };
                    ProductSettings.SetCustomProperty("trialInfo", trialInfoValue);
                    // Writes DateTime.MinValue under the eligibility time key.
                    CacheManager.Put("v5000-Free-Pro-TrialEligibility-Time", DateTime.MinValue, true);
                    // Tracking is best-effort; if there is no InitialTenantName entry, First
                    // throws, but JustTry keeps the trial result successful.
                    ExceptionUtil.JustTry(() =>
                    {
                        var tenantName = ProfileTypeTenantManager.GetMatchingWithKey<object>("InitialTenantName", Configurations.Enums.ModulesEnum.ManageEngine).First().ToString();
                        // The description reports the purchased quantities of the report pack and
                        // the add-on pack.
                        var description = $"Users: {O365LicenseComponents.ReportPack.purchasedQuantity}\nO365 Total Tokens: {O365LicenseComponents.AddOnPack.purchasedQuantity}";
                        Tracker.Notify("Free Pro Trial Activated: " + tenantName, description);
                        Tracker.UpdateAppEvent("FreeProTrial:" + tenantName, description);
                    });
                    return new ApiResponse(ApiResponse.SUCCESS_CODE, "Trial Started Successfully");
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            // Returned both when the user is not eligible and when any step above threw.
            return new ApiResponse(ApiResponse.ERROR_CODE, $"Failure in pro pack trial start");
        }
    }
}
