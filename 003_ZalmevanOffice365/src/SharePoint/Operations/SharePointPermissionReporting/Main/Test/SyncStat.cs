using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main.Test
{
    /// <summary>
    /// The drive delta status as the tester stores it in DrivesDelta.status, with the numbers that
    /// DataCollector writes there: 0 for a new record, 1 complete, 2 failed, 3 gone (full sync).
    /// </summary>
    public enum SyncStat
    {
        Fresh = 0,
        Success = LastSyncStatus.success,
        Failed = LastSyncStatus.failed,
        Gone = LastSyncStatus.dofullSync
    }
}
