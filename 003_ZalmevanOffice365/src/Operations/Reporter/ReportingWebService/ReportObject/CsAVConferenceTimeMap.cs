/*
 * Maps CsAVConferenceTime to its table with NHibernate mapping-by-code. TenantId and Date form the
 * composite identifier, and the remaining properties become plain columns.
 */
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class CsAVConferenceTimeMap : ClassMapping<CsAVConferenceTime>
    {
        /// <summary>
        /// The static initializer fixes the name once per process, so renaming the class points the
        /// mapping at a different table.
        /// </summary>
        public static string tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(CsAVConferenceTime).Name);
        public CsAVConferenceTimeMap()
        {
            Table(tableName);
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
            });

            Property(x => x.AVConferenceMinutes);
            // ID is stored as an ordinary column, because row identity comes from the composite
            // key above.
            Property(x => x.ID);
            Property(x => x.TenantName);
        }
    }
}
