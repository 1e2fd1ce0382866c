namespace Zalmevan.ProductCore.DataBase.Pgsql
{
    /// <summary>
    /// Represents the method used to perform a backup.
    /// </summary>
    public enum BackupMethod
    {
        /// <summary>
        /// Scheduled backup method.
        /// </summary>
        Scheduled = 0,

        /// <summary>
        /// Manual backup method.
        /// </summary>
        Manual = 1
    }
}
