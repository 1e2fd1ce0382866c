/*
 * Maps DailySummaryReport to a database table with NHibernate mapping-by-code. The table name is
 * built by passing "spod_analytics" plus the class name through CamelCaseToUnderscroreCase. Seven
 * properties form a composite key, and each other listed property becomes an ordinary column under
 * NHibernate's default naming.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
public class DailySummaryReportMap : ClassMapping<DailySummaryReport>
{

	/// <summary>
	/// Evaluated once, when the type is initialized, and read by the constructor, so every
	/// DailySummaryReportMap instance uses the same value.
	/// </summary>
	public static string tableName = StringUtil.CamelCaseToUnderscroreCase("spod_analytics" + typeof(DailySummaryReport).Name);

    public DailySummaryReportMap()
    {
        Table(tableName);
        // Because reportDateTime is part of the key, the same item under the same tenant, site
        // type, site, drive and parent gets a separate row for each report time.
        ComposedId(map =>
        {
            map.Property((DailySummaryReport x) => x.tenantId);
            map.Property((DailySummaryReport x) => x.siteType);
            map.Property((DailySummaryReport x) => x.siteIdPk);
            map.Property((DailySummaryReport x) => x.driveIdPk);
            map.Property((DailySummaryReport x) => x.parentIdPk);
            map.Property((DailySummaryReport x) => x.id);
            map.Property((DailySummaryReport x) => x.reportDateTime);
        });
        Property(x => x.siteId);
        Property(x => x.siteWebId);
        Property(x => x.storageUsed);
        Property(x => x.quotaDeleted);
        Property(x => x.quotaRemaining);
        Property(x => x.quotaTotal);
        Property(x => x.quotaUsed);
        Property(x => x.fileCount);
        Property(x => x.folderCount);
        Property(x => x.fileSharedCount);
        Property(x => x.folderSharedCount);
        Property(x => x.foldersSharedExternallyCount);
        Property(x => x.filesSharedExternallyCount);
        Property(x => x.storageGrowth);
        Property(x => x.fileGrowth);
        Property((x) => x.storageUsedCalculated);
        Property((x) => x.storageGrowthCalculated);
    }

}
}
