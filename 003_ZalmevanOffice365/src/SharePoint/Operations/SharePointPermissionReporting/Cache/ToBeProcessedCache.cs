using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Cache
{
    // This class holds info from/temporarily. Does not need to be persisted to the database
    public class ToBeProcessedCache
    {
        // Holds the temporary list of folder ids that need be processed
        // To get permissions

        /// <summary>
        /// These folders having their name renamed from last collection
        /// give this back to the SPOWorker -> perform checks on its children
        /// </summary>
        public HashSet<DriveItem> renamedFolders = new();

        /// <summary>
        /// These folders having their paths updated from last collection
        /// give this back to the SPOWorker -> perform checks on its children
        /// </summary>
        public HashSet<DriveItem> movedFolders = new();
        /// <summary>
        /// Unlike the other sets, no Has property reads this set, so only direct readers of the
        /// field see deleted folders.
        /// </summary>
        public HashSet<DriveItem> deletedFolders = new();

        /// <summary>
        /// These items having a new permission from last collection + deleted permission
        /// Give these back to the SPOWorker class to be processed
        /// </summary>
        public HashSet<DriveItem> permissionChangedFolders = new();

        /// <summary>
        /// Store item ids that does not have any unique permission
        /// Later get the permissions using these fileIds
        /// </summary>
        public HashSet<string> getPermissionsForThisItem = new();


        /// <summary>
        /// Return true if we have any item that has permission changed
        /// We already added the root item while checking if parentheses dont have break inheritance
        /// </summary>
        public bool HasPermissionChangedItems { get => permissionChangedFolders.Count > 1; set { } }
        /// <summary>
        /// Above 1, not 0, because AddRoot puts the root item into each set; a count of 1 means
        /// only the root is present.
        /// </summary>
        public bool HasMovedItems { get => movedFolders.Count > 1; set { } }
        public bool HasRenamedItems { get => renamedFolders.Count > 1; set { } }


        public void AddRenamed(DriveItem item)
        {
            renamedFolders.Add(item);
        }

        public void AddDeleted(DriveItem item)
        {
            deletedFolders.Add(item);
        }

        public void AddMoved(DriveItem item)
        {
            movedFolders.Add(item);
        }

        public void AddPermissionChanged(DriveItem item)
        {
            permissionChangedFolders.Add(item);
        }

        /// <summary>
        /// Seeds all three sets with the root, which is why the Has properties need more than one
        /// entry to report changes.
        /// </summary>
        public void AddRoot(DriveItem item)
        {
            AddRenamed(item);
            AddMoved(item);
            AddPermissionChanged(item);
        }
    }
}
