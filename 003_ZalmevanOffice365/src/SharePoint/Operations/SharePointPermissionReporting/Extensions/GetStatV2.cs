/*
 * Accumulates per-folder statistic changes while drive items arrive in depth-first order, then
 * merges them into a stats cache and, if asked, the database. A stack holds the ids of the folder
 * path currently open, and folderStatTempCache holds each folder's pending delta. Get adds each
 * item's change to its parent; when the parent is not on top of the stack, Get first closes
 * finished folders by folding their delta into the folder below. UpdateStat must run after the
 * last Get: it folds the still-open path, writes every delta, applies deletions and empties the
 * temporary caches.
 */
using System.Collections.Concurrent;

using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Cache;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.StatsUpdater;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;

public class GetStatV2
{
    private Stack<string> stack = new();
    private Dictionary<string, DocumentLibStats> folderStatTempCache = new();

    public void ClearTempCache()
    {
        if (folderStatTempCache != null) folderStatTempCache.Clear();
    }

    public void Get(DriveItem driveItem, DriveItem dbItem, bool addStatToParent = true)
    {
        // Items whose parent is not a folder are ignored. A root item opens a new path, and its
        // stat is created only if none is pending, so a repeated root keeps its accumulated delta.
        if (driveItem.hasNonFolderParent) return;
        if (driveItem.isRoot)
        {
            stack.Push(driveItem.id);

            var stat1 = GetPreviousStat(stack.Peek());

            if (stat1 == null)
                folderStatTempCache[driveItem.id] = InitializeStat(driveItem);
        }
        else
        {
            var parentStat = GetPreviousStat(driveItem.parentId);
            var stat1 = new DocumentLibStats();
            // The parent is the open folder. A folder child is pushed so its own children can
            // attach to it, then the item's change is added to the parent's delta. GetPreviousStat
            // returns a copy, so the sum takes effect only because it is written back to the
            // cache.
            if (driveItem.parentId == stack.Peek())
            {
                if (driveItem.isFolder)
                {
                    stack.Push(driveItem.id);
                    var previousStat = GetPreviousStat(driveItem.id);
                    if (previousStat == null)
                        folderStatTempCache[driveItem.id] = InitializeStat(driveItem);
                }

                stat1 = StatsUpdater.Updater.GetChangedStatsForItemV2(driveItem, dbItem);

                if (addStatToParent)
                {
                    parentStat += stat1;
                    parentStat.immediateChildrenTypes =
                        DocumentLibStats.setImmediateChildrenFileTypeStat(parentStat, stat1);
                    folderStatTempCache[driveItem.parentId] = parentStat;
                }
            }
            else
            {
                // The parent is not the open folder, so that folder is finished: its delta is
                // added to the folder below it and the item is retried. This repeats until the
                // item's parent is on top, so each parent must still be on the path; otherwise the
                // stack empties and Peek throws.
                var stat = GetPreviousStat(stack.Peek());
                stack.Pop();
                var parentStat1 = GetPreviousStat(stack.Peek());
                parentStat1 += stat;

                folderStatTempCache[stack.Peek()] = parentStat1?.DeepCopy() ?? null;

                Get(driveItem, dbItem, addStatToParent);
            }
        }
    }

    /// <summary>
    /// Returns a deep copy, or null for an id with no pending delta; edits to the result never
    /// reach the cache.
    /// </summary>
    public DocumentLibStats GetPreviousStat(string id)
    {
        if (folderStatTempCache.ContainsKey(id))
        {
            var res = folderStatTempCache[id];
            return res?.DeepCopy();
        }

        return null;
    }

    /// <summary>
    /// Sums the cached drive-root stats of one site (parent "0", non-zero drive) into a site-level
    /// stat. Sizes are added, while folderSizeCalculated keeps the last drive's value.
    /// </summary>
    public bool setSiteDriveStats(DriveCollection _drive, StatsCacheV2 statsCache)
    {
        var key = $"{_drive.tenantId}:{_drive.siteId}:";

        var folderTopLevel = statsCache.GetMatching(key).Where(x => x.parentIdPk == "0" && x.driveIdPk != 0);

        var stats = InitializeStat(_drive);
        foreach (var x in folderTopLevel)
        {
            stats += x;
            stats.folderSize += x.folderSize;
            stats.folderSizeCalculated = x.folderSizeCalculated;
        }


        stats.transform();
        var ress = statsCache.Update(stats, true);
        return ress;
    }

    public void UpdateStat(StatsCacheV2 statsCache, List<DocumentLibStats> deleteTheseStats = null,
        bool persistToDb = false, Dictionary<string, int[]> folderChangeStats = null)
    {
        Log.Info("Updating Stats....");
        // The open path is folded into its bottom entry before the loop, so the deltas of
        // unfinished folders reach their ancestors.
        UpdateStack();
        stack.Clear();

        foreach (var x in folderStatTempCache)
        {
            DocumentLibStats dbStat = null;
            var lstat = statsCache.Get(x.Value.cacheId, false);
            if (lstat != null) dbStat = lstat.DeepCopy();

            dbStat = dbStat ?? InitializeStat(x.Value);

            dbStat += x.Value;
            dbStat.hexFilePath = x.Value.hexFilePath;
            dbStat.immediateChildrenTypes =
                DocumentLibStats.setImmediateChildrenFileTypeStat(dbStat, x.Value);
            // folderSize is replaced by the delta's value rather than summed.
            dbStat.folderSize = x.Value.folderSize;
            dbStat.transform();
            if (persistToDb) DBService.InsertIfUpdateFails(dbStat);
            statsCache.Update(dbStat);
            if (folderChangeStats != null && folderChangeStats.ContainsKey(x.Key))
            {
                // Index 1 of the folder's entry receives the merged count of immediate files plus
                // folders.
                folderChangeStats[x.Key][1] = dbStat.immediateFileCount + dbStat.immediateFolderCount;
            }
        }

        if (deleteTheseStats != null)
            foreach (var x in deleteTheseStats)
            {
                if (x != null)
                {
                    if (persistToDb) DBService.Delete(x);
                    x.isDeleted = true;
                    statsCache.Update(x);
                }
            }

        // Pending deltas are dropped only after all writes; then the buffered user stats are
        // flushed and cleared.
        ClearTempCache();
        Log.Info("Document Library Stats Updation Completed");
        foreach (var entry in SpodUserStatsTempCache.GetAll())
        {
            DBService.InsertOrUpdate(entry.Value, !entry.Value.isNewData);
        }

        SpodUserStatsTempCache.Clear();
        Log.Info("User Stats Updation Completed");
    }

    private DocumentLibStats InitializeStat(DriveItem file)
    {
        return new DocumentLibStats
        {
            tenantIdPk = file.tenantIdPk,
            siteIdPk = file.siteIdPk,
            driveIdPk = file.driveIdPk,
            parentIdPk = file.parentId,
            folderSize = file.size,
            id = file.id,
            hexFilePath = file.hexFilePath,
            isPreservationHoldLibrary = file.isPreservationHoldLibraryItem,
            siteType = file.siteType,
            siteId = file.sharepointIdsSiteId.HasValue ? file.sharepointIdsSiteId.Value : Guid.Empty,
            siteWebId = file.sharepointIdsWebId.HasValue ? file.sharepointIdsWebId.Value : Guid.Empty
        };
    }

    /// <summary>
    /// A site-level stat uses drive 0, parent "0" and id "0", with the site id as a six-digit hex
    /// path: site 26 gives "00001A". With forSite false the stat stays empty.
    /// </summary>
    private DocumentLibStats InitializeStat(DriveCollection drive, bool forSite = true)
    {
        var stat = new DocumentLibStats();
        if (forSite)
        {
            stat.tenantIdPk = drive.tenantId;
            stat.siteIdPk = drive.siteId;
            stat.siteType = drive.siteType;
            stat.siteId = drive.sharepointIdsSiteId;
            stat.siteWebId = drive.sharepointIdsWebId;
            stat.driveIdPk = 0;
            stat.parentIdPk = "0";
            stat.hexFilePath = drive.siteId.ToHexWithPadding(6, '0') ?? "";
            stat.id = "0";
            stat.isPreservationHoldLibrary = drive.isPreservationHoldLibrary;
        }

        return stat;
    }

    /// <summary>
    /// Copies identity and size but no counts. driveId and parentIdPk are copied only when both
    /// parentIdPk and id are set.
    /// </summary>
    private DocumentLibStats InitializeStat(DocumentLibStats value)
    {
        var stat = new DocumentLibStats
        {
            tenantIdPk = value.tenantIdPk,
            siteId = value.siteId,
            siteWebId = value.siteWebId,
            folderSize = value.folderSize,
            hexFilePath = value.hexFilePath,
            isPreservationHoldLibrary = value.isPreservationHoldLibrary
        };
        if (value.parentIdPk != null && value.id != null)
        {
            stat.driveId = value.driveId;
            stat.parentIdPk = value.parentIdPk;
        }

        stat.id = value.id;
        stat.siteIdPk = value.siteIdPk;
        stat.driveIdPk = value.driveIdPk;
        stat.siteType = value.siteType;
        return stat;
    }

    private void UpdateStack()
    {
        // Stops at one entry so the root stays on the stack. Each pass moves the top folder's
        // delta into the folder below it.
        while (stack.Count > 1)
        {
            var stat = GetPreviousStat(stack.Peek());
            stack.Pop();
            var parentStat = GetPreviousStat(stack.Peek());
            parentStat += stat;

            folderStatTempCache[stack.Peek()] = parentStat;
        }
    }
}
