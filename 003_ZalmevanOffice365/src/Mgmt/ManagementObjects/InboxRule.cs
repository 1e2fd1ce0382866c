/*
 * Describes one mailbox inbox rule as a flat record. It holds tenant, rule and mailbox identity
 * first, then condition properties, each paired with an ExceptIf counterpart of the same type,
 * then action properties, and last forwarding summaries and three numeric configuration fields.
 * Every property is virtual, so a derived type can override any of them. The class holds no logic
 * and nothing ties its fields together, so callers must keep related values consistent themselves.
 */
namespace Zalmevan.Office365.Mgmt.ManagementObjects
{
    public class InboxRule
    {
        /// <summary>
        /// Tenant and partition keys are plain numbers, separate from the Guid identifiers below;
        /// nothing here derives one from another.
        /// </summary>
        public virtual long partitionId { get; set; }
        public virtual int TenantId { get; set; }
        /// <summary>
        /// Guid and RuleId are two distinct fields that nothing here fills, so both read as
        /// Guid.Empty until assigned.
        /// </summary>
        public virtual System.Guid Guid { get; set; }
        public virtual System.Guid RuleId { get; set; }
        /// <summary>
        /// Kept as a bare int with no named values; this class does not interpret it.
        /// </summary>
        public virtual int inboxForwardingProps { get; set; }
        public virtual System.Guid UserId { get; set; }
        public virtual System.Guid MailboxGuid { get; set; }
        public virtual string MailboxName { get; set; }
        public virtual string MailboxDisplayName { get; set; }
        public virtual string MailboxUserPrincipalName { get; set; }
        /// <summary>
        /// MailboxEmailAddresses is a single string, not a collection, so any number of addresses
        /// must share that one value.
        /// </summary>
        public virtual string MailboxEmailAddresses { get; set; }
        public virtual string MailboxAlias { get; set; }
        /// <summary>
        /// These two use different integer widths, int and long, so assigning the details value to
        /// the type field needs a cast.
        /// </summary>
        public virtual int MailboxRecipientType { get; set; }
        public virtual long MailboxRecipientTypeDetails { get; set; }
        public virtual bool IsMailboxEnabled { get; set; }
        public virtual string Description { get; set; }
        /// <summary>
        /// Enabled and InError are independent booleans; nothing stops a rule from being both
        /// enabled and in error.
        /// </summary>
        public virtual bool Enabled { get; set; }
        public virtual string Identity { get; set; }
        public virtual bool InError { get; set; }
        public virtual string ErrorType { get; set; }
        public virtual string Name { get; set; }
        /// <summary>
        /// Priority is 0 until set.
        /// </summary>
        public virtual int Priority { get; set; }
        public virtual string RuleIdentity { get; set; }
        public virtual bool SupportedByTask { get; set; }
        public virtual string Legacy { get; set; }
        /// <summary>
        /// From here each condition property has an ExceptIf twin of the same type, and word lists
        /// are held as single strings rather than collections.
        /// </summary>
        public virtual string BodyContainsWords { get; set; }
        public virtual string ExceptIfBodyContainsWords { get; set; }
        public virtual string FlaggedForAction { get; set; }
        public virtual string ExceptIfFlaggedForAction { get; set; }
        public virtual string FromAddressContainsWords { get; set; }
        public virtual string ExceptIfFromAddressContainsWords { get; set; }
        public virtual string From { get; set; }
        public virtual string FromAddress { get; set; }
        public virtual string ExceptIfFrom { get; set; }
        /// <summary>
        /// Boolean conditions default to false, so an unset HasAttachment cannot be told apart from
        /// an explicit false.
        /// </summary>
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
        /// <summary>
        /// Dates are held as strings, not DateTime, so no parsing or time-zone handling happens
        /// here and callers must parse them.
        /// </summary>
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
        /// <summary>
        /// Size bounds are strings too, so comparing them needs a numeric conversion first.
        /// </summary>
        public virtual string WithinSizeRangeMaximum { get; set; }
        public virtual string ExceptIfWithinSizeRangeMaximum { get; set; }
        public virtual string WithinSizeRangeMinimum { get; set; }
        public virtual string ExceptIfWithinSizeRangeMinimum { get; set; }
        public virtual string WithSensitivity { get; set; }
        public virtual string ExceptIfWithSensitivity { get; set; }
        /// <summary>
        /// From ApplyCategory to StopProcessingRules only DeleteMessage, MarkAsRead, PinMessage and
        /// StopProcessingRules are booleans; the rest are strings.
        /// </summary>
        public virtual string ApplyCategory { get; set; }
        public virtual string ApplySystemCategory { get; set; }
        public virtual string CopyToFolder { get; set; }
        public virtual bool DeleteMessage { get; set; }
        public virtual string DeleteSystemCategory { get; set; }
        public virtual string ForwardAsAttachmentTo { get; set; }
        /// <summary>
        /// ForwardTo, ForwardAsAttachmentTo and RedirectTo are separate strings, and ForwardEmail
        /// further down is another stored field, not computed from them.
        /// </summary>
        public virtual string ForwardTo { get; set; }
        public virtual bool MarkAsRead { get; set; }
        public virtual string MarkImportance { get; set; }
        public virtual string MoveToFolder { get; set; }
        public virtual bool PinMessage { get; set; }
        public virtual string RedirectTo { get; set; }
        public virtual string SendTextMessageNotificationTo { get; set; }
        public virtual bool StopProcessingRules { get; set; }
        public virtual string MailboxOwnerId { get; set; }
        public virtual bool IsValid { get; set; }
        public virtual string ObjectState { get; set; }
        /// <summary>
        /// These forwarding flags are stored, not derived; nothing enforces that IsExternalForward
        /// or IsInternalForward implies IsForwardRule.
        /// </summary>
        public virtual bool IsForwardRule { get; set; }
        public virtual bool IsExternalForward { get; set; }
        public virtual bool IsInternalForward { get; set; }
        public virtual string ForwardEmail { get; set; }
        /// <summary>
        /// Three long fields with no enum or named values; this class does not decode them.
        /// </summary>
        public virtual long inboxRuleConditionConfiguration { get; set; }
        public virtual long inboxRuleExceptionConfiguration { get; set; }
        public virtual long inboxRuleActionConfiguration { get; set; }
    }
}
