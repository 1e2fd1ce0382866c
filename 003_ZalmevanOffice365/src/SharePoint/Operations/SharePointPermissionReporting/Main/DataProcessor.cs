/*
 * Syncs drive items from Microsoft Graph delta pages into a per-tenant cache and prepares them for
 * the database. ParseDriveItemV2 takes one page of items. It first loads the matching stored
 * items, permissions, permission users and newest version numbers into SpodObjectCache, then
 * transforms each item, reads its permissions through GetDriveItemPermissionsV2, records deletes
 * and moves, and updates stats. Moved, renamed and permission-changed folders are walked again by
 * GetDriveItemsForFolderV2 or GetChildAndPersist. These fetch the folder's own delta pages, put
 * its stored ancestors in front, and hand each page to a fresh DataProcessor. The static
 * updateItemsAndPermissions overloads write what was gathered to the database in bulk.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Cache;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main
{
    public class DataProcessor
    {
        /// <summary>
        /// Sync timestamp written into deletedTime and into every sharing and permission date field
        /// set during this run; it is also passed on to nested processors.
        /// </summary>
        public DateTime _syncTime;
        /// <summary>
        /// Tenant used in the permission-user query, in version requests and when building nested
        /// processors.
        /// </summary>
        public int _tenantId;
        /// <summary>
        /// When true, ParseDriveItemV2 skips the daily summary report at the end; the flag is also
        /// handed to nested processors.
        /// </summary>
        bool _doFullSync = false;
        /// <summary>
        /// Holds the page items, their stored rows and the stats for this processor; each nested
        /// DataProcessor builds its own instance, so cached rows are not shared between the page
        /// that queues a folder and the pages that walk it.
        /// </summary>
        public SpodSyncCache SpodObjectCache;
        /// <summary>
        /// When true, version history is fetched for every non-root, non-folder item in the page.
        /// </summary>
        public bool getVersion = false;

        public DataProcessor(int tenantId, bool doFullSync, DateTime syncTime, bool getVersionData)
        {
            _syncTime = syncTime;
            _doFullSync = doFullSync;
            _tenantId = tenantId;
            // The cache is created per tenant here, so a processor must not be reused across
            // tenants.
            SpodObjectCache = new SpodSyncCache(tenantId);
            getVersion = getVersionData;
            if(_doFullSync)
                Log.Info($"Triggering Full Sync For Tenant: {_tenantId}");
        }

        /// <summary>
        /// Returns false if the per-item loop throws or a follow-up folder walk fails, otherwise
        /// true. getstat turns stat calculation on, getfolderData turns on the folder follow-ups
        /// and deleted-item handling, forceGetPermission is passed to PreTransform, and
        /// handleFolderRenaming chooses between walking renamed folders again and recording only
        /// the folders themselves. Nested calls pass getfolderData false, so recursion stops after
        /// one level of follow-up.
        /// </summary>
        public bool ParseDriveItemV2(GraphResponse<DriveItem> driveItemResponse, DriveCollection drive, UpdatedDriveItemsCache updatedDriveItems, bool getstat = true, bool getfolderData = true, bool forceGetPermission = false, bool handleFolderRenaming = false, SyncDataUpdater infoUpdater = null)
        {
            // Constant true value OR-ed into cond when a moved folder lies under a renamed folder.
            bool poc = true;
            var sw = new Stopwatch();
            sw.Start();
            // Stack of hexFilePath values for the folders that are currently open along the walk.
            // It relies on each item's parent folder having been pushed earlier in the same page,
            // so items must come parent before child.
            Stack<string> sPath = new Stack<string>();
            // Follow-up queues are local to this call, while toBePersisted belongs to
            // updatedDriveItems, so nested calls add to the same persistence set as their caller.
            ToBeProcessedCache toBeProcessed = new ToBeProcessedCache();
            ToBePersistedCache toBePersisted = updatedDriveItems.toBePersisted;
            UniquePermissionCacheV2 uniquePermissionCache = SpodObjectCache.uniquePermissionCache;

            var driveChilds = (from child in driveItemResponse.value
                               select child);

            // First pass: every page item is registered in the cache, and folders with a known
            // child count are queued to have their stored stats loaded.
            foreach (DriveItem child in driveChilds)
            {
                SpodObjectCache.AddCurrentPageItem(child);
                if (child.folder?.childCount != null)
                {
                    SpodObjectCache.AddFolderChildStats(child.id, child.folder.childCount);
                    SpodObjectCache.StatCacheForSync.cacheIdsToBeLoaded.Add(child.id);
                }
            }

            // Loads the stored DriveItem rows for every id now in the cache; these become the
            // db_file values the loop compares against.
            var dbResults = DBService.FetchDatabaseItems<DriveItem>(SpodUtil.getCriteriaForType<DriveItem>(SpodObjectCache.GetDriveItemIds(), drive), null, 1000);
            foreach (DriveItem file in dbResults)
            {
                SpodObjectCache.Put(file);
            }

            // Items already updated earlier in this sync are put after the database rows, so they
            // are also reachable through the cache by id.
            foreach (DriveItem child in updatedDriveItems.Items.Values)
            {
                SpodObjectCache.Put(child);
            }

            // Stored permission collections and their users for the same ids;
            // GetDriveItemPermissionsV2 later reads these back through GetDbFilePermissions and
            // UsersInPermission.
            Conjunction dbQuery = SpodUtil.getCriteriaForType<FilePermissionCollection>(SpodObjectCache.GetDriveItemIds(), drive, false);
            var permissionType = DBService.FetchDatabaseItems<FilePermissionCollection>(dbQuery, null, 1000);
            foreach (FilePermissionCollection permission in permissionType)
            {
                SpodObjectCache.Put(permission);
            }
            // Permission users are limited to this tenant and to rows not flagged deleted, so
            // users removed in earlier syncs are not compared again.
            Conjunction dbQuery1 = Restrictions.Conjunction();
            dbQuery1.Add(Restrictions.Eq("tenantIdPk", this._tenantId));
            dbQuery1.Add(Restrictions.In("fileIdPk", SpodObjectCache.GetDriveItemIds()));
            dbQuery1.Add(Restrictions.Eq("isDeleted", false));
            var userType = DBService.FetchDatabaseItems<FilePermissionUser>(dbQuery1, null, 1000);
            foreach (FilePermissionUser user in userType)
            {
                SpodObjectCache.Put(user);
            }

            // Grouping by itemId with Max(doubleId) gives one row per item holding its newest
            // stored version, so Add never meets a duplicate key. For example, stored versions
            // 1.0, 2.0 and 3.0 leave 3.0, which GetVersionDetails uses as its stopping point.
            Conjunction versionQuery = SpodUtil.getCriteriaForType<DriveItemVersion>(SpodObjectCache.GetDriveItemIds(), drive, false);
            var projs = Projections.ProjectionList()
                .Add(Projections.GroupProperty("itemId"))
                .Add(Projections.Max("doubleId"));
            var files = DBService.FetchDatabaseItemsByProjection<DriveItemVersion>(versionQuery, projs);
            foreach (object[] file in files)
            {
                var val1 = file[0];
                var val2 = file[1];
                // The invariant culture keeps "3.0" parsing the same on machines whose locale uses
                // a comma as the decimal separator.
                double value = double.Parse(val2.ToString(), CultureInfo.InvariantCulture);
                SpodObjectCache.driveItemMaxVersion.Add(val1.ToString(), value);
            }

            var time = sw.Elapsed;
            Log.Enabled($"Cache Initializing Time:{time}");

            // Stats are initialized for this site and drive before any item calls GetStat_V2.
            SpodObjectCache.StatCacheForSync.Initialize(_tenantId, drive.siteId, drive.driveId);
            try
            {
                // Second pass: the items are processed in page order, which the path stack and the
                // parent-based persistence below depend on.
                foreach (DriveItem driveItemObj in driveItemResponse.value)
                {
                    // The stored copy is read before the item is transformed and serves as the
                    // earlier state for transform, AddTimingAttributes, the stats and the deleted
                    // or moved record.
                    DriveItem db_file = SpodObjectCache.GetDbFile(driveItemObj.id);
                    driveItemObj.PreTransform(SpodObjectCache, forceGetPermission);
                    driveItemObj.transform(db_file, drive);
                    driveItemObj.PostTransform(drive);

                    if (driveItemObj.ShouldGetPermissions)
                    {
                        toBeProcessed.getPermissionsForThisItem.Add(driveItemObj.id);
                    }

                    // Errors from version fetching and hash users are logged and swallowed, so one
                    // item cannot abort the whole page.
                    try
                    {
                        if (!driveItemObj.isRoot && !driveItemObj.isFolder && getVersion)
                            this.GetVersionDetails(driveItemObj, toBePersisted);

                        if (db_file != null) db_file.AddHashUsersManually(SpodObjectCache);
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }


                    Stopwatch fileSW = new Stopwatch();
                    fileSW.Start();
                    // An item that is both new and deleted has no stored row to update, so it is
                    // skipped entirely: it is not cached, not persisted and no deleted record is
                    // made.
                    if (driveItemObj.isDeleted && driveItemObj.isNewFile)
                    {
                        Log.Enabled($"Skipping {driveItemObj.name} -> {driveItemObj.id}, because the file is created and deleted between the syncs");
                        continue;
                    }

                    if (!driveItemObj.isDeleted)
                    {
                        // The transformed item replaces the cached entry before its permissions
                        // are read and its stats computed.
                        SpodObjectCache.Put(driveItemObj);
                        // Returns the cache's permission list for this item after merging it with
                        // Graph, including entries just marked deleted.
                        var permissions = GetDriveItemPermissionsV2(driveItemObj);
                        driveItemObj.AssignPermissionProperties();
                        driveItemObj.AssignUsersAndGroups();
                        driveItemObj.AddTimingAttributes(db_file);

                        SpodUtil.setRequiredFieldsForStatsCalculation(driveItemObj, permissions);
                        SpodUtil.setRequiredFieldsForStatsCalculation(driveItemObj);
                        // Only a non-null list is queued for persistence, keyed by item id.
                        if (permissions != null)
                            toBePersisted.Put(permissions, driveItemObj.id);

                        // Inside this branch isDeleted is already false, so only moved or renamed
                        // non-root folders enter it, and only when getfolderData is set. These
                        // folders are queued for a later walk instead of being persisted here.
                        if ((!driveItemObj.isRoot && driveItemObj.isFolder && (driveItemObj.isDeleted || driveItemObj.isMoved || driveItemObj.isRenamed)) && getfolderData)
                        {
                            if (driveItemObj.isRenamed)
                                toBeProcessed.AddRenamed(driveItemObj);
                            if (driveItemObj.isMoved)
                            {
                                if (driveItemObj.isFolder)
                                {
                                    bool cond = false;

                                    // A moved folder is not queued on its own when its path lies
                                    // under a renamed folder queued earlier in this page. The "/"
                                    // suffix keeps "A/Bc" from matching a renamed "A/B".
                                    foreach (DriveItem oldDriveItemObj in toBeProcessed.renamedFolders)
                                    {
                                        if (driveItemObj.hexFilePath.StartsWith(oldDriveItemObj.hexFilePath + "/") && !oldDriveItemObj.isRoot)
                                        {
                                            //##HACK for the folders which are moved and by its name, now create the new folder present inside that to be added in permission changed list
                                            cond |= poc;
                                        }
                                    }

                                    if (!cond)
                                        toBeProcessed.AddMoved(driveItemObj);
                                }
                            }
                        }
                        else
                        {
                            // Other items are persisted only if their parent is already in
                            // toBePersisted, or if they are the root. Persistence therefore
                            // spreads down from the root: root, then /Docs, then /Docs/a.txt, each
                            // accepted because its parent came first.
                            if (toBePersisted.driveItems.ContainsKey(driveItemObj.parentId) || driveItemObj.isRoot)
                            {
                                toBePersisted.Put(driveItemObj);
                                updatedDriveItems.Items[driveItemObj.id] = driveItemObj;
                            }
                        }

                        // When the item's parent is not on top of the stack, the walk has left
                        // those folders. Each one is popped and its unique-permission entries are
                        // dropped until the parent's path is on top. Root items and items with
                        // hasNonFolderParent leave the stack untouched.
                        if (sPath.Count > 0)
                        {
                            if (!driveItemObj.isRoot && (sPath.Peek() != driveItemObj.hexParentPath) && !driveItemObj.hasNonFolderParent)
                            {
                                while (sPath.Peek() != driveItemObj.hexParentPath)
                                {
                                    uniquePermissionCache.DeletePermissionsFor(sPath.Peek());
                                    sPath.Pop();
                                }
                            }
                        }

                        // Folders are pushed and registered in uniquePermissionCache so their
                        // descendants later in the page are compared against them.
                        if (driveItemObj.isFolder)
                        {
                            if (driveItemObj.isRoot)
                            {
                                toBeProcessed.AddRoot(driveItemObj);
                            }

                            // A folder whose sharing changed is queued so its whole subtree is
                            // walked again with forced permission reads.
                            if (driveItemObj.isFolder && driveItemObj.sharedChanged)
                            {
                                toBeProcessed.AddPermissionChanged(driveItemObj);
                            }

                            sPath.Push(driveItemObj.hexFilePath);

                            uniquePermissionCache.update(driveItemObj);
                        }

                        // Items being persisted are compared against their stored row; all others
                        // are passed as both arguments.
                        if (getstat && toBePersisted.Has(driveItemObj))
                            SpodObjectCache.GetStat_V2.Get(driveItemObj, db_file, true);
                        else if (getstat)
                            SpodObjectCache.GetStat_V2.Get(driveItemObj, driveItemObj, false);
                    }

                    // Deleted and moved items both produce a record copied from the stored row, so
                    // db_file must exist here. Without it DeepCopy throws, the catch below runs
                    // and the page returns false.
                    if (driveItemObj.isDeleted || driveItemObj.isMoved)
                    {
                        var deletedfile = new Deleted()
                        {
                            state = "deleted"
                        };

                        var newDriveItem = db_file.DeepCopy();
                        newDriveItem.isRestrored = false;
                        //##HACK: this field is adding to avoid the wrong last modification detection
                        newDriveItem.lastModifiedDateTime = driveItemObj.lastModifiedDateTime;

                        if (driveItemObj.isDeleted)
                        {
                            Log.Enabled(newDriveItem.name + "->" + driveItemObj.id + "-> File Deleted");
                            newDriveItem.isDeleted = true;
                            newDriveItem.deleted = deletedfile;
                            newDriveItem.deletedTime = _syncTime;
                        }

                        // The copy marks the old location: isMovedTo is set and isMoved and
                        // movedFrom are cleared, while driveItemObj keeps the move details for the
                        // new location.
                        if (driveItemObj.isMoved)
                        {
                            Log.Enabled(newDriveItem.name + "->" + driveItemObj.id + "-> File Moved");
                            newDriveItem.isMovedTo = true;
                            newDriveItem.isMoved = false;
                            newDriveItem.movedFrom = string.Empty;

                            if (driveItemObj.isFolder)
                            {
                                newDriveItem.isFolder = true;
                            }
                        }

                        // The copies collect in DeletedItems and are handled after the loop when
                        // both getstat and getfolderData are set.
                        SpodObjectCache.AddDeletedFiles(newDriveItem);
                    }

                    fileSW.Stop();
                    SpodUtil.PrintFiles(driveItemObj, fileSW);
                }

                // Page-level stats are rolled up once every item has been seen, using the folder
                // child counts gathered in the first pass.
                if (getstat)
                {
                    SpodObjectCache.GetStat_V2.UpdateStat(SpodObjectCache.StatCacheForSync, null, false, SpodObjectCache.foldersWithChildCount);
                }

                if (getfolderData)
                {
                    // Permission-changed folders are walked here, inside the try, with forced
                    // permission reads, before deleted items are handled.
                    this.GetDriveItemsForFolderV2(toBeProcessed.permissionChangedFolders, drive, updatedDriveItems, true, false, true);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }

            if (getfolderData)
            {
                try
                {
                    if (getstat)
                    {
                        // Deleted = Parent Deleted, Child may or maynot be listed
                        List<string> processedFolders = new List<string>();
                        // Only the topmost deleted folder of each subtree goes to Handler.Deleted.
                        // For example, with /A, /A/B and /A/B/c deleted, only /A is handled; /A/B
                        // is still added to processedFolders so deeper items match it. A
                        // descendant is recognized only if its deleted ancestor came earlier in
                        // this iteration.
                        foreach (var file in SpodObjectCache.DeletedItems.Values)
                        {
                            bool isChildrenOfProcessedFolder = false;
                            processedFolders.ForEach(x => { bool e = true; if (file.hexFilePath.StartsWith(x + "/")) isChildrenOfProcessedFolder |= e; });
                            if (isChildrenOfProcessedFolder)
                            {
                                if (file.isFolder) processedFolders.Add(file.hexFilePath);
                                continue;
                            }
                            Handler.Deleted(file, SpodObjectCache.GetDbFile(file.id), SpodObjectCache.GetStat_V2, SpodObjectCache.StatCacheForSync, updatedDriveItems);
                            if (file.isFolder) processedFolders.Add(file.hexFilePath);
                        }
                    }
                    // A failed walk of moved folders ends the call with false, skipping the final
                    // stats.
                    if (toBeProcessed.HasMovedItems)
                    {
                        Log.Enabled("Getting children for the folders - " + toBeProcessed.movedFolders.Count);
                        bool processResult = GetDriveItemsForFolderV2(toBeProcessed.movedFolders, drive, updatedDriveItems, true, false, true);

                        if (processResult == false)
                        {
                            return false;
                        }
                    }

                    // With handleFolderRenaming set, renamed folders are walked and their children
                    // re-parsed. Otherwise only the folder itself is copied into
                    // updatedDriveItems.
                    if (handleFolderRenaming)
                    {
                        if (toBeProcessed.HasRenamedItems)
                            Log.Enabled("Getting children for the folders - " + toBeProcessed.renamedFolders.Count);
                        bool processResult = GetChildAndPersist(toBeProcessed.renamedFolders, drive, updatedDriveItems);
                        if (processResult == false)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        if (toBeProcessed.HasRenamedItems)
                        {
                            foreach (var file in toBeProcessed.renamedFolders)
                            {
                                //#HACK: need only the renamed items without there childrens, so i manually updating with folder name
                                updatedDriveItems.Items[file.id] = file.DeepCopy();
                            }
                        }
                    }

                    // Final order: the stats are rolled up, the daily summary is generated
                    // (skipped on a full sync), then the site and drive stats are set from the
                    // same StatCacheForSync.
                    SpodObjectCache.GetStat_V2.UpdateStat(SpodObjectCache.StatCacheForSync, null, false, null);
                    if (!_doFullSync)
                        new DailySummaryReport().GenerateDriveData(_syncTime, SpodObjectCache.StatCacheForSync, drive);
                    SpodObjectCache.GetStat_V2.setSiteDriveStats(drive, SpodObjectCache.StatCacheForSync);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// For each queued folder it pages through the folder's Graph delta feed. Each non-empty
        /// page loses its first entry and gets the getParents list in front, which holds the stored
        /// ancestors plus the folder itself, so the nested ParseDriveItemV2 sees the chain from the
        /// root down. Returns true for an empty set, otherwise the AND of all page results; a false
        /// page does not stop the loop.
        /// </summary>
        public bool GetDriveItemsForFolderV2(HashSet<DriveItem> folders, DriveCollection drive, UpdatedDriveItemsCache updatedDriveItems, bool forceGetPermissions = false, bool handleFolderRenaming = false, bool computeForShared = false)
        {
            if (folders.Count == 0) return true;
            DriveItem folder = folders.ElementAt(0);
            var a = true;

            foreach (DriveItem folderObj in folders)
            {
                // Folders with no id and the root are skipped, as are folders under an already
                // processed folder, since that folder's walk covers them.
                if (folderObj.id == null || folderObj.isRoot)
                    continue;
                if (SpodObjectCache.IsChildOfProcessedFolder(folderObj))
                    continue;

                int childCount = 0;
                Uri nextPageLink;
                var parameters = new Dictionary<string, string>() {
                        { "select", "*,sharepointids"}
                    };

                // The folder is marked before fetching, so nested calls and later folders under it
                // are skipped.
                SpodObjectCache.AddProcessedFolder(folderObj);
                Uri url = new Uri("https://graph.microsoft.com/V1.0/Drives/" + folderObj.driveId + "/items/" + folderObj.id + "/delta");

                GraphResponse<DriveItem> driveItemResponse = new GraphResponse<DriveItem>();
                do
                {
                    driveItemResponse = MSGraphApiHttpClient.GetV2<DriveItem>(drive.tenantId, url.ToString(), parameters);
                    // Once a next link exists it already carries the query, so the select
                    // parameters are dropped for the rest of this folder.
                    nextPageLink = driveItemResponse?.nextLink.toUri();
                    if (nextPageLink != null)
                    {
                        url = nextPageLink;
                        parameters = null;
                    }
                    childCount += driveItemResponse.value.Count();
                    // In a do-while, continue jumps to the loop condition, so an empty page still
                    // moves on to the next link.
                    if (driveItemResponse.value.Count() == 0)
                        continue;
                    List<DriveItem> parentFolders = getParents(folderObj, forceGetPermissions);
                    driveItemResponse.value.RemoveAt(0);
                    driveItemResponse.value = parentFolders.Concat(driveItemResponse.value).ToList();
                    bool forceGetPermissionForThisFolder = forceGetPermissions;
                    // Each page gets a fresh processor, with stats on and folder follow-ups off.
                    a &= new DataProcessor(_tenantId, _doFullSync, _syncTime, getVersion).ParseDriveItemV2(driveItemResponse, drive, updatedDriveItems, true, false, true, forceGetPermissionForThisFolder);
                } while (nextPageLink != null);
            }
            return a;
        }

        /// <summary>
        /// Loads the stored permissions for the item and takes the current ones from Graph, or from
        /// currentPermissionsObj when that list is non-empty. An empty list, as passed by
        /// ProcessFilePermissionsFromDb, also triggers the Graph fetch. Each current permission is
        /// transformed, classified and compared with the stored ones. Update_Permissions removes
        /// every id it matches from permissionIdsFromDB, so the ids left over are permissions that
        /// no longer exist. Returns the cache's list for the item.
        /// </summary>
        public List<FilePermissionCollection> GetDriveItemPermissionsV2(DriveItem driveItemObj, List<FilePermissionCollection> currentPermissionsObj = null)
        {
            List<FilePermissionCollection> permissionsFromDB = SpodObjectCache.GetDbFilePermissions(driveItemObj.id);

            List<FilePermissionUser> permissionMembersFromDB = new List<FilePermissionUser>();
            // Flattens the stored users of every stored permission into one list for the
            // per-permission comparison in Update_Permissions.
            permissionsFromDB.ForEach(
                x => x.UsersInPermission.ToList().ForEach(
                    y => permissionMembersFromDB.Add(y)
                )
            );

            var graphResponse = new GraphResponse<FilePermissionCollection>();
            List<string> permissionIdsFromDB = permissionsFromDB.Select(x => x.id).ToList();

            Uri url = new Uri("https://graph.microsoft.com/v1.0/Drives/" + driveItemObj.driveId + "/items/" + driveItemObj.id + "/permissions?select=*,sharepointids");
            if (currentPermissionsObj == null || currentPermissionsObj.Count == 0)
            {
                graphResponse = MSGraphApiHttpClient.GetWithRetryV3<FilePermissionCollection>(driveItemObj.tenantIdPk, url.ToString(), null, null, true, true, 5, false, 0, ServiceApplicationName.ZalmeVanServiceApplication, true, null);
            }
            else
                graphResponse.value = currentPermissionsObj;

            if (graphResponse?.value != null)
            {
                var allCurPermissionUsers = new HashSet<string>();
                var allCurPermissions = new HashSet<string>();
                foreach (var curPermissionObj in graphResponse.value)
                {
                    Dictionary<string, List<string>> deletedUsersFromPermission = new Dictionary<string, List<string>>();
                    // A permission id repeated in the response is processed only once.
                    if (allCurPermissions.Contains(curPermissionObj.id))
                    {
                        Log.Enabled("Skipping duplicate permission for " + driveItemObj.name);
                        continue;
                    }

                    // Root permissions are recorded in the unique-permission cache so descendants
                    // can be told apart from inherited access.
                    if (driveItemObj.isRoot)
                    {
                        SpodObjectCache.uniquePermissionCache.updateRootPermissions(driveItemObj, curPermissionObj.id);
                    }

                    curPermissionObj.Transform(driveItemObj, allCurPermissionUsers, SpodObjectCache.uniquePermissionCache);
                    curPermissionObj.setDriveItemStatsForLinks(driveItemObj);
                    curPermissionObj.GetSharedClassificationV2(driveItemObj, permissionsFromDB, SpodObjectCache.uniquePermissionCache);
                    Update_Permissions(curPermissionObj, driveItemObj, permissionsFromDB, permissionMembersFromDB, permissionIdsFromDB, deletedUsersFromPermission);
                    curPermissionObj.deletedUsersFromPermission = deletedUsersFromPermission;

                    allCurPermissions.Add(curPermissionObj.id);
                }

                allCurPermissionUsers.Clear();
                allCurPermissions.Clear();

                // Classification from the item's counters: with totalPermissions 3 and
                // externalPermissionCount 1, both sharedExternally and sharedInternally are added;
                // with 2 of 2 external, only sharedExternally.
                driveItemObj.assignedRoles = SpodUtil.getflag<SPFilePermissionRoles>(driveItemObj.Roles.ToArray());
                if (driveItemObj.externalPermissionCount > 0)
                {
                    driveItemObj.PermissionClassification.Add("sharedExternally");
                }
                if (driveItemObj.totalPermissions > driveItemObj.externalPermissionCount)
                {
                    driveItemObj.PermissionClassification.Add("sharedInternally");
                }
                if (driveItemObj.hasAnonymousLinks)
                {
                    driveItemObj.PermissionClassification.Add("sharedAnonymously");
                }
                driveItemObj.permissionClassification = SpodUtil.getflag<SPFilePermissionClassification>(driveItemObj.PermissionClassification.ToArray());
            }

            // Remove the permissions that are deleted
            if (graphResponse?.value != null && permissionIdsFromDB.Count > 0)
            {
                foreach (var id in permissionIdsFromDB)
                    SpodObjectCache.MarkPermissionAsDeleted(driveItemObj.id, id);
            }
            var finalPermissions = SpodObjectCache.GetDbFilePermissions(driveItemObj.id);

            return finalPermissions;
        }

        /// <summary>
        /// For a permission already stored, its stored member emails are compared with the current
        /// HashUsers, HashGroups and HashGroupLoginName. Stored {a,b} against current {b,c} records
        /// a as deleted and counts one new member, so both UserAdded and UserDeleted are stamped. A
        /// permission id not stored yet is stamped PermissionAdded. The permission is put into the
        /// cache unless an exception is logged first.
        /// </summary>
        private void Update_Permissions(FilePermissionCollection curPermissionObj, DriveItem File, List<FilePermissionCollection> dbPermissions, List<FilePermissionUser> permissionMembersFromDB, List<string> permissionIdsFromDB, Dictionary<string, List<string>> deletedUsersFromPermission)
        {
            List<string> deletedUsers = new List<string>();
            try
            {
                if (permissionIdsFromDB.Contains(curPermissionObj.id))
                {
                    var permUsers = permissionMembersFromDB.Where(x => x.permissionIdPk == curPermissionObj.id).Select(x => x.email).ToList();
                    var permUsersFromObj = new List<string>();
                    permUsersFromObj = curPermissionObj.HashUsers.Concat(curPermissionObj.HashGroups).Concat(curPermissionObj.HashGroupLoginName).ToList();
                    var permExternal = permUsersFromObj.Where(x => SpodUtil.IsExternal(_tenantId, x)).ToList();

                    if (permUsers != null)
                    {
                        foreach (string user in permUsers)
                        {
                            if (!permUsersFromObj.Contains(user))
                            {
                                deletedUsers.Add(user);
                            }
                        }
                    }

                    // Counts the current members that were not stored before; any such member
                    // marks the file as having a user added.
                    int newUsersFromCurrentPermission = permUsersFromObj.Except(permUsers).Count();

                    if (newUsersFromCurrentPermission > 0)
                    {
                        SetSharedDateTimeForTheFile(curPermissionObj, File, SPFilePermissionOperations.UserAdded);
                    }

                    if (deletedUsers.Count != 0)
                    {
                        deletedUsersFromPermission.Add(curPermissionObj.id, deletedUsers);
                        SetSharedDateTimeForTheFile(curPermissionObj, File, SPFilePermissionOperations.UserDeleted);
                    }
                    // Removing the id from the caller's list keeps GetDriveItemPermissionsV2 from
                    // marking this permission deleted afterwards.
                    permissionIdsFromDB.Remove(curPermissionObj.id);
                }
                else if (!permissionIdsFromDB.Contains(curPermissionObj.id))
                {
                    SetSharedDateTimeForTheFile(curPermissionObj, File, SPFilePermissionOperations.PermissionAdded);
                }
                SpodObjectCache.Put(curPermissionObj);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Sets isDeleted on each stored permission user matching the permission id, email and
        /// file, opening one session per email. Returns true whenever it finishes; an exception
        /// passes to the caller.
        /// </summary>
        private static bool UpdateDeletedUsers(Dictionary<string, List<string>> deletedUsers, string fileId)
        {
            if (deletedUsers.Count() != 0)
            {
                foreach (var user in deletedUsers)
                {
                    var permId = user.Key;
                    if (user.Value.Count() != 0)
                    {
                        foreach (string email in user.Value)
                        {
                            using (var session = DBService.GetSession())
                            {
                                FilePermissionUser fileObj = new FilePermissionUser();
                                fileObj.permissionIdPk = permId;
                                fileObj.isDeleted = true;

                                var criteria = session.CreateCriteria<FilePermissionUser>();
                                criteria.Add(
                                    Restrictions.And(
                                        Restrictions.Eq(nameof(fileObj.permissionIdPk), permId),
                                        Restrictions.Eq(nameof(fileObj.email), email)));
                                criteria.Add(Restrictions.Eq(nameof(fileObj.fileIdPk), fileId));
                                var columnName = nameof(fileObj.isDeleted);
                                MyDBService.UpdateData(fileObj, criteria, columnName);
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Rebuilds link stats and sharing classification from stored permissions without calling
        /// Graph. If the item has no live stored permission, it falls back to
        /// GetDriveItemPermissionsV2 with an empty list, which fetches from Graph. Otherwise it
        /// returns the stored, non-deleted permissions for the item.
        /// </summary>
        public List<FilePermissionCollection> ProcessFilePermissionsFromDb(DriveItem Item, List<FilePermissionCollection> DbFilePermissions)
        {
            var permissionsFromDb = DbFilePermissions.Where(x => x.fileIdPk == Item.id && x.isDeleted == false);
            if (permissionsFromDb.Count() == 0)
            {
                return GetDriveItemPermissionsV2(Item, new List<FilePermissionCollection>());
            }
            foreach (var curPermissionObj in permissionsFromDb)
            {
                Dictionary<string, List<string>> deletedUsersFromPermission = new Dictionary<string, List<string>>();
                if (Item.isRoot)
                {
                    SpodObjectCache.uniquePermissionCache.updateRootPermissions(Item, curPermissionObj.id);
                }
                curPermissionObj.setDriveItemStatsForLinks(Item);
                curPermissionObj.GetSharedClassificationV2(Item, DbFilePermissions, SpodObjectCache.uniquePermissionCache);
            }
            return permissionsFromDb.ToList();
        }

        /// <summary>
        /// Stamps the sharing dates on the item. A new file with unique permissions always gets
        /// sharedForTheFirstTime, plus externallySharedForTheFirstTime when the permission is
        /// external. An existing file gets these only while its stored value is still the default,
        /// which needs its stored row in the cache. sharingModifiedDateTime is always set, then the
        /// operation picks further fields.
        /// </summary>
        private void SetSharedDateTimeForTheFile(FilePermissionCollection permission, DriveItem item, SPFilePermissionOperations operation)
        {
            if (item.isNewFile)
            {
                if (item.hasUniquePermissions)
                {
                    item.sharedForTheFirstTime = _syncTime;
                    if (permission.isExternal)
                    {
                        item.externallySharedForTheFirstTime = _syncTime;
                    }
                }
            }
            else if (item.hasUniquePermissions)
            {
                if (permission.isExternal)
                {
                    var file = SpodObjectCache.GetDbFile(item.id);
                    if (file.externallySharedForTheFirstTime.Equals(default))
                        item.externallySharedForTheFirstTime = _syncTime;
                }

                var db_file = SpodObjectCache.GetDbFile(item.id);
                if (db_file.sharedForTheFirstTime.Equals(default))
                    item.sharedForTheFirstTime = _syncTime;
            }

            item.sharingModifiedDateTime = _syncTime;

            // The link type picks the link-specific field: Direct, Organization or
            // DocumentTeamMembers. Other link types set only the general added or deleted time,
            // and PermissionModified sets nothing more.
            switch (operation)
            {
                case SPFilePermissionOperations.PermissionAdded:
                    item.addedPermissionDateTime = _syncTime;
                    if (permission.linkType == SPSharingLinkType.Direct) item.addedAnonymousLinkDateTime = _syncTime;
                    else if (permission.linkType == SPSharingLinkType.Organization) item.organizationLinkAddedDateTime = _syncTime;
                    else if (permission.linkType == SPSharingLinkType.DocumentTeamMembers) item.userLinkAddedDateTime = _syncTime;
                    break;
                case SPFilePermissionOperations.PermissionDeleted:
                    item.deletedPermissionModifiedDateTime = _syncTime;
                    if (permission.linkType == SPSharingLinkType.Direct) item.deletedAnonymousLinkDateTime = _syncTime;
                    else if (permission.linkType == SPSharingLinkType.Organization) item.organizationLinkDeletedDateTime = _syncTime;
                    else if (permission.linkType == SPSharingLinkType.DocumentTeamMembers) item.userLinkDeletedDateTime = _syncTime;
                    break;
                case SPFilePermissionOperations.PermissionModified:
                    break;
                case SPFilePermissionOperations.UserAdded:
                    item.userAddedDateTime = _syncTime;
                    break;
                case SPFilePermissionOperations.UserDeleted:
                    item.userDeletedDateTime = _syncTime;
                    break;
            }
        }

        /// <summary>
        /// Saves items, permissions and permission users in bulk. `&amp;=` still runs each save
        /// after an earlier one fails, and the result is true only if all three succeed. An
        /// exception is logged and returns false.
        /// </summary>
        public static bool updateItemsAndPermissions(List<DriveItem> driveItemObjects, List<FilePermissionCollection> driveItemPermissions, List<FilePermissionUser> driveItemPermissionsUser)
        {
            try
            {
                bool result = true;
                result &= DBService.BulkSaveOrUpdate(driveItemObjects);
                result &= DBService.BulkSaveOrUpdate(driveItemPermissions);
                result &= DBService.BulkSaveOrUpdate(driveItemPermissionsUser);

                return result;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Saves the queued permissions and applies their per-permission user deletions, then saves
        /// all their users. After that it flags every user of a deleted permission as deleted and
        /// finally saves the version records. With no queued permissions, only the versions are
        /// saved.
        /// </summary>
        public static bool updateItemsAndPermissions(ToBePersistedCache cache)
        {
            try
            {
                var result = true;
                List<FilePermissionCollection> deletedPermissions = new List<FilePermissionCollection>();
                if (cache.filePermissionsToBePersisted.Count > 0)
                {
                    var permissions = cache.filePermissionsToBePersisted.Values.SelectMany(x => x).ToList();
                    result &= DBService.BulkSaveOrUpdate(permissions);
                    foreach (var p in permissions)
                    {
                        if (p.isDeleted)
                            deletedPermissions.Add(p);
                        UpdateDeletedUsers(p.deletedUsersFromPermission, p.fileIdPk);
                    }
                    var users = cache.filePermissionsToBePersisted.Values.SelectMany(x => x.SelectMany(y => y.UsersInPermission)).ToList();
                    result &= DBService.BulkSaveOrUpdate(users);
                }

                // Update the deleted user info
                foreach (var permission in deletedPermissions)
                {
                    using (var session = DBService.GetSession())
                    {
                        FilePermissionUser fileObj = new FilePermissionUser();
                        fileObj.permissionIdPk = permission.id;
                        fileObj.isDeleted = true;

                        var criteria = session.CreateCriteria<FilePermissionUser>();
                        criteria.Add(Restrictions.Where<FilePermissionUser>(x => x.permissionIdPk == permission.id && x.fileIdPk == permission.fileIdPk));
                        var columnName = nameof(fileObj.isDeleted);
                        MyDBService.UpdateData(fileObj, criteria, columnName);
                    }
                }
                result &= DBService.BulkSaveOrUpdate(cache.GetVersionsToPersist());

                return result;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the stored ancestors of a folder, then the folder itself. For path
        /// "/drives/X/root:/A/B" and name C, splitting on '/' gives A at index 4, B at 5 and C at
        /// 6, and the loop builds "/drives/X/root:", then "/drives/X/root:/A", then
        /// "/drives/X/root:/A/B". The name is never included. Only non-deleted, non-moved rows are
        /// fetched, sorted by path so the root comes first, and each returned item gets forceFalse.
        /// </summary>
        private List<DriveItem> getParents(DriveItem file, bool removePermissionRelatedStats = false)
        {
            string path = file.parentReference?.path;
            // parentReference.path must be set; a null path makes Split throw.
            List<string> parentPathUnits = path.Split('/').ToList();
            parentPathUnits.Add(file.name);
            List<string> parentPaths = path.Split(':').ToArray().ToList();
            string idStartsWithPath = parentPaths[0] + ":%";
            parentPaths[0] += ":";
            List<string> requiredPath = new List<string>();
            requiredPath.Add(parentPaths[0]);
            // Index 4 is the first folder after "root:", given the "/drives/{id}/root:" prefix
            // that the split produces at indexes 0 to 3.
            for (int i = 4; i < parentPathUnits.Count() - 1; i++)
            {
                string newPath;
                if (i == 4)
                    newPath = parentPaths[0] + "/" + (parentPathUnits[i]);
                else
                    newPath = requiredPath.ElementAt((i - 4)) + "/" + (parentPathUnits[i]);

                requiredPath.Add(newPath);
            }

            IList<DriveItem> result = null;
            int resultFound = 0;
            using (var s = DBService.GetSession())
            {
                Conjunction dbQuery = Restrictions.Conjunction();
                if (true)
                {
                    dbQuery.Add(Restrictions.Where<DriveItem>(x => x.isDeleted == false && x.isMoved == false));
                }
                dbQuery.Add(Restrictions.In("fileReferencePath", requiredPath));
                List<Order> orders = new List<Order> { Order.Asc("fileReferencePath") };
                result = DBService.FetchDatabaseItems<DriveItem>(dbQuery, orders).ToList();
                result.Add(file);
            }

            foreach (DriveItem r in result)
            {
                if (removePermissionRelatedStats)
                    r.RemoveAllExceptMetaData(r);
                r.forceFalse = true;
            }

            List<DriveItem> parents = result.ToList();
            return parents;
        }

        /// <summary>
        /// Works like GetDriveItemsForFolderV2 but only for renamed folders. It also marks a folder
        /// as processed when it lies under one already processed, and keeps passing the select
        /// parameters on later pages. The nested parse keeps stats on, folder follow-ups off and
        /// permission forcing off, and getParents keeps permission stats.
        /// </summary>
        public bool GetChildAndPersist(HashSet<DriveItem> folders, DriveCollection drive, UpdatedDriveItemsCache updatedDriveItems)
        {
            if (folders.Count == 0) return true;
            DriveItem folder = folders.ElementAt(0);
            var a = true;

            foreach (DriveItem folderObj in folders)
            {
                if (folderObj.id == null || folderObj.isRoot || !folderObj.isRenamed)
                    continue;
                if (SpodObjectCache.IsChildOfProcessedFolder(folderObj))
                {
                    SpodObjectCache.AddProcessedFolder(folderObj);
                    continue;
                }

                int childCount = 0;
                Uri nextPageLink;
                var parameters = new Dictionary<string, string>() {
                        { "select", "*,sharepointids"}
                    };

                SpodObjectCache.AddProcessedFolder(folderObj);

                Uri url = new Uri("https://graph.microsoft.com/V1.0/Drives/" + folderObj.driveId + "/items/" + folderObj.id + "/delta");

                GraphResponse<DriveItem> driveItemResponse = new GraphResponse<DriveItem>();
                do
                {
                    driveItemResponse = MSGraphApiHttpClient.GetV2<DriveItem>(drive.tenantId, url.ToString(), parameters);
                    nextPageLink = driveItemResponse?.nextLink.toUri();
                    if (nextPageLink != null)
                        url = nextPageLink;
                    childCount += driveItemResponse.value.Count();
                    if (driveItemResponse.value.Count() == 0)
                        continue;
                    List<DriveItem> parentFolders = getParents(folderObj);

                    driveItemResponse.value.RemoveAt(0);
                    driveItemResponse.value = parentFolders.Concat(driveItemResponse.value).ToList();

                    a &= new DataProcessor(_tenantId, _doFullSync, _syncTime, getVersion).ParseDriveItemV2(driveItemResponse, drive, updatedDriveItems, true, false);
                } while (nextPageLink != null);
            }
            return a;
        }

        /// <summary>
        /// Resets versionSize and pages through the item's Graph versions, giving each version the
        /// item's data and a numeric doubleId. Once a version equals the newest stored one,
        /// r.nextLink is cleared, but every version on that page, the stored one included, is still
        /// added to the cache. For example, with 3.0 stored, a page of 5.0, 4.0, 3.0 clears the
        /// link at 3.0. A non-numeric id or a null response throws, which is logged, and the method
        /// returns false.
        /// </summary>
        public bool GetVersionDetails(DriveItem item, ToBePersistedCache cache)
        {
            try
            {
                item.versionSize = 0;
                Uri url = new Uri("https://graph.microsoft.com/v1.0/Drives/" + item.driveId + "/items/" + item.id + "/versions");

                double lastSyncedVersion = 0;
                if (SpodObjectCache.driveItemMaxVersion.ContainsKey(item.id))
                    lastSyncedVersion = SpodObjectCache.driveItemMaxVersion[item.id];

                string requestUrl = url.ToString();
                var parameters = new Dictionary<string, string>() {
                    { "Top", "10" }
                };
                GraphResponse<DriveItemVersion> r = null;
                do
                {
                    r = MSGraphApiHttpClient.GetWithRetryV3<DriveItemVersion>(_tenantId, requestUrl, null, null, true, true, 1, false, 0, ServiceApplicationName.ZalmeVanServiceApplication, true, null);
                    // requestUrl is taken from the response before the versions are scanned, so
                    // clearing nextLink below leaves it unchanged.
                    if (r.hasMorePages)
                        requestUrl = r.nextLink;
                    if (r?.value != null)
                    {
                        foreach (var version in r.value)
                        {
                            version.Transform(item);
                            double doubleId = double.Parse(version.id, CultureInfo.InvariantCulture);
                            version.doubleId = doubleId;

                            if (doubleId == lastSyncedVersion)
                                r.nextLink = string.Empty;
                        }
                    }
                    cache.AddVersionForItem(r.value, item.id);
                } while (r.hasMorePages);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

    }

}
