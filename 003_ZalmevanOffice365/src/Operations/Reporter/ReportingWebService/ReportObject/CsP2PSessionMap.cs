/*
 * Maps CsP2PSession with NHibernate mapping-by-code, keyed on TenantId and Date. ID, the five
 * per-kind session counts, TenantGuid, TenantName and TotalP2PSessions are plain columns.
 */
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class CsP2PSessionMap : ClassMapping<CsP2PSession>
    {
        /// <summary>
        /// The static initializer computes this once, so renaming the class points this mapping at
        /// a different table.
        /// </summary>
        public static string tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(CsP2PSession).Name);
        public CsP2PSessionMap()
        {
            Table(tableName);
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
            });

            Property(x => x.ID);
            Property(x => x.P2PApplicationSharingSessions);
            Property(x => x.P2PAudioSessions);
            Property(x => x.P2PFileTransferSessions);
            Property(x => x.P2PIMSessions);
            Property(x => x.P2PVideoSessions);
            Property(x => x.TenantGuid);
            Property(x => x.TenantName);
            Property(x => x.TotalP2PSessions);
        }
    }
}
