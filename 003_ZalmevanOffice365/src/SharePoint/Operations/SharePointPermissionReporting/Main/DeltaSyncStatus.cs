/*
 * Delta sync states; None 0 is the default, then Succeed through OnProgress.
 */
namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;


public enum DeltaSyncStatus
{
    None,
    Succeed,
    Failed,
    ResyncRequired,
    OnProgress
}
