/*
 * Keeps the in-memory state for one drive sync: items loaded from the database with their
 * permissions and permission users, items from the current API page, deleted items, and folder
 * bookkeeping. The Put overloads fill DbItemsAndPermissions in a set order. Permissions attach
 * only to files already stored, and users attach only to permissions already stored. So items must
 * be put before their permissions, and permissions before their users. The current page follows
 * the same pattern: AddCurrentPageItem must run before PutCurrentPageItemPermissions. Lookups
 * return null or an empty list when the key is missing.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Cache;

public class SpodSyncCache
{
    //Files in database
    public Dictionary<string, ItemAndPermissions> DbItemsAndPermissions = new ();
    /// <summary>
    /// Items from the API page being processed, keyed by item id; read by GetItem, GetDriveItemIds
    /// and the current-page permission methods.
    /// </summary>
    public Dictionary<string, ItemAndPermissions> CurrentPageItemsFromAPi = new ();
    public Dictionary<string, DriveItem> DeletedItems = new Dictionary<string, DriveItem>();
    public HashSet<string> FoldersIds = new HashSet<string>();
    public UniquePermissionCacheV2 uniquePermissionCache= new UniquePermissionCacheV2();
    public HashSet<string> ProcessedFolders = new HashSet<string>();
    public StatsCacheV2 StatCacheForSync= new StatsCacheV2();
    public GetStatV2 GetStat_V2 = new GetStatV2();
    public Dictionary<string, double> driveItemMaxVersion = new Dictionary<string, double>();
    public Dictionary<string, int[]> foldersWithChildCount = new Dictionary<string, int[]>();
    public SpodSyncCache()
    {
        
    }
    public SpodSyncCache(int tenantId)
    {
        TenantId = tenantId;
    }
    public int TenantId { get; set; }

    public void AddProcessedFolder(DriveItem item)
    {
        ProcessedFolders.Add(item.id);
    }
    /// <summary>
    /// True only if AddProcessedFolder has already been called for this item's parent.
    /// </summary>
    public bool IsChildOfProcessedFolder(DriveItem item)
    {
        return ProcessedFolders.Contains(item.parentId);
    }
    public void AddDeletedFiles(DriveItem item)
    {
        // Keyed by id, so deleting the same id again replaces the earlier entry.
        DeletedItems[item.id] = item;
    }
    
    public void AddFolderId(string id)
    {
        FoldersIds.Add(id);
    }

    public void AddFolderChildStats(string folderId, int apiChildCount)
    {
        // The first count for a folder wins and later calls are ignored; for example ("f", 5) then
        // ("f", 7) leaves [5, 0].
        if (!foldersWithChildCount.ContainsKey(folderId))
            foldersWithChildCount[folderId] = new[]{apiChildCount,0};
    }
    
    public List<string> GetDriveItemIds() => CurrentPageItemsFromAPi.Keys.ToList();
    public void CheckAndAddFile()
    {
        
    }
    public void AddCurrentPageItem(DriveItem item)
    {
        // The entry is created only when missing, so permissions already attached survive; only
        // driveItem is replaced on repeat calls.
        if (CurrentPageItemsFromAPi.NotContainsKey(item.id))
        {
            CurrentPageItemsFromAPi[item.id] = new ItemAndPermissions();
        }

        CurrentPageItemsFromAPi[item.id].driveItem = item;
    }

    public DriveItem? GetItem(string id)
    {
        if (CurrentPageItemsFromAPi.ContainsKey(id))
            return CurrentPageItemsFromAPi[id].driveItem;
        else
            return null;
    }
    
    public void Put(DriveItem driveItem)
    {
        // An existing entry keeps its permissions and gets only the new driveItem.
        if (DbItemsAndPermissions.ContainsKey(driveItem.id))
        {
            DbItemsAndPermissions[driveItem.id].driveItem=driveItem;
        }
        else//If new driveitem, then must be inserted in fileDict
        {
            DbItemsAndPermissions[driveItem.id] = new ItemAndPermissions();
            DbItemsAndPermissions[driveItem.id].driveItem = driveItem;
        }
    }

    public void Put(FilePermissionCollection filePermission)
    {
        // A permission for a file not yet Put is dropped silently; the same permission id replaces
        // the stored one.
        if (DbItemsAndPermissions.ContainsKey(filePermission.fileIdPk))
        {
            DbItemsAndPermissions[filePermission.fileIdPk].filePermissions[filePermission.id] = filePermission;
        }
    }

    public void MarkPermissionAsDeleted(string fileId, string permissionId)
    {
        if (DbItemsAndPermissions.ContainsKey(fileId))
        {
            // Only the file key is checked, so permissionId must already be stored for that file.
            DbItemsAndPermissions[fileId].filePermissions[permissionId].isDeleted = true;
        }
    }
    public void Put(FilePermissionUser user)
    {
        // A user is added only when both its file and its permission are present, so permissions
        // must be loaded first.
        if (DbItemsAndPermissions.ContainsKey(user.fileIdPk)
            && DbItemsAndPermissions[user.fileIdPk].filePermissions.ContainsKey(user.permissionIdPk))
        {
            DbItemsAndPermissions[user.fileIdPk].filePermissions[user.permissionIdPk].UsersInPermission.Add(user);
        }
    }
    public void Put(List<FilePermissionCollection> filePermissions) => filePermissions.ForEach(x=>Put(x));
    public void Put(List<DriveItem> driveItems) => driveItems.ForEach(x=>Put(x));
    public DriveItem? GetDbFile(string cacheId)
    {
        if (DbItemsAndPermissions.ContainsKey(cacheId)) return DbItemsAndPermissions[cacheId].driveItem;
        return null;
    }
    public FilePermissionCollection? GetDbPermission(string fileCacheId, string permissionId)
    {
        if (DbItemsAndPermissions.ContainsKey(fileCacheId))
        {
            if (DbItemsAndPermissions[fileCacheId].filePermissions.ContainsKey(permissionId))
                return DbItemsAndPermissions[fileCacheId].filePermissions[permissionId];
        }

        return null;
    }
    public List<FilePermissionCollection> GetDbFilePermissions(string fileId)
    {
        if (DbItemsAndPermissions.ContainsKey(fileId))
        {
            // ToList returns a new list, so callers can change it without altering the cache,
            // though the permission objects are shared.
            return DbItemsAndPermissions[fileId].filePermissions.Values.ToList();
        }
        else
            return new List<FilePermissionCollection>();
    }

    public List<FilePermissionCollection> GetCurrentPageItemPermissions(string fileId)
    {
        if (CurrentPageItemsFromAPi.ContainsKey(fileId))
            return CurrentPageItemsFromAPi[fileId].filePermissions.Values.ToList();
        else
            return new List<FilePermissionCollection>();
    }

    public void PutCurrentPageItemPermissions(FilePermissionCollection filePermission)
    {
        // Ignored unless AddCurrentPageItem already created an entry for this file.
        if(CurrentPageItemsFromAPi.ContainsKey(filePermission.fileIdPk))
        {
            CurrentPageItemsFromAPi[filePermission.fileIdPk].filePermissions[filePermission.id] = filePermission;
        }
    }
}
