namespace Zalmevan.ProductCore.DataBase.Pgsql
{
    /// <summary>
    /// Represents the type of backup.
    /// </summary>
    public enum BackupType
    {

        /// <summary>
        /// Full backup.
        /// </summary>
        Full = 1,

        /// <summary>
        /// Product backup.
        /// </summary>
        ProductInfo = 2
    }
}
