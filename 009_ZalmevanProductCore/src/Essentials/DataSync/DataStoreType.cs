namespace Zalmevan.ProductCore.Essentials.DataSync
{
    /// <summary>
    /// Store ids of the data sync stores that are named rather than numbered at their callers. The
    /// number is the store id (DataStore.Initialize), so it must not be one that another store takes.
    /// </summary>
    public enum DataStoreType
    {
        SyncStats = 2
    }
}
