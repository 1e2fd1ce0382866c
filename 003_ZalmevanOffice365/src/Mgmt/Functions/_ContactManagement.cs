/*
 * Queues update and delete actions for one organizational contact and applies them through
 * Microsoft Graph on Execute, addressing the contact by the value held in UPN. UpdateProperties
 * and DeleteContact store a payload in actionToExecute and register sequence ids in
 * actionSequenceIdLink under the same action name. Execute then runs each queued action
 * synchronously and reports success or failure for those ids to the current ManagementTaskContext.
 * Get reads the contact directly and returns null on any error. Equals treats two instances as
 * equal when tenant and UPN match.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Mgmt.Utils;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using GeneralHelpers = Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;

namespace Zalmevan.Office365.Mgmt.Functions
{
    public class ContactManagement : IManagementFunction<OrgContact>
    {
        public int tenantId;
        /// <summary>
        /// Key used in every Contacts[...] call; it is set only when a constructor supplies it.
        /// </summary>
        public string UPN;
        public GraphServiceClient graphClient;
        public Object json;

        private Dictionary<String, Object> actionToExecute;
        private Dictionary<string, List<string>> actionSequenceIdLink;

        public OrgContact objectToUpdate { get; set; }
        public Microsoft.Graph.Models.OrgContact targetObject { get; set; }
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }
        public bool isObjectToBeAdded { get; set; }
        public Dictionary<string, string> outputParams { get; set; }

        public string action = null;

        public ContactManagement(int TenantId)
        {
            Initialize(TenantId);
        }

        public ContactManagement(int TenantId, string UPN)
        {
            Initialize(TenantId, UPN);
        }

        public ContactManagement(TenantMgmt tenantInfo)
        {
            Initialize(tenantInfo.tenantId);
        }

        public ContactManagement(TenantMgmt tenantInfo, string UPN)
        {
            Initialize(tenantInfo.tenantId, UPN);
        }

        private void Initialize(int tenantId, string UPN = null)
        {
            this.tenantId = tenantId;
            // A null UPN leaves the field unchanged rather than overwriting it.
            if (UPN != null) this.UPN = UPN;
            graphClient = MicrosoftGraphUtil.ConnectDirectory(tenantId);
            objectToUpdate = new OrgContact();

            propertiesToBeUpdated = new Dictionary<string, object>();
            actionToExecute = new Dictionary<string, object>();
            actionSequenceIdLink = new Dictionary<string, List<string>>();
        }

        /// <summary>
        /// Skips Initialize, so graphClient and the action dictionaries stay null. Queuing or
        /// executing needs an instance built by one of the other constructors.
        /// </summary>
        public ContactManagement() { }

        public override bool Equals(object obj)
        {
            // The cast throws for an object of another type. A null obj makes
            // comparableTarget?.tenantId null, which never equals an int, so && stops before
            // comparableTarget.UPN is read.
            ContactManagement comparableTarget = (ContactManagement)obj;
            if (comparableTarget?.tenantId == tenantId && comparableTarget.UPN == UPN) return true;
            else return false;
        }

        /// <summary>
        /// To update the properties of a contact object
        /// </summary>
        /// <param name="toUpdate">Dictionary object contains the properties and values to be updated</param>
        public void UpdateProperties(Dictionary<string, object> toUpdate)
        {
            // There is no empty-input check here, so an empty dictionary still queues an
            // UpdateProperties snapshot.
            PropertyDescriptorCollection propertyDescriptors = PropertyDescriptorCollectionCache.Get(typeof(Microsoft.Graph.Models.OrgContact));
            Dictionary<string, object> propertiesToBeRemoved = new Dictionary<string, object>();

            foreach (var propertyToUpdate in toUpdate)
            {
                var propertyName = ManagementObjectManager.GetPropertyName<Microsoft.Graph.Models.OrgContact>(propertyToUpdate.Key);

                // Nulls are kept under the property name as it stands and are attached to the
                // object's additional data under the camelCase name, so the patch clears them.
                if (propertyToUpdate.Value != null) propertyDescriptors[propertyName].SetValue(objectToUpdate, propertyToUpdate.Value);
                else
                {
                    propertiesToBeRemoved[propertyName] = null;
                    objectToUpdate.AdditionalData[JsonNamingPolicy.CamelCase.ConvertName(propertyName)] = null;
                }

                // Every requested change, null included, is recorded; a later call overwrites an
                // earlier value for the same property.
                propertiesToBeUpdated[propertyName] = propertyToUpdate.Value;

                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(this, propertyToUpdate.Key, propertyName, propertyToUpdate.Value);
            }

            action = "UpdateProperties";
            // The deep copy fixes the patch body at this point. Because objectToUpdate accumulates
            // across calls, each call queues a copy holding all properties set so far.
            actionToExecute[action] = objectToUpdate.DeepCopy();
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

        }
        /// <summary>
        /// To delete a contact
        /// </summary>
        public void DeleteContact()
        {
            action = "DeleteContact";
            // Delete carries no payload; Execute addresses the contact by UPN.
            actionToExecute[action] = null;
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
        }

        public void updateOutputProps(OrgContact result)
        {
            ManagementTaskContext.GetCurrentContext()?.setOutputValues(result, outputParams);
        }

        public OrgContact Get()
        {
            return GetOrgContact();
        }

        public OrgContact GetOrgContact(string selectedProperties= null)
        {
            try
            {
                // Blocks on the Graph request. Any error, including a missing contact, yields null
                // without recording a status.
                return Nito.AsyncEx.AsyncContext.Run(async () =>
                {
                    return await graphClient.Contacts[UPN].GetAsync();
                });
            }
            catch(Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// To apply changes made to the object. Invoking this method leads to deployment of changes to server
        /// </summary>
        /// <returns>Returns boolean based on success or failure of the operation</returns>
        public bool Execute()
        {
            bool operationSuccessful = true;

            foreach (string action in actionToExecute.Keys)
            {
                bool groupedOperation = false;

                try
                {
                    // Actions whose sequence ids lack management mode are skipped without a Graph
                    // call, and the run counts as unsuccessful.
                    if (actionSequenceIdLink.ContainsKey(action) && !Office365.Mgmt.Utils.GeneralHelpers.IsManagementModeEnabled(tenantId, actionSequenceIdLink[action]))
                    {
                        operationSuccessful = false;
                        groupedOperation = true;
                        continue;
                    }
                    switch (action)
                    {
                        case "CreateContact":
                            OrgContact partialContact = Nito.AsyncEx.AsyncContext.Run(async () =>
                            {
                                // The Graph library offers no POST on /contacts: the request is built from its GET form.
                                var postInfo = graphClient.Contacts.ToGetRequestInformation();
                                postInfo.HttpMethod = Microsoft.Kiota.Abstractions.Method.POST;
                                postInfo.SetContentFromParsable(graphClient.RequestAdapter, "application/json", (OrgContact)actionToExecute[action]);
                                // The response is parsed as an OrgContact and passed on to the
                                // output parameters.
                                return await graphClient.RequestAdapter.SendAsync(postInfo, OrgContact.CreateFromDiscriminatorValue);

                            });
                            updateOutputProps(partialContact);
                            break;
                        case "DeleteContact":
                            Nito.AsyncEx.AsyncContext.Run(async () =>
                            {
                                await graphClient.Contacts[UPN].DeleteAsync();
                            });
                            break;
                        case "UpdateProperties":
                            Nito.AsyncEx.AsyncContext.Run(async () =>
                            {
                                await graphClient.Contacts[UPN].PatchAsync((OrgContact)actionToExecute[action]);
                            });
                            break;
                        // Any other action name patches the live objectToUpdate rather than a
                        // queued snapshot.
                        default:
                            Nito.AsyncEx.AsyncContext.Run(async () =>
                            {
                                await graphClient.Contacts[UPN].PatchAsync(objectToUpdate);
                            });
                            break;
                    }
                    // With no current task context, no success is reported, yet the action still
                    // counts as successful.
                    if (groupedOperation == false) ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(actionSequenceIdLink[action]);
                }
                catch (Exception e)
                {
                    operationSuccessful = false;
                    // The failure is recorded for this action's ids, and the loop continues with
                    // the next queued action.
                    Office365.Mgmt.Utils.GeneralHelpers.UpdateExectutionError(e, actionSequenceIdLink[action], executionPlatform: "graphapi");
                }
            }
            return operationSuccessful;
        }


    }
}
