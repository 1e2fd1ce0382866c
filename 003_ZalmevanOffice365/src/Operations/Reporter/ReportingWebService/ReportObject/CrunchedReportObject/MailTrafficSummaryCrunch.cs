/*
 * Holds one hourly, per-tenant summary of mail traffic counts, with attributes that tell the
 * periodic aggregator how to project each field: Date by its minimum, Period from the date-time
 * period, and each count as a sum of a named MailTrafficSummaryTransform member. Equals and
 * GetHashCode both use only TenantId and Date, so two rows that differ in Period or in any count
 * still compare equal.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject.CrunchedReportObject;

/// <summary>
/// Only the hourly period type is declared for aggregating this record.
/// </summary>
[AggregationPeriodTypes(PeriodType.Hour)]
public class MailTrafficSummaryCrunch : BaseReportObject
{
    [Scope("TenantId")]
    public override int TenantId { get; set; }

    [PeriodicAggregation(ProjectionType.Min, nameof(Date))]
    public virtual DateTime Date { get; set; }

    [PeriodicAggregation(ProjectionType.DateTimePeriod)]
    public virtual int Period { get; set; }

    [PeriodicAggregation(ProjectionType.Sum, nameof(MailTrafficSummaryTransform.TopMailSender))]
    public virtual int SentMailCount { get; set; }

    [PeriodicAggregation(ProjectionType.Sum, nameof(MailTrafficSummaryTransform.TopMailRecipient))]
    public virtual int ReceivedMailCount { get; set; }

    [PeriodicAggregation(ProjectionType.Sum, nameof(MailTrafficSummaryTransform.TopMalware))]
    public virtual int TotalMalwaresCount { get; set; }

    [PeriodicAggregation(ProjectionType.Sum, nameof(MailTrafficSummaryTransform.TopSpamSender))]
    public virtual int SentSpamCount { get; set; }

    [PeriodicAggregation(ProjectionType.Sum, nameof(MailTrafficSummaryTransform.TopSpamRecipient))]
    public virtual int ReceivedSpamCount { get; set; }

    [PeriodicAggregation(ProjectionType.Sum, nameof(MailTrafficSummaryTransform.TopPhishSender))]
    public virtual int SentPhishCount { get; set; }

    [PeriodicAggregation(ProjectionType.Sum, nameof(MailTrafficSummaryTransform.TopPhishRecipient))]
    public virtual int ReceivedPhishCount { get; set; }

    [PeriodicAggregation(ProjectionType.Sum, nameof(MailTrafficSummaryTransform.TopMalwareSender))]
    public virtual int SentMalwareCount { get; set; }

    [PeriodicAggregation(ProjectionType.Sum, nameof(MailTrafficSummaryTransform.TopMalwareRecipient))]
    public virtual int ReceivedMalwareCount { get; set; }

    public override bool Equals(object obj)
    {
        // A null argument gives false, because the null-conditional makes the left side null,
        // which never equals an int; Period is not compared.
        if (((MailTrafficSummaryCrunch)obj)?.TenantId == TenantId && ((MailTrafficSummaryCrunch)obj).Date == Date)
        {
            return true;
        }

        return false;
    }

    public override int GetHashCode()
    {
        var items = new List<object>
            {
                TenantId,
                Date
            };

        // Hashes the joined text, for example TenantId 5 gives "5|" followed by the Date's string
        // form, so objects that Equals treats as equal share a hash.
        return string.Join("|", items).GetHashCode();
    }
}
