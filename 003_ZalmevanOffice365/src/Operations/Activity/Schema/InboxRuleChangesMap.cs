/*
 * Maps the InboxRuleChanges audit entity to its own table through NHibernate's by-code mapping, as
 * a joined subclass whose rows share a composite TenantId/Id key with the parent entity's table.
 * The constructor only records configuration. It names the table from the static tableName, sets
 * up the key that links each subclass row to its base row, and then declares one column per
 * property. General audit fields come first, then the inbox-rule condition, exception and action
 * fields, most of them strings widened to length 4001.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using System;
using System.Linq.Expressions;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    /// <summary>
    /// As a joined subclass, the base entity's columns stay in the parent table and the fields
    /// declared here live in a separate table. Loading an InboxRuleChanges therefore joins the two
    /// tables on the key columns.
    /// </summary>
    public class InboxRuleChangesMap : JoinedSubclassMapping<InboxRuleChanges>
    {
        public InboxRuleChangesMap()
        {
            // Static field initializers run before any instance constructor, so tableName already
            // holds its computed value when this line executes.
            Table(tableName);

            // Configure the base entity's key mapping
            this.Key(k => {
                // Explicitly specify both columns that make up the composite key
                k.Columns(c => c.Name("TenantId"), c => c.Name("Id"));

                // Configure standard key options
                k.NotNullable(true);
                // This emits an ON DELETE CASCADE on the foreign key, so the database removes the
                // subclass row whenever its parent row is deleted, including deletes made outside
                // NHibernate.
                k.OnDelete(OnDeleteAction.Cascade);
                // Each base row can have at most one InboxRuleChanges row, which keeps the
                // relationship one-to-one.
                k.Unique(true);
                k.Update(true);
            });

            // No column names are given from here on, so each column takes the property's name
            // exactly as written, including lower-case names such as originalObjectId.
            Property<Guid>(x => x.UserGuid);
            Property<int>(x => x.RecordType);
            Property<int>(x => x.WorkloadId);
            Property<int>(x => x.CategoryId);
            Property<int>(x => x.OperationId);
            Property<DateTime>(x => x.CreationTime);
            Property<DateTime>(x => x.LocalTime);
            // String properties declared without Length, such as Operation, UserKey and Details,
            // get NHibernate's default string length when the schema is generated.
            Property<string>(x => x.Operation);
            Property<Guid>(x => x.OrganizationId);
            Property<int>(x => x.UserType);
            Property<string>(x => x.UserKey);
            Property<string>(x => x.Workload);
            Property<string>(x => x.ResultStatus);
            Property<int>(x => x.ResultStatusId);
            Property<string>(x => x.ObjectId);
            Property<string>(x => x.UserId);
            Property<string>(x => x.ClientIp);
            Property<string>(x => x.Details);
            Property<int>(x => x.Version);
            Property<string>(x => x.OperationInfo);
            Property<bool>(x => x.IsTruncated);
            // A length of 4001 is one above the 4000-character limit of a bounded nvarchar. On
            // dialects with that limit, such as SQL Server's, it makes NHibernate choose an
            // unbounded text type instead, so long rule values are not capped at 4000.
            Property<string>(x => x.ModifiedObjectResolvedName, mapping => { mapping.Length(4001); });
            Property<string>(x => x.T_Parameters, mapping => { mapping.Length(4001); });
            Property<string>(x => x.T_ModifiedProperties, mapping => { mapping.Length(4001); });
            Property<bool>(x => x.ExternalAccess);
            Property<string>(x => x.OriginatingServer, mapping => { mapping.Length(4001); });
            Property<string>(x => x.OrganizationName, mapping => { mapping.Length(4001); });
            Property<string>(x => x.SessionId, mapping => { mapping.Length(4001); });
            Property<string>(x => x.AppId, mapping => { mapping.Length(4001); });
            Property<string>(x => x.ClientAppId, mapping => { mapping.Length(4001); });
            Property<string>(x => x.originalObjectId, mapping => { mapping.Length(4001); });
            Property<string>(x => x.Identity, mapping => { mapping.Length(4001); });
            Property<string>(x => x.Name, mapping => { mapping.Length(4001); });
            Property<string>(x => x.BodyContainsWords, mapping => { mapping.Length(4001); });
            Property<string>(x => x.ExceptIfBodyContainsWords, mapping => { mapping.Length(4001); });
            Property<string>(x => x.FlaggedForAction, mapping => { mapping.Length(4001); });
            Property<string>(x => x.ExceptIfFlaggedForAction, mapping => { mapping.Length(4001); });
            Property<string>(x => x.FromAddressContainsWords, mapping => { mapping.Length(4001); });
            Property<string>(x => x.ExceptIfFromAddressContainsWords, mapping => { mapping.Length(4001); });
            Property<string>(x => x.FromAddress, mapping => { mapping.Length(4001); });
            Property<string>(x => x.ExceptIfFrom, mapping => { mapping.Length(4001); });
            // The condition fields below come in pairs, a plain condition and its ExceptIf
            // counterpart, and each pair is mapped with the same type and length.
            Property<bool>(x => x.HasAttachment);
            Property<bool>(x => x.ExceptIfHasAttachment);
            Property<string>(x => x.HasClassification, mapping => { mapping.Length(4001); });
            Property<string>(x => x.ExceptIfHasClassification, mapping => { mapping.Length(4001); });
            Property<string>(x => x.HeaderContainsWords, mapping => { mapping.Length(4001); });
            Property<string>(x => x.ExceptIfHeaderContainsWords, mapping => { mapping.Length(4001); });
            Property<string>(x => x.FromSubscription, mapping => { mapping.Length(4001); });
            Property<string>(x => x.ExceptIfFromSubscription, mapping => { mapping.Length(4001); });
            Property<string>(x => x.MessageTypeMatches, mapping => { mapping.Length(4001); });
            Property<string>(x => x.ExceptIfMessageTypeMatches, mapping => { mapping.Length(4001); });
            Property<bool>(x => x.MyNameInCcBox);
            Property<bool>(x => x.ExceptIfMyNameInCcBox);
            Property<bool>(x => x.MyNameInToBox);
            Property<bool>(x => x.ExceptIfMyNameInToBox);
            Property<bool>(x => x.MyNameInToOrCcBox);
            Property<bool>(x => x.ExceptIfMyNameInToOrCcBox);
            Property<bool>(x => x.MyNameNotInToBox);
            Property<bool>(x => x.ExceptIfMyNameNotInToBox);
            Property<string>(x => x.ReceivedAfterDate, mapping => { mapping.Length(4001); });
            Property<string>(x => x.ExceptIfReceivedAfterDate, mapping => { mapping.Length(4001); });
            Property<string>(x => x.ReceivedBeforeDate, mapping => { mapping.Length(4001); });
            Property<string>(x => x.ExceptIfReceivedBeforeDate, mapping => { mapping.Length(4001); });
            Property<string>(x => x.RecipientAddressContainsWords, mapping => { mapping.Length(4001); });
            Property<string>(x => x.ExceptIfRecipientAddressContainsWords, mapping => { mapping.Length(4001); });
            Property<bool>(x => x.SentOnlyToMe);
            Property<bool>(x => x.ExceptIfSentOnlyToMe);
            Property<string>(x => x.SentTo, mapping => { mapping.Length(4001); });
            Property<string>(x => x.ExceptIfSentTo, mapping => { mapping.Length(4001); });
            Property<string>(x => x.SubjectContainsWords, mapping => { mapping.Length(4001); });
            Property<string>(x => x.ExceptIfSubjectContainsWords, mapping => { mapping.Length(4001); });
            Property<string>(x => x.SubjectOrBodyContainsWords, mapping => { mapping.Length(4001); });
            Property<string>(x => x.ExceptIfSubjectOrBodyContainsWords, mapping => { mapping.Length(4001); });
            Property<string>(x => x.WithImportance, mapping => { mapping.Length(4001); });
            Property<string>(x => x.ExceptIfWithImportance, mapping => { mapping.Length(4001); });
            Property<string>(x => x.WithinSizeRangeMaximum, mapping => { mapping.Length(4001); });
            Property<string>(x => x.ExceptIfWithinSizeRangeMaximum, mapping => { mapping.Length(4001); });
            Property<string>(x => x.WithinSizeRangeMinimum, mapping => { mapping.Length(4001); });
            Property<string>(x => x.ExceptIfWithinSizeRangeMinimum, mapping => { mapping.Length(4001); });
            Property<string>(x => x.WithSensitivity, mapping => { mapping.Length(4001); });
            Property<string>(x => x.ExceptIfWithSensitivity, mapping => { mapping.Length(4001); });
            // The action fields start here, mixing string targets such as folders and addresses
            // with bool flags.
            Property<string>(x => x.ApplyCategory, mapping => { mapping.Length(4001); });
            Property<string>(x => x.ApplySystemCategory, mapping => { mapping.Length(4001); });
            Property<string>(x => x.CopyToFolder, mapping => { mapping.Length(4001); });
            Property<bool>(x => x.DeleteMessage, mapping => { mapping.Length(4001); });
            Property<string>(x => x.DeleteSystemCategory, mapping => { mapping.Length(4001); });
            Property<string>(x => x.ForwardAsAttachmentTo, mapping => { mapping.Length(4001); });
            Property<string>(x => x.ForwardTo, mapping => { mapping.Length(4001); });
            Property<bool>(x => x.MarkAsRead);
            Property<string>(x => x.MarkImportance, mapping => { mapping.Length(4001); });
            Property<string>(x => x.MoveToFolder, mapping => { mapping.Length(4001); });
            Property<bool>(x => x.PinMessage);
            Property<string>(x => x.RedirectTo, mapping => { mapping.Length(4001); });
            Property<string>(x => x.SendTextMessageNotificationTo, mapping => { mapping.Length(4001); });
            Property<bool>(x => x.StopProcessingRules);
            Property<bool>(x => x.Force);
            Property<string>(x => x.Mailbox, mapping => { mapping.Length(4001); });
            Property<bool>(x => x.AlwaysDeleteOutlookRulesBlob);
            // The generic argument sets the column type: the forward configuration value is a
            // 32-bit int, while the condition, exception and action configuration values are
            // 64-bit longs. Changing one on the entity without changing it here would make the
            // mapping fail.
            Property<int>(x => x.inboxRuleForwardConfigurations);
            Property<long>(x => x.inboxRuleConditionConfigurations);
            Property<long>(x => x.inboxRuleExceptionConfigurations);
            Property<long>(x => x.inboxRuleActionConfigurations);
            Property<bool>(x => x.isExternalForward);
            // EventType is the last column of this table, and any new entity property must also be
            // added to this list or it will not be persisted.
            Property<string>(x => x.EventType, mapping => { mapping.Length(4001); });
        }
        /// <summary>
        /// With "InboxRuleChanges" as the type name, the table is named "O365Audit_" followed by
        /// CamelCaseToUnderscroreCase's result for that name. Renaming the entity class therefore
        /// renames the table.
        /// </summary>
        public static string tableName = "O365Audit_" + typeof(InboxRuleChanges).Name.CamelCaseToUnderscroreCase();
    }
}
