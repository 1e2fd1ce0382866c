/*
 * Holds one transport rule record as a flat set of public, virtual auto-properties with no
 * constructor, validation or behaviour. Whatever fills it sets values one by one, and whatever
 * reads it gets them back unchanged. The properties fall into runs: metadata, condition fields,
 * ExceptIf fields that mirror the conditions, action fields and identity fields. No member reads
 * or updates another, so related values stay consistent only if callers keep them so.
 */
namespace Zalmevan.Office365.Mgmt.ManagementObjects;

/// <summary>
/// Every member is virtual, so a subclass can override any getter or setter, for example to track
/// changes or check values, and code holding a TransportRule reference calls the override.
/// </summary>
public class TransportRule
{


    /// <summary>
    /// Unset strings read as null, not empty, so readers of any string property here must handle
    /// null before calling string methods on it.
    /// </summary>
    public virtual string PSComputerName { get; set; }

    public virtual System.Guid RunspaceId { get; set; }

    /// <summary>
    /// Bool and int properties default to false and 0, so an unset PSShowComputerName,
    /// ManuallyModified or Priority looks the same as one set to those values; the class keeps no
    /// record of which members were assigned.
    /// </summary>
    public virtual bool PSShowComputerName { get; set; }

    /// <summary>
    /// Priority takes any int, negative included, and nothing stops two TransportRule objects from
    /// holding the same value; any ordering by it has to be done and checked by callers.
    /// </summary>
    public virtual int Priority { get; set; }

    public virtual string DlpPolicy { get; set; }

    /// <summary>
    /// DlpPolicyId and DlpPolicy are stored separately and not cross-checked, so setting one leaves
    /// the other as it was.
    /// </summary>
    public virtual System.Guid DlpPolicyId { get; set; }

    public virtual string Comments { get; set; }

    public virtual string CreatedBy { get; set; }

    public virtual string LastModifiedBy { get; set; }

    public virtual bool ManuallyModified { get; set; }

    /// <summary>
    /// ActivationDate, ExpiryDate and WhenChanged are kept as raw strings: nothing parses them or
    /// checks that expiry falls after activation, and comparing them as strings orders by
    /// characters, not by time.
    /// </summary>
    public virtual string ActivationDate { get; set; }

    public virtual string ExpiryDate { get; set; }

    public virtual string Description { get; set; }

    public virtual string RuleVersion { get; set; }

    /// <summary>
    /// Conditions, Exceptions and Actions are single strings held alongside the individual fields
    /// below; changing a field such as From does not rewrite Conditions, nor the reverse.
    /// </summary>
    public virtual string Conditions { get; set; }

    public virtual string Exceptions { get; set; }

    public virtual string Actions { get; set; }

    /// <summary>
    /// State, Mode and RuleErrorAction accept any text; no set of allowed values is enforced here.
    /// </summary>
    public virtual string State { get; set; }

    public virtual string Mode { get; set; }

    public virtual string RuleErrorAction { get; set; }

    public virtual string SenderAddressLocation { get; set; }

    public virtual string RecipientAddressType { get; set; }

    public virtual string RuleSubType { get; set; }

    public virtual bool UseLegacyRegex { get; set; }

    /// <summary>
    /// From through AnyOfRecipientAddressMatchesPatterns form the condition group; values named for
    /// words, patterns or addresses are each held in one string, so how several entries are
    /// separated is up to whoever fills them.
    /// </summary>
    public virtual string From { get; set; }

    public virtual string FromMemberOf { get; set; }

    public virtual string FromScope { get; set; }

    public virtual string SentTo { get; set; }

    public virtual string SentToMemberOf { get; set; }

    public virtual string SentToScope { get; set; }

    /// <summary>
    /// BetweenMemberOf1 and BetweenMemberOf2 are independent setters; the class does not require
    /// both to be set together.
    /// </summary>
    public virtual string BetweenMemberOf1 { get; set; }

    public virtual string BetweenMemberOf2 { get; set; }

    public virtual string ManagerAddresses { get; set; }

    public virtual string ManagerForEvaluatedUser { get; set; }

    public virtual string SenderManagementRelationship { get; set; }

    /// <summary>
    /// ADComparisonAttribute and ADComparisonOperator are separate strings, so a rule object can
    /// carry an operator with no attribute or the reverse.
    /// </summary>
    public virtual string ADComparisonAttribute { get; set; }

    public virtual string ADComparisonOperator { get; set; }

    public virtual string SenderADAttributeContainsWords { get; set; }

    public virtual string SenderADAttributeMatchesPatterns { get; set; }

    public virtual string RecipientADAttributeContainsWords { get; set; }

    public virtual string RecipientADAttributeMatchesPatterns { get; set; }

    public virtual string AnyOfToHeader { get; set; }

    public virtual string AnyOfToHeaderMemberOf { get; set; }

    public virtual string AnyOfCcHeader { get; set; }

    public virtual string AnyOfCcHeaderMemberOf { get; set; }

    public virtual string AnyOfToCcHeader { get; set; }

    public virtual string AnyOfToCcHeaderMemberOf { get; set; }

    public virtual string HasClassification { get; set; }

    public virtual bool HasNoClassification { get; set; }

    public virtual string SubjectContainsWords { get; set; }

    public virtual string SubjectOrBodyContainsWords { get; set; }

    public virtual string HeaderContainsMessageHeader { get; set; }

    public virtual string HeaderContainsWords { get; set; }

    public virtual string FromAddressContainsWords { get; set; }

    public virtual string SenderDomainIs { get; set; }

    public virtual string RecipientDomainIs { get; set; }

    public virtual string SubjectMatchesPatterns { get; set; }

    public virtual string SubjectOrBodyMatchesPatterns { get; set; }

    public virtual string HeaderMatchesMessageHeader { get; set; }

    public virtual string HeaderMatchesPatterns { get; set; }

    public virtual string FromAddressMatchesPatterns { get; set; }

    public virtual string AttachmentNameMatchesPatterns { get; set; }

    public virtual string AttachmentExtensionMatchesWords { get; set; }

    public virtual string AttachmentPropertyContainsWords { get; set; }

    public virtual string ContentCharacterSetContainsWords { get; set; }

    public virtual bool HasSenderOverride { get; set; }

    public virtual string MessageContainsDataClassifications { get; set; }

    public virtual string MessageContainsAllDataClassifications { get; set; }

    public virtual string SenderIpRanges { get; set; }

    /// <summary>
    /// SCLOver, AttachmentSizeOver and MessageSizeOver are strings, so comparing them as strings
    /// misleads: ordinally "10 KB" sorts before "9 KB" because '1' is below '9'. Parse them before
    /// any numeric comparison.
    /// </summary>
    public virtual string SCLOver { get; set; }

    public virtual string AttachmentSizeOver { get; set; }

    public virtual string MessageSizeOver { get; set; }

    public virtual string WithImportance { get; set; }

    public virtual string MessageTypeMatches { get; set; }

    public virtual string RecipientAddressContainsWords { get; set; }

    public virtual string RecipientAddressMatchesPatterns { get; set; }

    public virtual string SenderInRecipientList { get; set; }

    public virtual string RecipientInSenderList { get; set; }

    public virtual string AttachmentContainsWords { get; set; }

    public virtual string AttachmentMatchesPatterns { get; set; }

    /// <summary>
    /// The four attachment flags are plain bools that default to false; nothing derives them from
    /// the attachment string properties above.
    /// </summary>
    public virtual bool AttachmentIsUnsupported { get; set; }

    public virtual bool AttachmentProcessingLimitExceeded { get; set; }

    public virtual bool AttachmentHasExecutableContent { get; set; }

    public virtual bool AttachmentIsPasswordProtected { get; set; }

    public virtual string AnyOfRecipientAddressContainsWords { get; set; }

    public virtual string AnyOfRecipientAddressMatchesPatterns { get; set; }

    /// <summary>
    /// Each condition property from From through AnyOfRecipientAddressMatchesPatterns has an
    /// ExceptIf-prefixed twin of the same type. Most twins follow the same order, while
    /// ExceptIfHasSenderOverride, the two data-classification twins and ExceptIfSenderIpRanges come
    /// last. Nothing links a condition to its twin, so setting From leaves ExceptIfFrom untouched.
    /// </summary>
    public virtual string ExceptIfFrom { get; set; }

    public virtual string ExceptIfFromMemberOf { get; set; }

    public virtual string ExceptIfFromScope { get; set; }

    public virtual string ExceptIfSentTo { get; set; }

    public virtual string ExceptIfSentToMemberOf { get; set; }

    public virtual string ExceptIfSentToScope { get; set; }

    public virtual string ExceptIfBetweenMemberOf1 { get; set; }

    public virtual string ExceptIfBetweenMemberOf2 { get; set; }

    public virtual string ExceptIfManagerAddresses { get; set; }

    public virtual string ExceptIfManagerForEvaluatedUser { get; set; }

    public virtual string ExceptIfSenderManagementRelationship { get; set; }

    public virtual string ExceptIfADComparisonAttribute { get; set; }

    public virtual string ExceptIfADComparisonOperator { get; set; }

    public virtual string ExceptIfSenderADAttributeContainsWords { get; set; }

    public virtual string ExceptIfSenderADAttributeMatchesPatterns { get; set; }

    public virtual string ExceptIfRecipientADAttributeContainsWords { get; set; }

    public virtual string ExceptIfRecipientADAttributeMatchesPatterns { get; set; }

    public virtual string ExceptIfAnyOfToHeader { get; set; }

    public virtual string ExceptIfAnyOfToHeaderMemberOf { get; set; }

    public virtual string ExceptIfAnyOfCcHeader { get; set; }

    public virtual string ExceptIfAnyOfCcHeaderMemberOf { get; set; }

    public virtual string ExceptIfAnyOfToCcHeader { get; set; }

    public virtual string ExceptIfAnyOfToCcHeaderMemberOf { get; set; }

    public virtual string ExceptIfHasClassification { get; set; }

    public virtual bool ExceptIfHasNoClassification { get; set; }

    public virtual string ExceptIfSubjectContainsWords { get; set; }

    public virtual string ExceptIfSubjectOrBodyContainsWords { get; set; }

    public virtual string ExceptIfHeaderContainsMessageHeader { get; set; }

    public virtual string ExceptIfHeaderContainsWords { get; set; }

    public virtual string ExceptIfFromAddressContainsWords { get; set; }

    public virtual string ExceptIfSenderDomainIs { get; set; }

    public virtual string ExceptIfRecipientDomainIs { get; set; }

    public virtual string ExceptIfSubjectMatchesPatterns { get; set; }

    public virtual string ExceptIfSubjectOrBodyMatchesPatterns { get; set; }

    public virtual string ExceptIfHeaderMatchesMessageHeader { get; set; }

    public virtual string ExceptIfHeaderMatchesPatterns { get; set; }

    public virtual string ExceptIfFromAddressMatchesPatterns { get; set; }

    public virtual string ExceptIfAttachmentNameMatchesPatterns { get; set; }

    public virtual string ExceptIfAttachmentExtensionMatchesWords { get; set; }

    public virtual string ExceptIfAttachmentPropertyContainsWords { get; set; }

    public virtual string ExceptIfContentCharacterSetContainsWords { get; set; }

    public virtual string ExceptIfSCLOver { get; set; }

    public virtual string ExceptIfAttachmentSizeOver { get; set; }

    public virtual string ExceptIfMessageSizeOver { get; set; }

    public virtual string ExceptIfWithImportance { get; set; }

    public virtual string ExceptIfMessageTypeMatches { get; set; }

    public virtual string ExceptIfRecipientAddressContainsWords { get; set; }

    public virtual string ExceptIfRecipientAddressMatchesPatterns { get; set; }

    public virtual string ExceptIfSenderInRecipientList { get; set; }

    public virtual string ExceptIfRecipientInSenderList { get; set; }

    public virtual string ExceptIfAttachmentContainsWords { get; set; }

    public virtual string ExceptIfAttachmentMatchesPatterns { get; set; }

    public virtual bool ExceptIfAttachmentIsUnsupported { get; set; }

    public virtual bool ExceptIfAttachmentProcessingLimitExceeded { get; set; }

    public virtual bool ExceptIfAttachmentHasExecutableContent { get; set; }

    public virtual bool ExceptIfAttachmentIsPasswordProtected { get; set; }

    public virtual string ExceptIfAnyOfRecipientAddressContainsWords { get; set; }

    public virtual string ExceptIfAnyOfRecipientAddressMatchesPatterns { get; set; }

    public virtual bool ExceptIfHasSenderOverride { get; set; }

    public virtual string ExceptIfMessageContainsDataClassifications { get; set; }

    public virtual string ExceptIfMessageContainsAllDataClassifications { get; set; }

    public virtual string ExceptIfSenderIpRanges { get; set; }

    /// <summary>
    /// The action group starts here, and its fields are as independent as the rest; for instance
    /// SetHeaderName can be set without SetHeaderValue, and each is stored exactly as given.
    /// </summary>
    public virtual string PrependSubject { get; set; }

    public virtual string SetAuditSeverity { get; set; }

    public virtual string ApplyClassification { get; set; }

    public virtual string ApplyHtmlDisclaimerLocation { get; set; }

    public virtual string ApplyHtmlDisclaimerText { get; set; }

    public virtual string ApplyHtmlDisclaimerFallbackAction { get; set; }

    public virtual string ApplyRightsProtectionTemplate { get; set; }

    public virtual string ApplyRightsProtectionCustomizationTemplate { get; set; }

    public virtual string SetSCL { get; set; }

    public virtual string SetHeaderName { get; set; }

    public virtual string SetHeaderValue { get; set; }

    public virtual string RemoveHeader { get; set; }

    public virtual string AddToRecipients { get; set; }

    public virtual string CopyTo { get; set; }

    public virtual string BlindCopyTo { get; set; }

    public virtual string AddManagerAsRecipientType { get; set; }

    public virtual string ModerateMessageByUser { get; set; }

    public virtual bool ModerateMessageByManager { get; set; }

    public virtual string RedirectMessageTo { get; set; }

    /// <summary>
    /// RejectMessageEnhancedStatusCode and RejectMessageReasonText, like
    /// SmtpRejectMessageRejectText and SmtpRejectMessageRejectStatusCode below, are separate
    /// strings with no format check on the code value.
    /// </summary>
    public virtual string RejectMessageEnhancedStatusCode { get; set; }

    public virtual string RejectMessageReasonText { get; set; }

    /// <summary>
    /// DeleteMessage, Disconnect and Quarantine can all be true at once; the class does not make
    /// them exclusive, so any precedence among them lies with the code that acts on the rule.
    /// </summary>
    public virtual bool DeleteMessage { get; set; }

    public virtual bool Disconnect { get; set; }

    public virtual bool Quarantine { get; set; }

    public virtual string SmtpRejectMessageRejectText { get; set; }

    public virtual string SmtpRejectMessageRejectStatusCode { get; set; }

    public virtual string LogEventText { get; set; }

    public virtual bool StopRuleProcessing { get; set; }

    public virtual string SenderNotificationType { get; set; }

    public virtual string GenerateIncidentReport { get; set; }

    public virtual string IncidentReportContent { get; set; }

    public virtual string RouteMessageOutboundConnector { get; set; }

    public virtual bool RouteMessageOutboundRequireTls { get; set; }

    /// <summary>
    /// ApplyOME, RemoveOME and RemoveOMEv2 are likewise unconstrained, so an object can carry an
    /// apply flag and a remove flag together.
    /// </summary>
    public virtual bool ApplyOME { get; set; }

    public virtual bool RemoveOME { get; set; }

    public virtual bool RemoveOMEv2 { get; set; }

    public virtual bool RemoveRMSAttachmentEncryption { get; set; }

    public virtual string GenerateNotification { get; set; }

    /// <summary>
    /// Identity, DistinguishedName, Name and the two Guid values are stored apart; no member
    /// derives one from another or checks uniqueness across instances.
    /// </summary>
    public virtual string Identity { get; set; }

    public virtual string DistinguishedName { get; set; }

    public virtual System.Guid Guid { get; set; }

    public virtual System.Guid ImmutableId { get; set; }

    public virtual string OrganizationId { get; set; }

    public virtual string Name { get; set; }

    /// <summary>
    /// IsValid is a stored flag, not computed: changing any other property leaves it as it was, so
    /// it reflects only the last value assigned to it.
    /// </summary>
    public virtual bool IsValid { get; set; }

    public virtual string WhenChanged { get; set; }

    /// <summary>
    /// ExchangeVersion and ObjectState are free strings with no parsing or allowed-value check.
    /// </summary>
    public virtual string ExchangeVersion { get; set; }

    public virtual string ObjectState { get; set; }
}
