/*
 * Declares how NHibernate stores MailTrafficSummaryTransform objects: one table, a three-part key,
 * and one column per listed property.
 */
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;
public class MailTrafficSummaryTransformMap : ClassMapping<MailTrafficSummaryTransform>
{
    public MailTrafficSummaryTransformMap()
    {
        // The table name is BaseReportObject.tablePrefix, then "t_", then the class name passed
        // through CamelCaseToUnderscroreCase, so renaming the class also renames the table.
        Table($"{BaseReportObject.tablePrefix}t_{nameof(MailTrafficSummaryTransform).CamelCaseToUnderscroreCase()}");
        // TenantId, Date and Name together identify a row, so a second object with the same three
        // values is the same entity.
        ComposedId(map =>
        {
            map.Property(x => x.TenantId);
            map.Property(x => x.Date);
            map.Property(x => x.Name);
        });
        Property(x => x.TopMailSender);
        Property(x => x.TopMailRecipient);
        Property(x => x.TopSpamSender);
        Property(x => x.TopSpamRecipient);
        Property(x => x.TopPhishSender);
        Property(x => x.TopPhishRecipient);
        Property(x => x.TopMalwareSender);
        Property(x => x.TopMalwareRecipient);
        Property(x => x.TopMalware);
        Property(x => x.TopMalwareSent);
        Property(x => x.TopMalwareReceived);
        Property(x => x.InboundDLPHits);
        Property(x => x.OutboundDLPHits);
        Property(x => x.InboundTranspotRuleHits);
        Property(x => x.OutboundTransportRuleHits);
        Property(x => x.InboundDLPPolicyHits);
        Property(x => x.OutboundDLPPolicyHits);
    }
}
