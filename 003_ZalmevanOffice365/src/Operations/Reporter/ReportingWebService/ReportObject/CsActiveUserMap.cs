/*
 * Maps CsActiveUser to a table with NHibernate mapping-by-code. Each row is identified by TenantId
 * and Date together, and the per-feature active-user counts and TenantName are stored as plain
 * columns.
 */
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class CsActiveUserMap : ClassMapping<CsActiveUser>
    {
        public static string tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(CsActiveUser).Name);
        public CsActiveUserMap()
        {
            Table(tableName);
            // NHibernate compares composite keys through the entity's Equals and GetHashCode, so
            // those must also depend on exactly TenantId and Date.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
            });

            Property(x => x.ActiveUsers);
            Property(x => x.ActiveIMUsers);
            Property(x => x.ActiveAudioUsers);
            Property(x => x.ActiveVideoUsers);
            Property(x => x.ActiveApplicationSharingUsers);
            Property(x => x.ActiveFileTransferUsers);
            Property(x => x.ActivePSTNConferencingUsers);
            Property(x => x.TenantName);
        }
    }
}
