/*
 * Tells NHibernate how to store InboxRule objects in one table. The table name is worked out from
 * the class name. Four properties together form the composite key, and every other property maps
 * to its own column. Many string fields get a length of 4001, so long values are not cut to the
 * default column size. These constructor calls only record the mapping; nothing is sent to the
 * database until a mapper compiles this class into the configuration.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange.Operations;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Exchange.PersistentObjects;

public class InboxRuleMap : ClassMapping<InboxRule>
    {
    /// <summary>
    /// The value is computed once, when the type is initialized, by joining the prefix to the
    /// converted class name. It is public and not readonly, so other code can read it, and an
    /// assignment made before the constructor runs changes the table that gets mapped.
    /// </summary>
    public static string tableName = DevHelper.TablePrefix + StringUtil.CamelCaseToUnderscroreCase(nameof(InboxRule));

    public InboxRuleMap()
    {
        // The table name is read when each map instance is built, so a later change to the field
        // has no effect on maps that already exist.
        Table(tableName);
        // A row is identified only by all four values together. Two rules with the same RuleId but
        // a different partitionId, TenantId or Guid are separate rows, and saving a second object
        // with all four values equal collides with the first. NHibernate expects an entity with a
        // composite key like this to override Equals and GetHashCode using these values.
        ComposedId(map =>
        {
            map.Property(x => x.partitionId);
            map.Property(x => x.TenantId);
            map.Property(x => x.Guid);
            map.Property(x => x.RuleId);
        });
        // Each plain Property call maps one column named by NHibernate's default convention. The
        // column type follows the property's CLR type, and any string mapped without a Length gets
        // NHibernate's default string length.
        Property(x => x.MailboxGuid);
        Property(x => x.UserId);
        Property(x => x.MailboxName);
        Property(x => x.MailboxDisplayName);
        Property(x => x.MailboxUserPrincipalName);
        // A length of 4001 is one more than SQL Server's 4000-character nvarchar limit. SQL Server
        // dialects therefore create an unbounded text column instead of a sized one, which keeps
        // long lists of values from failing or being cut off on insert.
        Property(x => x.MailboxEmailAddresses, mapping => { mapping.Length(4001); });
        Property(x => x.MailboxAlias, mapping => { mapping.Length(4001); });
        Property(x => x.MailboxRecipientType);
        Property(x => x.MailboxRecipientTypeDetails);
        Property(x => x.IsMailboxEnabled);
        Property(x => x.Description, mapping => { mapping.Length(4001); });
        Property(x => x.Enabled);
        Property(x => x.Identity, mapping => { mapping.Length(4001); });
        Property(x => x.InError);
        Property(x => x.ErrorType);
        Property(x => x.Name, mapping => { mapping.Length(4001); });
        Property(x => x.Priority);
        Property(x => x.RuleIdentity, mapping => { mapping.Length(4001); });
        Property(x => x.SupportedByTask);
        Property(x => x.Legacy);
        Property(x => x.BodyContainsWords, mapping => { mapping.Length(4001); });
        Property(x => x.ExceptIfBodyContainsWords, mapping => { mapping.Length(4001); });
        Property(x => x.FlaggedForAction);
        Property(x => x.ExceptIfFlaggedForAction);
        Property(x => x.FromAddressContainsWords, mapping => { mapping.Length(4001); });
        Property(x => x.ExceptIfFromAddressContainsWords, mapping => { mapping.Length(4001); });
        Property(x => x.FromAddress, mapping => { mapping.Length(4001); });
        Property(x => x.ExceptIfFrom, mapping => { mapping.Length(4001); });
        Property(x => x.HasAttachment);
        Property(x => x.ExceptIfHasAttachment);
        Property(x => x.HasClassification, mapping => { mapping.Length(4001); });
        Property(x => x.ExceptIfHasClassification, mapping => { mapping.Length(4001); });
        Property(x => x.HeaderContainsWords, mapping => { mapping.Length(4001); });
        Property(x => x.ExceptIfHeaderContainsWords, mapping => { mapping.Length(4001); });
        Property(x => x.FromSubscription, mapping => { mapping.Length(4001); });
        Property(x => x.ExceptIfFromSubscription, mapping => { mapping.Length(4001); });
        Property(x => x.MessageTypeMatches, mapping => { mapping.Length(4001); });
        Property(x => x.ExceptIfMessageTypeMatches, mapping => { mapping.Length(4001); });
        Property(x => x.MyNameInCcBox);
        Property(x => x.ExceptIfMyNameInCcBox);
        Property(x => x.MyNameInToBox);
        Property(x => x.ExceptIfMyNameInToBox);
        Property(x => x.MyNameInToOrCcBox);
        Property(x => x.ExceptIfMyNameInToOrCcBox);
        Property(x => x.MyNameNotInToBox);
        Property(x => x.ExceptIfMyNameNotInToBox);
        // These date conditions and their ExceptIf pairs have no length option, so their column
        // type follows only the CLR type of each property.
        Property(x => x.ReceivedAfterDate);
        Property(x => x.ExceptIfReceivedAfterDate);
        Property(x => x.ReceivedBeforeDate);
        Property(x => x.ExceptIfReceivedBeforeDate);
        Property(x => x.RecipientAddressContainsWords, mapping => { mapping.Length(4001); });
        Property(x => x.ExceptIfRecipientAddressContainsWords, mapping => { mapping.Length(4001); });
        Property(x => x.SentOnlyToMe);
        Property(x => x.ExceptIfSentOnlyToMe);
        Property(x => x.SentTo, mapping => { mapping.Length(4001); });
        Property(x => x.ExceptIfSentTo, mapping => { mapping.Length(4001); });
        Property(x => x.SubjectContainsWords, mapping => { mapping.Length(4001); });
        Property(x => x.ExceptIfSubjectContainsWords, mapping => { mapping.Length(4001); });
        Property(x => x.SubjectOrBodyContainsWords, mapping => { mapping.Length(4001); });
        Property(x => x.ExceptIfSubjectOrBodyContainsWords, mapping => { mapping.Length(4001); });
        Property(x => x.WithImportance);
        Property(x => x.ExceptIfWithImportance);
        // The size-range bounds are stored as the values the entity holds, with no conversion in
        // this map.
        Property(x => x.WithinSizeRangeMaximum);
        Property(x => x.ExceptIfWithinSizeRangeMaximum);
        Property(x => x.WithinSizeRangeMinimum);
        Property(x => x.ExceptIfWithinSizeRangeMinimum);
        Property(x => x.WithSensitivity, mapping => { mapping.Length(4001); });
        Property(x => x.ExceptIfWithSensitivity, mapping => { mapping.Length(4001); });
        Property(x => x.ApplyCategory, mapping => { mapping.Length(4001); });
        Property(x => x.ApplySystemCategory, mapping => { mapping.Length(4001); });
        Property(x => x.CopyToFolder, mapping => { mapping.Length(4001); });
        Property(x => x.DeleteMessage, mapping => { mapping.Length(4001); });
        Property(x => x.DeleteSystemCategory, mapping => { mapping.Length(4001); });
        Property(x => x.ForwardAsAttachmentTo, mapping => { mapping.Length(4001); });
        Property(x => x.ForwardTo, mapping => { mapping.Length(4001); });
        Property(x => x.MarkAsRead);
        Property(x => x.MarkImportance);
        Property(x => x.MoveToFolder, mapping => { mapping.Length(4001); });
        Property(x => x.PinMessage);
        Property(x => x.RedirectTo, mapping => { mapping.Length(4001); });
        Property(x => x.SendTextMessageNotificationTo, mapping => { mapping.Length(4001); });
        Property(x => x.StopProcessingRules);
        Property(x => x.MailboxOwnerId);
        Property(x => x.IsForwardRule);
        Property(x => x.IsInternalForward);
        Property(x => x.IsExternalForward);
        // These four properties are mapped as single columns with no length. How they are stored
        // depends entirely on NHibernate's type for their CLR type.
        Property(x => x.inboxForwardingProps);
        Property(x => x.inboxRuleActionConfiguration);
        Property(x => x.inboxRuleConditionConfiguration);
        Property(x => x.inboxRuleExceptionConfiguration);
        // These T_ properties use the same 4001 length as the other long string columns above, so
        // they are also stored as unbounded text on SQL Server dialects.
        Property(x => x.T_fromAddress , mapping => { mapping.Length(4001); });
        Property(x => x.T_forwardTo , mapping => { mapping.Length(4001); });
        Property(x => x.T_forwardAsAttachmentTo , mapping => { mapping.Length(4001); });
        Property(x => x.T_redirectTo , mapping => { mapping.Length(4001); });
        Property(x => x.T_sentTo , mapping => { mapping.Length(4001); });
        Property(x => x.T_exceptIfFrom , mapping => { mapping.Length(4001); });
        Property(x => x.T_exceptIfSentTo , mapping => { mapping.Length(4001); });
    }

}
