/*
 * Signs a user into the application, either by binding to Active Directory with the supplied
 * credentials or by looking up an existing local account by login name. Process chooses the path
 * by comparing the app name with FirstAppName. The directory path collects the connection details,
 * finds the user's object GUID and creates an Account. It then opens a session and, under a
 * delegation context for that account, records tracking and enables reporting. The static fields
 * are shared by every caller, and each directory sign-in overwrites them.
 */
using ActiveDirectory.Operations.Delegation;
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.ActiveDirectory.Controllers;
using Zalmevan.ActiveDirectory.Helpers;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using Zalmevan.Common;
using Zalmevan.Common.CoreHttpContext;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Impersonation;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using System.DirectoryServices;
using AppEnvironment = Zalmevan.ProductCore.AppEnvironment;

namespace Zalmevan.ActiveDirectory.Operations.Auth
{

    public class TokenHandler
    {
        /// <summary>
        /// Only an app name equal to this value takes the directory path; any other value is
        /// treated as a profile sign-in.
        /// </summary>
        public static string FirstAppName = "dirRead";
        public static DirectoryEntry root;
        public static AdExecutionParams userdetails;
        static Guid userGuid;
        /// <summary>
        /// This code only ever sets this flag to true, on a directory sign-in, and never resets it.
        /// </summary>
        public static bool skipValidation = false;
        public static string Process(string appName, string domainName, string userName, string password)
        {
            HttpContext httpContext = HttpContextAccessorProxy.GetCurrentContext();
            string returnUrl = httpContext.Request.GetDisplayUrl() != null ? UrlUtil.GetHostNameWithPort(new Uri(httpContext.Request.GetDisplayUrl())) : AppEnvironment.ProductInfo.GetApplicationEndpoint(true);
            if (returnUrl.EndsWith("/"))
            {
                returnUrl = returnUrl.Remove(returnUrl.Length - 1);
            }
            if (appName == FirstAppName)
            {
                return ProcessDirectoryRead(domainName, userName, password);
            }
            else
            {
                // The supplied user name is used as the local login name.
                string loginName = userName;
                return ProcessProfileRead(returnUrl, loginName);
            }
        }

        /// <summary>
        /// Takes the first Account whose loginName matches and opens a session for it; "/" is
        /// returned whenever an account exists, even if session creation fails, and "error" when
        /// none matches.
        /// </summary>
        public static string ProcessProfileRead(string returnUrl, string loginName)
        {
            var session = DBService.GetSession();
            var accountList = session.CreateCriteria<Account>()
                    .Add(NHibernate.Criterion.Restrictions.Eq("loginName", loginName))
                    .List<Account>();
            if (accountList.Count != 0)
            {
                var account = accountList.FirstOrDefault();
                bool success = AppAuthenticator.CreateSession(account.id, null, null, true);
                if (success)
                {

                    // Login time and count are updated only after a successful session, and the
                    // changed account is written back through TableCache.
                    account.lastLoginTime = DateTime.UtcNow;
                    account.noOfLogin++;
                    TableCache.Put(account, true);
                }

                return "/";
            }

            Log.Error("Error while validating auth code");
            Tracker.UpdateUserEvent("SignIn-Error", "Auth code validation");

            return "error";
        }
        static string ProcessDirectoryRead(string domainName, string userName, string password)
        {
            try
            {
                using (DirectoryEntry parentObj = ADCommonFunctions.GetRootDse(ADCommonFunctions.MergeLDAPString(domainName, null), userName, password, 0))
                {
                    userdetails = new AdExecutionParams();
                    userdetails.UserName = userName;
                    // The domain name is derived from the distinguishedName of the bound root
                    // object, and the same derivation is reused for the principal name, the
                    // account and tracking.
                    userdetails.DomainName = ADCommonFunctions.GetDomainName(parentObj.Properties["distinguishedName"][0].ToString());
                    userdetails.password = password;

                    using (DirectorySearcher directorySearcher = new DirectorySearcher(parentObj))
                    {
                        // Escaping keeps user input from altering the filter, e.g. "a*b" becomes
                        // "a\2ab"; if nothing matches, FindOne returns null and the dereference
                        // throws into the catch.
                        directorySearcher.Filter = "(&(objectClass=user)(samaccountName=" + EscapeLdapFilterValue(userName) + "))";
                        directorySearcher.SearchScope = SearchScope.Subtree;
                        // Without a user name (LocalSystem) there is no account to search for.
                        userGuid = userName != null ? new Guid((byte[])directorySearcher.FindOne().Properties["objectguid"][0]) : Guid.NewGuid();
                        skipValidation = true;
                        if (userdetails is not null)
                            SignInController.SetDomainDetails(userdetails);
                        // With a null user name this yields "@" followed by the domain.
                        string userPrincipalName = userName + "@" + ADCommonFunctions.GetDomainName(parentObj.Properties["distinguishedName"][0].ToString());
                        //create account
                        Account account = new Account(ActiveDirectoryDelegationControl.Tenant.id, AdTenantInfo.FirstTenantId, userGuid, ADCommonFunctions.GetDomainName(parentObj.Properties["distinguishedName"][0].ToString()), userName, DateTime.UtcNow, true, userPrincipalName, true);

                        //set account properties
                        account.lastLoginTime = DateTime.UtcNow;
                        // A newly created account starts at one login and records the user itself
                        // as the one who added it.
                        account.noOfLogin = 1;
                        account.addedByObjectId = userGuid;
                        account.addedByDisplayName = userName;
                        AccountAuditTracker.AddAccountAuditTrack((long)account.id, ModulesEnum.UserManagement, SubModulesEnum.Setup, ActionName.Login);
                        AppAuthenticator.CreateSession(account.id, null, null, true);

                        // The tracking, init-file creation and reporting setup run inside this
                        // account's delegation scope, which is disposed before returning.
                        using (var x = DelegationContext.User(account.id, true, true))
                        {
                            Tracker.UpdateUserEvent("Setup-ActiveDirctory", userName + "@" + ADCommonFunctions.GetDomainName(parentObj.Properties["distinguishedName"][0].ToString()));
                            AppEnvironment.Plugins.Plugin.ActiveDirectory.CreateInitFile("dirRead.info");
                            AdTenantManagement.EnableAdvancedReporting((int)account.id);
                        }

                        return "/";
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error while validating auth code");
                Tracker.UpdateUserEvent("SignIn-Error", "Auth code validation");
                // HResult is masked to 32 bits for display, so a value of -1 becomes "0xFFFFFFFF".
                long hexValue = ex.HResult;
                string hexString = $"0x{hexValue & 0xFFFFFFFF:X}";
                return ADConnectionErrorHandler.ErrorDisplayINfo(ex.Message, hexString);
            }

        }

        /// <summary>
        /// Null or empty input is returned unchanged; the backslash is replaced first so that
        /// backslashes added by the later replacements are not escaped a second time.
        /// </summary>
        static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }

        /// <summary>
        /// Registers the domain as a tenant; only a null result from AddNewTenant leads on to a
        /// directory sign-in, while any other result or an exception returns the welcome page path.
        /// </summary>
        public static string DefultDomainInfoCollection(string domainName)
        {
            try
            {
                string domainSupport = AdTenantInfo.AddNewTenant(domainName, null, null, ADModuleType.None, 0);

                if (domainSupport == null)
                {

                    ADDomains.Domain(domainName, null, null, null, 0);
                    // Runs without a user name, so escaping passes null through and a fresh random
                    // GUID identifies the account.
                    return ProcessDirectoryRead(domainName, null, "");

                }

            }
            catch (Exception ex)
            {
                Log.Error($"The system in not connected in any domain: {ex} ");
            }
            return "/welcome-ActiveDirectory.html";
        }
    }
}
