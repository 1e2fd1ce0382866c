/*
 * Defines an outbound connector report row with domain, name and organization, and maps it with a
 * sequence-generated Id and one column per property.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class OutboundConnectorReport : BaseReportObject
    {
        public virtual long Id { get; set; }
        public virtual string Domain { get; set; }
        public virtual string Name { get; set; }
        public virtual string Organization { get; set; }
    }

    public class OutboundConnectorReportMap : ClassMapping<OutboundConnectorReport>
    {
        public OutboundConnectorReportMap()
        {
            // The table name comes from the class name OutboundConnectorReport, not from this
            // file's name, so renaming the class changes the table.
            Table(BaseReportObject.tablePrefix + typeof(OutboundConnectorReport).Name.CamelCaseToUnderscroreCase());

            Id(x => x.Id, map => map.Generator(Generators.Sequence));
            Property(x => x.TenantId);
            Property(x => x.Domain);
            Property(x => x.Name);
            Property(x => x.Organization);
        }
    }
}
