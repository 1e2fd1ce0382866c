/*
 * Holds one row of inbound (Ib) and outbound (Ob) mail-traffic counters for a tenant, period and
 * date, as a report object derived from BaseReportObject. Each direction has the same set of
 * integer counters: ten numbered BCL levels, DLP and transport-rule hits, spam and non-spam
 * breakdowns, submission outcomes and top-user figures. Equality and hashing use only TenantId,
 * Period and Date. Instances that differ only in counters, Domain or Organization therefore count
 * as the same row when NHibernate merges them.
 */
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;
public class MailTrafficTransform : BaseReportObject
{
    /// <summary>
    /// Date, Period and the inherited TenantId form the identity used by Equals; Domain and
    /// Organization are carried along but take no part in it.
    /// </summary>
    public virtual DateTime Date { set; get; }
    public virtual string Domain { set; get; }
    /// <summary>
    /// Period is an int part of the key, so two rows that differ only in Period are distinct.
    /// </summary>
    public virtual int Period { set; get; }
    public virtual string Organization { set; get; }
    /// <summary>
    /// IbBCL0 to IbBCL9 are ten separate counters, one for each level from 0 through 9, not an
    /// array, so code that walks the levels must name each property.
    /// </summary>
    public virtual int IbBCL0 { set; get; }
    public virtual int IbBCL1 { set; get; }
    public virtual int IbBCL2 { set; get; }
    public virtual int IbBCL3 { set; get; }
    public virtual int IbBCL4 { set; get; }
    public virtual int IbBCL5 { set; get; }
    public virtual int IbBCL6 { set; get; }
    public virtual int IbBCL7 { set; get; }
    public virtual int IbBCL8 { set; get; }
    public virtual int IbBCL9 { set; get; }
    /// <summary>
    /// These DLP names use upper-case "DLP", while IbDlpSensitiveType and the counters of
    /// MailTrafficTopTransform use "Dlp". Code or mappings that refer to them by name must match
    /// each spelling exactly.
    /// </summary>
    public virtual int IbDLPActionHits { set; get; }
    public virtual int IbDLPActionUndo { set; get; }
    public virtual int IbDLPMessages { set; get; }
    public virtual int IbDLPPolicyFalsePositive { set; get; }
    public virtual int IbDLPPolicyHits { set; get; }
    public virtual int IbDLPPolicyOverride { set; get; }
    public virtual int IbDLPRuleHits { set; get; }
    public virtual int IbDlpSensitiveType { set; get; }
    public virtual int IbGoodMail { set; get; }
    public virtual int IbMalware { set; get; }
    /// <summary>
    /// Nothing in this class keeps the NonSpam_ and Spam_ breakdown groups consistent with
    /// aggregate counters such as IbSpamContentFiltered; each is set on its own.
    /// </summary>
    public virtual int IbNonSpam_AdditionalSpamFilterPassed { set; get; }
    public virtual int IbNonSpam_AllowList { set; get; }
    public virtual int IbNonSpam_BulkPassed { set; get; }
    public virtual int IbNonSpam_ContentScanPassed { set; get; }
    public virtual int IbNonSpam_ETRPassed { set; get; }
    public virtual int IbNonSpam_IntraOrg { set; get; }
    public virtual int IbNonSpam_IPAllowed { set; get; }
    public virtual int IbNonSpam_SafeSender { set; get; }
    public virtual int IbSpam_AdditionalSpamFiltered { set; get; }
    public virtual int IbSpam_BlockList { set; get; }
    public virtual int IbSpam_BulkFiltered { set; get; }
    public virtual int IbSpam_ContentScanFiltered { set; get; }
    public virtual int IbSpam_ETRFiltered { set; get; }
    public virtual int IbSpam_SenderBlocked { set; get; }
    public virtual int IbSpamContentFiltered { set; get; }
    public virtual int IbSpamDBEBFilter { set; get; }
    public virtual int IbSpamEnvelopeBlock { set; get; }
    public virtual int IbSpamIPBlock { set; get; }
    public virtual int IbSpoofMail { set; get; }
    public virtual int IbSubmission_FN_EndUserSetting { set; get; }
    public virtual int IbSubmission_FN_EOPFilter { set; get; }
    public virtual int IbSubmission_FN_InvalidSubmission { set; get; }
    public virtual int IbSubmission_FN_TenantSetting { set; get; }
    public virtual int IbSubmission_FP_EndUserSetting { set; get; }
    public virtual int IbSubmission_FP_EOPFilter { set; get; }
    public virtual int IbSubmission_FP_InvalidSubmission { set; get; }
    public virtual int IbSubmission_FP_TenantSetting { set; get; }
    public virtual int IbTopMailUser { set; get; }
    public virtual int IbTopMalware { set; get; }
    public virtual int IbTopMalwareUser { set; get; }
    public virtual int IbTopSpamUser { set; get; }
    public virtual int IbTransportRuleActionHits { set; get; }
    public virtual int IbTransportRuleHits { set; get; }
    public virtual int IbTransportRuleMessages { set; get; }
    /// <summary>
    /// The outbound block repeats the inbound suffixes one for one, with 54 counters in each
    /// direction.
    /// </summary>
    public virtual int ObBCL0 { set; get; }
    public virtual int ObBCL1 { set; get; }
    public virtual int ObBCL2 { set; get; }
    public virtual int ObBCL3 { set; get; }
    public virtual int ObBCL4 { set; get; }
    public virtual int ObBCL5 { set; get; }
    public virtual int ObBCL6 { set; get; }
    public virtual int ObBCL7 { set; get; }
    public virtual int ObBCL8 { set; get; }
    public virtual int ObBCL9 { set; get; }
    public virtual int ObDLPActionHits { set; get; }
    public virtual int ObDLPActionUndo { set; get; }
    public virtual int ObDLPMessages { set; get; }
    public virtual int ObDLPPolicyFalsePositive { set; get; }
    public virtual int ObDLPPolicyHits { set; get; }
    public virtual int ObDLPPolicyOverride { set; get; }
    public virtual int ObDLPRuleHits { set; get; }
    public virtual int ObDlpSensitiveType { set; get; }
    public virtual int ObGoodMail { set; get; }
    public virtual int ObMalware { set; get; }
    public virtual int ObNonSpam_AdditionalSpamFilterPassed { set; get; }
    public virtual int ObNonSpam_AllowList { set; get; }
    public virtual int ObNonSpam_BulkPassed { set; get; }
    public virtual int ObNonSpam_ContentScanPassed { set; get; }
    public virtual int ObNonSpam_ETRPassed { set; get; }
    public virtual int ObNonSpam_IntraOrg { set; get; }
    public virtual int ObNonSpam_IPAllowed { set; get; }
    public virtual int ObNonSpam_SafeSender { set; get; }
    public virtual int ObSpam_AdditionalSpamFiltered { set; get; }
    public virtual int ObSpam_BlockList { set; get; }
    public virtual int ObSpam_BulkFiltered { set; get; }
    public virtual int ObSpam_ContentScanFiltered { set; get; }
    public virtual int ObSpam_ETRFiltered { set; get; }
    public virtual int ObSpam_SenderBlocked { set; get; }
    public virtual int ObSpamContentFiltered { set; get; }
    public virtual int ObSpamDBEBFilter { set; get; }
    public virtual int ObSpamEnvelopeBlock { set; get; }
    public virtual int ObSpamIPBlock { set; get; }
    public virtual int ObSpoofMail { set; get; }
    public virtual int ObSubmission_FN_EndUserSetting { set; get; }
    public virtual int ObSubmission_FN_EOPFilter { set; get; }
    public virtual int ObSubmission_FN_InvalidSubmission { set; get; }
    public virtual int ObSubmission_FN_TenantSetting { set; get; }
    public virtual int ObSubmission_FP_EndUserSetting { set; get; }
    public virtual int ObSubmission_FP_EOPFilter { set; get; }
    public virtual int ObSubmission_FP_InvalidSubmission { set; get; }
    public virtual int ObSubmission_FP_TenantSetting { set; get; }
    public virtual int ObTopMailUser { set; get; }
    public virtual int ObTopMalware { set; get; }
    public virtual int ObTopMalwareUser { set; get; }
    public virtual int ObTopSpamUser { set; get; }
    public virtual int ObTransportRuleActionHits { set; get; }
    public virtual int ObTransportRuleHits { set; get; }
    public virtual int ObTransportRuleMessages { set; get; }

    /// <summary>
    /// Returns true only when TenantId, Period and Date all match; unlike MailTrafficTopTransform
    /// there is no Name, so one row exists per tenant, period and date. A null argument returns
    /// false because comparing a null int? with Period is false. An argument of another type makes
    /// the cast throw InvalidCastException.
    /// </summary>
    public override bool Equals(object obj) //for merge()
    {
        MailTrafficTransform mailTrafficTransform = (MailTrafficTransform)obj;
        if (mailTrafficTransform?.TenantId == TenantId && 
            mailTrafficTransform?.Period == Period &&
            mailTrafficTransform?.Date == Date)
        {
            return true;
        }
        else
        {
            return false;
        }
    }
    public override int GetHashCode()
    {
        // Builds the text "TenantId|Period|Date" and hashes it, using the three fields that Equals
        // compares so equal instances share a hash. For example, tenant t, Period 7 and Date d
        // give "t|7|d", with Date rendered by its default ToString under the current culture.
        return string.Join("|", new List<dynamic>() { TenantId, Period, Date }).GetHashCode();
    }
}
