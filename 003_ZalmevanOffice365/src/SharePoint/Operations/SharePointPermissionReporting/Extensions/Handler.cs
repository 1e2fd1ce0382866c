/*
 * Handles a drive item that was deleted or moved by updating the database records and caches
 * around it. The item's parent path is expanded into the list of its ancestor folder paths. Those
 * ancestors get a fresh child count and size from Graph and are saved. For a folder, its live
 * descendants are found by hex path prefix. When persisting, every affected item gets its deleted
 * or moved flags set, its stats recomputed and its entry recorded in the updated-items cache. The
 * shared stats cache is then reloaded and written. The same ancestor-path logic also loads
 * inherited permission collections.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Models;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Cache;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;

/// <summary>
/// The two static methods share no state; each builds its own ancestor path list.
/// </summary>
public class Handler
{
    /// <summary>
    /// Returns the updated ancestors, then the item itself, then any descendants. With persist
    /// false, descendants are returned without flag changes and no stats or cache work is done.
    /// </summary>
    public static List<DriveItem> Deleted(DriveItem file, DriveItem dbItem, GetStatV2 getStats, StatsCacheV2 statsCache, UpdatedDriveItemsCache updatedDriveItem, bool persist = true)
    {
        // Clears per-call temporary state so ids queued by an earlier call are not reloaded again.
        getStats.ClearTempCache();
        statsCache.cacheIdsToBeLoaded.Clear();
        // A root item has no ancestors to update, so callers get null rather than a list.
        if (file?.isRoot ?? false) return null;
        string folderPath = file.parentReference?.path;
        var folderPathSegments = folderPath.Split('/').ToList();
        folderPathSegments.Add(file.name);

        // (e.g.,) drive:/root:/Files/SharePoint => [drive:/root:, drive:/root:/Files, drive:/root:/Files/SharePoint]
        var directoryColumn = folderPath.Split(':');
        // Splitting on ':' and restoring the colon leaves the drive root prefix, which becomes the
        // first ancestor path.
        directoryColumn[0] = directoryColumn[0] + ":";
        List<string> directoryPath = new List<string>();
        directoryPath.Add(directoryColumn[0]);
        // The loop starts at segment 4, so segments 0 to 3 are taken as the root prefix. It stops
        // before the appended item name, so only ancestors are produced. For parent
        // "/drives/d/root:/A/B" this gives "/drives/d/root:", "/drives/d/root:/A" and
        // "/drives/d/root:/A/B". Each path extends the previous entry, found at index i - 4.
        for (int i = 4; i < folderPathSegments.Count() - 1; i++)
        {
            var path = i == 4 ? directoryColumn[0] + "/" + folderPathSegments[i] : directoryPath.ElementAt(i - 4) + "/" + folderPathSegments[i];
            directoryPath.Add(path);
        }
        List<DriveItem> deletedFileItem = new List<DriveItem>();

        using (var session = DBService.GetSession())
        {
            var conjunction = Restrictions.Conjunction();
            conjunction.Add(Restrictions.In("fileReferencePath", directoryPath));
            var orders = new List<Order>() { Order.Asc("fileReferencePath") };

            Dictionary<string, DriveItem> dbDirectoryItems = new Dictionary<string, DriveItem>();
            foreach (var dbDirectoryItem in DBService.FetchDatabaseItems<DriveItem>(conjunction, orders, 1000))
            {
                // A copy already edited in this run takes precedence over the stored row, so
                // earlier changes are not lost. A deep copy keeps the cache entry unchanged here.
                if (updatedDriveItem.Items.ContainsKey(dbDirectoryItem.id))
                    dbDirectoryItems[dbDirectoryItem.id] = updatedDriveItem.Items[dbDirectoryItem.id].DeepCopy();
                else
                    dbDirectoryItems[dbDirectoryItem.id] = dbDirectoryItem;
            }
            var graphResponse = SpodUtil.GetItemsFromGraph(file.tenantIdPk, dbDirectoryItems.Keys.ToList(), file.driveId);

            foreach (var item in dbDirectoryItems.Values)
            {
                // First requires every ancestor id to be present in the batch Graph response.
                var graphItem = graphResponse.Where(x => x.responseReferenceId == item.id).First().body;
                item.folderChildCount = graphItem.folder?.childCount;
                item.size = graphItem.size;

                deletedFileItem.Add(item);
            }

            // Ancestor rows are saved here, before the deleted item itself is processed.
            DBService.BulkSaveOrUpdate(dbDirectoryItems.Values.ToList(), false);

            deletedFileItem.Add(file);
        }

        List<DriveItem> movedToItems = new List<DriveItem>();

        if (file.isFolder)
        {

            var conjunction = Restrictions.Conjunction();
            // The trailing "/%" matches descendants only, not the folder itself. Items already
            // deleted or moved are excluded so they are not processed twice.
            conjunction.Add(Restrictions.Like("hexFilePath", (file.hexFilePath) + "/%"));
            conjunction.Add(Restrictions.Where<DriveItem>(x => x.isDeleted == false && x.isMovedTo == false));

            var orders = new List<Order>() { Order.Asc("hexFilePath") };

            Dictionary<string, DriveItem> directoryItems = new Dictionary<string, DriveItem>();
            foreach (var directoryItem in DBService.FetchDatabaseItems<DriveItem>(conjunction, orders, 1000))
            {
                directoryItems[directoryItem.id] = directoryItem;
            }

            if (persist)//To check if the call is from Deleted() or MoveTo()
            {
                foreach (var item in directoryItems.Values)
                {
                    // The snapshot taken before the flags change serves as the earlier state for
                    // the stats lookup further down.
                    movedToItems.Add(item.DeepCopy());

                    if (file.isMoved || file.isMovedTo)
                        item.isMovedTo = true;

                    if (file.isDeleted)
                        item.isDeleted = true;
                }
            }
            deletedFileItem = deletedFileItem.Concat(directoryItems.Values).ToList();
        }
        if (persist)
        {
            var updateItemsList = deletedFileItem.ToList();
            List<DocumentLibStats> updatedStats = new List<DocumentLibStats>();
            foreach (var item in updateItemsList)
            {
                //Stats for the deleted and moved folders will be fetched on demand, when the user visits them.
                if (item.isFolder && statsCache.Get(item.docLibStatCacheId, false) == null)
                    statsCache.cacheIdsToBeLoaded.Add(item.id);

                Log.Info($"{item?.name} -> isDeleted = {item.isDeleted} -> isMovedto = {item.isMovedTo}");
                // Graph's deleted facet and a non-null child count also mark the item as deleted
                // or as a folder, besides the flags already set.
                item.isDeleted = item.deleted != null || item.isDeleted;
                item.isFolder = item.folder?.childCount != null || item.isFolder;
                item.isFile = !item.isFolder;
                // The ancestors fetched above usually fail this test and take the else branch, so
                // only their stats are refreshed.
                if (item.isDeleted || item.isMovedTo)
                {
                    // Modifying movedItems with changes made by deleted()
                    if (item.id == dbItem?.id)
                    {
                        getStats.Get(item, dbItem, true);
                    }
                    else
                    {
                        // Descendants are matched to their snapshot by hex path, because their ids
                        // in the list are the same objects whose flags were just changed.
                        var correspondingMovedItem = movedToItems.Where(x => x.hexFilePath == item.hexFilePath).FirstOrDefault();
                        getStats.Get(item, correspondingMovedItem, true);
                    }
                    if (item.isMovedTo)
                    {
                        // Moved items are kept apart from deleted ones so they are not merged into
                        // the main updated-items map.
                        updatedDriveItem.deletedDriveItems[item.id] = item;
                    }
                    else
                    {
                        using (var session = DBService.GetSession())
                        {
                            // This check looks up item.id, so each item's existing entry gets its
                            // flags copied.
                            if (updatedDriveItem.Items.ContainsKey(item.id)) //chekcing if the deleted item is already updated previously
                            {
                                // Only the state flags and movedFrom are copied, so other edits
                                // already made to the cached entry are kept.
                                updatedDriveItem.Items[item.id].isDeleted = item.isDeleted;
                                updatedDriveItem.Items[item.id].isMoved = item.isMoved;
                                updatedDriveItem.Items[item.id].isRestrored = item.isRestrored;
                                updatedDriveItem.Items[item.id].isMovedTo = item.isMovedTo;
                                updatedDriveItem.Items[item.id].movedFrom = item.movedFrom;
                            }
                            else updatedDriveItem.Items[item.id] = item.DeepCopy();
                        }
                    }
                    // This may add null when the item's stats are not in the cache.
                    updatedStats.Add(statsCache.Get(item.docLibStatCacheId, false));
                }
                else
                {
                    getStats.Get(item, item, true);
                    file.AssignUsersAndGroups();
                }
            }

            // The cache is reinitialised for the item's tenant, site and drive before the
            // collected stats are written.
            statsCache.Initialize(file.tenantIdPk, file.siteIdPk, file.driveIdPk);
            getStats.UpdateStat(statsCache, updatedStats, false);
        }
        return deletedFileItem.ToList();
    }
    /// <summary>
    /// Returns the permission collections stored for the item's ancestor folders, from the drive
    /// root down to its parent. An empty list means none are stored.
    /// </summary>
    public static IList<FilePermissionCollection> GetFolderPermissions(DriveItem File)
    {
        string folderPath = File.parentReference?.path;
        var folderPathSegments = folderPath.Split('/').ToList();
        folderPathSegments.Add(File.name);

        // (e.g.,) drive:/root:/Files/SharePoint => [drive:/root:, drive:/root:/Files, drive:/root:/Files/SharePoint]
        var directoryColumn = folderPath.Split(':');
        directoryColumn[0] = directoryColumn[0] + ":";
        List<string> directoryPath = new List<string>();
        directoryPath.Add(directoryColumn[0]);
        // The ancestor paths are built exactly as in Deleted.
        for (int i = 4; i < folderPathSegments.Count() - 1; i++)
        {
            var path = i == 4 ? directoryColumn[0] + "/" + folderPathSegments[i] : directoryPath.ElementAt(i - 4) + "/" + folderPathSegments[i];
            directoryPath.Add(path);
        }

        IList<FilePermissionCollection> folderPermissions = null;

        using (var session = DBService.GetSession())
        {
            // Sorting by path length puts the root first and the nearest parent last, because each
            // ancestor path extends the previous one.
            folderPermissions = DBService.FetchDatabaseItems<FilePermissionCollection>(Restrictions.In("FilePath", directoryPath), null, 1000)
                .OrderBy(x => x.filePath.Length).ToList();
        }
        return folderPermissions;
    }
}
