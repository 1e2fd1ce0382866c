/*
 * Queues create, update, delete, restore and membership actions for one directory administrative
 * unit, and applies them through Microsoft Graph only when Execute is called. Each action method
 * stores a payload in actionToExecute and registers sequence ids in actionSequenceIdLink under the
 * same action name. Execute later reads both with that name and reports success or errors for
 * those ids to the current ManagementTaskContext. Execute walks the queued actions once and blocks
 * on each Graph call through AsyncContext.Run. Reads go straight to Graph and return null on
 * failure. Membership methods need targetObject loaded beforehand to detect dynamic-membership
 * units.
 */
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Text.Json;
using Asyncc = Nito.AsyncEx.AsyncContext;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using GeneralHelpers = Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers;
using Zalmevan.Office365.Mgmt.Utils;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Microsoft.Graph.DirectoryNamespace.AdministrativeUnits.Item;
using Microsoft.Graph.Users;
using Zalmevan.Office365.Operations.Graph;
using Microsoft.Graph.DirectoryNamespace.AdministrativeUnits.Item.Members.Ref;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.PersistentObjects;

namespace Zalmevan.Office365.Mgmt.Functions
{
    /// <summary>
    /// Represents a function for managing AdministrativeUnit, which is used to perform available product-supported actions.
    /// </summary>
    public class AdministrativeUnitManagement : IManagementFunction<AdministrativeUnit>
    {
        /// <summary>
        /// Identifier of the tenant
        /// </summary>
        public int tenantId;

        /// <summary>
        /// Id of the administrative unit
        /// </summary>
        private string administrativeUnitId;

        /// <summary>
        /// GraphServiceClient object for administrative unit module
        /// </summary>
        public GraphServiceClient graphClient;

        /// <summary>
        /// Stores the operation name and value for modifying the administrative unit
        /// </summary>
        private Dictionary<string, object> actionToExecute;

        /// <summary>
        /// Saves actions sequence identifier link for an operation
        /// </summary>
        private Dictionary<string, List<string>> actionSequenceIdLink;

        /// <summary>
        /// Object instance containing properties intended to create or update administrative unit.
        /// </summary>
        public AdministrativeUnit objectToUpdate { get; set; }

        /// <summary>
        /// Contains properties of retrieved target administrative unit.
        /// </summary>
        public AdministrativeUnit targetObject { get; set; }
        /// <summary>
        /// Set to true only by CreateAdministrativeUnit within this class, marking that the queued
        /// work creates a unit rather than changing an existing one.
        /// </summary>
        public bool isObjectToBeAdded { get; set; }
        /// <summary>
        /// Accumulates every property name passed to UpdateAdministrativeUnit with its requested
        /// value, nulls included, across calls; a later call overwrites an earlier value for the
        /// same property.
        /// </summary>
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }
        /// <summary>
        /// Mapping handed to the task context by updateOutputProps together with the created unit;
        /// it is not filled within this class.
        /// </summary>
        public Dictionary<string, string> outputParams { get; set; }

        /// <summary>
        /// Name of the most recently queued action; RejectDynamicMembership reads it to know which
        /// queue entry and sequence link to fail. The loop variable of the same name in Execute
        /// shadows it.
        /// </summary>
        public string action = null;

        /// <summary>
        /// Leaves administrativeUnitId null; Get, update, delete, restore and member calls all
        /// address the unit by that id, while CreateAdministrativeUnit does not need it.
        /// </summary>
        public AdministrativeUnitManagement(int tenantId)
        {
            Initialize(tenantId);
        }

        public AdministrativeUnitManagement(int tenantId, string administrativeUnitId)
        {
            Initialize(tenantId, administrativeUnitId);
        }

        /// <summary>
        /// Only the tenantId of tenantInfo is used.
        /// </summary>
        public AdministrativeUnitManagement(TenantMgmt tenantInfo)
        {
            Initialize(tenantInfo.tenantId);
        }

        public AdministrativeUnitManagement(TenantMgmt tenantInfo, string administrativeUnitId)
        {
            Initialize(tenantInfo.tenantId, administrativeUnitId);
        }

        /// <summary>
        /// Handles the tenant information and initializes all the variable details that are used in all characteristics and actions of the administrative unit module
        /// </summary>
        /// <param name="tenantId">TenantId to identify the tenant.</param>
        private void Initialize(int tenantId, string administrativeUnitId=null)
        {
            this.tenantId = tenantId;
            this.administrativeUnitId = administrativeUnitId;
            // A Graph client bound to this tenant is created once here, so each instance works
            // against a single tenant for its whole lifetime.
            graphClient = MicrosoftGraphUtil.ConnectDirectory(tenantId);
            // objectToUpdate starts as an empty unit that the Create and Update methods fill in
            // before Execute sends it.
            objectToUpdate = new AdministrativeUnit();
            propertiesToBeUpdated = new Dictionary<string, object>();
            actionToExecute = new Dictionary<string, object>();
            // actionToExecute and actionSequenceIdLink are keyed by the same action names, and
            // Execute reads both with each key.
            actionSequenceIdLink = new Dictionary<string, List<string>>();
        }
        public AdministrativeUnit Get()
        {
            // The function id registered under the name AdministrativeUnitManagement.Get becomes
            // the actionId under which the outcome of the read is recorded.
            return GetAdministrativeUnit(actionId: ManagementFunctionInfo.Get(
                "AdministrativeUnitManagement.Get").functionId);
        }
        /// <summary>
        /// Gets the AdministrativeUnit information related to an administrative unitId from Microsoft Server.
        /// </summary>
        /// <param name="selectedProperties">Properties of the administratives unit which need to be fetched</param>
        /// <returns>Retrieved AdministrativeUnit object</returns>
        public AdministrativeUnit GetAdministrativeUnit(string selectedProperties = null, int actionId = 0)
        {
            try
            {
                // AsyncContext.Run blocks the caller until the Graph request completes, so this
                // method is synchronous.
                AdministrativeUnit reqUnit = Asyncc.Run(async () =>
                {
                    var adminUnit =  await graphClient.Directory.AdministrativeUnits[administrativeUnitId].GetAsync((requestConfiguration) =>
                        {
                            // A comma-separated list becomes the $select parameter; for example,
                            // "displayName,description" selects those two fields. Parts are not
                            // trimmed, so a space after a comma stays in the field name.
                            if (selectedProperties is not null) requestConfiguration.QueryParameters.Select = selectedProperties.Split(",");
                        });

                    return adminUnit;
                });
                // Success is recorded against actionId only after the request returned without
                // throwing.
                Office365.Mgmt.Utils.GeneralHelpers.updateCurrentExecutionStatus(true, actionId, executionPlatform: "graphapi");
                return reqUnit;
            }
            catch (Exception ex){
                // Any failure is recorded together with the exception and turned into a null
                // result rather than rethrown.
                Office365.Mgmt.Utils.GeneralHelpers.updateCurrentExecutionStatus(false, actionId, ex, executionPlatform: "graphapi");
                return null;
            }
        }
        public List<User> GetAdministrativeUnitMembers()
        {
            try
            {
                // The microsoft.graph.user cast segment restricts the listed members to user
                // objects, so other member types are not returned.
                string BaseAPI = $"{MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId)}directory/administrativeUnits/{administrativeUnitId}/members/microsoft.graph.user";
                var userData = GraphClient.GetWithNextLink<User>(tenantId, BaseAPI, null, null, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId));
                // A null helper result is passed on as null instead of an empty list; an exception
                // is logged and also gives null.
                return userData is not null ? userData.ToList() : null;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                return null;
            }
        }
        /// <summary>
        /// To create administrative unit
        /// </summary>
        /// <param name="displayName">Display name of the administrative unit</param>
        /// <param name="description">Description for the administrative unit</param>
        /// <param name="isMemberManagementRestricted">Indicates whether administrative unit membership management is restricted</param>
        public void CreateAdministrativeUnit(String displayName, String description, Boolean isMemberManagementRestricted)
        {
            // Create uses no unit id. The change entries below use lowercased keys and no old
            // value.
            action = "CreateAdministrativeUnit";
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            isObjectToBeAdded = true;

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.AdministrativeUnit:displayName".ToLower(), oldValue: null, newValue: displayName);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.AdministrativeUnit:description".ToLower(), oldValue: null, newValue: description);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.AdministrativeUnit:isMemberManagementRestricted".ToLower(), oldValue: null, newValue: isMemberManagementRestricted);

            objectToUpdate.DisplayName = displayName;
            objectToUpdate.Description = description;
            objectToUpdate.IsMemberManagementRestricted = isMemberManagementRestricted;

            // The queued payload is objectToUpdate itself, not a copy, so changes to
            // objectToUpdate made before Execute still reach the POST body.
            actionToExecute[action] = objectToUpdate;
        }

        /// <summary>
        /// To update the properties of an administrative unit
        /// </summary>
        /// <param name="toUpdate">Dictionary object contains the properties and values to be updated</param>
        public void UpdateAdministrativeUnit(Dictionary<string, object> toUpdate)
        {
            // A null or empty dictionary queues nothing and records an empty-properties entry
            // instead, naming the target unit when targetObject is loaded.
            if (!toUpdate.IsNullOrEmpty())
            {
                PropertyDescriptorCollection propertyDescriptors = PropertyDescriptorCollectionCache.Get(typeof(AdministrativeUnit));
                Dictionary<string, object> propertiesToBeRemoved = new Dictionary<string, object>();

                foreach (var propertyToUpdate in toUpdate)
                {
                    // Input keys are mapped to AdministrativeUnit property names before the
                    // property descriptor lookup.
                    var propertyName = ManagementObjectManager.GetPropertyName<AdministrativeUnit>(propertyToUpdate.Key);

                    // Non-null values are written onto objectToUpdate through reflection. A null
                    // value is instead collected under its camelCase JSON name, so Description
                    // becomes description.
                    if (propertyToUpdate.Value != null) propertyDescriptors[propertyName].SetValue(objectToUpdate, propertyToUpdate.Value);
                    else propertiesToBeRemoved[JsonNamingPolicy.CamelCase.ConvertName(propertyName)] = null;

                    // Nulls are recorded here too, so propertiesToBeUpdated reflects every
                    // requested change, including clears.
                    propertiesToBeUpdated[propertyName] = propertyToUpdate.Value;

                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(this, propertyToUpdate.Key, propertyName, propertyToUpdate.Value);
                }
                // Attaching the nulls as AdditionalData makes the PATCH body carry them
                // explicitly. The assignment replaces any earlier AdditionalData on
                // objectToUpdate.
                if (propertiesToBeRemoved.Any()) objectToUpdate.AdditionalData = propertiesToBeRemoved;
                action = "UpdateProperties";
                // The deep copy freezes the patch body as of this call, so later edits to
                // objectToUpdate do not alter it. Because objectToUpdate accumulates, a second
                // call replaces the queued copy with one holding both calls' properties.
                actionToExecute[action] = objectToUpdate.DeepCopy();
                GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            }
            else Office365.Mgmt.Utils.GeneralHelpers.UpdateEmptyProperties("UpdateAdministrativeUnitEmptyProperties", $"No input values were provided to update the properties of the AdministrativeUnit'{targetObject?.DisplayName}'", actionSequenceIdLink);
        }

        /// <summary>
        /// To delete an administrative unit
        /// </summary>
        public void DeleteAdministrativeUnit()
        {
            // Delete needs no payload; Execute addresses the unit by administrativeUnitId.
            action = "DeleteAdministrativeUnit";
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            actionToExecute[action] = null;
        }

        /// <summary>
        /// To restore a deleted administrative unit
        /// </summary>
        public void RestoreAdministrativeUnit()
        {
            // Restore also carries no payload; Execute posts the restore for administrativeUnitId
            // under the directory's deleted items.
            action = "RestoreAdministrativeUnit";
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            actionToExecute[action] = null;
        }

        /// <summary>
        /// Determines whether the selected administrative unit uses Dynamic Membership.
        /// Direct membership operations (add/remove) on such units are
        /// rejected rather than sent to Microsoft Graph.
        /// </summary>
        private bool IsDynamicMembershipUnit()
        {
            // MembershipType is compared case-insensitively with Dynamic. When targetObject or its
            // MembershipType is null the result is false, so membership changes go ahead
            // unchecked.
            return "Dynamic".Equals(targetObject?.MembershipType?.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rejects the pending member operation (add/remove) as invalid for
        /// Dynamic Membership administrative units. The operation is cancelled
        /// and the given error message is recorded for it.
        /// </summary>
        private void RejectDynamicMembership(string message)
        {
            // The link is formed first so the error below has sequence ids to attach to.
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(actionSequenceIdLink[action], message);
            // Setting the payload to null replaces any members queued by earlier calls of the same
            // action. Execute then sees the null, marks the run unsuccessful and sends nothing for
            // this action.
            actionToExecute[action] = null;
        }

        /// <summary>
        /// To add members to an administrative unit
        /// </summary>
        /// <param name="membersList">List of members to add to an administrative unit</param>
        public void AddMembers(List<string> membersList)
        {
            // The action name is set before the dynamic check because RejectDynamicMembership
            // reads it.
            action = "AddMembers";

            // The check happens before any id preparation or sequence-link update, so a rejected
            // call queues no members.
            if (IsDynamicMembershipUnit())
            {
                RejectDynamicMembership("Members cannot be added to an AdministrativeUnit configured with Dynamic Membership.");
                return;
            }

            // Prepare member id list
            List<string> addMembersList = Office365.Mgmt.Utils.GeneralHelpers.PrepareUserIdList((membersList == null ? new List<string>() : membersList), tenantId);

            // Update sequence id link
            actionSequenceIdLink = Office365.Mgmt.Utils.GeneralHelpers.UpdateMemberSequenceId(action,
                new Dictionary<string, List<string>>() { { "O365.AdministrativeUnit:members".ToLower(), addMembersList } },
                $"Added List of Members to AdministrativeUnit '{(targetObject?.DisplayName ?? administrativeUnitId)}'. See below for more information.",
                actionSequenceIdLink, tenantId);


            // Prepare graph add member link
            List<string> addMembers = new List<string>();
            // Graph adds a member by reference, so each id becomes a full URL: the tenant's v1.0
            // endpoint followed by directoryObjects/ and the id.
            foreach (var member in addMembersList)
            {
                addMembers.Add($"{MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId)}directoryObjects/{member}");
            }
            // Repeated calls append to the queued list, so Execute sends one request per member in
            // call order. Execute pairs the i-th entry with the i-th sequence id of this action,
            // so both lists must grow in the same order.
            if (actionToExecute.ContainsKey(action)){
                ((List<string>)actionToExecute[action]).AddRange(addMembers);
            }
            else{
                actionToExecute[action] = addMembers;
            }

        }

        /// <summary>
        /// To remove members from an administrative unit
        /// </summary>
        /// <param name="membersList">List of members to remove from an administrative unit</param>
        public void RemoveMembers(List<string> membersList)
        {
            action = "RemoveMembers";

            if (IsDynamicMembershipUnit())
            {
                RejectDynamicMembership("Members cannot be removed from an AdministrativeUnit configured with Dynamic Membership.");
                return;
            }

            // Prepare member id list
            List<string> removeMembersList = Office365.Mgmt.Utils.GeneralHelpers.PrepareUserIdList((membersList == null ? new List<string>() : membersList), tenantId);

            // Update sequence id link
            actionSequenceIdLink = Office365.Mgmt.Utils.GeneralHelpers.UpdateMemberSequenceId(action,
                new Dictionary<string, List<string>>() { { "O365.AdministrativeUnit:members".ToLower(), removeMembersList } },
                $"Removed List of Members from AdministrativeUnit '{(targetObject?.DisplayName ?? administrativeUnitId)}'. See below for more information.",
                actionSequenceIdLink, tenantId);
                        
            // Removal ids are queued raw, not as URLs, because Execute places each id in the
            // request path of the member reference it deletes. Repeated calls append in order, as
            // in AddMembers.
            if (actionToExecute.ContainsKey(action)){
                ((List<string>)actionToExecute[action]).AddRange(removeMembersList);
            }
            else{
                actionToExecute[action] = removeMembersList;
            }


        }

        /// <summary>
        /// Removes all members from an administrative unit
        /// </summary>
        public void RemoveAllMembers()
        {
            // The dynamic check runs here before any member lookup, so no Graph read is spent on a
            // unit whose members cannot be removed.
            action = "RemoveMembers";
            if (IsDynamicMembershipUnit())
            {
                RejectDynamicMembership("Members cannot be removed from an AdministrativeUnit configured with Dynamic Membership.");
                return;
            }
            // Only user members are listed, and entries without an Id are dropped. A failed or
            // null lookup gives an empty list, which Execute reports as No members have been
            // found.
            List<string> memberIdList = GetAdministrativeUnitMembers()?.Where(member => !member.Id.IsNullOrEmpty()).Select(member => member.Id).ToList() ?? new List<string>();
            // Delegating to RemoveMembers reuses its id preparation and sequence links, and
            // appends to any removals already queued.
            RemoveMembers(memberIdList);

        }

        /// <summary>
        /// Called after a create with the unit Graph returned; when there is no current task
        /// context, nothing is written.
        /// </summary>
        public void updateOutputProps(AdministrativeUnit result)
        {
            ManagementTaskContext.GetCurrentContext()?.setOutputValues(result, outputParams);
        }

        /// <summary>
        /// To apply changes made to the administrative unit. Invoking this method leads to deployment of changes to server
        /// </summary>
        /// <returns>Returns boolean based on success or failure of the operation</returns>
        public bool Execute()
        {
            // Stays true only if every queued action, and every member within the grouped actions,
            // succeeds.
            bool operationSuccessful = true;
            // Each action name appears once as a key, so repeated queue calls for one action lead
            // to a single Graph operation or member batch.
            foreach (string action in actionToExecute.Keys)
            {
                // Grouped actions report success per member themselves, so the whole-action
                // success report at the end of the try is skipped for them.
                bool groupedOperation = false;

                try
                {
                    // When management mode is not enabled for the action's sequence ids, the
                    // action is skipped without any Graph call and the run counts as unsuccessful.
                    if (actionSequenceIdLink.ContainsKey(action) && !Office365.Mgmt.Utils.GeneralHelpers.IsManagementModeEnabled(tenantId, actionSequenceIdLink[action]))
                    {
                        operationSuccessful = false;
                        groupedOperation = true;
                        continue;
                    }

                    switch (action)
                    {
                        case "CreateAdministrativeUnit":
                            // The response is the created unit with its server-assigned values,
                            // which feeds the output parameters.
                            AdministrativeUnit createAdministrativeUnit = Asyncc.Run(async () =>
                            {
                                var result = await graphClient.Directory.AdministrativeUnits.PostAsync((AdministrativeUnit)actionToExecute[action]);

                                return result;
                            });
                            this.updateOutputProps(createAdministrativeUnit);
                            break;
                        case "DeleteAdministrativeUnit":
                            Asyncc.Run(async () =>
                            {
                                await graphClient.Directory.AdministrativeUnits[administrativeUnitId].DeleteAsync();
                            });
                            break;
                        case "UpdateProperties":
                            Asyncc.Run(async () =>
                            {
                                await graphClient.Directory.AdministrativeUnits[administrativeUnitId].PatchAsync((AdministrativeUnit)actionToExecute[action]);
                            });
                            break;
                        case "AddMembers":                            
                            groupedOperation = true;
                            // A null payload here means RejectDynamicMembership cancelled the
                            // action and has already recorded its error.
                            if (actionToExecute[action] == null)
                            {
                                operationSuccessful = false;
                                break;
                            }
                            List<string> usersListToBeAdded = (List<string>)actionToExecute[action];
                            // Each member is posted separately, so one failure does not stop the
                            // rest. iter indexes both the URL list and the action's sequence ids.
                            for (int iter = 0; iter < usersListToBeAdded.Count; iter++)
                            {
                                // A null entry is sent as an empty reference id rather than
                                // skipped, which keeps its position aligned with its sequence id.
                                ReferenceCreate requestBody = new ReferenceCreate()
                                {
                                    OdataId = usersListToBeAdded[iter] ?? "",
                                };
                                try
                                {
                                    Asyncc.Run(async () =>
                                    {
                                        await graphClient.Directory.AdministrativeUnits[administrativeUnitId].Members.Ref.PostAsync(requestBody);
                                    });
                                    ManagementTaskContext.GetCurrentContext().UpdateSuccess(new List<string>() { actionSequenceIdLink[action][iter] });
                                }
                                catch (System.Exception ex)
                                {
                                    operationSuccessful = false;
                                    // A failure is recorded only against this member's sequence
                                    // id.
                                    ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string>() { actionSequenceIdLink[action][iter] }, ex.Message);
                                }
                            };
                            break;
                        case "RemoveMembers":
                            groupedOperation = true;
                            // As with AddMembers, a null payload comes from a dynamic-membership
                            // rejection.
                            if (actionToExecute[action] == null)
                            {
                                operationSuccessful = false;
                                break;
                            }
                            List<string> membersToRemove = (List<string>)actionToExecute[action];
                            // An empty removal list, such as RemoveAllMembers on a unit with no
                            // user members, records one error on all of the action's sequence ids.
                            // It leaves operationSuccessful unchanged.
                            if (!(membersToRemove.Count > 0)) ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(actionSequenceIdLink[action], $"No members have been found.");
                            else
                            {
                                for (int iter = 0; iter < membersToRemove.Count; iter++)
                                {
                                    try
                                    {
                                        Asyncc.Run(async () =>
                                        {
                                            // Run completes before the loop advances, so the
                                            // captured iter still holds this member's index.
                                            await graphClient.Directory.AdministrativeUnits[administrativeUnitId].Members[membersToRemove[iter]].Ref.DeleteAsync();
                                        });
                                        ManagementTaskContext.GetCurrentContext().UpdateSuccess(new List<string>() { actionSequenceIdLink[action][iter] });
                                    }
                                    catch (System.Exception ex)
                                    {
                                        operationSuccessful = false;
                                        ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string>() { actionSequenceIdLink[action][iter] }, ex.Message);
                                    }
                                };
                            }
                            break;
                        case "RestoreAdministrativeUnit":
                            Asyncc.Run(async () =>
                            {
                                // Deleted objects are addressed by id under
                                // deletedItems.
                                await graphClient.Directory.DeletedItems[administrativeUnitId].Restore.PostAsync();
                            });
                            break;
                    }
                    // Non-grouped actions that returned without throwing are marked successful
                    // across all their sequence ids.
                    if (groupedOperation == false) ManagementTaskContext.GetCurrentContext().UpdateSuccess(actionSequenceIdLink[action]);
                }
                catch (Exception e)
                {
                    operationSuccessful = false;
                    // Any exception escaping a case, such as one from Create, Update, Delete or
                    // Restore, is recorded against the whole action, and the loop moves on to the
                    // next action.
                    Office365.Mgmt.Utils.GeneralHelpers.UpdateExectutionError(e, actionSequenceIdLink[action], executionPlatform: "graphapi");
                }

            }
            // No exception leaves Execute for a failed action, so callers learn of failures only
            // from this value and from the task context.
            return operationSuccessful;
        }
    }
}
