namespace Zalmevan.ProductCore.DataBase.Pgsql.Performance
{
    /// <summary>
    /// Types of Operating Systems.
    /// </summary>
    public enum OSTypes
    {
        /// <summary>
        /// Windows.
        /// </summary>
        Windows,

        /// <summary>
        /// Linux.
        /// </summary>
        Linux,

        /// <summary>
        /// OSX
        /// </summary>
        OSX
    }
}
