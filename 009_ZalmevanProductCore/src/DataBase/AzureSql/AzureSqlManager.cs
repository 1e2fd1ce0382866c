using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;

namespace Zalmevan.ProductCore.DataBase.AzureSql
{
    /// <summary>
    /// Connection settings of an Azure SQL database, for PersistentManager when DbConfig selects
    /// DbType.azureSql. They are read from azuresql.config in the database plugin's config folder.
    /// </summary>
    public static class AzureSqlManager
    {
        public static readonly string dbSettingsFile = Plugin.Database.configDirectory + "\\azuresql.config";

        public static string dbServer;
        public static int dbPort = 1433;
        public static string dbName;
        public static string dbUserName;
        public static string dbPassword;

        static AzureSqlManager()
        {
            var dict = ConfigHelper.Load(dbSettingsFile);
            if (dict == null)
            {
                Log.Error(dbSettingsFile + " FILE NOT FOUND");
                return;
            }

            dbServer = dict.ContainsKey("dbServer") ? dict["dbServer"].ToString() : null;
            dbPort = dict.ContainsKey("dbPort") ? int.Parse(dict["dbPort"].ToString()) : dbPort;
            dbName = dict.ContainsKey("dbName") ? dict["dbName"].ToString() : null;
            dbUserName = dict.ContainsKey("dbUserName") ? dict["dbUserName"].ToString() : null;
            dbPassword = dict.ContainsKey("dbPassword") ? dict["dbPassword"].ToString() : null;
        }
    }
}
