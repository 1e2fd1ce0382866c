namespace Zalmevan.ProductCore.DataBase.Pgsql.Performance
{
    /// <summary>
    /// Describes the different database applications types.
    /// </summary>
    public enum DBAppTypes
    {
        /// <summary>
        /// Web Application
        /// </summary>
        Web,
        /// <summary>
        /// Online Transaction Processing.
        /// </summary>
        OLTP,
        /// <summary>
        /// Data Warehouse Application
        /// </summary>
        DW,
        /// <summary>
        /// Desktop Application
        /// </summary>
        Desktop,
        /// <summary>
        /// Mixed Application
        /// </summary>
        Mixed
    }
}
