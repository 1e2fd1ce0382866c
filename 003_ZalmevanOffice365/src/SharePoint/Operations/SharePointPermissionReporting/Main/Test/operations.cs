/*
 * Actions applied to drive items; numbered 0 to 3 so that random.Next(4) casts onto each one.
 */
namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main.Test
{
    public enum operations
    {
        None = 0,
        Delete = 1,
        Rename = 2,
        Move = 3

    }
}
