/*
 * Collects SharePoint or OneDrive drive contents for one tenant through Microsoft Graph delta
 * queries and stores items, permissions and per-drive statistics. The caller first builds the
 * collector with a tenant and full-sync flag, then runs the site and drive discovery, then asks
 * for each site's drive items. Each drive's Graph paging position is kept as a DrivesDelta row in
 * TableCache, keyed by the drive path. Each run reads that row to choose between continuing a next
 * link, resuming a delta link or restarting from the drive root, and writes it back after every
 * page. One syncTime, captured at construction, stamps every record written during the run.
 */
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Cache;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.DataCollectionManager;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using NHibernate.Criterion;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main.SyncJob;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main
{
    public class DataCollector : ProcessFilePermissions
    {
        /// <summary>
        /// Passed on to SpodSiteDriveCollector; drive item collection chooses full or incremental
        /// sync from each drive's stored delta state instead.
        /// </summary>
        private bool _doFullSync = false;
        public int _tenantId;
        public string module = "Sharepoint Sites";

        public SyncDataUpdater SyncInfoUpdater;
        /// <summary>
        /// Set once in the constructor, so every drive and page handled by this instance shares the
        /// same timestamp.
        /// </summary>
        private DateTime syncTime;

        /// <summary>
        /// Copied from each site before its drives are processed and handed to every DataProcessor,
        /// so it follows the site most recently passed to GetDriveItemsAndPermissions.
        /// </summary>
        public bool getVersion = false;
        public DataCollector(int tenantId, bool doFullSync, bool oneDriveSync = false)
        {
            SyncInfoUpdater = new SyncDataUpdater();
            syncTime = DateTime.Now;
            _doFullSync = doFullSync;
            _tenantId = tenantId;
            if (oneDriveSync)
            {
                module = "OneDrive Sites";
            }
            if (_doFullSync)
            {
                Log.Info($"Triggering Full Sync For Tenant: {_tenantId}");;
            }
        }

        public void GetDriveItemsAndPermissions<T>(T specificSite) where T : class, SyncJob.ISharepointAndOneDriveEntity
        {
            // Prepares the DrivesDelta cache that GetDriveItemsForDriveV2 reads and writes for
            // every drive.
            TableCache.Initialize<DrivesDelta>();
            int parsedCount = 0;
            try
            {
                // The site's counters are updated before any drive is fetched, so a run that later
                // throws still counts as an attempt.
                specificSite.syncCount += 1;
                specificSite.LastSyncTime = DateTime.Now;

                getVersion = specificSite.GetVersionData;

                Log.Info($"----------------------Syncing for {module} :{specificSite.siteUrl}-----------------------------");

                IEnumerable<DriveCollection> drives = SpodTableCache.GetDrivesForSite(specificSite.ScopeId, specificSite.siteIdString);

                int drivecount = 0;
                int totalDrives = 0;

                if (drives != null)
                {
                    // Incremented once per call when drives exist, so the reported site position
                    // is 1 whenever drives are found.
                    parsedCount++;
                    totalDrives = drives.Count();

                    if (totalDrives == 0)
                    {
                        Log.Info("No Drives Found For The " + module + " " + specificSite.siteUrl);
                    }

                    // One progress object is reused and overwritten for every drive before it is
                    // passed to the updater.
                    SiteDriveProgress sp = new SiteDriveProgress();
                    foreach (DriveCollection drive in drives)
                    {
                        drive.syncedTime = DateTime.Now;
                        // Percentage of drives started, taken before the drive is processed: with
                        // 3 drives it becomes 33.3, 66.7 and then 100.
                        drive.syncp = (float)++drivecount / (float)totalDrives * 100;
                        float pc = drive.syncp;

                        sp.syncingSite = specificSite.siteName;
                        sp.syncingDrive = drive.name;
                        sp.totalDrives = totalDrives;
                        sp.syncingDrives = drivecount;
                        sp.syncingSites = parsedCount;

                        SyncInfoUpdater.updateSiteDriveProgress(sp);
                        GetDriveItemsForDriveV2(drive);
                    }

                }
                else
                {
                    Log.Enabled("Drives Cache Data is Null");
                }
                Log.Info($"----------------------Sync Completed for {module} :{specificSite.siteUrl}-----------------------------");
            }
            catch (Exception e)
            {
                // A failure on any drive stops the remaining drives of this site, while drives
                // already processed keep what they stored.
                Log.Exception(e);
            }
        }
        public void GetSitesAndDrivesForTenant()
        {
            try
            {
                // The discovery step gets the same tenant, full-sync flag, progress updater and
                // sync timestamp used by the drive item collection.
                SpodSiteDriveCollector siteDriveColletor = new SpodSiteDriveCollector(_tenantId, _doFullSync, SyncInfoUpdater, syncTime);
                siteDriveColletor.GetSitesAndDrives();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        private void GetDriveItemsForDriveV2(DriveCollection drive)
        {
            bool syncSuccessful = true;
            int parsedFileCount = 0;
            int parsedGraphCount = 0;
            int reqNo = 1;
            // Resets the progress threshold for each drive.
            SyncInfoUpdater._nextUpdatePoint = 100;
            Log.Info("Sync started for the drive - " + drive.webUrl);

            try
            {
                Dictionary<string, string> _headers = new Dictionary<string, string>();

                string currentToken, nextLink = null;
                bool _pagination = false;

                DrivesDelta driveDelta = TableCache.Get<DrivesDelta>(drive.getPath('/'));

                if (driveDelta != null)
                {
                    // Status 3 is written after a 410 response to a stored link. Because
                    // syncSuccessful is still true here, _pagination is set, and nextLink stays
                    // null, so the drive restarts from the root delta.
                    if (driveDelta.status == 3)
                    {
                        _pagination |= syncSuccessful;
                        Log.Info("Initiating full sync, because of 410 gone for the drive " + drive.webUrl);
                    }
                    else if (driveDelta.odataNextLink != null)
                    {
                        nextLink = driveDelta.odataNextLink;
                        Log.Info("Next Link found for the drive :" + drive.webUrl);
                    }
                    else
                    {
                        nextLink = driveDelta.odataDeltaLink;
                        Log.Info("Delta Link found for the drive :" + drive.webUrl);
                    }
                    // A drive that has synced successfully before but has no delta link is also
                    // run with _pagination set. That flag is passed to DataProcessor and stops the
                    // daily summary report below.
                    if (driveDelta.odataDeltaLink == null && driveDelta.lastSuccessfulSyncTime != default(DateTime))
                        _pagination = true;
                    driveDelta.lastSyncedTime = syncTime;
                }
                else
                {
                    driveDelta = new DrivesDelta(drive);
                    driveDelta.lastSyncedTime = syncTime;
                }


                // No stored link is available, or a full sync was requested through status 3, so
                // the rows already stored for the drive are removed and collection restarts at the
                // drive root with the select and top query values.
                if (nextLink == null)
                {
                    if (nextLink == null && !_pagination)
                        Log.Info("No links found for the drive :" + drive.webUrl);
                    else
                        Log.Info("Doing full sync for :" + drive.webUrl);

                    nextLink = "https://graph.microsoft.com/V1.0/Drives/" + drive.id + "/root/Delta/";
                    // Exceptions inside HandleResync are logged and not rethrown, so the root
                    // delta request still runs if a delete fails.
                    HandleResync(drive);
                    _headers = new Dictionary<string, string>();
                    _headers[MsGraphSharepointConstants.selectQueryParamForItems.Key] = MsGraphSharepointConstants.selectQueryParamForItems.Value;
                    _headers[MsGraphSharepointConstants.topQueryParamForItems.Key] = MsGraphSharepointConstants.topQueryParamForItems.Value;
                }
                else
                {
                    // Continued next links and delta links are requested with no extra header
                    // values.
                    _headers = null;
                }
                bool checkPagination = true;
                int pagination = 1;
                do
                {
                    Stopwatch s = new Stopwatch();
                    s.Start();
                    GraphResponse<DriveItem> value = MSGraphApiHttpClient.GetV2<DriveItem>(_tenantId, nextLink.ToString(), _headers);

                    var getTime = s.Elapsed;

                    // A 410 saves the rejected link and marks status 3, so the next run for this
                    // drive takes the full sync branch above.
                    if (value.status == 410) // invalid delta link
                    {
                        driveDelta.odataDeltaLink = nextLink;
                        driveDelta.status = 3; // initiated full sync
                        driveDelta.lastSyncedTime = syncTime;
                        TableCache.Put(driveDelta);
                        break;
                    }
                    else if (value?.value == null)
                    {
                        Log.Warn("Drive Item Response is Null. Returning");
                        break;
                    }
                    currentToken = value?.nextLink;
                    // Running total across all pages of this drive, used for progress and log
                    // messages.
                    parsedGraphCount += value.value.Count();


                    if (value.value.Count() == 0)
                    {
                        Log.Info("No Files Found For The Drive :" + drive.webUrl);
                    }
                    else
                    {
                        string message = $"reqNo  - {reqNo++} => {drive.name} => Collected :{parsedGraphCount}";
                        Log.Info(message);
                        // A new processor and item cache are created for every page, so each
                        // page's items, deletions and statistics are saved before the next
                        // request.
                        DataProcessor dataProcessor = new DataProcessor(_tenantId, _pagination, syncTime, getVersion);
                        UpdatedDriveItemsCache updatedItemCache = new UpdatedDriveItemsCache();

                        // One failed page sets syncSuccessful false for the rest of the drive,
                        // which stops the loop after the watermark is written.
                        syncSuccessful &= dataProcessor.ParseDriveItemV2(value, drive, updatedItemCache, true, true, false, true, SyncInfoUpdater);
                        SyncInfoUpdater.UpdateDriveItemProgress(parsedGraphCount);


                        DataProcessor.updateItemsAndPermissions(updatedItemCache.toBePersisted);


                        DBService.BulkDelete(updatedItemCache.deletedDriveItems.Values.ToList(), false);

                        // Each entry holds two counts. Index 1 is the computed value and replaces
                        // the item's folderChildCount when the two differ: an entry of [5, 4]
                        // stores a child count of 4.
                        var foldersWithCountMismatch = dataProcessor.SpodObjectCache.foldersWithChildCount.Where(s => s.Value[0] != s.Value[1]).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);


                        var items = updatedItemCache.Items.Values.Where(item => foldersWithCountMismatch.ContainsKey(item.id));
                        foreach (var item in items)
                        {
                            var computedValue = foldersWithCountMismatch[item.id][1];
                            Log.Enabled($"Count mismatch in the folder {item.hexFilePath} apiValue : {item.folderChildCount} computedValue : {computedValue}");
                            item.folderChildCount = computedValue;

                        }
                        DBService.BulkSaveOrUpdate(updatedItemCache.Items.Values.ToList(), false);

                        DBService.BulkSaveOrUpdate(dataProcessor.SpodObjectCache.StatCacheForSync.Items.Values.ToList(),false);

                        // Statistics rows flagged isDeleted are saved by the line above and then
                        // removed here.
                        DBService.BulkDelete(dataProcessor.SpodObjectCache.StatCacheForSync.Items.Values.Where(x => x.isDeleted).ToList(), false);

                        if (!_pagination)
                        {
                            var report = new DailySummaryReport();
                            report.GenerateSiteData(dataProcessor._syncTime, dataProcessor.SpodObjectCache.StatCacheForSync, drive, true);
                        }

                        Dictionary<string, FileTypeStatsCollection> fileTypesCollection = new Dictionary<string, FileTypeStatsCollection>();

                        // Builds one file type row per statistics row and file type, merging
                        // counts from fileTypes and sizes from storageByFileTypes. With fileTypes
                        // {"3": 10} and storage {"3": 2048, "7": 512}, type 3 gets count 10 and
                        // size 2048, and type 7 gets size 512 with its default count.
                        foreach (DocumentLibStats item in dataProcessor.SpodObjectCache.StatCacheForSync.Items.Values)
                        {
                            if (item.isDeleted)
                            {
                                // For deleted statistics rows, the matching file type rows are
                                // removed from the database instead of rebuilt.
                                var criterion = Restrictions.Where<FileTypeStatsCollection>(x => x.tenantIdPk == item.tenantIdPk
                                                                 && x.siteIdPk == item.siteIdPk
                                                                 && x.driveIdPk == item.driveIdPk
                                                                 && x.parentIdPk == item.parentIdPk
                                                                 && x.id == item.id);
                                DBService.DeleteDatabaseItems<FileTypeStatsCollection>(criterion);
                                continue;
                            }
                            FileTypeStatsCollection fileSum = null;
                            foreach (var file in item.fileTypes)
                            {
                                fileSum = new FileTypeStatsCollection(item, drive);
                                // File type keys are parsed as integers, so a key that is not
                                // numeric throws and ends this drive's sync through the outer
                                // catch.
                                fileSum.fileTypePk = int.Parse(file.Key);
                                fileSum.fileCount = file.Value;
                                fileTypesCollection[fileSum.cacheId] = fileSum;
                            }

                            foreach (var file in item.storageByFileTypes)
                            {
                                string cacheId = FileTypeStatsCollection.GetCacheId(item, file.Key);
                                if (fileTypesCollection.ContainsKey(cacheId))
                                {
                                    fileSum = fileTypesCollection[cacheId];
                                }
                                else
                                {
                                    fileSum = new FileTypeStatsCollection(item, drive);
                                    fileSum.fileTypePk = int.Parse(file.Key);
                                    fileTypesCollection[fileSum.cacheId] = fileSum;
                                }
                                fileSum.size = file.Value;
                            }
                        }
                        DBService.BulkSaveOrUpdate(fileTypesCollection.Values.ToList(), false);


                        syncSuccessful &= dataProcessor.SpodObjectCache.GetStat_V2.setSiteDriveStats(drive, dataProcessor.SpodObjectCache.StatCacheForSync);
                    }

                    //update waterMark

                    if (syncSuccessful)
                    {
                        driveDelta.status = 1;
                        driveDelta.failureReason = null;
                        // With a next link the drive is marked status 4 and the loop continues
                        // with that link. Without one, the returned delta link is kept for the
                        // next incremental run.
                        if (currentToken != null) // nextlink
                        {
                            driveDelta.odataNextLink = currentToken;
                            driveDelta.status = 4;

                            driveDelta.failureReason = $"NextLink Updated - {DateTime.UtcNow}  Total pages processed : {pagination++}";
                            _headers = null;
                            nextLink = currentToken;
                        }
                        else //deltalink
                        {
                            driveDelta.odataDeltaLink = value.deltaLink;
                            driveDelta.odataNextLink = null;
                        }
                        Log.Info("Sync Successfully completed for the drive " + drive.webUrl);
                    }
                    else //if sync-failed
                    {
                        // Status 2 ends the loop. The stored next or delta link is left as it was,
                        // so the next run resumes from the same point.
                        driveDelta.status = 2; // sync failed
                        if(SpodUtil.isKnownError(value, drive) == SharepointAnalyticsError.NoPermissionForRoot){
                            driveDelta.failureReason = SharepointAnalyticsError.NoPermissionForRoot.ToString();
                        }else{
                            driveDelta.failureReason = SharepointAnalyticsError.Unknown.ToString();
                        }
                        Log.Error("Sync failed for this drive :" + drive.webUrl);
                    }

                    // The delta row is written after every page, so an interrupted run continues
                    // from the last saved page.
                    if (TableCache.Put(driveDelta))
                        Log.Info("Drive Delta Updated Successfully. Has NextLink - " + (currentToken != null).ToString());

                    s.Stop();
                    Log.Enabled($"CollectionTime : {getTime} Processing Time :{s.Elapsed}");
                } while (currentToken != null && driveDelta.status == 1 || driveDelta.status == 4);


                // Only a drive whose final page succeeded gets its last successful sync time
                // updated. After a null response the status is whatever it held before the loop,
                // so it may still be 1.
                if (driveDelta.status == 1)
                {
                    driveDelta.lastSuccessfulSyncTime = syncTime;
                    TableCache.Put(driveDelta);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Sync Failed for the drive " + drive.webUrl + " - DeltaLink Not updated");
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Removes every stored row for the drive from the item, permission, version, file type and
        /// statistics tables before a full resync. Any exception is logged and swallowed.
        /// </summary>
        public static void HandleResync(DriveCollection drive)
        {
            try
            {

                DBService.Delete(DriveItemMap.tableName, $"drive_id_pk='{EscapeSqlValue(drive.driveId)}'");
                DBService.Delete(FilePermissionMap.tableName, $"drive_id_pk='{EscapeSqlValue(drive.driveId)}'");
                DBService.Delete(FilePermissionUserMap.tableName, $"drive_id_pk='{EscapeSqlValue(drive.driveId)}'");
                DBService.Delete(DriveItemVersionMap.tableName, $"drive_id_pk='{EscapeSqlValue(drive.driveId)}'");
                DBService.Delete(FileTypeStatsCollectionMap.tableName, $"drive_id_pk='{EscapeSqlValue(drive.driveId)}'");
                handleSiteLevelStats(drive);

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        private static void handleSiteLevelStats(DriveCollection drive)
        {
            DBService.Delete(DocumentLiStatsMap.tableName, $"drive_id_pk='{EscapeSqlValue(drive.driveId)}'");
            // The user statistics table is filtered on drive_id, while the other tables use
            // drive_id_pk.
            DBService.Delete(SpodUserStatsMap.tableName, $"drive_id='{EscapeSqlValue(drive.driveId)}'");
        }

        /// <summary>
        /// Doubles single quotes so the drive id can be placed inside a quoted SQL literal: a'b
        /// becomes a''b. A null value returns null.
        /// </summary>
        private static string EscapeSqlValue(object value)
        {
            return value?.ToString().Replace("'", "''");
        }
    }
}
