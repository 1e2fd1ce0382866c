using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.ClassBridge;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Trackables;
using Zalmevan.ProductCore.Essentials.Migration.MigrationController;
using Zalmevan.ProductCore.Essentials.Mgmt.Schedule.Job;
using Zalmevan.ProductCore.Cursor;
#if DB_PGSQL
using Zalmevan.ProductCore.DataBase.Pgsql;
#endif

namespace Zalmevan.ProductCore.AppEnvironment
{
    public enum ConfiguredAction
    {
        None,
        DbBackup,
        DbUpgrade,
        DbRestore,
        PortalSetting,
        ProductStart
    }

    public interface IActionRegistry
    {
        bool IsConfigured();
        ActionInfo GetActionInfo();
    }
}
