using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Cache
{
    /// <summary>
    /// This class for package private permission
    /// </summary>
    public class UniquePermissionCacheV2
    {
        /// <summary>
        /// Set by UpdateDriveOwnerEmail; empty until then. Clear leaves it and rootPermissions
        /// untouched.
        /// </summary>
        public string driveOwner = string.Empty;

        // these permissions are unique permission id copied directly from the root folder
        public List<string> rootPermissions = new();
        
        // We need to save all the unique package permissions in the collection as the updated drive items due to the most recent permissions would be less than the hashUniqueId created during another collection
        // rootfolder, firstpermissionfolder, secondtpermissionfolder, rootfriletest.conf ------- the hashuniquepermission here would be same as its parent and this would not get collected in the next collection
        public Dictionary<string, HashSet<string>> items = new();

        // step 2 - store drive item ( sitePath ) and the source scope - source to maintain the record of where the package permission belonged to
        public Dictionary<string, KeyValuePair<SPFileSharedScope, string>> uniquePermissions = new();

        public void Clear()
        {
            items.Clear();
            uniquePermissions.Clear();
        }
        
        /// <summary>
        /// A missing id returns the default pair, with a null Value, as it is.
        /// </summary>
        public virtual KeyValuePair<SPFileSharedScope, string> GetSource(string id)
        {
            //copy and return the value/kv pair
            var uniquePermission = Get(id);
            if (uniquePermission.Value == null)
                return uniquePermission;

            return new KeyValuePair<SPFileSharedScope, string>(uniquePermission.Key, uniquePermission.Value);
        }
        
        public KeyValuePair<SPFileSharedScope, string> Get(string id)
        {
            if (!uniquePermissions.ContainsKey(id))
                return default;

            return uniquePermissions[id];
        }
        
        public bool HasItem(string id)
        {
            return uniquePermissions.ContainsKey(id);
        }

        /// <summary>
        /// initially updated cache with the hashuniquepermissions of the root folder and the breakinheritance item
        /// the unique permission is then looped and value is commonly assigned to all of them with the source of last revoke errors
        /// </summary>
        /// <param name="file"></param>
        public void update(DriveItem file)
        {
            // Items with no unique permission ids leave both maps untouched.
            if (file.hashUniquePermissions.Count > 0)
            {
                //get the sitePath
                items[file.filePath] = file.hashUniquePermissions;
                
                var source = file.filePath;
                if (file.isRoot)
                    source = file.driveName;
                
                foreach (var id in file.hashUniquePermissions)
                {
                    // Each id is traced to the last item that listed it; a later update with the
                    // same id overwrites the source.
                    uniquePermissions[id] = new KeyValuePair<SPFileSharedScope, string>(SPFileSharedScope.AnyParent, source);
                }                
            }
        } 
        
        public void updateRootPermissions(DriveItem file, string permissionId)
        {
            rootPermissions.Add(permissionId);
        }

        public void UpdateDriveOwnerEmail(string email)
        {
            driveOwner = email;
        }

        public void DeletePermissionsFor(string folderPath)
        {
            // Matches the folder itself and the keys beneath it, using an ordinal comparison.
            var folderPrefix = folderPath.TrimEnd('/') + "/";
            var files = items.Keys.Where(currentKey => currentKey == folderPath || currentKey.StartsWith(folderPrefix, StringComparison.Ordinal)).ToList();

            foreach (var file in files)
            {
                var ids = items[file];
                foreach (var id in ids)
                {
                    // An id shared with an item outside the prefix is removed for that item as
                    // well.
                    uniquePermissions.Remove(id);
                }
                items.Remove(file);
            }
        }


    }
}
