/*
 * Maps CsClientDevice with NHibernate mapping-by-code, with one row per TenantId and Date.
 * TenantGuid, TenantName and the per-platform user counts are stored as plain columns.
 */
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class CsClientDeviceMap : ClassMapping<CsClientDevice>
    {
        public static string tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(CsClientDevice).Name);
        public CsClientDeviceMap()
        {
            Table(tableName);
            // Two saves with the same TenantId and Date address the same row, matching how
            // CsClientDevice.Equals decides equality.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
            });

            Property(x => x.TenantGuid);
            Property(x => x.TenantName);
            Property(x => x.WindowsUsers);
            Property(x => x.WindowsPhoneUsers);
            Property(x => x.AndroidUsers);
            Property(x => x.iPhoneUsers);
            Property(x => x.iPadUsers);
        }
    }
}
