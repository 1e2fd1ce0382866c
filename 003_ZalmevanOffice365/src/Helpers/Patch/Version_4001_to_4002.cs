/*
 * Runs a one-time upgrade step tracked by a batch tracker keyed to the current product version.
 * The static constructor creates that tracker before any method runs. DoPreLoadPatch and DoPatch
 * do work only while the tracker reports pending tasks. DoPatch hands Verify4000Patch to the
 * tracker, then marks the batch done and records the tracker's serialized state. Verify4000Patch
 * clears a pending service-deletion schedule on the first tenant, rebuilds user and license data,
 * and restarts data collection.
 */
using System;
using System.Threading.Tasks;
using Zalmevan.Configurations;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.Office365.Operations.Setup;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Operations.Graph.TeamsSync;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
namespace Zalmevan.Office365.Helpers.Patch
{
    public class Version_4001_to_4002
    {
        static BatchExecutionTracker _batchExecutionTracker;
        static string patchId;
        /// <summary>
        /// Runs once, before the first use of any static member, so every method below sees the
        /// same tracker and patch id.
        /// </summary>
        static Version_4001_to_4002()
        {
            patchId = "Patch-" + InstallationConfig.productVersion;
            _batchExecutionTracker = new BatchExecutionTracker(patchId, false);
        }

        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }

        public static void DoPreLoadPatch()
        {
            // Skips all work once the tracker has no pending tasks, so a finished patch is not
            // repeated.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");

                }
                catch (Exception ex)
                {
                    Log.Exception(ex, " ");
                }

            }

        }
        public static void DoPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("Patching...");

                    _batchExecutionTracker.Execute("Verify4000Patch", Verify4000Patch);
                    
                }
                catch(Exception ex)
                {
                    Log.Exception(ex);

                }
                finally
                {
                    // Being in finally, Done and the status event still happen when Execute
                    // throws.
                    _batchExecutionTracker.Done(false, false);

                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", Newtonsoft.Json.JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }
        public static bool Verify4000Patch()
        {
            // If any tenant has been added, the method returns true without touching tenant data;
            // the result is true on both paths.
            if (ScopeInfoCache<TenantInfo>.GetAddedCount() > 0)
                return true;
            var tenant = ScopeInfoCache<TenantInfo>.Get(TenantInfo.FirstTenantId);
            if (tenant != null && tenant.IsDeleteScheduled && tenant.DeleteInitiatedBy == 0)
            {
                // The text is purchased:licensed and the number is licensed minus purchased, so
                // 100 purchased with 120 licensed gives "100:120" and 20.
                Tracker.UpdateAppEvent("Patch-4002-LicenseOverUsage", $"{O365LicenseComponents.ReportPack.purchasedQuantity}:{tenant.LicensedUsers}",tenant.LicensedUsers - O365LicenseComponents.ReportPack.purchasedQuantity);
                tenant.IsDeleteScheduled = false;                                       //Remove service deletion schedule
                tenant.ScheduledDeleteTime = DateTime.MinValue;
                tenant.DeleteInitiatedBy = 0;
                ScopeInfoCache<TenantInfo>.Update(tenant);
                
                UserScopeCache.Initialize();
                O365LicenseComponents.ComputeLicensedUsersQuantity();
                // Loads user ids only when they are not already loaded for this tenant.
                if (!UserIdCache.HasLoaded(tenant.TenantId))
                    UserIdCache.LoadUserIds(tenant.TenantId);

                TenantManagement.PushTenantDataToBrowser(tenant.TenantId);

                // Teams and SharePoint syncs start only for tenants with AdvancedReporting set.
                if (tenant.AdvancedReporting)
                {
                    TaskManager.Run<TeamsSyncJob>(TenantInfo.FirstTenantId, 0);        //Start Teams sync
                    TaskManager.Run<SharePointSyncJob>(TenantInfo.FirstTenantId, 0); //Start SharePoint sync

                }
                // The started task is not awaited, so this method can return before the collector
                // finishes.
                new Task(() =>
                {
                    Azure.Msol.Operations.Reporting.MsolDataCollector.ForceStart(TenantInfo.FirstTenantId);

                }).Start();
                Log.Info($"Tenant:{tenant.TenantFriendlyName} Id:{tenant.TenantId} DeleteScheduleStatus:{tenant.IsDeleteScheduled}");
            }
            return true;
        }
    }
}
