/*
 * Declares how SharePointFileOperation audit records are projected into AggregatedDriveItemStats
 * rows, entirely through builder calls made in the constructor. The Day period type is requested,
 * along with a period field, a tenant scope pair, a date pair and site, web and list grouping
 * pairs. A second scope takes only a target field. A conditional block then adds one CountDistinct
 * rule per file or folder operation code. Each rule filters on OperationId, keys on
 * ListItemUniqueId and writes to its own target field.
 */
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByCode;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main.SpodAggregations
{
    /// <summary>
    /// The first type argument is the source audit record and the second is the stats row.
    /// Selectors named x point at the stats row and selectors named y point at the source record.
    /// </summary>
    public class AuditFileOperationsAggregationMap : ProjectionMapping<SharePointFileOperation, AggregatedDriveItemStats>
    {
        /// <summary>
        /// Declaration only. Every rule is registered when the instance is built, and the class
        /// holds no state of its own, so nothing has to be called afterwards.
        /// </summary>
        public AuditFileOperationsAggregationMap()
        {
            // Only PeriodType.Day is passed, so Day is the single period type this mapping
            // requests.
            PeriodTypes(PeriodType.Day);
            // Names the stats field that receives the period value. No source property is given
            // for it.
            Period(x => x.period);

            // Pairs the stats tenantId with the source TenantId, so rows from different tenants
            // are kept apart under this scope.
            Scope(x => x.tenantId, y => y.TenantId);

            // The source CreationTime supplies the date written to dateTime. The event timestamp,
            // not any processing time, decides which period a record lands in.
            Date(x => x.dateTime, y => y.CreationTime);

            // Site, WebId and ListId each become a grouping key, so counts are kept per list
            // rather than per tenant. Removing one of these calls would merge the counts of the
            // items it used to separate.
            GroupBy(x => x.siteId, y => y.Site);
            GroupBy(x => x.webId, y => y.WebId);
            GroupBy(x => x.listId, y => y.ListId);

            // Unlike the tenant scope, this call takes only the target field, so no source
            // property is paired with scopeKey here.
            Scope(x => x.scopeKey);

            // All counting rules below sit inside this delegate. Each rule passes null as its
            // third argument, and every rule is declared in the same way.
            ConditionalProjection(() =>
            {
                #region Files
                // Only records whose OperationId equals the FileAccessed code qualify. They are
                // counted by ListItemUniqueId. Example: three FileAccessed events on two distinct
                // item IDs would give filesAccessed 2 under a distinct count.
                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FileAccessed,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.filesAccessed);

                // The enum is cast to int before the comparison with OperationId. Renumbering an
                // OperationType member would silently send its events to no counter or to a
                // different one.
                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FileCheckInFile,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.filesCheckedIn);

                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FileCheckOutFile,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.filesCheckedOut);

                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FileCopied,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.filesCopied);

                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FileDeleted,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.filesDeleted);

                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FileDiscardCheckOutFile,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.filesDiscardedCheckout);

                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FileDownloaded,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.filesDownloaded);

                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FileModified,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.filesModified);

                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FileMoved,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.filesMoved);

                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FileRenamed,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.filesRenamed);

                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FileRestored,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.filesRestored);

                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FileUploaded,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.filesUploaded);

                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FilePreviewed,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.filesPreviewed);

                // The operation code named FileFromGetFileByServerRelativePath is stored in the
                // field named filesFetched, so the field name and the enum name do not match.
                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FileFromGetFileByServerRelativePath,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.filesFetched);

                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FileViewed,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.filesViewed);

                // First-stage permanent deletions go to filesDeletedFirstRecycleBin. The
                // second-stage code is counted separately in the next rule.
                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FilePermanentlyDeletedFromRecycleBin,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.filesDeletedFirstRecycleBin);

                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FilePermanentlyDeletedFromSecondStageRecycleBin,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.filesDeletedSecondRecycleBin);

                // The target field here is the singular fileMalwareDetected, unlike its plural
                // neighbours. Any code that reads this field must use that exact name.
                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FileMalwareDetected,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.fileMalwareDetected);

                // This is the last file rule. Any new file operation code needs its own
                // CountDistinct call and a matching field on AggregatedDriveItemStats.
                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FileVersionAllMinorsRecycled,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.filesVersionAllMinorsRecycled);
                #endregion

                #region Folders
                // Folder rules also key on ListItemUniqueId, but they write to folder fields only,
                // so a folder event never raises a file counter even when the keys are the same.
                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FolderAccessed,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.foldersAccessed);

                // The code named FolderCheckInFile feeds foldersCheckedIn. The same naming applies
                // to FolderCheckOutFile in the next rule.
                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FolderCheckInFile,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.foldersCheckedIn);

                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FolderCheckOutFile,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.foldersCheckedOut);

                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FolderCopied,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.foldersCopied);

                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FolderDeleted,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.foldersDeleted);

                // FolderDiscardCheckOut has no "File" suffix, unlike FileDiscardCheckOutFile in
                // the file section.
                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FolderDiscardCheckOut,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.foldersDiscardedCheckout);

                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FolderDownloaded,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.foldersDownloaded);

                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FolderModified,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.foldersModified);

                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FolderMoved,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.foldersMoved);

                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FolderRenamed,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.foldersRenamed);

                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FolderRestored,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.foldersRestored);

                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FolderUploaded,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.foldersUploaded);

                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FolderPreviewed,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.foldersPreviewed);

                // FolderCreated has no counterpart in the file section, so no filesCreated counter
                // is filled by this mapping.
                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FolderCreated,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.foldersCreated);

                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FolderPermanentlyDeletedFromRecycleBin,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.foldersDeletedFirstRecycleBin);

                // This is the last rule in the delegate. Records whose OperationId matches none of
                // the predicates above add to none of these counters.
                Conditional.CountDistinct<SharePointFileOperation>(x => x.OperationId == (int)OperationType.FolderPermanentlyDeletedFromSecondStageRecycleBin,
                        x => x.ListItemUniqueId,
                        null,
                        t => t.foldersDeletedSecondRecycleBin);
                #endregion
            });
        }
    }
}
