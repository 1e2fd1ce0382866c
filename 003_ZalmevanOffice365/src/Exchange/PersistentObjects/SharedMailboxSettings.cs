/*
 * Sets up a shared mailbox for a user and records the progress and outcome through
 * SharedMailBoxInfo. CheckSharedMailboxValidation sorts an address into status codes such as
 * SMBX_FOUND or SMBX_NOT_FOUND. AssignSharedMailbox takes one of those codes and, on a background
 * task, either creates the mailbox and grants permissions or only grants or verifies permissions.
 * The private helpers write intermediate progress texts before AssignSharedMailbox stores the
 * final record. GetUserDetails returns a Microsoft Graph user property as deserialized JSON,
 * CheckExchangeLicense scans such data for an Exchange service plan, and DisableSharedMailbox
 * resets a stored record.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.Office365.Azure.Msol.Data;
using Zalmevan.Office365.Mgmt.Functions.Exchange;
using Zalmevan.Office365.Mgmt.Functions;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    public class SharedMailboxSettings
    {
        /// <summary>
        /// Returns as soon as the task is started, so callers learn the result only from the stored
        /// SharedMailBoxInfo record. The catch covers only building and starting the task, and the
        /// helpers called inside it catch their own exceptions.
        /// </summary>
        public static void AssignSharedMailbox(string userEmail, string sharedMailboxEmail, string validationStatus, ServiceAppAuthInfo appInfo)
        {
            try
            {
                int tenantId = appInfo.tenantSequenceId;
                // A Task built with its constructor does nothing until Start is called below; the
                // lambda captures tenantId, appInfo and both addresses.
                Task assignSharedMbxTask = new Task(() =>
                {
                    bool setupStatus = false;
                    string status = string.Empty;

                    // These codes are the ones CheckSharedMailboxValidation writes into its
                    // validationStatus list.
                    if (validationStatus.Equals("SMBX_NOT_FOUND"))
                    {
                        // Only a super admin may create a missing mailbox; anyone else gets the
                        // message below, setupStatus stays false and the failure record is stored.
                        if (DelegationContext.GetCurrentContext().user.isSuperAdmin)
                        {
                            (setupStatus, status) = CreateNewSharedMailbox(tenantId, appInfo.authorizerProfileId, userEmail, sharedMailboxEmail);
                        }
                        else
                        {
                            status = "You don’t have permission to create a shared mailbox or assign permissions. Please contact your Super Admin for access.";
                        }
                    }
                    else if (validationStatus.Equals("SMBX_FOUND"))
                    {
                        (setupStatus, status) = AssignMailboxPermission(tenantId, appInfo.authorizerProfileId, userEmail, sharedMailboxEmail);
                    }
                    else
                    {
                        // status stays string.Empty here, not null, so the ?? fallback in the
                        // failure record does not apply and an empty status text is stored.
                        Log.Error("Unknown validation status.");
                    }

                    // The two trailing flags are true,false on success and false,true on failure,
                    // so the stored record tells the two outcomes apart.
                    if (setupStatus)
                    {
                        Log.Info($"SharedMailbox setup finished successfully, ProfileId:{appInfo.authorizerProfileId}, AuthorizedEmail{appInfo.userEmail}, SharedMailboxEmail:{sharedMailboxEmail}");
                        SharedMailBoxInfo.Put(new SharedMailBoxInfo(appInfo.authorizerProfileId, sharedMailboxEmail, status, true, false));
                    }
                    else
                    {
                        Log.Error($"SharedMailbox setup failed, ProfileId:{appInfo.authorizerProfileId}, AuthorizedEmail{appInfo.userEmail}, SharedMailboxEmail:{sharedMailboxEmail}, setupStatus:{status}");
                        // The fallback text replaces only a null status; the helpers' error
                        // messages and the permission message are passed through as they are.
                        SharedMailBoxInfo.Put(new SharedMailBoxInfo(appInfo.authorizerProfileId, sharedMailboxEmail, status ?? "SharedMailbox setup failed", false, true));
                    }
                });
                assignSharedMbxTask.Start();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }


        /// <summary>
        /// Does nothing when no record exists; otherwise it clears the mailbox address, marks the
        /// setup as not complete and stores a disabled status text.
        /// </summary>
        public static void DisableSharedMailbox(long accountId)
        {
            var sbxInfo = SharedMailBoxInfo.Get(accountId);
            if (sbxInfo != null)
            {
                sbxInfo.userSharedMailbox = string.Empty;
                sbxInfo.smbxCompletionStatus = false;
                sbxInfo.smbxProgessStatus = "Shared Mailbox is disabled";
                SharedMailBoxInfo.Put(sbxInfo);
            }


        }

        /// <summary>
        /// The checks run in order: configured domain, same tenant as the user, Advanced Reporting,
        /// then mailbox lookup, and the first that fails sets the message. Only SMBX_FOUND returns
        /// Success; SMBX_NOT_FOUND returns Error even though its message says the mailbox will be
        /// created.
        /// </summary>
        public static Zalmevan.Configurations.Entities.ApiResponse CheckSharedMailboxValidation(string sharedMailboxEmail, int userTenantId, bool enableAdvancedReporting)
        {
            var response = new Dictionary<string, List<object>>();
            var validationStatus = new List<object>();
            response.Add("sharedMailbox", new List<object>() { sharedMailboxEmail });
            // The list is placed in the response before it is filled, so every later Add shows up
            // in the returned data.
            response.Add("validationStatus", validationStatus);
            string message = string.Empty;
            bool apiStatus = false;
            try
            {
                string domainName = ParseUtil.GetDomainNameFromEmail(sharedMailboxEmail);
                var tenant = TenantInfo.GetUsingDomain(domainName, true);
                if (tenant == null)
                {
                    validationStatus.Add("NOT_A_CONFIGURED_DOMAIN");
                    message = $"The domain '{domainName}' is not configured in ZalmeVan.";
                }
                else if (tenant.TenantId != userTenantId)
                {
                    validationStatus.Add("TENANT_MISMATCH_ERROR");
                    message = "The authorizing user account should belong to the same tenant in which the shared mailbox exists.";
                }
                else
                {
                    int tenantId = tenant.TenantId;
                    // The flag is read before any enabling below, so the check at the next
                    // condition uses the caller's flag to let a just-enabled tenant pass.
                    bool AdvancedReporting = tenant.AdvancedReporting;
                    if (enableAdvancedReporting)
                    {
                        // Enabling is requested whenever the caller asks, even if the tenant
                        // already had it on.
                        Log.Enabled($"Enabling Advanced Reporting....");
                        TenantManagement.EnableAdvancedReporting(tenantId);
                    }
                    if (!AdvancedReporting && !enableAdvancedReporting)
                    {
                        validationStatus.Add("ADVANCED_REPORTING_NOT_ENABLED");
                        message = "<b class=\"open-sans-bold \">'Advanced Reporting'</b> must be enabled for " + domainName + " tenant to collect the Microsoft 365 exchange online data required for authorizing sharedmailbox.";
                    }
                    else
                    {

                        var mbxInfo = new MailBoxManagement(tenantId, sharedMailboxEmail);
                        var userInfo = new UserManagement(tenantId, sharedMailboxEmail);
                        // An address that exists as a user but not as a shared mailbox falls to
                        // OTHER_TYPEOF_MAILBOX, as does any non-shared mailbox.
                        if (mbxInfo.IsMailboxExists() || userInfo.IsUserAvailable())
                        {
                            if (mbxInfo.IsSharedMailboxExists())
                            {
                                validationStatus.Add("SMBX_FOUND");
                                apiStatus = true;
                                message = sharedMailboxEmail + " found";
                            }
                            else
                            {
                                validationStatus.Add("OTHER_TYPEOF_MAILBOX");
                                // This case adds two entries, the code and the recipient type
                                // details, so the list has length two here and one in the other
                                // cases.
                                validationStatus.Add(mbxInfo.GetRecipientTypeDetails());
                                message = "Another type of mailbox was found for the entered email address '" + sharedMailboxEmail + "'. Please enter a different email address.";
                            }
                        }
                        else
                        {
                            validationStatus.Add("SMBX_NOT_FOUND");
                            message = "This shared mailbox does not exist. It will be created while authorizing.";
                        }
                        // Only mbxInfo's Exchange client is disposed here.
                        mbxInfo.exchClient.Dispose();
                    }
                }

            }
            catch (Exception e)
            {
                Log.Exception(e);
                // apiStatus is still false, so an exception always yields an Error response, often
                // with an empty validationStatus list.
                message = "Unknown error occured";
            }



            Log.Enabled("Validated SharedMailbox: " + sharedMailboxEmail + " , Validation Status: " + String.Join(',', validationStatus));
            return apiStatus ? Zalmevan.Configurations.Entities.ApiResponse.Success(message, response) : Zalmevan.Configurations.Entities.ApiResponse.Error(message, response);
        }


        public static object GetUserDetails(string userMailboxEmail, int tenantId, string property)
        {
            try
            {
                string apiCallUrl = MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "users/" + userMailboxEmail + "/" + property;
                // The bearer token comes from the service application cache for the tenant's full
                // Graph scope.
                string accessToken = ServiceApplicationInfoCache.GetAuthToken(tenantId, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId), false, ServiceApplicationName.ZalmeVanServiceApplication, true);
                var headerParams = new Dictionary<string, string>();
                headerParams.Add("Authorization", "Bearer " + accessToken);
                string response = HttpUtil.Get(apiCallUrl, null, headerParams);
                Log.Enabled(response ?? "");
                var serializer = new Nancy.Json.JavaScriptSerializer();
                var result = serializer.Deserialize<object>(response);
                // The result is the serializer's generic object form of the JSON; any exception
                // logs and returns null.
                return result;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }

        /// <summary>
        /// Expects data shaped as a "value" array of entries that each hold "servicePlans", where
        /// each plan has "servicePlanName" and "provisioningStatus". A missing key throws, is
        /// logged, and gives false.
        /// </summary>
        public static bool CheckExchangeLicense(string userMailboxEmail, dynamic obj)
        {
            try
            {

                foreach (var user in obj["value"])
                {

                    // The plan list is rebuilt for every user entry; matching is exact and
                    // case-sensitive.
                    List<string> exchangePlans = new List<string>() {
                                    "EXCHANGE_S_ENTERPRISE", "EXCHANGE_S_STANDARD", "EXCHANGE_B_STANDARD", "EXCHANGE_L_STANDARD", "EXCHANGE_S_ARCHIVE", "EXCHANGE_S_DESKLESS",
                                    "EXCHANGE_S_ESSENTIALS", "EXCHANGE_S_STANDARD_MIDMARKET", "EXCHANGE_S_ENTERPRISE_GOV", "EXCHANGE_S_STANDARD_GOV",
                                    "EXCHANGE_S_DESKLESS_GOV", "EXCHANGEONLINE_MULTIGEO"
                                    };
                    foreach (var servicePlans in user["servicePlans"])
                    {
                        // Returns true at the first listed plan whose status equals the enum name
                        // "Success"; for example, an EXCHANGE_S_STANDARD plan still in another
                        // status does not count.
                        if (exchangePlans.Contains(servicePlans["servicePlanName"]) && servicePlans["provisioningStatus"].Equals(ProvisioningStatus.Success.ToString()))
                        {
                            Log.Enabled(servicePlans["servicePlanName"]);
                            return true;
                        }
                    }
                }
                Log.Enabled(userMailboxEmail + " doesn't have Microsoft 365 Mailbox");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return false;
        }


        #region Private methods

        //Add SharedMailbox and Grant Permissions
        private static (bool, string) CreateNewSharedMailbox(int tenantId, long profileId, string userEmail, string sharedMailboxEmail)
        {
            try
            {
                string mailUserName = sharedMailboxEmail.Split('@')[0];
                // A progress record is stored before the creation request so status checks see
                // creation underway.
                SharedMailBoxInfo.Put(new SharedMailBoxInfo(profileId, sharedMailboxEmail, "Creating SharedMailbox", false, false));
                MailBoxManagement mngmtOpCreateMailbox = new MailBoxManagement(tenantId);
                try
                {
                    // Only queues the creation; the operation runs in Execute below.
                    mngmtOpCreateMailbox.CreateSharedMailBox(sharedMailboxEmail, mailUserName, mailUserName);
                }
                catch
                {
                    // Execute disposes the client itself; only a failure before it leaves the client open.
                    mngmtOpCreateMailbox.exchClient.Dispose();
                    throw;
                }
                // On success the method chains to AssignMailboxPermission, which stores its own
                // progress record and returns the final result.
                bool createNewSharedMBX = mngmtOpCreateMailbox.Execute();
                if (createNewSharedMBX)
                {
                    return AssignMailboxPermission(tenantId, profileId, userEmail, sharedMailboxEmail);
                }

                return (false, "SharedMailbox setup failed: Unable to create SharedMailbox.");
            }
            catch (Exception e)
            {
                Log.Exception(e);
                // The exception message becomes the status text that AssignSharedMailbox stores.
                return (false, e.Message);
            }
        }

        private static (bool, string) AssignMailboxPermission(int tenantId, long profileId, string userEmail, string sharedMailboxEmail)
        {
            try
            {
                SharedMailBoxInfo.Put(new SharedMailBoxInfo(profileId, sharedMailboxEmail, "Configuring SharedMailbox", false, false));
                MailBoxManagement mbxClient = new MailBoxManagement(tenantId, sharedMailboxEmail);
                // Shared by both branches: the super-admin branch adds rights, the other only
                // checks them.
                var mbxMngmtOpDelegation = new ManageMailboxDelegation(mbxClient) { warningMessage = false };
                // Super Admin adding permissions
                if (DelegationContext.GetCurrentContext().user.isSuperAdmin)
                {
                    try
                    {
                        // Both full access and send-as are queued before the single Execute, so
                        // they are applied together.
                        mbxMngmtOpDelegation.AddFullAccess(new List<string>() { userEmail });
                        mbxMngmtOpDelegation.AddSendAs(new List<string>() { userEmail });
                    }
                    catch
                    {
                        // Execute disposes the client itself; only a failure before it leaves the client open.
                        mbxMngmtOpDelegation.exchClient.Dispose();
                        throw;
                    }
                    // One Execute result stands for both queued grants.
                    bool addFullAccess = mbxMngmtOpDelegation.Execute();
                    if (addFullAccess)
                    {
                        return (true, "SharedMailbox is ready to use");
                    }
                    return (false, "SharedMailbox setup failed: Unable to assign permissions.");
                }
                // Delegate users assigning to the SharedMailbox will be verified with existance of permission
                else
                {
                    // A non-super-admin is accepted only if full access and send-as both already
                    // exist for the user; nothing is granted on this path.
                    bool isUserSBXAccessible = (mbxMngmtOpDelegation.IsFullAccessExists(userEmail) && mbxMngmtOpDelegation.IsSendAsAccessExists(userEmail));
                    mbxMngmtOpDelegation.exchClient.Dispose();
                    // Both clients are disposed explicitly because Execute, which disposes the
                    // client, is never called on this path.
                    mbxClient.exchClient.Dispose();
                    return isUserSBXAccessible ? (true, "SharedMailbox is ready to use") : (false, "You don’t have permission to access the selected shared mailbox. Please contact your Super Admin.");
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                // As in CreateNewSharedMailbox, the exception message is returned as the failure
                // status.
                return (false, e.Message);
            }
        }
        #endregion
    }
}
