/*
 * Reports SharePoint sync progress to the clients of the periodic task that is current when the
 * object is created, because the constructor captures TaskContext.GetCurrent.
 * updateSiteDriveProgress stores the progress object that UpdateDriveItemProgress reads later, so
 * it has to be called first. Finish reports success for the task.
 */
using System;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

public class SyncDataUpdater
{
    private readonly TaskInfo _syncInfo;
    private readonly ScanInfo _scanInfo;
    private SiteDriveProgress _siteDriveProgress;

    public int _nextUpdatePoint = 100;

    public SyncDataUpdater()
    {
        _syncInfo = TaskContext.GetCurrent();
        _scanInfo = new();
    }

    public void updateSiteDriveProgress(SiteDriveProgress siteDriveProgress)
    {
        _siteDriveProgress = siteDriveProgress;
        _siteDriveProgress.message=$"Syncing {siteDriveProgress.syncingSite} [{siteDriveProgress.syncingSites} of {siteDriveProgress.totalSites} Sites]";
        // Completed drives are shown as syncingDrives - 1, which matches DriveSyncPerc.
        _siteDriveProgress.progress =$"{siteDriveProgress.syncingDrive} [Synced {siteDriveProgress.syncingDrives - 1} of {siteDriveProgress.totalDrives} drives] ({Math.Round(siteDriveProgress.DriveSyncPerc)}% completed)";
        _scanInfo.finishedInfo = _siteDriveProgress.progress;
        _syncInfo.UpdateClients(_syncInfo.message, _siteDriveProgress.progress);
    }

    public void Finish()
    {
        TaskResult result = new(true, 1, "File Permissions data collected successfully");
        _syncInfo.Finish(result);
    }

    public void UpdateClient(string message)
    {
        _scanInfo.mainMessage = message;
        _syncInfo.UpdateClients("", new TaskProgress(_scanInfo));
    }

    public void UpdateDriveItemProgress(int totalCollectedItem)
    {
        // Updates are throttled to thresholds of 100, then 500, then 1000, then every further
        // 1000. For example, after an update at 1200 the next point is 2000. Each update moves the
        // point forward only one step, however far the count has passed it.
        if (totalCollectedItem >= _nextUpdatePoint)
        {
            _syncInfo.UpdateClients(_syncInfo.message,
                $"Processed {totalCollectedItem} items", _siteDriveProgress.progress);
            if (_nextUpdatePoint < 1000)
            {
                _nextUpdatePoint = _nextUpdatePoint == 100 ? 500 : 1000;
            }
            else _nextUpdatePoint += 1000;
        }
    }
}
