/*
 * Decides whether a sync job may run for a tenant and reports refusals through a ref TaskResult.
 * HasAccessToRun checks in order: a zero tenant id passes at once; the feature must be enabled for
 * the generic type; with a resource and advanced reporting, a service-application auth token must
 * exist; then the caller's delegation context is checked. Super admins pass, users with applied
 * management profiles are refused, and everyone else goes on to IsSyncEnabled, which needs the
 * cached tenant and a setup-initiated sync status.
 */
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Office365Microservices;
using Zalmevan.Office365.PersistentObjects;

namespace Zalmevan.Office365.Operations.Sync
{
    public class Office365SyncControl
    {
        /// <summary>
        /// Checks whether current user is having proper rights to run O365 Directory sync.
        /// </summary>
        public static bool HasAccessToRun<T>(int tenantId, ref TaskResult taskResult , string resource) where T : class
        {
            Log.Info($"{typeof(T)}");
            // A tenant id of 0 skips every later check, including the feature and user checks.
            if (tenantId == 0) return true;

            // The feature is keyed by the type's simple name; when it is off, false is returned
            // and taskResult is left as passed in, with the refusal only logged.
            bool isEnabled = Office365DelegatedFeaturesLookup.IsEnabledForSync(tenantId, typeof(T).Name);
            if (!isEnabled)
            {
                Log.Error($"{typeof(T).Name} T:{tenantId} sync failed due to microservices configuration not enabled for sync");
                return isEnabled;
            }

            // Runs only with a non-null resource and a cached tenant whose AdvancedReporting is
            // true; when no tenant is cached, this check is skipped.
            if (resource != null && ScopeInfoCache<TenantInfo>.Get(tenantId)?.AdvancedReporting == true)
            {
                string authToken = ServiceApplicationInfoCache.GetAuthToken(tenantId, resource, true, ServiceApplicationName.ZalmeVanServiceApplication, true);

                if (authToken == null)
                {
                    var tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId);
                    Log.Info($"Skipping {typeof(T).Name} data collection as Service Application not working properly for tenant {tenantInfo.TenantId}");
                    taskResult = new TaskResult(false, "Service Application issue detected. Please contact support@helpdesk.example for assistance.");
                    return false;
                }
            }

            var currentContext = DelegationContext.GetCurrentContext();

            if (currentContext.user != null && currentContext.user.isSuperAdmin)
                return true;

            // Any applied management profile refuses the run; a null user skips both user checks
            // and reaches the tenant check.
            if (currentContext.user != null && DelegationRuleManager.GetAppliedManagementProfileForUser(currentContext.user.id, Office365DelegationControl.User.id).Any())
            {
                taskResult = new TaskResult(false, "User " + currentContext.user.displayName + " doesn't have access to run the sync!");

                return false;
            }

            return IsSyncEnabled(tenantId,ref taskResult);
        }

        public static bool IsSyncEnabled(int tenantId, ref TaskResult taskResult) 
        {
            var tenant = ScopeInfoCache<TenantInfo>.Get(tenantId);

            if (tenant == null)
            {
                taskResult = new TaskResult(false, "They user doesn't have access to the tenant!");

                return false;
            }

            // Only the setup-initiated status counts as enabled; any other value refuses.
            if (ScopeInfoCache<TenantInfo>.Get(tenantId)?.SyncStatus != (int)SysAccountSetupSate.SYSACC_SETUP_INITIATED)
            {
                taskResult = new TaskResult(false, "They sync for the tenant '" + tenant.TenantFriendlyName + "' is disabled.");

                return false;
            }

            return true;
        }

    }
}
