namespace Zalmevan.ProductCore.Essentials.TableSync.Config
{
    /// <summary>
    /// ImmediateSync tables are written while the caller waits and report their real outcome;
    /// Async tables are written in the background and report success at once.
    /// </summary>
    public enum SyncType
    {
        Async,
        ImmediateSync
    }
}
