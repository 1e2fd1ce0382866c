/*
 * Applies membership and role changes to a team or, when a channel id is given, to one of its
 * channels, from a map of user key to numeric role code. Team additions and removals pass user
 * keys straight to O365GroupManagement, while role changes and all channel changes first resolve
 * each key to the user's Id through the Graph client. Channel requests go through
 * ChannelManagement. Each public method sends its requests as soon as it is called, so Execute
 * does nothing and returns true, and Get reads the team's group. Codes are parsed from the map
 * values with int.Parse, and codes other than 1 and 2 are ignored.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Mgmt.ManagementObjects;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Graph = Microsoft.Graph;
using System;
using System.Collections.Generic;
using Nito.AsyncEx;
namespace Zalmevan.Office365.Mgmt.Functions.Teams
{
    ///<summary>
    /// This management function used for manage members in Teams and channels.
    ///</summary>
    public class TeamsMemberChanges : IManagementFunction<Graph.Models.Group>
    {
        /// <summary>
        /// A null channelId selects the team branch in every method; otherwise the channel branch
        /// runs.
        /// </summary>
        public int tenantId;
        public Guid teamId;
        public string channelId;
        public Graph.GraphServiceClient graphClient;
        public Graph.Models.Group objectToUpdate { get; set; }
        public Graph.Models.Group targetObject { get; set; }
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }
        public bool isObjectToBeAdded { get; set; }
        public TeamsMemberChanges(int tenantId, string teamId, string channelId = null)
        {
            Initialize(tenantId, teamId, channelId);
        }


        /// <summary>
        /// This function initialize required variables in private method, called in constructor..  
        /// </summary>
        private void Initialize(int tenantId, string teamId, string channelId = null)
        {
            this.tenantId = tenantId;
            // Guid.Parse throws FormatException for a value that is not a Guid, so an invalid team
            // id fails construction.
            this.teamId = Guid.Parse(teamId);
            this.channelId = channelId;
            // This one client serves every user lookup made by this instance.
            graphClient = MicrosoftGraphUtil.ConnectDirectory(tenantId);
            propertiesToBeUpdated = new Dictionary<string, object>();
        }

        /// <summary>
        /// This function adds the selected members to Teams and channels.
        /// </summary>
        public void AddMember(Dictionary<string, object> toUpdate)
        {
            //Teams
            if (channelId == null)
            {
                var ownerUpns = new List<string>();
                var memberUpns = new List<string>();
                var teamOjb = new O365GroupManagement(tenantId, teamId.ToString());
                foreach (var item in toUpdate)
                {
                    // Code 2 marks an owner and 1 a member; a value that is not an integer string
                    // throws FormatException here, before any request is sent.
                    if (int.Parse(item.Value.ToString()) == 2)
                    {
                        ownerUpns.Add(item.Key);
                    }
                    else if (int.Parse(item.Value.ToString()) == 1)
                    {
                        memberUpns.Add(item.Key);
                    }
                }
                // Owners are added before members, but an exception in the owner step skips the
                // member step, and that exception is passed to the caller.
                try
                {
                    if (ownerUpns.Count != 0)
                    {
                        teamOjb.AddOwner(ownerUpns);
                        teamOjb.Execute();
                    }
                    if (memberUpns.Count != 0)
                    {
                        teamOjb.AddMember(memberUpns);
                        teamOjb.Execute();
                    }
                }
                catch (Exception) { throw; }
            }
            //Channels
            else
            {
                var ownerIds = new List<string>();
                var memberIds = new List<string>();
                // Future owners are listed twice: toRemove drops them from the channel, then
                // ownerIds adds them back as owners.
                var toRemove = new List<string>();
                var channelObj = new ChannelManagement(tenantId, teamId.ToString(), channelId);
                foreach (var member in toUpdate)
                {
                    try
                    {
                        // AsyncContext.Run blocks until the Graph lookup finishes, and the user's
                        // Id is kept; a failed lookup or unparsable code lands in the empty catch,
                        // so only that user is skipped.
                        var mailId = AsyncContext.Run(() => graphClient.Users[member.Key].GetAsync())?.Id;
                        if (int.Parse(member.Value.ToString()) == 2)
                        {
                            toRemove.Add(mailId);
                            ownerIds.Add(mailId);

                        }
                        else if (int.Parse(member.Value.ToString()) == 1)
                        {
                            memberIds.Add(mailId);
                        }
                    }
                    catch (Exception) { }
                }
                try
                {
                    // Removal runs before re-adding as owners, each followed by its own Execute;
                    // members are added afterwards, and an exception in any step reaches the
                    // caller.
                    if (ownerIds.Count != 0)
                    {
                        channelObj.RemoveMembers(toRemove);
                        channelObj.Execute();
                        channelObj.AddOwners(ownerIds);
                        channelObj.Execute();
                    }
                    if (memberIds.Count != 0)
                    {
                        channelObj.AddMembers(memberIds);
                        channelObj.Execute();
                    }
                }
                catch (Exception) { throw; }
            }
        }

        /// <summary>
        /// This function removes the selected members from Teams and channels
        /// </summary>
        public void RemoveMember(Dictionary<string, object> toUpdate)
        {
            // A channel user that fails to resolve is skipped; other failures in this method are
            // passed to the caller.
            try
            {
                //Teams
                if (channelId == null)
                {
                    var teamObj = new O365GroupManagement(tenantId, teamId.ToString());
                    var ownerUpns = new List<string>();
                    var memberUpns = new List<string>();
                    // As in AddMember, code 2 lists an owner and 1 a member; parse failures throw
                    // before any request.
                    foreach (var item in toUpdate)
                    {
                        if (int.Parse(item.Value.ToString()) == 2)
                        {
                            ownerUpns.Add(item.Key);
                        }
                        else if (int.Parse(item.Value.ToString()) == 1)
                        {
                            memberUpns.Add(item.Key);
                        }
                    }
                    // Owners are removed before members, each with its own Execute, so a failure
                    // while removing owners leaves members untouched.
                    if (ownerUpns.Count != 0)
                    {
                        teamObj.RemoveOwner(ownerUpns);
                        teamObj.Execute();
                    }
                    if (memberUpns.Count != 0)
                    {
                        teamObj.RemoveMember(memberUpns);
                        teamObj.Execute();
                    }
                }
                //Channels
                else
                {
                    var channelObj = new ChannelManagement(tenantId, teamId.ToString(), channelId);
                    var toRemove = new List<string>();
                    // Values are not read here: every listed user whose lookup succeeds is removed
                    // from the channel, whatever its code.
                    foreach (var member in toUpdate)
                    {
                        try
                        {
                            var mailId = AsyncContext.Run(() => graphClient.Users[member.Key].GetAsync())?.Id;
                            toRemove.Add(mailId);
                        }
                        catch (Exception) { }
                    }
                    if (toRemove.Count != 0)
                    {
                        channelObj.RemoveMembers(toRemove);
                        channelObj.Execute();
                    }
                }
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// This function take role changes of Teams and channel members.
        /// </summary>
        public void RoleChanges(Dictionary<string, object> toUpdate)
        {
            //Teams
            if (channelId == null)
            {
                try
                {
                    var teamObj = new O365GroupManagement(tenantId, teamId.ToString());
                    // Unlike the channel branch, a failed lookup or parse here is not caught per
                    // user, so one bad entry ends the loop before Execute runs.
                    foreach (var update in toUpdate)
                    {
                        var updateRole = new List<string>();
                        var mail = AsyncContext.Run(() => graphClient.Users[update.Key].GetAsync())?.Id;
                        updateRole.Add(mail);
                        // In this method code 1 makes the user an owner and 2 removes ownership,
                        // whereas AddMember and RemoveMember use 2 for owners.
                        int role = int.Parse(update.Value.ToString());
                        if (role == 1)
                            teamObj.AddOwner(updateRole);
                        else if (role == 2)
                            teamObj.RemoveOwner(updateRole);
                    }
                    // Execute runs once, after every user in the map has been passed to AddOwner
                    // or RemoveOwner.
                    teamObj.Execute();
                }
                catch (Exception) { throw; }
            }
            //Channels
            else
            {
                var channelObj = new ChannelManagement(tenantId, teamId.ToString(), channelId);
                var ownerIds = new List<string>();
                var memberIds = new List<string>();
                var toRemoveOwner = new List<string>();
                var toRemoveMember = new List<string>();
                foreach (var update in toUpdate)
                {
                    try
                    {
                        var mail = AsyncContext.Run(() => graphClient.Users[update.Key].GetAsync())?.Id;
                        int role = int.Parse(update.Value.ToString());
                        // Code 1 removes the user from the channel and adds them back as owner;
                        // code 2 removes them and adds them back as a plain member.
                        if (role == 1)
                        {
                            toRemoveOwner.Add(mail);
                            ownerIds.Add(mail);
                        }
                        else if (role == 2)
                        {
                            toRemoveMember.Add(mail);
                            memberIds.Add(mail);
                        }
                    }
                    catch (Exception) { }
                }
                try
                {
                    // Owner changes run before member changes; each is a removal followed by an
                    // add, with an Execute after every step.
                    if (ownerIds.Count != 0)
                    {
                        channelObj.RemoveMembers(toRemoveOwner);
                        channelObj.Execute();
                        channelObj.AddOwners(ownerIds);
                        channelObj.Execute();
                    }
                    if (memberIds.Count != 0)
                    {
                        channelObj.RemoveMembers(toRemoveMember);
                        channelObj.Execute();
                        channelObj.AddMembers(memberIds);
                        channelObj.Execute();
                    }
                }
                catch (Exception) { throw; }
            }
        }


        public bool Execute()
        {
            // All changes are already sent by AddMember, RemoveMember and RoleChanges, so nothing
            // is left to run here.
            return true;
        }

        public Graph.Models.Group Get()
        {
            // The team's group is read through O365GroupManagement, not through the Graph client
            // held by this instance.
            var obj = new O365GroupManagement(tenantId, teamId.ToString());
            return obj.GetGroup();
        }
    }
}
