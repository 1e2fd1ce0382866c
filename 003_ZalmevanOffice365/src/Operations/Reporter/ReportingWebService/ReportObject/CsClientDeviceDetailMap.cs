/*
 * Maps CsClientDeviceDetail with NHibernate mapping-by-code. It uses a three-part composite key of
 * TenantId, Date and UserName, and the other listed properties become plain columns.
 */
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class CsClientDeviceDetailMap : ClassMapping<CsClientDeviceDetail>
    {
        public static string tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(CsClientDeviceDetail).Name);
        public CsClientDeviceDetailMap()
        {
            Table(tableName);
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
                // Adding or removing a key part here must be matched in the entity's Equals and
                // GetHashCode, which NHibernate uses to compare composite identifiers.
                map.Property(x => x.UserName);
            });

            Property(x => x.TenantGuid);
            Property(x => x.TenantName);
            Property(x => x.WindowsActivities);
            Property(x => x.WindowsPhoneActivities);
            Property(x => x.AndroidActivities);
            Property(x => x.iPhoneActivities);
            Property(x => x.iPadActivities);
        }
    }
}
