/*
 * Maps CsP2PAVTime with NHibernate mapping-by-code. TenantId and Date form the composite
 * identifier, and ID, TenantGuid, TenantName and the two minute totals are plain columns.
 */
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class CsP2PAVTimeMap : ClassMapping<CsP2PAVTime>
    {
        public static string tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(CsP2PAVTime).Name);
        public CsP2PAVTimeMap()
        {
            Table(tableName);
            // These key properties must stay the same as those used in CsP2PAVTime.Equals and
            // GetHashCode.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
            });

            Property(x => x.ID);
            Property(x => x.TenantGuid);
            Property(x => x.TenantName);
            Property(x => x.TotalAudioMinutes);
            Property(x => x.TotalVideoMinutes);
        }
    }
}
