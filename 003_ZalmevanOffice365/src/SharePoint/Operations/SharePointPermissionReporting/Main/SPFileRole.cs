namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

/// <summary>
/// The role of a file permission as DriveItem reads it: Read, Write and Review are the link roles
/// (SPFilePermissionLinkRole view, edit, review) and Owner the owner role of SPFilePermissionRoles,
/// so each reads the number stored in linkRole or role.
/// </summary>
public enum SPFileRole
{
    Read = SPFilePermissionLinkRole.view,
    Write = SPFilePermissionLinkRole.edit,
    Review = SPFilePermissionLinkRole.review,
    Owner = SPFilePermissionRoles.owner
}
