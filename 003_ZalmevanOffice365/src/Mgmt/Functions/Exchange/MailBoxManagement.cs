/*
 * Builds a batch of Exchange Online PowerShell cmdlet calls for one mailbox, or for tenant-wide
 * settings, and later runs them. Most public setters send nothing to the service at the time they
 * are called. Instead, each one sets the cmdlet field, registers the cmdlet in
 * cmdletSequenceIdLink through GeneralHelpers.FormActionSequenceIdLink, and adds parameters to
 * that cmdlet's entry in cmdletprop. Many of them do this through UpdateProperties or
 * AdjustExistingProperties, which resolve lowercase "o365.mailbox:" keys to Mailbox property
 * names, and many also record old and new values in the current ManagementTaskContext, taking the
 * old value from targetObject. Execute then sends each queued cmdlet once through the
 * ExchangeClient, merges the shared requiredParam map into each call, and disposes the client. The
 * Get methods are a separate read path: they call Get-Mailbox or related cmdlets directly and
 * return parsed Mailbox objects, or null on failure.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Office365.Exchange;
using Zalmevan.Office365.Exchange.Data;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.Office365.Operations.Outlook;

namespace Zalmevan.Office365.Mgmt.Functions.Exchange
{
    /// <summary>
    /// An instance collects one batch. Because cmdletprop is keyed by cmdlet name, setters that use
    /// the same cmdlet, for example many Set-Mailbox setters, feed one combined call rather than
    /// one call each.
    /// </summary>
    public class MailBoxManagement : IManagementFunction<Mailbox>
    {
        public Mailbox objectToUpdate { get; set; }
        /// <summary>
        /// Holds the mailbox's current state and is set by the caller. Setters read it for the old
        /// values in change records, and ChangePrimarySMTPAddress builds its new address list from
        /// it. When it is null, old values are recorded as null and address lists start empty.
        /// </summary>
        public Mailbox targetObject { get; set; }
        /// <summary>
        /// Scratch map of lowercase property keys handed to UpdateProperties. Most setters replace
        /// it with a new dictionary before filling it, so its contents usually reflect only the
        /// last such setter.
        /// </summary>
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }
        /// <summary>
        /// Created for tenantId in Initialize. Both the Get methods and Execute use it, and Execute
        /// disposes it when its loop ends.
        /// </summary>
        public ExchangeClient exchClient;
        public bool isObjectToBeAdded { get; set; }
        /// <summary>
        /// Parameters shared by every call. Execute merges them into each cmdlet's own map, so an
        /// Identity, ErrorAction or Confirm placed here goes with every cmdlet in the batch unless
        /// a setter removes it.
        /// </summary>
        public Dictionary<string, object> requiredParam { get; set; }
        /// <summary>
        /// Handed to SetOutputParamValue after a successful New-Mailbox, so that the created
        /// mailbox's PrimarySmtpAddress and RecipientTypeDetails reach the task's output
        /// parameters.
        /// </summary>
        public Dictionary<string, string> outputParams { get; set; }
        /// <summary>
        /// Selects the tenant for the ExchangeClient and for the management-mode check that Execute
        /// makes for each cmdlet.
        /// </summary>
        public int tenantId;
        /// <summary>
        /// Identity used by the single-mailbox Get methods and placed in requiredParam. It stays
        /// null when the instance is built from a tenant alone.
        /// </summary>
        public string mailBoxUPN;
        /// <summary>
        /// Numeric RecipientTypeDetails value, zero when not given. SetRecipient, SoftDeleteMailbox
        /// and RecoverSoftDeletedMailbox switch on it to handle group and public-folder mailboxes
        /// differently.
        /// </summary>
        public long RecipientTypeDetail;

        /// <summary>
        /// Name of the cmdlet most recently queued. SetRecipient and the first check in Execute
        /// read it, so the order in which setters are called decides whether recipient switches are
        /// added.
        /// </summary>
        public string cmdlet;
        /// <summary>
        /// Parameters per cmdlet name. Execute makes one call per key, so a cmdlet runs only if it
        /// has an entry here, even an empty one.
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> cmdletprop;

        /// <summary>
        /// Maps each queued cmdlet to its list of sequence ids. Execute uses these ids for the
        /// management-mode check and for success and error reporting, and it indexes this map by
        /// every cmdlet name found in cmdletprop.
        /// </summary>
        private Dictionary<string, List<string>> cmdletSequenceIdLink;


        /// <summary>
        /// Tenant-only form. requiredParam gets no Identity, so each queued cmdlet carries only its
        /// own parameters plus ErrorAction.
        /// </summary>
        public MailBoxManagement(int tenantId)
        {
            Initialize(tenantId);
        }
        /// <summary>
        /// Adds mailBoxUPN as Identity to every queued cmdlet. RecipientTypeDetails picks the group
        /// or public-folder handling used later.
        /// </summary>
        public MailBoxManagement(int tenantId, string mailBoxUPN, long RecipientTypeDetails = 0)
        {
            Initialize(tenantId, mailBoxUPN, RecipientTypeDetails);
        }
        /// <summary>
        /// Takes the user's userId as the mailbox identity and leaves RecipientTypeDetail at zero,
        /// so SetRecipient adds no group or public-folder switch.
        /// </summary>
        public MailBoxManagement(UserManagement userManagement)
        {
            Initialize(userManagement.tenantId, userManagement.userId, 0);
        }
        public MailBoxManagement(TenantMgmt tenantInfo)
        {
            Initialize(tenantInfo.tenantId);
        }
        public MailBoxManagement(TenantMgmt tenantInfo, string mailBoxUPN, long RecipientTypeDetails = 0)
        {
            Initialize(tenantInfo.tenantId, mailBoxUPN, RecipientTypeDetails);
        }
        /// <summary>
        /// All constructors call this. It builds fresh collections and a new client, so an instance
        /// always starts with an empty batch. RecipientTypeDetail is stored only when a UPN is
        /// given.
        /// </summary>
        private void Initialize(int tenantId, string mailBoxUPN = null, long RecipientTypeDetails = 0)
        {
            this.tenantId = tenantId;
            exchClient = new ExchangeClient(tenantId);
            objectToUpdate = new Mailbox();
            propertiesToBeUpdated = new Dictionary<string, object>();
            requiredParam = new Dictionary<string, object>();
            if (mailBoxUPN != null)
            {
                requiredParam.Add("Identity", mailBoxUPN);
                this.mailBoxUPN = mailBoxUPN;
                RecipientTypeDetail = RecipientTypeDetails;
            }
            // ErrorAction Stop makes non-terminating PowerShell errors terminating. A failed
            // cmdlet can therefore surface as an exception in Execute rather than as partial
            // output.
            requiredParam.Add("ErrorAction", "Stop");
            cmdletprop = new Dictionary<string, Dictionary<string, object>>();
            cmdletSequenceIdLink = new Dictionary<string, List<string>>();
        }

        /// <summary>
        /// Main path for plain Set-Mailbox changes. The map is first passed with this instance to
        /// GeneralHelpers.UpdateExchangeProperties. Each key of the returned map is then resolved
        /// to a Mailbox property name and queued as a Set-Mailbox parameter.
        /// </summary>
        public void UpdateProperties(Dictionary<string, object> toUpdate)
        {
            // When the map is null or empty, no Set-Mailbox is queued. Instead an empty-input
            // entry is recorded, naming the mailbox by targetObject's display name if that is set,
            // or else by mailBoxUPN.
            if (!toUpdate.IsNullOrEmpty())
            {
                cmdlet = "Set-Mailbox";
                GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);

                // The returned map replaces toUpdate, so only the keys it contains become
                // parameters.
                toUpdate = Utils.GeneralHelpers.UpdateExchangeProperties(toUpdate, this);
                foreach (var property in toUpdate)
                {
                    // Each property is handled on its own. A key that can't be resolved or added
                    // is logged together with its value and skipped, and the remaining keys are
                    // still queued.
                    try
                    {
                        var propertyName = ManagementObjectManager.GetPropertyName<Mailbox>(property.Key);
                        GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, propertyName, property.Value);
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, $"{property.Key} {property.Value}", true);
                    }
                }
            }
            else
            {
                Utils.GeneralHelpers.UpdateEmptyProperties("UpdateMailboxEmptyProperties", $"No input values were provided to update the properties of the mailbox '{targetObject?.DisplayName ?? mailBoxUPN}'", cmdletSequenceIdLink);
            }
        }

        /// <summary>
        /// Used for multi-valued properties that are changed by adding or removing entries rather
        /// than by replacing the whole list. The callers pass "Add" or "Remove" as action, and
        /// action and NeedCustomHandler go to GeneralHelpers.ExistingExchangeProperties, whose
        /// result supplies the parameters. Unlike UpdateProperties, there is no empty-input check.
        /// </summary>
        public void AdjustExistingProperties(string action, Dictionary<string, object> toUpdate, bool NeedCustomHandler = false)
        {
            cmdlet = "Set-Mailbox";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            toUpdate = Utils.GeneralHelpers.ExistingExchangeProperties(toUpdate, this, action, NeedCustomHandler);
            // Same per-property handling as in UpdateProperties: a failing key is logged and
            // skipped without stopping the others.
            foreach (var property in toUpdate)
            {
                try
                {
                    var propertyName = ManagementObjectManager.GetPropertyName<Mailbox>(property.Key);
                    GeneralHelpers.AddRequiredParamsWithExisting(cmdletprop, cmdlet, propertyName, property.Value, "Add");
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, $"{property.Key} {property.Value}", true);
                }
            }
        }



        /// <summary>
        /// The four public creators differ only in the type name and recipient type value they pass
        /// on. All of them call CreateMailBox without a password.
        /// </summary>
        public void CreateSharedMailBox(string primarySmtpAddress, string displayName, string name, Dictionary<string, object> otherProperties = null)
        {
            CreateMailBox(primarySmtpAddress, displayName, "Shared", name, otherProperties, null, (long)RecipientTypeDetails.SharedMailbox);
        }
        public void CreateRoomMailBox(string primarySmtpAddress, string displayName, string name, Dictionary<string, object> otherProperties = null)
        {
            CreateMailBox(primarySmtpAddress, displayName, "Room", name, otherProperties, null, (long)RecipientTypeDetails.RoomMailbox);
        }
        public void CreateEquipmentMailBox(string primarySmtpAddress, string displayName, string name, Dictionary<string, object> otherProperties = null)
        {
            CreateMailBox(primarySmtpAddress, displayName, "Equipment", name, otherProperties, null, (long)RecipientTypeDetails.EquipmentMailbox);
        }
        public void CreatePublicFolderMailBox(string primarySmtpAddress, string displayName, string name, Dictionary<string, object> otherProperties = null)
        {
            CreateMailBox(primarySmtpAddress, displayName, "PublicFolder", name, otherProperties, null, (long)RecipientTypeDetails.PublicFolderMailbox);
        }

        //This function can be used to create multiple types of mailbox
        private void CreateMailBox(string userPrincipalName, string displayName, string type, string name, Dictionary<string, object> otherProperties = null, string password = null, long recipienttypedetails = 0)
        {
            // Collects the New-Mailbox parameters in a local map first, so that otherProperties
            // can overwrite them, and queues them all at the end. isObjectToBeAdded marks this
            // batch as a creation.
            Dictionary<string, object> requiredProperties = new Dictionary<string, object>();
            this.isObjectToBeAdded = true;
            cmdlet = "New-Mailbox";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);

            requiredProperties.Add("DisplayName", displayName);
            requiredProperties.Add("Name", name);
            if (type != "Regular")
            {
                requiredProperties.Add(type, true);
                requiredProperties.Add("PrimarySmtpAddress", userPrincipalName);
            }
            else
            {
                // The "Regular" path names the mailbox by MicrosoftOnlineServicesID, adds a
                // Password, and records the ID as a change with no old value.
                requiredProperties.Add("MicrosoftOnlineServicesID", userPrincipalName);
                requiredProperties.Add("Password", password);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Mailbox:MicrosoftOnlineServicesID".ToLower(), null, userPrincipalName);
            }

            // Extra keys are resolved to Mailbox property names and written through the indexer. A
            // key that resolves to DisplayName, Name or another key already present overrides that
            // value instead of throwing on a duplicate.
            if (otherProperties != null)
            {
                foreach (var prop in otherProperties)
                {
                    var propName = ManagementObjectManager.GetPropertyName<Mailbox>(prop.Key);
                    requiredProperties[propName] = prop.Value;
                }
            }

            // Execute later merges requiredParam into these parameters, so an Identity set by the
            // constructor is also sent with New-Mailbox.
            foreach (var prop in requiredProperties)
            {
                GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, prop.Key, prop.Value);
            }
        }

        public void AddEmailtoMailbox(List<string> EmailAddresses)
        {
            AddOrRemoveEmail("Add", EmailAddresses.Select(email => $"smtp:{email}").ToList());
        }
        /// <summary>
        /// Builds the same "smtp:"-prefixed values and asks AdjustExistingProperties to remove them
        /// from the existing list.
        /// </summary>
        public void RemoveEmailFromMailbox(List<string> EmailAddresses)
        {
            AddOrRemoveEmail("Remove", EmailAddresses.Select(email => $"smtp:{email}").ToList());
        }
        private void AddOrRemoveEmail(string status, List<string> EmailAddresses)
        {
            AdjustExistingProperties(status, new Dictionary<string, object> { { "O365.Mailbox:EmailAddresses".ToLower(), EmailAddresses } });
        }

        /// <summary>
        /// Replaces the whole EmailAddresses list with the given values exactly as passed, with no
        /// prefix added. The old value in the change record is parsed from targetObject's JSON
        /// array; it falls back to an empty set when targetObject, its EmailAddresses, or the
        /// parsed result is null.
        /// </summary>
        public void UpdateEmailAddress(List<string> EmailAddresses)
        {
            cmdlet = "Set-Mailbox";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "EmailAddresses", EmailAddresses);

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Mailbox:EmailAddresses".ToLower(), JsonConvert.DeserializeObject<HashSet<string>>(targetObject?.EmailAddresses ?? "[]") ?? new HashSet<string>(), EmailAddresses);
        }

        /// <summary>
        /// Rebuilds the complete EmailAddresses list from targetObject so that exactly one entry
        /// carries the uppercase "SMTP:" prefix, which marks the primary address. The list is then
        /// queued as a replacement value.
        /// </summary>
        public void ChangePrimarySMTPAddress(string smtpAddress)
        {
            cmdlet = "Set-Mailbox";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Mailbox:PrimarySmtpAddress".ToLower(), targetObject?.PrimarySmtpAddress, smtpAddress);

            // EmailAddresses is stored as a JSON array string. A null targetObject, a null string
            // or a null parse result gives an empty set, which leaves only the new primary
            // address.
            var emailAddresses = JsonConvert.DeserializeObject<HashSet<string>>(targetObject?.EmailAddresses ?? "[]") ?? new HashSet<string>();
            var updateEmaildAddresses = new HashSet<string>();
            foreach (var emailAddress in emailAddresses)
            {
                if (emailAddress.Contains("SMTP:"))
                {
                    if (!emailAddress.Contains(smtpAddress))
                    {
                        // Split(':')[1] keeps the text between the first and second colon,
                        // trimmed, which is the bare address when there is only one colon.
                        updateEmaildAddresses.Add("smtp:" + emailAddress.Split(':')[1].Trim());
                    }
                }
                else if ((emailAddress.Contains("smtp:")))
                {
                    if (!emailAddress.Contains(smtpAddress))
                    {
                        updateEmaildAddresses.Add(emailAddress);
                    }
                }
                else updateEmaildAddresses.Add(emailAddress);
            }
            // Added after the loop, so the new address becomes primary whether or not it was in
            // the list before.
            updateEmaildAddresses.Add("SMTP:" + smtpAddress);
            GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "EmailAddresses", updateEmaildAddresses);
        }
        /// <summary>
        /// The duration is a tick count, which UpdateLitigationHold turns into a TimeSpan.
        /// </summary>
        public void EnableLitigationHold(long LitigationHoldDuration)
        {
            UpdateLitigationHold(true, LitigationHoldDuration);
        }
        public void DisableLitigationHold()
        {
            UpdateLitigationHold(false);
        }
        /// <summary>
        /// Queues LitigationHoldEnabled on Set-Mailbox and records old and new values for both the
        /// hold state and the duration. The duration is recorded even when disabling, where it
        /// stays at the default of -1.
        /// </summary>
        public void UpdateLitigationHold(bool status, long LitigationHoldDuration = -1)
        {
            cmdlet = "Set-Mailbox";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "LitigationHoldEnabled", status);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Mailbox:LitigationHoldEnabled".ToLower(), targetObject?.LitigationHoldEnabled, status);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Mailbox:LitigationHoldDuration".ToLower(), targetObject?.LitigationHoldDuration, LitigationHoldDuration);
            // A duration is sent only when enabling. -1 means no limit and is sent as "Unlimited".
            // Any other value is read as ticks, so 864000000000 becomes a TimeSpan of one day.
            if (status)
            {
                if (LitigationHoldDuration == -1)
                {
                    GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "LitigationHoldDuration", "Unlimited");
                }
                else
                {
                    GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "LitigationHoldDuration", TimeSpan.FromTicks(LitigationHoldDuration));
                }
            }
        }

        /// <summary>
        /// The long is passed on unchanged. How it is sent is left to UpdateProperties and its
        /// helper.
        /// </summary>
        public void SetAuditLogAgeLimit(long auditLogAgeLimit)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:AuditLogAgeLimit".ToLower(), auditLogAgeLimit);
            UpdateProperties(propertiesToBeUpdated);
        }

        public void SetRetainDeletedItemsFor(long retainDeletedItems)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:RetainDeletedItemsFor".ToLower(), retainDeletedItems);
            UpdateProperties(propertiesToBeUpdated);
        }

        public void EnableRetentionHold(DateTime StartDate, DateTime EndDate)
        {
            UpdateRetentionHold(true, StartDate, EndDate);
        }
        public void DisableRetentionHold()
        {
            UpdateRetentionHold(false);
        }
        /// <summary>
        /// Unlike the neighbouring setters, this adds to the current propertiesToBeUpdated instead
        /// of a new map, so whatever is already in it is passed to UpdateProperties as well. When
        /// disabling, the dates stay null, so the start and end keys are still sent, with null
        /// values.
        /// </summary>
        public void UpdateRetentionHold(bool status, DateTime? StartDate = null, DateTime? EndDate = null)
        {
            propertiesToBeUpdated.Add("O365.Mailbox:RetentionHoldEnabled".ToLower(), status);
            propertiesToBeUpdated.Add("O365.Mailbox:StartDateForRetentionHold".ToLower(), StartDate);
            propertiesToBeUpdated.Add("O365.Mailbox:EndDateForRetentionHold".ToLower(), EndDate);
            UpdateProperties(propertiesToBeUpdated);
        }

        public void EnableSingleItemRecovery()
        {
            UpdateSingleItemRecovery(true);
        }
        public void DisableSingleItemRecovery()
        {
            UpdateSingleItemRecovery(false);
        }
        private void UpdateSingleItemRecovery(bool status)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:SingleItemRecoveryEnabled".ToLower(), status);
            UpdateProperties(propertiesToBeUpdated);
        }

        /// <summary>
        /// Each conversion sends a RecipientTypeDetails value under the Type key through
        /// UpdateProperties.
        /// </summary>
        public void ConvertToSharedMailbox()
        {
            UpdateRecipientType((long)RecipientTypeDetails.SharedMailbox);
        }
        public void ConvertToUserMailbox()
        {
            UpdateRecipientType((long)RecipientTypeDetails.UserMailbox);
        }
        public void ConvertToRoomMailbox()
        {
            UpdateRecipientType((long)RecipientTypeDetails.RoomMailbox);
        }
        public void ConvertToEquipmentMailbox()
        {
            UpdateRecipientType((long)RecipientTypeDetails.EquipmentMailbox);
        }
        /// <summary>
        /// Accepts any long; nothing here checks that it is one of the RecipientTypeDetails values.
        /// </summary>
        public void UpdateRecipientType(long Type)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:Type".ToLower(), Type);
            UpdateProperties(propertiesToBeUpdated);
        }

        /// <summary>
        /// A negative capacity is sent as null. In the change record, both the old and the new
        /// value are shown as "null" when they are negative. Example: -1 sends
        /// ResourceCapacity=null and records the new value as "null".
        /// </summary>
        public void SetResourceCapacity(int resourcecapacity)
        {
            cmdlet = "Set-Mailbox";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "ResourceCapacity", resourcecapacity < 0 ? null : resourcecapacity);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Mailbox:ResourceCapacity".ToLower(), targetObject?.ResourceCapacity, resourcecapacity, targetObject?.ResourceCapacity < 0 ? "null" : targetObject?.ResourceCapacity, resourcecapacity < 0 ? "null" : resourcecapacity);
        }

        /// <summary>
        /// The limit is taken as a string and handed to UpdateProperties unchanged.
        /// </summary>
        public void SetRecipientLimit(string recipientLimit)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:RecipientLimits".ToLower(), recipientLimit);
            UpdateProperties(propertiesToBeUpdated);
        }

        public void HideMailbox()
        {
            UpdateHiddenFromAddressList(true);
        }
        public void UnhideMailbox()
        {
            UpdateHiddenFromAddressList(false);
        }
        /// <summary>
        /// Hiding sets HiddenFromAddressListsEnabled to true, and unhiding sets it to false.
        /// </summary>
        private void UpdateHiddenFromAddressList(bool status)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:HiddenFromAddressListsEnabled".ToLower(), status);
            UpdateProperties(propertiesToBeUpdated);
        }

        /// <summary>
        /// Both sizes are always sent together, so this method can't change only one of them.
        /// </summary>
        public void UpdateMessagesize(long maxSendSize, long maxReceiveSize)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:MaxSendSize".ToLower(), maxSendSize);
            propertiesToBeUpdated.Add("O365.Mailbox:MaxReceiveSize".ToLower(), maxReceiveSize);
            UpdateProperties(propertiesToBeUpdated);
        }
        /// <summary>
        /// All fifteen attributes go into the map on every call, null arguments included, so each
        /// call touches every custom attribute key.
        /// </summary>
        public void AddCustomAttributes(string CustomAttribute1, string CustomAttribute2, string CustomAttribute3, string CustomAttribute4, string CustomAttribute5, string CustomAttribute6, string CustomAttribute7, string CustomAttribute8, string CustomAttribute9, string CustomAttribute10, string CustomAttribute11, string CustomAttribute12, string CustomAttribute13, string CustomAttribute14, string CustomAttribute15)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:CustomAttribute1".ToLower(), CustomAttribute1);
            propertiesToBeUpdated.Add("O365.Mailbox:CustomAttribute2".ToLower(), CustomAttribute2);
            propertiesToBeUpdated.Add("O365.Mailbox:CustomAttribute3".ToLower(), CustomAttribute3);
            propertiesToBeUpdated.Add("O365.Mailbox:CustomAttribute4".ToLower(), CustomAttribute4);
            propertiesToBeUpdated.Add("O365.Mailbox:CustomAttribute5".ToLower(), CustomAttribute5);
            propertiesToBeUpdated.Add("O365.Mailbox:CustomAttribute6".ToLower(), CustomAttribute6);
            propertiesToBeUpdated.Add("O365.Mailbox:CustomAttribute7".ToLower(), CustomAttribute7);
            propertiesToBeUpdated.Add("O365.Mailbox:CustomAttribute8".ToLower(), CustomAttribute8);
            propertiesToBeUpdated.Add("O365.Mailbox:CustomAttribute9".ToLower(), CustomAttribute9);
            propertiesToBeUpdated.Add("O365.Mailbox:CustomAttribute10".ToLower(), CustomAttribute10);
            propertiesToBeUpdated.Add("O365.Mailbox:CustomAttribute11".ToLower(), CustomAttribute11);
            propertiesToBeUpdated.Add("O365.Mailbox:CustomAttribute12".ToLower(), CustomAttribute12);
            propertiesToBeUpdated.Add("O365.Mailbox:CustomAttribute13".ToLower(), CustomAttribute13);
            propertiesToBeUpdated.Add("O365.Mailbox:CustomAttribute14".ToLower(), CustomAttribute14);
            propertiesToBeUpdated.Add("O365.Mailbox:CustomAttribute15".ToLower(), CustomAttribute15);
            UpdateProperties(propertiesToBeUpdated);
        }

        /// <summary>
        /// Trim removes surrounding whitespace from the name. A null policyName throws
        /// NullReferenceException before anything is queued, and the four policy setters below
        /// follow the same pattern.
        /// </summary>
        public void SetSharingPolicy(string policyName)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:SharingPolicy".ToLower(), policyName.Trim());
            UpdateProperties(propertiesToBeUpdated);
        }
        public void SetRetentionPolicy(string policyName)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:RetentionPolicy".ToLower(), policyName.Trim());
            UpdateProperties(propertiesToBeUpdated);
        }
        public void SetRoleAssignmentPolicy(string policyName)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:RoleAssignmentPolicy".ToLower(), policyName.Trim());
            UpdateProperties(propertiesToBeUpdated);
        }
        public void SetDataEncryptionPolicy(string policyName)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:DataEncryptionPolicy".ToLower(), policyName.Trim());
            UpdateProperties(propertiesToBeUpdated);
        }
        public void SetAddressBookPolicy(string policyName)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:AddressBookPolicy".ToLower(), policyName.Trim());
            UpdateProperties(propertiesToBeUpdated);
        }

        /// <summary>
        /// Enable-Mailbox is a separate cmdlet from Set-Mailbox, so Execute sends it as its own
        /// call even when Set-Mailbox changes are queued in the same batch. EnableMailbox queues
        /// the same cmdlet name, so both sets of parameters would go to cmdletprop's single
        /// Enable-Mailbox entry.
        /// </summary>
        public void EnableMailBoxArchive()
        {
            cmdlet = "Enable-Mailbox";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "Archive", true);
        }
        /// <summary>
        /// DisableMailbox queues the same cmdlet name with PermanentlyDisable. Calling both methods
        /// on one instance therefore puts Archive and PermanentlyDisable into cmdletprop's single
        /// Disable-Mailbox entry.
        /// </summary>
        public void DisableMailBoxArchive()
        {
            cmdlet = "Disable-Mailbox";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "Archive", true);
        }

        /// <summary>
        /// All three quota values are always sent together.
        /// </summary>
        public void UpdateMailboxQuota(long ProhibitSendQuota, long IssueWarningQuota, long ProhibitSendReceiveQuota)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:ProhibitSendQuota".ToLower(), ProhibitSendQuota);
            propertiesToBeUpdated.Add("O365.Mailbox:IssueWarningQuota".ToLower(), IssueWarningQuota);
            propertiesToBeUpdated.Add("O365.Mailbox:ProhibitSendReceiveQuota".ToLower(), ProhibitSendReceiveQuota);
            UpdateProperties(propertiesToBeUpdated);
        }

        public void UpdateRulesQuota(long RulesQuota)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:RulesQuota".ToLower(), RulesQuota);
            UpdateProperties(propertiesToBeUpdated);
        }

        public void EnableDatabaseQuotaDefaults()
        {
            ManageDatabaseQuotaDefaults(true);
        }
        public void DisableDatabaseQuotaDefaults()
        {
            ManageDatabaseQuotaDefaults(false);
        }
        /// <summary>
        /// Turns UseDatabaseQuotaDefaults on or off through UpdateProperties.
        /// </summary>
        private void ManageDatabaseQuotaDefaults(bool status)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:UseDatabaseQuotaDefaults".ToLower(), status);
            UpdateProperties(propertiesToBeUpdated);
        }

        public void EnableDatabaseRetentionDefaults()
        {
            ManageDatabaseRetentionDefaults(true);
        }
        public void DisableDatabaseRetentionDefaults()
        {
            ManageDatabaseRetentionDefaults(false);
        }
        private void ManageDatabaseRetentionDefaults(bool status)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:UseDatabaseRetentionDefaults".ToLower(), status);
            UpdateProperties(propertiesToBeUpdated);
        }

        /// <summary>
        /// Internal forwarding uses ForwardingAddress, and external forwarding uses
        /// ForwardingSmtpAddress. ManageEmailForwarding always sends both keys, so choosing one
        /// sends null for the other.
        /// </summary>
        public void EnableInternalEmailForwarding(string forwardingEmail, bool keepCopy)
        {
            ManageEmailForwarding(forwardingEmail: forwardingEmail, keepCopy: keepCopy);
        }
        public void EnableExternalEmailForwarding(string forwardingSmtpEmail, bool keepCopy)
        {
            ManageEmailForwarding(forwardingSmtpEmail: forwardingSmtpEmail, keepCopy: keepCopy);
        }
        public void DisableEmailForwarding()
        {
            ManageEmailForwarding();
        }
        /// <summary>
        /// Called with no arguments, as from DisableEmailForwarding, it sends both addresses as
        /// null and DeliverToMailboxAndForward as false.
        /// </summary>
        private void ManageEmailForwarding(string forwardingEmail = null, string forwardingSmtpEmail = null, bool keepCopy = false)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:ForwardingAddress".ToLower(), forwardingEmail);
            propertiesToBeUpdated.Add("O365.Mailbox:ForwardingSmtpAddress".ToLower(), forwardingSmtpEmail);
            propertiesToBeUpdated.Add("O365.Mailbox:DeliverToMailboxAndForward".ToLower(), keepCopy);
            UpdateProperties(propertiesToBeUpdated);
        }

        /// <summary>
        /// Adds entries to the existing accepted-senders value. ReplaceAcceptMessageFromSelected
        /// below overwrites the whole list through UpdateProperties instead.
        /// </summary>
        public void AcceptMessageOnlyFromSendersOrMembers(List<string> RecipientList)
        {
            AdjustExistingProperties("Add", new Dictionary<string, object> { { "O365.Mailbox:AcceptMessagesOnlyFromSendersOrMembers".ToLower(), RecipientList } });
        }

        public void RemoveAcceptMessageOnlyFromSendersOrMembers(List<string> RecipientList)
        {
            AdjustExistingProperties("Remove", new Dictionary<string, object> { { "O365.Mailbox:AcceptMessagesOnlyFromSendersOrMembers".ToLower(), RecipientList } });
        }

        /// <summary>
        /// Add and Remove edit the existing rejected-senders value in place.
        /// ReplaceBlockMessageFromSelected replaces it.
        /// </summary>
        public void RejectMessagesFromSendersOrMembers(List<string> RecipientList)
        {
            AdjustExistingProperties("Add", new Dictionary<string, object> { { "O365.Mailbox:RejectMessagesFromSendersOrMembers".ToLower(), RecipientList } });
        }

        public void RemoveRejectMessagesFromSendersOrMembers(List<string> RecipientList)
        {
            AdjustExistingProperties("Remove", new Dictionary<string, object> { { "O365.Mailbox:RejectMessagesFromSendersOrMembers".ToLower(), RecipientList } });
        }

        /// <summary>
        /// Sends the given list as the complete new value through UpdateProperties.
        /// </summary>
        public void ReplaceAcceptMessageFromSelected(List<string> acceptMembersOrDL)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:AcceptMessagesOnlyFromSendersOrMembers".ToLower(), acceptMembersOrDL);
            UpdateProperties(propertiesToBeUpdated);
        }
        public void ReplaceBlockMessageFromSelected(List<string> rejectMembersOrDL)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:RejectMessagesFromSendersOrMembers".ToLower(), rejectMembersOrDL);
            UpdateProperties(propertiesToBeUpdated);
        }
        public void EnableSendersAreAuthenticated()
        {
            ManageSendersAreAuthenticated(true);
        }
        public void DisableSendersAreAuthenticated()
        {
            ManageSendersAreAuthenticated(false);
        }
        /// <summary>
        /// Sets RequireSenderAuthenticationEnabled through UpdateProperties.
        /// </summary>
        private void ManageSendersAreAuthenticated(bool authenticatedState)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:RequireSenderAuthenticationEnabled".ToLower(), authenticatedState);
            UpdateProperties(propertiesToBeUpdated);
        }

        public void EnableMessageCopyForSendAs()
        {
            ManageMessageCopyForSendAs(true);
        }
        public void DisableMessageCopyForSentAs()
        {
            ManageMessageCopyForSendAs(false);
        }
        private void ManageMessageCopyForSendAs(bool status)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:MessageCopyForSentAsEnabled".ToLower(), status);
            UpdateProperties(propertiesToBeUpdated);
        }

        public void EnableMessageCopyForSendOnBehalf()
        {
            ManageMessageCopyForSendOnBehalf(true);
        }
        public void DisableMessageCopyForSendOnBehalf()
        {
            ManageMessageCopyForSendOnBehalf(false);
        }
        private void ManageMessageCopyForSendOnBehalf(bool status)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:MessageCopyForSendOnBehalfEnabled".ToLower(), status);
            UpdateProperties(propertiesToBeUpdated);
        }


        public void EnableMessageCopyForSMTPClientSubmission()
        {
            ManageMessageCopyForSMTPClientSubmission(true);
        }
        public void DisableMessageCopyForSMTPClientSubmission()
        {
            ManageMessageCopyForSMTPClientSubmission(false);
        }
        private void ManageMessageCopyForSMTPClientSubmission(bool status)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:MessageCopyForSMTPClientSubmissionEnabled".ToLower(), status);
            UpdateProperties(propertiesToBeUpdated);
        }

        public void EnableMessageTrackingReadStatus()
        {
            ManageMessageTrackingReadStatus(true);
        }
        public void DisableMessageTrackingReadStatus()
        {
            ManageMessageTrackingReadStatus(false);
        }
        private void ManageMessageTrackingReadStatus(bool status)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:MessageTrackingReadStatusEnabled".ToLower(), status);
            UpdateProperties(propertiesToBeUpdated);
        }

        public void SetMailTip(string mailTip)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:MailTip".ToLower(), mailTip);
            UpdateProperties(propertiesToBeUpdated);
        }

        /// <summary>
        /// The Add and Remove variants change the existing GrantSendOnBehalfTo value.
        /// UpdateSendOnBehalfPermission sends the list as the full replacement.
        /// </summary>
        public void AddSendOnBehalfPermission(List<string> UserList)
        {
            AdjustExistingProperties("Add", new Dictionary<string, object> { { "O365.Mailbox:GrantSendOnBehalfTo".ToLower(), UserList } });
        }

        public void RemoveSendOnBehalfPermission(List<string> UserList)
        {
            AdjustExistingProperties("Remove", new Dictionary<string, object> { { "O365.Mailbox:GrantSendOnBehalfTo".ToLower(), UserList } });
        }

        public void UpdateSendOnBehalfPermission(List<string> UserList)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:GrantSendOnBehalfTo".ToLower(), UserList);
            UpdateProperties(propertiesToBeUpdated);
        }

        /// <summary>
        /// The cmdlet parameter is AuditDisabled, so enabling passes false and disabling passes
        /// true. Set-OrganizationConfig applies to the tenant as a whole rather than to one
        /// mailbox.
        /// </summary>
        public void EnableOrgAudit()
        {
            ManageOrgAudit(false);
        }
        public void DisableOrgAudit()
        {
            ManageOrgAudit(true);
        }
        private void ManageOrgAudit(bool status)
        {
            cmdlet = "Set-OrganizationConfig";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "AuditDisabled", status);
        }

        public void EnableMailboxAudit()
        {
            ManageMailboxAudit(true);
        }
        public void DisableMailboxAudit()
        {
            ManageMailboxAudit(false);
        }
        private void ManageMailboxAudit(bool auditEnabled)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:AuditEnabled".ToLower(), auditEnabled);
            UpdateProperties(propertiesToBeUpdated);
        }
        /// <summary>
        /// The long is passed on unchanged. The Add and Remove variants here change the existing
        /// value through AdjustExistingProperties, while the Update variants below replace it
        /// through UpdateProperties.
        /// </summary>
        public void AddAuditDelegate(long auditDelegate)
        {
            AdjustExistingProperties("Add", new Dictionary<string, object> { { "O365.Mailbox:AuditDelegate".ToLower(), auditDelegate } });
        }
        public void RemoveAuditDelegate(long auditDelegate)
        {
            AdjustExistingProperties("Remove", new Dictionary<string, object> { { "O365.Mailbox:AuditDelegate".ToLower(), auditDelegate } });
        }
        public void AddAuditAdmin(long auditAdmin)
        {
            AdjustExistingProperties("Add", new Dictionary<string, object> { { "O365.Mailbox:AuditAdmin".ToLower(), auditAdmin } });
        }
        public void RemoveAuditAdmin(long auditAdmin)
        {
            AdjustExistingProperties("Remove", new Dictionary<string, object> { { "O365.Mailbox:AuditAdmin".ToLower(), auditAdmin } });
        }

        public void AddAuditOwner(long auditOwner)
        {
            AdjustExistingProperties("Add", new Dictionary<string, object> { { "O365.Mailbox:AuditOwner".ToLower(), auditOwner } });
        }

        public void RemoveAuditOwner(long auditOwner)
        {
            AdjustExistingProperties("Remove", new Dictionary<string, object> { { "O365.Mailbox:AuditOwner".ToLower(), auditOwner } });
        }

        public void UpdateAuditDelegate(long auditDelegate)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:AuditDelegate".ToLower(), auditDelegate);
            UpdateProperties(propertiesToBeUpdated);
        }
        public void UpdateAuditAdmin(long auditAdmin)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:AuditAdmin".ToLower(), auditAdmin);
            UpdateProperties(propertiesToBeUpdated);
        }

        public void UpdateAuditOwner(long auditOwner)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            propertiesToBeUpdated.Add("O365.Mailbox:AuditOwner".ToLower(), auditOwner);
            UpdateProperties(propertiesToBeUpdated);
        }

        public void EnableBypassForMailboxAudit()
        {
            ManageByPassForMailbox(true);
        }
        public void DisableBypassForMailboxAudit()
        {
            ManageByPassForMailbox(false);
        }
        /// <summary>
        /// Reads the current bypass state from the service before queuing, so the old value in the
        /// change record reflects the service rather than a possibly outdated targetObject. If that
        /// read fails or targetObject is null, targetObject is left as it was.
        /// </summary>
        public void ManageByPassForMailbox(bool status)
        {
            cmdlet = "Set-MailboxAuditBypassAssociation";
            var auditBypassInfo = this.GetAuditBypassEnabled();
            if (targetObject != null && auditBypassInfo != null) targetObject.AuditBypassEnabled = auditBypassInfo.AuditBypassEnabled;
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "AuditBypassEnabled", status);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Mailbox:AuditByPassEnabled".ToLower(), targetObject?.AuditBypassEnabled, status);
        }

        /// <summary>
        /// PermanentlyDisable is sent together with Confirm=false, so the call runs without a
        /// confirmation prompt.
        /// </summary>
        public void DisableMailbox()
        {
            cmdlet = "Disable-Mailbox";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "PermanentlyDisable", true);
            GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
        }

        public void EnableMailbox()
        {
            cmdlet = "Enable-Mailbox";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
        }

        /// <summary>
        /// Remove-Mailbox with PermanentlyDelete. SoftDeleteMailbox queues the same cmdlet name
        /// without it, so calling both on one instance merges their parameters into one call.
        /// </summary>
        public void DeleteMailbox()
        {
            cmdlet = "Remove-Mailbox";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "PermanentlyDelete", true);
            GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
        }
        /// <summary>
        /// Group mailboxes are removed through Remove-UnifiedGroup. Every other type uses
        /// Remove-Mailbox without PermanentlyDelete, and Confirm=false suppresses the prompt.
        /// </summary>
        public void SoftDeleteMailbox()
        {
            if ((RecipientTypeDetails)this.RecipientTypeDetail == RecipientTypeDetails.GroupMailbox) cmdlet = "Remove-UnifiedGroup";
            else cmdlet = "Remove-Mailbox";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "Confirm", false);
        }

        /// <summary>
        /// First looks up the soft-deleted mailbox to get its ExchangeGuid, which is sent as
        /// SoftDeletedObject. If the lookup fails, the parameter is queued with a null value.
        /// </summary>
        public void RecoverSoftDeletedMailbox()
        {
            var deletedMailBox = GetSoftDeletedMailbox();
            if ((RecipientTypeDetails)this.RecipientTypeDetail == RecipientTypeDetails.GroupMailbox)
            {
                cmdlet = "Undo-SoftDeletedUnifiedGroup";
                // For groups, ErrorAction is dropped from the shared requiredParam, so it is left
                // off every cmdlet in this batch.
                requiredParam.Remove("ErrorAction");
                GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "SoftDeletedObject", deletedMailBox?.ExchangeGuid);
            }
            else
            {
                cmdlet = "Undo-SoftDeletedMailbox";
                GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "SoftDeletedObject", deletedMailBox?.ExchangeGuid);
            }
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            // Identity is removed because SoftDeletedObject names the object. Since it is removed
            // from requiredParam, this affects every cmdlet that Execute runs from this instance.
            // GetSoftDeletedMailbox builds its own map from mailBoxUPN, so the removal doesn't
            // affect the lookup above.
            requiredParam.Remove("Identity");
        }

        public void AddExternalTags()
        {
            AddOrRemoveExternalTags(true);
        }

        public void RemoveExternalTags()
        {
            AddOrRemoveExternalTags(false);
        }

        /// <summary>
        /// Queues Set-ExternalInOutlook with Enabled. Execute strips ErrorAction from this cmdlet's
        /// parameters.
        /// </summary>
        private void AddOrRemoveExternalTags(bool status)
        {
            cmdlet = "Set-ExternalInOutlook";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "Enabled", status);
        }

        public void AddAllowListInExternalTags(List<string> userList)
        {
            AddOrRemoveAllowList(userList, "Add");
        }

        public void RemoveAllowListInExternalTags(List<string> userList)
        {
            AddOrRemoveAllowList(userList, "Remove");
        }
        private void AddOrRemoveAllowList(List<string> userList, string status)
        {
            cmdlet = "Set-ExternalInOutlook";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            Hashtable keyValuePair = new Hashtable();
            keyValuePair.Add(status, userList);
            GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "AllowList", keyValuePair);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Mailbox:AllowList".ToLower(),null, userList);
        }

        /// <summary>
        /// toUpdate must contain Identity, User and AccessRights, or the indexer throws
        /// KeyNotFoundException. propertiesToBeUpdated.Add throws ArgumentException if one of these
        /// keys is already present, as after an earlier call on the same instance. The change
        /// record passes toUpdate as both the old and the new value.
        /// </summary>
        public void AddFolderPermission(Dictionary<string, object> toUpdate)
        {
            cmdlet = "Add-MailboxFolderPermission";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            propertiesToBeUpdated.Add("Identity", toUpdate["Identity"]);
            propertiesToBeUpdated.Add("User", toUpdate["User"]);
            propertiesToBeUpdated.Add("AccessRights", toUpdate["AccessRights"]);
            propertiesToBeUpdated.Add("Confirm", false);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Mailbox:OutlookApps".ToLower(), toUpdate, toUpdate);
        }

        /// <summary>
        /// Same requirements as AddFolderPermission, except that AccessRights is neither read nor
        /// added.
        /// </summary>
        public void RemoveFolderPermission(Dictionary<string, object> toUpdate)
        {
            cmdlet = "Remove-MailboxFolderPermission";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            propertiesToBeUpdated.Add("Identity", toUpdate["Identity"]);
            propertiesToBeUpdated.Add("User", toUpdate["User"]);
            propertiesToBeUpdated.Add("Confirm", false);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Mailbox:OutlookApps".ToLower(), toUpdate, toUpdate);
        }

        /// <summary>
        /// Parameters go through requiredParam here: Identity is removed, every toUpdate entry is
        /// added, and an empty cmdletprop entry is created so that Execute's loop runs the cmdlet
        /// and merges requiredParam into it. Because requiredParam is shared, these entries also go
        /// with every other cmdlet in the batch. A toUpdate key that requiredParam already holds,
        /// such as ErrorAction, makes Add throw.
        /// </summary>
        public void AddPublicFolderPermission(Dictionary<string, object> toUpdate)
        {
            cmdlet = "Add-PublicFolderClientPermission";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            if (requiredParam.ContainsKey("Identity"))  requiredParam.Remove("Identity");
            foreach (var param in toUpdate) requiredParam.Add(param.Key, param.Value);
            if (!cmdletprop.ContainsKey(cmdlet)) cmdletprop.Add(cmdlet, new Dictionary<string, object>());
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Mailbox:OutlookApps".ToLower(), toUpdate, toUpdate);
        }

        /// <summary>
        /// Follows the same pattern as AddPublicFolderPermission. It then adds Confirm=false if it
        /// is missing and takes any AccessRights from toUpdate back out, so the removal call is
        /// sent without it.
        /// </summary>
        public void RemovePublicFolderPermission(Dictionary<string, object> toUpdate)
        {
            cmdlet = "Remove-PublicFolderClientPermission";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            if (requiredParam.ContainsKey("Identity")) requiredParam.Remove("Identity");
            foreach (var param in toUpdate) requiredParam.Add(param.Key, param.Value);
            if (!cmdletprop.ContainsKey(cmdlet)) cmdletprop.Add(cmdlet, new Dictionary<string, object>());
            if (requiredParam.NotContainsKey("Confirm")) requiredParam.Add("Confirm", false);
            if (requiredParam.ContainsKey("AccessRights")) requiredParam.Remove("AccessRights");
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Mailbox:OutlookApps".ToLower(), toUpdate, toUpdate);
        }

        /// <summary>
        /// Every toUpdate entry except Confirm becomes an Enable-App parameter.
        /// </summary>
        public void EnableOutlookApp(Dictionary<string, object> toUpdate)
        {
            cmdlet = "Enable-App";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            foreach (var param in toUpdate) if (param.Key != "Confirm") GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, param.Key, param.Value);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Mailbox:OutlookApps".ToLower(), toUpdate, toUpdate);
        }

        /// <summary>
        /// Every entry, Confirm included, goes to Disable-App. The Confirm=false added to the
        /// shared requiredParam reaches every cmdlet that Execute runs from this instance.
        /// </summary>
        public void DisableOutlookApp(Dictionary<string, object> toUpdate)
        {
            cmdlet = "Disable-App";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            foreach (var param in toUpdate) GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, param.Key, param.Value);
            if (requiredParam.NotContainsKey("Confirm")) requiredParam.Add("Confirm", false);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Mailbox:OutlookApps".ToLower(), toUpdate, toUpdate);
        }

        /// <summary>
        /// Reads the mailbox named by mailBoxUPN, inactive mailboxes included. SetRecipient adds
        /// the GroupMailbox or PublicFolder switch when RecipientTypeDetail calls for it. The first
        /// returned object is parsed, and Type is copied from RecipientTypeDetails. The local
        /// requiredParam hides the field, so the batch's shared parameters are left unchanged.
        /// </summary>
        public Mailbox Get()
        {
            int funcId = ManagementFunctionInfo.Get("MailBoxManagement.Get").functionId;
            try
            {
                var requiredParam = new Dictionary<string, object>();
                requiredParam.Add("Identity", mailBoxUPN);
                requiredParam.Add("IncludeInactiveMailbox", true);
                SetRecipient(requiredParam);
                var result = exchClient.Execute("Get-Mailbox", requiredParam);
                var mailBox = PowerShellDataParser.ProcessObject<Mailbox>(PropertyDescriptorCollectionCache.Get(typeof(Mailbox)), result[0]);
                mailBox.Type = mailBox.RecipientTypeDetails;
                // Execution status is reported under funcId with a channel tag: "graphapi" on
                // success, "restApi" for OutlookClientException, and "powershell" for anything
                // else. Both failure branches return null, which IsMailboxExists reads as absent.
                Utils.GeneralHelpers.updateCurrentExecutionStatus(true, funcId, null, "graphapi");
                return mailBox;
            }
            catch (OutlookClientException oex)
            {
                Utils.GeneralHelpers.updateCurrentExecutionStatus(false, funcId, oex, "restApi");
                return null;
            }
            catch (Exception ex)
            {
                Utils.GeneralHelpers.updateCurrentExecutionStatus(false, funcId, ex, "powershell");
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Parses the bypass association into a Mailbox so that its AuditBypassEnabled value can be
        /// read. Any failure is logged and yields null, which ManageByPassForMailbox treats as
        /// having no fresh value.
        /// </summary>
        public Mailbox GetAuditBypassEnabled()
        {
            try
            {
                var requiredParam = new Dictionary<string, object>();
                requiredParam.Add("Identity", mailBoxUPN);
                var result = exchClient.Execute("Get-MailboxAuditBypassAssociation", requiredParam);
                var mailBox = PowerShellDataParser.ProcessObject<Mailbox>(PropertyDescriptorCollectionCache.Get(typeof(Mailbox)), result[0]);
                return mailBox;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// True only when Get-Mailbox, filtered to SharedMailbox, returns the mailbox. A mailbox of
        /// another type with the same identity counts as absent.
        /// </summary>
        public bool IsSharedMailboxExists()
        {
            return GetSharedMailbox() != null;
        }
        /// <summary>
        /// Any failure in Get, not only a missing mailbox, makes this return false.
        /// </summary>
        public bool IsMailboxExists()
        {
            return Get() != null;
        }

        /// <summary>
        /// Returns the enum member name for the mailbox's RecipientTypeDetails, or null when Get
        /// fails. Enum.GetName also returns null for a value that has no named member.
        /// </summary>
        public string GetRecipientTypeDetails()
        {
            var mailBox = Get();
            if (mailBox != null)
            {
                return Enum.GetName(typeof(RecipientTypeDetails), mailBox.RecipientTypeDetails);
            }
            return null;
        }

        /// <summary>
        /// Same lookup as Get, but with SoftDeletedMailbox instead of IncludeInactiveMailbox and
        /// without execution-status reporting. Failures are logged and return null.
        /// </summary>
        public Mailbox GetSoftDeletedMailbox()
        {
            try
            {
                var requiredParam = new Dictionary<string, object>();
                requiredParam.Add("Identity", mailBoxUPN);
                requiredParam.Add("SoftDeletedMailbox", true);
                SetRecipient(requiredParam);
                var result = exchClient.Execute("Get-Mailbox", requiredParam);
                var mailBox = PowerShellDataParser.ProcessObject<Mailbox>(PropertyDescriptorCollectionCache.Get(typeof(Mailbox)), result[0]);
                return mailBox;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }
        /// <summary>
        /// Lists every mailbox in the tenant with ResultSize unlimited. No Identity is sent and
        /// SetRecipient isn't called, so this instance's mailbox settings don't affect the query.
        /// </summary>
        public List<Mailbox> GetMailbox()
        {
            try
            {
                var requiredParam = new Dictionary<string, object>();
                requiredParam.Add("ResultSize", "unlimited");
                var result = exchClient.Execute("Get-Mailbox", requiredParam);
                var mailBoxList = PowerShellDataParser.ProcessObjects<Mailbox>(PropertyDescriptorCollectionCache.Get(typeof(Mailbox)), result);
                return mailBoxList;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        public Mailbox GetSharedMailbox()
        {
            try
            {
                var requiredParam = new Dictionary<string, object>();
                requiredParam.Add("Identity", mailBoxUPN);
                requiredParam.Add("RecipientTypeDetails", "SharedMailbox");
                var result = exchClient.Execute("Get-Mailbox", requiredParam);
                var mailBox = PowerShellDataParser.ProcessObject<Mailbox>(PropertyDescriptorCollectionCache.Get(typeof(Mailbox)), result[0]);
                return mailBox;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }
        
        /// <summary>
        /// Group mailboxes come from a separate Get-Mailbox call with the GroupMailbox switch.
        /// GetAllMailbox joins this list with GetMailbox's list.
        /// </summary>
        public List<Mailbox> GetGroupMailbox()
        {
            try
            {
                var requiredParam = new Dictionary<string, object>();
                requiredParam.Add("ResultSize", "unlimited");
                requiredParam.Add("GroupMailbox", true);
                var result = exchClient.Execute("Get-Mailbox", requiredParam);
                var mailBoxList = PowerShellDataParser.ProcessObjects<Mailbox>(PropertyDescriptorCollectionCache.Get(typeof(Mailbox)), result);
                return mailBoxList;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// A failed query contributes an empty list instead of failing the whole call, so the
        /// result may hold only one of the two sets.
        /// </summary>
        public List<Mailbox> GetAllMailbox()
        {
            List<Mailbox> mailboxList = new List<Mailbox>();
            mailboxList.AddRange(GetMailbox() ?? new List<Mailbox>());
            mailboxList.AddRange(GetGroupMailbox() ?? new List<Mailbox>());
            return mailboxList;
        }
        
        /// <summary>
        /// Adds the GroupMailbox or PublicFolder switch according to RecipientTypeDetail. The
        /// ContainsKey checks keep a repeated call on the same map from throwing on these keys.
        /// </summary>
        public void SetRecipient(Dictionary<string, object> param)
        {
            switch ((RecipientTypeDetails)this.RecipientTypeDetail)
            {
                case RecipientTypeDetails.GroupMailbox:
                    if (!param.ContainsKey("GroupMailbox")) param.Add("GroupMailbox", true);
                    break;
                case RecipientTypeDetails.PublicFolderMailbox:
                    if (!param.ContainsKey("PublicFolder")) param.Add("PublicFolder", true);
                    break;
                default:
                    break;
            }
            // InactiveMailbox is added only when the last queued cmdlet is Set-Mailbox and
            // targetObject is inactive. It has no ContainsKey check, so a map that already holds
            // the key makes Add throw.
            if (cmdlet == "Set-Mailbox" && this.targetObject != null && this.targetObject.IsInactiveMailbox) param.Add("InactiveMailbox", true);
        }
        /// <summary>
        /// Runs each queued cmdlet once, in the order in which cmdletprop enumerates its keys. It
        /// returns true only if no cmdlet was skipped or failed, and one failure doesn't stop the
        /// remaining cmdlets.
        /// </summary>
        public bool Execute()
        {
            // This reads the cmdlet field, the last cmdlet queued, before the loop variable of the
            // same name hides it. Recipient switches are added to the shared requiredParam only
            // when that last cmdlet is one of these three.
            if ((cmdlet == "Set-Mailbox") || (cmdlet == "Remove-Mailbox") || cmdlet == "Undo-SoftDeletedMailbox")
                SetRecipient(requiredParam);
            bool status = true;
            foreach (var cmdlet in cmdletprop.Keys)
            {
                // A cmdlet whose sequence ids aren't allowed by the tenant's management mode is
                // skipped and counted as a failure. A cmdlet with no entry in cmdletSequenceIdLink
                // skips this check.
                if (cmdletSequenceIdLink.ContainsKey(cmdlet) && !Utils.GeneralHelpers.IsManagementModeEnabled(tenantId, cmdletSequenceIdLink[cmdlet]))
                {
                    status = false;
                    continue;
                }
                // Merges the shared parameters into this cmdlet's map. This is why additions to
                // and removals from requiredParam made by earlier setters affect every call.
                cmdletprop[cmdlet].Add(requiredParam);
                // Set-ExternalInOutlook is sent without ErrorAction, even though requiredParam
                // carries it.
                if (cmdlet == "Set-ExternalInOutlook") cmdletprop[cmdlet].Remove("ErrorAction");
                try
                {
                    var result = exchClient.Execute(cmdlet, cmdletprop[cmdlet]);
                    // Success is reported against this cmdlet's sequence ids immediately after the
                    // call returns.
                    ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(cmdletSequenceIdLink[cmdlet]);
                    // For a creation, the first returned object is parsed. Its DisplayName, Name
                    // and PrimarySmtpAddress are recorded as new values, and its address and
                    // recipient type are published through outputParams.
                    if (cmdlet == "New-Mailbox")
                    {
                        var mailBox = PowerShellDataParser.ProcessObject<Mailbox>(PropertyDescriptorCollectionCache.Get(typeof(Mailbox)), result[0]);
                        var outputData = new Dictionary<string, object>();
                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Mailbox:DisplayName".ToLower(),null, mailBox.DisplayName);
                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Mailbox:Name".ToLower(), null, mailBox.Name);
                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Mailbox:PrimarySmtpAddress".ToLower(), null, mailBox.PrimarySmtpAddress);
                        outputData.Add("O365.Mailbox:PrimarySmtpAddress".ToLower(), mailBox.PrimarySmtpAddress);
                        outputData.Add("O365.Mailbox:RecipientTypeDetails".ToLower(), mailBox.RecipientTypeDetails);
                        ManagementTaskContext.GetCurrentContext()?.SetOutputParamValue(outputData, outputParams);
                    }
                }
                catch (OutlookClientException e)
                {
                    // The error is recorded against the cmdlet's sequence ids with a channel tag,
                    // and the loop moves on to the next cmdlet.
                    status = false;
                    Utils.GeneralHelpers.UpdateExectutionError(e, cmdletSequenceIdLink[cmdlet], "restApi");
                }
                catch (Exception e)
                {
                    status = false;
                    Utils.GeneralHelpers.UpdateExectutionError(e, cmdletSequenceIdLink[cmdlet], "powershell");
                }
            }
            // The client is disposed once the loop ends, whatever the outcome, so Execute ends
            // this instance's use of exchClient.
            exchClient.Dispose();
            return status;
        }
    }
}
