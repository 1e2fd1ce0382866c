/*
 * CopyPermission = 0 is the default; ReplacePermission is 1.
 */
namespace Zalmevan.Office365.Mgmt.ManagementEnums
{
    public enum PermissionCopyOrReplace
    {
        CopyPermission = 0,
        ReplacePermission
    }
}
