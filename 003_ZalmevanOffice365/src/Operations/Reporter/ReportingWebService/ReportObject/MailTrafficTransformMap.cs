/*
 * Maps the MailTrafficTransform entity to its table with NHibernate mapping-by-code and offers a
 * one-time creation of a Date index on that table. The constructor derives the table name from a
 * shared prefix, "t_" and the underscore form of the class name, declares a three-part composite
 * key, then lists every persisted count column. createIndex rebuilds the same table name by the
 * same expression, so both must change together if the naming changes, and it relies on
 * BatchExecutionTracker to decide whether the index task still needs to run.
 */
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Tracking;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;

public class MailTrafficTransformMap : ClassMapping<MailTrafficTransform>
{
    public MailTrafficTransformMap()
    {
        // The name is the prefix, then "t_", then StringUtil's underscore conversion of
        // "MailTrafficTransform"; createIndex repeats this exact expression.
        Table(BaseReportObject.tablePrefix + "t_" + StringUtil.CamelCaseToUnderscroreCase(nameof(MailTrafficTransform)));

        // Rows are identified by tenant, period and date together, so there is one row per tenant
        // for each Period and Date pair, and saving a second row with the same three values
        // collides with the first.
        ComposedId(map =>
        {
            map.Property(x => x.TenantId);
            map.Property(x => x.Period);
            map.Property(x => x.Date);
        });

        // A count on MailTrafficTransform that is left out of this list is not persisted by this
        // mapping, so a new count needs its own Property call here.
        Property(x => x.IbBCL0);
        Property(x => x.IbBCL1);
        Property(x => x.IbBCL2);
        Property(x => x.IbBCL3);
        Property(x => x.IbBCL4);
        Property(x => x.IbBCL5);
        Property(x => x.IbBCL6);
        Property(x => x.IbBCL7);
        Property(x => x.IbBCL8);
        Property(x => x.IbBCL9);
        Property(x => x.IbDLPActionHits);
        Property(x => x.IbDLPActionUndo);
        Property(x => x.IbDLPMessages);
        Property(x => x.IbDLPPolicyFalsePositive);
        Property(x => x.IbDLPPolicyHits);
        Property(x => x.IbDLPPolicyOverride);
        Property(x => x.IbDLPRuleHits);
        Property(x => x.IbDlpSensitiveType);
        Property(x => x.IbGoodMail);
        Property(x => x.IbMalware);
        Property(x => x.IbNonSpam_AdditionalSpamFilterPassed);
        Property(x => x.IbNonSpam_AllowList);
        Property(x => x.IbNonSpam_BulkPassed);
        Property(x => x.IbNonSpam_ContentScanPassed);
        Property(x => x.IbNonSpam_ETRPassed);
        Property(x => x.IbNonSpam_IntraOrg);
        Property(x => x.IbNonSpam_IPAllowed);
        Property(x => x.IbNonSpam_SafeSender);
        Property(x => x.IbSpam_AdditionalSpamFiltered);
        Property(x => x.IbSpam_BlockList);
        Property(x => x.IbSpam_BulkFiltered);
        Property(x => x.IbSpam_ContentScanFiltered);
        Property(x => x.IbSpam_ETRFiltered);
        Property(x => x.IbSpam_SenderBlocked);
        Property(x => x.IbSpamContentFiltered);
        Property(x => x.IbSpamDBEBFilter);
        Property(x => x.IbSpamEnvelopeBlock);
        Property(x => x.IbSpamIPBlock);
        Property(x => x.IbSpoofMail);
        Property(x => x.IbSubmission_FN_EndUserSetting);
        Property(x => x.IbSubmission_FN_EOPFilter);
        Property(x => x.IbSubmission_FN_InvalidSubmission);
        Property(x => x.IbSubmission_FN_TenantSetting);
        Property(x => x.IbSubmission_FP_EndUserSetting);
        Property(x => x.IbSubmission_FP_EOPFilter);
        Property(x => x.IbSubmission_FP_InvalidSubmission);
        Property(x => x.IbSubmission_FP_TenantSetting);
        Property(x => x.IbTopMailUser);
        Property(x => x.IbTopMalware);
        Property(x => x.IbTopMalwareUser);
        Property(x => x.IbTopSpamUser);
        Property(x => x.IbTransportRuleActionHits);
        Property(x => x.IbTransportRuleHits);
        Property(x => x.IbTransportRuleMessages);
        // The Ob block mirrors the Ib block suffix for suffix, from BCL0 through
        // TransportRuleMessages.
        Property(x => x.ObBCL0);
        Property(x => x.ObBCL1);
        Property(x => x.ObBCL2);
        Property(x => x.ObBCL3);
        Property(x => x.ObBCL4);
        Property(x => x.ObBCL5);
        Property(x => x.ObBCL6);
        Property(x => x.ObBCL7);
        Property(x => x.ObBCL8);
        Property(x => x.ObBCL9);
        Property(x => x.ObDLPActionHits);
        Property(x => x.ObDLPActionUndo);
        Property(x => x.ObDLPMessages);
        Property(x => x.ObDLPPolicyFalsePositive);
        Property(x => x.ObDLPPolicyHits);
        Property(x => x.ObDLPPolicyOverride);
        Property(x => x.ObDLPRuleHits);
        Property(x => x.ObDlpSensitiveType);
        Property(x => x.ObGoodMail);
        Property(x => x.ObMalware);
        Property(x => x.ObNonSpam_AdditionalSpamFilterPassed);
        Property(x => x.ObNonSpam_AllowList);
        Property(x => x.ObNonSpam_BulkPassed);
        Property(x => x.ObNonSpam_ContentScanPassed);
        Property(x => x.ObNonSpam_ETRPassed);
        Property(x => x.ObNonSpam_IntraOrg);
        Property(x => x.ObNonSpam_IPAllowed);
        Property(x => x.ObNonSpam_SafeSender);
        Property(x => x.ObSpam_AdditionalSpamFiltered);
        Property(x => x.ObSpam_BlockList);
        Property(x => x.ObSpam_BulkFiltered);
        Property(x => x.ObSpam_ContentScanFiltered);
        Property(x => x.ObSpam_ETRFiltered);
        Property(x => x.ObSpam_SenderBlocked);
        Property(x => x.ObSpamContentFiltered);
        Property(x => x.ObSpamDBEBFilter);
        Property(x => x.ObSpamEnvelopeBlock);
        Property(x => x.ObSpamIPBlock);
        Property(x => x.ObSpoofMail);
        Property(x => x.ObSubmission_FN_EndUserSetting);
        Property(x => x.ObSubmission_FN_EOPFilter);
        Property(x => x.ObSubmission_FN_InvalidSubmission);
        Property(x => x.ObSubmission_FN_TenantSetting);
        Property(x => x.ObSubmission_FP_EndUserSetting);
        Property(x => x.ObSubmission_FP_EOPFilter);
        Property(x => x.ObSubmission_FP_InvalidSubmission);
        Property(x => x.ObSubmission_FP_TenantSetting);
        Property(x => x.ObTopMailUser);
        Property(x => x.ObTopMalware);
        Property(x => x.ObTopMalwareUser);
        Property(x => x.ObTopSpamUser);
        Property(x => x.ObTransportRuleActionHits);
        Property(x => x.ObTransportRuleHits);
        Property(x => x.ObTransportRuleMessages);

    }

    /// <summary>
    /// Returns true when the tracker has nothing pending, otherwise the result of the index step;
    /// the tracker keyed "DBIndex_MailTrafficTransform" decides whether this work still needs
    /// doing.
    /// </summary>
    public static bool createIndex()
    {
        bool State = true;
        BatchExecutionTracker idxTagObj = new BatchExecutionTracker("DBIndex_MailTrafficTransform");
        // Returning early here skips the database entirely and also skips Done.
        if (!idxTagObj.HasAnyPendingTask()) return true;
        // Execute receives a step key equal to the index name, which is the table name plus
        // "_date", and a delegate that asks DBService to create that index on the single date
        // column; &= keeps State false once any step fails.
        State &= idxTagObj.Execute(BaseReportObject.tablePrefix + "t_" + StringUtil.CamelCaseToUnderscroreCase(nameof(MailTrafficTransform)) + "_date", () => DBService.CreateIndex(BaseReportObject.tablePrefix + "t_" + StringUtil.CamelCaseToUnderscroreCase(nameof(MailTrafficTransform)), new List<string> { StringUtil.CamelCaseToUnderscroreCase("Date") ?? "" }, BaseReportObject.tablePrefix + "t_" + StringUtil.CamelCaseToUnderscroreCase(nameof(MailTrafficTransform)) + "_date"));
        // Done is called whether or not Execute reported success, so a failure shows up only in
        // the returned State.
        idxTagObj.Done();
        return State;
    }
} 
