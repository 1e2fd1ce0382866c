/*
 * Queues Exchange mail-contact cmdlets for one tenant and then runs them. The constructors all
 * call Initialize, which sets up the tenant's ExchangeClient and the parameters every cmdlet
 * shares. UpdateProperties, CreateMailContact and DeleteMailContact each pick a cmdlet, register
 * its sequence ids and add its parameters to cmdletprop. Execute then runs every queued cmdlet,
 * reports each outcome to the current ManagementTaskContext, and disposes the client at the end.
 * Get reads the contact directly through the same client, so it should be called before Execute.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Office365.Exchange;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Zalmevan.Office365.Operations.Outlook;

namespace Zalmevan.Office365.Mgmt.Functions.Exchange
{
    public class MailContactManagement : IManagementFunction<MailContact>
    {
        public ExchangeClient exchClient;
        public int tenantId;
        public string ContactUPN;
        public MailContact objectToUpdate { get; set; }
        public MailContact targetObject { get; set; }
        public string cmdlet;
        /// <summary>
        /// Parameters for each cmdlet, keyed by cmdlet name, so each cmdlet appears at most once
        /// when Execute runs.
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> cmdletprop;
        /// <summary>
        /// Maps a cmdlet name to the sequence ids used for the management-mode check and for
        /// success and error reporting in Execute.
        /// </summary>
        private Dictionary<string, List<string>> cmdletSequenceIdLink;
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }
        public bool isObjectToBeAdded { get; set; }
        public Dictionary<string, object> requiredParam { get; set; }
        public Dictionary<string, string> outputParams { get; set; }
        public MailContactManagement(int tenantId)
        {
            Initialize(tenantId);
        }
        public MailContactManagement(ContactManagement contactManagement)
        {
            Initialize(contactManagement.tenantId, contactManagement.UPN);
        }
        public MailContactManagement(int tenantId, string ContactUPN)
        {
            Initialize(tenantId, ContactUPN);
        }
        public MailContactManagement(TenantMgmt tenantInfo)
        {
            Initialize(tenantInfo.tenantId);
        }
        public MailContactManagement(TenantMgmt tenantInfo, string ContactUPN)
        {
            Initialize(tenantInfo.tenantId, ContactUPN);
        }
        /// <summary>
        /// Identity is added only when a UPN is given. ErrorAction Stop makes PowerShell treat
        /// cmdlet errors as terminating, so they reach the catch blocks in Execute.
        /// </summary>
        private void Initialize(int tenantId, string ContactUPN = null)
        {
            this.tenantId = tenantId;
            exchClient = new ExchangeClient(tenantId, ExchangeClientType.Default, false, false);
            objectToUpdate = new MailContact();
            propertiesToBeUpdated = new Dictionary<string, object>();
            requiredParam = new Dictionary<string, object>();
            if (ContactUPN != null)
            {
                requiredParam.Add("Identity", ContactUPN);
                this.ContactUPN = ContactUPN;
            }
            requiredParam.Add("ErrorAction", "Stop");
            cmdletprop = new Dictionary<string, Dictionary<string, object>>();
            cmdletSequenceIdLink = new Dictionary<string, List<string>>();
        }
        public void UpdateProperties(Dictionary<string, object> toUpdate)
        {
            cmdlet = "Set-MailContact";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            // The dictionary returned by the helper replaces the caller's input before the keys
            // are mapped.
            toUpdate = Zalmevan.Office365.Mgmt.Utils.GeneralHelpers.UpdateExchangeProperties(toUpdate, this);
            // Each key is mapped to its MailContact property name. A key that fails to map, or
            // fails to be added, is logged with its value and skipped, and the remaining keys are
            // still queued.
            foreach (KeyValuePair<string, object> param in toUpdate)
            {
                try
                {
                    string property = ManagementObjectManager.GetPropertyName<MailContact>(param.Key);
                    GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, property, param.Value);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, $"{param.Key} {param.Value}");
                }
            }
        }
        /// <summary>
        /// Name, DisplayName and ExternalEmailAddress are always sent, and the optional names are
        /// sent even when null.
        /// </summary>
        public void CreateMailContact(string Name, string DisplayName, string ExternalEmailAddress, string FirstName = null, string Initials = null, string LastName = null, Dictionary<string, object> otherProperties = null)
        {
            Dictionary<string, object> newMailContactProps = new Dictionary<string, object>();
            this.isObjectToBeAdded = true;
            cmdlet = "New-MailContact";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            newMailContactProps.Add("Name", Name);
            newMailContactProps.Add("DisplayName", DisplayName);
            newMailContactProps.Add("ExternalEmailAddress", ExternalEmailAddress);
            newMailContactProps.Add("FirstName", FirstName);
            newMailContactProps.Add("Initials", Initials);
            newMailContactProps.Add("LastName", LastName);
            // These three changes are recorded now with a null old value. Name, DisplayName and
            // ExternalEmailAddress are recorded only after New-MailContact succeeds, from the
            // object it returns.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.MailContact:FirstName".ToLower(), null, FirstName);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.MailContact:Initials".ToLower(), null, Initials);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.MailContact:LastName".ToLower(), null, LastName);
            if (otherProperties != null)
            {
                foreach (KeyValuePair<string, object> param in otherProperties)
                {
                    string property = ManagementObjectManager.GetPropertyName<MailContact>(param.Key);
                    // The indexer lets an extra property overwrite a field set above when its
                    // mapped name matches, for example a DisplayName, where Add would throw on the
                    // duplicate key.
                    newMailContactProps[property] = param.Value;
                }
            }
            foreach (KeyValuePair<string, object> param in newMailContactProps)
            {
                GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, param.Key, param.Value);
            }
        }
        public void DeleteMailContact()
        {
            cmdlet = "Remove-MailContact";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            // Confirm false suppresses the confirmation prompt. Identity is taken from
            // requiredParam when Execute runs.
            GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
        }
        /// <summary>
        /// Returns the first object Get-MailContact yields for ContactUPN. Any failure, including
        /// an empty result, is logged and returns null.
        /// </summary>
        public MailContact Get()
        {
            try
            {
                Dictionary<string, object> executeParams = new Dictionary<string, object>();
                executeParams.Add("Identity", ContactUPN);
                var result = exchClient.Execute("Get-MailContact", executeParams);
                return PowerShellDataParser.ProcessObject<MailContact>(PropertyDescriptorCollectionCache.Get(typeof(MailContact)), result[0], false);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }
        public bool Execute()
        {
            bool allSucceeded = true;
            foreach (string cmdlet in cmdletprop.Keys)
            {
                // When management mode is off for the cmdlet's sequence ids, the cmdlet is skipped
                // and the run counts as failed, but later cmdlets still run.
                if (cmdletSequenceIdLink.ContainsKey(cmdlet) && !Zalmevan.Office365.Mgmt.Utils.GeneralHelpers.IsManagementModeEnabled(tenantId, cmdletSequenceIdLink[cmdlet]))
                {
                    allSucceeded = false;
                    continue;
                }
                // Merges the shared Identity and ErrorAction parameters into this cmdlet's
                // parameter set just before it runs.
                cmdletprop[cmdlet].Add(requiredParam);
                try
                {
                    var result = exchClient.Execute(cmdlet, cmdletprop[cmdlet]);
                    ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(cmdletSequenceIdLink[cmdlet]);
                    // For a new contact, the values Exchange actually assigned are recorded. The
                    // output parameter keyed by the external-address name receives the contact's
                    // PrimarySmtpAddress.
                    if (cmdlet == "New-MailContact")
                    {
                        MailContact MailContactResult = PowerShellDataParser.ProcessObject<MailContact>(PropertyDescriptorCollectionCache.Get(typeof(MailContact)), result[0], false);
                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.MailContact:Name".ToLower(), null, MailContactResult.Name);
                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.MailContact:DisplayName".ToLower(), null, MailContactResult.DisplayName);
                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.MailContact:ExternalEmailAddress".ToLower(), null, MailContactResult.ExternalEmailAddress);
                        Dictionary<string, object> emailAddress = new Dictionary<string, object>();
                        emailAddress.Add("O365.MailContact:ExternalEmailAddress".ToLower(), MailContactResult.PrimarySmtpAddress);
                        ManagementTaskContext.GetCurrentContext()?.SetOutputParamValue(emailAddress, outputParams);
                    }
                }
                catch (OutlookClientException outEx)
                {
                    allSucceeded = false;
                    Zalmevan.Office365.Mgmt.Utils.GeneralHelpers.UpdateExectutionError(outEx, cmdletSequenceIdLink[cmdlet], "restApi");
                }
                catch (Exception ex)
                {
                    allSucceeded = false;
                    Zalmevan.Office365.Mgmt.Utils.GeneralHelpers.UpdateExectutionError(ex, cmdletSequenceIdLink[cmdlet], "powershell");
                }
            }
            // The client is disposed once, after all cmdlets have run, whatever their outcome.
            exchClient.Dispose();
            return allSucceeded;
        }
    }

}
