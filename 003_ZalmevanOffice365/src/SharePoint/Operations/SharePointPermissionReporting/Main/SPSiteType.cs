/*
 * Site kinds; Unknown 0 is the default, then OneDrive through SharepointSite.
 */
namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

public enum SPSiteType
{
    Unknown,
    OneDrive,
    SharePoint,
    SharepointSite,
}
