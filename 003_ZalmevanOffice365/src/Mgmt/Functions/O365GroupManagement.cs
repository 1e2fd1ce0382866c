/*
 * Queues changes to one directory group for one tenant, then applies them through the Graph client
 * when Execute runs. Public methods such as CreateM365Group, AddMember, UpdateProperties or
 * AssignDirectoryRole only record work: each stores a payload in actionToExecute under an action
 * name and links that name to the task's sequence ids in actionSequenceIdLink. Execute walks those
 * keys, checks management mode per action and dispatches each one. Depending on the key, it sends
 * Graph requests or hands off to the distribution-list and mail-enabled-security-group managers.
 * It reports success or error per sequence id to the current ManagementTaskContext. Read methods
 * call Graph directly and return null on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Nito.AsyncEx;
using Microsoft.Graph.Groups.Item.AssignLicense;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Mgmt.Functions.Exchange;
using Zalmevan.Office365.Mgmt.Utils;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Mgmt.Action;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Enum;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using CoreHelpers = Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers;

namespace Zalmevan.Office365.Mgmt.Functions
{
    /// <summary>
    /// One instance holds the queue for a single group, so an action name can appear only once per
    /// instance and later calls with the same name merge into or replace the earlier payload.
    /// </summary>
    public class O365GroupManagement : IManagementFunction<Microsoft.Graph.Models.Group>
    {
        public static string baseUrl = "https://graph.microsoft.com/v1.0/";
        /// <summary>
        /// Shared Group that the create and update methods fill. CreateGroup queues this same
        /// instance rather than a copy. The default branch of Execute patches it as it stands when
        /// Execute runs.
        /// </summary>
        public Microsoft.Graph.Models.Group objectToUpdate { get; set; }
        /// <summary>
        /// Name of the most recently queued action. ExistingMembers reads it to find the sequence
        /// ids to trim, so AddMembership sets it to "UpdateMember" before calling that method.
        /// </summary>
        public string action = null;
        /// <summary>
        /// The group as it stood before the changes. Membership and delete methods route on its
        /// GroupTypes, SecurityEnabled and MailEnabled values. When it is null, membership calls
        /// take the Graph path and DeleteGroup leaves revertability unchanged.
        /// </summary>
        public Microsoft.Graph.Models.Group targetObject { get; set; }
        public int tenantId;
        public string groupId;
        public Microsoft.Graph.GraphServiceClient graphClient;
        /// <summary>
        /// Maps Group property names to new values in UpdateGroupProperty. The license methods
        /// replace it with a dictionary holding "addLicenses" and "removeLicenses".
        /// </summary>
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }
        public bool isObjectToBeAdded { get; set; }
        /// <summary>
        /// Keyed by action name, and the payload type depends on the key. A Group is stored for
        /// CreateGroup and UpdateGroup, and a List of Group chunks for UpdateMember. A List of ids
        /// is stored for member, owner and role removals, and an add/remove dictionary for the
        /// license actions. Actions that need no payload store null. Execute casts each value back
        /// according to its key.
        /// </summary>
        private Dictionary<string, object> actionToExecute;
        private Dictionary<string, object> additionalData;
        /// <summary>
        /// Action name to task sequence ids. For per-item actions, Execute indexes this list in
        /// step with the payload list, so entry i must belong to item i and the counts must match.
        /// </summary>
        private Dictionary<string, List<string>> actionSequenceIdLink;
        /// <summary>
        /// Collects the nested AddOwner, RemoveOwner, AddMember and RemoveMember runs queued by the
        /// replace methods. Execute drives them through FinalExecute.
        /// </summary>
        private FunctionManager functionManager;
        public Dictionary<string, string> outputParams { get; set; }
        /// <summary>
        /// Created on first need by GetGroupOwner or the membership methods. That manager queues
        /// its own work, and Execute runs it at most once per call.
        /// </summary>
        private DistributionListManagement distributionlist;
        private MailEnabledSecurityGroupManagement mailenabledsecuritygroup;

        /// <summary>
        /// All four constructors go through Initialize. The TenantMgmt overloads use only its
        /// tenantId.
        /// </summary>
        public O365GroupManagement(int tenantId)
        {
            Initialize(tenantId);
        }

        public O365GroupManagement(int tenantId, string GroupId)
        {
            Initialize(tenantId, GroupId);
        }

        public O365GroupManagement(TenantMgmt tenantInfo)
        {
            Initialize(tenantInfo.tenantId);
        }

        public O365GroupManagement(TenantMgmt tenantInfo, string GroupId)
        {
            Initialize(tenantInfo.tenantId, groupId: GroupId);
        }

        /// <summary>
        /// Connects a Graph client for the tenant and gives every queue a fresh empty collection.
        /// groupId stays null for the tenant-only constructors, which suits the create methods
        /// because they do not address an existing group.
        /// </summary>
        private void Initialize(int tenantId, string groupId = null)
        {
            this.tenantId = tenantId;
            this.groupId = groupId;
            this.graphClient = MicrosoftGraphUtil.ConnectDirectory(tenantId);
            this.objectToUpdate = new();
            this.propertiesToBeUpdated = new();
            this.actionToExecute = new();
            this.additionalData = new();
            this.actionSequenceIdLink = new();
            this.functionManager = new();
        }

        /// <summary>
        /// Runs another registered management function by name through the shared functionManager
        /// with fixed trailing arguments. The replace methods pass the group id and tenant in
        /// sourceData and the target list in toUpdate.
        /// </summary>
        private void triggerFunctionMangerExecute(ManagementFunctionInfo functionInfo, Dictionary<string, object> sourceData, Dictionary<string, object> toUpdate)
        {
            functionManager.Execute(functionInfo.functionName, sourceData: sourceData, toUpdate: toUpdate, "0", null, false, true, 0);
        }

        /// <summary>
        /// Returns false for any failure, not only a missing group, because GetGroup catches every
        /// exception and returns null.
        /// </summary>
        public bool IsGroupAvailable()
        {
            Log.Info($"Checking IsGroupAvailable: {tenantId}|{groupId}");
            return GetGroup() != null;
        }

        public Microsoft.Graph.Models.Group Get()
        {
            // Looks up the registered function so that GetGroup reports its execution status
            // against that function's id instead of 0.
            ManagementFunctionInfo managementFunction = ManagementFunctionInfo.Get("O365GroupManagement.Get");
            return GetGroup(actionId: managementFunction.functionId);
        }

        /// <summary>
        /// selectedProperties is a comma-separated list; for example "Id,DisplayName" becomes a
        /// Select of ["Id","DisplayName"], while null fetches the default property set. The async
        /// call is run synchronously through AsyncContext.Run. Status is reported with actionId,
        /// which defaults to 0. Any exception is reported as a failed status and turned into a null
        /// result instead of being rethrown.
        /// </summary>
        public Microsoft.Graph.Models.Group GetGroup(string selectedProperties = null, int actionId = 0)
        {
            try
            {
                var result = AsyncContext.Run(() => graphClient.Groups[groupId].GetAsync(requestConfiguration =>
                {
                    if (selectedProperties != null)
                        requestConfiguration.QueryParameters.Select = selectedProperties.Split(",");
                }));
                GeneralHelpers.updateCurrentExecutionStatus(true, actionId);

                return result;
            }
            catch (Exception ex)
            {
                GeneralHelpers.updateCurrentExecutionStatus(false, actionId, ex);
                return null;
            }
        }

        public List<Microsoft.Graph.Models.User> GetGroupOwner()
        {
            try
            {
                // The group is read first because the owner source depends on its type.
                // Distribution lists and mail-enabled security groups keep owners in the mail
                // system's ManagedBy value; every other group asks Graph.
                var group = GetGroup();
                List<Microsoft.Graph.Models.User> result = new List<Microsoft.Graph.Models.User>();
                string response = null;
                // Distribution-list test: no "Unified" or "DynamicMembership" entry in GroupTypes
                // and SecurityEnabled false. The mail-system manager is addressed by the group's
                // mail address.
                if (group != null && !group.GroupTypes.Any(s => s.Equals("Unified", StringComparison.OrdinalIgnoreCase)) && !group.GroupTypes.Any(s => s.Equals("DynamicMembership", StringComparison.OrdinalIgnoreCase)) && group?.SecurityEnabled == false)//distribution list
                {
                    distributionlist = new DistributionListManagement(tenantId, group?.Mail);
                    // A missing object or ManagedBy value becomes an empty string, so the JSON
                    // step below always receives a string.
                    response = distributionlist.Get()?.ManagedBy ?? string.Empty;
                }
                else if (group != null && !group.GroupTypes.Any(s => s.Equals("Unified", StringComparison.OrdinalIgnoreCase)) && !group.GroupTypes.Any(s => s.Equals("DynamicMembership", StringComparison.OrdinalIgnoreCase)) && group?.SecurityEnabled == true && group?.MailEnabled == true) //mail enabled security group
                {
                    // Mail-enabled security group test: the same GroupTypes exclusions, with both
                    // SecurityEnabled and MailEnabled true.
                    mailenabledsecuritygroup = new MailEnabledSecurityGroupManagement(tenantId, group?.Mail);
                    response = mailenabledsecuritygroup.Get()?.ManagedBy ?? string.Empty;
                }
                else
                {
                    // Microsoft 365, dynamic and plain security groups read owners from Graph. The
                    // type-cast path segment keeps only user objects, and GetWithNextLink follows
                    // paging. The method returns here, so the mail-system steps below are skipped.
                    var requestUrl = $"{MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId)}groups/{groupId}/owners/microsoft.graph.user";

                    var response1 = Operations.Graph.GraphClient.GetWithNextLink<Microsoft.Graph.Models.User>(tenantId, requestUrl, null, null, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId));
                    result.AddRange(response1?.ToList());
                    return result;
                }

                // ManagedBy is read as a JSON array of strings. An empty string deserializes to
                // null and falls back to an empty list.
                var owners = JsonConvert.DeserializeObject<List<string>>(response != null ? response.ToString() : null) ?? new List<string>();

                owners = GeneralHelpers.UserListinExchange(tenantId, owners);

                // Only entries that parse as a Guid survive, and each becomes a User carrying just
                // its Id. The result has the same shape as the Graph branch, so callers can
                // compare Ids either way.
                result = owners.Where(id => Guid.TryParse(id.ToString(), out _))
                    .Select(id => new Microsoft.Graph.Models.User { Id = id }).ToList();
                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                return null;
            }
        }

        public List<Microsoft.Graph.Models.User> GetGroupMember()
        {
            try
            {
                // The type-cast segment limits the result to user members, so nested groups and
                // other member types are not returned. Paging is followed by GetWithNextLink, and
                // any failure returns null.
                var requestUrl = $"{MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId)}groups/{groupId}/members/microsoft.graph.user";

                var response = Operations.Graph.GraphClient.GetWithNextLink<Microsoft.Graph.Models.User>(tenantId, requestUrl, null, null, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId));

                return response?.ToList();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                return null;
            }
        }

        public List<Microsoft.Graph.Models.AssignedLicense> GetAssignedLicenses()
        {
            try
            {
                // Requests only the AssignedLicenses property. A failed read returns null through
                // the null-conditional, and other exceptions also return null without logging.
                var directoryObject = GetGroup("AssignedLicenses");
                return directoryObject?.AssignedLicenses.ToList();
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the tenant's subscribed SKUs minus those already assigned to the group, matched
        /// on SkuId. For example, if the tenant has A, B and C and the group has B, the result is A
        /// and C. The SKUs are converted to the local SubscribedSku type by a JSON round trip. If
        /// the assigned licenses cannot be read, nothing is filtered out.
        /// </summary>
        public List<Operations.Reporter.Azure.DirectoryObject.SubscribedSku> GetNewLicenses()
        {
            try
            {
                var directoryObject = GetGroup("AssignedLicenses");
                var assignedLicenses = directoryObject?.AssignedLicenses.ToList();
                var actionManager = new ManagementActionController();
                object param1 = actionManager.GetSubscribedSkus(new List<int>() { tenantId });
                var result1 = JsonConvert.DeserializeObject<List<Operations.Reporter.Azure.DirectoryObject.SubscribedSku>>(param1.ToJsonString());
                if (assignedLicenses != null)
                {
                    result1.RemoveAll(licensedetail =>
                    assignedLicenses.Any(assignedLicense =>
                    assignedLicense.SkuId == licensedetail.SkuId));
                }
                return result1;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public List<Microsoft.Graph.Models.UnifiedRoleAssignment> GetRolesMemberOf()
        {
            try
            {
                // Filters role assignments where this group is the principal and the scope is "/",
                // so the whole directory counts and scoped assignments are left out.
                var requestUrl = $"{MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId)}roleManagement/directory/roleAssignments?$filter=PrincipalId eq '{groupId}' and directoryScopeId eq '/'";

                var response = Operations.Graph.GraphClient.GetWithNextLink<Microsoft.Graph.Models.UnifiedRoleAssignment>(tenantId, requestUrl, null, null, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId));

                return response?.ToList();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                return null;
            }
        }

        public List<Dictionary<string, string>> GetDirectoryRolesMemberOf()
        {
            try
            {
                // Each assignment's RoleDefinitionId is mapped through GetRoleId to an object id
                // and returned as a one-key {"objectId": ...} dictionary. An id missing from the
                // map, or a null assignment list, throws and yields null.
                var templateId = GetRolesMemberOf().Select(role => role.RoleDefinitionId).ToList();

                var roleIdMap = GeneralHelpers.GetRoleId(templateId, tenantId);
                var response = templateId.Select(templateId => new Dictionary<string, string> { { "objectId", roleIdMap[templateId] } }).ToList();
                return response;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Looks up a user by UPN or id and returns its Id. A missing user or any other failure
        /// gives null.
        /// </summary>
        public string GetId(string UPN)
        {
            try
            {
                return AsyncContext.Run(() => graphClient.Users[UPN].GetAsync()).Id;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Queues a security group that is not mail-enabled: empty GroupTypes, MailEnabled false
        /// and SecurityEnabled true. All four create methods write into the same objectToUpdate
        /// under the key "CreateGroup", so one instance creates at most one group, and a second
        /// create call overwrites the first one's fields.
        /// </summary>
        public void CreateSecurityGroup(string DisplayName, string MailNickName, Dictionary<string, object> AdditionalData = null)
        {
            this.action = "CreateGroup";
            CoreHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            this.isObjectToBeAdded = true;
            // Change info records each initial value with a null old value, under lower-cased
            // attribute keys.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Group:DisplayName".ToLower(), null, DisplayName);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Group:MailEnabled".ToLower(), null, false);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Group:MailNickname".ToLower(), null, MailNickName);
            objectToUpdate.DisplayName = DisplayName;
            objectToUpdate.MailEnabled = false;
            objectToUpdate.MailNickname = MailNickName;
            objectToUpdate.GroupTypes = new List<string>();
            objectToUpdate.SecurityEnabled = true;
            actionToExecute[action] = objectToUpdate;
        }

        /// <summary>
        /// Queues a Microsoft 365 group: GroupTypes ["Unified"] with MailEnabled forced true. Only
        /// SecurityEnabled comes from the caller.
        /// </summary>
        public void CreateM365Group(string DisplayName, bool SecurityEnabled, string MailNickName, Dictionary<string, object> AdditionalData = null)
        {
            this.action = "CreateGroup";
            CoreHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            this.isObjectToBeAdded = true;
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Group:DisplayName".ToLower(), null, DisplayName);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Group:SecurityEnabled".ToLower(), null, SecurityEnabled);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Group:MailNickname".ToLower(), null, MailNickName);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Group:GroupTypes".ToLower(), null, "Unified");
            objectToUpdate.DisplayName = DisplayName;
            objectToUpdate.MailEnabled = true;
            objectToUpdate.MailNickname = MailNickName;
            objectToUpdate.GroupTypes = new List<string>() { "Unified" };
            objectToUpdate.SecurityEnabled = SecurityEnabled;
            actionToExecute[action] = objectToUpdate;
        }

        /// <summary>
        /// Same as CreateSecurityGroup, plus IsAssignableToRole true and Visibility "Private".
        /// Execute sends the whole object in one POST.
        /// </summary>
        public void CreateRoleAssignableSecurityGroup(string DisplayName, string MailNickName, Dictionary<string, object> AdditionalData = null)
        {
            this.action = "CreateGroup";
            CoreHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            this.isObjectToBeAdded = true;
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Group:DisplayName".ToLower(), null, DisplayName);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Group:MailEnabled".ToLower(), null, false);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Group:MailNickname".ToLower(), null, MailNickName);
            objectToUpdate.DisplayName = DisplayName;
            objectToUpdate.MailEnabled = false;
            objectToUpdate.MailNickname = MailNickName;
            objectToUpdate.GroupTypes = new List<string>();
            objectToUpdate.SecurityEnabled = true;
            objectToUpdate.IsAssignableToRole = true;
            objectToUpdate.Visibility = "Private";
            actionToExecute[action] = objectToUpdate;
        }

        /// <summary>
        /// Role-assignable Microsoft 365 group: "Unified", mail-enabled, with SecurityEnabled
        /// always true whatever the caller wants, plus IsAssignableToRole and "Private" visibility.
        /// </summary>
        public void CreateRoleAssignableM365Group(string DisplayName, string MailNickName, Dictionary<string, object> AdditionalData = null)
        {
            this.action = "CreateGroup";
            CoreHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            this.isObjectToBeAdded = true;
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Group:DisplayName".ToLower(), null, DisplayName);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Group:MailNickname".ToLower(), null, MailNickName);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Group:GroupTypes".ToLower(), null, "Unified");
            objectToUpdate.DisplayName = DisplayName;
            objectToUpdate.MailEnabled = true;
            objectToUpdate.MailNickname = MailNickName;
            objectToUpdate.GroupTypes = new List<string>() { "Unified" };
            objectToUpdate.SecurityEnabled = true;
            objectToUpdate.IsAssignableToRole = true;
            objectToUpdate.Visibility = "Private";
            actionToExecute[action] = objectToUpdate;
        }

        public void SetUniqueName(string UniqueName)
        {
            // Goes through the normal property-update path under the global id
            // "o365.group:uniquename", so the helper maps it to its Group property.
            UpdateProperties(new Dictionary<string, object>() { { "O365.Group:UniqueName".ToLower(), UniqueName } });
        }

        public void RestoreGroup()
        {
            // No payload is needed. Execute posts a restore for "microsoft.graph.group/" plus
            // groupId in the deleted-items container.
            this.action = nameof(RestoreGroup);
            CoreHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            actionToExecute[action] = null;
        }

        public void PermanentlyDeleteGroup()
        {
            // Execute soft-deletes first when the group is known, and purges the deleted item
            // where needed.
            this.action = nameof(PermanentlyDeleteGroup);
            CoreHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            actionToExecute[action] = null;
        }

        public void AddOwner(List<String> OwnersList)
        {
            // The role string "owners" or "members" picks the routing branch and also becomes the
            // "@odata.bind" key in the Graph payload. The global id names the input list for
            // sequence tracking.
            AddMembership(OwnersList, "owners", "o365.group:ownerslist");
        }

        public void AddMember(List<String> MembersList)
        {
            AddMembership(MembersList, "members", "o365.group:memberslist");
        }

        /// <summary>
        /// Routes by targetObject. Distribution lists and mail-enabled security groups hand the
        /// list to their own managers, and dynamic-membership groups get an error for members only.
        /// Everything else is queued as chunked Graph PATCH payloads under "UpdateMember".
        /// </summary>
        public void AddMembership(List<String> members, string role, string GlobalId)
        {
            if (this.targetObject != null && !targetObject.GroupTypes.Any(s => s.Equals("Unified", StringComparison.OrdinalIgnoreCase)) && !targetObject.GroupTypes.Any(s => s.Equals("DynamicMembership", StringComparison.OrdinalIgnoreCase)) && targetObject?.SecurityEnabled == false)
            {
                if (role == "members")
                {
                    action = "DistributionGroupMember";
                    // A null payload under this key tells Execute to run the distribution-list
                    // manager, which has queued the member work itself.
                    actionToExecute[action] = null;
                    if (distributionlist == null)
                        distributionlist = new DistributionListManagement(tenantId, groupId);
                    // The manager is addressed by the group's mail address when targetObject
                    // carries one, and otherwise by the group id.
                    distributionlist?.AddMemberSubToDL(members, GlobalId, targetObject?.Mail ?? groupId);
                }
                else if (role == "owners")
                {
                    action = "DistributionGroupOwner";
                    actionToExecute[action] = null;
                    if (distributionlist == null)
                        distributionlist = new DistributionListManagement(tenantId, groupId);
                    distributionlist.AddOwnerSubtoDL(members, GlobalId, targetObject?.Mail ?? groupId);
                }
            }
            else if (targetObject != null && !targetObject.GroupTypes.Any(s => s.Equals("Unified", StringComparison.OrdinalIgnoreCase)) && !targetObject.GroupTypes.Any(s => s.Equals("DynamicMembership", StringComparison.OrdinalIgnoreCase)) && targetObject?.SecurityEnabled == true && targetObject?.MailEnabled == true)
            {
                if (role == "members")
                {
                    // Same handoff as for distribution lists, but through the mail-enabled
                    // security group manager.
                    action = "MailEnabledSecurityGroupMember";
                    actionToExecute[action] = null;
                    if (mailenabledsecuritygroup == null)
                        mailenabledsecuritygroup = new MailEnabledSecurityGroupManagement(tenantId, groupId);
                    mailenabledsecuritygroup?.AddMemberSubtoMESG(members, GlobalId, targetObject?.Mail ?? groupId);
                }
                else if (role == "owners")
                {
                    action = "MailEnabledSecurityGroupOwner";
                    actionToExecute[action] = null;
                    if (mailenabledsecuritygroup == null)
                        mailenabledsecuritygroup = new MailEnabledSecurityGroupManagement(tenantId, groupId);
                    mailenabledsecuritygroup.AddOwnerSubtoMESG(members, GlobalId, targetObject?.Mail ?? groupId);
                }
            }
            else
            {
                // Only member additions are refused on dynamic groups; owner additions continue to
                // the Graph branch. The error is recorded now, and Execute later sets status false
                // for this key.
                if (role != "owners" && this.targetObject != null && targetObject.GroupTypes.Any(s => s.Equals("DynamicMembership", StringComparison.OrdinalIgnoreCase)))
                {
                    //Dynamic Membership can only be used with security or Microsoft 365 groups.
                    action = "DynamicMembership";
                    CoreHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                    ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(actionSequenceIdLink[action], "Members cannot be added to Groups configured with Dynamic Membership.");
                    actionToExecute[action] = null;

                }
                else
                {
                    action = "UpdateMember";

                    List<string> allUserId = new List<string>();
                    // The caller's list is replaced by the helper's result. Everything below works
                    // on these entries, and ExistingMembers compares them with member Ids.
                    members = GeneralHelpers.PrepareUserIdList(members, tenantId);

                    // The returned map replaces the field. ExistingMembers assumes its
                    // "UpdateMember" list ends with one sequence id per entry of members, in the
                    // same order. Building the message may call Get(), which makes a Graph request
                    // when targetObject is null.
                    actionSequenceIdLink = GeneralHelpers.UpdateMemberSequenceId(action, new Dictionary<string, List<string>> { { GlobalId, members } }, $" Added the list of {role} to '{targetObject?.DisplayName ?? Get()?.DisplayName ?? groupId}'. See below for more information.", actionSequenceIdLink, tenantId, false);

                    // Drops users who already hold the role, together with their sequence ids, so
                    // the ids left over still line up with the chunks built below.
                    ExistingMembers(ref members, role);
                    foreach (var item in members)
                    {
                        // The odata.bind references need full resource URLs, not bare ids, so each
                        // user id is turned into a Graph users URL.
                        var v1reportUrl = $"{MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId)}users/{item}";
                        allUserId.Add(v1reportUrl);
                    }
                    // Batches of 20 references; for example, 45 users become chunks of 20, 20 and
                    // 5, and Execute sends one PATCH per chunk in this order. If every user was
                    // already present there are no chunks, and no "UpdateMember" key is added.
                    var chunks = allUserId.Chunk(20).Select(chunk => chunk.ToList()).ToList();

                    for (int i = 0; i < chunks.Count; i++)
                    {
                        // Later chunks, including those from a repeated AddMember or AddOwner
                        // call, each get a fresh Group, so earlier batches stay intact.
                        if (actionToExecute.ContainsKey(action))
                        {
                            var memberlist = new Microsoft.Graph.Models.Group { AdditionalData = new Dictionary<string, object>() { { $"{role}@odata.bind", chunks[i] } } };
                            ((List<Microsoft.Graph.Models.Group>)actionToExecute[action]).Add(memberlist);
                        }
                        else
                        {
                            // The first chunk overwrites objectToUpdate.AdditionalData and queues
                            // a deep copy. Any properties already set on objectToUpdate therefore
                            // travel in that first PATCH too.
                            objectToUpdate.AdditionalData = new Dictionary<string, object>() { { $"{role}@odata.bind", chunks[i] } };
                            actionToExecute[action] = new List<Microsoft.Graph.Models.Group>() { objectToUpdate.DeepCopy() };
                        }
                    }
                }
            }
                        
        }

        public void RemoveMember(List<String> MembersList)
        {
            RemoveMembership(MembersList, "o365.group:memberslist", "RemoveMember", "members");
        }

        public void RemoveAllMembers()
        {
            // Collects the ids of current user members and queues all of them through
            // RemoveMember.
            var removeMembers = GetGroupMember()?.Select(r => r.Id)?.ToList();
            RemoveMember(removeMembers.ToList());
        }

        public void RemoveOwner(List<String> OwnersList)
        {
            RemoveMembership(OwnersList, "o365.group:ownerslist", "RemoveOwner", "owners");
        }

        /// <summary>
        /// The parameter named action hides the field, so the assignments below change only the
        /// local key. The field keeps whatever value it had before. An empty list skips both
        /// mail-system branches and takes the Graph branch.
        /// </summary>
        public void RemoveMembership(List<String> MembersList, string globalId, string action, string role)
        {
            if (this.targetObject != null && !targetObject.GroupTypes.Any(s => s.Equals("Unified", StringComparison.OrdinalIgnoreCase)) && !targetObject.GroupTypes.Any(s => s.Equals("DynamicMembership", StringComparison.OrdinalIgnoreCase)) && targetObject?.SecurityEnabled == false && MembersList.Count > 0)
            {
                if (role == "members")
                {
                    // The null payload asks Execute to run the distribution-list manager, which
                    // has queued the removals itself.
                    action = "DistributionGroupMember";
                    actionToExecute[action] = null;
                    if (distributionlist == null)
                        distributionlist = new DistributionListManagement(tenantId, groupId);
                    distributionlist?.RemoveMemberSubFromDL(MembersList, globalId, targetObject?.Mail ?? groupId);
                }
                else if (role == "owners")
                {
                    action = "DistributionGroupOwner";
                    actionToExecute[action] = null;
                    if (distributionlist == null)
                        distributionlist = new DistributionListManagement(tenantId, groupId);
                    distributionlist.RemoveOwnerSubFromDL(MembersList, globalId, targetObject?.Mail ?? groupId);
                }
            }
            else if (targetObject != null && !targetObject.GroupTypes.Any(s => s.Equals("Unified", StringComparison.OrdinalIgnoreCase)) && !targetObject.GroupTypes.Any(s => s.Equals("DynamicMembership", StringComparison.OrdinalIgnoreCase)) && targetObject?.SecurityEnabled == true && targetObject?.MailEnabled == true && MembersList.Count > 0)
            {
                if (role == "members")
                {
                    // Mail-enabled security groups hand removals to their own manager. The key
                    // only makes Execute run that manager's queued work.
                    action = "MailEnabledSecurityGroupMember";
                    actionToExecute[action] = null;
                    if (mailenabledsecuritygroup == null)
                        mailenabledsecuritygroup = new MailEnabledSecurityGroupManagement(tenantId, groupId);
                    mailenabledsecuritygroup?.RemoveMemberSubFromMESG(MembersList, globalId, targetObject?.Mail ?? groupId);
                }
                else if (role == "owners")
                {
                    action = "MailEnabledSecurityGroupOwner";
                    actionToExecute[action] = null;
                    if (mailenabledsecuritygroup == null)
                        mailenabledsecuritygroup = new MailEnabledSecurityGroupManagement(tenantId, groupId);
                    mailenabledsecuritygroup.RemoveOwnerSubFromMESG(MembersList, globalId, targetObject?.Mail ?? groupId);
                }
            }
            else
            {
                // Member removals on dynamic groups are refused under the caller's action key
                // ("RemoveMember") with a null payload. Execute's RemoveMember case sees the null
                // and sets status false.
                if (role != "owners" && this.targetObject != null && targetObject.GroupTypes.Any(s => s.Equals("DynamicMembership", StringComparison.OrdinalIgnoreCase)))
                {
                    //Dynamic Membership can only be used with security or Microsoft 365 groups.
                    CoreHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                    ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(actionSequenceIdLink[action], "Members cannot be removed from Groups configured with Dynamic Membership.");
                    actionToExecute[action] = null;
                }
                else
                {
                    List<List<string>> chunks = new List<List<string>>();
                    // Removal works on bare ids, because Execute deletes one member reference per
                    // id instead of binding URLs.
                    MembersList = GeneralHelpers.PrepareUserIdList(MembersList, tenantId);

                    // The sequence ids are appended under the same action key. Execute pairs id i
                    // with list entry i, so repeated calls must append in step with the AddRange
                    // below.
                    actionSequenceIdLink = GeneralHelpers.UpdateMemberSequenceId(action, new Dictionary<string, List<string>> { { globalId, MembersList } }, $" Removed the list of {role} from the '{targetObject?.DisplayName ?? Get()?.DisplayName ?? groupId}' . See below for more information.", actionSequenceIdLink, tenantId, false);

                    if (actionToExecute.ContainsKey(action))
                    {
                        ((List<string>)actionToExecute[action]).AddRange(MembersList.Select(x => x.ToString()));
                    }
                    else
                    {
                        // Stores the prepared list itself, and later calls extend it in place.
                        actionToExecute[action] = MembersList;
                    }
                }
            }

        }

        /// <summary>
        /// Takes members by ref so the caller's list loses users who already hold the role.
        /// Failures are only logged, which can leave the list partly filtered.
        /// </summary>
        public void ExistingMembers(ref List<string> members, string role)
        {
            try
            {
                // The ids come from Graph for members, and from GetGroupOwner for owners, which
                // may read them from the mail system.
                var assignedMembers = (role == "members" ? GetGroupMember() : GetGroupOwner())?.Select(member => member.Id);
                if (!assignedMembers.IsNullOrEmpty())
                {
                    // The last members.Count sequence ids belong to this batch; for example, with
                    // 5 linked ids and 3 members, startIndex is 2 and sequenceIndex holds ids 2, 3
                    // and 4.
                    int startIndex = actionSequenceIdLink[action].Count - members.Count;
                    List<string> sequenceIndex = actionSequenceIdLink[action].Skip(startIndex).ToList();

                    // Walks backwards so that RemoveAt does not shift entries not yet visited.
                    // Index i still points at the same sequence id in the snapshot.
                    for (int i = members.Count - 1; i >= 0; i--)
                    {
                        if (assignedMembers.Contains(members[i]))
                        {
                            // An existing holder is reported as an error on its own sequence id,
                            // and both the user and that id leave the queue.
                            ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string> { sequenceIndex[i] }, (role == "members" ? " The user '" + members[i] + "' is already a member of this group." : " The user '" + members[i] + "' is already an owner of this group."));
                            members.RemoveAt(i);
                            actionSequenceIdLink[action].Remove(sequenceIndex[i]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
        }

        public void UpdateProperties(Dictionary<string, object> toUpdate)
        {
            UpdateGroupProperty(toUpdate);
        }

        /// <summary>
        /// Keys are management attribute ids such as "o365.group:uniquename", resolved to Group
        /// property names and set by reflection through the cached property descriptors.
        /// ChangeInfoUpdated skips the helper that rewrites the input and records change info.
        /// </summary>
        private void UpdateGroupProperty(Dictionary<string, object> toUpdate, bool ChangeInfoUpdated = false)
        {
            if (!toUpdate.IsNullOrEmpty())
            {
                var groupProperties = PropertyDescriptorCollectionCache.Get(typeof(Microsoft.Graph.Models.Group));
                if (!ChangeInfoUpdated)
                    toUpdate = GeneralHelpers.UpdateProperties(toUpdate, this, null);
                foreach (var property in toUpdate)
                {
                    var attributeInfo = ManagementObjectManager.GetInfo(property.Key);
                    string propertyName = attributeInfo.managementAttributeName;
                    // Null values are left off objectToUpdate but still recorded in
                    // propertiesToBeUpdated.
                    if (property.Value != null)
                        groupProperties[propertyName].SetValue(objectToUpdate, property.Value);
                    propertiesToBeUpdated[propertyName] = property.Value;
                }
                action = "UpdateGroup";
                // Execute has no case for "UpdateGroup". It falls to the default branch, which
                // patches objectToUpdate as it is then, not this deep copy.
                actionToExecute[action] = objectToUpdate.DeepCopy();
                CoreHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            }
            else
            {
                // Empty or null input queues nothing and only records a message under the helper's
                // "updateGroupEmptyProperties" entry.
                GeneralHelpers.UpdateEmptyProperties("updateGroupEmptyProperties", $"No input values were provided to update the properties of the group '{targetObject?.DisplayName ?? groupId}' ", actionSequenceIdLink);
            }
        }

        public void DeleteGroup()
        {
            action = "DeleteGroup";
            actionToExecute[action] = null;
            CoreHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            // Marks the task non-revertable when targetObject is neither "Unified" nor dynamic.
            // When the target is unknown, revertability is left as it was.
            if (targetObject != null && !targetObject.GroupTypes.Any(s => s.Equals("Unified", StringComparison.OrdinalIgnoreCase)) && !targetObject.GroupTypes.Any(s => s.Equals("DynamicMembership", StringComparison.OrdinalIgnoreCase)))
                ManagementTaskContext.GetCurrentContext().updateRevertable(isRevertable: false);
        }

        /// <summary>
        /// Builds the add/remove payload directly. Each license becomes a dictionary holding its
        /// SkuId as a string, and a license without a SkuId throws on .Value.
        /// </summary>
        public void LicenseChanges(List<Microsoft.Graph.Models.AssignedLicense> licenses, List<Guid> licenseToRemove)
        {
            this.action = nameof(LicenseChanges);
            CoreHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            var assignedLicenses = new List<Dictionary<string, object>>();
            foreach (Microsoft.Graph.Models.AssignedLicense license in licenses)
            {
                var AssignedLicense = new Dictionary<string, object> { { "skuId", license.SkuId.Value.ToString() } };
                assignedLicenses.Add(AssignedLicense);
            }
            propertiesToBeUpdated = new()
            {
                {"addLicenses", assignedLicenses },
                {"removeLicenses", licenseToRemove }
            };
            actionToExecute[action] = propertiesToBeUpdated;
        }

        /// <summary>
        /// licenseToAdd is the desired final set. GetLicenseToRemove derives what to drop from the
        /// currently assigned licenses, and change info records the old and new lists.
        /// </summary>
        public void UpdateLicenseToGroup(List<Microsoft.Graph.Models.AssignedLicense> licenseToAdd)
        {
            var existingLicenses = this.GetAssignedLicenses();
            var licenseToRemove = LicenseManagement.GetLicenseToRemove(existingLicenses, licenseToAdd);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<Microsoft.Graph.Models.Group>(nameof(Microsoft.Graph.Models.Group.AssignedLicenses), existingLicenses, licenseToAdd);

            UpdateExistingLicense(licenseToAdd.ToList(), licenseToRemove.ToList(), "UpdateLicense");
        }

        public void AddLicenseToGroup(List<Microsoft.Graph.Models.AssignedLicense> licenseToAssign)
        {
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<Microsoft.Graph.Models.Group>(nameof(Microsoft.Graph.Models.Group.AssignedLicenses), null, licenseToAssign);
            // Adds without removing anything, so the remove list is empty.
            UpdateExistingLicense(licenseToAssign.ToList(), new List<Guid?>(), "AddLicense");
        }

        public void RemoveAllLicenseFromGroup()
        {
            // An empty desired set makes UpdateLicenseToGroup remove every license currently
            // assigned.
            this.UpdateLicenseToGroup(new List<Microsoft.Graph.Models.AssignedLicense>());
        }

        /// <summary>
        /// Only SKUs the group holds now are queued for removal; for example, asking for A and B on
        /// a group holding B and C removes B only. OdataType is cleared on the inputs, and each
        /// input triggers its own Graph read of the assigned licenses.
        /// </summary>
        public void RemoveLicenseFromGroup(List<Microsoft.Graph.Models.AssignedLicense> licenseToRemove)
        {
            licenseToRemove?.ForEach(license => license.OdataType = null);
            var licensetoRemove = new List<Guid?>();
            foreach (var eachLicenseToAsssign in licenseToRemove)
            {
                var existingLicenses = this.GetAssignedLicenses();
                if (existingLicenses.Any(license => license.SkuId == eachLicenseToAsssign.SkuId.Value))
                { licensetoRemove.Add(new Guid?(eachLicenseToAsssign.SkuId.Value)); }
            }
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<Microsoft.Graph.Models.Group>(nameof(Microsoft.Graph.Models.Group.AssignedLicenses), null, licenseToRemove);
            UpdateExistingLicense(new List<Microsoft.Graph.Models.AssignedLicense>(), licensetoRemove.ToList(),"RemoveLicense");
        }

        /// <summary>
        /// A repeated call with the same action name appends to the queued lists. Otherwise the
        /// caller's lists are stored as they are. action must not be null, because the dictionary
        /// lookup rejects null keys. The parameter hides the field, so the field is not changed
        /// here.
        /// </summary>
        public void UpdateExistingLicense(List<Microsoft.Graph.Models.AssignedLicense> licenseToAdd, List<Guid?> licenseToRemove, string action = null)
        {
            if (actionToExecute.ContainsKey(action)) { 
                ((List<Guid?>)((Dictionary<string, object>)actionToExecute[action])["removeLicenses"])?.AddRange(licenseToRemove);
                ((List<Microsoft.Graph.Models.AssignedLicense>)((Dictionary<string, object>)actionToExecute[action])["addLicenses"])?.AddRange(licenseToAdd);
            }
            else { 
                propertiesToBeUpdated = new();
                propertiesToBeUpdated["removeLicenses"] = licenseToRemove;
                propertiesToBeUpdated["addLicenses"] = licenseToAdd;
                actionToExecute[action] = propertiesToBeUpdated;
            }
            CoreHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
        }

        #region RolePermission

        /// <summary>
        /// Only super admins and product admins may assign roles. Anyone else gets a null payload
        /// with an error message, and Execute turns that null into a failed status.
        /// </summary>
        public void AssignDirectoryRole(List<string> roleIds)
        {
            action = nameof(AssignDirectoryRole);
            DelegationContext context = DelegationContext.GetCurrentContext();
            if (!(context.user.isSuperAdmin || Zalmevan.ProductCore.Authentication.Account.IsProductAdmin(context.user.id)))
            {
                actionToExecute[action] = null;
                CoreHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(actionSequenceIdLink[action], $"Only Super Admins and Product Admins can assign directory roles. If required please contact {WebSiteLink.supportEmail} for further assistance.");

            }
            else
            {
                // The helper queues the role ids and their per-role sequence ids under this
                // action, and Execute indexes both lists together.
                GeneralHelpers.UpdateRolesSequenseId(action, actionSequenceIdLink, actionToExecute, "O365.Group:RoleId", roleIds, $"Assigned the List of Directory Roles to the Group '{targetObject?.DisplayName ?? groupId}'. See below for more information.");
            }
        }

        public void RemoveDirectoryRoles(List<string> roleIds)
        {
            action = nameof(RemoveDirectoryRoles);
            GeneralHelpers.UpdateRolesSequenseId(action, actionSequenceIdLink, actionToExecute, "O365.Group:RoleId", roleIds, $"Removed the List of Directory Roles for the Group '{targetObject?.DisplayName ?? groupId}'. See below for more information.");
        }

        public void RemoveAllDirectoryRoles()
        {
            action = nameof(RemoveAllDirectoryRoles);

            // Removes every role assignment found at directory scope, identified by
            // RoleDefinitionId.
            var rolesAssigned = GetRolesMemberOf();
            var roleIds = rolesAssigned.Select(role => role.RoleDefinitionId).ToList();

            GeneralHelpers.UpdateRolesSequenseId(action, actionSequenceIdLink, actionToExecute, "O365.Group:RoleId", roleIds, $"Removed the List of Directory Roles for the Group '{targetObject?.DisplayName ?? groupId}'. See below for more information.");
        }

        #endregion

        public void ReplaceOwnership(List<string> ownersToAdd)
        {
            // Builds the sourceData the nested functions expect: tenant data under "tenantmgmt_0"
            // and the group id under "o365.group:id". The local named groupId hides the field,
            // which is why this.groupId is used.
            Dictionary<string, object> workflowname = new() { { "o365.tenant:id", tenantId } };
            Dictionary<string, object> groupId = new() { { "tenantmgmt_0", workflowname }, { "o365.group:id", this.groupId } };
            ownersToAdd = GeneralHelpers.PrepareUserIdList(ownersToAdd, tenantId);
            // Current owner ids and the prepared new ids are both in id form, so GetNonCommonItems
            // compares like with like.
            List<string> ownersToRemove = GetGroupOwner().Select(r => r.Id)?.ToList();
            List<string> owners = GeneralHelpers.GetNonCommonItems(ownersToRemove, ownersToAdd);
            // The context's current sequence ids are read before the nested functions are queued
            // and are used for the closing message below. The cast throws when there is no current
            // context.
            int sequenceId = (int)ManagementTaskContext.GetCurrentContext()?.sequenceId;
            int subSequenceId = (int)ManagementTaskContext.GetCurrentContext()?.subSequenceId;
            if (ownersToAdd.Count > 0)
            {
                ManagementFunctionInfo managementFunctionInfo = ManagementFunctionInfo.Get("O365GroupManagement.AddOwner");
                //indirect execute to create new sequence id
                triggerFunctionMangerExecute(managementFunctionInfo, groupId, new() { { "o365.group:ownerslist", ownersToAdd } });
            }
            if (owners.Count > 0)
            {
                ManagementFunctionInfo managementFunctionInfo = ManagementFunctionInfo.Get("O365GroupManagement.RemoveOwner");
                triggerFunctionMangerExecute(managementFunctionInfo, groupId, new() { { "o365.group:ownerslist", owners } });
            }
            // The null payload under "ReplaceOwnership" makes Execute run FinalExecute for the
            // nested functions queued above. The message is marked SUCCESS when the action is
            // queued, not after it runs.
            action = nameof(ReplaceOwnership);
            actionToExecute[action] = null;
            CoreHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(sequenceId, subSequenceId, $"Ownership replacement for group '{targetObject?.DisplayName ?? this.groupId}'. Existing owners will be removed and new owners will be assigned.", ActionExecutionStatus.SUCCESS);
        }

        public void ReplaceMembership(List<string> membersToAdd)
        {
            // Current members are compared by UserPrincipalName, and membersToAdd is used as
            // given, without the id preparation that ReplaceOwnership applies.
            List<string> membersToRemove = GetGroupMember().Select(r => r.UserPrincipalName)?.ToList();
            List<string> members = GeneralHelpers.GetNonCommonItems(membersToRemove, membersToAdd);
            Dictionary<string, object> workflowname = new() { { "o365.tenant:id", tenantId } };
            Dictionary<string, object> groupId = new() { { "tenantmgmt_0", workflowname }, { "o365.group:id", this.groupId } };
            int sequenceId = (int)ManagementTaskContext.GetCurrentContext()?.sequenceId;
            int subSequenceId = (int)ManagementTaskContext.GetCurrentContext()?.subSequenceId;
            if (membersToAdd.Count > 0)
            {
                ManagementFunctionInfo managementFunctionInfo = ManagementFunctionInfo.Get("O365GroupManagement.AddMember");
                //indirect execute to create new sequence id
                triggerFunctionMangerExecute(managementFunctionInfo, groupId, new() { { "o365.group:memberslist", membersToAdd } });
            }
            if (members.Count > 0)
            {
                ManagementFunctionInfo managementFunctionInfo = ManagementFunctionInfo.Get("O365GroupManagement.RemoveMember");
                triggerFunctionMangerExecute(managementFunctionInfo, groupId, new() { { "o365.group:memberslist", members } });
            }
            action = nameof(ReplaceMembership);
            actionToExecute[action] = null;
            CoreHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext().UpdateExecutionMessageForExecutedAction(sequenceId, subSequenceId, $"Membership replacement for group '{targetObject?.DisplayName ?? this.groupId}'. Existing members will be removed and new members will be assigned.", ActionExecutionStatus.SUCCESS);
        }

        public void updateOutputProps(Microsoft.Graph.Models.Group result)
        {
            // Copies fields of the created group into the context's output values, as named by
            // outputParams.
            ManagementTaskContext.GetCurrentContext()?.setOutputValues(result, outputParams);
        }

        public void RenewGroup()
        {
            // No payload is needed; Execute posts a renew request for the group.
            action = nameof(RenewGroup);
            CoreHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            actionToExecute[action] = null;
        }

        /// <summary>
        /// Returns true only if every queued action ran without a recorded failure. A failure in
        /// one action does not stop the others. Per-item actions report each sequence id
        /// themselves; the rest report once for all their ids.
        /// </summary>
        public bool Execute()
        {
            bool status = true;
            bool distributionListExecuted = false, mailEnabledSecurityGroupExecuted = false;
            // The loop variable named action hides the field, so each case works on the key being
            // visited.
            foreach (string action in actionToExecute.Keys)
            {
                bool sequenceValueUpdated = false;
              
                try
                {
                    // When management mode is off for this action's sequence ids, the action is
                    // skipped and counted as a failure. Keys without linked ids skip this check.
                    if (actionSequenceIdLink.ContainsKey(action) && !GeneralHelpers.IsManagementModeEnabled(tenantId, actionSequenceIdLink[action]))
                    {
                        status = false;
                        sequenceValueUpdated = true;
                        continue;
                    }
                    switch (action)
                    {
                        case "CreateGroup":
                            // Posts the queued group and passes the created object to
                            // updateOutputProps.
                            var result = AsyncContext.Run(() => graphClient.Groups.PostAsync((Microsoft.Graph.Models.Group)actionToExecute[action]));
                            updateOutputProps(result);
                            break;
                        case nameof(DeleteGroup):
                            AsyncContext.Run(() => graphClient.Groups[groupId].DeleteAsync());
                            break;
                        case nameof(PermanentlyDeleteGroup):
                            // With a known target the group is soft-deleted first. Groups with
                            // empty GroupTypes stop there, while others go on to be purged from
                            // deleted items. A failed delete is logged and the purge is still
                            // attempted.
                            if (targetObject != null)
                            {
                                try
                                {
                                    AsyncContext.Run(() => graphClient.Groups[groupId].DeleteAsync());
                                    if (targetObject.GroupTypes.IsNullOrEmpty())
                                        break;
                                }
                                catch (Exception ex)
                                {
                                    Log.Error(ex.Message);
                                }
                            }
                            // Without a target, the group is expected to be in deleted items
                            // already, and only the purge runs.
                            AsyncContext.Run(() => graphClient.Directory.DeletedItems["microsoft.graph.group/" + groupId].DeleteAsync());
                            break;
                        case nameof(RemoveMember):
                            sequenceValueUpdated=true;
                            // A null payload comes from the dynamic-membership refusal, whose
                            // error was already recorded.
                            if (actionToExecute[action] == null)
                            {
                                status = false;
                                break;
                            }
                            List<string> membersToRemove = (List<string>)actionToExecute[action];
                            // An empty list puts the "No members" error on all of this action's
                            // ids, and the loop below does nothing.
                            if (membersToRemove.Count <= 0)
                                ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(actionSequenceIdLink[action], "No members have been found.");
                            // Members are removed one at a time, so one failure marks only its own
                            // sequence id and the rest still run.
                            for (int i = 0; i < membersToRemove.Count; i++)
                            {
                                try
                                {
                                    AsyncContext.Run(() => graphClient.Groups[groupId].Members[membersToRemove[i]].Ref.DeleteAsync());
                                    ManagementTaskContext.GetCurrentContext().UpdateSuccess(new List<string> { actionSequenceIdLink[action][i] });
                                }
                                catch (Exception ex)
                                {
                                    status = false;
                                    ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string> { actionSequenceIdLink[action][i] }, ex.Message);
                                }
                            }
                            break;
                        case nameof(RemoveOwner):
                            sequenceValueUpdated = true;
                            // Same per-owner pattern as RemoveMember, without the null and empty
                            // checks.
                            for (int i = 0; i < ((List<string>)actionToExecute[action]).Count; i++)
                            {
                                try
                                {
                                    AsyncContext.Run(() => graphClient.Groups[groupId].Owners[((List<string>)actionToExecute[action])[i]].Ref.DeleteAsync());
                                    ManagementTaskContext.GetCurrentContext().UpdateSuccess(new List<string> { actionSequenceIdLink[action][i] });
                                }
                                catch (Exception ex)
                                {
                                    status = false;
                                    ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string> { actionSequenceIdLink[action][i] }, ex.Message);
                                }
                            }
                            break;
                        case nameof(RestoreGroup):
                            AsyncContext.Run(() => graphClient.Directory.DeletedItems["microsoft.graph.group/" + groupId].Restore.PostAsync());
                            break;
                        case nameof(LicenseChanges):
                        case "UpdateLicense":
                        case "AddLicense":
                        case "RemoveLicense":
                            // All four license keys share one assignLicense POST built from the
                            // queued add and remove lists.
                            AssignLicensePostRequestBody LicenseRequestBody = new AssignLicensePostRequestBody()
                            {
                                AddLicenses = (List<Microsoft.Graph.Models.AssignedLicense>)((Dictionary<string, object>)actionToExecute[action])["addLicenses"],
                                RemoveLicenses = (List<Guid?>)((Dictionary<string, object>)actionToExecute[action])["removeLicenses"]
                            };
                            // OdataType is set on each added license right before sending.
                            // RemoveLicenseFromGroup clears it on its inputs.
                            if (LicenseRequestBody.AddLicenses != null && LicenseRequestBody.AddLicenses.Count > 0)
                                LicenseRequestBody.AddLicenses?.ForEach(license => license.OdataType = "microsoft.graph.assignedLicense");
                           AsyncContext.Run(() => graphClient.Groups[groupId].AssignLicense.PostAsync(LicenseRequestBody));
                            break;
                        case nameof(RenewGroup):
                            AsyncContext.Run(() => graphClient.Groups[groupId].Renew.PostAsync());
                            break;
                        case "DynamicMembership":
                            // The error was recorded when the action was queued, so only the
                            // status changes here.
                            status = false;
                            sequenceValueUpdated = true;
                            break;
                        case "UpdateMember":
                            sequenceValueUpdated = true;
                            // itr walks the sequence ids in chunk order; chunks of 20, 20 and 5
                            // take ids 0–19, 20–39 and 40–44. The length comes from the single
                            // AdditionalData value, and a failed PATCH marks only its own chunk.
                            int itr = 0;
                            for (int i = 0; i < ((List<Microsoft.Graph.Models.Group>)actionToExecute[action]).Count; i++)
                            {
                                List<string> ids = new();
                                int length = ((List<string>)((Microsoft.Graph.Models.Entity)((List<Microsoft.Graph.Models.Group>)actionToExecute[action])[i]).AdditionalData.Values.FirstOrDefault()).Count;
                                ids.AddRange(actionSequenceIdLink[action].Skip(itr).Take(length));
                                try
                                {                                    
                                    AsyncContext.Run(() => graphClient.Groups[groupId].PatchAsync(((List<Microsoft.Graph.Models.Group>)actionToExecute[action])[i]));
                                    ManagementTaskContext.GetCurrentContext().UpdateSuccess(ids);
                                }
                                catch (Exception ex)
                                {
                                    status = false;
                                    ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(ids, ex.Message);
                                }
                                itr = itr + length;
                            }
                            break;
                        case "DistributionGroupMember":
                        case "DistributionGroupOwner":
                            sequenceValueUpdated = true;
                            // The mail-system manager queued its own work and records its own
                            // results, so it runs once and only its status is combined here.
                            if (!distributionListExecuted)
                            {
                                distributionListExecuted = true;
                                // Execute() is written first so that it still runs when status is
                                // already false, because && short-circuits left to right.
                                status = distributionlist.Execute() && status;
                            }
                            break;
                        case "MailEnabledSecurityGroupMember":
                        case "MailEnabledSecurityGroupOwner":
                            sequenceValueUpdated = true;
                            if (!mailEnabledSecurityGroupExecuted)
                            {
                                mailEnabledSecurityGroupExecuted = true;
                                // Same once-only run for the mail-enabled security group manager,
                                // which covers both the member and the owner key.
                                status = mailenabledsecuritygroup.Execute() && status;
                            }
                            break;
                        case nameof(AssignDirectoryRole):
                            sequenceValueUpdated = true;
                            // A null payload means the permission check failed when the action was
                            // queued.
                            if (actionToExecute[action] == null)
                            {
                                status = false;
                                break;
                            }
                            List<string> roleTemplateIdList = (List<string>)actionToExecute[action];
                            // GetRoleId maps role template ids to directory-role object ids, which
                            // the requests below address.
                            var roleIdMap = GeneralHelpers.GetRoleId(roleTemplateIdList, tenantId);
                            for (int roleIndex = 0; roleIndex < roleTemplateIdList.Count; roleIndex++)
                            {
                                try
                                {
                                    var RolerequestBody = new Microsoft.Graph.Models.ReferenceCreate
                                    {
                                        OdataId = MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + $"groups/{groupId}"
                                    };
                                    // One fixed template id is refused with an error on its own
                                    // sequence id and never sent. Every other role gets a member
                                    // reference to this group.
                                    if (roleTemplateIdList[roleIndex] == "62e90394-69f5-4237-9190-012177145e10")
                                    {
                                        ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string> { actionSequenceIdLink[action][roleIndex] }, $"Restricted Action! Assigning Global Admin is not possible. If you'd like us to enable this for you, please contact {WebSiteLink.supportEmail}.");
                                        status = false;
                                    }
                                    else
                                    {
                                        AsyncContext.Run(() => graphClient.DirectoryRoles[roleIdMap[roleTemplateIdList[roleIndex]]].Members.Ref.PostAsync(RolerequestBody));
                                        ManagementTaskContext.GetCurrentContext().UpdateSuccess(new List<string> { actionSequenceIdLink[action][roleIndex] });
                                    }
                                }
                                catch (Exception ex)
                                {
                                    status = false;
                                    ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string> { actionSequenceIdLink[action][roleIndex] }, ex.Message);
                                }
                            }
                            break;
                        case nameof(RemoveDirectoryRoles):
                        case nameof(RemoveAllDirectoryRoles):
                            sequenceValueUpdated = true;
                            roleTemplateIdList = (List<string>)actionToExecute[action];
                            roleIdMap = GeneralHelpers.GetRoleId(roleTemplateIdList, tenantId);
                            // An empty role list records the "No directory role" error on all of
                            // this action's ids and fails the status.
                            if (roleTemplateIdList.Count <= 0)
                            {
                                ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(actionSequenceIdLink[action], $"No directory role assigned to this Group.");
                                status = false;
                            }
                            for (int roleId = 0; roleId < roleTemplateIdList.Count; roleId++)
                            {
                                try
                                {
                                    AsyncContext.Run(() => graphClient.DirectoryRoles[roleIdMap[roleTemplateIdList[roleId]]].Members[groupId].Ref.DeleteAsync());
                                    ManagementTaskContext.GetCurrentContext().UpdateSuccess(new List<string> { actionSequenceIdLink[action][roleId] });
                                }
                                catch (Exception ex)
                                {
                                    status = false;
                                    ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string> { actionSequenceIdLink[action][roleId] }, ex.Message);
                                }
                            }
                            break;
                        case "ReplaceMembership":
                        case "ReplaceOwnership":
                            sequenceValueUpdated = true;
                            // The sub-functions queued by ReplaceOwnership or ReplaceMembership
                            // run here. Their result does not change status.
                            bool response = functionManager.FinalExecute(false);
                            break;
                        default:
                            // "UpdateGroup" has no case of its own and lands here, so the PATCH
                            // sends objectToUpdate as it is now.
                            AsyncContext.Run(() => graphClient.Groups[groupId].PatchAsync(objectToUpdate));
                            break;
                    }
                    // Only cases that did not report per item get a single success for all of
                    // their sequence ids.
                    if(!sequenceValueUpdated)
                    ManagementTaskContext.GetCurrentContext().UpdateSuccess(actionSequenceIdLink[action]);

                }
                catch (Exception ex)
                {
                    // Any uncaught error in a case marks all of that action's sequence ids as
                    // failed, and the loop moves on to the next key.
                    status = false;
                    GeneralHelpers.UpdateExectutionError(ex, actionSequenceIdLink[action]);
                }
            }
            // Calling Execute with nothing queued returns false.
            if (actionToExecute.IsNullOrEmpty())
                status = false;
            return status;
        }
    }
}
