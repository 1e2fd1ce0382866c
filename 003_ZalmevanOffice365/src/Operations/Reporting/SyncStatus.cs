/*
 * Sync states for reporting; Unknown is the default zero value.
 */
namespace Zalmevan.Office365.Operations.Reporting
{
    public enum SyncStatus
    {
        Unknown,
        Idle,
        Running,
        Queued,
        Paused,
        Locked
    }
}
