/*
 * Permission change kinds are numbered 0 to 7 in declaration order, with None 0 as the default.
 */
namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

public enum SPFilePermissionOperations
{
    None,
    PermissionAdded,
    PermissionDeleted,
    PermissionModified,
    UserAdded,
    UserDeleted,
    ExternalUserAdded,
    ExternalUserDeleted
   
}
