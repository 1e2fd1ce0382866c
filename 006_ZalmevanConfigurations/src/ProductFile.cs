/*
 * Builds the database config directory under ProductFolder.configRoot, creates it when absent and
 * stores the dbInit.info path. configRoot must already be set, as ProductFolder.Initialize does
 * first.
 */
using System.IO;
using Zalmevan.Common.Utils;

namespace Zalmevan.Configurations
{
    public class ProductFile
    {
        public static string dbInitConfig;
        public static void Initialize()
        {
            string databaseConfigDirectory = ProductFolder.configRoot + @"\database";

            ExceptionUtil.Try(() => {
                if (!Directory.Exists(databaseConfigDirectory))
                    Directory.CreateDirectory(databaseConfigDirectory);
            });

            dbInitConfig = databaseConfigDirectory + @"\dbInit.info";
        }
    }
}
