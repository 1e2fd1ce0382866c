/*
 * Holds a single static field recording which database type is current for the process.
 */
namespace Zalmevan.ProductCore.DataBase
{
    internal class DbConfig
    {
        public static DbType currentDbType;
    }
}
