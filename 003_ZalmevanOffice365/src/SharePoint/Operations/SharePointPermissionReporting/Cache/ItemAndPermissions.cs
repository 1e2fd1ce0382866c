using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Cache
{
    // Use this class for the [Item, [UserPermission]] dictionary
    public class ItemAndPermissions
    {
        public DriveItem driveItem { get; set; }
        /// <summary>
        /// Keyed per entry; a new instance starts with an empty dictionary, so reads need no null
        /// check unless a caller assigns null.
        /// </summary>
        public Dictionary<string, FilePermissionCollection> filePermissions { get; set; } = new();
    }
}
