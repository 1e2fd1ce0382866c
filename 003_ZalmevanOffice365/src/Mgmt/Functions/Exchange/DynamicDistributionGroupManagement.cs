/*
 * Queues Exchange cmdlet calls that create, change or delete a dynamic distribution group, or
 * grant and remove send-as on it, and then runs them in one pass. Each action method sets the
 * current cmdlet name and links that name to sequence ids through FormActionSequenceIdLink. It
 * then stores its parameters in cmdletprop, which is keyed by cmdlet name, so actions that use the
 * same cmdlet share one entry. Execute walks those entries and adds the shared Identity and
 * ErrorAction parameters. It runs each cmdlet through the ExchangeClient or, for
 * recipient-permission cmdlets, through a lazily built ManageMailboxDelegation, and reports
 * success or error per sequence id. Every constructor calls Initialize first, and Execute disposes
 * the client when it finishes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Zalmevan.Office365.Exchange;
using Zalmevan.Office365.Exchange.Data;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using GeneralHelpers = Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Mgmt.Utils;
using Zalmevan.Office365.Operations.Outlook;

namespace Zalmevan.Office365.Mgmt.Functions.Exchange
{
    /// <summary>
    /// Nothing in this class assigns targetObject. Callers that need its display name, address or
    /// current owner must set it, for example from Get, before calling the methods that read it.
    /// </summary>
    public class DynamicDistributionGroupManagement : IManagementFunction<DynamicDistributionGroup>
    {
        /// <summary>
        /// Created on the first AddSendAsPermission or RemoveSendAsPermission call. Execute uses it
        /// only when a recipient-permission cmdlet is queued.
        /// </summary>
        private ManageMailboxDelegation mailboxDelegation;
        public DynamicDistributionGroup objectToUpdate { get; set; }
        public DynamicDistributionGroup targetObject { get; set; }
        /// <summary>
        /// Created in Initialize, used by Get and Execute, and disposed at the end of Execute.
        /// </summary>
        public ExchangeClient exchClient;
        public int tenantId;
        /// <summary>
        /// Null when the instance was built without a UPN; in that case requiredParam carries no
        /// Identity.
        /// </summary>
        public string dlUpn;
        /// <summary>
        /// Reset by Initialize and by CreateDynamicDistributionList; only the create path fills it.
        /// </summary>
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }
        /// <summary>
        /// Maps a cmdlet name to the sequence ids recorded by FormActionSequenceIdLink. Execute
        /// uses it to check management mode and to report success or errors per cmdlet.
        /// </summary>
        private Dictionary<string, List<string>> cmdletSequenceIdLink;
        /// <summary>
        /// Passed to setOutputValue after a successful create; nothing in this class assigns it.
        /// </summary>
        public Dictionary<string, string> outputParams { get; set; }
        /// <summary>
        /// Name of the cmdlet the latest action is queuing. Each action overwrites it before adding
        /// parameters, so the helper calls that follow use this name as their cmdletprop key.
        /// </summary>
        public string cmdlet;
        public bool isObjectToBeAdded { get; set; }
        /// <summary>
        /// Holds Identity (only when a UPN was given) and ErrorAction=Stop. Execute adds these to
        /// every cmdlet's parameters just before running it.
        /// </summary>
        public Dictionary<string, object> requiredParam { get; set; }
        /// <summary>
        /// Parameter sets keyed by cmdlet name; Execute iterates its keys as the cmdlets to run.
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> cmdletprop { get; set; }


        public DynamicDistributionGroupManagement(int tenantId, string dlUpn)
        {
            Initialize(tenantId, dlUpn);
        }
        public DynamicDistributionGroupManagement(int tenantId)
        {
            Initialize(tenantId, null);
        }
        public DynamicDistributionGroupManagement(TenantMgmt tenantInfo, string dlUpn)
        {
            Initialize(tenantInfo.tenantId, dlUpn);
        }
        public DynamicDistributionGroupManagement(TenantMgmt tenantInfo)
        {
            Initialize(tenantInfo.tenantId, null);
        }
        /// <summary>
        /// Resets all queued state and opens a new ExchangeClient for the tenant. ErrorAction=Stop
        /// makes PowerShell failures terminate, so that Execute's catch blocks can see them.
        /// </summary>
        public void Initialize(int tenantId, string dlUpn = null)
        {

            this.tenantId = tenantId;
            this.exchClient = new ExchangeClient(tenantId, ExchangeClientType.Default, false, false);
            this.objectToUpdate = new DynamicDistributionGroup();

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
        /// Queues changes to the group's own properties under Set-DynamicDistributionGroup. Several
        /// other methods funnel through here.
        /// </summary>
        public void UpdateProperties(Dictionary<string, object> toUpdate)
        {

            // Null or empty input queues nothing and takes the reporting branch below.
            if (!toUpdate.IsNullOrEmpty())
            {
                cmdlet = "Set-DynamicDistributionGroup";
                GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
                // The helper's result replaces the input, and each of its keys is then mapped to
                // an Exchange property name.
                toUpdate = Office365.Mgmt.Utils.GeneralHelpers.UpdateExchangeProperties(toUpdate, this);
                foreach (var item in toUpdate)
                {
                    // A key that cannot be mapped or added is logged and skipped; the remaining
                    // keys are still queued.
                    try
                    {
                        string propName = ManagementObjectManager.GetPropertyName<DynamicDistributionGroup>(item.Key);
                        GeneralHelpers.AddRequiredParams(this.cmdletprop, this.cmdlet, propName, item.Value);
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, "" + item.Key + " " + item.Value, true);
                    }
                }
            }
            else
            {
                // Records a message that names the group by targetObject's display name, or by
                // dlUpn when targetObject is not set.
                Office365.Mgmt.Utils.GeneralHelpers.UpdateEmptyProperties("UpdateDDLEmptyProperties", $"No input values were provided to update the properties of the dynamic distribution list '{this.targetObject?.DisplayName ?? dlUpn}'", cmdletSequenceIdLink);
            }

        }
        /// <summary>
        /// Used by the add/remove list methods. The action ("Add" or "Remove") and
        /// NeedCustomHandler go to ExistingExchangeProperties together with this instance. Unlike
        /// UpdateProperties, there is no empty-input check.
        /// </summary>
        public void AdjustExistingProperties(string action, Dictionary<string, object> toUpdate, bool NeedCustomHandler = false)
        {

            cmdlet = "Set-DynamicDistributionGroup";

            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            toUpdate = Office365.Mgmt.Utils.GeneralHelpers.ExistingExchangeProperties(toUpdate, this, action, NeedCustomHandler);

            foreach (var item in toUpdate)
            {
                // Same per-key handling as UpdateProperties: a failure is logged and only that key
                // is dropped.
                try
                {
                    string propName = ManagementObjectManager.GetPropertyName<DynamicDistributionGroup>(item.Key);
                    GeneralHelpers.AddRequiredParamsWithExisting(this.cmdletprop, this.cmdlet, propName, item.Value, "Add");
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "" + item.Key + " " + item.Value, true);
                }
            }

        }

        /// <summary>
        /// Joins every entry into one RecipientFilter expression and queues it through
        /// UpdateProperties. Mapping failures here are not caught. Example: Department=Sales and
        /// City=O'Neil give "(Department -eq 'Sales') -and (City -eq 'O''Neil')".
        /// </summary>
        public void UpdateRecipientFilters(Dictionary<string, object> toUpdate)
        {
            string attrValue = null;
            foreach (KeyValuePair<string, object> entry in toUpdate)
            {
                string propName = ManagementObjectManager.GetPropertyName<DynamicDistributionGroup>(entry.Key);

                // The first entry gets no " -and " prefix.
                if (attrValue != null)
                {
                    attrValue += " -and ";
                    // Single quotes are doubled so a value cannot close the quoted literal; a null
                    // value becomes ''.
                    attrValue += "(" + propName + " -eq '" + entry.Value?.ToString()?.Replace("'", "''") + "')";
                }
                else
                {
                    attrValue = "(" + propName + " -eq '" + entry.Value?.ToString()?.Replace("'", "''") + "')";
                }
            }
            // With empty input attrValue stays null, but the dictionary still has one key, so
            // UpdateProperties queues RecipientFilter as null instead of reporting empty input.
            var updatedAttrs = new Dictionary<string, object>
            {
                {
                    $"O365.{nameof(DynamicDistributionGroup)}:{nameof(DynamicDistributionGroup.RecipientFilter)}".ToLower(),
                    attrValue
                }
            };
            UpdateProperties(updatedAttrs);
        }

        /// <summary>
        /// Queues New-DynamicDistributionGroup with a name, address and recipient-type list. It
        /// marks the instance as adding an object, and Execute later reads the created group back
        /// from the cmdlet's result.
        /// </summary>
        public void CreateDynamicDistributionList(string name, string primarySmtpAddress, long IncludedRecipients)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            isObjectToBeAdded = true;
            this.cmdlet = "New-DynamicDistributionGroup";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            List<WellKnownRecipientType> RecipientType = new List<WellKnownRecipientType>();
            // Any negative value selects only AllRecipients, whatever its other bits are.
            if (IncludedRecipients < 0)
            {
                RecipientType.Add((WellKnownRecipientType)Enum.Parse(typeof(WellKnownRecipientType), "AllRecipients"));
            }
            else
            {
                // Each position p returned by GetEnabledPosition becomes the flag 1 << p;
                // positions 0 and 2 give flags 1 and 4.
                foreach (var item in IncludedRecipients.GetEnabledPosition())
                {
                    RecipientType.Add((WellKnownRecipientType)(int)(1L << item));
                }
            }
            // string.Join uses each enum value's ToString, so the cmdlet receives a
            // comma-separated list of type names.
            string includedRecipients = string.Join(",", RecipientType);
            this.propertiesToBeUpdated.Add("Name", name);
            this.propertiesToBeUpdated.Add("PrimarySmtpAddress", primarySmtpAddress);
            this.propertiesToBeUpdated.Add("IncludedRecipients", includedRecipients);


            // These keys are used as cmdlet parameter names directly, with no GetPropertyName
            // mapping.
            foreach (var item in this.propertiesToBeUpdated)
            {
                GeneralHelpers.AddRequiredParams(this.cmdletprop, this.cmdlet, item.Key, item.Value);
            }


        }

        /// <summary>
        /// Confirm=false stops the removal from asking for confirmation; Identity is supplied later
        /// from requiredParam in Execute.
        /// </summary>
        public void DeleteDDL()
        {
            this.cmdlet = "Remove-DynamicDistributionGroup";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            GeneralHelpers.AddRequiredParams(this.cmdletprop, this.cmdlet, "Confirm", false);
        }

        /// <summary>
        /// Sets ManagedBy to the given value through UpdateProperties, which replaces the owner
        /// rather than adding to existing owners.
        /// </summary>
        public void UpdateOwnerToDDL(string Owner)
        {

            var updatedAttrs = new Dictionary<string, object>
                    {
                        {
                            $"O365.{nameof(DynamicDistributionGroup)}:{nameof(DynamicDistributionGroup.ManagedBy)}".ToLower(),
                            Owner
                        }
                    };
            UpdateProperties(updatedAttrs);

        }
        /// <summary>
        /// Passing null as the ManagedBy value queues a clear of the owner.
        /// </summary>
        public void RemoveOwnerFromDDL()
        {

            var updatedAttrs = new Dictionary<string, object>
                    {
                        {
                            $"O365.{nameof(DynamicDistributionGroup)}:{nameof(DynamicDistributionGroup.ManagedBy)}".ToLower(),
                            null
                        }
                    };
            UpdateProperties(updatedAttrs);

        }

        /// <summary>
        /// This and the following Add/Remove pairs each pass one list property and its recipients
        /// to AdjustExistingProperties. Only the action string differs within a pair.
        /// </summary>
        public void AcceptMessageOnlyFromSendersOrMembers(List<string> RecipientList)
        {

            AdjustExistingProperties("Add", new Dictionary<string, object>
                    {
                        {
                            $"O365.{nameof(DynamicDistributionGroup)}:{nameof(DynamicDistributionGroup.AcceptMessagesOnlyFromSendersOrMembers)}".ToLower(),
                            RecipientList
                        }
                    });

        }

        public void RemoveAcceptMessageOnlyFromSendersOrMembers(List<string> RecipientList)
        {

            AdjustExistingProperties("Remove", new Dictionary<string, object>
                    {
                        {
                            $"O365.{nameof(DynamicDistributionGroup)}:{nameof(DynamicDistributionGroup.AcceptMessagesOnlyFromSendersOrMembers)}".ToLower(),
                            RecipientList
                        }
                    });

        }
        public void RejectMessagesFromSendersOrMembers(List<string> RecipientList)
        {

            AdjustExistingProperties("Add", new Dictionary<string, object>
                    {
                        {
                            $"O365.{nameof(DynamicDistributionGroup)}:{nameof(DynamicDistributionGroup.RejectMessagesFromSendersOrMembers)}".ToLower(),
                            RecipientList
                        }
                    });

        }
        public void RemoveRejectMessagesFromSendersOrMembers(List<string> RecipientList)
        {

            AdjustExistingProperties("Remove", new Dictionary<string, object>
                    {
                        {
                            $"O365.{nameof(DynamicDistributionGroup)}:{nameof(DynamicDistributionGroup.RejectMessagesFromSendersOrMembers)}".ToLower(),
                            RecipientList
                        }
                    });

        }
        /// <summary>
        /// Same pattern for the moderator list: "Add" here, "Remove" in RemoveModeratedBy.
        /// </summary>
        public void ModeratedBy(List<string> RecipientList)
        {

            AdjustExistingProperties("Add", new Dictionary<string, object>
                    {
                        {
                            $"O365.{nameof(DynamicDistributionGroup)}:{nameof(DynamicDistributionGroup.ModeratedBy)}".ToLower(),
                            RecipientList
                        }
                    });

        }
        public void RemoveModeratedBy(List<string> RecipientList)
        {

            AdjustExistingProperties("Remove", new Dictionary<string, object>
                    {
                        {
                            $"O365.{nameof(DynamicDistributionGroup)}:{nameof(DynamicDistributionGroup.ModeratedBy)}".ToLower(),
                            RecipientList
                        }
                    });

        }
        public void BypassModerationFromSendersOrMembers(List<string> RecipientList)
        {

            AdjustExistingProperties("Add", new Dictionary<string, object>
                    {
                        {
                            $"O365.{nameof(DynamicDistributionGroup)}:{nameof(DynamicDistributionGroup.BypassModerationFromSendersOrMembers)}".ToLower(),
                            RecipientList
                        }
                    });

        }
        public void RemoveBypassModerationFromSendersOrMembers(List<string> RecipientList)
        {

            AdjustExistingProperties("Remove", new Dictionary<string, object>
                    {
                        {
                            $"O365.{nameof(DynamicDistributionGroup)}:{nameof(DynamicDistributionGroup.BypassModerationFromSendersOrMembers)}".ToLower(),
                            RecipientList
                        }
                    });

        }
        /// <summary>
        /// Same pattern for the send-on-behalf list.
        /// </summary>
        public void GrantSendOnBehalfTo(List<string> RecipientList)
        {

            AdjustExistingProperties("Add", new Dictionary<string, object>
                    {
                        {
                            $"O365.{nameof(DynamicDistributionGroup)}:{nameof(DynamicDistributionGroup.GrantSendOnBehalfTo)}".ToLower(),
                            RecipientList
                        }
                    });

        }
        public void RemoveGrantSendOnBehalfTo(List<string> RecipientList)
        {

            AdjustExistingProperties("Remove", new Dictionary<string, object>
                    {
                        {
                            $"O365.{nameof(DynamicDistributionGroup)}:{nameof(DynamicDistributionGroup.GrantSendOnBehalfTo)}".ToLower(),
                            RecipientList
                        }
                    });

        }

        /// <summary>
        /// Status 1 enables report-to-originator and disables report-to-manager; status 2 does the
        /// reverse. Any other value leaves the dictionary empty, so UpdateProperties only records
        /// the no-input message.
        /// </summary>
        public void ManageReportTo(int status)
        {
            var updateAttr = new Dictionary<string, object>();
            if (status == 1)
            {

                updateAttr[$"O365.{nameof(DynamicDistributionGroup)}:{nameof(DynamicDistributionGroup.ReportToOriginatorEnabled)}".ToLower()] = true;
                updateAttr[$"O365.{nameof(DynamicDistributionGroup)}:{nameof(DynamicDistributionGroup.ReportToManagerEnabled)}".ToLower()] = false;

            }
            else if (status == 2)
            {
                updateAttr[$"O365.{nameof(DynamicDistributionGroup)}:{nameof(DynamicDistributionGroup.ReportToManagerEnabled)}".ToLower()] = true;
                updateAttr[$"O365.{nameof(DynamicDistributionGroup)}:{nameof(DynamicDistributionGroup.ReportToOriginatorEnabled)}".ToLower()] = false;
               
            }
            UpdateProperties(updateAttr);
        }

        /// <summary>
        /// Queues a send-as grant that Execute carries out through mailboxDelegation.
        /// </summary>
        public void AddSendAsPermission(List<string> TrusteeList)
        {
            this.cmdlet = "Add-RecipientPermission";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            // These parameters mainly make Add-RecipientPermission appear in cmdletprop. Execute
            // does not send them to exchClient; it calls mailboxDelegation.Execute instead.
            GeneralHelpers.AddRequiredParams(cmdletprop, this.cmdlet, "AccessRights", "SendAs");
            GeneralHelpers.AddRequiredParams(cmdletprop, this.cmdlet, "Confirm", false);
            if (mailboxDelegation == null) mailboxDelegation = new ManageMailboxDelegation(tenantId, dlUpn);
            // The address is null when targetObject has not been set.
            this.mailboxDelegation.AddSendAsPermission(TrusteeList, "o365.dynamicdistributiongroup:userlist", this.targetObject?.PrimarySmtpAddress);
        }
        public void RemoveSendAsPermission(List<string> TrusteeList)
        {
            this.cmdlet = "Remove-RecipientPermission";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            GeneralHelpers.AddRequiredParams(cmdletprop, this.cmdlet, "AccessRights", "SendAs");
            GeneralHelpers.AddRequiredParams(cmdletprop, this.cmdlet, "Confirm", false);
            // Uses a different constructor from AddSendAsPermission. Whichever method runs first
            // creates the object, and the other reuses it.
            if (mailboxDelegation == null) mailboxDelegation = new ManageMailboxDelegation(new MailBoxManagement(tenantId, dlUpn, 0L));
            this.mailboxDelegation.RemoveSendAsPermission(TrusteeList, "o365.dynamicdistributiongroup:userlist", this.targetObject?.PrimarySmtpAddress);
        }

        public void HideFromAddressListDDL(bool hideFromAddressList)
        {

            var updateAttr = new Dictionary<string, object>
                {
                    {
                        $"O365.{nameof(DynamicDistributionGroup)}:{nameof(DynamicDistributionGroup.HiddenFromAddressListsEnabled)}".ToLower(),
                        hideFromAddressList
                    }
                };
            UpdateProperties(updateAttr);
        }

        /// <summary>
        /// Queues a ManagedBy change to memberUpn and records a change entry that pairs it with the
        /// group's current owner from targetObject.
        /// </summary>
        public void ReplaceOwnerToDDL(string memberUpn)
        {
            this.cmdlet = "Set-DynamicDistributionGroup";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            GeneralHelpers.AddRequiredParams(this.cmdletprop, this.cmdlet, "Confirm", false);
            // oldmanagedBy holds the member passed in, resolved through Exchange; despite its
            // name, it is the value being set.
            var oldmanagedBy = Office365.Mgmt.Utils.GeneralHelpers.ReturnUserinExchange(tenantId, new List<string> { memberUpn });
            // If Exchange finds no match, the raw UPN is used as both the directory id and the
            // UPN, so the change can still be queued.
            if (oldmanagedBy.Count() == 0)
            {
                oldmanagedBy = new List<Recipient>()
                {
                    new Recipient()
                    {
                        ExternalDirectoryObjectId=memberUpn,
                        UserPrincipalName=memberUpn
                    }
                };
            }
            // newmanagedBy resolves the group's current owner from targetObject, with the same
            // fallback below.
            var newmanagedBy = Office365.Mgmt.Utils.GeneralHelpers.ReturnUserinExchange(tenantId, new List<string> { targetObject?.ManagedBy });
            if (newmanagedBy.Count() == 0)
            {
                newmanagedBy = new List<Recipient>()
                {
                    new Recipient()
                    {
                        ExternalDirectoryObjectId=targetObject.ManagedBy,
                        UserPrincipalName=targetObject.ManagedBy
                    }
                };
            }
            // Only the first match is used.
            GeneralHelpers.AddRequiredParams(this.cmdletprop, this.cmdlet, "ManagedBy", oldmanagedBy[0].UserPrincipalName);
            // Records both Guids and UPNs under the ManagedBy key; ManagementTaskContext may be
            // absent, in which case nothing is recorded.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo($"O365.{nameof(DynamicDistributionGroup)}:{nameof(DynamicDistributionGroup.ManagedBy)}".ToLower(), newmanagedBy[0].Guid, oldmanagedBy[0].Guid, newmanagedBy[0].UserPrincipalName, oldmanagedBy[0].UserPrincipalName);
        }

        /// <summary>
        /// Reads the group named by dlUpn and returns it, or null on any failure. The outcome is
        /// reported against this function's id.
        /// </summary>
        public DynamicDistributionGroup Get()
        {
            int functionManagement = ManagementFunctionInfo.Get($"{nameof(DynamicDistributionGroupManagement)}.{nameof(Get)}").functionId;
            try
            {
                var dict = new Dictionary<string, object>();
                dict.Add("Identity", dlUpn);
                // Builds its own parameters and does not use requiredParam, so no ErrorAction is
                // passed here.
                var result = exchClient.Execute("Get-DynamicDistributionGroup", dict);
                // Only the first returned object is parsed; any exception here, including during
                // parsing, ends in a catch block below.
                var dllObj = PowerShellDataParser.ProcessObject<DynamicDistributionGroup>(PropertyDescriptorCollectionCache.Get(typeof(DynamicDistributionGroup)), result[0], false);
                // Success is reported with the "graphapi" label; the catch blocks use "restApi"
                // for OutlookClientException and "powershell" for anything else.
                Office365.Mgmt.Utils.GeneralHelpers.updateCurrentExecutionStatus(true, functionManagement, null, "graphapi");
                return dllObj;
            }
            catch (OutlookClientException err)
            {
                Office365.Mgmt.Utils.GeneralHelpers.updateCurrentExecutionStatus(false, functionManagement, err, "restApi");
                return null;
            }
            catch (Exception err)
            {
                Office365.Mgmt.Utils.GeneralHelpers.updateCurrentExecutionStatus(false, functionManagement, err, "powershell");
                return null;
            }

        }

        /// <summary>
        /// Runs every queued cmdlet and returns true only if none was skipped or failed. A failure
        /// does not stop the loop; later cmdlets still run.
        /// </summary>
        public bool Execute()
        {
            var executionStatus = true;
            var delegationExecuted = false;

            foreach (var item in cmdletprop.Keys)
            {
                // A cmdlet whose linked ids are not allowed by management mode is skipped and
                // counted as a failure. Cmdlets with no link are not checked.
                if (cmdletSequenceIdLink.ContainsKey(item) && !Office365.Mgmt.Utils.GeneralHelpers.IsManagementModeEnabled(tenantId, cmdletSequenceIdLink[item]))
                {
                    executionStatus = false;
                    continue;
                }

                // Identity and ErrorAction are added only now, so actions queued in any order
                // share the same target.
                cmdletprop[item].Add(requiredParam);
                try
                {
                    // Send-as changes run through the delegation object, not through exchClient.
                    // It runs once, and its result is combined with the running status.
                    if (item == "Add-RecipientPermission" || item == "Remove-RecipientPermission")
                    {
                        if (!delegationExecuted)
                        {
                            delegationExecuted = true;
                            executionStatus = mailboxDelegation.Execute() && executionStatus;
                        }
                    }

                    else
                    {
                        var result = exchClient.Execute(item, cmdletprop[item]);
                        // After a create, the returned group supplies the change records and the
                        // output value.
                        if (item == "New-DynamicDistributionGroup")
                        {
                            var dllObj = PowerShellDataParser.ProcessObject<DynamicDistributionGroup>(PropertyDescriptorCollectionCache.Get(typeof(DynamicDistributionGroup)), result[0], false);
                            // Each change record passes null as its first value and the created
                            // group's value as its second.
                            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo($"o365.{nameof(DynamicDistributionGroup).ToLower()}:{nameof(DynamicDistributionGroup.Name).ToLower()}", null, dllObj.Name);
                            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo($"o365.{nameof(DynamicDistributionGroup).ToLower()}:{nameof(DynamicDistributionGroup.PrimarySmtpAddress).ToLower()}", null, dllObj.PrimarySmtpAddress);
                            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo($"o365.{nameof(DynamicDistributionGroup).ToLower()}:{nameof(DynamicDistributionGroup.IncludedRecipients).ToLower()}", null, dllObj.IncludedRecipients);
                            ManagementTaskContext.GetCurrentContext()?.setOutputValue(dllObj.PrimarySmtpAddress, outputParams);
                        }
                    }
                    // Success is reported only while executionStatus is still true, so once any
                    // earlier cmdlet has failed or been skipped, later successes are not reported.
                    if(executionStatus) ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(cmdletSequenceIdLink[item], null);
                }
                catch (OutlookClientException err)
                {
                    // The error is recorded against this cmdlet's sequence ids, and the loop moves
                    // on to the next cmdlet.
                    executionStatus = false;
                    Office365.Mgmt.Utils.GeneralHelpers.UpdateExectutionError(err, cmdletSequenceIdLink[item], "restApi");
                }
                catch (Exception err)
                {
                    executionStatus = false;
                    Office365.Mgmt.Utils.GeneralHelpers.UpdateExectutionError(err, cmdletSequenceIdLink[item], "powershell");
                }
            }

            // The client is disposed after the loop. The instance is not reinitialized, so a later
            // Get or Execute would use a disposed client.
            exchClient.Dispose();
            return executionStatus;
        }

    }
}
