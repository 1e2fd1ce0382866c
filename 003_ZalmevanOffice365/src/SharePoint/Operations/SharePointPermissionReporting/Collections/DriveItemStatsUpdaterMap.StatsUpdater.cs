using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.StatsUpdater;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
    /// <summary>
    /// The DriveItem to DocumentLibStats map in the StatsUpdaterMapping form that
    /// Updater.GetChangedStatsForItemV2 reads (type.boolConditions, type.boolConditionWithValue):
    /// each condition names the item flag and the file counter, then the folder counter, that it
    /// moves. Only the counters whose item flag is plain from the names are mapped; the ones that
    /// DocumentLibStats.transform derives (not shared, internal) follow from these.
    /// </summary>
    public class DriveItemStatsUpdaterMap : StatsUpdaterMapping<DriveItem, DocumentLibStats>
    {
        public DriveItemStatsUpdaterMap()
        {
            type.boolType(x => x.isFile || x.isFolder, y => y.fileCount, y => y.folderCount);
            type.boolType(x => x.isShared, y => y.fileSharedCount, y => y.folderSharedCount);
            type.boolType(x => x.isSharedExternally, y => y.filesSharedExternallyCount, y => y.foldersSharedExternallyCount);
            type.boolType(x => x.createdByUser, y => y.totalFilesCreatedByUser, y => y.totalFoldersCreatedByUser);
            type.boolType(x => x.createdByExternalUser, y => y.totalFilesCreatedByExternalUsers, y => y.totalFoldersCreatedByExternalUsers);
            type.boolType(x => x.hasOnlyRootPermissions, y => y.filesWithOnlyRootPermission, y => y.foldersWithOnlyRootPermission);

            // File-only counters: the folder counter is left out and the condition asks for a file.
            type.boolType(x => x.isFile && x.hasUniquePermissions, y => y.filesWithUniquePermission);
            type.boolType(x => x.isFile && x.sharedWithGroups, y => y.totalFilesSharedWithGroups);
            type.boolType(x => x.isFile && x.sharedWithSharepointGroups, y => y.totalFilesSharedWithSharePointGroups);
            type.boolType(x => x.isFile && x.sharedWithO365Groups, y => y.totalFilesSharedWithO365Groups);
            type.boolType(x => x.isFile && x.isMalware, y => y.totalMalwareFiles);
            type.boolType(x => x.isFile && x.isMalware && x.createdByUser, y => y.totalMalwareFilesCreatedByUser);
            type.boolType(x => x.isFile && x.isMalware && x.createdByExternalUser, y => y.totalMalwareFilesCreatedByExternalUser);
            type.boolType(x => x.isFile && x.isMalware && x.createdByApplication, y => y.totalMalwareFilesCreatedByApplication);

            // A folder's size is the sum of the sizes of the files under it.
            type.boolTypeWithValue(x => x.isFile, y => y.folderSize, z => z.size);
        }
    }
}
