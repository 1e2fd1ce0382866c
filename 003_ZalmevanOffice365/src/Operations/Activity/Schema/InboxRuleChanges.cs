/*
 * Turns an Exchange admin audit record that changes an inbox rule into a flat, queryable row and
 * stores it. Transform is the entry point: it copies the shared audit fields from the
 * ExchangeAdmin source, then walks the source's Name/Value parameter list. For each parameter it
 * writes the value into the IInboxRule property of the same name by reflection, and ORs a bit into
 * whichever condition, exception or action mask lists that name. Afterwards it derives forward
 * bits and an external-forward flag from the three forwarding address lists, inserts the row and
 * marks the source as inserted. Any exception inside the try is logged and stops the insert.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange.Data;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    /// <summary>
    /// Inherits the common audit fields from AuditRecord; the IInboxRule properties are the only
    /// ones Transform sets from rule parameters.
    /// </summary>
    public class InboxRuleChanges : AuditRecord, IInboxRule
    {
        public virtual string ModifiedObjectResolvedName { get; set; }
        
        public virtual List<object> Parameters { get; set; }
        /// <summary>
        /// Transform copies only the serialized T_ forms from the source; the Parameters and
        /// ModifiedProperties lists keep whatever they held before.
        /// </summary>
        public virtual string T_Parameters { get; set; }
        public virtual List<object> ModifiedProperties { get; set; }
        public virtual string T_ModifiedProperties { get; set; }
        public virtual bool ExternalAccess { get; set; }
        public virtual string OriginatingServer { get; set; }
        public virtual string OrganizationName { get; set; }
        public virtual string SessionId { get; set; }
        public virtual string AppId { get; set; }
        public virtual string ClientAppId { get; set; }
        public virtual string originalObjectId { get; set; }
        #region parameters


        #region custom

        public virtual string Mailbox { get; set; }

        /// <summary>
        /// Bit set of forwarding kinds found in the rule: 1 for ForwardTo, 2 for
        /// ForwardAsAttachmentTo and 4 for RedirectTo. A rule with ForwardTo and RedirectTo
        /// therefore stores 5.
        /// </summary>
        public virtual int inboxRuleForwardConfigurations { get; set; }
        /// <summary>
        /// Each of these three masks accumulates, by bitwise OR, the enum value whose member name
        /// equals the name of a parameter that was set.
        /// </summary>
        public virtual long inboxRuleConditionConfigurations { get; set; }
        public virtual long inboxRuleExceptionConfigurations { get; set; }
        public virtual long inboxRuleActionConfigurations { get; set; }

        #endregion

        public virtual string Identity { get; set; }
        public virtual string Name { get; set; }
        // Condition parameters
        public virtual string BodyContainsWords { get; set; }
        public virtual string ExceptIfBodyContainsWords { get; set; }
        public virtual string FlaggedForAction { get; set; }
        public virtual string ExceptIfFlaggedForAction { get; set; }
        public virtual string FromAddressContainsWords { get; set; }
        public virtual string ExceptIfFromAddressContainsWords { get; set; }
        public virtual string From { get; set; }
        public virtual string FromAddress { get; set; }
        public virtual string ExceptIfFrom { get; set; }
        public virtual bool HasAttachment { get; set; }
        public virtual bool ExceptIfHasAttachment { get; set; }
        public virtual string HasClassification { get; set; }
        public virtual string ExceptIfHasClassification { get; set; }
        public virtual string HeaderContainsWords { get; set; }
        public virtual string ExceptIfHeaderContainsWords { get; set; }
        public virtual string FromSubscription { get; set; }
        public virtual string ExceptIfFromSubscription { get; set; }
        public virtual string MessageTypeMatches { get; set; }
        public virtual string ExceptIfMessageTypeMatches { get; set; }
        public virtual bool MyNameInCcBox { get; set; }
        public virtual bool ExceptIfMyNameInCcBox { get; set; }
        public virtual bool MyNameInToBox { get; set; }
        public virtual bool ExceptIfMyNameInToBox { get; set; }
        public virtual bool MyNameInToOrCcBox { get; set; }
        public virtual bool ExceptIfMyNameInToOrCcBox { get; set; }
        public virtual bool MyNameNotInToBox { get; set; }
        public virtual bool ExceptIfMyNameNotInToBox { get; set; }
        public virtual string ReceivedAfterDate { get; set; }
        public virtual string ExceptIfReceivedAfterDate { get; set; }
        public virtual string ReceivedBeforeDate { get; set; }
        public virtual string ExceptIfReceivedBeforeDate { get; set; }
        public virtual string RecipientAddressContainsWords { get; set; }
        public virtual string ExceptIfRecipientAddressContainsWords { get; set; }
        public virtual bool SentOnlyToMe { get; set; }
        public virtual bool ExceptIfSentOnlyToMe { get; set; }
        public virtual string SentTo { get; set; }
        public virtual string ExceptIfSentTo { get; set; }
        public virtual string SubjectContainsWords { get; set; }
        public virtual string ExceptIfSubjectContainsWords { get; set; }
        public virtual string SubjectOrBodyContainsWords { get; set; }
        public virtual string ExceptIfSubjectOrBodyContainsWords { get; set; }
        public virtual string WithImportance { get; set; }
        public virtual string ExceptIfWithImportance { get; set; }
        public virtual string WithinSizeRangeMaximum { get; set; }
        public virtual string ExceptIfWithinSizeRangeMaximum { get; set; }
        public virtual string WithinSizeRangeMinimum { get; set; }
        public virtual string ExceptIfWithinSizeRangeMinimum { get; set; }
        public virtual string WithSensitivity { get; set; }
        public virtual string ExceptIfWithSensitivity { get; set; }
        // Action parameters
        public virtual string ApplyCategory { get; set; }
        public virtual string ApplySystemCategory { get; set; }
        public virtual string CopyToFolder { get; set; }
        public virtual bool DeleteMessage { get; set; }
        public virtual string DeleteSystemCategory { get; set; }
        public virtual string ForwardAsAttachmentTo { get; set; }   // external
        public virtual string ForwardTo { get; set; }   // external
        public virtual bool MarkAsRead { get; set; }
        public virtual string MarkImportance { get; set; }
        public virtual string MoveToFolder { get; set; }
        public virtual bool PinMessage { get; set; }
        public virtual string RedirectTo { get; set; } // external
        public virtual string SendTextMessageNotificationTo { get; set; }
        public virtual bool StopProcessingRules { get; set; }

        /// <summary>
        /// True when at least one forwarding address fails to match the tenant's accepted domains;
        /// once true, it stays true for the rest of Transform.
        /// </summary>
        public virtual bool isExternalForward { get; set; }
        
        public virtual string EventType { get; set; }

        public virtual bool Force { get; set; }
        public virtual bool AlwaysDeleteOutlookRulesBlob { get; set; }

        #endregion

        /// <summary>
        /// An object of another type, like a null obj, returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var that = obj as InboxRuleChanges;
            // A null or other-typed obj yields a null that, whose lifted TenantId never equals an
            // int. that.Id is therefore read only once that is known to be non-null.
            if (that?.TenantId == TenantId && that.Id == Id)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the joined TenantId|Id string, the same pair Equals compares, so equal rows
            // share a hash.
            return (String.Join("|", new List<object>() {TenantId, Id}).GetHashCode());
        }
        /// <summary>
        /// Expects a non-null source. Copying Id and TenantId gives this row the same identity as
        /// the source under Equals. These copies run outside the try, so a failure there reaches
        /// the caller instead of being logged.
        /// </summary>
        public virtual void Transform(ExchangeAdmin exchangeAdmin)
        {
            Id = exchangeAdmin.Id;
            TenantId = exchangeAdmin.TenantId;
            UserGuid = exchangeAdmin.UserGuid;
            RecordType = exchangeAdmin.RecordType;
            WorkloadId = exchangeAdmin.WorkloadId;
            CategoryId = exchangeAdmin.CategoryId;
            OperationId = exchangeAdmin.OperationId;
            CreationTime = exchangeAdmin.CreationTime;
            LocalTime = exchangeAdmin.LocalTime;
            Operation = exchangeAdmin.Operation;
            OrganizationId = exchangeAdmin.OrganizationId;
            UserType = exchangeAdmin.UserType;
            UserKey = exchangeAdmin.UserKey;
            Workload = exchangeAdmin.Workload;
            ResultStatus = exchangeAdmin.ResultStatus;
            ResultStatusId = exchangeAdmin.ResultStatusId;
            UserId = exchangeAdmin.UserId;
            ClientIp = exchangeAdmin.ClientIp;
            Details = exchangeAdmin.Details;
            Version = exchangeAdmin.Version;
            OperationInfo = exchangeAdmin.OperationInfo;
            IsTruncated = exchangeAdmin.IsTruncated;
            ModifiedObjectResolvedName = exchangeAdmin.ModifiedObjectResolvedName;
            T_Parameters = exchangeAdmin.T_Parameters;
            T_ModifiedProperties = exchangeAdmin.T_ModifiedProperties;
            ExternalAccess = exchangeAdmin.ExternalAccess;
            OriginatingServer = exchangeAdmin.OriginatingServer;
            OrganizationName = exchangeAdmin.OrganizationName;
            SessionId = exchangeAdmin.SessionId;
            AppId = exchangeAdmin.AppId;
            ClientAppId = exchangeAdmin.ClientAppId;
            originalObjectId = exchangeAdmin.originalObjectId;
            EventType = exchangeAdmin.EventType;

            try
            {
                // Type.GetProperties on an interface returns only the properties that interface
                // itself declares. Parameters whose names match other members of this class are
                // ignored.
                var myClassProperties = typeof(IInboxRule).GetProperties();

                // Round-trips the parameters through JSON to get plain dictionaries, so each entry
                // must carry Name and Value keys; a missing key throws into the catch. If
                // Parameters is null, parameters is null and the foreach below throws, so nothing
                // is inserted.
                List<Dictionary<string, object>> parameters = exchangeAdmin.Parameters
                    ?.ToJsonString().DeserializeFromJson<List<Dictionary<string, object>>>(true);
                
                foreach(var par in parameters)
                {
                    foreach(var prop in myClassProperties)
                    {
                        // Names are compared with exact, case-sensitive equality, so a parameter
                        // name that differs only in case sets nothing.
                        if(prop.Name == par["Name"].ToString())
                        {
                            // Convert.ChangeType coerces the JSON value to the property's type,
                            // such as a long into an int or the string True into a bool. A value
                            // that cannot be converted throws and abandons the whole row.
                            prop.SetValue(this, Convert.ChangeType(par["Value"], prop.PropertyType));

                            // The checks run in order, so a name listed in the condition enum
                            // never reaches the exception or action masks. A name found in none of
                            // them is only logged, and its value is still kept.
                            if (Enum.IsDefined(typeof(InboxRuleConditionConfigurations), prop.Name))
                                inboxRuleConditionConfigurations = inboxRuleConditionConfigurations |
                                                                   EnumUtil.longEnumParser<InboxRuleConditionConfigurations>(prop.Name);
                            else if (Enum.IsDefined(typeof(InboxRuleExceptionConfigurations), prop.Name))
                                inboxRuleExceptionConfigurations = inboxRuleExceptionConfigurations |
                                                                   EnumUtil.longEnumParser<InboxRuleExceptionConfigurations>(prop.Name);
                            else if (Enum.IsDefined(typeof(InboxRuleActionConfigurations), prop.Name))
                                inboxRuleActionConfigurations = inboxRuleActionConfigurations |
                                                                EnumUtil.longEnumParser<InboxRuleActionConfigurations>(prop.Name);
                            else 
                                Log.Enabled($"New Parameter found in Inbox Rule Changes : {prop.Name}");

                            // Both Name and Identity write ObjectId, so whichever of the two comes
                            // later in the list decides its value.
                            if(par["Name"].ToString() == "Name")
                                ObjectId = par["Value"].ToString();
                            else if (par["Name"].ToString() == "Identity")
                                ObjectId = par["Value"].ToString();
                        }
                    }
                }
                
                // Each address list is split on semicolons without trimming, and every piece is
                // checked against the tenant's accepted domains in AcceptedDomainCache. A single
                // miss marks the rule as an external forward.
                if (ForwardTo is not null)
                {
                    inboxRuleForwardConfigurations |= 1;
                    foreach (var val in ForwardTo.Split(';'))
                        if (!AcceptedDomainCache.DoesMatchEmailId(TenantId, val))
                            isExternalForward = true;
                }
                if (RedirectTo is not null)
                {
                    inboxRuleForwardConfigurations |= 4;
                    // Once an earlier list has found an external address, the remaining lists
                    // still set their bit but skip the domain lookups.
                    if (!isExternalForward)
                        foreach (var val in RedirectTo.Split(';'))
                            if (!AcceptedDomainCache.DoesMatchEmailId(TenantId, val))
                                isExternalForward = true;
                }
                if (ForwardAsAttachmentTo is not null)
                {
                    inboxRuleForwardConfigurations |= 2;
                    if (!isExternalForward)
                        foreach (var val in ForwardAsAttachmentTo.Split(';'))
                            if (!AcceptedDomainCache.DoesMatchEmailId(TenantId, val))
                                isExternalForward = true;
                }

                // Insert runs only after every field, mask and flag is final. isInserted is set
                // only if Insert returns without throwing, so a failed insert leaves it unchanged.
                DBService.Insert(this, false);
                exchangeAdmin.isInserted = true;
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so Transform returns normally with the
                // row possibly half filled and not stored.
                Log.Exception(ex);
            }
        }
    }
}
