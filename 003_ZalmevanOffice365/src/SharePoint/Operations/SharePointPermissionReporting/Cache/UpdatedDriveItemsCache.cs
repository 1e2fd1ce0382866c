using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Cache
{
    /// <summary>
    /// Per-run working set of changed items; each dictionary is keyed by item id, so re-adding an
    /// id replaces the earlier entry.
    /// </summary>
    public class UpdatedDriveItemsCache
    {
        /// <summary>
        /// Files and folders that did not pass the 'removeChildren' step
        /// gets added in the 'filterDriveItems' function in the 'SPOFilesCollector
        /// and in the 'removeChildren' function in the 'DeltaRemoveChildrenAndAddRecord' class
        /// </summary>
        public Dictionary<string, DriveItem> Items = new();
        
        /// <summary>
        /// These are the deleted items which processor will read from to set those as deleted
        /// AKA persist the update ToDatabase()
        /// </summary>
        public Dictionary<string, DriveItem> deletedDriveItems = new();

        /// <summary>
        /// This holds the API collected data for both items and their permissions
        /// This also contains the -> version of the drive items
        /// This is designed to call -> GetAll/Clear at once
        /// </summary>
        public ToBePersistedCache toBePersisted = new();
    }
}
