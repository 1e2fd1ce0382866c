using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Cache
{
    // This class holds info from need to be persisted to the database, but keeping in the memory caches
    // Reason being, they need to get modified by some intermediate process (AKA adding sorting index of versions in DriveItemVersion)
    public class ToBePersistedCache
    {
        /// <summary>
        /// Every map here is keyed by item or file id and overwritten on repeat, so the last write
        /// for an id wins.
        /// </summary>
        public Dictionary<string, DriveItem> driveItems = new(); // Folders or files with their updated or new permissions
        public Dictionary<string, FilePermissionUser> users = new();
        public Dictionary<string, List<FilePermissionCollection>> filePermissionsToBePersisted = new(); 
        public Dictionary<string, List<FilePermissionCollection>> deleteThesePermissions = new();
        public Dictionary<string, List<DriveItemVersion>> apiFileVersions = new();

        public void AddVersionForItem(List<DriveItemVersion> versions, string id)
        {
            // Replaces, not appends: a second call for the same id drops the earlier version list.
            apiFileVersions[id] = versions;
        }
        public List<DriveItemVersion> GetVersionsToPersist()
        {
            // Flattens all per-item lists into one; an empty cache yields an empty list, not null.
            return apiFileVersions.Values?.SelectMany(x => x)?.ToList();
        }
        
        public void Put(DriveItem item)
        {
            // Instead of Add => Using Put instead
            // Because this gets called after we call Update on Items from Cache
            // Which will make this item not having the latest folder hash, if we use Add here
            driveItems[item.id] = item;
        }

        /// <summary>
        /// Overwrites any list already queued for this file, so callers must pass the complete set
        /// of permissions.
        /// </summary>
        public void Put(List<FilePermissionCollection> permissions, string fileId)
        {
            filePermissionsToBePersisted[fileId] = permissions;
        }

        public bool Has(DriveItem item)
        {
            return driveItems.ContainsKey(item.id);
        }

        /// <summary>
        /// Unlike Put, this appends, so the same permission added twice for a file is queued twice.
        /// </summary>
        public void AddDeletedPermission(FilePermissionCollection permission, string fileId)
        {
            if (deleteThesePermissions.ContainsKey(fileId))
            {
                deleteThesePermissions[fileId].Add(permission);
            }
            else
            {
                deleteThesePermissions[fileId] = new List<FilePermissionCollection> { permission };
            }
        }
    }
}
