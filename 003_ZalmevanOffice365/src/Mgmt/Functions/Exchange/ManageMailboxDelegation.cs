/*
 * Manages Exchange Online mailbox delegation: FullAccess through Add/Remove-MailboxPermission and
 * SendAs through Add/Remove-RecipientPermission. Commands are staged first and run later. The Add
 * and Remove methods only stage work: they resolve members, register a sequence id per member and
 * append the members to cmdletprop. Execute then runs one cmdlet call per member and reports
 * success, warnings or errors for each. The Update, copy, remove-all and add-to-all methods read
 * current permissions through the Exchange client and turn trustee SIDs into user or group Guids.
 * They queue nested management functions through FunctionManager, which Execute runs when it
 * reaches the "Get-MultiSequence" entry. The expected order is construct, call one or more staging
 * methods, then call Execute once, since Execute disposes the client.
 */
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using Zalmevan.Office365.Mgmt.Utils;
using System.Security.AccessControl;
using System.Xml.Linq;
using Zalmevan.Office365.Exchange;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using NHibernate.Criterion;
using Zalmevan.Common.Extensions;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;
using System;
using Quartz;
using System.Linq;
using System.Text.RegularExpressions;
using GeneralHelpers = Zalmevan.Office365.Mgmt.Utils.GeneralHelpers;
using CoreHelpers = Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers;


namespace Zalmevan.Office365.Mgmt.Functions.Exchange
{
    /// <summary>
    /// Management function for one tenant and, when a UPN is supplied, one mailbox. All state lives
    /// in per-instance dictionaries, so one instance covers one staging-and-Execute round.
    /// </summary>
    public class ManageMailboxDelegation : IManagementFunction<Mailbox>
    {
        /// <summary>
        /// Only the MailBoxManagement constructor sets this, and Get reads it. With any other
        /// constructor, Get and the message fallbacks that call it need a target object instead.
        /// </summary>
        private MailBoxManagement mailboxManagement;
        /// <summary>
        /// Created in Initialize for the tenant. The permission queries and Execute use it, and
        /// Execute disposes it at the end.
        /// </summary>
        public Office365.Exchange.ExchangeClient exchClient;
        public int tenantId;
        public string mailBoxUPN;
        /// <summary>
        /// Copied into the nested source data under o365.mailbox:recipienttypedetails, so that the
        /// queued functions can rebuild this mailbox's context.
        /// </summary>
        public long RecipientTypeDetail;
        public Mailbox objectToUpdate  { get; set; }
        /// <summary>
        /// Set from outside this file. Its PrimarySmtpAddress is only used inside execution and
        /// error messages, and a null value just leaves that part of the text empty.
        /// </summary>
        public Mailbox targetObject  { get; set; }
        public Dictionary<string, object> propertiesToBeUpdated  { get; set; }
        public Dictionary<string, string> outputParams  { get; set; }
        public bool isObjectToBeAdded  { get; set; }
        /// <summary>
        /// When true, Execute forwards warnings from each successful cmdlet call to that member's
        /// sequence id. When false, the warning stream is left untouched.
        /// </summary>
        public bool warningMessage  { get; set; } = true;

        /// <summary>
        /// No UPN is given, so requiredParam holds only ErrorAction. Any cmdlet run later carries
        /// no Identity.
        /// </summary>
        public ManageMailboxDelegation(int tenantId)
        {
            Initialize(tenantId);
        }
        public ManageMailboxDelegation(int tenantId, string mailBoxUPN)
        {
            Initialize(tenantId, mailBoxUPN);
        }
        /// <summary>
        /// The user's userId is passed as the mailbox identity, so it must be a value Exchange
        /// accepts as -Identity.
        /// </summary>
        public ManageMailboxDelegation(UserManagement userManagement)
        {
            Initialize(userManagement.tenantId, userManagement.userId);
        }
        public ManageMailboxDelegation(TenantMgmt tenantInfo)
        {
            Initialize(tenantInfo.tenantId);
        }
        /// <summary>
        /// RecipientTypeDetails defaults to 0 when the caller does not know it; it is only passed
        /// on into nested source data.
        /// </summary>
        public ManageMailboxDelegation(TenantMgmt tenantInfo, string mailBoxUPN, long RecipientTypeDetails = 0)
        {
            Initialize(tenantInfo.tenantId, mailBoxUPN, RecipientTypeDetails);
        }

        /// <summary>
        /// Parameters merged into every real cmdlet call in Execute: Identity (only when a UPN was
        /// given) and ErrorAction=Stop.
        /// </summary>
        public Dictionary<string, object> requiredParam  { get; set; }
        /// <summary>
        /// Maps a cmdlet name to its parameter set. It also holds two marker keys,
        /// "Get-MultiSequence" and "Error", which Execute recognises by key alone; the values
        /// stored under them are never read here.
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> cmdletprop  { get; set; }

        /// <summary>
        /// Maps a cmdlet name to the sequence ids of its members. Execute indexes this list with
        /// the same position as the member list, so both must stay in step.
        /// </summary>
        private Dictionary<string, List<string>> cmdletSequenceIdLink;
        private FunctionManager functionManager;
        /// <summary>
        /// Rebuilt by each method that queues nested functions; it holds only the tenant id under
        /// o365.tenant:id.
        /// </summary>
        private Dictionary<string, object> tenantData;

        /// <summary>
        /// Passes only the function's name along with the data. Per the note in Execute, the call
        /// is queued and runs in FunctionManager.FinalExecute.
        /// </summary>
        private void triggerFunctionMangerExecute(ManagementFunctionInfo functionInfo, Dictionary<string, object> sourceData, Dictionary<string, object> toUpdate)
        {
            functionManager.Execute(functionInfo.functionName, sourceData, toUpdate);
        }

        /// <summary>
        /// Keeps the MailBoxManagement so Get can load the mailbox later, and takes tenant, UPN and
        /// recipient type from it.
        /// </summary>
        public ManageMailboxDelegation(MailBoxManagement mailbox)
        {
            mailboxManagement = mailbox;
            Initialize(mailbox.tenantId, mailbox.mailBoxUPN, mailbox.RecipientTypeDetail);
        }

        /// <summary>
        /// Resets every collection. Running it again on the same instance would drop any staged
        /// cmdlets and queued sequence links.
        /// </summary>
        void Initialize(int tenantId, string? mailBoxUPN = null, long RecipientTypeDetails = 0)
        {
            this.tenantId = tenantId;
            exchClient = new Office365.Exchange.ExchangeClient(tenantId);
            objectToUpdate = new Mailbox();
            functionManager = new FunctionManager();
            propertiesToBeUpdated = new Dictionary<string, object>();
            requiredParam = new Dictionary<string, object>();
            // Identity and the cached UPN are set only together. Without a UPN, mailBoxUPN stays
            // null and the query helpers receive a null Identity.
            if (mailBoxUPN != null)
            {
                requiredParam.Add("Identity", mailBoxUPN);
                this.mailBoxUPN = mailBoxUPN;
                this.RecipientTypeDetail = RecipientTypeDetails;
            }
            // PowerShell's ErrorAction Stop turns non-terminating cmdlet errors into exceptions,
            // so the per-member catch blocks in Execute see each failure.
            requiredParam.Add("ErrorAction", "Stop");
            cmdletprop = new Dictionary<string, Dictionary<string, object>>();
            cmdletSequenceIdLink = new Dictionary<string, List<string>>();
        }
        /// <summary>
        /// Shared across the staging methods and holding the name last staged. Each method sets it
        /// before use, so its earlier value does not matter.
        /// </summary>
        public string cmdlet;
        /// <summary>
        /// Stages FullAccess grants on this mailbox; nothing reaches Exchange until Execute.
        /// Calling it again for the same mailbox appends to the same User list instead of creating
        /// a second command.
        /// </summary>
        public void AddFullAccess(List<string> UserList)
        {
            // Converts the incoming identifiers into the form used for the separate per-member
            // commands. The resulting list is what gets registered and later run.
            UserList = GeneralHelpers.GetRecipientListforSeperateCmd(tenantId, UserList);
            cmdlet = "Add-MailboxPermission";
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "AccessRights", "FullAccess");
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "InheritanceType", "All");
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
            // Registers one sequence id per member under o365.mailbox:userlist together with the
            // report text. For the mailbox name it prefers the target's SMTP address and otherwise
            // calls Get, which needs mailboxManagement.
            cmdletSequenceIdLink = Office365.Mgmt.Utils.GeneralHelpers.UpdateMemberSequenceId(cmdlet, new Dictionary<string, List<string>> { { "o365.mailbox:userlist", UserList } }, "Added FullAccess Permission for the '" + (targetObject?.PrimarySmtpAddress ?? Get()?.DisplayName) + "' .See below for List of Members.", cmdletSequenceIdLink, tenantId, true);
            // The else branch indexes cmdletprop[cmdlet] directly, so it relies on the
            // AddRequiredParams calls above having created the entry.
            if (cmdletprop.ContainsKey(cmdlet) && cmdletprop[cmdlet].ContainsKey("User"))
                ((List<string>)cmdletprop[cmdlet]["User"]).AddRange(UserList.Select(x => x.ToString()));
            else
                cmdletprop[cmdlet]["User"] = UserList;
        }
        /// <summary>
        /// Mirror of AddFullAccess for Remove-MailboxPermission, with the same parameters, the same
        /// accumulation of the User list and the same sequence registration.
        /// </summary>
        public void RemoveFullAccess(List<string> UserList)
        {
            UserList = GeneralHelpers.GetRecipientListforSeperateCmd(tenantId, UserList);
            cmdlet = "Remove-MailboxPermission";
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "AccessRights", "FullAccess");
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "InheritanceType", "All");
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
            cmdletSequenceIdLink = Office365.Mgmt.Utils.GeneralHelpers.UpdateMemberSequenceId(cmdlet, new Dictionary<string, List<string>> { { "o365.mailbox:userlist", UserList } }, "Removed FullAccess Permission for the '" + (targetObject?.PrimarySmtpAddress ?? Get()?.DisplayName) + "' .See below for List of Members.", cmdletSequenceIdLink, tenantId, true);
            if (cmdletprop.ContainsKey(cmdlet) && cmdletprop[cmdlet].ContainsKey("User"))
                ((List<string>)cmdletprop[cmdlet]["User"]).AddRange(UserList.Select(x => x.ToString()));
            else
                cmdletprop[cmdlet]["User"] = UserList;
        }
        /// <summary>
        /// Replaces the whole FullAccess set with UserList. It queues removal of every current
        /// holder and then queues addition of the list. Example: current {A,B}, list [B,C] →
        /// RemoveFullAccess(A,B) then AddFullAccess(B,C), so B is removed and granted again.
        /// </summary>
        public void UpdateFullAccess(List<string> UserList)
        {
            // Current FullAccess holders, as user or group Guids. A failed query yields an empty
            // set, and then nobody is removed.
            HashSet<string> EntraIdUserorGroupGuid = GetMailboxPermission(mailBoxUPN, "Get-MailboxPermission");
            tenantData = new Dictionary<string, object> { { "o365.tenant:id", tenantId } };
            // Nested functions expect the mailbox record under mailboxmanagement_0, with the
            // tenant nested under tenantmgmt_0. This shape lets FunctionManager rebuild a
            // ManageMailboxDelegation for the same mailbox.
            Dictionary<string, object> mailboxData = new Dictionary<string, object> { { "tenantmgmt_0", tenantData }, { "o365.mailbox:guid", mailBoxUPN }, { "o365.mailbox:recipienttypedetails",RecipientTypeDetail } };
            Dictionary<string, object> sourceData = new Dictionary<string, object> { { "mailboxmanagement_0", mailboxData } };
            // A current ManagementTaskContext is required here: with none, the cast of the null
            // result throws InvalidOperationException.
            int sequenceId = (int)ManagementTaskContext.GetCurrentContext()?.sequenceId;
            int subSequenceId = (int)ManagementTaskContext.GetCurrentContext()?.subSequenceId;
            // With nothing to remove and nothing to add, the action is only reported. No
            // Get-MultiSequence entry is added, so Execute queues no nested run.
            if (EntraIdUserorGroupGuid.Count == 0 && UserList.Count == 0)
            {
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessage("No Users to Add/Remove in Mailbox Permission");
                ManagementTaskContext.GetCurrentContext()?.UpdateActionExecutionStatus(sequenceId, subSequenceId, Zalmevan.ProductCore.Essentials.Mgmt.Enum.ActionExecutionStatus.Skipped);
            }
            else
            {
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessage("Updated the FullAccess Permission for the Mailbox");
                ManagementTaskContext.GetCurrentContext()?.UpdateActionExecutionStatus(sequenceId, subSequenceId, Zalmevan.ProductCore.Essentials.Mgmt.Enum.ActionExecutionStatus.Skipped);
                // The Get-MultiSequence marker makes Execute call functionManager.FinalExecute,
                // which runs the nested Remove and Add queued below.
                CoreHelpers.AddRequiredParams(cmdletprop, "Get-MultiSequence", "Confirm", true);
            }
            // Removal is queued before addition, so the final state equals UserList even where the
            // old and new sets overlap.
            if (EntraIdUserorGroupGuid?.Count > 0)
            {
                var removeFunctionInfo = ManagementFunctionInfo.Get("ManageMailboxDelegation.RemoveFullAccess");
                triggerFunctionMangerExecute(removeFunctionInfo, sourceData, new Dictionary<string, object> { { "o365.mailbox:userlist", EntraIdUserorGroupGuid } });
            }
            // An empty list leaves the mailbox with no FullAccess holders besides the excluded
            // SELF entry; RemoveAllDelegationPermission relies on this.
            if (UserList?.Count > 0)
            {
                var Function = ManagementFunctionInfo.Get("ManageMailboxDelegation.AddFullAccess");
                triggerFunctionMangerExecute(Function, sourceData, new Dictionary<string, object> { { "o365.mailbox:userlist", UserList } });
            }
        }
        /// <summary>
        /// Grants FullAccess on this mailbox to the mailbox owner's manager. A missing recipient or
        /// missing manager adds an "Error" entry instead, which makes Execute return false.
        /// </summary>
        public void GrantFullAccessToManager()
        {
            var recipientData = GeneralHelpers.GetRecipientInputDataFilter(tenantId, mailBoxUPN);
            if (recipientData == null)
            {
                CoreHelpers.AddRequiredParams(cmdletprop, "Error", "Error", false);
                ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage("The operation couldn't be performed because object '" + mailBoxUPN + "' couldn't be found on Exchange");
            }
            else
            {
                if (recipientData.Manager.IsNullOrEmpty())
                {
                    CoreHelpers.AddRequiredParams(cmdletprop, "Error", "Error", false);
                    ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage("The Mailbox '" + targetObject?.PrimarySmtpAddress + "' has no Manager associations.");
                }
                else
                {
                    // The manager value is resolved to a recipient identifier first; the false
                    // argument differs from the default used in Execute. The result then goes
                    // through the normal AddFullAccess staging.
                    var recipientGuid = GeneralHelpers.GetRecipientForSubsequence(tenantId, recipientData.Manager, false);
                    AddFullAccess(new List<string> { recipientGuid });
                }
            }
        }
        /// <summary>
        /// Uses the standard o365.mailbox:userlist key and the target's SMTP address for the report
        /// text.
        /// </summary>
        public void AddSendAs(List<string> TrusteeList)
        {
            AddSendAsPermission(TrusteeList, "o365.mailbox:userlist", targetObject?.PrimarySmtpAddress);
        }
        /// <summary>
        /// Stages SendAs grants through Add-RecipientPermission. Members go under Trustee rather
        /// than User, and the caller chooses the sequence key and the address shown in messages.
        /// </summary>
        public void AddSendAsPermission(List<string> TrusteeList, string globalIdentifier, string PrimarySmtpAddress)
        {
            TrusteeList = GeneralHelpers.GetRecipientListforSeperateCmd(tenantId, TrusteeList);
            cmdlet = "Add-RecipientPermission";
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "AccessRights", "SendAs");
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
            // The identifier is lowercased, so callers may pass it in any case. It must not be
            // null, or ToLower throws.
            cmdletSequenceIdLink = Office365.Mgmt.Utils.GeneralHelpers.UpdateMemberSequenceId(cmdlet, new Dictionary<string, List<string>> { { globalIdentifier.ToLower(), TrusteeList } }, "Added SendAs Permission for the '" + PrimarySmtpAddress + "' .See below for List of Members.", cmdletSequenceIdLink, tenantId, true);
            if (cmdletprop.ContainsKey(cmdlet) && cmdletprop[cmdlet].ContainsKey("Trustee"))
                ((List<string>)cmdletprop[cmdlet]["Trustee"]).AddRange(TrusteeList.Select(x => x.ToString()));
            else
                cmdletprop[cmdlet]["Trustee"] = TrusteeList;
        }

        public void RemoveSendAs(List<string> TrusteeList)
        {
            RemoveSendAsPermission(TrusteeList, "o365.mailbox:userlist", targetObject?.PrimarySmtpAddress);
        }
        /// <summary>
        /// Mirror of AddSendAsPermission for Remove-RecipientPermission; repeated calls append to
        /// the same Trustee list.
        /// </summary>
        public void RemoveSendAsPermission(List<string> TrusteeList, string globalIdentifier, string PrimarySmtpAddress)
        {
            TrusteeList = GeneralHelpers.GetRecipientListforSeperateCmd(tenantId, TrusteeList);
            cmdlet = "Remove-RecipientPermission";
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "AccessRights", "SendAs");
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
            cmdletSequenceIdLink = Office365.Mgmt.Utils.GeneralHelpers.UpdateMemberSequenceId(cmdlet, new Dictionary<string, List<string>> { { globalIdentifier.ToLower(), TrusteeList } }, "Removed SendAs Permission for the '" + PrimarySmtpAddress + "' .See below for List of Members.", cmdletSequenceIdLink, tenantId, true);
            if (cmdletprop.ContainsKey(cmdlet) && cmdletprop[cmdlet].ContainsKey("Trustee"))
                ((List<string>)cmdletprop[cmdlet]["Trustee"]).AddRange(TrusteeList.Select(x => x.ToString()));
            else
                cmdletprop[cmdlet]["Trustee"] = TrusteeList;
        }
        /// <summary>
        /// Same replace-all flow as UpdateFullAccess, but for SendAs. Current trustees come from
        /// Get-RecipientPermission, with only the SELF entry excluded and no access-right filter.
        /// </summary>
        public void UpdateSendAs(List<string> TrusteeList)
        {
            HashSet<string> EntraIdUserorGroupGuid = GetRecipientPermission(mailBoxUPN, "Get-RecipientPermission");
            tenantData = new Dictionary<string, object> { { "o365.tenant:id", tenantId } };
            Dictionary<string, object> mailboxData = new Dictionary<string, object> { { "tenantmgmt_0", tenantData }, { "o365.mailbox:guid", mailBoxUPN }, { "o365.mailbox:recipienttypedetails", RecipientTypeDetail } };
            Dictionary<string, object> sourceData = new Dictionary<string, object> { { "mailboxmanagement_0", mailboxData } };
            int sequenceId = (int)ManagementTaskContext.GetCurrentContext()?.sequenceId;
            int subSequenceId = (int)ManagementTaskContext.GetCurrentContext()?.subSequenceId;
            if (EntraIdUserorGroupGuid.Count == 0 && TrusteeList.Count == 0)
            {
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessage("No Users to Add/Remove in Mailbox Permission");
                ManagementTaskContext.GetCurrentContext()?.UpdateActionExecutionStatus(sequenceId, subSequenceId, Zalmevan.ProductCore.Essentials.Mgmt.Enum.ActionExecutionStatus.Skipped);
            }
            else
            {
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessage("Updated the SendAs Permission for the Mailbox");
                ManagementTaskContext.GetCurrentContext()?.UpdateActionExecutionStatus(sequenceId, subSequenceId, Zalmevan.ProductCore.Essentials.Mgmt.Enum.ActionExecutionStatus.Skipped);
                CoreHelpers.AddRequiredParams(cmdletprop, "Get-MultiSequence", "Confirm", true);
            }
            if (EntraIdUserorGroupGuid?.Count > 0)
            {
                var removeFunctionInfo = ManagementFunctionInfo.Get("ManageMailboxDelegation.RemoveSendAs");
                triggerFunctionMangerExecute(removeFunctionInfo, sourceData, new Dictionary<string, object> { { "o365.mailbox:userlist", EntraIdUserorGroupGuid } });
            }
            if (TrusteeList?.Count > 0)
            {
                var Function = ManagementFunctionInfo.Get("ManageMailboxDelegation.AddSendAs");
                triggerFunctionMangerExecute(Function, sourceData, new Dictionary<string, object> { { "o365.mailbox:userlist", TrusteeList } });
            }
        }

        /// <summary>
        /// Copies the delegates of another mailbox (UserUpn) to this one. mailboxRights is a bit
        /// mask: 64 SendAs, 16 FullAccess, 128 SendOnBehalf. For example, 80 = 64+16 copies SendAs
        /// and FullAccess only. copyOrReplace 0 adds to the existing delegates, 1 replaces them,
        /// and any other value queues nothing.
        /// </summary>
        public void CopyOrReplacePermissions(string UserUpn, int mailboxRights, int copyOrReplace)
        {
            List<string> EntraIdTrusteeList = new List<string>();
            List<string> EntraIdUserorGroupGuidForFullAccess = new List<string>();
            List<string> finalResource = new List<string>();
            var recipientData = GeneralHelpers.GetRecipientInputDataFilter(tenantId, UserUpn);
            if (recipientData == null)
            {
                CoreHelpers.AddRequiredParams(cmdletprop, "Error", "Error", false);
                ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage("The Given User '" + UserUpn + "' has not Present in Exchange Recipient.");
            }
            else
            {
                // Reads who holds permissions on the source mailbox, not what the source user
                // holds elsewhere. The results are Guid lists, empty when the query fails.
                if ((mailboxRights & 64) == 64) EntraIdTrusteeList = GetRecipientPermission(UserUpn, "Get-RecipientPermission").ToList();
                if ((mailboxRights & 16) == 16) EntraIdUserorGroupGuidForFullAccess = GetMailboxPermission(UserUpn, "Get-MailboxPermission").ToList();
                if ((mailboxRights & 128) == 128)
                {
                    // The recipient's RecipientTypeDetails text is parsed into the enum and
                    // widened to long to look up the mailbox. A name not in the enum throws
                    // ArgumentException.
                    var grantSendOnBehalfToResource = GeneralHelpers.GetMailbox(tenantId, UserUpn, (long)Enum.Parse(typeof(Office365.Exchange.Data.RecipientTypeDetails), recipientData.RecipientTypeDetails))?.GrantSendOnBehalfTo;
                    // GrantSendOnBehalfTo is stored as a JSON array of display names. A null or
                    // empty value, or JSON that yields null, gives an empty set.
                    var displayNames = string.IsNullOrEmpty(grantSendOnBehalfToResource) ? new HashSet<string>() : JsonConvert.DeserializeObject<HashSet<string>>(grantSendOnBehalfToResource) ?? new HashSet<string>();
                    var recipientList = GeneralHelpers.GetRecipientInList(tenantId, displayNames);
                    // When some display names did not resolve, finalResource becomes whatever
                    // UpdateUnhandledData places in unHandledData. Otherwise it is the plain list
                    // of resolved Guids.
                    if (recipientList.Count() != displayNames.Count())
                    {
                        List<string> unHandledData = new List<string>();
                        GeneralHelpers.UpdateUnhandledData(recipientList, displayNames.ToList(), unHandledData, false);
                        finalResource = unHandledData;
                    }
                    else
                    {
                        finalResource = recipientList.Select(data => data.Guid).ToList();
                    }
                }
                // SendAs and FullAccess functions receive sourceData (wrapped under
                // mailboxmanagement_0), while the MailBoxManagement SendOnBehalf functions below
                // receive mailboxData directly.
                tenantData = new Dictionary<string, object> { { "o365.tenant:id", tenantId } };
                Dictionary<string, object> mailboxData = new Dictionary<string, object> { { "tenantmgmt_0", tenantData }, { "o365.mailbox:guid", mailBoxUPN }, { "o365.mailbox:recipienttypedetails", RecipientTypeDetail } };
                Dictionary<string, object> sourceData = new Dictionary<string, object> { { "mailboxmanagement_0", mailboxData } };
                int sequenceId = (int)ManagementTaskContext.GetCurrentContext()?.sequenceId;
                int subSequenceId = (int)ManagementTaskContext.GetCurrentContext()?.subSequenceId;
                CoreHelpers.AddRequiredParams(cmdletprop, "Get-MultiSequence", "Confirm", true);
                // Copy mode: only non-empty lists are queued, so existing delegates on this
                // mailbox are kept.
                if (copyOrReplace == 0)
                {
                    ManagementTaskContext.GetCurrentContext()?.UpdateActionExecutionStatus(sequenceId, subSequenceId, Zalmevan.ProductCore.Essentials.Mgmt.Enum.ActionExecutionStatus.Skipped);
                    if (EntraIdTrusteeList.Count > 0 || EntraIdUserorGroupGuidForFullAccess.Count > 0 || finalResource.Count > 0)
                        ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessage($"Copying Permission From {recipientData?.PrimarySmtpAddress ?? recipientData?.DisplayName} to {targetObject?.PrimarySmtpAddress}.See Below for more Information");
                    else
                        ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessage("No Permission available for Copying From " + (recipientData?.PrimarySmtpAddress ?? recipientData?.DisplayName) + " To " + targetObject?.PrimarySmtpAddress);
                    if ((mailboxRights & 64) == 64 && EntraIdTrusteeList.Count > 0)
                    {
                        var Function = ManagementFunctionInfo.Get("ManageMailboxDelegation.AddSendAs");
                        triggerFunctionMangerExecute(Function, sourceData, new Dictionary<string, object> { { "o365.mailbox:userlist", EntraIdTrusteeList } });
                    }
                    if ((mailboxRights & 16) == 16 && EntraIdUserorGroupGuidForFullAccess.Count > 0)
                    {
                        var Function = ManagementFunctionInfo.Get("ManageMailboxDelegation.AddFullAccess");
                        triggerFunctionMangerExecute(Function, sourceData, new Dictionary<string, object> { { "o365.mailbox:userlist", EntraIdUserorGroupGuidForFullAccess } });
                    }
                    if ((mailboxRights & 128) == 128 && finalResource.Count > 0)
                    {
                        var Function = ManagementFunctionInfo.Get("MailBoxManagement.AddSendOnBehalfPermission");
                        // The key is lowercased to o365.mailbox:grantsendonbehalfto to match the
                        // other global identifiers; Select(entraId => entraId) just makes a new
                        // list.
                        triggerFunctionMangerExecute(Function, mailboxData, new Dictionary<string, object> { { "O365.Mailbox:GrantSendOnBehalfTo".ToLower(), finalResource.Select(entraId => entraId).ToList() } });
                    }
                }
                // Replace mode: the Update functions run even with empty lists. Example: with bit
                // 64 set and no SendAs trustees on the source, UpdateSendAs receives [] and
                // removes every SendAs trustee here.
                if (copyOrReplace == 1)
                {
                    ManagementTaskContext.GetCurrentContext()?.UpdateActionExecutionStatus(sequenceId, subSequenceId, Zalmevan.ProductCore.Essentials.Mgmt.Enum.ActionExecutionStatus.Skipped);
                    ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessage($"Removing the existing permission on {targetObject?.PrimarySmtpAddress}.And Copying Permission From {recipientData?.PrimarySmtpAddress ?? recipientData?.DisplayName}.See Below for more Information");
                    if ((mailboxRights & 64) == 64)
                    {
                        var Function = ManagementFunctionInfo.Get("ManageMailboxDelegation.UpdateSendAs");
                        triggerFunctionMangerExecute(Function, sourceData, new Dictionary<string, object> { { "o365.mailbox:userlist", EntraIdTrusteeList } });
                    }
                    if ((mailboxRights & 16) == 16)
                    {
                        var Function = ManagementFunctionInfo.Get("ManageMailboxDelegation.UpdateFullAccess");
                        triggerFunctionMangerExecute(Function, sourceData, new Dictionary<string, object> { { "o365.mailbox:userlist", EntraIdUserorGroupGuidForFullAccess } });
                    }
                    if ((mailboxRights & 128) == 128)
                    {
                        var Function = ManagementFunctionInfo.Get("MailBoxManagement.UpdateSendOnBehalfPermission");
                        triggerFunctionMangerExecute(Function, mailboxData, new Dictionary<string, object> { { "O365.Mailbox:GrantSendOnBehalfTo".ToLower(), finalResource.Select(entraId => entraId).ToList() } });
                    }
                }
            }
        }
        /// <summary>
        /// Removes every delegation of the kinds flagged in mailboxRights (same bits as
        /// CopyOrReplacePermissions). It does this by queuing each Update function with an empty
        /// list.
        /// </summary>
        public void RemoveAllDelegationPermission(int mailboxRights)
        {
            tenantData = new Dictionary<string, object> { { "o365.tenant:id", tenantId } };
            Dictionary<string, object> mailboxData = new Dictionary<string, object> { { "tenantmgmt_0", tenantData }, { "o365.mailbox:guid", mailBoxUPN }, { "o365.mailbox:recipienttypedetails", RecipientTypeDetail } };
            Dictionary<string, object> sourceData = new Dictionary<string, object> { { "mailboxmanagement_0", mailboxData } };
            int sequenceId = (int)ManagementTaskContext.GetCurrentContext()?.sequenceId;
            int subSequenceId = (int)ManagementTaskContext.GetCurrentContext()?.subSequenceId;
            CoreHelpers.AddRequiredParams(cmdletprop, "Get-MultiSequence", "Confirm", true);
            ManagementTaskContext.GetCurrentContext()?.UpdateActionExecutionStatus(sequenceId, subSequenceId, Zalmevan.ProductCore.Essentials.Mgmt.Enum.ActionExecutionStatus.Skipped);
            ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessage("Removing Delegation Permission From " + targetObject?.PrimarySmtpAddress + ".See Below for more Information");
            // An empty list makes UpdateSendAs queue only the removal of current trustees, with
            // nothing added afterwards.
            if ((mailboxRights & 64) == 64)
            {
                var Function = ManagementFunctionInfo.Get("ManageMailboxDelegation.UpdateSendAs");
                triggerFunctionMangerExecute(Function, sourceData, new Dictionary<string, object> { { "o365.mailbox:userlist", new List<string>() } });
            }

            if ((mailboxRights & 16) == 16)
            {
                var Function = ManagementFunctionInfo.Get("ManageMailboxDelegation.UpdateFullAccess");
                triggerFunctionMangerExecute(Function, sourceData, new Dictionary<string, object> { { "o365.mailbox:userlist", new List<string>() } });
            }
            if ((mailboxRights & 128) == 128)
            {
                var Function = ManagementFunctionInfo.Get("MailBoxManagement.UpdateSendOnBehalfPermission");
                triggerFunctionMangerExecute(Function, mailboxData, new Dictionary<string, object> { { "O365.Mailbox:GrantSendOnBehalfTo".ToLower(), new List<string>() } });
            }
        }
        /// <summary>
        /// Same flow as CopyOrReplacePermissions, but the members come from UserList instead of a
        /// source mailbox. The same list is used for all three permission kinds.
        /// </summary>
        public void AddToAllDelegationPermission(List<string> UserList, int mailboxRights, int copyOrReplace)
        {
            tenantData = new Dictionary<string, object> { { "o365.tenant:id", tenantId } };
            Dictionary<string, object> mailboxData = new Dictionary<string, object> { { "tenantmgmt_0", tenantData }, { "o365.mailbox:guid", mailBoxUPN }, { "o365.mailbox:recipienttypedetails", RecipientTypeDetail } };
            Dictionary<string, object> sourceData = new Dictionary<string, object> { { "mailboxmanagement_0", mailboxData } };
            int sequenceId = (int)ManagementTaskContext.GetCurrentContext()?.sequenceId;
            int subSequenceId = (int)ManagementTaskContext.GetCurrentContext()?.subSequenceId;
            CoreHelpers.AddRequiredParams(cmdletprop, "Get-MultiSequence", "Confirm", true);
            // In add mode an empty UserList queues nothing and only sets the message. UserList
            // must not be null, because Count is read directly.
            if (copyOrReplace == 0)
            {
                ManagementTaskContext.GetCurrentContext()?.UpdateActionExecutionStatus(sequenceId, subSequenceId, Zalmevan.ProductCore.Essentials.Mgmt.Enum.ActionExecutionStatus.Skipped);
                if (UserList.Count > 0)
                    ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessage($"Adding Given UserList to {targetObject?.PrimarySmtpAddress}.See Below for more Information");
                else
                    ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessage("No Permission available for Copying From UserList To " + targetObject?.PrimarySmtpAddress);
                if ((mailboxRights & 64) == 64 && UserList.Count > 0)
                {
                    var Function = ManagementFunctionInfo.Get("ManageMailboxDelegation.AddSendAs");
                    triggerFunctionMangerExecute(Function, sourceData, new Dictionary<string, object> { { "o365.mailbox:userlist", UserList } });
                }
                if ((mailboxRights & 16) == 16 && UserList.Count > 0)
                {
                    var Function = ManagementFunctionInfo.Get("ManageMailboxDelegation.AddFullAccess");
                    triggerFunctionMangerExecute(Function, sourceData, new Dictionary<string, object> { { "o365.mailbox:userlist", UserList } });
                }
                if ((mailboxRights & 128) == 128 && UserList.Count > 0)
                {
                    var Function = ManagementFunctionInfo.Get("MailBoxManagement.AddSendOnBehalfPermission");
                    triggerFunctionMangerExecute(Function, mailboxData, new Dictionary<string, object> { { "O365.Mailbox:GrantSendOnBehalfTo".ToLower(), UserList } });
                }
            }
            // In replace mode each flagged kind is reset to exactly UserList, so with an empty
            // list this behaves like RemoveAllDelegationPermission.
            if (copyOrReplace == 1)
            {
                ManagementTaskContext.GetCurrentContext()?.UpdateActionExecutionStatus(sequenceId, subSequenceId, Zalmevan.ProductCore.Essentials.Mgmt.Enum.ActionExecutionStatus.Skipped);
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessage($"Removing the existing permission on {targetObject?.PrimarySmtpAddress}.And Adding Given UserList to {targetObject?.PrimarySmtpAddress}.See Below for more Information");
                if ((mailboxRights & 64) == 64)
                {
                    var Function = ManagementFunctionInfo.Get("ManageMailboxDelegation.UpdateSendAs");
                    triggerFunctionMangerExecute(Function, sourceData, new Dictionary<string, object> { { "o365.mailbox:userlist", UserList } });
                }
                if ((mailboxRights & 16) == 16)
                {
                    var Function = ManagementFunctionInfo.Get("ManageMailboxDelegation.UpdateFullAccess");
                    triggerFunctionMangerExecute(Function, sourceData, new Dictionary<string, object> { { "o365.mailbox:userlist", UserList } });
                }
                if ((mailboxRights & 128) == 128)
                {
                    var Function = ManagementFunctionInfo.Get("MailBoxManagement.UpdateSendOnBehalfPermission");
                    triggerFunctionMangerExecute(Function, mailboxData, new Dictionary<string, object> { { "O365.Mailbox:GrantSendOnBehalfTo".ToLower(), UserList } });
                }
            }
        }
        /// <summary>
        /// Loads the mailbox through the stored MailBoxManagement and then disposes that object's
        /// Exchange client, so a second call uses a disposed client.
        /// </summary>
        public Mailbox? Get()
        {
            var result = mailboxManagement.Get();
            mailboxManagement.exchClient.Dispose();
            return result;
        }
        /// <summary>
        /// Checks whether userUpn holds FullAccess here by asking Get-MailboxPermission for that
        /// user alone. Any exception is logged and reported as false, so a failed query looks the
        /// same as no permission.
        /// </summary>
        public bool IsFullAccessExists(string userUpn)
        {
            try
            {
                var parameters = new Dictionary<string, object>();
                parameters.Add("Identity", mailBoxUPN);
                parameters.Add("User", userUpn);
                var psDataObject = exchClient.Execute("Get-MailboxPermission", parameters);
                // Any returned entry counts, regardless of its access rights or Deny flag.
                return psDataObject != null ? psDataObject.Select(psobj => psobj.PsObjectToCSObject<MailboxPermission>()).ToList().Count > 0 : false;
            }
            catch (Exception e)
            {
                Zalmevan.Common.Utils.Log.Exception(e);
                return false;
            }
        }
        /// <summary>
        /// SendAs counterpart of IsFullAccessExists, filtering Get-RecipientPermission by Trustee.
        /// It has the same false-on-error behaviour.
        /// </summary>
        public bool IsSendAsAccessExists(string userUpn)
        {
            try
            {
                var parameters = new Dictionary<string, object>();
                parameters.Add("Identity", mailBoxUPN);
                parameters.Add("Trustee", userUpn);
                var psDataObject = exchClient.Execute("Get-RecipientPermission", parameters);
                return psDataObject != null ? psDataObject.Select(psobj => psobj.PsObjectToCSObject<RecipientPermission>()).ToList().Count > 0 : false;
            }
            catch (Exception e)
            {
                Zalmevan.Common.Utils.Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Reads stored MailboxPermission rows from the database, not from Exchange, and returns
        /// the Guid property of each row with AccessRights 16 for this tenant. The partition filter
        /// is applied before the criteria.
        /// </summary>
        public static List<object> GetFullAccessMailboxesForUser(string userId, int tenantId)
        {
            var mailboxes = new List<object>();
            using var dbSession = DBService.GetSession();
            var query = dbSession.CreateCriteria<MailboxPermission>();
            PartitionRecordManager.UpdatePartitionId(query);
            try
            {
                // Guid.Parse throws before any restriction is added. A non-Guid userId therefore
                // skips this block and is matched against UserPrincipal instead.
                Guid id = Guid.Parse(userId);
                query.Add(Restrictions.Conjunction()
                .Add(Restrictions.Eq("UserId", id))
                .Add(Restrictions.Eq("TenantId", tenantId))
                .Add(Restrictions.Eq("AccessRights", 16)));
                //Added in this FormatException catch block to identify the user while the given userId value is not a valid Guid value.
            }
            catch (FormatException)
            {
                query.Add(Restrictions.Conjunction()
                   .Add(Restrictions.Eq("UserPrincipal", userId))
                   .Add(Restrictions.Eq("TenantId", tenantId))
                   .Add(Restrictions.Eq("AccessRights", 16)));
            }
            // Runs the query and projects each matching row to its Guid value; an unmatched user
            // gives an empty list.
            mailboxes = query.Add(Restrictions.Conjunction()
                .Add(Restrictions.Eq("AccessRights", 16)))
                .SetProjection(Projections.Property("Guid")).List<object>().ToList();
            return mailboxes;
        }

        /// <summary>
        /// Returns the user or group Guids of everyone holding an allowed FullAccess entry on the
        /// mailbox named by trusteeGuid. Errors are logged and give an empty set.
        /// </summary>
        private HashSet<string> GetMailboxPermission(string trusteeGuid, string cmdlet)
        {
            try
            {
                var parameters = new Dictionary<string, object>();
                parameters.Add("Identity", trusteeGuid);
                parameters.Add("ResultSize", "unlimited");
                var psDataObject = exchClient.Execute(cmdlet, parameters);
                var permissions = PowerShellDataParser.ProcessObjects<MailboxPermission>(PropertyDescriptorCollectionCache.Get(typeof(MailboxPermission)), psDataObject, false);
                if (permissions?.Count > 0)
                {
                    // The mailbox's own SELF entry is skipped, matched without regard to case, so
                    // it is never removed or copied.
                    var excludedUser = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "NT AUTHORITY\\SELF" };
                    // Keeps entries with the FullAccess bit (16) that are not Deny entries, then
                    // resolves their SIDs. For example, an entry with rights 17 is kept, and a
                    // Deny entry for 16 is dropped.
                    return GetUserorGroupGuidUsingSid(permissions.Where(p => !excludedUser.Contains(p.User) && (p.AccessRights & 16) == 16 && !p.Deny).Select(p => p.UserSid).ToList());
                }
                return new HashSet<string>();
            }
            catch (Exception e)
            {
                Zalmevan.Common.Utils.Log.Exception(e);
                return new HashSet<string>();
            }
        }
        /// <summary>
        /// SendAs counterpart of GetMailboxPermission. Every non-SELF trustee is kept, because no
        /// access-right or Deny filter is applied.
        /// </summary>
        private HashSet<string> GetRecipientPermission(string UserGuid, string cmdlet)
        {
            try
            {
                var parameters = new Dictionary<string, object>();
                parameters.Add("Identity", UserGuid);
                parameters.Add("ResultSize", "unlimited");
                var psDataObject = exchClient.Execute(cmdlet, parameters);
                var permissions = PowerShellDataParser.ProcessObjects<RecipientPermission>(PropertyDescriptorCollectionCache.Get(typeof(RecipientPermission)), psDataObject, false);
                if (permissions?.Count > 0)
                {
                    var excludedUser = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "NT AUTHORITY\\SELF" };
                    return GetUserorGroupGuidUsingSid(permissions.Where(p => !excludedUser.Contains(p.Trustee)).Select(p => p.TrusteeSidString).ToList());
                }
                return new HashSet<string>();
            }
            catch (Exception e)
            {
                Zalmevan.Common.Utils.Log.Exception(e);
                return new HashSet<string>();
            }
        }

        /// <summary>
        /// Runs everything staged in cmdletprop and returns false if any part was skipped, marked
        /// as an error or failed. Failures are recorded per member and do not stop the other
        /// members or cmdlets.
        /// </summary>
        public bool Execute()
        {
            bool execution = true;
            foreach (var cmd in cmdletprop.Keys)
            {
                // If management mode is off for this cmdlet's sequence ids, nothing runs for it
                // and the overall result becomes false.
                if (cmdletSequenceIdLink.ContainsKey(cmd) && !GeneralHelpers.IsManagementModeEnabled(tenantId, cmdletSequenceIdLink[cmd]))
                {
                    execution = false;
                    continue;
                }
                if (cmd == "Get-MultiSequence")
                {
                    // Runs the nested functions queued through FunctionManager. Its result is
                    // combined with execution, so an earlier failure is kept.
                    execution = functionManager.FinalExecute(false) && execution;
                    continue;
                }
                // The "Error" marker comes from failed lookups during staging; it carries no
                // command.
                if (cmd == "Error")
                {
                    execution = false;
                    continue;
                }
                if (cmd == "Add-MailboxPermission" || cmd == "Remove-MailboxPermission")
                {
                    // Adds Identity and ErrorAction to this cmdlet's parameter set before the
                    // per-member calls.
                    cmdletprop[cmd].Add(requiredParam);
                    // The staged User list is taken out so that each call carries exactly one
                    // member. The i-th member pairs with cmdletSequenceIdLink[cmd][i].
                    var mbxUsers = (List<string>)cmdletprop[cmd]["User"];
                    cmdletprop[cmd].Remove("User");
                    for (int i = 0; i < mbxUsers.Count; i++)
                    {
                        // Puts the i-th member's resolved recipient into the User parameter before
                        // each call. Members are never sent to Exchange as a batch.
                        CoreHelpers.AddRequiredParams(cmdletprop, cmd, "User", GeneralHelpers.GetRecipientForSubsequence(tenantId, mbxUsers[i]));
                        try
                        {
                            var createdMailboxPermission = exchClient.ExecuteWithStreams<MailboxPermission>(cmd, cmdletprop[cmd], throwException: true);
                            // Success is recorded only for this member's sequence id, and only
                            // after the cmdlet returns without throwing.
                            ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(new List<string>() { cmdletSequenceIdLink[cmd][i] });
                            // Warnings are read from the client after the call and joined without
                            // separators into one message.
                            if (warningMessage && exchClient.WarningStream?.Count() > 0)
                            {
                                String warning = "";
                                foreach (var errormessage in exchClient.WarningStream)
                                {
                                    warning += errormessage.ToString();
                                }
                                // The stream is reset so that the next member's call does not
                                // report these warnings again.
                                exchClient.WarningStream = new List<string>();
                                ManagementTaskContext.GetCurrentContext()?.UpdateWarning(new List<string>() { cmdletSequenceIdLink[cmd][i] }, warning ?? "");
                            }
                        }
                        catch (Operations.Outlook.OutlookClientException rwExp)
                        {
                            // REST client failures are reported with the "restApi" source; all
                            // other exceptions are reported as "powershell" below.
                            execution = false;
                            GeneralHelpers.UpdateExectutionError(rwExp, new List<string>() { cmdletSequenceIdLink[cmd][i] }, "restApi");
                        }
                        catch (Exception exp)
                        {
                            execution = false;
                            GeneralHelpers.UpdateExectutionError(exp, new List<string>() { cmdletSequenceIdLink[cmd][i] }, "powershell");
                        }
                    }
                }
                // Same per-member loop as above for SendAs, using the Trustee parameter and
                // RecipientPermission results.
                if (cmd == "Add-RecipientPermission" || cmd == "Remove-RecipientPermission")
                {
                    cmdletprop[cmd].Add(requiredParam);
                    var mailboxTrustee = (List<string>)cmdletprop[cmd]["Trustee"];
                    cmdletprop[cmd].Remove("Trustee");
                    for (int i = 0; i < mailboxTrustee.Count; i++)
                    {
                        CoreHelpers.AddRequiredParams(cmdletprop, cmd, "Trustee", GeneralHelpers.GetRecipientForSubsequence(tenantId, mailboxTrustee[i]));
                        try
                        {
                            var createdRecipientPermission = exchClient.ExecuteWithStreams<RecipientPermission>(cmd, cmdletprop[cmd], throwException: true);
                            ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(new List<string>() { cmdletSequenceIdLink[cmd][i] });
                            if (warningMessage && exchClient.WarningStream?.Count() > 0)
                            {
                                String warning = "";
                                foreach (var errormessage in exchClient.WarningStream)
                                {
                                    warning += errormessage.ToString();
                                }
                                exchClient.WarningStream = new List<string>();
                                ManagementTaskContext.GetCurrentContext()?.UpdateWarning(new List<string>() { cmdletSequenceIdLink[cmd][i] }, warning ?? "");
                            }
                        }
                        catch (Operations.Outlook.OutlookClientException rwExp)
                        {
                            execution = false;
                            GeneralHelpers.UpdateExectutionError(rwExp, new List<string>() { cmdletSequenceIdLink[cmd][i] }, "restApi");
                        }
                        catch (Exception exp)
                        {
                            execution = false;
                            GeneralHelpers.UpdateExectutionError(exp, new List<string>() { cmdletSequenceIdLink[cmd][i] }, "powershell");
                        }
                    }
                }
            }
            // The client is disposed even when nothing ran, so any later call through exchClient
            // on this instance uses a disposed client.
            exchClient.Dispose();
            return execution;
        }
        /// <summary>
        /// Turns SIDs from permission entries into user or group Guids with a separate, short-lived
        /// Exchange client. Duplicates collapse in the set. Any exception is logged and yields an
        /// empty set.
        /// </summary>
        private HashSet<string> GetUserorGroupGuidUsingSid(List<string> SidList)
        {
            try
            {
                if (SidList == null || SidList.Count == 0)
                    return new HashSet<string>();
                Office365.Exchange.ExchangeClient exchangeClient = new Office365.Exchange.ExchangeClient(tenantId);
                HashSet<string> UserorGroupGuidList = new HashSet<string>();
                var parameters = new Dictionary<string, object>();
                // Sends at most 50 SIDs per query. For example, 120 SIDs run as batches of 50, 50
                // and 20.
                for (int i = 0; i < SidList.Count; i += 50)
                {
                    var batch = SidList.Skip(i).Take(50);
                    // Builds an OPATH filter joined with -or. Single quotes in a SID are doubled
                    // so that they stay inside the quoted literal.
                    string filter = string.Join(" -or ", batch.Select(sid => $"Sid -eq '{sid?.Replace("'", "''")}'"));
                    parameters["Filter"] = filter;
                    var psDataObject = exchangeClient.Execute("Get-User", parameters);
                    var recipients = PowerShellDataParser.ProcessObjects<Recipient>(PropertyDescriptorCollectionCache.Get(typeof(Recipient)), psDataObject, false);
                    foreach (var recipient in recipients)
                    {
                        UserorGroupGuidList.Add(recipient.Guid.ToString());
                    }
                    // If Get-User matched fewer entries than the batch holds, the same filter is
                    // run through Get-Group, so group trustees are also returned.
                    if (batch.Count() != recipients.Count())
                    {
                        psDataObject = exchangeClient.Execute("Get-Group", parameters);
                        recipients = PowerShellDataParser.ProcessObjects<Recipient>(PropertyDescriptorCollectionCache.Get(typeof(Recipient)), psDataObject, false);
                        foreach (var recipient in recipients)
                        {
                            UserorGroupGuidList.Add(recipient.Guid.ToString());
                        }
                    }
                }
                // Disposed only on the normal path; the Guids already collected are returned.
                exchangeClient.Dispose();
                return UserorGroupGuidList;
            }
            catch (Exception e)
            {
                Zalmevan.Common.Utils.Log.Exception(e);
                return new HashSet<string>();
            }
        }
    }
}
