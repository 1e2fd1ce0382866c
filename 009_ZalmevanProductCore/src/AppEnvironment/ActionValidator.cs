using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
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
