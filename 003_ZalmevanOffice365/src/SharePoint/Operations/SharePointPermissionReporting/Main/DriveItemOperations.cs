/*
 * Drive item changes; None 0 is the default, then Added through Moved.
 */
namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

public enum DriveItemOperations
{
    None,
    Added,
    Deleted,
    Modified,
    Moved
}
