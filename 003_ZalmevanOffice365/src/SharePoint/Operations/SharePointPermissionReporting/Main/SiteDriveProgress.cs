/*
 * Holds the counters and text for site and drive sync progress. The percentage getters treat the
 * current index as 1-based, and their setters discard any value assigned.
 */
namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

public class SiteDriveProgress
{
    public string syncingSite { get; set; }
    public string syncingDrive { get; set; }
    public int totalSites { get; set; } = 0;
    public int syncingSites { get; set; } = 0;
    public int syncingDrives { get; set; } = 0;
    public int totalDrives { get; set; } = 0;
    public string message { get; set; }
    public string progress { get; set; }

    public float SiteSyncPerc
    {
        get
        {
            // The current site is still in progress, so one fewer are done: site 3 of 10 gives 20.
            // Float division with totalSites at 0 gives NaN or infinity rather than an exception.
            var perc = (float) (syncingSites-1) / totalSites * 100;
            return perc;
        }
        set { }
    }

    public float DriveSyncPerc
    {
        get
        {
            var perc = (float) (syncingDrives-1) / totalDrives * 100;
            return perc;
        }
        set { }
    }
}
