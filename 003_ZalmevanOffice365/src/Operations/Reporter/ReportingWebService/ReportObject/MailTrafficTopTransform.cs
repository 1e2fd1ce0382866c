/*
 * Holds one row of inbound (Ib) and outbound (Ob) mail-traffic counters for each tenant, period,
 * date and name, and maps that row to a table with NHibernate. Equals and GetHashCode use the same
 * four fields that the mapping uses as its composite key. NHibernate relies on that match to
 * connect a detached object to its stored row. The properties are virtual because NHibernate
 * requires this for the proxies it builds.
 */
using System;
using System.Collections.Generic;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;
public class MailTrafficTopTransform : BaseReportObject
{
    public virtual DateTime Date { set; get; }
    public virtual string Domain { set; get; }
    public virtual string Name { set; get; }
    public virtual int Period { set; get; }
    public virtual string Organization { set; get; }
    public virtual int IbDlpActionHits { set; get; }
    public virtual int IbDlpMessages { set; get; }
    public virtual int IbDlpPolicyFalsePositive { set; get; }
    public virtual int IbDlpPolicyHits { set; get; }
    public virtual int IbDlpPolicyOverride { set; get; }
    public virtual int IbDlpRuleHits { set; get; }
    public virtual int IbGoodMail { set; get; }
    public virtual int IbMalware { set; get; }
    public virtual int IbSpamContentFiltered { set; get; }
    public virtual int IbSpamEnvelopeBlock { set; get; }
    public virtual int IbSpamIPBlock { set; get; }
    public virtual int IbTopMailUser { set; get; }
    public virtual int IbTopMalware { set; get; }
    public virtual int IbTopMalwareUser { set; get; }
    public virtual int IbTopSpamUser { set; get; }
    public virtual int IbTransportRuleActions { set; get; }
    public virtual int IbTransportRuleHits { set; get; }
    public virtual int IbTransportRuleMessages { set; get; }

    public virtual int ObDlpActionHits { set; get; }
    public virtual int ObDlpMessages { set; get; }
    public virtual int ObDlpPolicyFalsePositive { set; get; }
    public virtual int ObDlpPolicyHits { set; get; }
    public virtual int ObDlpPolicyOverride { set; get; }
    public virtual int ObDlpRuleHits { set; get; }
    public virtual int ObGoodMail { set; get; }
    public virtual int ObMalware { set; get; }
    public virtual int ObSpamContentFiltered { set; get; }
    public virtual int ObSpamEnvelopeBlock { set; get; }
    public virtual int ObSpamIPBlock { set; get; }
    public virtual int ObTopMailUser { set; get; }
    public virtual int ObTopMalware { set; get; }
    public virtual int ObTopMalwareUser { set; get; }
    public virtual int ObTopSpamUser { set; get; }
    public virtual int ObTransportRuleActions { set; get; }
    public virtual int ObTransportRuleHits { set; get; }
    public virtual int ObTransportRuleMessages { set; get; }

    /// <summary>
    /// Two instances are equal when TenantId, Period, Date and Name all match; the counters, Domain
    /// and Organization are ignored. A null argument gives false because null?.Period is a null
    /// int?, which never equals an int. An argument of another type makes the cast throw
    /// InvalidCastException.
    /// </summary>
    public override bool Equals(object obj) //for merge()
    {
        MailTrafficTopTransform mailTrafficTopTransform = (MailTrafficTopTransform)obj;
        if (mailTrafficTopTransform?.TenantId == TenantId &&
            mailTrafficTopTransform?.Period == Period &&
            mailTrafficTopTransform?.Date == Date &&
            mailTrafficTopTransform?.Name == Name)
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
        // Joins the four key fields with "|" and hashes the resulting string, so instances that
        // are equal under Equals get the same hash. For example, TenantId t, Period 7, Date d and
        // Name "x" hash the text "t|7|d-as-text|x", and a null Name becomes an empty segment.
        return string.Join("|", new List<dynamic>() { TenantId, Period, Date, Name }).GetHashCode();
    }
}

/// <summary>
/// Keep the ComposedId fields below identical to the fields compared in Equals and GetHashCode,
/// because NHibernate relies on both to tell composite-key entities apart.
/// </summary>
public class MailTrafficTopTransformMap : ClassMapping<MailTrafficTopTransform>
{
    public MailTrafficTopTransformMap()
    {
        // The table name is the prefix, then "t_", then the underscored class name, built the same
        // way as in MailTrafficSummaryTransformMap.
        Table($"{BaseReportObject.tablePrefix}t_{nameof(MailTrafficTopTransform).CamelCaseToUnderscroreCase()}");

        ComposedId(map =>
        {
            map.Property(x => x.TenantId);
            map.Property(x => x.Period);
            map.Property(x => x.Date);
            map.Property(x => x.Name);
        });

        // Each counter becomes a plain column, and a counter left out of this list is neither read
        // nor written through this mapping.
        Property(x => x.IbDlpActionHits);
        Property(x => x.IbDlpMessages);
        Property(x => x.IbDlpPolicyFalsePositive);
        Property(x => x.IbDlpPolicyHits);
        Property(x => x.IbDlpPolicyOverride);
        Property(x => x.IbDlpRuleHits);
        Property(x => x.IbGoodMail);
        Property(x => x.IbMalware);
        Property(x => x.IbSpamContentFiltered);
        Property(x => x.IbSpamEnvelopeBlock);
        Property(x => x.IbSpamIPBlock);
        Property(x => x.IbTopMailUser);
        Property(x => x.IbTopMalware);
        Property(x => x.IbTopMalwareUser);
        Property(x => x.IbTopSpamUser);
        Property(x => x.IbTransportRuleActions);
        Property(x => x.IbTransportRuleHits);
        Property(x => x.IbTransportRuleMessages);

        // The outbound columns follow the same order and suffixes as the inbound block above.
        Property(x => x.ObDlpActionHits);
        Property(x => x.ObDlpMessages);
        Property(x => x.ObDlpPolicyFalsePositive);
        Property(x => x.ObDlpPolicyHits);
        Property(x => x.ObDlpPolicyOverride);
        Property(x => x.ObDlpRuleHits);
        Property(x => x.ObGoodMail);
        Property(x => x.ObMalware);
        Property(x => x.ObSpamContentFiltered);
        Property(x => x.ObSpamEnvelopeBlock);
        Property(x => x.ObSpamIPBlock);
        Property(x => x.ObTopMailUser);
        Property(x => x.ObTopMalware);
        Property(x => x.ObTopMalwareUser);
        Property(x => x.ObTopSpamUser);
        Property(x => x.ObTransportRuleActions);
        Property(x => x.ObTransportRuleHits);
        Property(x => x.ObTransportRuleMessages);
    }
}
