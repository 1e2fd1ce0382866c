/*
 * Maps MailTrafficSummaryCrunch to its table for NHibernate, with a composite key of tenant, date
 * and period and nine count columns.
 */
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject.CrunchedReportObject
{
    public class MailTrafficSummaryCrunchMap : ClassMapping<MailTrafficSummaryCrunch>
    {
        public MailTrafficSummaryCrunchMap()
        {
            // The table name is the shared prefix, then "c_", then the class name passed through
            // StringUtil.CamelCaseToUnderscroreCase.
            Table(BaseReportObject.tablePrefix + "c_" + StringUtil.CamelCaseToUnderscroreCase(typeof(MailTrafficSummaryCrunch).Name));
            // There is no generated id, so one row exists per tenant, date and period.
            ComposedId(id =>
            {
                id.Property(x => x.TenantId);
                id.Property(x => x.Date);
                id.Property(x => x.Period);
            });
            // Only the properties listed here are persisted.
            Property(x => x.SentMailCount);
            Property(x => x.ReceivedMailCount);
            Property(x => x.SentSpamCount);
            Property(x => x.ReceivedSpamCount);
            Property(x => x.SentPhishCount);
            Property(x => x.ReceivedPhishCount);
            Property(x => x.SentMalwareCount);
            Property(x => x.ReceivedMalwareCount);
            Property(x => x.TotalMalwaresCount);
        }
    }
}
