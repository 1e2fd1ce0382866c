using System;
using System.Data.Services.Client;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.Common.Internal.Injectors;
using Nito.AsyncEx;
using Quartz.Util;

namespace Zalmevan.Office365.Operations.Management
{
    public class ServiceAccountManagement
    {
        /// <summary>
        /// All directory writes in this class go through this app registration; role checks use the
        /// read-permission app instead.
        /// </summary>
        static readonly AzureAppInfo appToUse = AzureAppInfo.DirectoryWrite;
        /// <summary>
        /// Upper bound on numbered retries after a name conflict; 0 means reset the existing
        /// account instead of trying new names.
        /// </summary>
        static int maxServiceAccountCreation = 0;
        /// <summary>
        /// If an Service Account is already present for a tenant, returns it.
        /// Otherwise calls <see cref="CreateServiceAccount(int, string, string)"/>.
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public static ServiceAccountInfo CreateServiceAccount(int tenantId)
        {
            // The cache is read twice; a null here always leads to creation, never to a second
            // lookup.
            if (ServiceAccountInfoCache.Get(tenantId) == null)
            {
                return CreateServiceAccount(tenantId, "ServiceAccount_ZalmeVan", "Service Account for ZalmeVan Applications");
            }
            LogUtil.InfoWriter(Logger.Util, $"Already ServiceAccountInfo is available for tenant {tenantId}");
            return ServiceAccountInfoCache.Get(tenantId);
        }

        /// <summary>
        /// Creates the service account with the given tenantId, username, displayName
        /// and a auto generated password and returns it.
        /// <para>The account will be created in the Directory with Disabled Password
        /// policy.</para>
        /// <para><see cref="Operations.LocalCache.ServiceAccountInfoCache.PersistServiceAccountInfo(ServiceAccountInfo)"/> will be
        /// called to persist the service account entity in the file system.</para>
        /// </summary>
        /// <param name="tenantId">Id of the tenant.</param>
        /// <param name="userName">Username to be created.</param>
        /// <param name="displayName">Displayname to be created.</param>
        /// <returns>The <see cref="ServiceAccountInfo"/> that is created.</returns>
        private static ServiceAccountInfo CreateServiceAccount(int tenantId, string userName, string displayName)
        {
            try
            {
                string suffix = "";
                int maxAttempts = 0;
                string password = RandomUtil.GeneratePassword(15);
                AzureAppAuthInfo tenantInfo = Operations.Auth.AzureAppAuthInfoCache.GetByAppName(appToUse.name);
                User newUser = null;
                bool isAlreadyGlobalAdmin = false;
                do
                {
                    var attemptedUpn = $"{userName + suffix}@{tenantInfo.tenantName}";
                    try
                    {
                        newUser = CreateServiceAccount(tenantInfo.tenantName, userName + suffix, displayName, password);
                        LogUtil.DebugWriter(Logger.Util, $"user created successfully");
                        break;
                    }
                    catch (DataServiceRequestException e)
                    {
                        LogUtil.ExceptionWriter(Logger.Util, e, maxAttempts.ToString(), true);
                        string errMessage = DataServiceExceptionUtil.Parse(e);
                        // Only a duplicate userPrincipalName is treated as recoverable; any other
                        // service error ends the loop with newUser still null.
                        if (errMessage != "Another object with the same value for property userPrincipalName already exists.")
                        {
                            Tracker.Update("ServiceAccount-Err", $"DSRExcep : {e.Message}");
                            LogUtil.ExceptionWriter(Logger.Util, e);
                            break;
                        }
                        Tracker.Update("ServiceAccount", "Already Exist");
                        // With maxServiceAccountCreation at 0 the first name conflict lands here,
                        // so no numbered suffix is ever tried and the existing account is reset
                        // instead.
                        if (maxAttempts >= maxServiceAccountCreation)
                        {
                            if (maxServiceAccountCreation == 0)
                            {
                                LogUtil.InfoWriter(Logger.Util, $"ServiceAccount alreday exist. Reseting password for '{attemptedUpn}' now...");
                                // The same generated password goes to the reset so that the value
                                // persisted below matches the directory.
                                newUser = ResetServiceAccountPassword(attemptedUpn, password);
                                // The role check decides whether AddAdminRole runs below; a failed
                                // check returns false and the role is added again.
                                isAlreadyGlobalAdmin = HasAdminRole(newUser, "Company Administrator");
                            }
                            break;
                        }
                        // Reached only when maxServiceAccountCreation is above 0; each conflict
                        // moves to the next suffix, e.g. ServiceAccount_ZalmeVan1, then
                        // ServiceAccount_ZalmeVan2.
                        maxAttempts++;
                        suffix = maxAttempts.ToString();
                    }
                } while (maxAttempts > 0);
                LogUtil.InfoWriter(Logger.Util, $"count{maxAttempts} isNull{newUser == null}");
                // A null user here means creation and reset both failed, and the method falls
                // through to return null.
                if (newUser != null)
                {
                    if(!isAlreadyGlobalAdmin)
                    {
                        LogUtil.InfoWriter(Logger.Util, "Adding Company Admin Role to Service Account...");
                        AddAdminRole(newUser, "Company Administrator");
                    }
                    LogUtil.InfoWriter(Logger.Util, $"Service account created");
                    // The init file records the UPN actually used, which may carry a numeric
                    // suffix.
                    Plugin.Office365.CreateInitFile("serviceAccount.Info", newUser.UserPrincipalName,false);
                    // GivenName was set to the UPN prefix at creation, so it serves as the stored
                    // display name.
                    ServiceAccountInfo saInfo = new ServiceAccountInfo(tenantId, tenantInfo.tenantName, newUser.GivenName, newUser.UserPrincipalName, password) { status = "OK", updateRequired = false };
                    ServiceAccountInfoCache.PersistServiceAccountInfo(saInfo);
                    return saInfo;
                }
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex);
                return null;
            }
            return null;
        }

        /// <summary>
        /// Creates the user in Azure Directory for the given parameters.
        /// <para>The user will be created with a disabled password policy.</para>
        /// </summary>
        /// <param name="tenantName">The name of the tenant.</param>
        /// <param name="upnPrefix">UserPrincipalName to be created.</param>
        /// <param name="displayName">DisplayName of the user to be created.</param>
        /// <param name="password">Password for the new user.</param>
        /// <returns></returns>
        static User CreateServiceAccount(string tenantName, string upnPrefix, string displayName, string password)
        {
            /* AZURE GRAPH API CORE */
            User user = new User();
            user.DisplayName = displayName;
            user.UserPrincipalName = string.Format("{0}@{1}", upnPrefix, tenantName);
            user.PasswordProfile = new PasswordProfile();
            user.PasswordProfile.Password = password;
            user.PasswordProfile.ForceChangePasswordNextLogin = false;
            // Password expiry is disabled so that the stored password keeps working without a
            // forced change.
            user.PasswordPolicies = "DisablePasswordExpiration";
            // MailNickname is required by the directory and reuses the UPN prefix, suffix
            // included.
            user.MailNickname = upnPrefix;
            user.AccountEnabled = true;
            user.GivenName = upnPrefix;
            // AsyncContext.Run blocks until the add completes, so the returned user already exists
            // in the directory when the caller continues.
            AsyncContext.Run(() => AzureGraphUtil.GetADClientForGraph(AzureAppAuthInfoCache.GetByAppName(appToUse.name).tenantSequenceId).Users.AddUserAsync(user, false));


            return user;
        }

        /// <summary>
        /// Resets the password for the specified user.
        /// </summary>
        /// <param name="user"></param>
        /// <param name="password"></param>
        /// <param name="enableAccount"></param>
        /// <returns></returns>
        static bool ResetUserPassword(User user, string password, bool enableAccount = false)
        {
            try
            {
                user.PasswordProfile = new PasswordProfile();
                user.PasswordProfile.Password = password;
                user.PasswordProfile.ForceChangePasswordNextLogin = false;
                user.PasswordPolicies = "DisablePasswordExpiration";
                if (enableAccount)
                {
                    user.AccountEnabled = true;
                }
                LogUtil.InfoWriter(Logger.Util, $"Updating the password");
                // AsyncContext.Run blocks until the update completes, so a server failure is
                // caught here and false is returned.
                AsyncContext.Run(() => user.UpdateAsync());
                LogUtil.InfoWriter(Logger.Util, $"Password Updated for {user.UserPrincipalName}");
                return true;
            }
            catch (Exception ex)
            {
                Tracker.Update("ServiceAccount-Err", $"ResetUserPassword : {ex.Message}");
                LogUtil.ExceptionWriter(Logger.Util, ex, user.UserPrincipalName);
                return false;
            }
        }

        /// <summary>
        /// Checks whether the user is a member of the specified directory role.
        /// </summary>
        /// <param name="user"></param>
        /// <param name="roleName"></param>
        /// <returns></returns>
        static bool HasAdminRole(User user, string roleName)
        {
            bool hasRole = false;
            try
            {
                var adClient = AzureGraphUtil.GetADClientForGraph(AzureAppAuthInfoCache.GetByAppName(AzureAppInfo.DirectoryReadPermission.name).tenantSequenceId);
                // Only the first page of directory roles is searched; if the role is absent,
                // globalAdminRole is null and the lookup below throws, which ends up as false.
                var globalAdminRole = adClient.DirectoryRoles.ExecuteAsync().Result.CurrentPage.
                    FirstOrDefault(m => m.DisplayName == roleName) as DirectoryRole;

                // Only the first page of the user's memberships is compared against the role's
                // ObjectId.
                var isGlobalAdmin = adClient.Users.GetByObjectId(user.ObjectId).MemberOf.ExecuteAsync().Result.CurrentPage.
                    FirstOrDefault(m => m.ObjectId == globalAdminRole.ObjectId) as DirectoryRole;
                LogUtil.DebugWriter(Logger.Util, isGlobalAdmin?.ToJsonString(true));
                hasRole = isGlobalAdmin != null;
                Tracker.Update("ServiceAccount", $"GlobalAdmin: {hasRole}");
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex);
                Tracker.Update("ServiceAccount-Err", $"HasAdminRole : {ex.Message}");
            }
            return hasRole;
        }

        /// <summary>
        /// Adds the directory role to the specified user.
        /// </summary>
        /// <param name="user"></param>
        /// <param name="roleName"></param>
        /// <returns></returns>
        static bool AddAdminRole(User user, string roleName)
        {
            try
            {
                var adClient = AzureGraphUtil.GetADClientForGraph(AzureAppAuthInfoCache.GetByAppName(appToUse.name).tenantSequenceId);
                var getRoles = adClient.DirectoryRoles.ExecuteAsync();

                var adminRole = getRoles.Result.CurrentPage.
                    FirstOrDefault(m => m.DisplayName == roleName) as DirectoryRole;
                LogUtil.InfoWriter(Logger.Util, $"servicAccount isNull= {adminRole == null}");

                if (adminRole != null)
                {
                    LogUtil.DebugWriter(Logger.Util, "Fetching user entity to add admin role");
                    var users = AsyncContext.Run(() => adClient.Users.GetByObjectId(user.ObjectId).ExecuteAsync());
                    LogUtil.DebugWriter(Logger.Util, "Fetched user entity");
                    // The user is fetched again through the write client so that the member added
                    // belongs to the context that saves the role.
                    adminRole.Members.Add(users as DirectoryObject);
                    LogUtil.DebugWriter(Logger.Util, "Going to update directory role");
                    AsyncContext.Run(() => adminRole.UpdateAsync());
                    LogUtil.DebugWriter(Logger.Util, "Updated directory role");
                    return true;
                }
                Tracker.Update("ServiceAccount-Err", "AddAdminRole: DirRole NotFound");
                LogUtil.InfoWriter(Logger.Util, "Directory Role not found");
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex, " ");
                Tracker.Update("ServiceAccount-Err", $"AddAdminRole: {ex.Message}");
            }
            return false;
        }

        static async Task<bool> DeleteUser(string upn)
        {
            try
            {
                // ExecuteSingleAsync returns null when no user has this UPN, which leads to a
                // false return.
                var user = AzureGraphUtil.GetADClientForGraph(AzureAppAuthInfoCache.GetByAppName(appToUse.name).tenantSequenceId).Users.Where(u => u.UserPrincipalName == upn).ExecuteSingleAsync().Result;
                if (user != null)
                {
                    await ((User)user).DeleteAsync();
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex, upn);
            }
            return false;
        }

        public static User ResetServiceAccountPassword(string upn, string password)
        {
            // Throws (through Result) on lookup failure instead of returning null; callers catch
            // it higher up.
            var user = AzureGraphUtil.GetADClientForGraph(AzureAppAuthInfoCache.GetByAppName(appToUse.name).tenantSequenceId).Users.Where(u => u.UserPrincipalName == upn).ExecuteSingleAsync().Result;
            if (user != null)
            {
                LogUtil.DebugWriter(Logger.Util, $"Found User - {upn}");
                User services = user as User;
                if (!ResetUserPassword(services, password, true))
                    return null;
                return services;
            }
            Tracker.Update("ServiceAccount-Err", "RSAP: User NotFound");
            LogUtil.ErrorWriter(Logger.Util, "User not found");
            return null;
        }

        /// <summary>
        /// Fetches the user from directory and checks for Global Administrator role for the user.
        /// Also tries fetching the reporting web service metadata with the account.
        /// Returns 'OK', if the Global Administrator role is found.
        /// <para>The account details will be persisted once the account is validated.</para>
        /// </summary>
        /// <param name="serviceAccountInfo">The service account to be validated.</param>
        /// <param name="persist">Set to false, if DO NOT PERSIST the service account. Default is true.</param>
        /// <returns>'OK', iff the Global Administrator role is found.</returns>
        public static string UpdateServiceAccountInfo(ServiceAccountInfo serviceAccountInfo, bool persist = true)
        {
            bool isGlobalAdmin = false;
            bool isUserFound = false;
            string response;
            try
            {
                var adClient = AzureGraphUtil.GetADClientForGraph(AzureAppAuthInfoCache.GetByAppName(AzureAppInfo.DirectoryReadPermission.name).tenantSequenceId);

                IUser serviceAccountResponse;
                try
                {
                     serviceAccountResponse = adClient.Users.Where(u => u.UserPrincipalName == serviceAccountInfo.accountName).ExecuteSingleAsync().Result;
                } catch (Exception e)
                {
                    // A DNS failure is reported as a connectivity problem and marked as a
                    // validation error so that ValidateServiceAccount does not flag the account
                    // for update.
                    if (e.InnerException?.InnerException != null && e.InnerException.InnerException.Message.Contains("The remote name could not be resolved"))
                    {
                        serviceAccountInfo.isValidationError = true;
                        return "Please check your internet connection.";
                    } else {
                        LogUtil.ExceptionWriter(Logger.Util, e, serviceAccountInfo.accountName);
                        Tracker.Update("ServiceAccount-Err", "Update: User NotFound");
                        return "User account is not found. Please check the account name.";
                    }
                    
                }

                if (serviceAccountResponse != null)
                {
                    var user_aduser = serviceAccountResponse as User;
                    if (persist)
                    {
                        serviceAccountInfo.displayName = user_aduser.DisplayName;
                    }
                    isUserFound = true;
                    isGlobalAdmin = HasAdminRole(user_aduser, "Company Administrator");
                }
                else
                {
                    Tracker.Update("ServiceAccount-Err", "Update: User NotFound2");
                    return "User account is not found. Please check the account name.";
                }
                
            }
            catch (AggregateException e) {
                // Outer handler for the same DNS case raised outside the inner lookup; any other
                // aggregate error is rethrown.
                if (e.InnerException.InnerException.Message.Contains("The remote name could not be resolved"))
                {
                    serviceAccountInfo.isValidationError = true;
                    return "Please check your internet connection.";
                } else
                {
                    throw e;
                }
                    
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex);
                throw;
            }
            // Default reply if the metadata call throws something other than WebException, or a
            // WebException without status 401.
            response = "Unknown error while validating credentials. You may retry after sometime. If the error is still persists then please contact '{0}'.".FormatWith(WebSiteLink.supportEmail);
            try
            {
                if (isUserFound && !isGlobalAdmin)
                {
                    response = "User is not part of Global Administrator Role.";
                    return response;
                }
                // Fetching the reporting metadata with the stored credentials is what checks the
                // password; the role check alone never uses it.
                ReportingWebServiceSetup.TryGettingMetaData(serviceAccountInfo);
                response = "OK";
                // With persist false the caller decides what to store; ValidateServiceAccount
                // relies on this to save its own status.
                if (persist)
                {
                    serviceAccountInfo.status = response;
                    serviceAccountInfo.updateRequired = false;
                    ServiceAccountInfoCache.PersistServiceAccountInfo(serviceAccountInfo);
                }
            }
            catch (System.Net.WebException ex)
            {
                if ((ex.Response as System.Net.HttpWebResponse)?.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    response = isUserFound ? "Unable to verify the account with the given password." : "Invalid account or password.";
                }
                Tracker.Update("ServiceAccount-Err", $"Update: {ex.Message} \nResponse:{response}");
                LogUtil.ExceptionWriter(Logger.Util, ex);
            }
            finally
            {
                LogUtil.InfoWriter(Logger.Util, $"isUserFound={isUserFound} isGlobalAdmin={isGlobalAdmin} response='{response}'");
            }

            Tracker.Update("ServiceAccount", $"Update: {response}");
            return response;
        }

        /// <summary>
        /// If the service account info already exists, then attempts to update the same.
        /// Otherwise, validates a new service account info with the given credentials.
        /// </summary>
        /// <param name="tenantId">The id of the tenant.</param>
        /// <param name="accountName">The account name.</param>
        /// <param name="password">The password.</param>
        /// <returns>Result of <see cref="UpdateServiceAccountInfo(ServiceAccountInfo,bool)"/>.</returns>
        public static string UpdateServiceAccountInfo(int tenantId, string accountName, string password)
        {
            ServiceAccountInfo serviceAccountInfo = ServiceAccountInfoCache.Get(tenantId);
            if (serviceAccountInfo == null)
            {
                // A new record uses tenant id 1 and an empty tenant name, whatever tenantId is
                // passed.
                serviceAccountInfo = new ServiceAccountInfo(1, "", accountName, accountName, password);
            }
            else
            {
                // Works on a copy so the cached entry stays unchanged unless validation succeeds
                // and persists.
                serviceAccountInfo = serviceAccountInfo.DeepClone();
                serviceAccountInfo.accountName = accountName;
                serviceAccountInfo.password = password;
            }
            return UpdateServiceAccountInfo(serviceAccountInfo);
        }

        /// <summary>
        /// Checks whether the service account information for the tenant is valid.
        /// If the service account is valid (after updating the account info), it
        /// returns true. Otherwise, false.
        /// <para>If service account is not found, false will be returned.</para>
        /// </summary>
        /// <param name="tenantId">The Id of the tenant.</param>
        /// <param name="isLastOperationStatus">Pass false to update the account and to see the actual response. Pass true otherwise.</param>
        /// <returns></returns>
        public static bool ValidateServiceAccount(int tenantId, bool isLastOperationStatus)
        {
            ServiceAccountInfo serviceAccountInfo = ServiceAccountInfoCache.Get(tenantId);
            if (serviceAccountInfo != null)
            {
                if (!isLastOperationStatus)
                {//Need to update service account. Expensive operation
                    var response = UpdateServiceAccountInfo(serviceAccountInfo, false);
                    // Validation errors such as no network do not mark the account for update, and
                    // the method still returns true.
                    if (response != "OK" && !serviceAccountInfo.isValidationError)
                    {
                        serviceAccountInfo.updateRequired = true;
                        serviceAccountInfo.status = response;
                        ServiceAccountInfoCache.PersistServiceAccountInfo(serviceAccountInfo);
                        return false;
                    }
                }
                else
                {//persist with updateRequired as false, if it is not already false. Also password already included in service account Entity
                    // Revalidates and persists only when a previous failure left updateRequired
                    // set.
                    if (serviceAccountInfo.updateRequired) UpdateServiceAccountInfo(serviceAccountInfo);
                }
                return true;
            }
            return false;
        }
    }
}
