namespace Zalmevan.ProductCore.Essentials.DataSync
{
    /// <summary>
    /// Object that can be synced for a profile, after normalising it.
    /// </summary>
    public interface IDataSyncObject
    {
        string id { get; set; }

        bool CanPush(long profileId);

        /// <summary>
        /// isNormalized reports whether the returned object differs from the input.
        /// </summary>
        IDataSyncObject Normalize(long profileId,out bool isNormalized );
    }
}
