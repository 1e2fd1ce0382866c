/*
 * Stages changes to a tenant's group lifecycle (expiration) policy and applies them through
 * Microsoft Graph only when Execute runs. Each public change method loads the existing policy into
 * targetObject once and chooses an action name. It then links the current task-context sequence id
 * or ids to that action, records change info, and stores the action's payload in actionToExecute.
 * Execute goes through the staged actions and skips any whose ids are not in management mode. It
 * calls the create, patch, delete, add-group or remove-group endpoints and reports success or
 * errors per sequence id. It returns false if any action fails or is skipped.
 */
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Graph.Models;
using Microsoft.Graph;
using Zalmevan.Office365.Util;
using Zalmevan.Common.Extensions;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using Zalmevan.Office365.Mgmt.ManagementEnums;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Quartz.Util;
using Zalmevan.Common.Utils;
using Microsoft.Graph.GroupLifecyclePolicies.Item.AddGroup;
using Microsoft.Graph.GroupLifecyclePolicies.Item.RemoveGroup;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Mgmt.Enum;
using System.Text.RegularExpressions;
using Nito.AsyncEx;

namespace Zalmevan.Office365.Mgmt.Functions
{
    public class GroupExpirationPolicyManagement : IManagementFunction<GroupLifecyclePolicy>
    {
        public int tenantId;

        public string policyId;

        public GraphServiceClient graphClient;

        /// <summary>
        /// Name of the most recently staged action; UpdateSequenceId reads it, so callers set it
        /// before calling that method.
        /// </summary>
        public string? action = null;

        /// <summary>
        /// Keyed by action name. The value is the GroupLifecyclePolicy for create and update, null
        /// for delete, and a list of group ids for add and remove. Restaging a policy action
        /// replaces its payload, while group lists are appended to.
        /// </summary>
        private Dictionary<string,object> actionToExecute;

        private Dictionary<string, object> additionalData;

        /// <summary>
        /// Maps each action name to its sequence ids. For add and remove, Execute reads the id at
        /// the same index as each group, so ids and groups are expected to be added in step.
        /// </summary>
        private Dictionary<string, List<string>> actionSequenceIdLink;

        //Properties
        public GroupLifecyclePolicy objectToUpdate { get; set; }

        public GroupLifecyclePolicy targetObject { get; set; }

        public Dictionary<string, object> propertiesToBeUpdated { get; set; }

        public bool isObjectToBeAdded { get; set; }

        public GroupExpirationPolicyManagement(int tenantId)
        {
            Initialize(tenantId);
        }

        public GroupExpirationPolicyManagement(TenantMgmt tenantInfo)
        {
            Initialize(tenantInfo.tenantId);
        }

        private void Initialize(int tenantId)
        {
            this.tenantId = tenantId;

            graphClient = MicrosoftGraphUtil.ConnectDirectory(tenantId);

            objectToUpdate = new GroupLifecyclePolicy();

            propertiesToBeUpdated = new Dictionary<string, object>();

            actionToExecute = new Dictionary<string, object>();

            additionalData = new Dictionary<string, object>();

            actionSequenceIdLink = new Dictionary<string, List<string>>();
        }

        /// <summary>
        /// Returns the first policy Graph lists for the tenant, or null when the list is empty; the
        /// change methods treat null as the tenant having no policy.
        /// </summary>
        public GroupLifecyclePolicy Get()
        {
            var groups = AsyncContext.Run(async () => await graphClient.GroupLifecyclePolicies.GetAsync()).Value;

            return groups?.FirstOrDefault();
        }

        /// <summary>
        /// Chooses the action from the loaded policy and the requested lifetime. With no policy the
        /// action is create; with a policy and expireDays 0 it is delete; otherwise it is update.
        /// For example, an existing policy with expireDays 180 gives an update whose payload
        /// carries 180.
        /// </summary>
        public void UpdateGroupExpirationPolicy(int expireDays, List<string>? notificationUsers, GroupExpiryPolicyType expiryPolicyType)
        {
            // The tenant's policy, when it has one (nothing else loads it).
            targetObject ??= Get();
            if (targetObject == null)
                action = "CreateGroupExpirationPolicy";
            else if (expireDays == 0)
                action = "DeleteGroupExpirationPolicy";
            else
                action = "UpdateGroupExpirationPolicy";

            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            object? policyType;
            // Converts the current ManagedGroupTypes string into the enum for the old value in the
            // change record; if there is no policy or the parse fails, policyType stays null.
            Enum.TryParse(typeof(GroupExpiryPolicyType), targetObject?.ManagedGroupTypes, out policyType);

            // Each change record pairs the policy's current value (null when there is no policy)
            // with the requested one; the stored emails are semicolon-joined, so they are split
            // into a list for comparison.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.GroupExpiration:GroupLifetimeInDays".ToLower(), targetObject?.GroupLifetimeInDays, expireDays);

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.GroupExpiration:AlternateNotificationEmails".ToLower(), targetObject?.AlternateNotificationEmails?.Split(";").ToList(), notificationUsers!);

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.GroupExpiration:ManagedGroupTypes".ToLower(), policyType!, expiryPolicyType);

            objectToUpdate.GroupLifetimeInDays = expireDays;
            // A null notificationUsers leaves AlternateNotificationEmails null in the payload.
            objectToUpdate.AlternateNotificationEmails = notificationUsers?.Join(";");
            objectToUpdate.ManagedGroupTypes = expiryPolicyType.ToString();

            // The delete path also fills objectToUpdate, but Execute's delete branch only uses
            // targetObject's Id.
            actionToExecute[action] = objectToUpdate;
        }

        public void DeleteGroupExpirationPolicy() 
        {
            targetObject ??= Get();
            action = "DeleteGroupExpirationPolicy";

            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            // Delete needs no body; Execute takes the id from targetObject.
            actionToExecute[action] = null!;
        }

        public void AddGroupsInGroupExpirationPolicy(List<string> groups)
        {
            targetObject ??= Get();
            action = "AddGroupsInGroupExpirationPolicy";

            // Loading the policy here lets Execute tell whether one exists; the message names the
            // tenant through its cached friendly name.
            this.UpdateSequenceId(groups, "Added a list of groups to the group expiration policy for the tenant '" + ScopeInfoCache<TenantInfo>.GetFriendlyName(tenantId) + "'. See below for more information.");
        }

        public void RemoveGroupsFromGroupExpirationPolicy(List<string> groups)
        {
            targetObject ??= Get();
            action = "RemoveGroupsFromGroupExpirationPolicy";

            this.UpdateSequenceId(groups, "Removed the list of groups from the group expiration policy for the tenant '" + ScopeInfoCache<TenantInfo>.GetFriendlyName(tenantId) + "'. See below for more information.");
        }

        /// <summary>
        /// With zero or one group, a single sequence id and change record cover the list. With more
        /// groups, each one gets its own sub-sequence, linked id and change record, and a summary
        /// message is then set on the sequence that was current before the loop. For example, three
        /// groups give three sub-sequences, three linked ids and one message. The groups are then
        /// appended to the action's list, so repeated calls accumulate.
        /// </summary>
        public void UpdateSequenceId(List<string> groups, string executionMsg)
        {
            if (groups.Count <= 1)
            {
                GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.GroupExpiration:GroupList".ToLower(), (object)null!, (object)groups!, null!, Mgmt.Utils.GeneralHelpers.GetGroupDisplayName(tenantId, groups).ToJsonString());
            }
            else
            {
                // Captured before the loop because NewSubSequence moves the context's current ids,
                // and the summary message must land on the original ones.
                int sequenceId = (int)ManagementTaskContext.GetCurrentContext()?.sequenceId!;

                int subSequenceId = (int)ManagementTaskContext.GetCurrentContext()?.subSequenceId!;

                foreach (var group in groups)
                {
                    ManagementTaskContext.GetCurrentContext().NewSubSequence(true, true);

                    GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.GroupExpiration:GroupList".ToLower(), (object)null!, (object)(new List<string> { group }), null!, Mgmt.Utils.GeneralHelpers.GetGroupDisplayName(tenantId, new List<string> { group }).ToJsonString());
                }

                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(sequenceId, subSequenceId, executionMsg);
            }

            if (actionToExecute.ContainsKey(action))
            {          
                ((List<string>)actionToExecute[action]).AddRange(groups.Select(x => x.ToString()));
            }
            else
            {
                actionToExecute[action] = groups.ToList();
            }
        }
        public bool Execute()
        {
            var isSuccess = true;
            foreach (var action in actionToExecute.Keys)
            {
                // Set when results were already reported per group or the action was skipped, so
                // the whole-action success below is not issued again.
                bool isAuditLogLastInChain = false;
                try
                {
                    // Management mode is only checked when ids are linked to the action; a
                    // disabled action counts as a failure and its payload is not sent.
                    if (actionSequenceIdLink.ContainsKey(action))
                    {
                        if (!Mgmt.Utils.GeneralHelpers.IsManagementModeEnabled(tenantId, actionSequenceIdLink[action]))
                        {
                            isSuccess = false;
                            isAuditLogLastInChain = true;
                            continue;
                        }
                    }

                    switch (action)
                    {
                        // Creates a new policy from the staged payload.
                        case "CreateGroupExpirationPolicy":
                            var lifecyclePolicy = AsyncContext.Run(async () =>
                                await graphClient.GroupLifecyclePolicies.PostAsync((GroupLifecyclePolicy)(actionToExecute[action])));

                            break;
                        // Patches the policy loaded earlier, using its Id.
                        case "UpdateGroupExpirationPolicy":
                            var updatePolicy = AsyncContext.Run(async () =>
                                await graphClient.GroupLifecyclePolicies[targetObject.Id].PatchAsync((GroupLifecyclePolicy)(actionToExecute[action])));

                            break;
                        case "DeleteGroupExpirationPolicy":
                            AsyncContext.Run(async () =>
                                await graphClient.GroupLifecyclePolicies[targetObject?.Id!].DeleteAsync());

                            break;
                        case "AddGroupsInGroupExpirationPolicy":
                            isAuditLogLastInChain = true;
                            int addIndex = 0;
                            foreach (var group in ((List<string>)(actionToExecute[action])))
                            {
                                try
                                {
                                    // Without a policy there is nothing to add to, so the group's
                                    // own id gets an error message and no Graph call is made.
                                    if (targetObject == null)
                                        ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage(new List<string>() { actionSequenceIdLink[action][addIndex] }, "No group expiration policy is available for this tenant.");
                                    else
                                    {
                                        var addGroup = AsyncContext.Run(async () =>
                                            await graphClient.GroupLifecyclePolicies[targetObject.Id].AddGroup.PostAsAddGroupPostResponseAsync(new()
                                            {
                                                GroupId = group
                                            }));

                                        ManagementTaskContext.GetCurrentContext().UpdateSuccess(new List<string>() { actionSequenceIdLink[action][addIndex] });
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failing group is logged and reported on its own id, and
                                    // the loop goes on to the next group.
                                    Log.Error(ex.Message);

                                    isSuccess = false;

                                    ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage(new List<string>() { actionSequenceIdLink[action][addIndex] }, GetErrorMessage(ex.Message));
                                }
                                // The index advances in every outcome so it stays aligned with the
                                // linked ids.
                                addIndex++;
                            }
                            break;
                        case "RemoveGroupsFromGroupExpirationPolicy":
                            isAuditLogLastInChain = true;
                            int removeIndex = 0;
                            foreach (var group in ((List<string>)(actionToExecute[action])))
                            {
                                try
                                {
                                    // Same handling as the add branch when the tenant has no
                                    // policy.
                                    if (targetObject == null)
                                        ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage(new List<string>() { (string)(actionSequenceIdLink[action][removeIndex]) }, "No group expiration policy is available for this tenant.");

                                    else
                                    {
                                        var removeGroup = AsyncContext.Run(async () =>
                                            await graphClient.GroupLifecyclePolicies[targetObject.Id].RemoveGroup.PostAsRemoveGroupPostResponseAsync(new()
                                            {
                                                GroupId = group
                                            }));

                                        ManagementTaskContext.GetCurrentContext().UpdateSuccess(new List<string>() { actionSequenceIdLink[action][removeIndex] });
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Error(ex.Message);

                                    isSuccess = false;

                                    ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage(new List<string>() { actionSequenceIdLink[action][removeIndex] }, GetErrorMessage(ex.Message));
                                }
                                // Advances in every outcome, as in the add branch, to keep groups
                                // and ids paired.
                                removeIndex++;
                            }
                            break;
                    }

                    // Create, update and delete report success once for all linked ids after the
                    // call returns.
                    if(!isAuditLogLastInChain)
                        ManagementTaskContext.GetCurrentContext().UpdateSuccess(actionSequenceIdLink[action]);
                }
                catch (Exception ex)
                {
                    // An exception escaping the action records the error on all its linked ids, or
                    // on an empty list when there is no current context.
                    Mgmt.Utils.GeneralHelpers.UpdateExectutionError(ex, ManagementTaskContext.GetCurrentContext() != null ? actionSequenceIdLink[action] : new List<string>());

                    isSuccess = false;
                }
            }
            return isSuccess;
        }
        /// <summary>
        /// Returns the text after the first "Error:" and any following whitespace, up to the end of
        /// that line, because . does not match a newline. For example, "Request failed. Error:
        /// Group not found" gives "Group not found". When there is no match, or when matching
        /// throws, the message comes back unchanged.
        /// </summary>
        public string GetErrorMessage(string message)
        {
            try
            {
                Match match = Regex.Match(message, @"Error:\s*(.+)");

                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
                return message;
            }
            catch (Exception)
            {
                return message;
            }
        }
    }
}
