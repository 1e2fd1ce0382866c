/*
 * Queues Microsoft Teams channel changes for one tenant and team, then applies them through
 * Microsoft Graph, and also offers read helpers for the channel, its members and its moderation
 * settings. Each user function stores a request body in actionToExecute under an action name,
 * registers that action's sequence ids in actionSequenceIdLink, and records before and after
 * values with the current ManagementTaskContext. Execute then walks the queued actions, calls
 * Graph for each one, and reports success or an error message per sequence id. Member operations
 * share state across calls: MembersId snapshots current memberships into MembersDetails and
 * MemberIdDetails, and Execute needs those lists to stay index-aligned with the queued bodies and
 * sequence ids.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.Data;
using Zalmevan.Office365.Mgmt.Utils;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Utils;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Teams.Item.Channels.Item.Archive;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nito.AsyncEx;
using ProductCoreGeneralHelpers = Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers;

namespace Zalmevan.Office365.Mgmt.Functions
{
    /// <summary>
    /// Read methods call Graph at once and return null on failure, while the user functions only
    /// queue work until Execute runs it.
    /// </summary>
    public class ChannelManagement : IManagementFunction<Microsoft.Graph.Models.Channel>
    {
        public int tenantId;
        public string teamId;
        public string channelId;
        public Microsoft.Graph.Models.Channel targetObject { get; set; }
        public Microsoft.Graph.Models.Channel objectToUpdate { get; set; }
        public bool isObjectToBeAdded { get; set; }
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }
        public Dictionary<string, string> outputParams { get; set; }
        public GraphServiceClient graphClient;
        public static string baseUrl = "https://graph.microsoft.com/v1.0/";
        private TeamManagement teamManagement;
        /// <summary>
        /// Membership ids that the most recent MembersId call found for the requested users; each
        /// call starts a new list.
        /// </summary>
        private List<string> membershipId;
        /// <summary>
        /// Pending work keyed by action name. The value is the Graph request body, or null for
        /// actions that need no body. Member actions append to a list under their key, and other
        /// actions overwrite their entry when they are called again.
        /// </summary>
        Dictionary<string, object> actionToExecute;
        public string action = null;
        /// <summary>
        /// Sequence ids per action name, used to report success or errors. For member actions, the
        /// id at index i belongs to the body at index i of the matching actionToExecute list.
        /// </summary>
        Dictionary<string, List<string>> actionSequenceIdLink;
        /// <summary>
        /// Channel membership ids per action, in the same order as that action's queued role-update
        /// bodies.
        /// </summary>
        private Dictionary<string, List<string>> MemberIdDetails;
        /// <summary>
        /// Latest snapshot of the channel's members, mapping user id to channel membership id, as
        /// built by MembersId.
        /// </summary>
        private Dictionary<string, object> MembersDetails;
        /// <summary>
        /// User ids requested per action for removals and role updates, kept index-aligned with
        /// that action's sequence ids.
        /// </summary>
        private Dictionary<string, List<string>> UsersDetails;
        /// <summary>
        /// Sequence ids already reported through an UpdateExitingMember patch, so that AddMember
        /// and AddOwner do not report success for them a second time.
        /// </summary>
        private List<string> updatesequenceid;


        /// <summary>
        /// Every constructor ends in Initialize, so each instance gets its own Graph client and
        /// empty action state.
        /// </summary>
        public ChannelManagement(int tenantId, string teamId, string channelId = null)
        {

            Initialize(tenantId, teamId, channelId);
        }

        public ChannelManagement(TenantMgmt tenantInfo, string teamId)
        {
            Initialize(tenantInfo.tenantId, teamId, null);
        }

        public ChannelManagement(int tenantId, string teamId)
        {
            Initialize(tenantId, teamId, null);
        }

        public ChannelManagement(TeamManagement teamManagement, string channelId = null)
        {
            Initialize(teamManagement.tenantId, teamManagement.teamId, channelId);
        }

        public ChannelManagement(TenantMgmt tenantInfo, string teamId, string channelId = null)
        {

            Initialize(tenantInfo.tenantId, teamId, channelId);
        }

        /// <summary>
        /// Also keeps the TeamManagement reference, and takes the tenant and team from it.
        /// </summary>
        public ChannelManagement(TeamManagement teamManagement)
        {
            this.teamManagement = teamManagement;
            this.tenantId = teamManagement.tenantId;
            this.teamId = teamManagement.teamId;
            Initialize(tenantId, teamId);
        }

        /// <summary>
        /// A null teamId or channelId leaves the current field value unchanged. Every queue and
        /// lookup map is replaced, so any actions queued earlier are dropped.
        /// </summary>
        private void Initialize(int tenantId, string teamId = null, string channelId = null)
        {
            this.tenantId = tenantId;
            if (teamId != null)
                this.teamId = teamId;
            if (channelId != null)
                this.channelId = channelId;
            this.graphClient = Util.MicrosoftGraphUtil.ConnectDirectory(tenantId);
            this.objectToUpdate = new Microsoft.Graph.Models.Channel();
            this.propertiesToBeUpdated = new Dictionary<string, object>();
            this.actionToExecute = new Dictionary<string, object>();
            this.actionSequenceIdLink = new Dictionary<string, List<string>>();
            MemberIdDetails = new Dictionary<string, List<string>>();
            UsersDetails = new Dictionary<string, List<string>>();
            MembersDetails = new Dictionary<string, object>();
            updatesequenceid = new List<string>();
        }
        /// <summary>
        /// Looks up the registered function entry so that the Graph call's execution status is
        /// recorded under its functionId.
        /// </summary>
        public Microsoft.Graph.Models.Channel Get()
        {
            var method = ManagementFunctionInfo.Get($"{nameof(ChannelManagement)}.Get");
            return GetChannel(null, method.functionId);
        }

        /// <summary>
        /// A Graph failure also counts as unavailable, because GetChannel returns null when the
        /// call throws.
        /// </summary>
        public bool IsChannelAvailable()
        {
            Log.Info($"Checking IsGroupAvailable: {tenantId}|{teamId}");
            return GetChannel() != null;
        }

        /// <summary>
        /// Runs the async Graph request synchronously through AsyncContext.Run. selectedProperties
        /// is a comma-separated list, so "id,displayName" becomes a Select of ["id",
        /// "displayName"]. The success or failure is recorded against actionId before the method
        /// returns.
        /// </summary>
        public Microsoft.Graph.Models.Channel GetChannel(string? selectedProperties = null, int actionId = 0)
        {
            try
            {
                var channel = AsyncContext.Run(() =>
                         graphClient.Teams[teamId].Channels[channelId].GetAsync(requestConfiguration =>
                         {
                             if (selectedProperties != null)
                             {
                                 requestConfiguration.QueryParameters.Select = selectedProperties.Split(",");
                             }
                         }));

                GeneralHelpers.updateCurrentExecutionStatus(true, actionId, null, "graphapi");
                return channel;
            }
            catch (Exception ex)
            {
                GeneralHelpers.updateCurrentExecutionStatus(false, actionId, ex, "graphapi");
                return null;
            }
        }

        /// <summary>
        /// Id is a channel membership id, not a user id. The method returns the first role, or null
        /// when the member has no roles, has no readable role list, or the call throws.
        /// </summary>
        public string? GetMemberRoles(string Id)
        {
            try
            {
                var roles = AsyncContext.Run(async () =>
                {
                    var condition = await graphClient.Teams[teamId].Channels[channelId].Members[Id].GetAsync();
                    return condition?.Roles;
                });
                return roles.FirstOrDefault();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the v1.0 members collection of the channel through GraphClient.GetWithNextLink. It
        /// returns null when that call yields nothing or throws.
        /// </summary>
        public List<AadUserConversationMember> GetMember()
        {
            try
            {
                string postApi = $"{MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId)}" + $"teams/{teamId}/channels/{channelId}/members";
                IEnumerable<AadUserConversationMember> memberObj = GraphClient.GetWithNextLink<AadUserConversationMember>(tenantId, postApi, null, null, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId), null, ServiceApplicationName.ZalmeVanServiceApplication, true, 0, DelegatedServiceApp.Module.None);
                return memberObj != null ? memberObj.ToList() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// This method returns all team member list excluding the channel members list.
        /// </summary>
        /// <returns>List of team member excluding the channel members.</returns>
        public List<User> GetTeamMembersList()
        {
            try
            {
                // The team roster is used when the channel cannot be read or is not private. A
                // private channel falls through to the tenant users query below.
                Microsoft.Graph.Models.Channel channel = GetChannel();
                if (channel == null || channel.MembershipType != ChannelMembershipType.Private)
                {
                    TeamManagement teamManagement = new TeamManagement(tenantId, teamId);
                    // This list leaves out channel owners, so owners of the channel are not
                    // removed from the team roster here. If it comes back null, the filter throws
                    // and the method returns null.
                    List<User> channelMembers = GetChannelMembersList();
                    return teamManagement.GetTeamMembers()?.Where(x => channelMembers.All(channelMember => channelMember.Id != x.UserId)).Select(x => new User
                    {
                        Id = x.UserId,
                        DisplayName = x.DisplayName,
                        UserPrincipalName = x.Email
                    })
                        .ToList();
                }

                // Returns only what one Users.GetAsync call yields, without following further
                // pages, and no entries are filtered out.
                return graphClient.Users.GetAsync()?.Result.Value?.Select(x => x).ToList();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Team entries from ConvertTeamMemberstoUser whose Id matches no channel owner. A null
        /// owner list makes the filter throw, and the method then returns null.
        /// </summary>
        public List<User> GetTeamOwnersList()
        {
            try
            {
                TeamManagement teamManagement = new TeamManagement(tenantId, teamId);
                List<User> channelOwners = GetChannelOwnersList();
                return teamManagement.ConvertTeamMemberstoUser()?.Where(x => channelOwners.All(channelOwner => channelOwner.Id != x.Id)).ToList();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The checks below look only at each member's first role and compare it in lower case. A
        /// member with an empty role list has a null first role, so it passes every "!=" filter and
        /// fails the "owner" match.
        /// </summary>
        public List<User> GetChannelMembershipList()
        {
            try
            {
                return GetMember()?.Where(x => x.Roles.FirstOrDefault()?.ToLower() != "guest").Select(x => new User
                {
                    Id = x.UserId,
                    DisplayName = x.DisplayName,
                    UserPrincipalName = x.Email
                }).ToList();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public List<User> GetChannelMembersList()
        {
            try
            {
                // Guests and members with no role are kept here. Only entries whose first role is
                // "owner" are dropped.
                return GetMember()?.Where(x => x.Roles.FirstOrDefault()?.ToLower() != "owner").Select(x => new User
                {
                    Id = x.UserId,
                    DisplayName = x.DisplayName,
                    UserPrincipalName = x.Email
                }).ToList();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public List<User> GetChannelOwnersList()
        {
            try
            {
                return GetMember()?.Where(x => x.Roles.FirstOrDefault()?.ToLower() == "owner").Select(x => new User
                {
                    Id = x.UserId,
                    DisplayName = x.DisplayName,
                    UserPrincipalName = x.Email
                }).ToList();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Replaces the channel's owner entries with the matching tenant User objects from
        /// GetUsers. If GetUsers returns null, the plain channel list is returned.
        /// </summary>
        public List<User> GetChannelOwnersListInRuntime()
        {
            List<User> channelOwner = GetChannelOwnersList();
            var users = GeneralHelpers.GetUsers(tenantId);
            if (users != null)
                return users.Where(user => channelOwner.Any(a => a.Id == user.Id))
                    .ToList();
            else
                return channelOwner;
        }

        /// <summary>
        /// Works the same way as the owner variant, but for non-owner channel members.
        /// </summary>
        public List<User> GetChannelMembersListInRuntime()
        {
            List<User> channelMember = GetChannelMembersList();
            var users = GeneralHelpers.GetUsers(tenantId);
            if (users != null)
                return users.Where(user => channelMember.Any(a => a.Id == user.Id))
                    .ToList();
            else
                return channelMember;
        }

        /// <summary>
        /// Uses the beta endpoint and keeps only the moderationSettings object, with keys as Graph
        /// returns them, such as "userNewMessageRestriction". It returns null when that object is
        /// missing or the request fails.
        /// </summary>
        public Dictionary<string, object> GetChannelSettings()
        {
            try
            {
                var urlApi = $"{MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId) + $"teams/{teamId}/channels/{channelId}"}";
                var result = HttpClientUtil.Get<string>(urlApi, tenantId, true, null, true);
                var settingContent = JObject.Parse(result)["moderationSettings"].ToString();
                Dictionary<string, object> deserializevalue = JsonConvert.DeserializeObject<Dictionary<string, object>>(settingContent);
                return deserializevalue;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Hands the created channel and the configured output parameter names to the running task
        /// context. Nothing happens when there is no current context.
        /// </summary>
        public void updateOutputProps(Microsoft.Graph.Models.Channel result)
        {
            ManagementTaskContext.GetCurrentContext()?.setOutputValues(result, outputParams);
        }

        #region user functions
        public void CreateChannel(string DisplayName, string ChannelType, string Description = null, List<string>? OwnersList = null)
        {

            isObjectToBeAdded = true;
            action = nameof(CreateChannel);
            ProductCoreGeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            objectToUpdate.DisplayName = DisplayName;
            objectToUpdate.Description = Description;
            objectToUpdate.MembershipType = (ChannelMembershipType)Enum.Parse(typeof(ChannelMembershipType), ChannelType);
            string? ownersListUpn = null;
            var conversationMembers = new List<ConversationMember>();
            if (OwnersList != null)
            {
                // Owner entries are normalized by PrepareUserIdList before they are bound, and the
                // same list is used for the UPN lookup below.
                OwnersList = GeneralHelpers.PrepareUserIdList(OwnersList, tenantId);
                foreach (var owner in OwnersList)
                {
                    conversationMembers.Add(
                            new AadUserConversationMember
                            {
                                OdataType = "#microsoft.graph.aadUserConversationMember",
                                Roles = new List<string>() { "owner" },
                                AdditionalData = new Dictionary<string, object>()
                                    {
                                         {"user@odata.bind", $"https://graph.microsoft.com/v1.0/users('{owner}')"}
                                     }
                            }
                        );
                }
                objectToUpdate.Members = conversationMembers;
                ownersListUpn = GeneralHelpers.GetUpn(tenantId, OwnersList)?.ToJsonString();
            }

            // The queued body is whatever DeepCopy returns, and Execute posts it as the new
            // channel.
            actionToExecute[action] = objectToUpdate.DeepCopy();

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Teams:Channel.DisplayName".ToLower(), null, DisplayName);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Teams:Channel.Description".ToLower(), null, Description);

            // Owners are recorded only for private and shared channels, under different change
            // keys. Standard channels record only the name and the description.
            if (ChannelType == "Private")
            {
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Teams:Channel.OwnersList".ToLower(), null, OwnersList.ToJsonString(), null, ownersListUpn);
            }
            else if (ChannelType == "Shared")
            {
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Teams:Channel.OwnerId".ToLower(), null, OwnersList.ToJsonString(), null, ownersListUpn);
            }
        }

        public void CreateStandardChannel(string DisplayName, string? Description = null)
        {
            CreateChannel(DisplayName, "Standard", Description);
        }

        public void CreatePrivateChannel(string DisplayName, string Description, List<string> OwnersList = null)
        {
            CreateChannel(DisplayName, "Private", Description, OwnersList);
        }

        /// <summary>
        /// Always passes a one-element list, so the owner branch in CreateChannel runs even when
        /// UserId is null.
        /// </summary>
        public void CreateSharedChannel(string DisplayName, string? Description = null, string? UserId = null)
        {
            CreateChannel(DisplayName, "Shared", Description, new List<string>() { UserId });
        }

        /// <summary>
        /// Registers one sequence id per member under AddMember. It then checks which requested
        /// users are already in the channel. For those users a role update is queued, and because
        /// it is queued first, it claims their sequence ids before the add runs.
        /// </summary>
        public void AddMembers(List<string> MembersList)
        {
            MembersList = GeneralHelpers.PrepareUserIdList(MembersList, tenantId);
            actionSequenceIdLink = GeneralHelpers.UpdateMemberSequenceId("AddMember", new Dictionary<string, List<string>>() { { "O365.Teams:Channel.MembersList".ToLower(), MembersList } },
                $" Added the List of Members to the Channel '{targetObject?.DisplayName ?? channelId}' . See below for more information.",
              actionSequenceIdLink, tenantId, false);
            MembersId("UpdateExitingMember", MembersList, "AddMember");
            if (!MemberIdDetails["UpdateExitingMember"].IsNullOrEmpty())
            {
                action = "UpdateExitingMember";
                // Role value 3 is resolved to a name through TeamsRoles in MembersRole.
                MembersRole(action, MembersList, 3);
            }
            action = "AddMember";
            // Every requested user is queued for the add, including users who are already in the
            // channel.
            AddMembership(action, MembersList, null);
        }

        /// <summary>
        /// A member gets the owner role only when MemberRoles is exactly "owner", and otherwise an
        /// empty role list. Bodies are appended in MembersList order, so that they stay aligned
        /// with the sequence ids registered for the same call.
        /// </summary>
        public void AddMembership(string action, List<string> MembersList, string? MemberRoles)
        {
            var requestBody = new List<ConversationMember>();
            foreach (var member in MembersList)
            {
                requestBody.Add(
                    new AadUserConversationMember
                    {
                        OdataType = "#microsoft.graph.aadUserConversationMember",
                        Roles = MemberRoles == "owner" ? new List<string> { MemberRoles } : new List<string>(),
                        AdditionalData = new Dictionary<string, object>()
                        {
                            {"user@odata.bind", $"https://graph.microsoft.com/v1.0/users('{member}')"}
                        }
                    }
                );
            }

            // A later call under the same action extends the earlier list, matching how
            // UpdateMemberSequenceId keeps adding sequence ids to that action.
            if (actionToExecute.ContainsKey(action))
            {
                ((List<ConversationMember>)actionToExecute[action]).AddRange(requestBody.Select(x => x));
            }
            else
            {
                actionToExecute[action] = requestBody;
            }
        }

        /// <summary>
        /// Works like AddMembers, but users who are already in the channel get role value 1, and
        /// the new bodies carry the owner role.
        /// </summary>
        public void AddOwners(List<string> OwnersList)
        {
            OwnersList = GeneralHelpers.PrepareUserIdList(OwnersList, tenantId);
            actionSequenceIdLink = GeneralHelpers.UpdateMemberSequenceId("AddOwner", new Dictionary<string, List<string>>() { { "O365.Teams:Channel.OwnersList".ToLower(), OwnersList } },
                $" Added the List of Owners to the Channel '{targetObject?.DisplayName ?? channelId}' . See below for more information.",
                actionSequenceIdLink, tenantId, false);
            MembersId("UpdateExitingMember", OwnersList, "AddOwner");
            if (MemberIdDetails.ContainsKey("UpdateExitingMember") && !MemberIdDetails["UpdateExitingMember"].IsNullOrEmpty())
            {
                action = "UpdateExitingMember";
                MembersRole(action, OwnersList, 1);
            }
            action = "AddOwner";
            AddMembership(action, OwnersList, "owner");
        }

        /// <summary>
        /// Removals of members and of owners share the RemoveMember action, so both are executed
        /// and reported through the same list.
        /// </summary>
        public void RemoveMembers(List<string> members)
        {
            RemoveMembership(members, "O365.Teams:Channel.MembersList".ToLower(), $" Removed the List of Members from the Channel '{targetObject?.DisplayName ?? channelId}' . See below for more information.");

        }
        public void RemoveOwner(List<string> members)
        {
            RemoveMembership(members, "O365.Teams:Channel.OwnersList".ToLower(), $" Removed the List of Owners from the Channel '{targetObject?.DisplayName ?? channelId}' . See below for more information.");
        }


        /// <summary>
        /// Queues user ids only. Execute later resolves each id to a membership through the
        /// MembersDetails snapshot taken by MembersId here.
        /// </summary>
        public void RemoveMembership(List<string> members, string globalId, string executionMsg)
        {
            action = "RemoveMember";
            members = GeneralHelpers.PrepareUserIdList(members, tenantId);

            actionSequenceIdLink = GeneralHelpers.UpdateMemberSequenceId(action, new Dictionary<string, List<string>>() { { globalId, members } },
             executionMsg,
              actionSequenceIdLink, tenantId, false);
            // Requested users accumulate across calls, in the same order as the sequence ids added
            // under RemoveMember.
            if (UsersDetails.ContainsKey(action))
            {
                UsersDetails[action].AddRange(members.Select(x => x.ToString()));
            }
            else
            {
                UsersDetails[action] = members;
            }
            MembersId(action, members);
            // The value is null because the user ids in UsersDetails drive the deletes.
            actionToExecute[action] = null;
        }

        /// <summary>
        /// Refreshes MembersDetails from the live member list for every action, but collects
        /// membership ids only for role-update actions. If GetMember returns null, nothing is
        /// changed.
        /// </summary>
        public void MembersId(string action, List<string> members, string sequenceAction = null)
        {
            membershipId = new List<string>();
            var usersIdSet = new Dictionary<string, object>();

            var membersDetails = GetMember();
            if (membersDetails != null)
            {
                foreach (var member in membersDetails)
                {
                    var memberInfo = member;
                    // Dictionary.Add throws if the same user id appears twice in the member list.
                    usersIdSet.Add(memberInfo.UserId, memberInfo.Id);
                }
                MembersDetails = usersIdSet;
                if ((action == "UpdateMember") || (action == "UpdateExitingMember"))
                {
                    // UpdateMemberSequenceId appended this batch's ids at the end of the
                    // sequenceAction list, so add is the offset where the batch starts. For
                    // example, 2 earlier members plus 3 new ones give 5 ids, so add is 2, and the
                    // member at index 1 uses id index 3.
                    int add = 0;
                    if (sequenceAction != null && actionSequenceIdLink.ContainsKey(sequenceAction))
                        add = actionSequenceIdLink[sequenceAction].Count - members.Count;
                    foreach (var member in members)
                    {
                        // Only users who are already channel members get a membership id and a
                        // linked sequence id. Users who are not in the channel are skipped here
                        // and reported as errors later in Execute.
                        if (MembersDetails.ContainsKey(member))
                        {
                            membershipId.Add(usersIdSet[member].ToString());
                            if (sequenceAction != null)
                            {
                                if (actionSequenceIdLink.ContainsKey(action))
                                    actionSequenceIdLink[action].AddRange(new List<string> { actionSequenceIdLink[sequenceAction][members.IndexOf(member) + add] });
                                else
                                    actionSequenceIdLink.Add(action, new List<string> { actionSequenceIdLink[sequenceAction][members.IndexOf(member) + add] });
                            }
                        }
                    }
                    if (MemberIdDetails.ContainsKey(action))
                    {
                        MemberIdDetails[action].AddRange(membershipId.Select(x => x.ToString()));
                    }
                    else
                    {
                        MemberIdDetails[action] = membershipId;
                    }
                }
            }
        }

        /// <summary>
        /// Queues a role change for one user. The old role is read live through GetMemberRoles for
        /// the change record, and the new value is the raw MemberRoles number.
        /// </summary>
        public void UpdateMembersRole(string UserUpn, int MemberRoles)
        {
            action = "UpdateMember";
            ProductCoreGeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            List<string> UserId = GeneralHelpers.PrepareUserIdList(new List<string>() { UserUpn }, tenantId);
            if (UsersDetails.ContainsKey(action))
                UsersDetails[action].Add(UserId.FirstOrDefault());
            else
                UsersDetails[action] = UserId;
            MembersId(action, UserId);
            MembersRole(action, UserId, MemberRoles);

            var userUpn = GeneralHelpers.GetUpn(tenantId, UserId);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Teams:Channel.UserId".ToLower(), UserUpn, UserUpn, userUpn, userUpn);
            // The old role is taken from the first membership id stored under UpdateMember, and it
            // falls back to member when none can be read.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Teams:Roles".ToLower(), MemberIdDetails.ContainsKey("UpdateMember") && !MemberIdDetails["UpdateMember"].IsNullOrEmpty() ? EnumUtil.intEnumParser<TeamsRoles>(GetMemberRoles(MemberIdDetails[action].FirstOrDefault().ToString()), TeamsRoles.member) : null, MemberRoles);

        }

        /// <summary>
        /// The Roles value is the TeamsRoles name of MemberRoles, or an empty string when that
        /// number has no name. Users who are not in MembersDetails are dropped. Because MembersId
        /// uses the same filter and order, the bodies line up with MemberIdDetails for the action.
        /// </summary>
        public void MembersRole(string action, List<string> Members, int MemberRoles)
        {
            string role = Enum.GetName(typeof(TeamsRoles), MemberRoles);
            var requestBody = new List<ConversationMember>();
            var updaterolemember = Members.ToList();
            updaterolemember.RemoveAll(member => !MembersDetails.ContainsKey(member));
            foreach (var member in updaterolemember)
            {
                // No user binding is set, because Execute picks the member through the membership
                // id in the request path.
                var memberInfo = new AadUserConversationMember
                {
                    OdataType = "#microsoft.graph.aadUserConversationMember",
                    Roles = new List<string> { role ?? "" },

                };
                requestBody.Add(memberInfo);
            }
            if (actionToExecute.ContainsKey(action))
            {
                ((List<ConversationMember>)actionToExecute[action]).AddRange(requestBody.Select(x => x));
            }
            else
            {
                actionToExecute[action] = requestBody;
            }
        }

        public void DeleteChannel()
        {
            action = nameof(DeleteChannel);
            ProductCoreGeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            actionToExecute[action] = null;
        }


        /// <summary>
        /// The flag is passed to Graph as ShouldSetSpoSiteReadOnlyForMembers in the archive
        /// request.
        /// </summary>
        public void ArchiveChannel(bool Sporeadonlypermission)
        {
            action = nameof(ArchiveChannel);
            ProductCoreGeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            var requestBody = new ArchivePostRequestBody
            {
                ShouldSetSpoSiteReadOnlyForMembers = Sporeadonlypermission,
            };
            actionToExecute[action] = requestBody;
        }

        public void UnArchiveChannel()
        {
            action = nameof(UnArchiveChannel);
            ProductCoreGeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            actionToExecute[action] = null;
        }

        public void UpdateChannelSettings(int userNewMessageRestriction, int replyRestriction, bool allowNewMessageFromBots, bool allowNewMessageFromConnectors)
        {
            action = "UpdateChannelSetting";
            ProductCoreGeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            // The channel, for its membership type (nothing else loads it).
            targetObject ??= Get();
            // Moderation settings are queued only for a standard channel whose current settings
            // can be read. Any other case queues null, which Execute reports as an error.
            var channel_setting = GetChannelSettings();
            if (targetObject != null && channel_setting != null && (targetObject?.MembershipType == ChannelMembershipType.Standard))
            {
                Dictionary<string, object> moderationsetting = new Dictionary<string, object>();
                moderationsetting["ModerationSettings"] = new Dictionary<string, object>();
                {
                    var moderationinstances = moderationsetting["ModerationSettings"] as Dictionary<string, object>;
                    // Each restriction number is turned into its enum name, and a number with no
                    // name is stored as null.
                    moderationinstances.Add("userNewMessageRestriction", Enum.GetName(typeof(ChannelSettings), userNewMessageRestriction));
                    moderationinstances.Add("replyRestriction", Enum.GetName(typeof(ChannelReplySettings), replyRestriction));
                    moderationinstances.Add("allowNewMessageFromBots", allowNewMessageFromBots);
                    moderationinstances.Add("allowNewMessageFromConnectors", allowNewMessageFromConnectors);
                }

                actionToExecute[action] = moderationsetting;
                // Old values come from the live settings and fall back to everyone when they are
                // missing. New values are recorded as passed in.
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Teams:Channel.UserNewMessageRestriction".ToLower(), EnumUtil.intEnumParser<ChannelSettings>(channel_setting?["userNewMessageRestriction"]?.ToString(), ChannelSettings.everyone), userNewMessageRestriction);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Teams:Channel.ReplyRestriction".ToLower(), EnumUtil.intEnumParser<ChannelReplySettings>(channel_setting?["replyRestriction"]?.ToString(), ChannelReplySettings.everyone), replyRestriction);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Teams:Channel.AllowNewMessageFromBots".ToLower(), channel_setting?["allowNewMessageFromBots"], allowNewMessageFromBots);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Teams:Channel.AllowNewMessageFromConnectors".ToLower(), channel_setting?["allowNewMessageFromConnectors"], allowNewMessageFromConnectors);
            }
            else
            {
                actionToExecute[action] = null;
            }
        }

        /// <summary>
        /// Keys are mapped to Channel property names through ManagementObjectManager. Only non-null
        /// values are written onto objectToUpdate. Every key, null or not, is recorded in
        /// propertiesToBeUpdated and in the change info.
        /// </summary>
        public void UpdateProperties(Dictionary<string, object> toUpdate)
        {
            if (!toUpdate.IsNullOrEmpty())
            {
                PropertyDescriptorCollection propertyDescriptorCollection = PropertyDescriptorCollectionCache.Get(typeof(Microsoft.Graph.Models.Channel));
                Dictionary<string, object> propertiesToUpdateInBulk = new Dictionary<string, object>();
                foreach (var property in toUpdate)
                {
                    string propertyName = ManagementObjectManager.GetPropertyName<Microsoft.Graph.Models.Channel>(property.Key);
                    if (property.Value != null)
                        propertyDescriptorCollection[propertyName].SetValue(objectToUpdate, property.Value);
                    else
                        propertiesToUpdateInBulk[propertyName] = null;
                    propertiesToBeUpdated[propertyName] = property.Value;
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(this, property.Key, propertyName, property.Value);

                }
                action = nameof(UpdateProperties);
                // The request body is taken after all values are set. Calling UpdateProperties
                // again overwrites this entry with the new combined state.
                actionToExecute[action] = objectToUpdate.DeepCopy();
                ProductCoreGeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            }
            else
            {
                // With no input, nothing is queued, and only the empty-update note is recorded.
                GeneralHelpers.UpdateEmptyProperties("UpdateChannelEmptyProperties", $"No input values were provided to update the properties of the channel '{targetObject?.DisplayName ?? channelId}'", actionSequenceIdLink);
            }
        }

        /// <summary>
        /// Returns false if any action or item fails or is blocked. One failing action does not
        /// stop the ones after it. isNeedChildGeneration marks actions that report per item, so
        /// they skip the whole-action success call at the end.
        /// </summary>
        public bool Execute()
        {
            #region Execution
            bool result = true;
            foreach (var action in actionToExecute.Keys)
            {
                bool isNeedChildGeneration = false;
                try
                {
                    // An action is skipped without any Graph call when management mode is off for
                    // its sequence ids.
                    if (actionSequenceIdLink.ContainsKey(action) && !GeneralHelpers.IsManagementModeEnabled(tenantId, actionSequenceIdLink[action]))
                    {
                        result = false;
                        isNeedChildGeneration = true;
                        continue;

                    }
                    switch (action)
                    {
                        case nameof(CreateChannel):
                            var channel = AsyncContext.Run(() =>
                                 graphClient.Teams[teamId].Channels.PostAsync((Microsoft.Graph.Models.Channel)actionToExecute[action])
                                 );
                            if (channel != null)
                            {
                                updateOutputProps(channel);
                            }
                            break;

                        case nameof(DeleteChannel):
                            AsyncContext.Run(() =>
                              graphClient.Teams[teamId].Channels[channelId].DeleteAsync()
                               );
                            break;

                        case "AddMember":
                        case "AddOwner":
                            isNeedChildGeneration = true;
                            var memberDetails = (List<ConversationMember>)actionToExecute[action];
                            // Index i links each posted member to its sequence id, which relies on
                            // the two lists being built together.
                            for (int i = 0; i < memberDetails.Count; i++)
                            {
                                try
                                {
                                    AsyncContext.Run(() =>
                                      graphClient.Teams[teamId].Channels[channelId].Members.PostAsync(memberDetails[i])
                                     );
                                    // Success is not reported again for users whose sequence id an
                                    // UpdateExitingMember patch has already reported.
                                    // updatesequenceid is only filled when that entry runs before
                                    // this one.
                                    if (!updatesequenceid.Any(sequenseid => sequenseid.Equals(actionSequenceIdLink[action][i])))
                                    {
                                        ManagementTaskContext.GetCurrentContext().UpdateSuccess(new List<string>() { actionSequenceIdLink[action][i] });
                                    }
                                }
                                catch (Exception ex)
                                {
                                    result = false;
                                    ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string>() { actionSequenceIdLink[action][i] }, ex.Message);
                                }
                            }
                            break;

                        case "UpdateExitingMember":
                        case "UpdateMember":
                            isNeedChildGeneration = true;
                            // Entered when there are fewer membership ids than requested users.
                            // Each requested user who is not in the channel gets an error under
                            // their own sequence id. Then the user and the id are removed so that
                            // the remaining indexes line up again. For example, with users [a, b]
                            // where only b is a member, a is reported and b moves to index 0.
                            if (!MemberIdDetails.ContainsKey(action) || MemberIdDetails[action].IsNullOrEmpty() || MemberIdDetails[action]?.Count < (UsersDetails.ContainsKey(action) ? UsersDetails[action].Count : 0))
                            {
                                result = false;
                                foreach (var member in UsersDetails[action].ToList())
                                {
                                    if (!MembersDetails.Keys.Contains(member))
                                    {
                                        ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string>() { actionSequenceIdLink[action][UsersDetails[action].IndexOf(member)] }, $"{member} is not present in the channel");
                                        actionSequenceIdLink[action].RemoveAt(UsersDetails[action].IndexOf(member));
                                        UsersDetails[action].Remove(member);
                                    }
                                }
                            }
                            if (!MemberIdDetails[action].IsNullOrEmpty())
                            {
                                var requestbody = (List<ConversationMember>)actionToExecute[action];
                                int i = 0;
                                // The same index i selects the membership id, its request body and
                                // its sequence id.
                                foreach (var member in MemberIdDetails[action])
                                {
                                    try
                                    {
                                        AsyncContext.Run(() =>
                                              graphClient.Teams[teamId].Channels[channelId].Members[$"{member}"].PatchAsync((AadUserConversationMember)requestbody[i])
                                               );
                                        ManagementTaskContext.GetCurrentContext().UpdateSuccess(new List<string>() { actionSequenceIdLink[action][i] });
                                    }
                                    catch (Exception ex)
                                    {
                                        result = false;
                                        ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string>() { actionSequenceIdLink[action][i] }, ex.Message);
                                    }
                                    // This runs whether the patch succeeded or failed, so
                                    // AddMember and AddOwner never report these sequence ids.
                                    if (action == "UpdateExitingMember")
                                        updatesequenceid.Add(actionSequenceIdLink[action][i]);
                                    i++;
                                }
                            }
                            break;

                        case "RemoveMember":
                            isNeedChildGeneration = true;
                            for (int i = 0; i < UsersDetails[action].Count; i++)
                            {
                                try
                                {
                                    var member = UsersDetails[action][i];
                                    // Membership ids come from the MembersDetails snapshot taken
                                    // when the removal was queued, not from a fresh read.
                                    if (MembersDetails.ContainsKey(member))
                                    {
                                        AsyncContext.Run(() =>
                                          graphClient.Teams[teamId].Channels[channelId].Members[MembersDetails[member].ToString()].DeleteAsync()
                                         );
                                        ManagementTaskContext.GetCurrentContext().UpdateSuccess(new List<string>() { actionSequenceIdLink[action][i] });
                                    }
                                    else
                                    {
                                        result = false;
                                        ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string>() { actionSequenceIdLink[action][i] }, $"{UsersDetails[action][i]} is not present in the channel");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    result = false;
                                    // Some exceptions carry an empty message, so "ArgumentNull" is
                                    // reported instead of empty text.
                                    ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string>() { actionSequenceIdLink[action][i] }, string.IsNullOrEmpty(ex.Message) ? "ArgumentNull" : ex.Message);
                                }
                            }
                            break;

                        case nameof(ArchiveChannel):
                            AsyncContext.Run(() =>
                                 graphClient.Teams[teamId].Channels[channelId].Archive.PostAsync((ArchivePostRequestBody)actionToExecute[action])
                                  );
                            break;

                        case nameof(UnArchiveChannel):
                            AsyncContext.Run(() =>
                              graphClient.Teams[teamId].Channels[channelId].Unarchive.PostAsync()
                               );
                            break;

                        case nameof(UpdateProperties):
                            AsyncContext.Run(() =>
                                graphClient.Teams[teamId].Channels[channelId].PatchAsync((Microsoft.Graph.Models.Channel)actionToExecute[action])
                                );
                            break;

                        case "UpdateChannelSetting":
                            // A null entry means UpdateChannelSettings found a non-standard
                            // channel or could not read its settings.
                            if (actionToExecute[action] == null)
                            {
                                ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(actionSequenceIdLink[action], $"Channel moderation settings are not supported for the default channel.");
                                isNeedChildGeneration = true;
                                result = false;
                                break;
                            }
                            try
                            {
                                var urlApi = $"{MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId) + $"teams/{teamId}/channels/{channelId}"}";
                                // The moderation body goes through HttpClientUtil to the beta
                                // endpoint, not through the Graph SDK client.
                                HttpClientUtil.Patch<string>(urlApi, tenantId, actionToExecute[action], null, null, true, null, true);
                            }
                            catch (Exception ex)
                            {
                                isNeedChildGeneration = true;
                                result = false;
                                GeneralHelpers.UpdateExectutionError(ex, actionSequenceIdLink[action], "httprequest");
                            }
                            break;
                    }

                    // Single-call actions report all of their sequence ids at once. Member actions
                    // have already reported each item.
                    if (!isNeedChildGeneration)
                        ManagementTaskContext.GetCurrentContext().UpdateSuccess(actionSequenceIdLink[action]);
                }
                catch (Exception ex)
                {
                    result = false;
                    // Any exception that is not caught per item marks every sequence id of the
                    // action as failed.
                    GeneralHelpers.UpdateExectutionError(ex, actionSequenceIdLink[action], "graphapi");
                }
            }

            #endregion Execution
            return result;

        }

        #endregion user functions
    }
}
