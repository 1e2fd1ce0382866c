/*
 * Maps the MailDetailTransportRule report object to its table with NHibernate's by-code mapping.
 * The table name joins BaseReportObject.tablePrefix with the class name passed through
 * CamelCaseToUnderscroreCase, so renaming the class changes the table. The Id comes from a
 * database sequence, and each listed property is mapped with default settings.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class MailDetailTransportRuleMap : ClassMapping<MailDetailTransportRule>
    {
        public MailDetailTransportRuleMap()
        {
            Table(BaseReportObject.tablePrefix + typeof(MailDetailTransportRule).Name.CamelCaseToUnderscroreCase());
            Id(x => x.Id, map => map.Generator(Generators.Sequence));
            Property(x => x.TenantId);
            Property(x => x.Action);
            Property(x => x.Date);
            Property(x => x.Direction);
            Property(x => x.Domain);
            Property(x => x.EventType);
            Property(x => x.MessageId);
            Property(x => x.MessageSize);
            Property(x => x.MessageTraceId);
            Property(x => x.Organization);
            Property(x => x.RecipientAddress);
            Property(x => x.SenderAddress);
            Property(x => x.Subject);
            Property(x => x.TransportRule);
        }
    }
}
