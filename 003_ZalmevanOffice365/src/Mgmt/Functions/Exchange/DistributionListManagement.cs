/*
 * Collects Exchange Online distribution-group changes as queued cmdlet calls and then runs them in
 * one batch. Each action method writes a cmdlet name and its parameters into cmdletprop and
 * registers tracking sequence ids in cmdletSequenceIdLink. Before Execute, the only calls that
 * reach Exchange are lookups made by Get, GetDLMember and the recipient-resolving helpers. Execute
 * walks the queued cmdlets and runs member and owner changes one recipient at a time. It hands
 * send-as work to a ManageMailboxDelegation helper, runs everything else as single calls, and
 * reports each sequence id's outcome to the current ManagementTaskContext. The ExchangeClient
 * created in Initialize serves all of these and is disposed when Execute ends.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Newtonsoft.Json;
using Zalmevan.Office365.Operations.Outlook;
using GeneralHelpers = Zalmevan.Office365.Mgmt.Utils.GeneralHelpers;
using CoreHelpers = Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers;

namespace Zalmevan.Office365.Mgmt.Functions.Exchange
{
    public class DistributionListManagement : IManagementFunction<DistributionList>
    {
        /// <summary>
        /// Created lazily by AddSendAsPermission or RemoveSendAsPermission, whichever is called
        /// first. Both methods then share it, so one delegation Execute runs every queued send-as
        /// change.
        /// </summary>
        private ManageMailboxDelegation mailboxDelegation;
        public ExchangeClient exchClient;
        public int tenantId;
        public string dlUpn;
        /// <summary>
        /// Maps a cmdlet name to the ordered sequence ids that track its actions. Execute uses it
        /// to check management mode and to report success or failure per id. For the member and
        /// owner cmdlets, the id at index i must belong to the recipient at index i of the queued
        /// list.
        /// </summary>
        Dictionary<string, List<string>> cmdletSequenceIdLink;
        /// <summary>
        /// cmdlet form by the management functions
        /// </summary>
        public string cmdlet;

        /// <summary>
        /// The Dl object to update.
        /// If the Dl is being added, then it still will point to a newly created object.
        /// </summary>
        public DistributionList objectToUpdate { get; set; }

        /// <summary>
        /// The retrieved Dl prior to updation.
        /// If the Dl is being added, then it will be null.
        /// </summary>
        public DistributionList targetObject { get; set; }

        /// <summary>
        /// The properties being updated.
        /// </summary>
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }

        /// <summary>
        /// Passed to setOutputValue when New-DistributionGroup succeeds, so the new group's primary
        /// SMTP address can be published as an output. Nothing in this class assigns it.
        /// </summary>
        public Dictionary<string, string> outputParams { get; set; }

        /// <summary>
        /// To diffrentiate the adding and editing
        /// </summary>
        public bool isObjectToBeAdded { get; set; }

        /// <summary>
        /// Parameters attached to every queued cmdlet in Execute. It holds Identity (only when a
        /// UPN was supplied) and always holds ErrorAction Stop.
        /// </summary>
        public Dictionary<string, object> requiredParam { get; set; }
        /// <summary>
        /// Keyed by cmdlet name, so repeated calls that queue the same cmdlet build up one
        /// parameter set, and Execute runs each name once. The member and owner cmdlets are the
        /// exception, since they are run per recipient.
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> cmdletprop { get; set; }

        public DistributionListManagement(int tenantId, string dlUpn)
        {
            Initialize(tenantId, dlUpn);
        }

        public DistributionListManagement(int tenantId)
        {
            Initialize(tenantId, null);
        }

        public DistributionListManagement(TenantMgmt tenantInfo, string dlUpn)
        {
            Initialize(tenantInfo.tenantId, dlUpn);
        }

        public DistributionListManagement(TenantMgmt tenantInfo)
        {
            Initialize(tenantInfo.tenantId, null);
        }

        /// <summary>
        /// Without a UPN, Identity is never set, so the tenant-only constructors suit
        /// CreateDistributionList, while Set, Remove and Get calls need the UPN form. ErrorAction
        /// Stop turns non-terminating PowerShell errors into exceptions, which the catch blocks in
        /// Execute depend on to detect failures.
        /// </summary>
        public void Initialize(int tenantId, string dlUpn = null)
        {
            this.tenantId = tenantId;
            exchClient = new ExchangeClient(tenantId, ExchangeClientType.Default, false, false);
            objectToUpdate = new DistributionList();
            requiredParam = new Dictionary<string, object>();
            propertiesToBeUpdated = new Dictionary<string, object>();
            if (dlUpn != null)
            {
                requiredParam.Add("Identity", dlUpn);
                this.dlUpn = dlUpn;
            }
            requiredParam.Add("ErrorAction", "Stop");
            cmdletprop = new Dictionary<string, Dictionary<string, object>>();
            cmdletSequenceIdLink = new Dictionary<string, List<string>>();
        }

        /// <summary>
        /// An empty or null dictionary queues nothing. Instead it records a message naming the
        /// group by the fetched DisplayName, falling back to dlUpn.
        /// </summary>
        public void UpdateProperties(Dictionary<string, object> toUpdate)
        {
            if (!toUpdate.IsNullOrEmpty())
            {
                // Every caller shares the single Set-DistributionGroup entry, so several
                // UpdateProperties calls before Execute merge into one Set-DistributionGroup run.
                cmdlet = "Set-DistributionGroup";
                CoreHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
                toUpdate = GeneralHelpers.UpdateExchangeProperties(toUpdate, this);
                // Keys arrive in the lowercased "o365.distributionlist:<name>" form that the
                // wrapper methods below build. Each is mapped to a DistributionList property name
                // before being queued.
                foreach (var prop in toUpdate)
                {
                    try
                    {
                        string key = ManagementObjectManager.GetPropertyName<DistributionList>(prop.Key);
                        CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, key, prop.Value);
                    }
                    catch (Exception err)
                    {
                        // A property that cannot be mapped or queued is logged and skipped, and
                        // the remaining properties are still queued.
                        Log.Exception(err, $"{prop.Key} {prop.Value}", true);
                    }
                }
            }
            else
            {
                GeneralHelpers.UpdateEmptyProperties("UpdateDLEmptyProperties", $"No input values were provided to update the properties of the distribution list '{targetObject?.DisplayName ?? dlUpn }'", cmdletSequenceIdLink);
            }
        }

        /// <summary>
        /// Used for list-valued properties that are changed relative to the current value rather
        /// than replaced. The action ("Add" or "Remove") is passed to ExistingExchangeProperties,
        /// which shapes the values before they are queued on Set-DistributionGroup.
        /// </summary>
        public void AdjustExistingProperties(string action, Dictionary<string, object> toUpdate, bool NeedCustomHandler = false)
        {
            cmdlet = "Set-DistributionGroup";
            CoreHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            toUpdate = GeneralHelpers.ExistingExchangeProperties(toUpdate, this, action, NeedCustomHandler);
            foreach (var prop in toUpdate)
            {
                try
                {
                    string key = ManagementObjectManager.GetPropertyName<DistributionList>(prop.Key);
                    CoreHelpers.AddRequiredParamsWithExisting(cmdletprop, cmdlet, key, prop.Value, "Add");
                }
                catch (Exception err)
                {
                    Log.Exception(err, $"{prop.Key} {prop.Value}", true);
                }
            }
        }

        /// <summary>
        /// Resets propertiesToBeUpdated and flags the object as new. Name and PrimarySmtpAddress
        /// are inserted with Add, while Description and the mapped otherProperties go through the
        /// indexer. An extra property that maps to an existing name, such as Description, therefore
        /// overwrites the argument value. Unlike UpdateProperties, a key that fails to map is not
        /// caught here.
        /// </summary>
        public void CreateDistributionList(string name, string description, string primarySmtpAddress, Dictionary<string, object> otherProperties = null)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            isObjectToBeAdded = true;
            cmdlet = "New-DistributionGroup";
            CoreHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            propertiesToBeUpdated.Add("Name", name);
            propertiesToBeUpdated["Description"] = description;
            propertiesToBeUpdated.Add("PrimarySmtpAddress", primarySmtpAddress);
            if (otherProperties != null)
            {
                foreach (var prop in otherProperties)
                {
                    string key = ManagementObjectManager.GetPropertyName<DistributionList>(prop.Key);
                    propertiesToBeUpdated[key] = prop.Value;
                }
            }
            // propertiesToBeUpdated is copied into the New-DistributionGroup entry only after all
            // overrides are applied, so the last value written for each name is the one sent.
            foreach (var prop in propertiesToBeUpdated)
            {
                CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, prop.Key, prop.Value);
            }
        }

        /// <summary>
        /// The group is named by the Identity in requiredParam, so this needs an instance built
        /// with a UPN. Confirm false suppresses Exchange's confirmation prompt during unattended
        /// runs.
        /// </summary>
        public void DeleteDL()
        {
            cmdlet = "Remove-DistributionGroup";
            CoreHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
        }

        /// <summary>
        /// Owner and permission-list wrappers. Each builds a one-entry dictionary keyed by the
        /// lowercased global property identifier and routes it through AdjustExistingProperties
        /// with "Add" or "Remove", so all of them merge into the queued Set-DistributionGroup call.
        /// </summary>
        public void AddOwnerToDL(List<string> owners) => AdjustExistingProperties("Add", new Dictionary<string, object>() { { "O365.DistributionList:ManagedBy".ToLower(), owners } });

        public void RemoveOwnerFromDL(List<string> owners) => AdjustExistingProperties("Remove", new Dictionary<string, object>() { { "O365.DistributionList:ManagedBy".ToLower(), owners } });

        public void GrantSendOnBehalfTo(List<string> RecipientList) => AdjustExistingProperties("Add", new Dictionary<string, object>() { { "O365.DistributionList:GrantSendOnBehalfTo".ToLower(), RecipientList } });

        public void RemoveGrantSendOnBehalfTo(List<string> RecipientList) => AdjustExistingProperties("Remove", new Dictionary<string, object>() { { "O365.DistributionList:GrantSendOnBehalfTo".ToLower(), RecipientList } });

        public void AcceptMessageOnlyFromSendersOrMembers(List<string> RecipientList) => AdjustExistingProperties("Add", new Dictionary<string, object>() { { "O365.DistributionList:AcceptMessagesOnlyFromSendersOrMembers".ToLower(), RecipientList } });

        public void RemoveAcceptMessageOnlyFromSendersOrMembers(List<string> RecipientList) => AdjustExistingProperties("Remove", new Dictionary<string, object>() { { "O365.DistributionList:AcceptMessagesOnlyFromSendersOrMembers".ToLower(), RecipientList } });

        public void RejectMessagesFromSendersOrMembers(List<string> RecipientList) => AdjustExistingProperties("Add", new Dictionary<string, object>() { { "O365.DistributionList:RejectMessagesFromSendersOrMembers".ToLower(), RecipientList } });

        public void RemoveRejectMessagesFromSendersOrMembers(List<string> RecipientList) => AdjustExistingProperties("Remove", new Dictionary<string, object>() { { "O365.DistributionList:RejectMessagesFromSendersOrMembers".ToLower(), RecipientList } });

        public void ModeratedBy(List<string> RecipientList) => AdjustExistingProperties("Add", new Dictionary<string, object>() { { "O365.DistributionList:ModeratedBy".ToLower(), RecipientList } });

        public void RemoveModeratedBy(List<string> RecipientList) => AdjustExistingProperties("Remove", new Dictionary<string, object>() { { "O365.DistributionList:ModeratedBy".ToLower(), RecipientList } });

        public void BypassModerationFromSendersOrMembers(List<string> RecipientList) => AdjustExistingProperties("Add", new Dictionary<string, object>() { { "O365.DistributionList:BypassModerationFromSendersOrMembers".ToLower(), RecipientList } });

        public void RemoveBypassModerationFromSendersOrMembers(List<string> RecipientList) => AdjustExistingProperties("Remove", new Dictionary<string, object>() { { "O365.DistributionList:BypassModerationFromSendersOrMembers".ToLower(), RecipientList } });

        /// <summary>
        /// Queues a per-member Add-DistributionGroupMember run. Recipients are resolved through
        /// GetRecipientListforSeperateCmd, and Group is false, so Execute later resolves each one
        /// with GetRecipientForSubsequence. When targetObject is null, the tracking message calls
        /// Get(), which makes a live lookup and records an execution status.
        /// </summary>
        public void AddMemberToDL(List<string> memberUpn)
        {
            memberUpn = GeneralHelpers.GetRecipientListforSeperateCmd(tenantId, memberUpn, false);
            cmdlet = "Add-DistributionGroupMember";
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Group", false);
            cmdletSequenceIdLink = GeneralHelpers.UpdateMemberSequenceId(cmdlet, new Dictionary<string, List<string>>() { { "O365.DistributionList:Member".ToLower(), memberUpn } }, "Added Member to DL for the '" + (targetObject?.PrimarySmtpAddress ?? Get()?.DisplayName) + "' .See below for List of Members.", cmdletSequenceIdLink, tenantId, true);
            // A second call appends to the list already queued instead of replacing it. The
            // sequence ids returned by UpdateMemberSequenceId grow the same way, which keeps both
            // lists aligned index by index. The else branch indexes cmdletprop[cmdlet] directly,
            // so it depends on the AddRequiredParams calls above having created that entry.
            if (cmdletprop.ContainsKey(cmdlet) && cmdletprop[cmdlet].ContainsKey("Member"))
                ((List<string>)cmdletprop[cmdlet]["Member"]).AddRange(memberUpn.Select(x => x.ToString()));
            else
                cmdletprop[cmdlet]["Member"] = memberUpn;
        }

        /// <summary>
        /// Variant driven by a caller-supplied global identifier and address. Recipients are
        /// resolved with UserListinExchange, and Group is true, so Execute resolves each member
        /// again with UserListinExchange rather than GetRecipientForSubsequence.
        /// </summary>
        public void AddMemberSubToDL(List<string> memberUpn, string globalIdentifier, string PrimarySmtpAddress)
        {
            memberUpn = GeneralHelpers.UserListinExchange(tenantId, memberUpn, false, true);
            cmdlet = "Add-DistributionGroupMember";
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Group", true);
            cmdletSequenceIdLink = GeneralHelpers.UpdateMemberSequenceId(cmdlet, new Dictionary<string, List<string>>() { { globalIdentifier.ToLower(), memberUpn } }, "Added Member to DL for the '" + PrimarySmtpAddress + "' .See below for List of Members.", cmdletSequenceIdLink, tenantId);
            if (cmdletprop.ContainsKey(cmdlet) && cmdletprop[cmdlet].ContainsKey("Member"))
                ((List<string>)cmdletprop[cmdlet]["Member"]).AddRange(memberUpn.Select(x => x.ToString()));
            else
                cmdletprop[cmdlet]["Member"] = memberUpn;
        }

        /// <summary>
        /// Mirrors AddMemberToDL for removal, with Group false and GetRecipientListforSeperateCmd
        /// resolution. Its queued list and sequence ids must stay aligned in the same way.
        /// </summary>
        public void RemoveMemberFromDL(List<string> memberUpn)
        {
            memberUpn = GeneralHelpers.GetRecipientListforSeperateCmd(tenantId, memberUpn, false);
            cmdlet = "Remove-DistributionGroupMember";
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Group", false);
            cmdletSequenceIdLink = GeneralHelpers.UpdateMemberSequenceId(cmdlet, new Dictionary<string, List<string>>() { { "O365.DistributionList:Member".ToLower(), memberUpn } }, "Removed Member From DL for the '" + (targetObject?.PrimarySmtpAddress ?? Get()?.DisplayName) + "' .See below for List of Members.", cmdletSequenceIdLink, tenantId, true);
            if (cmdletprop.ContainsKey(cmdlet) && cmdletprop[cmdlet].ContainsKey("Member"))
                ((List<string>)cmdletprop[cmdlet]["Member"]).AddRange(memberUpn.Select(x => x.ToString()));
            else
                cmdletprop[cmdlet]["Member"] = memberUpn;
        }

        /// <summary>
        /// Mirrors AddMemberSubToDL for removal. Group is true, so members are re-resolved with
        /// UserListinExchange at execution time.
        /// </summary>
        public void RemoveMemberSubFromDL(List<string> memberUpn, string globalIdentifier, string PrimarySmtpAddress)
        {
            memberUpn = GeneralHelpers.UserListinExchange(tenantId, memberUpn, false, true);
            cmdlet = "Remove-DistributionGroupMember";
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Group", true);
            cmdletSequenceIdLink = GeneralHelpers.UpdateMemberSequenceId(cmdlet, new Dictionary<string, List<string>>() { { globalIdentifier.ToLower(), memberUpn } }, "Removed Member From DL for the '" + PrimarySmtpAddress + "' .See below for List of Members.", cmdletSequenceIdLink, tenantId);
            if (cmdletprop.ContainsKey(cmdlet) && cmdletprop[cmdlet].ContainsKey("Member"))
                ((List<string>)cmdletprop[cmdlet]["Member"]).AddRange(memberUpn.Select(x => x.ToString()));
            else
                cmdletprop[cmdlet]["Member"] = memberUpn;
        }

        /// <summary>
        /// Replaces the whole membership in one Update-DistributionGroupMember call. The list is
        /// resolved twice: the first pass feeds the change record, and the second pass, with the
        /// flag set to true, yields the Members value that is actually sent.
        /// </summary>
        public void UpdateMemberToDL(List<string> memberUpn)
        {
            memberUpn = GeneralHelpers.GetRecipientListforSeperateCmd(tenantId, memberUpn, false);
            cmdlet = "Update-DistributionGroupMember";
            CoreHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
            var filteredMember = GeneralHelpers.GetRecipientListforSeperateCmd(tenantId, memberUpn, true);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Members", filteredMember);

            // Read before Execute so the change record captures membership as it was. Because
            // GetDLMember returns an empty list on failure, a failed read is recorded as "no
            // previous members".
            var previousMembers = GetDLMember();
            // Old values are the previous members' Guids, with a JSON list of each member's
            // primary SMTP address, or display name when the address is empty, as the readable
            // form. New values are memberUpn and the filtered list as JSON. Example: a previous
            // member with no address and display name "Room A" appears as "Room A".
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.DistributionList:Member".ToLower(), previousMembers?.Count > 0 ? previousMembers.Select(data => data.Guid).ToList() : new List<string>(), memberUpn, previousMembers?.Count > 0 ? previousMembers.Select(data => { return string.IsNullOrEmpty(data.PrimarySmtpAddress) ? data.DisplayName : data.PrimarySmtpAddress; }).ToList().ToJsonString(false) : new List<string>().ToJsonString(false), filteredMember != null ? filteredMember.ToJsonString(false) : null);
        }

        /// <summary>
        /// Uses ResultSize unlimited so large groups are not truncated. Any exception is logged and
        /// yields an empty list, which callers cannot tell apart from an empty group.
        /// </summary>
        public List<Recipient> GetDLMember()
        {
            try
            {
                Dictionary<string, object> paramDict = new Dictionary<string, object>();
                paramDict.Add("Identity", dlUpn);
                paramDict.Add("ResultSize", "unlimited");
                Collection<PSObject> memberList = exchClient.Execute("Get-DistributionGroupMember", paramDict);
                return PowerShellDataParser.ProcessObjects<Recipient>(PropertyDescriptorCollectionCache.Get(typeof(Recipient)), memberList);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return new List<Recipient>();
            }
        }

        /// <summary>
        /// Both restrictions go through UpdateProperties, so they join any other queued
        /// Set-DistributionGroup properties. The integers are passed through unchanged for the
        /// property mapping to interpret.
        /// </summary>
        public void UpdateMembershipApprovals(int joinGroup, int LeaveGroup)
        {
            Dictionary<string, object> membershipApprovals = new Dictionary<string, object>();
            membershipApprovals["O365.DistributionList:MemberJoinRestriction".ToLower()] = joinGroup;
            membershipApprovals["O365.DistributionList:MemberDepartRestriction".ToLower()] = LeaveGroup;
            UpdateProperties(membershipApprovals);
        }

        /// <summary>
        /// Queuing Add-RecipientPermission is what sends Execute into its delegation branch. The
        /// trustees themselves are queued on the shared mailboxDelegation helper, labelled with the
        /// DL's primary SMTP address when targetObject is loaded.
        /// </summary>
        public void AddSendAsPermission(List<string> TrusteeList)
        {
            cmdlet = "Add-RecipientPermission";
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "AccessRights", "SendAs");
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
            if (mailboxDelegation == null) { mailboxDelegation = new ManageMailboxDelegation(tenantId, dlUpn); }
            mailboxDelegation.AddSendAsPermission(TrusteeList, "o365.distributionlist:userlist", targetObject?.PrimarySmtpAddress);
        }

        /// <summary>
        /// Counterpart of AddSendAsPermission. If AddSendAsPermission already created the helper,
        /// that same instance receives the removals, so one delegation run covers both.
        /// </summary>
        public void RemoveSendAsPermission(List<string> TrusteeList)
        {
            cmdlet = "Remove-RecipientPermission";
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "AccessRights", "SendAs");
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
            if (mailboxDelegation == null) { mailboxDelegation = new ManageMailboxDelegation(new MailBoxManagement(tenantId, dlUpn)); }
            mailboxDelegation.RemoveSendAsPermission(TrusteeList, "o365.distributionlist:userlist", targetObject?.PrimarySmtpAddress);
        }

        /// <summary>
        /// Joins the shared Set-DistributionGroup entry, so RoomList is sent together with any
        /// other queued property updates.
        /// </summary>
        public void EnableRoomList()
        {
            cmdlet = "Set-DistributionGroup";
            CoreHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "RoomList", true);
        }

        /// <summary>
        /// Routed through UpdateProperties with the lowercased global identifier, so the boolean is
        /// mapped to its property name there.
        /// </summary>
        public void HideFromAddressListDL(bool hideFromAddressList) => UpdateProperties(new Dictionary<string, object>() { { "O365.DistributionList:HiddenFromAddressListsEnabled".ToLower(), hideFromAddressList } });

        /// <summary>
        /// Queues one owner change per user for Execute, which performs it as a ManagedBy Add on
        /// Set-DistributionGroup. Users are resolved with UserListinExchange(false, true), the same
        /// form Execute uses for the current owner list, so the presence checks compare like with
        /// like.
        /// </summary>
        public void AddOwnerSubtoDL(List<string> memberUpn, string globalIdentifier, string PrimarySmtpAddress)
        {
            memberUpn = GeneralHelpers.UserListinExchange(tenantId, memberUpn, false, true);
            cmdlet = "Add-DistributionGroupOwner";
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
            cmdletSequenceIdLink = GeneralHelpers.UpdateMemberSequenceId(cmdlet, new Dictionary<string, List<string>>() { { globalIdentifier.ToLower(), memberUpn } }, "Added Owner to Distribution List for the '" + PrimarySmtpAddress + "' .See below for List of Owners.", cmdletSequenceIdLink, tenantId);
            // Appends to owners already queued under this cmdlet, so the owner list stays aligned
            // with the sequence ids built by UpdateMemberSequenceId. The else branch relies on the
            // AddRequiredParams call above having created the cmdlet's entry.
            if (cmdletprop.ContainsKey(cmdlet) && cmdletprop[cmdlet].ContainsKey("Owner"))
                ((List<string>)cmdletprop[cmdlet]["Owner"]).AddRange(memberUpn.Select(x => x.ToString()));
            else
                cmdletprop[cmdlet]["Owner"] = memberUpn;
        }

        /// <summary>
        /// Queues owner removals. Execute rejects any user not found in the group's current
        /// ManagedBy list before sending a ManagedBy Remove.
        /// </summary>
        public void RemoveOwnerSubFromDL(List<string> memberUpn, string globalIdentifier, string PrimarySmtpAddress)
        {
            memberUpn = GeneralHelpers.UserListinExchange(tenantId, memberUpn, false, true);
            cmdlet = "Remove-DistributionGroupOwner";
            CoreHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
            cmdletSequenceIdLink = GeneralHelpers.UpdateMemberSequenceId(cmdlet, new Dictionary<string, List<string>>() { { globalIdentifier.ToLower(), memberUpn } }, "Removed Owner From Distribution List for the '" + PrimarySmtpAddress + "' .See below for List of Owners.", cmdletSequenceIdLink, tenantId);
            if (cmdletprop.ContainsKey(cmdlet) && cmdletprop[cmdlet].ContainsKey("Owner"))
                ((List<string>)cmdletprop[cmdlet]["Owner"]).AddRange(memberUpn.Select(x => x.ToString()));
            else
                cmdletprop[cmdlet]["Owner"] = memberUpn;
        }

        /// <summary>
        /// Fetches the group named by dlUpn and parses the first result. Any failure, including an
        /// empty result where dlList[0] throws, returns null after the status is recorded. Callers
        /// therefore use null-conditional access on the result.
        /// </summary>
        public DistributionList Get()
        {
            // Looked up before the try block, so a missing function registration throws to the
            // caller rather than returning null.
            int function_id = ManagementFunctionInfo.Get("DistributionListManagement.Get").functionId;
            try
            {
                Dictionary<string, object> paramDict = new Dictionary<string, object>();
                paramDict.Add("Identity", dlUpn);
                Collection<PSObject> dlList = exchClient.Execute("Get-DistributionGroup", paramDict);
                var dl = PowerShellDataParser.ProcessObject<DistributionList>(PropertyDescriptorCollectionCache.Get(typeof(DistributionList)), dlList[0]);
                GeneralHelpers.updateCurrentExecutionStatus(true, function_id, null, "graphapi");
                return dl;
            }
            catch (OutlookClientException e)
            {
                GeneralHelpers.updateCurrentExecutionStatus(false, function_id, e, "restApi");
                return null;
            }
            catch (Exception e)
            {
                GeneralHelpers.updateCurrentExecutionStatus(false, function_id, e, "powershell");
                return null;
            }
        }
        
        /// <summary>
        /// Returns true only if every queued cmdlet and every per-recipient run succeeded. Failures
        /// are recorded per sequence id and do not stop later cmdlets. The client is disposed at
        /// the end, so Get, GetDLMember and Execute must not be called on this instance afterwards.
        /// </summary>
        public bool Execute()
        {
            bool success = true;
            bool delegationExecuted = false;
            foreach (string cmd in cmdletprop.Keys)
            {
                // Cmdlets with no sequence-id entry skip the management-mode check. Blocked
                // cmdlets are skipped entirely and count as failures.
                if (cmdletSequenceIdLink.ContainsKey(cmd) && !GeneralHelpers.IsManagementModeEnabled(tenantId, cmdletSequenceIdLink[cmd]))
                {
                    success = false;
                    continue;
                }
                // The shared Identity and ErrorAction parameters are joined to each cmdlet's
                // parameters only at run time, not when the cmdlet is queued.
                cmdletprop[cmd].Add(requiredParam);
                try
                {
                    if (cmd == "Add-DistributionGroupMember" || cmd == "Remove-DistributionGroupMember")
                    {
                        // Member and Group are removed from the parameter set because they are not
                        // sent as queued. Each member is instead re-added as a single resolved
                        // Member value per iteration, and the cmdlet runs once for each. Example:
                        // three queued members give three calls, with ids [0], [1] and [2]
                        // reported separately.
                        List<string> memberUpn = (List<string>)cmdletprop[cmd]["Member"];
                        cmdletprop[cmd].Remove("Member");
                        bool group = (bool)cmdletprop[cmd]["Group"];
                        cmdletprop[cmd].Remove("Group");
                        for (int i = 0; i < memberUpn.Count; i++)
                        {
                            try
                            {
                                // The Group flag chooses the resolver. True is used by the Sub
                                // variants, with UserListinExchange taking its first result; false
                                // is used by the plain methods, with GetRecipientForSubsequence.
                                if (group) CoreHelpers.AddRequiredParams(cmdletprop, cmd, "Member", GeneralHelpers.UserListinExchange(tenantId, new List<string>() { memberUpn[i] }, true, false)[0]);
                                else CoreHelpers.AddRequiredParams(cmdletprop, cmd, "Member", GeneralHelpers.GetRecipientForSubsequence(tenantId, memberUpn[i], true));

                                exchClient.Execute(cmd, cmdletprop[cmd]);
                                ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(new List<string>() { cmdletSequenceIdLink[cmd][i] });
                            }
                            catch (OutlookClientException e)
                            {
                                // A single member's failure marks only its own sequence id and
                                // does not stop the remaining members.
                                success = false;
                                GeneralHelpers.UpdateExectutionError(e, new List<string>() { cmdletSequenceIdLink[cmd][i] }, "restApi");
                            }
                            catch (Exception e)
                            {
                                success = false;
                                GeneralHelpers.UpdateExectutionError(e, new List<string>() { cmdletSequenceIdLink[cmd][i] }, "powershell");
                            }
                        }
                    }
                    else if (cmd == "Add-RecipientPermission" || cmd == "Remove-RecipientPermission")
                    {
                        // This branch hands off to the delegation helper, which runs once, and
                        // its result is combined with success. An earlier failure from another
                        // command is kept.
                        if (!delegationExecuted)
                        {
                            delegationExecuted = true;
                            success &= mailboxDelegation.Execute();
                        }
                    }
                    else if (cmd == "Add-DistributionGroupOwner" || cmd == "Remove-DistributionGroupOwner")
                    {
                        // Owner changes are sent as Set-DistributionGroup with a ManagedBy
                        // hashtable of the form @{Add=...} or @{Remove=...}, under the Add or
                        // Remove owner cmdlet's parameters. Each owner is checked and applied
                        // separately.
                        var setcmd = "Set-DistributionGroup";
                        var memberUpn = (List<string>)cmdletprop[cmd]["Owner"];
                        cmdletprop[cmd].Remove("Owner");
                        for (int j = 0; j < memberUpn.Count; j++)
                        {
                            List<string> ListDLProp;
                            try
                            {
                                // The group is fetched again for every owner, so changes made
                                // earlier in this loop are seen. ManagedBy is read as a JSON
                                // string list. A null group, bad JSON or a resolution error all
                                // leave an empty list, which makes every Remove fail the presence
                                // check.
                                string previousOwner = Get()?.ManagedBy??string.Empty;
                                ListDLProp = JsonConvert.DeserializeObject<List<string>>(previousOwner)??new List<string>();
                                ListDLProp = GeneralHelpers.UserListinExchange(tenantId, ListDLProp, false, true);
                            }
                            catch { ListDLProp = new List<string>(); }
                            // Example: the current owners resolve to ["a"] and the queue is Add
                            // ["a","b"]. "a" fails as already present, and only "b" reaches
                            // Set-DistributionGroup. These checks use GetCurrentContext() without
                            // a null check, unlike the success paths.
                            if (cmd == "Remove-DistributionGroupOwner" && (ListDLProp.Count() == 0 || !ListDLProp.Contains(memberUpn[j])))
                            {
                                success = false;
                                ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string>() { cmdletSequenceIdLink[cmd][j] }, "The Given User is Not Present in the Distribution List");
                            }
                            else if (cmd == "Add-DistributionGroupOwner" && ListDLProp.Contains(memberUpn[j]))
                            {
                                success = false;
                                ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string>() { cmdletSequenceIdLink[cmd][j] }, "The Given User is Already Present in the Distribution List");
                            }
                            else
                            {
                                try
                                {
                                    // The user is resolved again with the flags (true, false), and
                                    // that result, not the queued form, is what goes into the
                                    // ManagedBy change.
                                    if(cmd == "Add-DistributionGroupOwner")
                                        CoreHelpers.AddRequiredParams(cmdletprop, cmd, "ManagedBy", new Hashtable() { { "Add", GeneralHelpers.UserListinExchange(tenantId, new List<string>() { memberUpn[j] }, true, false)}});
                                    else
                                        CoreHelpers.AddRequiredParams(cmdletprop, cmd, "ManagedBy", new Hashtable() { { "Remove", GeneralHelpers.UserListinExchange(tenantId, new List<string>() { memberUpn[j] }, true, false)}});

                                    exchClient.Execute(setcmd, cmdletprop[cmd]);
                                    ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(new List<string>() { cmdletSequenceIdLink[cmd][j] });
                                }
                                catch (OutlookClientException e)
                                {
                                    success = false;
                                    GeneralHelpers.UpdateExectutionError(e, new List<string>() { cmdletSequenceIdLink[cmd][j] }, "restApi");
                                }
                                catch (Exception e)
                                {
                                    success = false;
                                    GeneralHelpers.UpdateExectutionError(e, new List<string>() { cmdletSequenceIdLink[cmd][j] }, "powershell");
                                }
                            }
                        }
                    }
                    else
                    {
                        // All other cmdlets, such as Set, New and Remove-DistributionGroup or
                        // Update-DistributionGroupMember, run once. Success is reported for every
                        // sequence id linked to that cmdlet.
                        Collection<PSObject> result = exchClient.Execute(cmd, cmdletprop[cmd]);
                        ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(cmdletSequenceIdLink[cmd]);
                        if (cmd == "New-DistributionGroup")
                        {
                            // Change info for a new group uses the values Exchange returned in the
                            // first result object, not the inputs, with null as the old value
                            // since the group did not exist before.
                            var dlObj = PowerShellDataParser.ProcessObject<DistributionList>(PropertyDescriptorCollectionCache.Get(typeof(DistributionList)), result[0]);
                            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.DistributionList:Name".ToLower(), null, dlObj.Name);
                            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.DistributionList:Description".ToLower(), null, dlObj.Description);
                            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.DistributionList:PrimarySmtpAddress".ToLower(), null, dlObj.PrimarySmtpAddress);
                            ManagementTaskContext.GetCurrentContext()?.setOutputValue(dlObj.PrimarySmtpAddress, outputParams);
                        }
                    }
                }
                catch (OutlookClientException e)
                {
                    // A failure that escapes a branch marks every sequence id of that cmdlet
                    // failed, including members or owners that a loop already reported.
                    success = false;
                    GeneralHelpers.UpdateExectutionError(e, cmdletSequenceIdLink[cmd], "restApi");
                }
                catch (Exception e)
                {
                    success = false;
                    GeneralHelpers.UpdateExectutionError(e, cmdletSequenceIdLink[cmd], "powershell");
                }
            }
            // Disposed here even when some cmdlets failed, which ends this instance's use of the
            // client.
            exchClient.Dispose();
            return success;
        }
    }
}
