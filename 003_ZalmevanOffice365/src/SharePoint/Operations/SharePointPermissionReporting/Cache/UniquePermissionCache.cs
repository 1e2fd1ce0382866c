using System.Collections.Generic;
using System.Linq;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Cache
{
    /// <summary>
    /// Cache to record the files with unique permissions.
    /// </summary>
    public class UniquePermissionCache
    {
        /// <summary>
        /// Shared by every caller in the process, and Clear does not reset it, so it keeps the last
        /// owner set until UpdateDriveOwnerEmail is called again.
        /// </summary>
        public static string driveOwner = string.Empty;
        public static List<string> rootPermissions = new List<string>();

        /// <summary>
        /// Contains files with unique permissions in the structure {FilePath -> {PermissionKeys}} 
        /// </summary>
        public static Dictionary<string, HashSet<string>> items = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Contains mapping of unique permissions to files in the structure {PermissionKey -> (Scope, FilePath)} 
        /// </summary>
        public static Dictionary<string, KeyValuePair<SPFileSharedScope, string>> uniquePermissions = 
            new Dictionary<string, KeyValuePair<SPFileSharedScope, string>>();

        /// <summary>
        /// Only the two file maps are emptied; driveOwner and rootPermissions keep their values
        /// across calls.
        /// </summary>
        public static void Clear()
        {
            items.Clear();
            uniquePermissions.Clear();
        }

        public static KeyValuePair<SPFileSharedScope, string> Get(string id)
        {
            // An unknown id gives the default pair: the enum's zero value and a null path. Callers
            // should check HasItem first to tell a missing id from a real entry.
            if (!uniquePermissions.ContainsKey(id)) return default(KeyValuePair<SPFileSharedScope, string>);
            return uniquePermissions[id];
        }

        public static bool HasItem(string id)
        {
            return uniquePermissions.ContainsKey(id);
        }

        /// <summary>
        /// Adds drive items with unique permissions and mapping of permissions to relative file paths.
        /// </summary>
        public static void update(DriveItem file)
        {
            // Files with no unique permissions are never recorded, so a missing entry means the
            // file inherits.
            if (file.hashUniquePermissions.Count > 0)
            {
                items[file.hexFilePath] = file.hashUniquePermissions;
                // Every key is stored as AnyParent. A key shared by two files points to whichever
                // file was updated last.
                foreach (var permission in file.hashUniquePermissions)
                {
                    uniquePermissions[permission] = new KeyValuePair<SPFileSharedScope, string>(SPFileSharedScope.AnyParent,file.hexFilePath);
                }
            }
        }
        public static void updateRootPermissions(DriveItem file, string permissionId)
        {
            // Entries are appended, so the same id may appear more than once.
            rootPermissions.Add(permissionId);
        }

        /// <summary>
        /// Stores the current Drive owner email to resolve inherited drive owner permission
        /// </summary>
        public static void UpdateDriveOwnerEmail(string email)
        {
            driveOwner = email;
        }

        /// <summary>
        /// Delete unique permission info for a folder and its children from cache.
        /// </summary>
        /// <param name="folderPath">Relative path of the folder</param>
        public static void DeletePermissionsFor(string folderPath)
        {
            // Matching keys are copied to a list first, because removing entries from a dictionary
            // while enumerating it would throw.
            string folderPrefix = folderPath.Length == 0 || folderPath.EndsWith("/") ? folderPath : folderPath + "/";
            List<string> matchedKeys = items.Keys.Where(currentKey => currentKey == folderPath || currentKey.StartsWith(folderPrefix)).ToList();
            foreach (string currentKey in matchedKeys)
            {
                var currentItems = items[currentKey];
                foreach (var item in currentItems)
                {
                    uniquePermissions.Remove(item);
                }
                items.Remove(currentKey);
            }
        }

        public static void get()
        {
            var s = items.Keys;
        }
    }
}
