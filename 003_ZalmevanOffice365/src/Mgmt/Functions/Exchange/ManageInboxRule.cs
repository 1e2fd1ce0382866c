/*
 * Builds Exchange PowerShell inbox-rule commands for one tenant and runs them in a batch. Each
 * constructor fixes either a mailbox or a rule identity in requiredParam. The Create, Modify,
 * Disable, Enable and Remove methods each record a cmdlet name with its parameters in cmdletprop
 * and register sequence ids for it in cmdletSequenceIdLink. Execute then runs every recorded
 * cmdlet through exchClient, reports success or error against those ids, and disposes the client.
 * Get and GetAll query rules directly, and RemoveAllInboxRule combines GetAll with one Execute per
 * rule.
 */
using System;
using System.Management.Automation;
using Zalmevan.Office365.Mgmt.Utils;
using Zalmevan.Office365.Mgmt.ManagementObjects;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using System.Collections.Generic;
using Zalmevan.Office365.Exchange;
using Zalmevan.Office365.Operations.Outlook;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using CoreHelpers = Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers;
using MgmtHelpers = Zalmevan.Office365.Mgmt.Utils.GeneralHelpers;

namespace Zalmevan.Office365.Mgmt.Functions.Exchange
{
    public class ManageInboxRule : IManagementFunction<InboxRule>
    {
        public int tenantId;
        public string mailboxUpn;
        public string identity;
        /// <summary>
        /// Receives the values of every condition, action and exception key through property
        /// descriptors.
        /// </summary>
        public InboxRule objectToUpdate { get; set; }
        public InboxRule targetObject { get; set; }
        public bool isObjectToBeAdded { get; set; }
        public Dictionary<String, object> propertiesToBeUpdated { get; set; }
        public Dictionary<String, object> requiredParam { get; set; }
        /// <summary>
        /// Keyed by cmdlet name, so each cmdlet appears once per batch with a single parameter set.
        /// </summary>
        public Dictionary<String, Dictionary<String, object>> cmdletprop { get; set; }
        public String cmdlet = null;
        public ExchangeClient exchClient;
        /// <summary>
        /// Maps each cmdlet name to the sequence ids that Execute uses for the management-mode
        /// check and for status reporting.
        /// </summary>
        private Dictionary<String, List<string>> cmdletSequenceIdLink;
        /// <summary>
        /// Mailbox-scoped instance: the GUID's string form becomes the Mailbox parameter and leaves
        /// identity null, so Get would send a null Identity.
        /// </summary>
        public ManageInboxRule(int tenantId, Guid mailboxUpn)
        {
            Initialize(tenantId, mailboxUpn.ToString());
        }

        /// <summary>
        /// Rule-scoped instance: mailboxUpn stays null, so GetAll and RemoveAllInboxRule would send
        /// a null Mailbox.
        /// </summary>
        public ManageInboxRule(int tenantId, string ruleIdentity)
        {
            Initialize(tenantId, null, ruleIdentity);
        }

        public ManageInboxRule(TenantMgmt tenantInfo, Guid mailboxUpn)
        {
            Initialize(tenantInfo.tenantId, mailboxUpn.ToString());
        }

        public ManageInboxRule(TenantMgmt tenantInfo, string ruleIdentity)
        {
            Initialize(tenantInfo.tenantId, null, ruleIdentity);
        }

        /// <summary>
        /// Creates a new client and empty collections; Mailbox and Identity are each added only
        /// when non-null, while ErrorAction is always added.
        /// </summary>
        private void Initialize(int tenantId, string mailboxUpn = null, string ruleIdentity = null)
        {
            this.tenantId = tenantId;
            exchClient = new ExchangeClient(tenantId, ExchangeClientType.Default, false, false);
            objectToUpdate = new InboxRule();
            propertiesToBeUpdated = new Dictionary<string, object>();
            requiredParam = new Dictionary<string, object>();

            if (mailboxUpn != null)
            {
                this.mailboxUpn = mailboxUpn;
                requiredParam.Add("Mailbox", mailboxUpn);
            }
            if (ruleIdentity != null)
            {
                this.identity = ruleIdentity;
                requiredParam.Add("Identity", ruleIdentity);
            }

            // With ErrorAction Stop, cmdlet errors become exceptions that Execute's catch blocks
            // turn into a false status.
            requiredParam.Add("ErrorAction", "Stop");

            cmdletprop = new Dictionary<string, Dictionary<string, object>>();
            cmdletSequenceIdLink = new Dictionary<String, List<string>>();
        }

        /// <summary>
        /// This operation performs the action specified by the ExchangePowerShell cmdlet <b>New-InboxRule</b>
        /// https://docs.microsoft.com/en-us/powershell/module/exchange/new-inboxrule?view=exchange-ps
        /// </summary>
        public void CreateInboxRule(Dictionary<string, object> conditions, Dictionary<string, object> actions, String name, Dictionary<string, object> exception = null, bool stopProcessingMoreRules = false)
        {
            // Only this method sets the flag; Modify leaves it at its default false.
            this.isObjectToBeAdded = true;
            this.cmdlet = "New-InboxRule";
            this.InboxRule(cmdlet, conditions, actions, name, exception, stopProcessingMoreRules);
        }

        /// <summary>
        /// This operation performs the action specified by the ExchangePowerShell cmdlet <b>Set-InboxRule</b>
        /// https://docs.microsoft.com/en-us/powershell/module/exchange/set-inboxrule?view=exchange-ps
        /// </summary>
        public void ModifyInboxRule(Dictionary<string, object> conditions, Dictionary<string, object> actions, String name = null)
        {
            this.cmdlet = "Set-InboxRule";
            this.InboxRule(cmdlet, conditions, actions, name, null, false);
        }

        /// <summary>
        /// Shared by Create and Modify, which differ only in the cmdlet name and in whether a name,
        /// exceptions and the stop flag are passed.
        /// </summary>
        private void InboxRule(string cmdlet, Dictionary<string, object> conditions,
            Dictionary<string, object> actions, String name = null, Dictionary<string, object> exception = null, bool stopProcessingMoreRules = false)
        {
            // Registers this cmdlet's sequence ids in cmdletSequenceIdLink, which Execute reads
            // when it checks management mode and reports results.
            CoreHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            // Every key in conditions, actions and exception must name an InboxRule property; an
            // unknown key makes the indexer return null and SetValue throw.
            var properties = PropertyDescriptorCollectionCache.Get(typeof(InboxRule));

            // When name is null, no Name parameter is recorded.
            if (name != null)
                CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Name", name);

            // Each condition is applied in two places: on objectToUpdate and as a parameter of the
            // pending cmdlet.
            foreach (KeyValuePair<string, object> condition in conditions)
            {
                properties[condition.Key].SetValue(objectToUpdate, condition.Value);
                CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, condition.Key, condition.Value);
            }


            foreach (KeyValuePair<string, object> action in actions)
            {
                properties[action.Key].SetValue(objectToUpdate, action.Value);
                CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, action.Key, action.Value);
            }

            // ModifyInboxRule always passes null here, so only CreateInboxRule records exception
            // entries.
            if (exception != null)
            {
                foreach (KeyValuePair<string, object> action in exception)
                {
                    properties[action.Key].SetValue(objectToUpdate, action.Value);
                    CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, action.Key, action.Value);
                }
            }
        }

        /// <summary>
        /// This operation performs the action specified by the ExchangePowerShell cmdlet <b>Disable-InboxRule</b>
        /// https://docs.microsoft.com/en-us/powershell/module/exchange/disable-inboxrule?view=exchange-ps
        /// </summary>
        public void DisableInboxRule()
        {
            this.cmdlet = "Disable-InboxRule";
            CoreHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            // Confirm set to false suppresses PowerShell's confirmation prompt, which an
            // unattended run could not answer.
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
        }

        /// <summary>
        /// This operation performs the action specified by the ExchangePowerShell cmdlet <b>Enable-InboxRule</b>
        /// https://docs.microsoft.com/en-us/powershell/module/exchange/enable-inboxrule?view=exchange-ps
        /// </summary>
        public void EnableInboxRule()
        {
            this.cmdlet = "Enable-InboxRule";
            CoreHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            // Records the cmdlet with no parameter of its own; the target comes from requiredParam
            // at Execute.
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, null, null);
        }

        /// <summary>
        /// This operation performs the action specified by the ExchangePowerShell cmdlet <b>Remove-InboxRule</b> 
        /// </summary>
        public void RemoveInboxRule()
        {
            this.cmdlet = "Remove-InboxRule";
            CoreHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, null, null);
        }

        /// <summary>
        /// This operation performs the action specified by the ExchangePowerShell cmdlet <b>Remove-InboxRule</b> 
        /// </summary>
        public void RemoveAllInboxRule()
        {
            // Uses the same cmdlet key as RemoveInboxRule, so a queued single removal shares this
            // key and its parameter set.
            this.cmdlet = "Remove-InboxRule";
            CoreHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            // Rules are listed by Mailbox, so this needs the mailbox constructor; an empty result
            // removes nothing and never calls Execute.
            var getAllInboxrule = this.GetAll();
            var clientDisposed = false;
            foreach (var rule in getAllInboxrule)
            {
                // Execute disposes exchClient at its end, so each later rule gets a new client.
                if (clientDisposed)
                    exchClient = new ExchangeClient(tenantId, ExchangeClientType.Default, false, false);
                // Start each rule from a fresh parameter set, since Execute merges the required
                // parameters into it.
                cmdletprop.Remove(cmdlet);
                CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Identity", rule.RuleIdentity);
                // Execute runs every cmdlet in cmdletprop, not only this removal, so anything
                // queued earlier runs again on each pass.
                this.Execute();
                clientDisposed = true;
            }
        }
        /// <summary>
        /// This operation performs the action specified by the ExchangePowerShell cmdlet <b>Get-InboxRule</b> 
        /// https://docs.microsoft.com/en-us/powershell/module/exchange/get-inboxrule?view=exchange-ps
        /// </summary>
        public InboxRule Get()
        {
            // A new dictionary is built here, so requiredParam and any queued cmdlet parameters
            // are not sent with the query.
            var reqParam = new Dictionary<string, object>();
            reqParam.Add("Identity", this.identity);
            var result = exchClient.Execute("Get-InboxRule", reqParam);

            // Only the first returned object is converted, and an empty result makes the index
            // throw.
            var policy = result[0].PsObjectToCSObject<InboxRule>(true);

            return policy;
        }

        /// <summary>
        /// This operation performs the action specified by the ExchangePowerShell cmdlet <b>Get-InboxRule</b> 
        /// https://docs.microsoft.com/en-us/powershell/module/exchange/get-inboxrule?view=exchange-ps
        /// </summary>
        public List<InboxRule> GetAll()
        {
            var reqParam = new Dictionary<string, object>();
            reqParam.Add("Mailbox", this.mailboxUpn);
            // Runs at once on exchClient; because Execute disposes that client, queries need to
            // come before Execute.
            var result = exchClient.Execute("Get-InboxRule", reqParam);

            List<InboxRule> inboxrules = new List<InboxRule>();
            // Each returned PowerShell object is converted separately; an empty result gives an
            // empty list.
            foreach (var inboxr in result)
            {
                inboxrules.Add(inboxr.PsObjectToCSObject<InboxRule>(true));
            }

            return inboxrules;
        }

        private void AddRequiredParams(Dictionary<String, Dictionary<String, object>> cmdletprop, string cmdlet, string param, object value)
        {
            if (cmdletprop.ContainsKey(cmdlet) == false)
            {
                cmdletprop[cmdlet] = param != null ? new Dictionary<string, object>() { { param, value } } : new Dictionary<string, object>();
            }
            else cmdletprop[cmdlet][param] = value;
        }

        public bool Execute()
        {
            var executionStatus = true;

            // if exceptions were thrown, executionStatus would become false
            foreach (var item in cmdletprop.Keys)
            {
                // A cmdlet with linked sequence ids whose management-mode check fails is skipped
                // with no call and no error report, but the batch still returns false.
                if (cmdletSequenceIdLink.ContainsKey(item) && !MgmtHelpers.IsManagementModeEnabled(this.tenantId, cmdletSequenceIdLink[item]))
                {
                    executionStatus = false;
                    continue;
                }
                // requiredParam holds the Mailbox or Identity chosen at construction plus
                // ErrorAction, so every cmdlet in the batch targets the same object.
                cmdletprop[item].Add(requiredParam);

                try
                {
                    this.exchClient.Execute(item, cmdletprop[item]);
                    // The null-conditional call means success is reported only when a management
                    // task context is current.
                    ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(cmdletSequenceIdLink[item], null);
                }
                catch (OutlookClientException ex)
                {
                    executionStatus = false;
                    // Exceptions from the Outlook client are tagged "restApi", and all other
                    // exceptions are tagged "powershell".
                    MgmtHelpers.UpdateExectutionError(ex, cmdletSequenceIdLink[item], "restApi");
                }
                catch (Exception ex)
                {
                    executionStatus = false;
                    MgmtHelpers.UpdateExectutionError(ex, cmdletSequenceIdLink[item], "powershell");
                }
            }

            // The client is disposed once after the whole batch, whether or not any cmdlet failed
            // or was skipped.
            exchClient.Dispose();
            // Returns true only if every cmdlet ran without being skipped or throwing; for
            // example, one skipped Disable-InboxRule and one successful Set-InboxRule give false.
            return executionStatus;
        }
    }
}
