/*
 * Mail security report enums for direction, event type, verdict source and spoof reason.
 */
namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.Config;

/// <summary>
/// Inbound is 0, so an unset direction reads as Inbound, not Unknown.
/// </summary>
public enum MailDirection
{
    Inbound,
    Outbound,
    intraOrg,
    Unknown = int.MaxValue
}

/// <summary>
/// Unlike the other enums here, Unknown is 0 and the default; the events run from 1 to 19.
/// </summary>
public enum MailEventTypes
{
    Unknown,
    DlpActionHits,
    DlpMessages,
    DlpPolicyFalsePositive,
    DlpPolicyHits,
    DlpPolicyOverride,
    DlpRuleHits,
    GoodMail,
    Malware,
    SpamContentFiltered,
    SpamEnvelopeBlock,
    SpamIPBlock,
    TopMailUser,
    TopMalware,
    TopMalwareUser,
    TopSpamUser,
    TransportRuleActions,
    TransportRuleHits,
    TransportRuleMessages,
    TopPhishUser
}

/// <summary>
/// Allow is 0, so an unset verdict reads as Allow.
/// </summary>
public enum MailVerdictSources
{
    Allow,
    NotSpam,
    Spam,
    Phish,
    Malware,
    Unknown = int.MaxValue
}

/// <summary>
/// Reasons are numbered 0 to 8 in order; Unknown sits at int.MaxValue.
/// </summary>
public enum SpoofReasons
{
    ExplicitAuthenticationFailed,
    ImplicitAuthenticationFailed,
    OrganizationExplicitlyProhibited,
    DMARCFailedAndIntraOrg,
    AuthenticationPassed,
    ImplicitAuthenticationSoftPassed,
    CompositeAuthenticationNotChecked,
    CompositeAuthenticationBypassed,
    ImplicitAuthenticationFailedAndIntraOrg,
    Unknown = int.MaxValue
}
