/*
 * Maps CsConference with NHibernate mapping-by-code. Rows are keyed on TenantId and Date, and
 * every per-kind count, TotalConferences, ID and TenantName are stored as plain columns.
 */
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class CsConferenceMap : ClassMapping<CsConference>
    {
        public static string tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(CsConference).Name);
        public CsConferenceMap()
        {
            Table(tableName);
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
            });

            Property(x => x.ApplicationSharingConferences);
            Property(x => x.AVConferences);
            // ID is an ordinary column and not the identifier, so NHibernate does not generate it
            // or use it to locate rows.
            Property(x => x.ID);
            Property(x => x.IMConferences);
            Property(x => x.TelephonyConferences);
            Property(x => x.TenantName);
            Property(x => x.TotalConferences);
            Property(x => x.WebConferences);
            Property(x => x.PSTNConferences);
        }
    }
}
