/*
 * Defines three shared named loggers for database maintenance, operations and monitoring. Each
 * writes to its own text file in a database folder under the product log root.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;

namespace Zalmevan.ProductCore.DataBase.Pgsql
{
    public static class PgsqlLogger
    {

        public static readonly CustomLogger DbMaintenance = new CustomLogger("dbMaintenance", $@"{ProductFolder.logRoot}\database\dbMaintenance.txt");
        public static readonly CustomLogger DbOperation = new CustomLogger("dbOperation", $@"{ProductFolder.logRoot}\database\dbOperation.txt");
        public static readonly CustomLogger DbMonitor = new CustomLogger("dbMonitor", $@"{ProductFolder.logRoot}\database\dbMonitor.txt");
    }
}
