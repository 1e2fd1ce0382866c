/*
 * Defines an MX record report row and its NHibernate mapping. Each row records, for one domain,
 * its highest-priority mail host and that host's address, the organization, and two flags. The map
 * names the table from the class name and registers each property as a column.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class MxRecordReport : BaseReportObject
    {
        public virtual long Id { get; set; }
        public virtual string Domain { get; set; }
        public virtual string HighestPriorityMailhost { get; set; }
        public virtual string HighestPriorityMailhostIpAddress { get; set; }
        public virtual string Organization { get; set; }
        public virtual bool PointsToService { get; set; }
        public virtual bool RecordExists { get; set; }
    }

    public class MxRecordReportMap : ClassMapping<MxRecordReport>
    {
        public MxRecordReportMap()
        {
            Table(BaseReportObject.tablePrefix + typeof(MxRecordReport).Name.CamelCaseToUnderscroreCase());

            // Id is the row key and is filled from a database sequence when NHibernate saves a new
            // row, so a new row needs no Id set before saving.
            Id(x => x.Id, map => map.Generator(Generators.Sequence));
            Property(x => x.TenantId);
            Property(x => x.Domain);
            Property(x => x.HighestPriorityMailhost);
            Property(x => x.HighestPriorityMailhostIpAddress);
            Property(x => x.Organization);
            Property(x => x.PointsToService);
            Property(x => x.RecordExists);
        }
    }
}
