/*
 * Maps the LicenseUsage entity to its table with NHibernate's by-code mapping. Rows are keyed by
 * tenant, date, account name, account object id and SKU id together, and the unit counts, SKU
 * details, subscription ids and service status are plain columns.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class LicenseUsageMap : ClassMapping<LicenseUsage>
    {
        /// <summary>
        /// Evaluated once per type: the shared prefix from BaseReportObject plus the converted type
        /// name, so renaming LicenseUsage changes the table name.
        /// </summary>
        public static string tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(LicenseUsage).Name);

        public LicenseUsageMap()
        {
            Table(tableName);

            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
                map.Property(x => x.AccountName);
                map.Property(x => x.AccountObjectId);
                map.Property(x => x.SkuId);
            });

            Property(x => x.AccountSkuId);
            Property(x => x.SkuPartNumber);
            Property(x => x.ActiveUnits);
            Property(x => x.ConsumedUnits);
            Property(x => x.SuspendedUnits);
            Property(x => x.WarningUnits);
            Property(x => x.LockedOutUnits);
            // Only these two string columns get an explicit length of 4001.
            Property(x => x.SubscriptionIds, mapping => { mapping.Length(4001); });
            Property(x => x.ServiceStatus, mapping => { mapping.Length(4001); });
        }
    }
}
