/*
 * Builds up Exchange distribution-group cmdlet calls for one mail-enabled security group and runs
 * them together later. Each public change method only records parameters in cmdletprop under a
 * cmdlet name and registers sequence ids for that cmdlet in cmdletSequenceIdLink; nothing is sent
 * to Exchange until Execute. Execute walks the queued cmdlets and adds the shared parameters from
 * requiredParam. It runs member and owner changes one entry at a time, hands send-as changes to a
 * ManageMailboxDelegation, and runs the remaining queued cmdlets in a single call each. Success
 * and failure are reported per sequence id through the current task context, and Execute disposes
 * the Exchange client when it finishes.
 */
using Zalmevan.Office365.Exchange;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using Zalmevan.Office365.Mgmt.Utils;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.Outlook;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using System.Linq;
using Zalmevan.Common;
using System.Collections.ObjectModel;
using System.Management.Automation;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using CoreHelpers = Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers;

namespace Zalmevan.Office365.Mgmt.Functions.Exchange
{

    /// <summary>
    /// An instance queues work for a single group: the Identity given at construction is added to
    /// every queued cmdlet, so changes to another group need another instance.
    /// </summary>
    public class MailEnabledSecurityGroupManagement : IManagementFunction<MailEnabledSecurityGroup>
    {
        public MailEnabledSecurityGroup objectToUpdate { get; set; }
        /// <summary>
        /// Supplies PrimarySmtpAddress and DisplayName for report messages and the send-as target;
        /// when it is null, member messages fall back to a live Get() lookup. Get itself does not
        /// assign it.
        /// </summary>
        public MailEnabledSecurityGroup targetObject { get; set; }
        /// <summary>
        /// Created per instance in Initialize and shared by Get, GetDLMember and Execute; Execute
        /// disposes it at the end.
        /// </summary>
        public Zalmevan.Office365.Exchange.ExchangeClient exchClient;
        public  int tenantId;
        /// <summary>
        /// Group identity passed as Identity to Get, GetDLMember and the delegation helper; it
        /// stays null when the instance was built for creating a group.
        /// </summary>
        public string MESGroupUpn;
        /// <summary>
        /// Replaced by CreateMailEnabledSecurityGroup with the New-DistributionGroup parameters it
        /// queues.
        /// </summary>
        public Dictionary<string, object> propertiesToBeUpdated { get;  set; }
        /// <summary>
        /// Passed to setOutputValue when New-DistributionGroup succeeds, so the new group's
        /// PrimarySmtpAddress reaches the caller's output.
        /// </summary>
        public Dictionary<string, string> outputParams { get; set; }
        public bool isObjectToBeAdded { get; set; }
        /// <summary>
        /// Added to every queued cmdlet's parameters in Execute: Identity when a UPN was given, and
        /// ErrorAction Stop so cmdlet errors surface as exceptions the catch blocks can record per
        /// sequence id.
        /// </summary>
        public Dictionary<string, object> requiredParam { get; set; }
        /// <summary>
        /// Keys are cmdlet names, so all changes for one cmdlet share one parameter set; queued
        /// member and owner lists are appended to rather than replaced.
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> cmdletprop { get; set; }
        /// <summary>
        /// Maps a cmdlet name to the task sequence ids whose status it reports. For member and
        /// owner cmdlets Execute pairs the i-th id with the i-th queued entry, so both lists must
        /// keep the same order and length.
        /// </summary>
        private Dictionary<string, List<string>> cmdletSequenceIdLink;
        /// <summary>
        /// Name of the cmdlet the most recent call queued; Execute uses its own loop variable of
        /// the same name instead.
        /// </summary>
        public string cmdlet;
        /// <summary>
        /// Created by the first send-as call, add or remove, and reused by later ones; Execute runs
        /// it at most once.
        /// </summary>
        private ManageMailboxDelegation mailboxDelegation;
        /// <summary>
        /// Queues changes for an existing group identified by MESGroupUpn.
        /// </summary>
        public MailEnabledSecurityGroupManagement(int tenantId, string MESGroupUpn)
        {
            Initialize(tenantId, MESGroupUpn);
        }

        /// <summary>
        /// Without a group identity no Identity parameter is queued, which suits
        /// New-DistributionGroup; Get and GetDLMember still pass MESGroupUpn, which is then null.
        /// </summary>
        public MailEnabledSecurityGroupManagement(int tenantId)
        {
            Initialize(tenantId, null);
        }
        /// <summary>
        /// Takes the tenant id from tenantInfo, which must not be null.
        /// </summary>
        public MailEnabledSecurityGroupManagement(TenantMgmt tenantInfo, string MESGroupUpn)
        {
            Initialize(tenantInfo.tenantId, MESGroupUpn);
        }

        public MailEnabledSecurityGroupManagement(TenantMgmt tenantInfo)
        {
            Initialize(tenantInfo.tenantId, null);
        }
        /// <summary>
        /// Resets the queues, so calling it again on a used instance discards anything queued but
        /// not yet executed; mailboxDelegation and the cmdlet field are not reset.
        /// </summary>
        public void Initialize(int tenantId, string MESGroupUpn = null)
        {
            this.tenantId = tenantId;
            exchClient = new Zalmevan.Office365.Exchange.ExchangeClient(tenantId, ExchangeClientType.Default, false, false);
            objectToUpdate = new MailEnabledSecurityGroup();
            requiredParam = new Dictionary<string, object>();
            propertiesToBeUpdated = new Dictionary<string, object>();
            if (MESGroupUpn != null)
            {
                requiredParam.Add("Identity", MESGroupUpn);
                this.MESGroupUpn = MESGroupUpn;
            }
            requiredParam.Add("ErrorAction", "Stop");
            cmdletprop = new Dictionary<string, Dictionary<string, object>>();
            cmdletSequenceIdLink = new Dictionary<string, List<string>>();
        }
        /// <summary>
        /// Queues a Set-DistributionGroup call with the given values after
        /// GeneralHelpers.UpdateExchangeProperties has rewritten them, mapping each key to its
        /// cmdlet parameter name. A key whose mapping throws is logged and dropped while the others
        /// still go through. Empty input queues no cmdlet and instead records a no-input entry
        /// naming the group by display name, or by UPN when targetObject is null.
        /// </summary>
        public void UpdateProperties(Dictionary<string, object> toUpdate)
        {
            if (!toUpdate.IsNullOrEmpty())
            {
                cmdlet = "Set-DistributionGroup";
                CoreHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
                toUpdate = GeneralHelpers.UpdateExchangeProperties(toUpdate, this);
                // Set for security groups so the change is not refused when the signed-in account
                // is not listed as a manager of the group.
                CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "BypassSecurityGroupManagerCheck", true);
                foreach (var props in toUpdate)
                {
                    try
                    {
                        var propName = ManagementObjectManager.GetPropertyName<MailEnabledSecurityGroup>(props.Key);
                        CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, propName, props.Value);
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e, $"{props.Key} {props.Value}", true);
                    }
                }
            }
            else
            {
                GeneralHelpers.UpdateEmptyProperties("Update MailEnabledSecurityGroup EmptyProperties", "No input values were provided to update the properties of the MailEnabledSecurityGroup'" + (targetObject?.DisplayName ?? this.MESGroupUpn) + "'", cmdletSequenceIdLink);
            }
        }

        /// <summary>
        /// Queues Set-DistributionGroup changes that add to or remove from a multi-valued property
        /// instead of replacing it. The action ("Add" or "Remove" from the wrappers below) goes to
        /// GeneralHelpers.ExistingExchangeProperties with the values, and each resulting key is
        /// mapped to its parameter name and merged with any value already queued for it. Keys whose
        /// mapping throws are logged and skipped. Unlike UpdateProperties there is no empty-input
        /// branch.
        /// </summary>
        public void AdjustExistingProperties(string action, Dictionary<string, object> toUpdate, bool NeedCustomHandler = false)
        {
            cmdlet = "Set-DistributionGroup";
            CoreHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            toUpdate = GeneralHelpers.ExistingExchangeProperties(toUpdate, this, action, NeedCustomHandler);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "BypassSecurityGroupManagerCheck", true);
            foreach (var props in toUpdate)
            {
                try
                {
                    var propName = ManagementObjectManager.GetPropertyName<MailEnabledSecurityGroup>(props.Key);
                    CoreHelpers.AddRequiredParamsWithExisting(cmdletprop, cmdlet, propName, props.Value, "Add");
                }
                catch (Exception e)
                {
                    Log.Exception(e, $"{props.Key} {props.Value}", true);
                }
            }
        }
        /// <summary>
        /// Queues New-DistributionGroup with Type Security, which makes the new group a
        /// mail-enabled security group rather than a distribution list. Entries in otherProperties
        /// are mapped to parameter names and written with the indexer, so one that maps to Name,
        /// Description, PrimarySmtpAddress or Type overrides the value set above. The mapping here
        /// has no try, so an exception from it propagates to the caller.
        /// </summary>
        public void CreateMailEnabledSecurityGroup(string name, string description, string primarySmtpAddress, Dictionary<string, object> otherProperties = null)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            isObjectToBeAdded = true;
            cmdlet = "New-DistributionGroup";
            CoreHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            propertiesToBeUpdated.Add("Name", name);
            propertiesToBeUpdated.Add("Description", description);
            propertiesToBeUpdated.Add("PrimarySmtpAddress", primarySmtpAddress);
            propertiesToBeUpdated.Add("Type", "Security");
            if (otherProperties != null)
            {
                foreach (var props in otherProperties)
                {
                    var propName = ManagementObjectManager.GetPropertyName<MailEnabledSecurityGroup>(props.Key);
                    propertiesToBeUpdated[propName] = props.Value;
                }
            }
            foreach (var props in propertiesToBeUpdated)
            {
                CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, props.Key, props.Value);
            }
        }
        /// <summary>
        /// Queues Remove-DistributionGroup; Confirm false keeps the cmdlet from prompting. The
        /// group comes only from the Identity in requiredParam, so the instance must have been
        /// built with a UPN.
        /// </summary>
        public void DeleteMailEnabledSecurityGroup()
        {
            cmdlet = "Remove-DistributionGroup";
            CoreHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "BypassSecurityGroupManagerCheck", true);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
        }
        /// <summary>
        /// This and the list wrappers below differ only in the lower-cased property key and the
        /// action, and all go through AdjustExistingProperties; this pair edits ManagedBy inside
        /// Set-DistributionGroup, unlike AddOwnerSubtoMESG, which queues owners one by one.
        /// </summary>
        public void AddOwner(List<string> owners)
        {
            AdjustExistingProperties("Add", new Dictionary<string, object> { { "O365.MailEnabledSecurityGroup:ManagedBy".ToLower(), owners } });
        }
        public void RemoveOwner(List<string> owners)
        {
            AdjustExistingProperties("Remove", new Dictionary<string, object> { { "O365.MailEnabledSecurityGroup:ManagedBy".ToLower(), owners } });
        }
        public void GrantSendOnBehalfTo(List<string> RecipientList)
        {
            AdjustExistingProperties("Add", new Dictionary<string, object> { { "O365.MailEnabledSecurityGroup:GrantSendOnBehalfTo".ToLower(), RecipientList } });
        }
        public void RemoveGrantSendOnBehalfTo(List<string> RecipientList)
        {
            AdjustExistingProperties("Remove", new Dictionary<string, object> { { "O365.MailEnabledSecurityGroup:GrantSendOnBehalfTo".ToLower(), RecipientList } });
        }
        public void AcceptMessageOnlyFromSendersOrMembers(List<string> RecipientList)
        {
            AdjustExistingProperties("Add", new Dictionary<string, object> { { "O365.MailEnabledSecurityGroup:AcceptMessagesOnlyFromSendersOrMembers".ToLower(), RecipientList } });
        }
        public void RemoveAcceptMessageOnlyFromSendersOrMembers(List<string> RecipientList)
        {
            AdjustExistingProperties("Remove", new Dictionary<string, object> { { "O365.MailEnabledSecurityGroup:AcceptMessagesOnlyFromSendersOrMembers".ToLower(), RecipientList } });
        }
        public void RejectMessagesFromSendersOrMembers(List<string> RecipientList)
        {
            AdjustExistingProperties("Add", new Dictionary<string, object> { { "O365.MailEnabledSecurityGroup:RejectMessagesFromSendersOrMembers".ToLower(), RecipientList } });
        }
        public void RemoveRejectMessagesFromSendersOrMembers(List<string> RecipientList)
        {
            AdjustExistingProperties("Remove", new Dictionary<string, object> { { "O365.MailEnabledSecurityGroup:RejectMessagesFromSendersOrMembers".ToLower(), RecipientList } });
        }
        public void ModeratedBy(List<string> RecipientList)
        {
            AdjustExistingProperties("Add", new Dictionary<string, object> { { "O365.MailEnabledSecurityGroup:ModeratedBy".ToLower(), RecipientList } });
        }
        public void RemoveModeratedBy(List<string> RecipientList)
        {
            AdjustExistingProperties("Remove", new Dictionary<string, object> { { "O365.MailEnabledSecurityGroup:ModeratedBy".ToLower(), RecipientList } });
        }
        public void BypassModerationFromSendersOrMembers(List<string> RecipientList)
        {
            AdjustExistingProperties("Add", new Dictionary<string, object> { { "O365.MailEnabledSecurityGroup:BypassModerationFromSendersOrMembers".ToLower(), RecipientList } });
        }
        public void RemoveBypassModerationFromSendersOrMembers(List<string> RecipientList)
        {
            AdjustExistingProperties("Remove", new Dictionary<string, object> { { "O365.MailEnabledSecurityGroup:BypassModerationFromSendersOrMembers".ToLower(), RecipientList } });
        }
        /// <summary>
        /// Resolves the members with GetRecipientListforSeperateCmd and queues
        /// Add-DistributionGroupMember with Group false. UpdateMemberSequenceId registers the
        /// sequence ids and report message, and its result replaces cmdletSequenceIdLink. The
        /// message takes the group address from targetObject, or calls Get() against Exchange for
        /// the display name when targetObject is null. Group false tells Execute to resolve each
        /// member with GetRecipientForSubsequence.
        /// </summary>
        public void AddMember(List<string> memberUpn)
        {
            memberUpn = GeneralHelpers.GetRecipientListforSeperateCmd(tenantId, memberUpn,false);
            cmdlet = "Add-DistributionGroupMember";
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "BypassSecurityGroupManagerCheck", true);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Group", false);
            cmdletSequenceIdLink = GeneralHelpers.UpdateMemberSequenceId(cmdlet, new Dictionary<string,List<string>> { { ("O365.MailEnabledSecurityGroup:Member").ToLower(), memberUpn } }, "Added Member to MailEnabledSecurityGroup for the '" + (targetObject?.PrimarySmtpAddress ?? Get()?.DisplayName) + "' .See below for List of Members.", cmdletSequenceIdLink, tenantId, true);
            // A second call for the same cmdlet appends to the queued list; the first call stores
            // the resolved list object itself, so later appends also grow that list.
            if (cmdletprop.ContainsKey(cmdlet) && cmdletprop[cmdlet].ContainsKey("Member"))
            {
                ((List<string>)cmdletprop[cmdlet]["Member"]).AddRange(memberUpn.Select(x => x.ToString()));
            }
            else
            {
                // Indexes the cmdlet's entry directly, relying on the AddRequiredParams calls
                // above having created it.
                cmdletprop[cmdlet]["Member"] = memberUpn;
            }
        }

        /// <summary>
        /// Sub-sequence variant: members are resolved with UserListinExchange, ids are registered
        /// under the caller's globalIdentifier, the report names the given PrimarySmtpAddress
        /// without a lookup, and Group true makes Execute resolve each member with
        /// UserListinExchange again. It shares the Add-DistributionGroupMember entry with
        /// AddMember.
        /// </summary>
        public void AddMemberSubtoMESG(List<string> memberUpn, string globalIdentifier, string PrimarySmtpAddress)
        {

            memberUpn = GeneralHelpers.UserListinExchange(tenantId, memberUpn, false, true, false);
            cmdlet = "Add-DistributionGroupMember";
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "BypassSecurityGroupManagerCheck", true);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Group", true);
            cmdletSequenceIdLink = GeneralHelpers.UpdateMemberSequenceId(cmdlet, new Dictionary<string, List<string>> { { globalIdentifier.ToLower(), memberUpn } }, "Added Member to MailEnabledSecurityGroup for the '" + PrimarySmtpAddress + "' .See below for List of Members.", cmdletSequenceIdLink, tenantId);
            if (cmdletprop.ContainsKey(cmdlet) && cmdletprop[cmdlet].ContainsKey("Member"))
            {
                ((List<string>)cmdletprop[cmdlet]["Member"]).AddRange(memberUpn.Select(x => x.ToString()));
            }
            else
            {
                cmdletprop[cmdlet]["Member"] = memberUpn;
            }
        }
        /// <summary>
        /// Removal counterpart of AddMember: same resolution, Group flag and list appending, and
        /// Execute removes members one at a time.
        /// </summary>
        public void RemoveMember(List<string> memberUpn)
        {
            memberUpn = GeneralHelpers.GetRecipientListforSeperateCmd(tenantId,memberUpn,false);
            cmdlet = "Remove-DistributionGroupMember";
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "BypassSecurityGroupManagerCheck", true);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Group", false);
            cmdletSequenceIdLink = GeneralHelpers.UpdateMemberSequenceId(cmdlet, new Dictionary<string, List<string>> { { ("O365.MailEnabledSecurityGroup:Member").ToLower(), memberUpn } }, "Removed Member From MailEnabledSecurityGroup for the '" + (targetObject?.PrimarySmtpAddress??Get()?.DisplayName) + "' .See below for List of Members.", cmdletSequenceIdLink, tenantId, true);
            if (cmdletprop.ContainsKey(cmdlet) && cmdletprop[cmdlet].ContainsKey("Member"))
            {
                ((List<string>)cmdletprop[cmdlet]["Member"]).AddRange(memberUpn.Select(x => x.ToString()));
            }
            else
            {
                cmdletprop[cmdlet]["Member"] = memberUpn;
            }
        }
        /// <summary>
        /// Removal counterpart of AddMemberSubtoMESG, sharing the Remove-DistributionGroupMember
        /// entry with RemoveMember.
        /// </summary>
        public void RemoveMemberSubFromMESG(List<string> memberUpn, string globalIdentifier, string PrimarySmtpAddress)
        {

            memberUpn = GeneralHelpers.UserListinExchange(tenantId, memberUpn, false, true, false);
            cmdlet = "Remove-DistributionGroupMember";
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "BypassSecurityGroupManagerCheck", true);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Group", true);
            cmdletSequenceIdLink = GeneralHelpers.UpdateMemberSequenceId(cmdlet, new Dictionary<string, List<string>> { { globalIdentifier.ToLower(), memberUpn } }, "Removed Member From MailEnabledSecurityGroup for the '" + PrimarySmtpAddress + "' .See below for List of Members.", cmdletSequenceIdLink, tenantId);
            if (cmdletprop.ContainsKey(cmdlet) && cmdletprop[cmdlet].ContainsKey("Member"))
            {
                ((List<string>)cmdletprop[cmdlet]["Member"]).AddRange(memberUpn.Select(x => x.ToString()));
            }
            else
            {
                cmdletprop[cmdlet]["Member"] = memberUpn;
            }
        }
        /// <summary>
        /// Queues Update-DistributionGroupMember, which sets the whole member list to Members
        /// instead of adding or removing. The input is resolved with the flag false, that result
        /// again with true, and only the second list is sent. GetDLMember runs now, at queue time,
        /// to capture the members before the change; the change record gets their GUIDs as old
        /// values, the first resolved list as new values, and JSON of the old addresses (display
        /// name where the address is empty) and of the sent list.
        /// </summary>
        public void UpdateMember(List<string> memberUpn)
        {
            memberUpn = GeneralHelpers.GetRecipientListforSeperateCmd(tenantId,memberUpn,false);
            cmdlet = "Update-DistributionGroupMember";
            CoreHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "BypassSecurityGroupManagerCheck", true);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
            List<string> filteredMemberUpn = GeneralHelpers.GetRecipientListforSeperateCmd(tenantId,memberUpn,true);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Members", filteredMemberUpn);
            List<Recipient> memberListBflUpdate = GetDLMember();
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.MailEnabledSecurityGroup:Member".ToLower(), 
                memberListBflUpdate?.Count > 0 ? memberListBflUpdate.Select(data => data.Guid).ToList() : new List<string>(), 
                memberUpn,
                (memberListBflUpdate?.Count > 0 ? memberListBflUpdate.Select(data => string.IsNullOrEmpty(data.PrimarySmtpAddress) ? data.DisplayName : data.PrimarySmtpAddress.ToString()).ToList() : new List<string>()).ToJsonString()
                ,filteredMemberUpn != null ? filteredMemberUpn.ToJsonString() : null);
        }
        /// <summary>
        /// Reads current members with Get-DistributionGroupMember; ResultSize unlimited lifts the
        /// cmdlet's default result cap so large groups come back whole. Any failure is logged and
        /// yields an empty list, so a failed read looks like an empty group, and UpdateMember then
        /// records no old members.
        /// </summary>
        public List<Recipient> GetDLMember()
        {
            try
            {
                Dictionary<string, object> getMember = new Dictionary<string, object>();
                getMember.Add("Identity", MESGroupUpn);
                getMember.Add("ResultSize", "unlimited");
                Collection<PSObject> psObject = exchClient.Execute("Get-DistributionGroupMember", getMember);
                return PowerShellDataParser.ProcessObjects<Recipient>(PropertyDescriptorCollectionCache.Get(typeof(Recipient)), psObject);
            }
            catch (Exception e)
            {
                Log.Exception(e, null, true);
                return new List<Recipient>();
            }

        }
        /// <summary>
        /// Sends both restrictions in one Set-DistributionGroup call through UpdateProperties,
        /// passing the ints through unchanged.
        /// </summary>
        public void UpdateMembershipApprovals(int joinGroup,int LeaveGroup)
        {
            Dictionary<string,object> propComb = new Dictionary<string,object>();
            propComb["O365.MailEnabledSecurityGroup:MemberJoinRestriction".ToLower()] = joinGroup;
            propComb["O365.MailEnabledSecurityGroup:MemberDepartRestriction".ToLower()] = LeaveGroup;
            UpdateProperties(propComb);
        }
        /// <summary>
        /// Queues an Add-RecipientPermission entry so Execute sees that send-as work exists; the
        /// trustees go to the shared ManageMailboxDelegation, which Execute runs instead of calling
        /// this cmdlet itself.
        /// </summary>
        public void AddSendAsPermission(List<string> TrusteeList)
        {
            cmdlet = "Add-RecipientPermission";
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "AccessRights", "SendAs");
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
            if (mailboxDelegation == null)
                mailboxDelegation = new ManageMailboxDelegation(tenantId, MESGroupUpn);
            mailboxDelegation.AddSendAsPermission(TrusteeList, "o365.mailenabledsecuritygroup:userlist", targetObject?.PrimarySmtpAddress);
        }
        public void RemoveSendAsPermission(List<string> TrusteeList)
        {
            cmdlet = "Remove-RecipientPermission";
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "AccessRights", "SendAs");
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
            // Built around a MailBoxManagement for the same group only when no delegation exists
            // yet; one made by AddSendAsPermission is reused, so adds and removes land in the same
            // delegation.
            if (mailboxDelegation == null)
                mailboxDelegation = new ManageMailboxDelegation(new MailBoxManagement(tenantId, MESGroupUpn, 0L));
            mailboxDelegation.RemoveSendAsPermission(TrusteeList, "o365.mailenabledsecuritygroup:userlist", targetObject?.PrimarySmtpAddress);
        }
        /// <summary>
        /// Routed through UpdateProperties, so the flag becomes one more Set-DistributionGroup
        /// parameter alongside other queued property changes.
        /// </summary>
        public void HideFromAddressListMESG(bool hideFromAddressList)
        {
            UpdateProperties(new Dictionary<string, object> { { ("O365.MailEnabledSecurityGroup:HiddenFromAddressListsEnabled").ToLower(), hideFromAddressList } });
        }
        /// <summary>
        /// Queues owners for Execute, which turns each into a Set-DistributionGroup ManagedBy
        /// change after checking the current owners. Owners are resolved with UserListinExchange
        /// using the same flags Execute applies to the current ManagedBy list, so the presence
        /// checks compare values in the same form.
        /// </summary>
        public void AddOwnerSubtoMESG(List<string> memberUpn, string globalIdentifier, string PrimarySmtpAddress)
        {
 
            memberUpn = GeneralHelpers.UserListinExchange(tenantId, memberUpn, false, true, false);
            cmdlet = "Add-DistributionGroupOwner";
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "BypassSecurityGroupManagerCheck", true);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
            cmdletSequenceIdLink = GeneralHelpers.UpdateMemberSequenceId(cmdlet, new Dictionary<string, List<string>> { { globalIdentifier.ToLower(), memberUpn } }, "Added Owner to MailEnabledSecurityGroup for the '" + PrimarySmtpAddress + "' .See below for List of Owners.", cmdletSequenceIdLink,tenantId);
            if (cmdletprop.ContainsKey(cmdlet) && cmdletprop[cmdlet].ContainsKey("Owner"))
            {
                ((List<string>)cmdletprop[cmdlet]["Owner"]).AddRange(memberUpn.Select(x => x.ToString()));
            }
            else
            {
                cmdletprop[cmdlet]["Owner"] = memberUpn;
            }
        }
        /// <summary>
        /// Removal counterpart of AddOwnerSubtoMESG; Execute refuses to remove an owner missing
        /// from the current ManagedBy list.
        /// </summary>
        public void RemoveOwnerSubFromMESG(List<string> memberUpn, string globalIdentifier, string PrimarySmtpAddress)
        {
            memberUpn = GeneralHelpers.UserListinExchange(tenantId, memberUpn, false, true, false);
            cmdlet = "Remove-DistributionGroupOwner";
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "BypassSecurityGroupManagerCheck", true);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
            cmdletSequenceIdLink = GeneralHelpers.UpdateMemberSequenceId(cmdlet, new Dictionary<string, List<string>> { { globalIdentifier.ToLower(), memberUpn } }, "Removed Owner From MailEnabledSecurityGroup for the '" + PrimarySmtpAddress + "' .See below for List of Owners.", cmdletSequenceIdLink, tenantId);
            if (cmdletprop.ContainsKey(cmdlet) && cmdletprop[cmdlet].ContainsKey("Owner"))
            {
                ((List<string>)cmdletprop[cmdlet]["Owner"]).AddRange(memberUpn.Select(x => x.ToString()));
            }
            else
            {
                cmdletprop[cmdlet]["Owner"] = memberUpn;
            }
        }
        /// <summary>
        /// Reads the group with Get-DistributionGroup and parses the first returned object; an
        /// empty result throws on that index and ends in the general catch. Status is reported
        /// against the function id for MailEnabledSecurityGroupManagement.Get on success and on
        /// failure, and any failure returns null. The parsed group goes to a local that shadows the
        /// targetObject property, leaving the property unchanged.
        /// </summary>
        public MailEnabledSecurityGroup Get()
        {
            var fId = ManagementFunctionInfo.Get("MailEnabledSecurityGroupManagement.Get").functionId;
            try
            {
                Dictionary<string, object> param = new Dictionary<string, object>();
                param.Add("Identity", MESGroupUpn);

                Collection<PSObject> psObject = exchClient.Execute("Get-DistributionGroup", param);
                MailEnabledSecurityGroup targetObject = PowerShellDataParser.ProcessObject<MailEnabledSecurityGroup>(PropertyDescriptorCollectionCache.Get(typeof(MailEnabledSecurityGroup)), psObject[0]);
                GeneralHelpers.updateCurrentExecutionStatus(true, fId, null, "graphapi");
                return targetObject;
            }
            catch (OutlookClientException olEx)
            {
                GeneralHelpers.updateCurrentExecutionStatus(false, fId, olEx, "restApi");
                return null;

            }
            catch (Exception e)
            {
                GeneralHelpers.updateCurrentExecutionStatus(false, fId, e, "powershell");
                return null;
            }
        }
        /// <summary>
        /// Runs every queued cmdlet and returns false if any cmdlet or entry was skipped or failed,
        /// true otherwise. A failure in one cmdlet is recorded against its sequence ids and does
        /// not stop the remaining cmdlets.
        /// </summary>
        public bool Execute()
        {
            bool flag = true;
            bool delegationExecuted = false;
            foreach (string cmdlet in cmdletprop.Keys)
            {
                // Cmdlets whose sequence ids the tenant's management mode does not allow are
                // skipped and counted as failed; cmdlets with no registered sequence ids bypass
                // this check.
                if (cmdletSequenceIdLink.ContainsKey(cmdlet) && !GeneralHelpers.IsManagementModeEnabled(tenantId, cmdletSequenceIdLink[cmdlet]))
                {
                    flag = false;
                    continue;
                }
                // The Identity and ErrorAction Stop from requiredParam join the cmdlet's own
                // parameters here, just before it runs.
                cmdletprop[cmdlet].Add(requiredParam);
                try
                {
                    // Member cmdlets run once per member. Member and Group are queue-only keys and
                    // are removed before any call; each pass sets Member to one resolved
                    // recipient, via UserListinExchange for sub-sequence entries and
                    // GetRecipientForSubsequence otherwise.
                    if (cmdlet == "Add-DistributionGroupMember" || cmdlet == "Remove-DistributionGroupMember")
                    {
                        List<string> memberInput = (List<string>)cmdletprop[cmdlet]["Member"];
                        cmdletprop[cmdlet].Remove("Member");
                        var isGroup = (bool)cmdletprop[cmdlet]["Group"];
                        cmdletprop[cmdlet].Remove("Group");
                        // The i-th member reports to the i-th sequence id. Example: members x, y,
                        // z with ids a, b, c; if the call for y throws, b is marked failed while a
                        // and c succeed, and Execute returns false.
                        for (int i = 0; i < memberInput.Count; i++)
                        {
                            try
                            {
                                if(isGroup)
                                    CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Member", GeneralHelpers.UserListinExchange(tenantId, new List<string> { memberInput[i] }, true, false, false)[0]);
                                else
                                    CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Member", GeneralHelpers.GetRecipientForSubsequence(tenantId, memberInput[i], true));
                                exchClient.Execute(cmdlet, cmdletprop[cmdlet]);
                                ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(new List<string> { cmdletSequenceIdLink[cmdlet][i] });
                            }
                            catch (OutlookClientException olEx)
                            {
                                flag = false;
                                GeneralHelpers.UpdateExectutionError(olEx, new List<string> { cmdletSequenceIdLink[cmdlet][i] }, "restApi");
                            }
                            catch (Exception e)
                            {
                                flag = false;
                                GeneralHelpers.UpdateExectutionError(e, new List<string> { cmdletSequenceIdLink[cmdlet][i] }, "powershell");
                            }
                        }
                    }
                    else if (cmdlet == "Add-RecipientPermission" || cmdlet == "Remove-RecipientPermission")
                    {
                        // Send-as changes are delegated. The shared delegation runs once, and its
                        // result is combined with the flag.
                        if (!delegationExecuted)
                        {
                            delegationExecuted = true;
                            // The delegation is called before flag is read, so it still runs after
                            // earlier failures.
                            flag = mailboxDelegation.Execute() && flag;
                        }
                    }
                    else if (cmdlet == "Add-DistributionGroupOwner" || cmdlet == "Remove-DistributionGroupOwner")
                    {
                        // Owner changes are sent as Set-DistributionGroup with a ManagedBy
                        // hashtable keyed Add or Remove; the owner cmdlet names serve only as
                        // queue keys.
                        string setCmdlet = "Set-DistributionGroup";
                        List<string> memberInput = (List<string>)cmdletprop[cmdlet]["Owner"];
                        cmdletprop[cmdlet].Remove("Owner");
                        for (int i = 0; i < memberInput.Count; i++)
                        {
                            List<string> managedByData;
                            try
                            {
                                // Current owners are read again for each entry, so an owner
                                // changed earlier in this loop is seen by the next check.
                                // ManagedBy is parsed as a JSON array of strings; any read, parse
                                // or resolve failure leaves an empty list, which fails every
                                // removal check and lets every add through.
                                string returnData = this.Get()?.ManagedBy ?? string.Empty;
                                managedByData = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(returnData) ?? new List<string>();
                                managedByData = GeneralHelpers.UserListinExchange(tenantId, managedByData, false, true, false);
                            }
                            catch
                            {
                                managedByData = new List<string>();
                            }
                            // Removing an owner who is absent, or adding one already present, is
                            // reported as an error for that entry without calling Exchange, and
                            // makes the result false.
                            if (cmdlet == "Remove-DistributionGroupOwner" && (managedByData.Count() < 0 || !managedByData.Contains(memberInput[i])))
                            {
                                flag = false;
                                ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string> { cmdletSequenceIdLink[cmdlet][i] }, "The Given User is Not Present in the Mail-Enabled Security Group");

                            }

                            else if (cmdlet == "Add-DistributionGroupOwner" && managedByData.Contains(memberInput[i]))
                            {
                                flag = false;
                                ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string> { cmdletSequenceIdLink[cmdlet][i] }, "The Given User is Already Present in the Mail-Enabled Security Group");

                            }
                            else
                            {

                                try
                                {
                                    if (cmdlet == "Add-DistributionGroupOwner")
                                        CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "ManagedBy", new Hashtable { { "Add", GeneralHelpers.UserListinExchange(tenantId, new List<string>() { memberInput[i] }, true, false, false)} });
                                    else
                                        CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "ManagedBy", new Hashtable { { "Remove", GeneralHelpers.UserListinExchange(tenantId, new List<string>() { memberInput[i] }, true, false, false) } });
                                    // Runs with the owner cmdlet's parameter set, which carries
                                    // BypassSecurityGroupManagerCheck, Confirm, ErrorAction and
                                    // the group Identity along with ManagedBy.
                                    exchClient.Execute(setCmdlet, cmdletprop[cmdlet]);
                                    ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(new List<string> { cmdletSequenceIdLink[cmdlet][i] });
                                }
                                catch (OutlookClientException olEx)
                                {
                                    flag = false;
                                    GeneralHelpers.UpdateExectutionError(olEx, new List<string> { cmdletSequenceIdLink[cmdlet][i] }, "restApi");
                                }
                                catch (Exception e)
                                {
                                    flag = false;
                                    GeneralHelpers.UpdateExectutionError(e, new List<string> { cmdletSequenceIdLink[cmdlet][i] }, "powershell");
                                }
                            }
                        }
                    }
                    else
                    {


                        // Each remaining cmdlet, such as Set-DistributionGroup,
                        // New-DistributionGroup, Remove-DistributionGroup or
                        // Update-DistributionGroupMember, runs as one call, and all of its
                        // sequence ids succeed or fail together.
                        Collection<PSObject> result = exchClient.Execute(cmdlet, cmdletprop[cmdlet]);
                        ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(cmdletSequenceIdLink[cmdlet]);
                        // After a create, the returned group is parsed and its name, description
                        // and address recorded as changes with no old value; the address is also
                        // published through outputParams.
                        if (cmdlet == "New-DistributionGroup")
                        {
                            MailEnabledSecurityGroup newmailEnabledSecurityGroup = PowerShellDataParser.ProcessObject<MailEnabledSecurityGroup>(PropertyDescriptorCollectionCache.Get(typeof(MailEnabledSecurityGroup)), result[0]);
                            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.MailEnabledSecurityGroup:Name".ToLower(), null, newmailEnabledSecurityGroup.Name);
                            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.MailEnabledSecurityGroup:Description".ToLower(), null, newmailEnabledSecurityGroup.Description);
                            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.MailEnabledSecurityGroup:PrimarySmtpAddress".ToLower(), null, newmailEnabledSecurityGroup.PrimarySmtpAddress);
                            ManagementTaskContext.GetCurrentContext()?.setOutputValue(newmailEnabledSecurityGroup.PrimarySmtpAddress, outputParams);

                        }
                    }
                }
                catch (OutlookClientException olEx)
                {
                    // An error outside the per-entry loops marks every sequence id of the cmdlet
                    // as failed.
                    flag = false;
                    GeneralHelpers.UpdateExectutionError(olEx, cmdletSequenceIdLink[cmdlet], "restApi");
                }
                catch (Exception e)
                {
                    flag = false;
                    GeneralHelpers.UpdateExectutionError(e, cmdletSequenceIdLink[cmdlet], "powershell");
                }
            }
            // Disposed after the last cmdlet; Get and GetDLMember use this same client, so calling
            // them on the instance after Execute goes through a disposed client.
            exchClient.Dispose();
            return flag;
        }
    }
}
