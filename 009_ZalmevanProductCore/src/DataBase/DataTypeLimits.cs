namespace Zalmevan.ProductCore.DataBase
{
    /// <summary>
    /// Column sizes that the class maps use.
    /// </summary>
    public static class DB
    {
        /// <summary>
        /// The length the maps give long string columns (the 4001 used across the maps): past
        /// 4000, so the column is not a short varchar.
        /// </summary>
        public const int CHAR_MAX_SIZE = 4001;
    }

    public static class PostgresDataTypeLimits
    {
        /// <summary>
        /// The largest string length that the PostgreSQL dialect maps to varchar(n); a longer one
        /// is mapped to text.
        /// </summary>
        public const int MAX_VARCHAR_LENGTH = 4000;
    }
}
