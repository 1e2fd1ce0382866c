/*
 * Queues changes to one SharePoint site group: property updates, creation, owner change, deletion,
 * and adding, removing or sharing access to members. The public methods only record change info
 * and link action sequence ids in the current management task context, then stash the pending work
 * in clientContexts under an operation key. Execute then runs each key in turn: "General" work is
 * flushed in one CSOM round trip, while member operations run per member on fresh contexts so each
 * member gets its own success or error. Reads go through a separate getter context so they never
 * flush pending writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Enum;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Mgmt.Utils;
using Zalmevan.Common.Utils;
using Microsoft.SharePoint.Client;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Microsoft.SharePoint.ApplicationPages.ClientPickerQuery;
using System.Text.Json;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using System.ComponentModel;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using ManagementFunctionHelpers = Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers;
using Zalmevan.Office365.SharePoint.Util;

namespace Zalmevan.Office365.Mgmt.Functions.SharePoint
{
    public partial class SiteLevelGroupManagement : IManagementFunction<Group>
    {
        /// <summary>
        /// Write context: updates, creation, owner changes and deletion are queued here and sent
        /// only when Execute flushes the "General" key.
        /// </summary>
        public ClientContext clientContext;
        /// <summary>
        /// Read context for the same site; executing a query on it sends nothing queued on
        /// clientContext, so Get and GetSiteGroupOwner can run before Execute without applying
        /// pending writes.
        /// </summary>
        public ClientContext getterClientContext;
        /// <summary>
        /// Tenant-scoped factory used to open further site contexts; Execute and
        /// UpdateSiteGroupOwner open fresh ones from it.
        /// </summary>
        public SPOClientContext spoClientContext;
        public int tenantId;
        public string siteUrl, groupName;
        public Guid? libraryId;
        /// <summary>
        /// Pending work keyed by operation name, with a value type per key: a ClientContext for
        /// "General", a List&lt;object&gt; of members, sendMail, subject and message for
        /// "GrantPermission", and a List&lt;string&gt; of members for the add and remove keys.
        /// Execute casts by key, so these shapes must stay in step.
        /// </summary>
        private Dictionary<string, object> clientContexts;
        /// <summary>
        /// Operation key to the action sequence ids that report its outcome; Execute reads them by
        /// member position for the member operations and as a whole for "General".
        /// </summary>
        private Dictionary<string, List<string>> actionSequenceIdLink;
        /// <summary>
        /// Current group members, fetched on the first add or remove call and reused by Execute to
        /// decide whether each member is already present.
        /// </summary>
        public List<string> memberList;

        /// <summary>
        /// The group handle resolved by name at construction; it stays null unless a group name was
        /// given, so UpdateSiteGroup, UpdateSiteGroupOwner and DeleteSiteGroup need such a
        /// constructor.
        /// </summary>
        public Group objectToUpdate { get; set; }
        /// <summary>
        /// Loaded group used for its Title in messages and its Id when sharing; Execute fills it
        /// through Get if it is still null.
        /// </summary>
        public Group targetObject { get; set; }
        public bool isObjectToBeAdded { get; set; }
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }
        public Dictionary<string, string> outputParams { get; set; }

        /// <summary>
        /// Every constructor reduces its arguments to a tenant id, site URL and optional group name
        /// and hands them to Initialize.
        /// </summary>
        public SiteLevelGroupManagement(int tenantId, string siteUrl)
        {
            Initialize(tenantId, siteUrl);
        }

        public SiteLevelGroupManagement(TenantMgmt tenantInfo, string siteUrl)
        {
            Initialize(tenantInfo.tenantId, siteUrl);
        }

        public SiteLevelGroupManagement(int tenantId, string siteUrl, string groupName)
        {
            Initialize(tenantId, siteUrl, groupName);
        }

        public SiteLevelGroupManagement(TenantMgmt tenantInfo, string siteUrl, string groupName)
        {
            Initialize(tenantInfo.tenantId, siteUrl, groupName);
        }

        public SiteLevelGroupManagement(SiteLevelSharePointManagement siteLevelSharePointManagement, string groupName)
        {
            Initialize(siteLevelSharePointManagement.tenantId, siteLevelSharePointManagement.siteUrl, groupName);
        }

        public SiteLevelGroupManagement(SiteLevelSharePointManagement siteLevelSharePointManagement)
        {
            Initialize(siteLevelSharePointManagement.tenantId, siteLevelSharePointManagement.siteUrl);
        }

        /// <summary>
        /// Opens both site contexts and prepares the empty work and link maps; nothing is sent to
        /// the server here, the loads are only queued.
        /// </summary>
        private void Initialize(int tenantId, string siteUrl, string groupName = null)
        {
            this.tenantId = tenantId;
            this.siteUrl = siteUrl;
            this.groupName = groupName;

            spoClientContext = new SPOClientContext(tenantId);

            clientContext = spoClientContext.GetSiteClientContext(siteUrl);
            getterClientContext = spoClientContext.GetSiteClientContext(siteUrl);

            // Queued on the write context, so the site groups collection is loaded along with
            // whatever "General" work Execute later flushes.
            clientContext.Load(clientContext.Web.SiteGroups);

            if (groupName != null)
            {
                // GetByName only builds a reference; a missing group surfaces as an error when the
                // context is executed, not here.
                objectToUpdate = clientContext.Web.SiteGroups.GetByName(groupName);
                clientContext.Load(objectToUpdate);
            }

            clientContexts = new Dictionary<string, object>();

            actionSequenceIdLink = new Dictionary<string, List<string>>();
        }

        /// <summary>
        /// Fetches the group by name immediately through the read context; on any failure it
        /// records the error against this function id and returns null instead of throwing.
        /// </summary>
        public Group Get()
        {
            int functionId = ManagementFunctionInfo.Get("SiteLevelGroupManagement.Get").functionId;
            try
            {
                Group group = getterClientContext.Web.SiteGroups.GetByName(groupName);
                getterClientContext.Load(group);
                getterClientContext.ExecuteQuery();

                GeneralHelpers.updateCurrentExecutionStatus(true, functionId, null, "graphapi");

                return group;
            }
            catch (Exception ex)
            {
                GeneralHelpers.updateCurrentExecutionStatus(false, functionId, ex, "csom");
                return null;
            }
        }

        /// <summary>
        /// Applies each mapped property to objectToUpdate and queues an Update per entry; a null or
        /// empty map is reported through UpdateEmptyProperties instead and nothing is queued.
        /// </summary>
        public void UpdateSiteGroup(Dictionary<string, dynamic> toUpdate)
        {
            if (!toUpdate.IsNullOrEmpty())
            {
                // Registers the update under "General" so Execute reports it together with the
                // other flushed work.
                ManagementFunctionHelpers.FormActionSequenceIdLink("General", actionSequenceIdLink);

                clientContexts["General"] = clientContext;
                // A null description is turned into an empty string before it is set, so the
                // description is cleared rather than handed null.
                if (toUpdate.ContainsKey("o365.sposite:group.description") && toUpdate["o365.sposite:group.description"] == null)
                    toUpdate["o365.sposite:group.description"] = "";

                // Cached property descriptors let the loop set Group properties by name without
                // writing per-property code.
                PropertyDescriptorCollection propertyDescriptorCollection = PropertyDescriptorCollectionCache.Get(typeof(Group));

                foreach (KeyValuePair<string, dynamic> entry in toUpdate)
                {
                    // Maps the external key, e.g. "o365.sposite:group.description", to the Group
                    // property name; the indexer on the next lines assumes the mapping yields a
                    // property that exists on Group.
                    string propertyName = ManagementObjectManager.GetPropertyName<Group>(entry.Key);

                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<Group>(this, entry.Key, propertyName, entry.Value);

                    propertyDescriptorCollection[propertyName].SetValue(objectToUpdate, entry.Value);
                    objectToUpdate.Update();
                }
            }
            else
            {
                // The message uses the loaded title when targetObject is set, otherwise the group
                // name given at construction.
                GeneralHelpers.UpdateEmptyProperties("UpdateSiteGroupEmptyProperties", "No input values were provided to update the properties of the site group '"+ (targetObject?.Title ?? groupName)+"'", actionSequenceIdLink);
            }
        }

        /// <summary>
        /// Records whether an invitation email is sent; subject and message are recorded only when
        /// sendMail is true.
        /// </summary>
        void GrantPermissionChangeInfoSetter(bool sendMail, string subject = null, string message = null)
        {
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:SendInvitation".ToLower(), null, sendMail);
            if (sendMail)
            {
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:EmailSubject".ToLower(), null, subject);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:EmailMessage".ToLower(), null, message);
            }
        }

        /// <summary>
        /// Queues sharing site access through the group for the given members. A single member is
        /// one action; several members each get their own sub-sequence so Execute can report them
        /// one by one.
        /// </summary>
        public void GrantPermission(List<string> members, bool sendMail, string subject = null, string message = null)
        {
            // Zero or one member is treated as a single action that records the whole list in one
            // change entry.
            if (members.Count <= 1)
            {
                ManagementFunctionHelpers.FormActionSequenceIdLink("GrantPermission", actionSequenceIdLink);

                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:Group.Members".ToLower(), null, members);

                GrantPermissionChangeInfoSetter(sendMail, subject, message);
            }
            else
            {
                // The mail settings are recorded once on the parent action before the per-member
                // sub-sequences are opened.
                GrantPermissionChangeInfoSetter(sendMail, subject, message);
                // The parent sequence and sub-sequence ids are captured before NewSubSequence
                // moves them, so the summary message below lands on the parent action; both
                // default to 0 without a task context.
                int sequenceId = ManagementTaskContext.GetCurrentContext()?.sequenceId ?? default, existingSubSequenceId = ManagementTaskContext.GetCurrentContext()?.subSequenceId ?? default;
                foreach (string member in members)
                {
                    // Unlike the single-member branch, this loop dereferences the task context
                    // directly, so several members require a current context. For members
                    // ["a","b"] the loop forms two links under "GrantPermission", and Execute
                    // later reports member i through link i.
                    ManagementTaskContext.GetCurrentContext().NewSubSequence();
                    ManagementFunctionHelpers.FormActionSequenceIdLink("GrantPermission", actionSequenceIdLink);
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:Group.Members".ToLower(), null, new List<string>() { member });
                }
                // Marks the parent action as executed with a summary pointing to the per-member
                // entries.
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(sequenceId: sequenceId, subSequenceId: existingSubSequenceId, msg: "Granted Access for the Users to " + (targetObject?.Title ?? groupName) + " Site Group. Please see below for more details.", executionStatus: ActionExecutionStatus.EXECUTED);
            }

            // Later calls append their members to the first call's list but keep the first call's
            // sendMail, subject and message.
            if (clientContexts.ContainsKey("GrantPermission"))
            {
                List<object> clientArr = (List<object>)clientContexts["GrantPermission"];
                ((List<string>)clientArr[0]).AddRange(members);
            }
            else
            {
                // The members are copied so later changes to the caller's list do not change the
                // queued work.
                clientContexts["GrantPermission"] = new List<object>() {members.ToList(), sendMail, subject, message};
            }
        }

        /// <summary>
        /// Queues creation of a group with its owner, members and a site role assignment on the
        /// write context; nothing reaches the server until Execute flushes "General".
        /// </summary>
        public void CreateSiteGroup(string groupTitle, string groupDescription, string owner, List<string> members, ManagementEnums.SitePermissionLevel groupRole)
        {
            ManagementFunctionHelpers.FormActionSequenceIdLink("General", actionSequenceIdLink);
            clientContexts["General"] = clientContext;

            GroupCreationInformation group = new GroupCreationInformation();
            group.Title = groupTitle;
            group.Description = groupDescription;
            Group siteGroup = clientContext.Web.SiteGroups.Add(group);

            // EnsureUser resolves or adds each login on the site within the same batch, so an
            // unknown owner or member makes the whole flush fail.
            siteGroup.Owner = clientContext.Web.EnsureUser(owner);
            foreach (string member in members)
            {
                siteGroup.Users.AddUser(clientContext.Web.EnsureUser(member));
            }

            // The group must be updated and loaded before it is bound to a role so the assignment
            // refers to the new group in the same batch.
            siteGroup.Update();
            clientContext.Load(siteGroup);
            // The enum name is used as the role definition name, except that "FullControl" is
            // mapped to "Full Control", the name with a space; every other value must already
            // match a role definition name on the site.
            string roleName = Enum.GetName(typeof(ManagementEnums.SitePermissionLevel), groupRole);
            RoleDefinition roleDefinition = clientContext.Web.RoleDefinitions.GetByName(roleName == "FullControl" ? "Full Control" : roleName);
            RoleDefinitionBindingCollection collection = new RoleDefinitionBindingCollection(clientContext);
            collection.Add(roleDefinition);
            clientContext.Load(clientContext.Web.RoleAssignments.Add(siteGroup, collection));

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:Group.Title".ToLower(), null, groupTitle);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:Group.Description".ToLower(), null, groupDescription);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:Group.Owner".ToLower(), null, owner);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:Group.Members".ToLower(), null, members);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:Group.GroupRole".ToLower(), null, groupRole);

            // Publishes the new group title as the task's output value.
            ManagementTaskContext.GetCurrentContext()?.setOutputValue(groupTitle, outputParams);
        }

        /// <summary>
        /// Queues adding members; duplicates are checked at Execute time against memberList, which
        /// is loaded here on the first call.
        /// </summary>
        public void AddUserToSiteGroup(List<string> members)
        {
            if (memberList == null)
                memberList = GetSiteGroupMembers();

            // The single and multi-member paths follow GrantPermission, giving Execute one link
            // per member to index.
            if (members.Count <= 1)
            {
                ManagementFunctionHelpers.FormActionSequenceIdLink("AddUserToSiteGroup", actionSequenceIdLink);

                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:Group.Members".ToLower(), null, members);
            }
            else
            {
                int sequenceId = ManagementTaskContext.GetCurrentContext()?.sequenceId ?? default, existingSubSequenceId = ManagementTaskContext.GetCurrentContext()?.subSequenceId ?? default;
                foreach (string member in members)
                {
                    ManagementTaskContext.GetCurrentContext().NewSubSequence();
                    ManagementFunctionHelpers.FormActionSequenceIdLink("AddUserToSiteGroup", actionSequenceIdLink);
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:Group.Members".ToLower(), null, new List<string>() { member });
                }
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(sequenceId: sequenceId, subSequenceId: existingSubSequenceId, msg: "Added Users to " + (targetObject?.Title ?? groupName) + " Site Group. Please see below for more details.", executionStatus: ActionExecutionStatus.EXECUTED);
            }

            // Members accumulate across calls under one key; Execute walks the combined list in
            // order.
            if (clientContexts.ContainsKey("AddUserToSiteGroup"))
                ((List<string>)clientContexts["AddUserToSiteGroup"]).AddRange(members);
            else
                clientContexts["AddUserToSiteGroup"] = members.ToList();
        }

        /// <summary>
        /// Queues removing members, with the same per-member link and accumulation scheme as
        /// AddUserToSiteGroup.
        /// </summary>
        public void RemoveUserFromSiteGroup(List<string> members)
        {
            if (memberList == null)
                memberList = GetSiteGroupMembers();

            if (members.Count <= 1)
            {
                ManagementFunctionHelpers.FormActionSequenceIdLink("RemoveUserFromSiteGroup", actionSequenceIdLink);

                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:Group.Members".ToLower(), null, members);
            }
            else
            {
                int sequenceId = ManagementTaskContext.GetCurrentContext()?.sequenceId ?? default, existingSubSequenceId = ManagementTaskContext.GetCurrentContext()?.subSequenceId ?? default;
                foreach (string member in members)
                {
                    ManagementTaskContext.GetCurrentContext().NewSubSequence();
                    ManagementFunctionHelpers.FormActionSequenceIdLink("RemoveUserFromSiteGroup", actionSequenceIdLink);
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:Group.Members".ToLower(), null, new List<string>() { member });
                }
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(sequenceId: sequenceId, subSequenceId: existingSubSequenceId, msg: "Removed Users from " + (targetObject?.Title ?? groupName) + " Site Group. Please see below for more details.", executionStatus: ActionExecutionStatus.EXECUTED);
            }

            if (clientContexts.ContainsKey("RemoveUserFromSiteGroup"))
                ((List<string>)clientContexts["RemoveUserFromSiteGroup"]).AddRange(members);
            else
                clientContexts["RemoveUserFromSiteGroup"] = members.ToList();
        }

        /// <summary>
        /// Queues an owner change, accepting either a site group name or a user login as the new
        /// owner.
        /// </summary>
        public void UpdateSiteGroupOwner(string owner)
        {
            ManagementFunctionHelpers.FormActionSequenceIdLink("General", actionSequenceIdLink);
            clientContexts["General"] = clientContext;
            // The current owner is read from the server first so the change entry records old and
            // new values.
            string currentOwner = GetSiteGroupOwner();

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:Group.Owner".ToLower(), currentOwner, owner);
            // A separate context tests whether the owner names a site group, so the failed lookup
            // does not break the batch on the write context.
            ClientContext tempContext = spoClientContext.GetSiteClientContext(siteUrl);
            try
            {
                Group groupChecking = tempContext.Web.SiteGroups.GetByName(owner);
                tempContext.Load(groupChecking);
                tempContext.ExecuteQuery();

                // If the group lookup succeeded, the group becomes the owner through the write
                // context.
                objectToUpdate.Owner = clientContext.Web.SiteGroups.GetByName(owner);
            }
            catch (Exception)
            {
                // Any failure of the group lookup is taken to mean a user, which is resolved with
                // EnsureUser; an unknown user then fails at Execute time.
                objectToUpdate.Owner = clientContext.Web.EnsureUser(owner);
            }

            // Queued with the "General" work and applied when Execute flushes it.
            objectToUpdate.Update();
        }

        /// <summary>
        /// Queues removal of the group loaded at construction; it is applied with the "General"
        /// flush.
        /// </summary>
        public void DeleteSiteGroup()
        {
            ManagementFunctionHelpers.FormActionSequenceIdLink("General", actionSequenceIdLink);
            clientContexts["General"] = clientContext;
            clientContext.Web.SiteGroups.Remove(objectToUpdate);
        }

        /// <summary>
        /// Reads the owner immediately through the read context and returns null on any error.
        /// </summary>
        public string GetSiteGroupOwner()
        {
            try
            {
                Principal owner = getterClientContext.Web.SiteGroups.GetByName(groupName).Owner;
                getterClientContext.Load(owner);
                getterClientContext.ExecuteQuery();
                return owner.LoginName?.Split("|")?.Last();
            }
            catch { return null; }
        }

        /// <summary>
        /// Resolves group members to Graph users, keeping users whose lower-cased user principal
        /// name is in the member list; null if the members could not be read.
        /// </summary>
        public List<Microsoft.Graph.Models.User> GetSiteGroupMemberstoUsers()
        {
            List<String> result = GetSiteGroupMembers();

            if (result != null)
            {
                return GeneralHelpers.GetUsers(tenantId)?.Where(user => result.Contains(user.UserPrincipalName.ToLower())).ToList();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Runs every queued operation key and reports each outcome to the task context; returns
        /// false if any action failed or was skipped.
        /// </summary>
        public bool Execute()
        {
            bool hasOverallSucceeded = true;

            foreach (var op in clientContexts.Keys)
            {
                // True means outcomes were already reported per member or the operation was
                // skipped, so the blanket success report at the end of the loop must not run.
                bool hasSucceeded = false;
                try
                {
                    // When management mode is off for the operation's actions, nothing is sent and
                    // the overall result becomes false.
                    if (actionSequenceIdLink.ContainsKey(op) && !GeneralHelpers.IsManagementModeEnabled(tenantId, actionSequenceIdLink[op]))
                    {
                        hasOverallSucceeded = false;
                        hasSucceeded = true;
                        continue;
                    }
                    switch (op)
                    {
                        case "GrantPermission":
                            hasSucceeded = true;
                            // A fresh context is used for sharing instead of the write context, so
                            // its per-member queries do not flush queued "General" work.
                            ClientContext clientContext = spoClientContext.GetSiteClientContext(siteUrl);
                            List<object> clientArr = (List<object>)clientContexts[op];
                            List<string> members = (List<string>)clientArr[0];
                            ClientPeoplePickerQueryParameters queryParams = new ClientPeoplePickerQueryParameters();
                            queryParams.AllowMultipleEntities = true;
                            queryParams.PrincipalSource = PrincipalSource.All;
                            queryParams.PrincipalType = PrincipalType.All;
                            queryParams.QuerySettings = new PeoplePickerQuerySettings
                            {
                                IsSharing = true
                            };
                            queryParams.Required = true;
                            queryParams.MaximumEntitySuggestions = 30;
                            // Sharing needs the group Id; if Get returns null, reading the Id
                            // throws and the outer catch reports the error against every link of
                            // this operation.
                            if (targetObject == null)
                                targetObject = Get();
                            // Each member is resolved and shared in its own round trips, so one
                            // failure is reported only on that member's link.
                            for (int i = 0; i < members.Count; i++)
                            {
                                queryParams.QueryString = members[i];

                                // The people picker searches all principal sources with sharing
                                // settings; its JSON result is passed unchanged as the sharing
                                // input.
                                var clientPickerResult = ClientPeoplePickerWebServiceInterface.ClientPeoplePickerSearchUser(clientContext, queryParams);
                                clientContext.ExecuteQuery();

                                string resolvedObject = clientPickerResult.Value;

                                // A role value of "group:" plus the group Id, e.g. "group:7",
                                // shares the site by adding the person to that group.
                                SharingResult result = Web.ShareObject(
                                    clientContext,
                                    url: siteUrl,
                                    peoplePickerInput: resolvedObject,
                                    roleValue: $"group:{targetObject.Id}",
                                    groupId: 0,
                                    propagateAcl: false,
                                    sendEmail: (bool)clientArr[1],
                                    includeAnonymousLinkInEmail: false,
                                    emailSubject: (string)clientArr[2],
                                    emailBody: (string)clientArr[3],
                                    useSimplifiedRoles: false
                                );

                                clientContext.Load(result);

                                clientContext.ExecuteQuery();

                                // Sharing can fail without throwing, so the result's error message
                                // decides between error and success for this member.
                                if (!result.ErrorMessage.IsNullOrEmpty())
                                {
                                    hasOverallSucceeded = false;
                                    ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string>() { actionSequenceIdLink[op][i] }, result.ErrorMessage);
                                }
                                else
                                    ManagementTaskContext.GetCurrentContext().UpdateSuccess(new List<string>() { actionSequenceIdLink[op][i] }, null);
                            }
                            break;
                        case "AddUserToSiteGroup":
                            hasSucceeded = true;
                            ClientContext clientContext1 = spoClientContext.GetSiteClientContext(siteUrl);
                            Group siteGroup1 = clientContext1.Web.SiteGroups.GetByName(groupName);
                            List<string> memberToAdd = (List<string>)clientContexts[op];
                            for (int i = 0; i < memberToAdd.Count; i++)
                            {
                                // Only the input is lower-cased, so a member counts as present
                                // only if memberList holds it in lower case; a present member is
                                // reported as an error and skipped.
                                if (memberList.Contains(memberToAdd[i].ToLower()))
                                {
                                    hasOverallSucceeded = false;
                                    ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string>() { actionSequenceIdLink[op][i] }, "User " + memberToAdd[i] + " is already in the site group");
                                    continue;
                                }
                                // EnsureUser is executed before AddUser so the user exists on the
                                // site before it is added; each member has its own try, so later
                                // members still run after a failure.
                                try
                                {
                                    User user = clientContext1.Web.EnsureUser(memberToAdd[i]);
                                    clientContext1.ExecuteQuery();
                                    siteGroup1.Users.AddUser(user);
                                    clientContext1.ExecuteQuery();
                                    ManagementTaskContext.GetCurrentContext().UpdateSuccess(new List<string>() { actionSequenceIdLink[op][i] }, null);
                                }
                                catch (Exception ex)
                                {
                                    hasOverallSucceeded = false;
                                    Log.Exception(ex, "SiteUrl: " + siteUrl + ", GroupName: " + groupName);
                                    ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string>() { actionSequenceIdLink[op][i] }, ex.Message);
                                }
                            }
                            // The per-operation context is disposed once all members have been
                            // processed.
                            clientContext1.Dispose();
                            break;
                        case "RemoveUserFromSiteGroup":
                            hasSucceeded = true;
                            ClientContext clientContext2 = spoClientContext.GetSiteClientContext(siteUrl);
                            Group siteGroup2 = clientContext2.Web.SiteGroups.GetByName(groupName);
                            List<string> memberToRemove = (List<string>)clientContexts[op];
                            for (int i = 0; i < memberToRemove.Count; i++)
                            {
                                // Removal is tried only for members found in memberList; others
                                // get a "not present" error.
                                if (memberList.Contains(memberToRemove[i].ToLower()))
                                {
                                    try
                                    {
                                        User user = clientContext2.Web.EnsureUser(memberToRemove[i]);
                                        // The user is loaded so its LoginName is available for
                                        // RemoveByLoginName.
                                        clientContext2.Load(user);
                                        clientContext2.ExecuteQuery();
                                        siteGroup2.Users.RemoveByLoginName(user.LoginName);
                                        clientContext2.ExecuteQuery();
                                        ManagementTaskContext.GetCurrentContext().UpdateSuccess(new List<string>() { actionSequenceIdLink[op][i] }, null);
                                    }
                                    catch (Exception ex)
                                    {
                                        hasOverallSucceeded = false;
                                        Log.Exception(ex, "SiteUrl: " + siteUrl + ", GroupName: " + groupName);
                                        ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string>() { actionSequenceIdLink[op][i] }, ex.Message);
                                    }
                                }
                                else
                                {
                                    hasOverallSucceeded = false;
                                    ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string>() { actionSequenceIdLink[op][i] }, "User " + memberToRemove[i] + " is not present in the site group");
                                    continue;
                                }
                            }
                            clientContext2.Dispose();
                            break;
                        default:
                            // "General" holds the write context; one ExecuteQuery sends every
                            // queued update, creation, owner change and deletion, then the context
                            // is disposed, so no further "General" work can be queued on it.
                            ExecuteClientContext((ClientContext)clientContexts[op]);
                            break;
                    }

                    // Reached only by the "General" branch, which reports success on all of its
                    // links at once.
                    if(!hasSucceeded)
                        ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(actionSequenceIdLink[op], null);
                }
                catch (Exception ex)
                {
                    // Any exception out of an operation marks all of its links as failed, or none
                    // when there is no task context, and the loop moves on to the next key.
                    GeneralHelpers.UpdateExectutionError(ex, ManagementTaskContext.GetCurrentContext() != null ? actionSequenceIdLink[op] : new List<string>(), "csom");
                    hasOverallSucceeded = false;
                }
            }

            return hasOverallSucceeded;
        }

        /// <summary>
        /// Sends everything queued on the context and disposes it; the result is always true.
        /// </summary>
        private bool ExecuteClientContext(ClientContext clientContext)
        {
            clientContext.ExecuteQuery();
            clientContext.Dispose();
            return true;
        }
    }
}
