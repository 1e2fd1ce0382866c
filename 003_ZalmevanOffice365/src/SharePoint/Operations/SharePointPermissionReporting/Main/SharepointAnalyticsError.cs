/*
 * Analytics error codes: Unknown 0 is the default, NoPermissionForRoot is 1.
 */
namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

public enum SharepointAnalyticsError
{
    Unknown,
    NoPermissionForRoot
}
