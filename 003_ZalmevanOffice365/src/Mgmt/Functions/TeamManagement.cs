/*
 * Queues Microsoft Teams operations and later runs them against Microsoft Graph: creating,
 * cloning, archiving, updating settings, adding or removing owners and members, changing member
 * roles, deleting, restoring and renewing a team. Each queuing method stores a payload in
 * actionToExecute under its action name, registers sequence ids in actionSequenceIdLink and
 * records change info on the current ManagementTaskContext. Execute then walks the queued actions,
 * casts each payload back to the type its queuing method stored, calls Graph, and reports success
 * or errors per sequence id. Owner, member and role operations look up the team's current
 * membership when they are queued, so Execute must be called on the same instance afterwards.
 */
using System;
using System.Threading.Tasks;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.Office365.Util;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using System.Collections.Generic;
using Zalmevan.Office365.Mgmt.Utils;
using Zalmevan.Common.Utils;
using System.ComponentModel;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using System.Security.Principal;
using System.Collections;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.Office365.MicrosoftTeam.Data;
using Nito.AsyncEx;
using System.Net.Http;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Newtonsoft.Json.Linq;
using DotLiquid.Util;
using Microsoft.Kiota.Abstractions.Serialization;
using Microsoft.Graph.Me.Calendars.Item.Events.Item.Attachments.CreateUploadSession;
using Microsoft.Graph.Teams.Item.Archive;
using Microsoft.Graph.Teams.Item.Members.Add;
using Microsoft.Graph.Teams.Item.Unarchive;
using Microsoft.Graph.Teams.Item.Members;
using Microsoft.Graph.Teams.Item.Members.Item;
using Microsoft.Graph.Groups.Item.Team;
using Azure.Core;
using Microsoft.Graph.Users.Item.JoinedTeams;
using Microsoft.Graph.Teams.Item;
using Microsoft.Kiota.Abstractions;
using Microsoft.Graph.Users.Item;
using Microsoft.Graph.Planner.Tasks.Item;
using Zalmevan.Office365.Operations.Auth;
using Microsoft.Graph.Groups.Item.Members;
using Zalmevan.ProductCore.Utils;

namespace Zalmevan.Office365.Mgmt.Functions
{
	public class TeamManagement : IManagementFunction<Microsoft.Graph.Models.Team>
	{
		/// <summary>
		/// Current state of the team, read as the old value when UpdateTeams records change info
		/// and as the display name in owner messages.
		/// </summary>
		public Microsoft.Graph.Models.Team targetObject { get; set; }
		/// <summary>
		/// Accumulates every settings change made through UpdateTeams; CreateTeamFromGroup stores
		/// the group id in its Id, and AddOwner sets its Members only briefly while copying.
		/// </summary>
		public Microsoft.Graph.Models.Team objectToUpdate { get; set; }

		public Dictionary<String, object> propertiesToBeUpdated { get; set; } = new Dictionary<String, object>();
		/// <summary>
		/// Set to true only by CreateTeam.
		/// </summary>
		public bool isObjectToBeAdded { get; set; } = false;
		/// <summary>
		/// Passed to setOutputValues together with each Team returned by a create, clone or
		/// create-from-group call.
		/// </summary>
		public Dictionary<string, string> outputParams { get; set; } = new Dictionary<string, string>();
		public int tenantId;
		public string teamId;
		public GraphServiceClient graphClient;
		/// <summary>
		/// Holds the most recent action name; every queuing method overwrites it before using it as
		/// a key.
		/// </summary>
		public string action = null;
		public O365GroupManagement groupManagement;

		/// <summary>
		/// Action name to payload, whose type depends on the action: a dictionary for CreateTeam
		/// and CloneTeam, a Team for CreateTeamFromGroup and UpdateTeam, null for Archive,
		/// UnArchive, DeleteTeam and RemoveOwner, an O365GroupManagement for AddMember,
		/// RemoveMember, RestoreTeam and RenewTeam, a list of Team for AddOwner and a list of
		/// ConversationMember for the role updates. Execute casts by the same rule, so a changed
		/// payload type must change there too.
		/// </summary>
		public Dictionary<String, object> actionToExecute = new Dictionary<String, object>();
		/// <summary>
		/// Action name to sequence ids; per-user actions rely on position, so the id at index i
		/// must belong to the i-th entry of UsersDetails or MemberIdDetails for the same action.
		/// </summary>
		private Dictionary<String, List<String>> actionSequenceIdLink = new Dictionary<String, List<String>>();
		/// <summary>
		/// Replaced on every MembersId call; holds the membership ids found by that call only.
		/// </summary>
		private List<String> membershipId = new List<String>();
		/// <summary>
		/// Action name to team membership ids of the requested users that were found in the team,
		/// appended across calls.
		/// </summary>
		private Dictionary<string, List<string>> MemberIdDetails = new Dictionary<string, List<string>>();
		/// <summary>
		/// User id to membership id for the whole team, replaced by MembersId each time the member
		/// fetch succeeds.
		/// </summary>
		private Dictionary<string, object> MembersDetails = new Dictionary<string, object>();
		/// <summary>
		/// Action name to the user ids requested for RemoveOwner and UpdateMember, in request
		/// order.
		/// </summary>
		private Dictionary<string, List<string>> UsersDetails = new Dictionary<String, List<String>>();
		/// <summary>
		/// Sequence ids already reported by UpdateExitingMember; AddOwner leaves these out so one
		/// owner is not reported twice.
		/// </summary>
		private List<String> updatesequenceid = new List<String>() ;
		

		/// <summary>
		/// Every constructor ends in Initialize; the TenantMgmt overloads read only its tenantId.
		/// </summary>
		public TeamManagement(int tenantId)
		{
			Initialize(tenantId);
		}
		public TeamManagement(int tenantId, String teamId)
		{
			Initialize(tenantId, teamId);
		}
		public TeamManagement(TenantMgmt tenantInfo)
		{
			Initialize(tenantInfo.tenantId);
		}
		public TeamManagement(TenantMgmt tenantInfo, String teamId)
		{
			Initialize(tenantInfo.tenantId, teamId);
		}

		// initialize properties
		private void Initialize(int tenantId, String teamId = null)
		{
			// Opens a Graph client for the tenant and resets the queues, so each instance starts
			// with nothing to execute.
			this.tenantId = tenantId;
			this.teamId = teamId;
			this.graphClient = MicrosoftGraphUtil.ConnectDirectory(tenantId);
			this.objectToUpdate = new Microsoft.Graph.Models.Team();
			this.propertiesToBeUpdated = new Dictionary<string, object>();
			this.actionToExecute = new Dictionary<string, object>();
			this.actionSequenceIdLink = new Dictionary<string, List<string>>();
			this.MemberIdDetails = new Dictionary<string, List<string>>();
			this.UsersDetails = new Dictionary<string, List<string>>();
			this.MembersDetails = new Dictionary<string, object>();
			this.updatesequenceid = new List<string>();
		}
		/// <summary>
		/// Builds a raw JSON-shaped dictionary instead of a Team object because NewTeam posts it
		/// directly over HTTP. The visibility number is turned into its TeamsVisibility name; a
		/// number without a name gives null there.
		/// </summary>
		public void CreateTeam(String DisplayName, String Description, int visibility, String Owner, Dictionary<string, object> OtherProperties = null)
		{
			string visibilityStr = System.Enum.GetName(typeof(TeamsVisibility), visibility);
			this.isObjectToBeAdded = true;
			this.action = "CreateTeam";
			Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.FormActionSequenceIdLink(this.action, this.actionSequenceIdLink);
			// The old value is null for every property because the team does not exist yet.
			ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Teams:DisplayName".ToLower(), null, DisplayName);
			ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Teams:Description".ToLower(), null, Description);
			ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Teams:Visibility".ToLower(), null, visibility);
			ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Teams:Owner".ToLower(), null, Owner);

			Dictionary<string, object> team = new Dictionary<string, object>
			{
				{ "template@odata.bind", "https://graph.microsoft.com/v1.0/teamsTemplates('standard')" },
				{ "displayName", DisplayName },
				{ "description", Description },
				{ "visibility", visibilityStr }
			};

			// The owner may be given as any form the helper resolves to a user id; an empty result
			// makes First throw.
			var memberIds = GeneralHelpers.PrepareUserIdList(new List<string> { Owner }, tenantId);

			List<String> roles = new() { "owner" };
			var ownerListasobject = new List<Dictionary<string, object>>();
			ownerListasobject.Add(new Dictionary<string, object>());
			ownerListasobject[0].Add("@odata.type", "#microsoft.graph.aadUserConversationMember");
			ownerListasobject[0].Add("roles", roles);
			// The single owner is bound by user id with the owner role, since a team created this
			// way needs an owner in the request.
			ownerListasobject[0].Add("user@odata.bind", "https://graph.microsoft.com/v1.0/users/" + memberIds.First());
			team["members"] = ownerListasobject;
			this.actionToExecute[this.action] = team;
		}
		/// <summary>
		/// Only the group id is kept; Execute turns the group into a team by putting an empty Team
		/// under groups/{id}/team.
		/// </summary>
		public void CreateTeamFromGroup(String GroupId, Dictionary<String, object> OtherProperties = null)
		{
			this.action = "CreateTeamFromGroup";
			Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.FormActionSequenceIdLink(this.action, this.actionSequenceIdLink);
			this.objectToUpdate.Id = GroupId;
			// The last argument adds the group's display name as JSON so the change record shows a
			// readable name next to the id.
			ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Teams:GroupId".ToLower(), null, GroupId,null,GeneralHelpers.GetGroupDisplayName(tenantId,new List<String> { GroupId }).ToJsonString<List<string>>(false));
			this.actionToExecute[this.action] = this.objectToUpdate;
		}
		/// <summary>
		/// Each settings setter wraps one lowercased key in a dictionary and hands it to
		/// UpdateTeams, so several setters in a row build up one UpdateTeam payload on
		/// objectToUpdate.
		/// </summary>
		public void AllowAddRemoveApps(bool AllowAddRemoveApps)
		{
			Dictionary<string, object> toUpdate = new Dictionary<string, object>();
			toUpdate["O365.Teams:TeamMemberSettings.AllowAddRemoveApps".ToLower()] = AllowAddRemoveApps;
			this.UpdateTeams(toUpdate);
		}
		public void AllowCreateUpdateChannels(bool AllowCreateUpdateChannels)
		{
			Dictionary<string, object> toUpdate = new Dictionary<string, object>();
			toUpdate["O365.Teams:TeamMemberSettings.AllowCreateUpdateChannels".ToLower()] = AllowCreateUpdateChannels;
			this.UpdateTeams(toUpdate);
		}
		public void AllowCreateUpdateRemoveConnectors(bool AllowCreateUpdateRemoveConnectors)
		{
			Dictionary<string, object> toUpdate = new Dictionary<string, object>();
			toUpdate["O365.Teams:TeamMemberSettings.AllowCreateUpdateRemoveConnectors".ToLower()] = AllowCreateUpdateRemoveConnectors;
			this.UpdateTeams(toUpdate);
		}
		public void AllowCreateUpdateRemoveTabs(bool AllowCreateUpdateRemoveTabs)
		{
			Dictionary<string, object> toUpdate = new Dictionary<string, object>();
			toUpdate["O365.Teams:TeamMemberSettings.AllowCreateUpdateRemoveTabs".ToLower()] = AllowCreateUpdateRemoveTabs;
			this.UpdateTeams(toUpdate);
		}
		public void AllowDeleteChannels(bool AllowDeleteChannels)
		{
			Dictionary<string, object> toUpdate = new Dictionary<string, object>();
			toUpdate["O365.Teams:TeamMemberSettings.AllowDeleteChannels".ToLower()] = AllowDeleteChannels;
			this.UpdateTeams(toUpdate);
		}
		public void AllowCreatePrivateChannels(bool AllowCreatePrivateChannels)
		{
			Dictionary<string, object> toUpdate = new Dictionary<string, object>();
			toUpdate["O365.Teams:TeamMemberSettings.AllowCreatePrivateChannels".ToLower()] = AllowCreatePrivateChannels;
			this.UpdateTeams(toUpdate);
		}
		public void AllowChannelMentions(bool AllowChannelMentions)
		{
			Dictionary<string, object> toUpdate = new Dictionary<string, object>();
			toUpdate["O365.Teams:TeamMessagingSettings.AllowChannelMentions".ToLower()] = AllowChannelMentions;
			this.UpdateTeams(toUpdate);
		}
		public void AllowOwnerDeleteMessages(bool AllowOwnerDeleteMessages)
		{
			Dictionary<string, object> toUpdate = new Dictionary<string, object>();
			toUpdate["O365.Teams:TeamMessagingSettings.AllowOwnerDeleteMessages".ToLower()] = AllowOwnerDeleteMessages;
			this.UpdateTeams(toUpdate);
		}
		public void AllowTeamMentions(bool AllowTeamMentions)
		{
			Dictionary<string, object> toUpdate = new Dictionary<string, object>();
			toUpdate["O365.Teams:TeamMessagingSettings.AllowTeamMentions".ToLower()] = AllowTeamMentions;
			this.UpdateTeams(toUpdate);
		}
		public void AllowUserDeleteMessages(bool AllowUserDeleteMessages)
		{
			Dictionary<string, object> toUpdate = new Dictionary<string, object>();
			toUpdate["O365.Teams:TeamMessagingSettings.AllowUserDeleteMessages".ToLower()] = AllowUserDeleteMessages;
			this.UpdateTeams(toUpdate);
		}
		public void AllowUserEditMessages(bool AllowUserEditMessages)
		{
			Dictionary<string, object> toUpdate = new Dictionary<string, object>();
			toUpdate["O365.Teams:TeamMessagingSettings.AllowUserEditMessages".ToLower()] = AllowUserEditMessages;
			this.UpdateTeams(toUpdate);
		}
		public void AllowGuestCreateUpdateChannels(bool AllowGuestCreateUpdateChannels)
		{
			Dictionary<string, object> toUpdate = new Dictionary<string, object>();
			toUpdate["O365.Teams:TeamGuestSettings.AllowGuestCreateUpdateChannels".ToLower()] = AllowGuestCreateUpdateChannels;
			this.UpdateTeams(toUpdate);
		}
		public void AllowGuestDeleteChannels(bool AllowGuestDeleteChannels)
		{
			Dictionary<string, object> toUpdate = new Dictionary<string, object>();
			toUpdate["O365.Teams:TeamGuestSettings.AllowGuestDeleteChannels".ToLower()] = AllowGuestDeleteChannels;
			this.UpdateTeams(toUpdate);
		}
		public void AllowCustomMemes(bool AllowCustomMemes)
		{
			Dictionary<string, object> toUpdate = new Dictionary<string, object>();
			toUpdate["O365.Teams:TeamFunSettings.AllowCustomMemes".ToLower()] = AllowCustomMemes;
			this.UpdateTeams(toUpdate);
		}
		public void AllowGiphy(bool AllowGiphy)
		{
			Dictionary<string, object> toUpdate = new Dictionary<string, object>();
			toUpdate["O365.Teams:TeamFunSettings.AllowGiphy".ToLower()] = AllowGiphy;
			this.UpdateTeams(toUpdate);
		}
		public void AllowStickersAndMemes(bool AllowStickersAndMemes)
		{
			Dictionary<string, object> toUpdate = new Dictionary<string, object>();
			toUpdate["O365.Teams:TeamFunSettings.AllowStickersAndMemes".ToLower()] = AllowStickersAndMemes;
			this.UpdateTeams(toUpdate);
		}
		/// <summary>
		/// The rating arrives as an integer; UpdateTeams casts it to GiphyRatingType when the key's
		/// input type is ps-enums.
		/// </summary>
		public void GiphyContentRating(int GiphyContentRating)
		{
			Dictionary<string, object> toUpdate = new Dictionary<string, object>();
			toUpdate["O365.Teams:TeamFunSettings.GiphyContentRating".ToLower()] = GiphyContentRating;
			this.UpdateTeams(toUpdate);
		}
		public void Archive()
		{
			// Archive and UnArchive need no payload because Execute calls Graph with teamId alone.
			this.action = "Archive";
			Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.FormActionSequenceIdLink(this.action, this.actionSequenceIdLink);
			this.actionToExecute[this.action] = null;
		}
		public void UnArchive()
		{
			this.action = "UnArchive";
			Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.FormActionSequenceIdLink(this.action, this.actionSequenceIdLink);
			this.actionToExecute[this.action] = null;
		}
		/// <summary>
		/// The visibility number is mapped to its TeamsVisibility name and then parsed as
		/// TeamVisibilityType, so Enum.Parse throws when the number has no name or the name does
		/// not exist in the Graph enum.
		/// </summary>
		public void CloneTeam(String DisplayName, String Description, String MailNickname, int Visibility, long PartsToClone)
		{
			this.action = "CloneTeam";
			Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.FormActionSequenceIdLink(this.action, this.actionSequenceIdLink);
			string visibilityStr = System.Enum.GetName(typeof(TeamsVisibility), Visibility);
			TeamVisibilityType visibility = (TeamVisibilityType)System.Enum.Parse(typeof(TeamVisibilityType), visibilityStr);
			List<ClonableTeamParts> partsToClone = new List<ClonableTeamParts>();
			// Each position yielded from the PartsToClone mask becomes the flag 1 << p; for
			// positions 0 and 3 the values 1 and 8 are cast to ClonableTeamParts.
			foreach (int p in PartsToClone.GetEnabledPosition())
			{
				partsToClone.Add((ClonableTeamParts)(1 << p));
			}
			// string.Join writes the enum names separated by commas, which is the form the clone
			// request takes for partsToClone.
			var partsToCloneStr = string.Join(",", partsToClone);
			var clonePayload = new Dictionary<string, object>();
			clonePayload.Add("displayName", DisplayName);
			clonePayload.Add("description", Description);
			clonePayload.Add("mailNickname", MailNickname);
			clonePayload.Add("visibility", visibility.ToString());
			clonePayload.Add("partsToClone", partsToCloneStr);
			this.actionToExecute[action] = clonePayload;
			// Change info is recorded after queuing, so an exception from the enum parsing above
			// leaves neither a payload nor change records.
			ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Teams:DisplayName".ToLower(), null, DisplayName);
			ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Teams:Description".ToLower(), null, Description);
			ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Teams:Visibility".ToLower(), null, Visibility);
			ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Teams:PartsToClone".ToLower(), null, PartsToClone);
		}
		/// <summary>
		/// Applies a dictionary of lowercased attribute keys to objectToUpdate and queues a deep
		/// copy under UpdateTeam. An empty or null dictionary queues nothing and records a message
		/// through UpdateEmptyProperties instead.
		/// </summary>
		public void UpdateTeams(Dictionary<string, object> toUpdate)
		{
			if (!toUpdate.IsNullOrEmpty())
			{
				this.action = "UpdateTeam";
                Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.FormActionSequenceIdLink(this.action, this.actionSequenceIdLink);

                PropertyDescriptorCollection properties = Zalmevan.ProductCore.Essentials.Reporting.Configuration.PropertyDescriptorCollectionCache.Get(typeof(Microsoft.Graph.Models.Team));

				// The team settings keys handled by the nested-object branch below are passed to
				// UpdateProperties, whose returned dictionary replaces the input.
				List<String> ignorableProperty = new List<String> {"o365.teams:teamfunsettings.giphycontentrating","o365.teams:teammembersettings.allowcreateupdateremoveconnectors","o365.teams:teammembersettings.allowaddremoveapps","o365.teams:teammembersettings.allowcreateupdatechannels","o365.teams:teammembersettings.allowdeletechannels","o365.teams:teammembersettings.allowcreateprivatechannels","o365.teams:teammessagingsettings.allowchannelmentions","o365.teams:teammembersettings.allowcreateupdateremovetabs","o365.teams:teammessagingsettings.allowownerdeletemessages","o365.teams:teammessagingsettings.allowteammentions","o365.teams:teammessagingsettings.allowuserdeletemessages","o365.teams:teammessagingsettings.allowusereditmessages","o365.teams:teamguestsettings.allowguestcreateupdatechannels","o365.teams:teamguestsettings.allowguestdeletechannels","o365.teams:teamfunsettings.allowcustommemes","o365.teams:teamfunsettings.allowstickersandmemes","o365.teams:teamfunsettings.allowgiphy"};
				
				toUpdate = GeneralHelpers.UpdateProperties(toUpdate,this,ignorableProperty);
                foreach (KeyValuePair<string, object> kvp in toUpdate)
				{
                    // The management attribute name, Pascal-cased, is the property name set
                    // through the property descriptors.
                    var info = ManagementObjectManager.GetInfo(kvp.Key);
                    var actualName = info.managementAttributeName.ToPascalCase();
                    bool status = false;
                    // The lazy group captures the text between the colon and the next dot, so
                    // "o365.teams:teammessagingsettings.allowchannelmentions" yields
                    // "teammessagingsettings"; a key with no dot after the colon takes the
                    // top-level branch.
                    Regex regex = new Regex(@":(.*?)\.");
                    Match match = regex.Match(kvp.Key);
					if (match.Success)
                    {
						string src = match.Groups[1].Value;
						object t=null;
						object sourcevalue = null;
                        if (src == "TeamMessagingSettings".ToLower())
						{
							// Each settings object is created only when absent so values from
							// earlier calls are kept, and the matching object from targetObject
							// supplies the old value.
							this.objectToUpdate.MessagingSettings = this.objectToUpdate.MessagingSettings ?? new TeamMessagingSettings();
							t = this.objectToUpdate.MessagingSettings;
                            sourcevalue = targetObject.GetPropertyValue("MessagingSettings");
                        }
						else if(src == "TeamGuestSettings".ToLower())
						{
							this.objectToUpdate.GuestSettings = this.objectToUpdate.GuestSettings ?? new TeamGuestSettings();
                            t = this.objectToUpdate.GuestSettings;
                            sourcevalue = targetObject.GetPropertyValue("GuestSettings");
							// The guest settings object lacks the Guest prefix in its property
							// names, so AllowGuestCreateUpdateChannels becomes
							// AllowCreateUpdateChannels.
							actualName = actualName?.Replace("Guest",string.Empty)?.ToPascalCase();
                        }
						else if(src == "TeamMemberSettings".ToLower())
						{
							this.objectToUpdate.MemberSettings = this.objectToUpdate.MemberSettings ?? new TeamMemberSettings();
                            t = this.objectToUpdate.MemberSettings;
                            sourcevalue = targetObject.GetPropertyValue("MemberSettings");
                        }
                        else if(src == "TeamFunSettings".ToLower())
						{
							this.objectToUpdate.FunSettings= this.objectToUpdate.FunSettings ?? new TeamFunSettings();
                            t = this.objectToUpdate.FunSettings;
                            sourcevalue = targetObject.GetPropertyValue("FunSettings");
							// The rating is stored as GiphyRatingType and its old value read as an
							// integer; status is set so the generic change record below is not
							// written a second time.
							if (info.managementInputType.ToLower()== "ps-enums")
							{
								toUpdate[kvp.Key] = (GiphyRatingType)kvp.Value;
								ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(kvp.Key,sourcevalue!=null?(int)sourcevalue?.GetPropertyValue(actualName): null, kvp.Value);
								status = true;
                            }
                        }
                        // Descriptors come from the nested settings type, so the setter targets
                        // that object; a name the type lacks yields a null descriptor and SetValue
                        // throws.
                        properties = Zalmevan.ProductCore.Essentials.Reporting.Configuration.PropertyDescriptorCollectionCache.Get(t?.GetType());

                        properties[actualName].SetValue(t, toUpdate[kvp.Key]);
						if(!status)
							ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(kvp.Key, sourcevalue != null ? sourcevalue?.GetPropertyValue(actualName) : null, kvp.Value);
						
					}
					else
					{
						// Properties without a settings prefix are set on the Team itself; enum
						// inputs are parsed from their string form as TeamVisibilityType.
						properties = Zalmevan.ProductCore.Essentials.Reporting.Configuration.PropertyDescriptorCollectionCache.Get(typeof(Team));
						if (info.managementInputType.ToLower() == "ps-enums")
							toUpdate[kvp.Key] = (TeamVisibilityType)Enum.Parse(typeof(TeamVisibilityType),kvp.Value.ToString());
                        properties[actualName].SetValue(this.objectToUpdate, toUpdate[kvp.Key]);
                    }
                }
				// The deep copy keeps the queued payload apart from later edits, and each call
				// replaces it with a copy holding every change made so far.
				this.actionToExecute[this.action] = this.objectToUpdate.DeepCopy<Microsoft.Graph.Models.Team>();
			}
			else
			{
                GeneralHelpers.UpdateEmptyProperties("UpdateTeamEmptyProperties",
					 "No input values were provided to update the properties of the team '" + (targetObject?.DisplayName ?? teamId) + "'" ,this.actionSequenceIdLink);
            }
		}
		public void DeleteTeam()
		{
			this.action = "DeleteTeam";
			// The team is deleted through the groups endpoint with teamId, and the id is added as
			// group context data for later steps.
			this.actionToExecute[this.action] = null;
			Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.FormActionSequenceIdLink(this.action, this.actionSequenceIdLink);
			ManagementTaskContext.GetCurrentContext()?.AddContextData(new Dictionary<string, object> { { "o365.group:id", teamId } });
		}

		public void updateOutputProps(Microsoft.Graph.Models.Team result)
		{
			ManagementTaskContext.GetCurrentContext()?.setOutputValues(result, outputParams);
		}

		/// <summary>
		/// One O365GroupManagement is created on the first AddMember and reused by later calls, so
		/// their members build up on the same instance; the work is done by its Execute.
		/// </summary>
		public void AddMember(List<String> memberList)
		{
			this.action = "AddMember";
			if (!actionToExecute.ContainsKey(action))
			{
				this.groupManagement = new O365GroupManagement(tenantId, teamId);
			}
			this.groupManagement.AddMembership(memberList, "members","o365.teams:memberslist");
			this.actionToExecute[this.action] = this.groupManagement;
		}
		public void AddOwner(List<String> ownerList)
		{
			// Sequence ids are assigned for every requested owner; the message falls back to Get,
			// which calls Graph, when targetObject is null.
			ownerList = GeneralHelpers.PrepareUserIdList(ownerList, tenantId);
			this.actionSequenceIdLink = GeneralHelpers.UpdateMemberSequenceId("AddOwner", new Dictionary<string, List<string>> { { "o365.teams:ownerslist" , ownerList } },
				" Added the list of owners to the Team '" + (targetObject?.DisplayName ?? Get()?.DisplayName ?? teamId) + "' . See below for more information.",
				this.actionSequenceIdLink, this.tenantId, false);
			// Owners already in the team are found first and queued for a role change to
			// TeamsRoles value 1, with their sequence ids copied from the AddOwner ids.
			this.MembersId("UpdateExitingMember", ownerList, "AddOwner");
			if (MemberIdDetails.ContainsKey("UpdateExitingMember") && !MemberIdDetails["UpdateExitingMember"].IsNullOrEmpty()) 
			{
                this.action = "UpdateExitingMember";
                this.MembersRole(this.action, ownerList, 1);
            }
			this.action = "AddOwner";
			// Every requested owner, including those just queued for a role change, is still sent
			// through the members add call.
			var listConverationmembers = new List<ConversationMember>();
			foreach (string Owner in ownerList)
			{
				listConverationmembers.Add(
				new AadUserConversationMember
				{
					OdataType = "#microsoft.graph.aadUserConversationMember",
					Roles = new List<string>() { "owner" },
					AdditionalData = new Dictionary<string, object>
					{
						{"user@odata.bind" , "https://graph.microsoft.com/v1.0/users('" + Owner + "')" }
					}
				});
			}
			// Owners go in batches of 20, so 45 owners give batches of 20, 20 and 5, each posted
			// separately by Execute.
			var chunk = listConverationmembers.Chunk(20).Select(chunk => chunk.ToList()).ToList();

			for(var eachchunk=0; eachchunk < chunk.Count; eachchunk++)
			{
				// A later AddOwner call appends its batches to the list started by the first one.
				if (this.actionToExecute.ContainsKey(this.action))
				{
					var data = new Team();
                    data.Members = chunk[eachchunk];
                    ((List<Microsoft.Graph.Models.Team>)this.actionToExecute[this.action]).Add(data);
                }
				else
				{
					// Members is set only for the copy and cleared afterwards so later UpdateTeam
					// copies do not carry an owner list.
					objectToUpdate.Members = chunk[eachchunk];
					this.actionToExecute[this.action] = new List<Microsoft.Graph.Models.Team>() { objectToUpdate.DeepCopy<Microsoft.Graph.Models.Team>() };
					objectToUpdate.Members = null;
				} 
			}
		}
		/// <summary>
		/// Records the owners in UsersDetails and refreshes MembersDetails; the membership ids are
		/// looked up again at execution time by user id, so an owner missing from the team is
		/// reported then.
		/// </summary>
		public void RemoveOwner(List<String> ownerList)
		{
			this.action = "RemoveOwner";
			var ownerListasobject = new List<List<string>>();
			ownerList = GeneralHelpers.PrepareUserIdList(ownerList, tenantId);
			this.actionSequenceIdLink = GeneralHelpers.UpdateMemberSequenceId(this.action, new Dictionary<string, List<string>> { { "o365.teams:ownerslist", ownerList } },
				" Removed the list of owners from the Team '" + (targetObject?.DisplayName ?? teamId) + "' . See below for more information.",
				this.actionSequenceIdLink, this.tenantId, false);
			if (this.UsersDetails.ContainsKey(this.action))
			{
				this.UsersDetails[this.action].AddRange(ownerList.Select(x => x.ToString()));
			}
			else
			{
				this.UsersDetails[this.action] = ownerList;
			}
			// With this action name MembersId only refreshes the membership map and collects no
			// ids.
			this.MembersId(action, ownerList);
            this.actionToExecute[this.action] = null;
		}
		public void RemoveMember(List<String> memberList)
		{
			// Shares the groupManagement field with AddMember; each queued action keeps the
			// instance it was given even if the other action replaces the field.
			this.action = "RemoveMember";
			if (!actionToExecute.ContainsKey(action))
			{
				this.groupManagement = new O365GroupManagement(tenantId, teamId);
			}
			this.groupManagement.RemoveMembership(memberList, "o365.teams:memberslist", "RemoveMember", "members");
			this.actionToExecute[this.action] = this.groupManagement;
		}
		/// <summary>
		/// Queues a role change for one user; the sequence id, UsersDetails entry and membership id
		/// are appended in the same call so their positions stay paired.
		/// </summary>
		public void UpdateMembersRole(String UserId, int MemberRoles)
		{
			this.action = "UpdateMember";
			List<string> user = GeneralHelpers.PrepareUserIdList(new List<string> { UserId }, tenantId);
			Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.FormActionSequenceIdLink(this.action, this.actionSequenceIdLink);
			if (UsersDetails.ContainsKey(this.action))
				UsersDetails[this.action].Add(user.FirstOrDefault());
			else
				UsersDetails[this.action] = user;
			MembersId(this.action, user);
			MembersRole(this.action, user, MemberRoles);
			var upn = GeneralHelpers.GetUpn(this.tenantId, user, false);
			ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Teams:UserId".ToLower(), UserId,UserId, upn, upn);
			// The old role is read from Graph for the first membership id and parsed as TeamsRoles
			// with member as the default; it is null when the user was not found in the team.
			ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Teams:Roles".ToLower(), (MemberIdDetails.ContainsKey("UpdateMember") && !MemberIdDetails["UpdateMember"].IsNullOrEmpty()) ?
				 EnumUtil.intEnumParser<TeamsRoles>(GetMemberRoles(MemberIdDetails[this.action].FirstOrDefault().ToString()), TeamsRoles.member, true, false):null, MemberRoles);
		}
		/// <summary>
		/// Builds one role body per requested user that MembersDetails contains, so the bodies line
		/// up with the membership ids MembersId collected. A role number without a TeamsRoles name
		/// is sent as an empty role string.
		/// </summary>
		public void MembersRole(string action,List<string> Members, int MemberRoles)
		{
			string roles = System.Enum.GetName(typeof(TeamsRoles), MemberRoles);
			var memberIdList = Members.ToList();
			memberIdList.RemoveAll(member => !MembersDetails.ContainsKey(member));
			List<ConversationMember> converationmember = new List<ConversationMember>();
			foreach (String Owner in memberIdList)
			{
				AadUserConversationMember member = new AadUserConversationMember
				{
					OdataType = "#microsoft.graph.aadUserConversationMember",
					Roles = new List<string>() { roles ?? "" },
				};
				converationmember.Add(member);
			}
			// Bodies are appended for repeated calls, which keeps Execute's positional pairing
			// with MemberIdDetails.
			if (actionToExecute.ContainsKey(action))
			{
				((List<ConversationMember>)actionToExecute[action]).AddRange(converationmember.Select(x => (x)));
			}
			else
			{
				actionToExecute[action] = converationmember;
			}
		}
		/// <summary>
		/// Refreshes MembersDetails from the team's current members and, for the two role-update
		/// actions, collects the membership ids of the requested users found there. If the member
		/// fetch returns null nothing changes, and a repeated user id in the team makes Add throw.
		/// </summary>
		public void MembersId(string action, List<string> members, string sequenceAction = null)
		{
			membershipId = new List<string>();
			int members_index = 0;
			Dictionary<string, object> membersDetails = new Dictionary<string, object>();
			var teamMembers = this.GetTeamMembers();
			if (teamMembers != null) {
				foreach (var entry in teamMembers)
                {
					var user = entry;
					membersDetails.Add(user.UserId, user.Id);
				}
				this.MembersDetails = membersDetails;
				if ((action == "UpdateMember") || (action == "UpdateExitingMember")) {
					if (sequenceAction != null && this.actionSequenceIdLink.ContainsKey(sequenceAction))
						members_index = this.actionSequenceIdLink[sequenceAction].Count - members.Count;
					foreach (string upn in members)
					{
						if (MembersDetails.ContainsKey(upn)) {
							this.membershipId.Add(membersDetails[upn].ToString());
							if (sequenceAction != null)
							{
								if (this.actionSequenceIdLink.ContainsKey(action))
									this.actionSequenceIdLink[action].AddRange(new List<string> { this.actionSequenceIdLink[sequenceAction][members.IndexOf(upn) + members_index] });
								else
									this.actionSequenceIdLink.Add(action, new List<string> { this.actionSequenceIdLink[sequenceAction][members.IndexOf(upn) + members_index] });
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
		/// Restore and renew are done by the group management object created here; its own Execute
		/// runs them.
		/// </summary>
		public void RestoreTeam()
		{
			this.action = "RestoreTeam";
			O365GroupManagement restore = new O365GroupManagement(tenantId, teamId);
			restore.RestoreGroup();
			this.actionToExecute[this.action] = restore;
		}
		public void RenewTeam()
		{
			this.action = "RenewTeam";
			O365GroupManagement renew = new O365GroupManagement(tenantId, teamId);
			renew.RenewGroup();
			this.actionToExecute[this.action] = renew;
		}
        /// <summary>
        /// Runs each queued action and returns false if any step failed. Actions blocked by
        /// management mode are skipped as failures. isThereAnyException marks actions that report
        /// their own per-item results, which skips the blanket success report at the end; any
        /// uncaught exception reports an error for every sequence id of that action.
        /// </summary>
        public Boolean Execute()
		{
			bool status = true;
			Team result;
			Boolean isThereAnyException = false;
			foreach (string action in this.actionToExecute.Keys)
            {
				isThereAnyException = false;
				try
				{
					if (this.actionSequenceIdLink.ContainsKey(action) && !GeneralHelpers.IsManagementModeEnabled(tenantId, this.actionSequenceIdLink[action]))
					{
						status = false;
						isThereAnyException = true;
						continue;
					}
					switch (action)
					{
						case "CreateTeam":
							// Create and clone go through NewTeam, which returns a Team carrying
							// only the new id taken from the Location header.
							result = AsyncContext.Run<Microsoft.Graph.Models.Team>(() => this.NewTeam(action, actionToExecute[action]));
							updateOutputProps(result);
							break;
						case "CreateTeamFromGroup":
							result = AsyncContext.Run<Microsoft.Graph.Models.Team>(() => graphClient.Groups[((Microsoft.Graph.Models.Team)this.actionToExecute[action]).Id].Team.PutAsync(new Team()));
							updateOutputProps(result);
							break;
						case "Archive":
							AsyncContext.Run(() => graphClient.Teams[teamId].Archive.PostAsync(new ArchivePostRequestBody()));
							break;
						case "UnArchive":
							AsyncContext.Run(() => graphClient.Teams[teamId].Unarchive.PostAsync());
							break;
						case "CloneTeam":
							result = AsyncContext.Run<Microsoft.Graph.Models.Team>(() => this.NewTeam(action, actionToExecute[action]));
							updateOutputProps(result);
							break;
						case "DeleteTeam":
							AsyncContext.Run(() => graphClient.Groups[teamId].DeleteAsync());
							break;
						case "RestoreTeam":
						case "RenewTeam":
							isThereAnyException = true;
							// Combining with && keeps status false once any earlier action has
							// failed.
							status = ((O365GroupManagement)this.actionToExecute[action]).Execute() && status;
							break;
						case "AddOwner":
							// members_index walks the AddOwner sequence ids batch by batch:
							// batches of 20, 20 and 5 take ids 0 to 19, 20 to 39 and 40 to 44. A
							// failed batch marks only its own ids as failed.
							int members_index = 0;
							for (int responseNumber = 0; responseNumber < ((List<Microsoft.Graph.Models.Team>)this.actionToExecute[action]).Count; responseNumber++)
							{
								int noOfMembers = 0;

								List<string> memberSequenceId = new List<string>();
                                try
                                {
									noOfMembers = ((List<Microsoft.Graph.Models.Team>)this.actionToExecute[action])[responseNumber].Members.Count;
									memberSequenceId.AddRange(actionSequenceIdLink[action].Skip(members_index).Take(noOfMembers));

									// Ids already reported by UpdateExitingMember are dropped
									// here; this works only if that action has run before this
									// one.
									memberSequenceId.RemoveAll(sequenceId => updatesequenceid.Contains(sequenceId));

									AddPostRequestBody requestsBody = new AddPostRequestBody
									{
										Values = ((List<Microsoft.Graph.Models.Team>)this.actionToExecute[action])[responseNumber].Members,
									};
									AsyncContext.Run<AddPostResponse>(() => graphClient.Teams[teamId].Members.Add.PostAsAddPostResponseAsync(requestsBody));
									if (!memberSequenceId.IsNullOrEmpty())
										ManagementTaskContext.GetCurrentContext().UpdateSuccess(memberSequenceId);
                                }
                                catch (Exception ex)
                                {
									status = false;
									if (!memberSequenceId.IsNullOrEmpty())
										ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(memberSequenceId, string.IsNullOrEmpty(ex.Message) ? "ArgumentNull": ex.Message);
								}
								members_index += noOfMembers;
							}
							isThereAnyException = true;
							break;
						case "AddMember":
						case "RemoveMember":
							isThereAnyException = true;
							status = ((O365GroupManagement)this.actionToExecute[action]).Execute() && status;
							break;
						case "RemoveOwner":
							isThereAnyException = true;
							// Owner indexes both UsersDetails and the sequence ids, so the i-th
							// owner reports under the i-th id.
							for (int Owner = 0; Owner < UsersDetails[action].Count; Owner++)
							{
								try
								{
									string users = UsersDetails[action][Owner];
                                    if (MembersDetails.ContainsKey(users))
                                    {
                                        AsyncContext.Run(() => graphClient.Teams[teamId].Members[MembersDetails[users].ToString()].DeleteAsync());
										ManagementTaskContext.GetCurrentContext().UpdateSuccess(new List<string> { actionSequenceIdLink[action][Owner] });
									}
                                    else
                                    {
										status = false;
										ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string> { actionSequenceIdLink[action][Owner] }, users+" is not present in the Team");
									}
								}
								catch(Exception ex)
								{
									status = false;
									ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string> { actionSequenceIdLink[action][Owner] }, string.IsNullOrEmpty(ex.Message) ? "ArgumentNull" : ex.Message);
								}
							}
							break;
						case "UpdateExitingMember":
						case "UpdateMember":
							isThereAnyException = true;
							// True when fewer membership ids were found than users were requested,
							// or none were found; missing users are then reported and removed.
							if ((MemberIdDetails.ContainsKey(action) && !MemberIdDetails[action].IsNullOrEmpty() &&
							   (MemberIdDetails[action]?.Count < (UsersDetails.ContainsKey(action) ? UsersDetails[action].Count : 0))) || (!MemberIdDetails.ContainsKey(action) || MemberIdDetails[action].IsNullOrEmpty()))
							{
								status = false;
								// Iterates a copy so removing entries doesn't break the loop. For
								// users a, b and c with b missing, b's id is reported and removed,
								// leaving ids and users for a and c in line with their membership
								// ids.
								foreach (string users in UsersDetails[action].ToList())
								{
									if (!MembersDetails.Keys.Contains(users))
									{
										ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string> { actionSequenceIdLink[action][UsersDetails[action].IndexOf(users)] }, users + " is not present in the Team");
										actionSequenceIdLink[action].RemoveAt(UsersDetails[action].IndexOf(users));
										UsersDetails[action].Remove(users);
									}
								}
							}

							if (!MemberIdDetails[action].IsNullOrEmpty())
							{
								// j pairs the role body, the membership id and the sequence id by
								// position.
								var requestbody = (List<ConversationMember>)actionToExecute[action];
								var j = 0;
                                foreach (string member in MemberIdDetails[action])
                                {
                                    try
                                    {
                                        AsyncContext.Run(() => graphClient.Teams[teamId].Members[member.ToString()].PatchAsync((AadUserConversationMember)requestbody[j]));
										ManagementTaskContext.GetCurrentContext().UpdateSuccess(new List<string> { actionSequenceIdLink[action][j] });
                                    }
									catch (System.Exception e)
									{
                                        status = false;
                                        // The Graph error message is read from the exception's
                                        // Error member; an exception without that shape throws
                                        // here and falls to the outer catch, which reports every
                                        // id of this action.
                                        object errormsg = ((Dictionary<string, object>)((Dictionary<string, object>)e.ObjectToDictionary())["Error"].ObjectToDictionary())["Message"];
										ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string> { actionSequenceIdLink[action][j] }, errormsg);
                                    }
									if (action == "UpdateExitingMember")
										updatesequenceid.Add(actionSequenceIdLink[action][j]);

									j++;
								}
							}
							break;
						default:
							// UpdateTeam reaches this branch and patches the team with the
							// accumulated settings copy.
							AsyncContext.Run(() => graphClient.Teams[teamId].PatchAsync((Team)this.actionToExecute[action]));
							break;
					}
					if (!isThereAnyException)
						ManagementTaskContext.GetCurrentContext().UpdateSuccess(this.actionSequenceIdLink[action]);
				}
				catch (System.Exception e)
				{
					status = false;
					UpdateErrormessage(e.Message,this.actionSequenceIdLink[action]);
				}
			}
			return status;
		}

		public Microsoft.Graph.Models.Team Get()
        {
			// The function id looked up for this function is passed to GetTeam so the call's
			// status is recorded against it.
			return GetTeam(null, Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration.ManagementFunctionInfo.Get("TeamManagement.Get").functionId);
        }

		/// <summary>
		/// GetTeam returns null on any failure, so a Graph error also reads as unavailable.
		/// </summary>
		public Boolean IsTeamAvailable()
		{
			Log.Info($"Checking IsGroupAvailable: {tenantId}|{teamId}");
			return GetTeam() != null;
		}
        /// <summary>
        /// A comma-separated property list becomes the $select query; success or failure is
        /// recorded for actionId, and any exception gives null.
        /// </summary>
        public Microsoft.Graph.Models.Team GetTeam(String selectedProperties = null, int actionId = 0)
		{
			try
			{
				var response = AsyncContext.Run<Microsoft.Graph.Models.Team>(() => graphClient.Teams[teamId].GetAsync(requestConfiguration =>
				{
					if (selectedProperties != null)
					{
						requestConfiguration.QueryParameters.Select = selectedProperties.Split(",");
					}
				}));
				GeneralHelpers.updateCurrentExecutionStatus(true, actionId, null, "graphapi");
				return response;
			}
			catch (System.Exception e)
			{
				GeneralHelpers.updateCurrentExecutionStatus(false, actionId, e, "graphapi");
				return null;
			}
		}
		public List<AadUserConversationMember> GetTeamMembers()
        {
            try
			{
                // Members are read over raw HTTP with next links followed, so every page is
                // returned; any error is logged and yields null.
                var path = $"{MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId)}teams/{this.teamId}/members";
                var resp = GraphClient.GetWithNextLink<AadUserConversationMember>(tenantId, path, null, null, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId), null, ServiceApplicationName.ZalmeVanServiceApplication, true, 0, DelegatedServiceApp.Module.None);
                return resp != null ? resp.ToList() : null;
            }
            catch (System.Exception e)
			{
				Log.Error(e.Message);
                return null;
            }
        }
		public List<Microsoft.Graph.Models.User> GetTeamOwner()
		{
            var users = GetTeamMembers();
            // A member counts as owner only when its first role is owner; GetTeamMember returns
            // all others, including guests and members with no roles. Email fills
            // UserPrincipalName.
            return users?.Where(x => x.Roles.FirstOrDefault()?.ToLower() == "owner").Select(x => new Microsoft.Graph.Models.User() { Id = x.UserId, DisplayName = x.DisplayName, UserPrincipalName = x.Email }).ToList();
        }
		public List<Microsoft.Graph.Models.User> GetTeamMember()
        {
            var users = GetTeamMembers();
            return users?.Where(x => x.Roles.FirstOrDefault()?.ToLower() != "owner").Select(x => new Microsoft.Graph.Models.User() { Id = x.UserId, DisplayName = x.DisplayName, UserPrincipalName = x.Email }).ToList();

        }
		public List<Microsoft.Graph.Models.User> GetTeamOwnerInRunTime()
		{
            var response = this.GetTeamOwner();
            var users = GeneralHelpers.GetUsers(this.tenantId);
            // Keeps only tenant users whose id matches a team owner; when the tenant user list is
            // empty the owners from Graph are returned as they are.
            return users.IsNullOrEmpty() ? response: users.Where(user => response.Any(teamowner => teamowner.Id == user.Id)).ToList();
		}
		public List<Microsoft.Graph.Models.User> GetTeamMemberInRunTime()
		{
			var response = GetTeamMember();
            var users = GeneralHelpers.GetUsers(this.tenantId);
            return users.IsNullOrEmpty() ? response : users.Where(user => response.Any(teammember => teammember.Id == user.Id)).ToList();
		}
		public String GetMemberRoles(string Id)
		{
			try
			{
				var data = AsyncContext.Run<ConversationMember>(() => this.graphClient.Teams[teamId].Members[Id].GetAsync());
				var roles = data?.Roles;
				// A member with no roles makes ToString throw on null, which the catch turns into
				// a null result.
				return roles.FirstOrDefault().ToString();
			}
			catch (System.Exception)
			{
				return null;
			}
		}
		public List<Microsoft.Graph.Models.User> ConvertTeamMemberstoUser()
		{
			try
			{
				// Guests are left out, and the first role decides as in GetTeamOwner.
				var users = this.GetTeamMembers()?.Where(x=>x.Roles.FirstOrDefault()?.ToLower()!="guest")?.Select(x => new Microsoft.Graph.Models.User() { Id = x.UserId, DisplayName = x.DisplayName, UserPrincipalName = x.Email }).ToList();
				return users;
			}
            catch (System.Exception)
			{
				return null;
			}
        }
		public String GetId(string UPN)
		{
			try
			{
				// Returns null when the user cannot be read for any reason.
				string memberId = AsyncContext.Run<Microsoft.Graph.Models.User>(() => this.graphClient.Users[UPN].GetAsync())?.Id;
				return memberId;
			}
			catch
			{
				return null;
			}
		}
		public void UpdateErrormessage(String message,List<String> sequenseId)
		{
			// Picks out the JSON that follows "ErrorMessage:" and reports the first entry of its
			// errors array; a JSON object without that array gives a null message, and unparsable
			// JSON is logged and the original text kept.
			Regex regex = new Regex(@"ErrorMessage\s*:\s*(\{.*\})");
			Match match = regex.Match(message);
			if (match.Success)
            {
                try
                {
					string jsonString = match.Groups[1].Value;
					message = JObject.Parse(jsonString)["errors"]?[0]?["message"]?.ToString();
				}
                catch(Exception ex)
                {
					Log.Error(ex.Message);
                }
			}
			ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(sequenseId, message);
		}
		/// <summary>
		/// Runs synchronously despite the async signature: HttpClientUtil.Post blocks, and a
		/// failure throws HttpClientUtilException with the status code and response body.
		/// </summary>
		private async Task<Microsoft.Graph.Models.Team> NewTeam(string action, object toUpdate)
		{
			var newTeam = new Microsoft.Graph.Models.Team();
			string requestUri;
			if (action.ToLower() == "CloneTeam".ToLower())
			{
				// Cloning posts to the source team's clone endpoint; creation posts to the teams
				// collection.
				requestUri = $"{MicrosoftEndpointUtil.GetMicrosoftGraphV10(this.tenantId)}teams/{teamId}/clone";
			}
			else
			{
				requestUri = $"{MicrosoftEndpointUtil.GetMicrosoftGraphV10(this.tenantId)}teams";
			}
			HttpResponseMessage httpResponseMessage = HttpClientUtil.Post(requestUri, tenantId, toUpdate);
			if (httpResponseMessage.IsSuccessStatusCode)
			{
				IEnumerable<string> locationHeader = null;
				if (httpResponseMessage.Headers.TryGetValues("Location", out locationHeader))
				{
					// The id is the second piece after splitting on apostrophes, so
					// "/teams('abc')/operations('xyz')" yields "abc"; with no Location header the
					// id stays null.
					newTeam.Id = locationHeader?.First().Split('\'', '\u0001')[1];
				}
			}
			else
			{
				throw new Zalmevan.ProductCore.Utils.HttpClientUtilException(httpResponseMessage.StatusCode, httpResponseMessage.Content.ReadAsStringAsync().Result);
			}
			return newTeam;
		}
		/// <summary>
		/// Returns the first requested user already in the team, matched by user id or email, as a
		/// User holding only that id; null when none match or on any error.
		/// </summary>
		public Microsoft.Graph.Models.User CheckMemberPresent(List<String> memberList)
		{

			try
			{
				var members = this.GetTeamMembers();
				var memberIdList = GeneralHelpers.PrepareUserIdList(memberList, tenantId);
				foreach (var member in memberIdList)
				{
					if (members.Any(x => x.UserId.ToString() == member || x.Email == member))
					{
						return new Microsoft.Graph.Models.User { Id = member };
					}
				}
			}
			catch (Exception)
			{
				return null;
			}
			return null;
		}

	}
}
