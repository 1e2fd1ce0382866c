namespace Zalmevan.ProductCore.Essentials.TableSync.Config
{
    /// <summary>
    /// How the received rows of a table are written. SyncServer looks up a public static generic
    /// method of its own by this name, so each value names one of them.
    /// </summary>
    public enum SyncMethod
    {
        AddOrUpdateData,
        AddData
    }
}
