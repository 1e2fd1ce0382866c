/*
 * Maps MailFilterList to a table named from BaseReportObject.tablePrefix plus the converted class
 * name, with a sequence-generated Id and the tenant and text columns stored as plain properties.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class MailFilterListMap : ClassMapping<MailFilterList>
    {
        public MailFilterListMap()
        {
            Table(BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(MailFilterList).Name));

            // The database sequence supplies Id on insert, so new objects need no Id set
            // beforehand.
            Id(x => x.Id, map => map.Generator(Generators.Sequence));
            Property(x => x.TenantId);
            Property(x => x.Display);
            Property(x => x.Domain);
            Property(x => x.Organization);
            Property(x => x.ParentTarget);
            Property(x => x.ParentValue);
            Property(x => x.SelectionTarget);
            Property(x => x.Value);
        }
    }
}
