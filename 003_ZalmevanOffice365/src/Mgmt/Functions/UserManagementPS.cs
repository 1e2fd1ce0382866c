/*
 * Queues MSOnline PowerShell changes for one tenant user, such as MFA state and a domain password
 * policy, and runs them in one batch. Each Update method only records a cmdlet name and its
 * parameters in cmdletprop and links that cmdlet to sequence ids. Execute then merges the shared
 * required parameters into each queued set, runs every cmdlet, and disposes the PowerShell client.
 * Get, getUser and GetStrongAuthenticationState run Get-MsolUser right away, so call them before
 * Execute.
 */
using Zalmevan.Office365.Azure.Msol.Operations.Reporting;
using Zalmevan.Office365.Azure.Msol.PersistentObjects;
using Zalmevan.Office365.Mgmt.Utils;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using GeneralHelpers = Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers;

namespace Zalmevan.Office365.Mgmt.Functions
{
    public class UserManagementPS : IManagementFunction<MsolUser>
    {
        public MsolPsClient msolPsClient;
        public int tenantId;
        public string UPN;
        private string cmdlet;
        /// <summary>
        /// Parameters to send to each cmdlet, keyed by cmdlet name, so queuing the same cmdlet
        /// twice adds to one parameter set.
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> cmdletprop;
        /// <summary>
        /// Sequence ids for each cmdlet name, handed to the error reporter when that cmdlet fails
        /// in Execute.
        /// </summary>
        private Dictionary<string, List<string>> cmdletSequenceIdLink;
        public MsolUser objectToUpdate { get; set; }
        public MsolUser targetObject { get; set; }
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }
        public bool isObjectToBeAdded { get; set; }
        /// <summary>
        /// Parameters added to every queued cmdlet in Execute: UserPrincipalName when a UPN was
        /// given, and ErrorAction Stop so failures throw and reach the catch.
        /// </summary>
        public Dictionary<string, object> requiredParam { get; set; }

        public UserManagementPS(int TenantId)
        {
            Initialize(TenantId, null);
        }
        public UserManagementPS(int TenantId, string UPN)
        {
            Initialize(TenantId, UPN);
        }
        public UserManagementPS(TenantMgmt tenantInfo)
        {
            Initialize(tenantInfo.tenantId, null);
        }
        public UserManagementPS(TenantMgmt tenantInfo, string UPN)
        {
            Initialize(tenantInfo.tenantId, UPN);
        }
        /// <summary>
        /// Without a UPN, requiredParam has no UserPrincipalName and UPN stays null, so getUser
        /// queries Get-MsolUser with a null name.
        /// </summary>
        private void Initialize(int TenantId, string UserPrincipalName = null)
        {
            tenantId = TenantId;
            msolPsClient = new MsolPsClient(tenantId, false, false);
            objectToUpdate = new MsolUser();
            propertiesToBeUpdated = new Dictionary<string, object>();
            requiredParam = new Dictionary<string, object>();
            if (UserPrincipalName != null)
            {
                requiredParam.Add("UserPrincipalName", UserPrincipalName);
                UPN = UserPrincipalName;
            }
            requiredParam.Add("ErrorAction", "Stop");
            cmdletprop = new Dictionary<string, Dictionary<string, object>>();
            cmdletSequenceIdLink = new Dictionary<string, List<string>>();

        }
        public void UpdateMFA(string StrongAuthenticationRequirementsState)
        {

            cmdlet = "Set-MsolUser";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            Collection<PSObject> psObjectResult;

            // The check ignores case, so "disabled" or "DISABLED" also clear the requirements.
            if (StrongAuthenticationRequirementsState.ToLower() == "disabled")
            {
                // An empty object array is sent as StrongAuthenticationRequirements, which leaves
                // the user with none.
                Array authArrayValue = Array.CreateInstance(Type.GetType("System.Object"), 0);
                GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "StrongAuthenticationRequirements", authArrayValue);
            }
            else
            {
                var authParam = new Dictionary<string, object> { { "TypeName", "Microsoft.Online.Administration.StrongAuthenticationRequirement" } };
                // New-Object builds a StrongAuthenticationRequirement in the session, and its
                // State and RelyingParty are then set on the first result before it is queued.
                psObjectResult = msolPsClient.Execute("New-Object", authParam);
                psObjectResult[0].Properties["State"].Value = StrongAuthenticationRequirementsState;
                psObjectResult[0].Properties["RelyingParty"].Value = "*";
                GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "StrongAuthenticationRequirements", psObjectResult);
            }

            // Include previous MFA state for change info
            var currentMfaState = GetStrongAuthenticationState();
            // The change info records the state read from the service just now as the old value
            // and the requested string as the new one, for example "Disabled" to "Enforced".
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.User:StrongAuthenticationRequirementsState".ToLower(), currentMfaState, StrongAuthenticationRequirementsState);
        }
        public void EnableMFA()
        {
            this.UpdateMFA("Enabled");
        }
        public void DisableMFA()
        {
            this.UpdateMFA("Disabled");
        }
        public void EnforceMFA()
        {
            this.UpdateMFA("Enforced");
        }
        public void UpdatePasswordPolicy(string DomainName, bool PasswordNeverExpire, int NotificationDays = 14, int ValidityPeriod = int.MaxValue)
        {
            cmdlet = "Set-MsolPasswordPolicy";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "ValidityPeriod", ValidityPeriod);
            GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "NotificationDays", NotificationDays);
            GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "DomainName", DomainName);

        }

        public string GetStrongAuthenticationState()
        {
            Collection<PSObject> result = getUser();
            if (result != null)
            {
                foreach (dynamic user in result)
                {
                    var UserCsObject = user.BaseObject;
                    // Reads only the first requirement's State, and reports "Disabled" when the
                    // list is empty, so a user with no requirements shows as disabled.
                    var userValue = UserCsObject.StrongAuthenticationRequirements.Count > 0 ? UserCsObject.StrongAuthenticationRequirements[0].State : "Disabled";
                    return userValue;
                }
            }
            // Returns null when getUser failed and returned null, or found no user.
            return null;
        }

        public MsolUser Get()
        {
            try
            {
                MsolUser userObject = new MsolUser();
                // Any error here, including getUser returning null or an empty collection, is
                // logged and ends in null.
                userObject = getUser()[0].PsObjectToCSObject<MsolUser>(true);
                return userObject;
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return null;
            }

        }
        public Collection<PSObject> getUser()
        {
            try
            {
                var getUserParams = new Dictionary<string, object>();
                getUserParams.Add("UserPrincipalName", UPN);
                getUserParams.Add("ErrorAction", "stop");
                // Errors are logged and turned into a null result rather than thrown to the
                // caller.
                Collection<PSObject> psObjectResult = msolPsClient.Execute("Get-MsolUser", getUserParams);
                return psObjectResult;
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return null;
            }
        }
        public bool Execute()
        {
            bool overallSuccess = true;
            foreach (var cmd in cmdletprop.Keys)
            {
                // Merges the shared required parameters into this cmdlet's own set before it runs.
                cmdletprop[cmd].Add(requiredParam);
                if (cmd == "Set-MsolPasswordPolicy")
                    cmdletprop[cmd].Remove("UserPrincipalName");
                try
                {
                    msolPsClient.Execute(cmd, cmdletprop[cmd]);
                }
                catch (Exception e)
                {
                    overallSuccess = false;
                    // A failing cmdlet marks the batch as failed and is reported against its
                    // sequence ids, and the loop goes on to the next cmdlet.
                    Zalmevan.Office365.Mgmt.Utils.GeneralHelpers.UpdateExectutionError(e, cmdletSequenceIdLink[cmd], "powershell");
                }
            }
            // The client is disposed after the batch, so Execute should be the last call made on
            // this instance.
            msolPsClient.Dispose();
            return overallSuccess;
        }
    }
}
