namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement
{
    /// <summary>
    /// IScope.SyncStatus of a scope (tenant): 1 while its sync is enabled, as the tenant setup sets
    /// it.
    /// </summary>
    public enum ScopeSyncStatus
    {
        Enabled = 1,
    }
}
