/*
 * Declares a static hook taking task info and an optional client-push flag.
 */
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;

namespace Zalmevan.Office365.Operations.Sync
{
    public class Office365SyncTask
    {
        public static void UpdateAuthStatus(TaskInfo taskInfo, bool pushToClient = false)
        {

        }
    }
}
