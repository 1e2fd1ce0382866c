/*
 * Declares in its constructor how AggregatedDriveItemStats records are rolled up. Only the daily
 * period type is set, and it is also the initial target level. The period, the tenant scope and
 * the date are read from fields of each record. Records are grouped by site id and web id, with
 * scopeKey added as a further scope. Every file, folder, page and sharing activity counter listed
 * below is summed.
 */
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByCode;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main.SpodAggregations;

public class AuditSiteLevelAggregationMap : ProjectionMapping<AggregatedDriveItemStats>
{
    public AuditSiteLevelAggregationMap()
    {
        PeriodTypes(Zalmevan.Common.Constants.PeriodType.Daily);

        //Defining the initial target period level
        InitialTargetPeriod(Zalmevan.Common.Constants.PeriodType.Daily);

        // These selectors name the record fields that carry the period, the tenant scope and the
        // timestamp.
        Period(x => x.period);
        Scope(x => x.tenantId);
        Date(x => x.dateTime);

        GroupBy(x => x.siteId);//Here we add other dimensions
        GroupBy(x => x.webId);
        // A second Scope call adds scopeKey alongside tenantId, after the site and web groupings.
        Scope(x => x.scopeKey); 
        Sum(t => t.filesAccessed);
        Sum(t => t.filesCheckedIn);
        Sum(t => t.filesCheckedOut);
        Sum(t => t.filesCopied);
        Sum(t => t.filesDeleted);
        Sum(t => t.filesDiscardedCheckout);
        Sum(t => t.filesDownloaded);
        Sum(t => t.filesModified);
        Sum(t => t.filesMoved);
        Sum(t => t.filesRenamed);
        Sum(t => t.filesRestored);
        Sum(t => t.filesUploaded);
        Sum(t => t.filesPreviewed);
        Sum(t => t.filesFetched);
        Sum(t => t.filesViewed);
        Sum(t => t.filesDeletedFirstRecycleBin);
        Sum(t => t.filesDeletedSecondRecycleBin);
        Sum(t => t.fileMalwareDetected);
        Sum(t => t.filesVersionAllMinorsRecycled);
        
        // Folder activity counters are summed the same way as the file counters above.
        Sum(t => t.foldersAccessed);
        Sum(t => t.foldersCheckedIn);
        Sum(t => t.foldersCheckedOut);
        Sum(t => t.foldersCopied);
        Sum(t => t.foldersDeleted);
        Sum(t => t.foldersDiscardedCheckout);
        Sum(t => t.foldersDownloaded);
        Sum(t => t.foldersModified);
        Sum(t => t.foldersMoved);
        Sum(t => t.foldersRenamed);
        Sum(t => t.foldersRestored);
        Sum(t => t.foldersUploaded);
        Sum(t => t.foldersPreviewed);
        Sum(t => t.foldersCreated);
        Sum(t => t.foldersDeletedFirstRecycleBin);
        Sum(t => t.foldersDeletedSecondRecycleBin);
        
        // Page activity counters.
        Sum(t => t.pageAccessed);
        Sum(t => t.pagesViewed);
        Sum(t => t.pagesDeleted);
        Sum(t => t.pagesDownloaded);
        Sum(t => t.pagesModified);
        Sum(t => t.pagesUploaded);
        Sum(t => t.pagesPreviewed);
        
        // Sharing and link-access counters end the list; a counter with no Sum line here is not
        // summed by this map.
        Sum(t => t.filesSharedWithOrgLinks);
        Sum(t => t.filesSharedAnonymously);
        Sum(t => t.filesAccessedWithAnonLinks);
        Sum(t => t.filesAccessedWithOrgLinks);
        Sum(t => t.filesSharedWithSecureLink);
        Sum(t => t.filesAccesesedWithSecureLinks);
    }
}
