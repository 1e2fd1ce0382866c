/*
 * Queues changes to the client access protocols of one Exchange Online mailbox (OWA, MAPI, EWS,
 * ActiveSync, IMAP and POP3) and applies them with Set-CASMailbox through an ExchangeClient bound
 * to the tenant. Each Enable or Disable pair calls a Manage method, which builds a one-entry
 * property map and passes it to UpdateProperties. UpdateProperties resolves the key and adds it to
 * cmdletprop under Set-CASMailbox. Execute then adds the shared Identity and ErrorAction
 * parameters, checks management mode through cmdletSequenceIdLink, runs the cmdlet and reports the
 * outcome. Get reads the current settings with Get-CASMailbox.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using System;
using System.Collections.Generic;
using Zalmevan.Office365.Exchange;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Mgmt.Utils;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;

namespace Zalmevan.Office365.Mgmt.Functions.Exchange
{
    public class ManageEmailAppSettings : IManagementFunction<CASMailbox>
    {
        /// <summary>
        /// Set only by the MailBoxManagement constructor.
        /// </summary>
        private MailBoxManagement mailboxManagement;
        public ExchangeClient exchClient;
        public int tenantId;
        public string mailBoxUPN;
        public long RecipientTypeDetail;
        /// <summary>
        /// Holds the sequence ids for each queued cmdlet name; Execute looks them up for the
        /// management-mode check and for reporting.
        /// </summary>
        private Dictionary<string, List<string>> cmdletSequenceIdLink;
        /// <summary>
        /// Always Set-CASMailbox after any update call, since UpdateProperties is the only place
        /// that assigns it.
        /// </summary>
        public string cmdlet;
        public CASMailbox objectToUpdate { get; set; }
        public CASMailbox targetObject { get; set; }
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }
        public Dictionary<string, string> outputParams { get; set; }
        public bool isObjectToBeAdded { get; set; }
        /// <summary>
        /// Added to the cmdlet at Execute time. ErrorAction=Stop is always included; Identity is
        /// included only when a UPN was supplied.
        /// </summary>
        public Dictionary<string, object> requiredParam { get; set; }
        public Dictionary<string, Dictionary<string, object>> cmdletprop { get; set; }
        public ManageEmailAppSettings(int tenantId)
        {
            Initialize(tenantId);
        }

        public ManageEmailAppSettings(int tenantId, string mailBoxUPN)
        {
            Initialize(tenantId, mailBoxUPN);
        }

        public ManageEmailAppSettings(UserManagement userManagement)
        {
            // userId doubles as the mailbox identity.
            Initialize(userManagement.tenantId, userManagement.userId);
        }

        public ManageEmailAppSettings(TenantMgmt tenantInfo)
        {
            // No mailbox is given, so Identity is absent from requiredParam.
            Initialize(tenantInfo.tenantId);
        }

        public ManageEmailAppSettings(TenantMgmt tenantInfo, string mailBoxUPN, long RecipientTypeDetails = 0)
        {
            Initialize(tenantInfo.tenantId, mailBoxUPN, RecipientTypeDetails);
        }
        public ManageEmailAppSettings(MailBoxManagement mailbox)
        {
            mailboxManagement = mailbox;
            Initialize(mailbox.tenantId, mailbox.mailBoxUPN, mailbox.RecipientTypeDetail);
        }

        /// <summary>
        /// Shared by all constructors, so every instance begins with a new client and an empty
        /// cmdlet queue. RecipientTypeDetail is recorded only alongside a non-null UPN.
        /// </summary>
        public void Initialize(int tenantId, string mailBoxUPN = null, long RecipientTypeDetails = 0)
        {
            this.tenantId = tenantId;
            this.exchClient = new ExchangeClient(tenantId);
            this.objectToUpdate = new CASMailbox();
            this.propertiesToBeUpdated = new Dictionary<string, object>();
            this.requiredParam = new Dictionary<string, object>();
            if (mailBoxUPN != null)
            {
                this.requiredParam.Add("Identity", mailBoxUPN);
                this.mailBoxUPN = mailBoxUPN;
                this.RecipientTypeDetail = RecipientTypeDetails;
            }
            this.requiredParam.Add("ErrorAction", "Stop");
            this.cmdletprop = new Dictionary<string, Dictionary<string, object>>();
            cmdletSequenceIdLink = new Dictionary<string, List<string>>();
        }

        /// <summary>
        /// Passes the lowercased 'o365.casmailbox:...' keys through UpdateExchangeProperties, then
        /// maps each key with GetPropertyName before queuing it as a Set-CASMailbox parameter.
        /// </summary>
        public void UpdateProperties(Dictionary<string, object> toUpdate)
        {

            cmdlet = "Set-CASMailbox";
            // Links Set-CASMailbox to its sequence ids, which Execute needs for the mode check and
            // for result reporting.
            Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            toUpdate = GeneralHelpers.UpdateExchangeProperties(toUpdate, this);

            foreach (KeyValuePair<string, object> change in toUpdate)
            {
                try
                {
                    var attrName = ManagementObjectManager.GetPropertyName<CASMailbox>(change.Key);
                    Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, attrName, change.Value);
                }
                catch (Exception ex)
                {
                    // A key that cannot be resolved or added is logged with its value, and the
                    // loop continues with the next key.
                    Log.Exception(ex, $"{change.Key} {change.Value}", true);
                }
            }
        }

        public void EnableOWA()
        {
            ManageOWA(true);
        }

        public void DisableOWA()
        {
            ManageOWA(false);
        }

        /// <summary>
        /// Each call replaces propertiesToBeUpdated with a single key holding the requested status.
        /// The MAPI, EWS, ActiveSync, IMAP and POP3 methods below follow the same pattern.
        /// </summary>
        public void ManageOWA(bool status)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.CASMailbox:OWAEnabled".ToLower(), status);
            UpdateProperties(propertiesToBeUpdated);
        }

        public void EnableMAPI()
        {
            ManageMAPI(true);
        }

        public void DisableMAPI()
        {
            ManageMAPI(false);
        }

        public void ManageMAPI(bool status)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.CASMailbox:MAPIEnabled".ToLower(), status);
            UpdateProperties(propertiesToBeUpdated);
        }

        public void EnableEWS()
        {
            ManageEWS(true);
        }

        public void DisableEWS()
        {
            ManageEWS(false);
        }

        public void ManageEWS(bool status)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            // ToLower makes the stored key lowercase whatever the casing in the literal, matching
            // the form of the other keys.
            propertiesToBeUpdated.Add("O365.CASMailbox:EwsEnabled".ToLower(), status);
            UpdateProperties(propertiesToBeUpdated);
        }

        public void EnableActiveSync()
        {
            ManageActiveSync(true);
        }

        public void DisableActiveSync()
        {
            ManageActiveSync(false);
        }

        public void ManageActiveSync(bool status)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.CASMailbox:ActiveSyncEnabled".ToLower(), status);
            UpdateProperties(propertiesToBeUpdated);
        }


        public void EnableIMAP()
        {
            ManageIMAP(true);
        }

        public void DisableIMAP()
        {
            ManageIMAP(false);
        }

        public void ManageIMAP(bool status)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.CASMailbox:ImapEnabled".ToLower(), status);
            UpdateProperties(propertiesToBeUpdated);
        }

        public void EnablePOP3()
        {
            ManagePOP3(true);
        }

        public void DisablePOP3()
        {
            ManagePOP3(false);
        }

        public void ManagePOP3(bool status)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.CASMailbox:PopEnabled".ToLower(), status);
            UpdateProperties(propertiesToBeUpdated);
        }

        public CASMailbox Get()
        {
            try
            {
                var param = new Dictionary<string, object>();
                param.Add("Identity", mailBoxUPN);
                // Reads the settings for the stored mailbox UPN using a separate parameter map, so
                // requiredParam is not involved here.
                var result = exchClient.Execute("Get-CASMailbox", param);
                // Only the first returned object is parsed; an empty result throws and ends in the
                // null return below.
                var casMailbox = PowerShellDataParser.ProcessObject<CASMailbox>(PropertyDescriptorCollectionCache.Get(typeof(Zalmevan.Office365.Exchange.PersistentObjects.CASMailbox)), result[0], false);
                // The instance's own client is released once the settings are read.
                exchClient.Dispose();
                return casMailbox;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                // Errors from the cmdlet or from parsing are logged and turned into a null result.
                return null;
            }
        }      

        /// <summary>
        /// Tries every queued cmdlet and returns false if any was blocked by management mode or
        /// threw, without stopping at the first failure.
        /// </summary>
        public bool Execute()
        {
            var result = true;
            foreach (string commandlet in cmdletprop.Keys)
            {
                // When the tenant's management mode is off for this cmdlet's sequence ids, the
                // cmdlet is not run and the overall result becomes false.
                if (cmdletSequenceIdLink.ContainsKey(commandlet) && !GeneralHelpers.IsManagementModeEnabled(tenantId, cmdletSequenceIdLink[commandlet]))
                    {
                        result = false;
                        continue;
                    }
                
                // Identity and ErrorAction join the queued parameters only now, at run time.
                cmdletprop[commandlet].Add(requiredParam);
                try
                {
                    exchClient.Execute(commandlet, cmdletprop[commandlet]);
                    ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(cmdletSequenceIdLink[commandlet]);
                }
                catch (Operations.Outlook.OutlookClientException ex)
                {
                    // Outlook client exceptions are reported as 'restApi' errors; all other
                    // exceptions are reported as 'powershell' errors.
                    result = false;
                    GeneralHelpers.UpdateExectutionError(ex, cmdletSequenceIdLink[commandlet], "restApi");
                }
                catch (Exception e)
                {
                    result = false;
                    GeneralHelpers.UpdateExectutionError(e, cmdletSequenceIdLink[commandlet], "powershell");
                }
            }
            // The client is released after the loop, whatever the outcome of each cmdlet.
            exchClient.Dispose();
            return result;
        }
       
    }
}
