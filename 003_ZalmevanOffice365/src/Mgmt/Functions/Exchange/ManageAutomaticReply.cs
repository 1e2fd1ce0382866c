/*
 * Queues out-of-office changes for one Exchange Online mailbox and runs them as PowerShell cmdlets
 * through an ExchangeClient bound to the tenant. The Enable, Schedule, Disable, decline and
 * calendar methods build a property map and hand it on. Parameters then accumulate in cmdletprop
 * under the cmdlet's name, and cmdletSequenceIdLink ties that name to its sequence ids. Nothing is
 * sent until Execute, which adds the shared required parameters, checks the tenant's management
 * mode per cmdlet, runs each one and reports success or error against its sequence ids. Get reads
 * the current configuration separately and fills in the mailbox's SMTP address and GUID.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange;
using Zalmevan.Office365.Exchange.Data;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Mgmt.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Mgmt.Functions.Exchange
{
    public class ManageAutomaticReply: IManagementFunction<MailboxAutoReplyConfiguration>
    {
        /// <summary>
        /// Set only by the MailBoxManagement constructor; Get uses it, when present, instead of
        /// building a new MailBoxManagement.
        /// </summary>
        private MailBoxManagement mailboxManagement;
        public ExchangeClient exchClient;
        public int tenantId;
        public string mailBoxUPN;
        public long RecipientTypeDetail;
        /// <summary>
        /// Maps a cmdlet name to its sequence ids; Execute uses it to check management mode and to
        /// report success or failure for that cmdlet.
        /// </summary>
        private Dictionary<string, List<string>> cmdletSequenceIdLink;
        /// <summary>
        /// Name of the cmdlet most recently queued; UpdateProperties and RemoveCalendarEvents
        /// overwrite it before adding parameters.
        /// </summary>
        public string cmdlet;
        public MailboxAutoReplyConfiguration objectToUpdate { get; set; }
        public MailboxAutoReplyConfiguration targetObject { get; set; }
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }
        public Dictionary<string, string> outputParams { get; set; }
        public bool isObjectToBeAdded { get; set; }
        /// <summary>
        /// Parameters added to every queued cmdlet at Execute time: ErrorAction=Stop always, and
        /// Identity only when a mailbox UPN was given.
        /// </summary>
        public Dictionary<string, object> requiredParam { get; set; }
        //<COMMANDLET_NAME,<PARAM,VALUE>>
        public Dictionary<string, Dictionary<string, object>> cmdletprop { get; set; }


        public ManageAutomaticReply(int tenantId)
        {
            Initialize(tenantId);
        }

        public ManageAutomaticReply(int tenantId, string mailBoxUPN)
        {
            Initialize(tenantId, mailBoxUPN);
        }

        /// <summary>
        /// The user's userId serves as the mailbox identity.
        /// </summary>
        public ManageAutomaticReply(UserManagement userManagement)
        {
            Initialize(userManagement.tenantId, userManagement.userId);
        }

        /// <summary>
        /// Without a mailbox, no Identity is set, so queued cmdlets carry ErrorAction alone.
        /// </summary>
        public ManageAutomaticReply(TenantMgmt tenantInfo)
        {
            Initialize(tenantInfo.tenantId);
        }

        public ManageAutomaticReply(TenantMgmt tenantInfo, string mailBoxUPN, long RecipientTypeDetails = 0)
        {
            Initialize(tenantInfo.tenantId, mailBoxUPN, RecipientTypeDetails);
        }
        public ManageAutomaticReply(MailBoxManagement mailbox)
        {
            mailboxManagement = mailbox;
            Initialize(mailbox.tenantId, mailbox.mailBoxUPN, mailbox.RecipientTypeDetail);
        }
        /// <summary>
        /// Every constructor ends here, so each instance starts with a fresh client, empty
        /// parameter maps and an empty sequence link table. RecipientTypeDetail is stored only when
        /// a UPN is given, and Get later passes it to MailBoxManagement.
        /// </summary>
        public void Initialize(int tenantId, string mailBoxUPN = null, long RecipientTypeDetails = 0)
        {
            this.tenantId = tenantId;
            this.exchClient = new ExchangeClient(tenantId);
            this.objectToUpdate = new MailboxAutoReplyConfiguration();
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
        /// Keys arrive in lowercased 'o365.mailboxautoreplyconfiguration:...' form. They first pass
        /// through UpdateExchangeProperties, then each is resolved with GetPropertyName and queued
        /// under Set-MailboxAutoReplyConfiguration.
        /// </summary>
        public void UpdateProperties(Dictionary<string, object> toUpdate)
        {
            cmdlet = "Set-MailboxAutoReplyConfiguration";
            // Registers the cmdlet's sequence ids so that Execute can check management mode and
            // report results for it.
            Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            toUpdate = GeneralHelpers.UpdateExchangeProperties(toUpdate, this);
         
            foreach (KeyValuePair<string, object> change in toUpdate)
            {
                
                try
                {
                   var attrName = ManagementObjectManager.GetPropertyName<MailboxAutoReplyConfiguration>(change.Key);
                    Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, attrName, change.Value);
                }
                catch (Exception ex)
                {
                    // A key that fails is logged and skipped, and the remaining keys are still
                    // queued.
                    Log.Exception(ex, $"{change.Key} {change.Value}", true);
                }

            }
        }

        /// <summary>
        /// The start and end times come from targetObject when one is set and are null otherwise.
        /// </summary>
        public void EnableAutomaticReply(string internalMessage, int externalAudience, string externalMessage)
        {
            UpdateAutomaticReply((int)AutoReplyStateEnum.Enabled, targetObject?.StartTime, targetObject?.EndTime, internalMessage, externalAudience, externalMessage);
        }

        public void ScheduleAutomaticReply(DateTime startTime, DateTime endTime, string internalMessage, int externalAudience, string externalMessage)
        {
            UpdateAutomaticReply((int)AutoReplyStateEnum.Scheduled, startTime, endTime, internalMessage, externalAudience, externalMessage);
        }

        /// <summary>
        /// Only the state becomes Disabled. The times, messages and audience are copied from
        /// targetObject, or are null if none is set.
        /// </summary>
        public void DisableAutomaticReply()
        {
            UpdateAutomaticReply((int)AutoReplyStateEnum.Disabled, targetObject?.StartTime, targetObject?.EndTime, targetObject?.InternalMessage, targetObject?.ExternalAudience, targetObject?.ExternalMessage);
        }

        /// <summary>
        /// Replaces any previous propertiesToBeUpdated with a fresh map whose keys use the
        /// lowercased 'O365.Type:Property' form that UpdateProperties resolves.
        /// </summary>
        public void UpdateAutomaticReply(int autoReplyState, DateTime? startTime, DateTime? endTime, string internalMessage, int? externalAudience, string externalMessage)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.MailboxAutoReplyConfiguration:AutoReplyState".ToLower(), autoReplyState);
            propertiesToBeUpdated.Add("O365.MailboxAutoReplyConfiguration:StartTime".ToLower(), startTime);
            propertiesToBeUpdated.Add("O365.MailboxAutoReplyConfiguration:EndTime".ToLower(), endTime);
            propertiesToBeUpdated.Add("O365.MailboxAutoReplyConfiguration:InternalMessage".ToLower(), internalMessage);
            propertiesToBeUpdated.Add("O365.MailboxAutoReplyConfiguration:ExternalAudience".ToLower(), externalAudience);
            propertiesToBeUpdated.Add("O365.MailboxAutoReplyConfiguration:ExternalMessage".ToLower(), externalMessage);
            UpdateProperties(propertiesToBeUpdated);
        }

        /// <summary>
        /// The reply is always scheduled. DeclineAcceptedMeeting feeds both the
        /// DeclineAllEventsForScheduledOOF and DeclineEventsForScheduledOOF keys, while
        /// DeclineMeetingInFuture feeds AutoDeclineFutureRequestsWhenOOF.
        /// </summary>
        public void AutomaticDeclineMeeting(DateTime? startTime, DateTime? endTime, bool DeclineMeetingInFuture, bool DeclineAcceptedMeeting, string DeclineMeetingMessage, string internalMessage, int externalAudience, string externalMessage)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.MailboxAutoReplyConfiguration:AutoReplyState".ToLower(), (int)AutoReplyStateEnum.Scheduled);
            propertiesToBeUpdated.Add("O365.MailboxAutoReplyConfiguration:StartTime".ToLower(), startTime);
            propertiesToBeUpdated.Add("O365.MailboxAutoReplyConfiguration:EndTime".ToLower(), endTime);
            propertiesToBeUpdated.Add("O365.MailboxAutoReplyConfiguration:DeclineAllEventsForScheduledOOF".ToLower(), DeclineAcceptedMeeting);
            propertiesToBeUpdated.Add("O365.MailboxAutoReplyConfiguration:DeclineEventsForScheduledOOF".ToLower(), DeclineAcceptedMeeting);
            propertiesToBeUpdated.Add("O365.MailboxAutoReplyConfiguration:AutoDeclineFutureRequestsWhenOOF".ToLower(), DeclineMeetingInFuture);
            propertiesToBeUpdated.Add("O365.MailboxAutoReplyConfiguration:DeclineMeetingMessage".ToLower(), DeclineMeetingMessage);
            propertiesToBeUpdated.Add("O365.MailboxAutoReplyConfiguration:InternalMessage".ToLower(), internalMessage);
            propertiesToBeUpdated.Add("O365.MailboxAutoReplyConfiguration:ExternalAudience".ToLower(), externalAudience);
            propertiesToBeUpdated.Add("O365.MailboxAutoReplyConfiguration:ExternalMessage".ToLower(), externalMessage);
            UpdateProperties(propertiesToBeUpdated);
        }

        /// <summary>
        /// Queues Remove-CalendarEvents using plain parameter names. These go straight to
        /// AddRequiredParams, without the GetPropertyName lookup that
        /// Set-MailboxAutoReplyConfiguration keys go through.
        /// </summary>
        public void RemoveCalendarEvents()
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            cmdlet = "Remove-CalendarEvents";
            Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            propertiesToBeUpdated.Add("CancelOrganizedMeetings", true);
            propertiesToBeUpdated.Add("QueryWindowInDays", 1825);
            foreach (KeyValuePair<string, object> change in propertiesToBeUpdated)
            {
                Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, change.Key, change.Value);
            }
        }

        public MailboxAutoReplyConfiguration Get()
        {
            try
            {
                var param = new Dictionary<string, object>();
                param.Add("Identity", mailBoxUPN);
                // Only the first returned object is parsed; an empty result throws, and the catch
                // turns that into a null return.
                var result = exchClient.Execute("Get-MailboxAutoReplyConfiguration", param);
                var mailboxAutoReplyConfiguration = PowerShellDataParser.ProcessObject<MailboxAutoReplyConfiguration>(PropertyDescriptorCollectionCache.Get(typeof(Zalmevan.Office365.Exchange.PersistentObjects.MailboxAutoReplyConfiguration)), result[0], false);
                // The SMTP address and GUID are filled from the mailbox itself: the MailBoxManagement
                // given to the constructor, or with any other constructor one made here on this
                // tenant and mailbox.
                var mailboxSource = mailboxManagement ?? new MailBoxManagement(tenantId, mailBoxUPN, RecipientTypeDetail);
                var mailbox = mailboxSource.Get();
                mailboxAutoReplyConfiguration.PrimarySmtpAddress = mailbox.PrimarySmtpAddress;
                mailboxAutoReplyConfiguration.MailboxGuid = mailbox.Guid;
                // Disposes the mailbox source's client, including the client of a
                // MailBoxManagement that was passed to the constructor.
                mailboxSource.exchClient.Dispose();
                return mailboxAutoReplyConfiguration;
            }
            catch (Exception e)
            {
                // Any failure in either cmdlet call or in parsing is logged and returned as null
                // rather than thrown.
                Log.Exception(e);
                return null;
            }
        }

        /// <summary>
        /// Runs each queued cmdlet once. It returns true only if every cmdlet was allowed by
        /// management mode and ran without error; a failure in one cmdlet does not stop the rest.
        /// </summary>
        public bool Execute()
        {
            var result = true;
            foreach (string commandlet in cmdletprop.Keys)
            {
                // A cmdlet whose sequence ids are not enabled for management on this tenant is
                // skipped and counts as a failure.
                if (cmdletSequenceIdLink.ContainsKey(commandlet) && !GeneralHelpers.IsManagementModeEnabled(tenantId, cmdletSequenceIdLink[commandlet]))
                {
                    result = false;
                    continue;
                }
                // The shared Identity and ErrorAction parameters are added here, just before the
                // run, not when the cmdlet is queued.
                cmdletprop[commandlet].Add(requiredParam);
                if (commandlet == "Remove-CalendarEvents")
                {
                    // Remove-CalendarEvents therefore runs without the ErrorAction parameter added
                    // just above.
                    cmdletprop[commandlet].Remove("ErrorAction");
                }
                
                try
                {
                    exchClient.Execute(commandlet, cmdletprop[commandlet]);
                    ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(cmdletSequenceIdLink[commandlet]);
                }
                catch (Operations.Outlook.OutlookClientException ex)
                {
                    // Outlook client errors are recorded under 'restApi', while any other
                    // exception is recorded under 'powershell' below.
                    result = false;
                    GeneralHelpers.UpdateExectutionError(ex, cmdletSequenceIdLink[commandlet], "restApi");
                }
                catch (Exception e)
                {
                    result = false;
                    GeneralHelpers.UpdateExectutionError(e, cmdletSequenceIdLink[commandlet], "powershell");
                }
            }
            // The instance's client is disposed once every queued cmdlet has been tried.
            exchClient.Dispose();
            return result;
        }
    }
}
