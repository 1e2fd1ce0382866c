namespace Zalmevan.ProductCore.DataBase.Pgsql
{
    /// <summary>
    /// Represents the health status of a database backup.
    /// </summary>
    public enum BackupHealth
    {
        /// <summary>
        /// Unknown or unset health status.
        /// </summary>
        Unknown,

        /// <summary>
        /// The backup is healthy and has a valid checksum.
        /// </summary>
        Healthy,

        /// <summary>
        /// The backup is missing in the mentioned location.
        /// </summary>
        Missing,

        /// <summary>
        /// The backup has a corrupted checksum.
        /// </summary>
        Corrupted,

        /// <summary>
        /// The backup is expired and no longer valid for use.
        /// </summary>
        Expired,
        Deleted,
        NotFound,
    }
}
