/*
 * Test operation kinds; None 0 is the default, then Rename through Create.
 */
namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main.Test;

public enum operations
{
    None,
    Rename,
    Move,
    Delete,
    Copy,
    Create
}
