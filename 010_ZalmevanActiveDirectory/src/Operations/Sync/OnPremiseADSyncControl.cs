/*
 * Decides whether an on-premise AD sync may run for a tenant, and reports why it was refused
 * through the ref TaskResult. HasAccessToRun lets system scope and super admins through. It
 * refuses any user with an applied management profile on the AD User delegation control, and
 * otherwise defers to IsSyncEnabled. IsSyncEnabled needs the tenant present in ScopeInfoCache with
 * SyncStatus equal to Enabled. Both sync job classes derive from this class.
 */
using System.Linq;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using ActiveDirectory.Operations.Delegation;

namespace Zalmevan.ActiveDirectory.Operations.Sync
{
    public class OnPremiseADSyncControl
    {
        /// <summary>
        /// T is only written to the log and does not affect the decision. taskResult is left
        /// untouched whenever true is returned.
        /// </summary>
        public static bool HasAccessToRun<T>(int tenantId, ref TaskResult taskResult) where T : class
        {
            Log.Info($"{typeof(T)}");

            DelegationContext context = DelegationContext.GetCurrentContext();

            // Both bypasses skip the tenant checks entirely, so a super admin passes even for a
            // disabled or uncached tenant.
            if (context.isSystemScope || context.user.isSuperAdmin)
                return true;

            if (DelegationRuleManager.GetAppliedManagementProfileForUser(context.user.id, ActiveDirectoryDelegationControl.User.id).Any())
            {
                taskResult = new TaskResult(false, $"User {context.user.displayName} doesn't have access to run the sync!");
                return false;
            }

            return IsSyncEnabled(tenantId, ref taskResult);
        }

        public static bool IsSyncEnabled(int tenantId, ref TaskResult taskResult)
        {
            // A tenant absent from the cache is reported as an access problem, not as a disabled
            // sync.
            var tenant = ScopeInfoCache<AdTenantInfo>.Get(tenantId);

            if (tenant == null)
            {
                taskResult = new TaskResult(false, $"They user doesn't have access to the domain!");
                return false;
            }

            var syncStatus = ScopeInfoCache<AdTenantInfo>.Get(tenantId)?.SyncStatus;

            if(syncStatus != (int)ScopeSyncStatus.Enabled)
            {
                taskResult = new TaskResult(false, $"They sync for the domain '{tenant.TenantFriendlyName}' is disabled.");
                return false;
            }
            
            return true;
        }
    }
}
