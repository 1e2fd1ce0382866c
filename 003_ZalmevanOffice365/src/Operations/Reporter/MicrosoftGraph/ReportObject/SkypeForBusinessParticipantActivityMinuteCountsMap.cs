/*
 * Maps SkypeForBusinessParticipantActivityMinuteCounts to a table named from
 * UsageReport.tablePrefix and the type name, keyed on tenantId plus reportDate, and stores the
 * audiovideo value.
 */
using Zalmevan.Common.Utils;
using System.Web;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class SkypeForBusinessParticipantActivityMinuteCountsMap : NHibernate.Mapping.ByCode.Conformist.ClassMapping<SkypeForBusinessParticipantActivityMinuteCounts>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(SkypeForBusinessParticipantActivityMinuteCounts).Name);

        public SkypeForBusinessParticipantActivityMinuteCountsMap()
        {
            Table(tableName);
            // Two objects for the same tenant and date share one key.
            ComposedId(map => { map.Property(x => x.tenantId); map.Property(x => x.reportDate); });
            this.Property(x => x.audiovideo);
        }
    }
}
