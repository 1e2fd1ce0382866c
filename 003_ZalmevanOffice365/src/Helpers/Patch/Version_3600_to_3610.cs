/*
 * Applies one upgrade's data and configuration changes in two phases, DoPreLoadPatch and then
 * DoPatch. The static constructor builds a patch id from the product version and a
 * BatchExecutionTracker, which all the entry points share. Each task is passed by name to the
 * tracker's Execute, and in DoPatch with an extra number. Each task returns a bool for success,
 * and most catch their own exceptions and return false. DoPatch ends by marking the tracker done
 * and recording its serialized state as an app event.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.DataBase.Pgsql;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using Newtonsoft.Json;
using 
Zalmevan.ProductCore.Essentials;
using 
Zalmevan.ProductCore.Essentials.License;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Version_3600_to_3610
    {
        private static PerformanceTracker perfTracker;

        private static BatchExecutionTracker _batchExecutionTracker;
        /// <summary>
        /// Prefix for the app event names that tasks use when they report an error.
        /// </summary>
        private static string patchId;

        /// <summary>
        /// Runs before any static member is used, so the tracker already exists when NoPatch,
        /// DoPreLoadPatch or DoPatch is called.
        /// </summary>
        static Version_3600_to_3610()
        {
            patchId = "Patch-" + InstallationConfig.productVersion;
            _batchExecutionTracker = new BatchExecutionTracker(patchId, false);
        }

        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }
        
        /// <summary>
        ///  Application startup database tables condition dependent patching
        ///  Runs before others
        /// </summary>
        public static void DoPreLoadPatch()
        {
            // Skips all work when the tracker has nothing pending. If Execute lets an exception
            // escape, the rest of the block is skipped and the error is only logged.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");

                    _batchExecutionTracker.Execute(nameof(UpdateReportColumns), UpdateReportColumns);
                    _batchExecutionTracker.Execute(nameof(PgsqlManager.UpdateConf), PgsqlManager.UpdateConf);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, " ");
                }
            }
        }

        /// <summary>
        /// Runs after pre-patch code is executed
        /// </summary>
        public static void DoPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    // Tasks run in the order listed here. The third argument is passed through to
                    // the tracker, which defines its meaning; PutOnHoldForPremiumSchedulers gets 3
                    // and the rest get 1. The first task is borrowed from an earlier patch class.
                    _batchExecutionTracker.Execute(nameof(Version_3320_to_3400.LogFolderSize), Version_3320_to_3400.LogFolderSize, 1);
                    _batchExecutionTracker.Execute(nameof(UpdateLegacyLogins), UpdateLegacyLogins, 1);
                    _batchExecutionTracker.Execute(nameof(PutOnHoldForPremiumSchedulers), PutOnHoldForPremiumSchedulers,3);
                    _batchExecutionTracker.Execute(nameof(UpdateSchedulerFooterSettings), UpdateSchedulerFooterSettings,1);
                    _batchExecutionTracker.Execute(nameof(RemoveCacheManagerEntry), RemoveCacheManagerEntry,1);
                    _batchExecutionTracker.Execute(nameof(UpdatePostDataCollectionJobStatus), UpdatePostDataCollectionJobStatus,1);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, " ");
                }
                finally
                {
                    // Placed in finally so the tracker is closed and its state recorded even when
                    // a task throws.
                    _batchExecutionTracker.Done(false, false);
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }
        /// <summary>
        /// Guarded by a marker file, so the work runs once. It updates the schema, sets the new
        /// column's default to false, and then sets it to true wherever HasDonePostDataCollection
        /// is true. The marker stores the row count, and later runs skip the work and return true.
        /// If anything throws, the method returns false and no marker is written, so the next run
        /// tries again.
        /// </summary>
        public static bool UpdatePostDataCollectionJobStatus()
        {
            try
            {
                if (!Plugin.Office365.IsInitialized("3610_HotFixPatch_01.done"))
                {
                    // Runs first so the column exists before its default is set and before the
                    // query below refers to it.
                    PersistentManager.NHibernatePersistentManager.UpdateSchema();
                    DbPatchHelper.UpdateDefaultValueForColumn(typeof(Mailbox), "HasDonePostDataCollectionJob", false);

                    using (ISession session = DBService.GetSession())
                    {
                        // An HQL query, so it names the Mailbox entity and its properties, not the
                        // table and columns.
                        string query = "update Mailbox set HasDonePostDataCollectionJob=true where HasDonePostDataCollection=true";
                        int cnt = session.CreateQuery(query).ExecuteUpdate();

                        Log.Enabled($"Total Updated: {cnt}");
                        // Written only after the update succeeds. A failure before this point
                        // leaves no marker behind.
                        Plugin.Office365.CreateInitFile("3610_HotFixPatch_01.done", cnt.ToString());
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, "");
            }

            return false;
        }
        /// <summary>
        /// Sets showEmailFooter to true on every scheduled report and saves each one with a
        /// separate update. With no rows it just returns true. It has no try/catch, so a database
        /// error goes up to the tracker's Execute.
        /// </summary>
        private static bool UpdateSchedulerFooterSettings()
        {
            using (ISession session = DBService.GetSession())
            {
                var list = session.CreateCriteria<ScheduledReportInfo>().List<ScheduledReportInfo>();

                foreach (var schdeduledReport in list)
                {
                    schdeduledReport.showEmailFooter = true;
                    DBService.Update(schdeduledReport);
                }
            }
            return true;
        }

        /// <summary>
        /// Clears cached profiled attributes for the listed report ids under the V2 config type. If
        /// any Clear throws, the later ones are skipped, the message is recorded as an app event
        /// and the method returns false.
        /// </summary>
        private static bool UpdateReportColumns()
        {
            try
            {
                Log.Info("Cleaning up updated reports...");

                ProfiledReportAttributesCache.Clear(new List<int>
                {
                    22001, 22061, 22062, 22081, 22082, 22083, 22084, 22085, 22086, 22087, 22088,
                    22089, 22090, 22091, 22092, 22093, 22101, 22102, 22103, 22104, 22105, 22106,
                    22107, 22108, 22121, 22122, 22123, 22124, 22125, 22126, 22141, 22142, 22143
                }, ProfiledAttributesConfigTypes.V2);


                ProfiledReportAttributesCache.Clear(new List<int>
                {
                    23045, 23046, 23047, 23048, 23056, 23057, 23058, 23059, 23060, 23061, 23062,
                    23081, 23082, 23083, 23084, 23085, 23086, 23087, 23088, 23089, 23090, 23091,
                    23092, 23093, 23101, 23102, 23103, 23104, 23105, 23106, 23107, 23108
                }, ProfiledAttributesConfigTypes.V2);


                ProfiledReportAttributesCache.Clear(new List<int>
                {
                    144
                }, ProfiledAttributesConfigTypes.V2);

                ProfiledReportAttributesCache.Clear(new List<int>
                {
                    10005, 10665, 20046, 21121, 30401
                }, ProfiledAttributesConfigTypes.V2);


                ProfiledReportAttributesCache.Clear(new List<int>
                {
                    10009, 10007
                }, ProfiledAttributesConfigTypes.V2);
            }
            catch (Exception ex)
            {
                Tracker.UpdateAppEvent(patchId + "-UpdateReportColumns", ex.Message);
                Log.Exception(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes the cached "LicenseTerm" entry and then records a usage summary of the computed
        /// license.
        /// </summary>
        private static bool RemoveCacheManagerEntry()
        {
            try
            {
                CacheManager.Delete("LicenseTerm");

                // Telemetry
                var ciDeatils = ComputedLicenseDetails.Get();
                // The default label. The loop replaces it with the first component whose used
                // quantity exceeds the purchased one, then stops. For example, used 12 against
                // purchased 10 gives "ExcessUsage Used:12 Purchased:10".
                string action = "LessUsage";
                
                foreach (var item in LicenseComponents.AllPacksEmptyHash)
                {
                    var comp = ciDeatils.licenseComponents[item.Key];
                    if (comp.usedQuantity > comp.purchasedQuantity)
                    {
                        action = $"ExcessUsage Used:{comp.usedQuantity} Purchased:{comp.purchasedQuantity}";
                        break;
                    }
                }

                // Expiry is checked before activation, so an expired license is labeled
                // "LicenseExpired - ..." even if it is also activated, e.g. "LicenseExpired -
                // ExcessUsage Used:12 Purchased:10".
                if (ciDeatils.isExpired)
                {
                    action = "LicenseExpired - " + action;
                }
                else if (ciDeatils.licenseActivated)
                {
                    action = "Licensed - " + action;
                }
                else
                {
                    action = "NotLicensed - " + action;
                }

                Tracker.UpdateAppEvent("LicenseMgmt-UsageStats", action + " - Details: " + ciDeatils.ToJsonString());


                Log.Info("LicenseTerm entry removed...");
            }
            catch (Exception ex)
            {
                // Reached also when the cache entry was already deleted but the telemetry step
                // failed, so a false result does not mean the deletion did not happen.
                Tracker.UpdateAppEvent(patchId + "-RemoveCacheManagerEntry", ex.Message);
                Log.Exception(ex);
                return false;
            }
            
            
            return true;
        }

        /// <summary>
        /// Starts the update on a background task and returns true at once. The tracker therefore
        /// records success whatever the outcome, and errors inside the task are only logged.
        /// </summary>
        private static bool UpdateLegacyLogins()
        {
            Task.Run(() =>
            {
                try
                {
                    Log.Enabled("Starting UpdateLegacy Logins...");
                    Tracker.UpdateAppEvent(patchId + "-UpdateLegacyLogins", "Start");

                    string query = "UPDATE public.o365audit_azure_active_directory_sts_logon SET is_basic_auth = true WHERE t_extended_properties like '%CBAInPROD%' ";
                    // A native SQL query, so the names in it are database table and column names.
                    int updatedRows = DBService.GetSession().CreateSQLQuery(query).ExecuteUpdate();

                    Tracker.UpdateAppEvent(patchId + "-UpdateLegacyLogins", "End", updatedRows);
                    Log.Enabled($"Finished Updating Legacy Logins: {updatedRows}");

                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            });

            return true;
        }



        /// <summary>
        /// Sets the default for the status column to 0, then decides from the license state whether
        /// to put premium schedulers on hold. An activated but expired license is handled as
        /// non-trial and also calls ComputedLicenseDetails.Set(true). Otherwise, an activated and
        /// expired "ProductTrial" component is handled as trial. In every other case nothing is
        /// changed.
        /// </summary>
        private static bool PutOnHoldForPremiumSchedulers()
        {
            try
            {

                DbPatchHelper.UpdateDefaultValueForColumn(typeof(ScheduledReportInfo), "status", 0);
                var licDetails = ComputedLicenseDetails.Get();
                // Read before the branches, so this lookup runs even when the first branch is
                // taken.
                var productTrialComp = licDetails.licenseComponents["ProductTrial"];

                bool isTrial = true;
                bool doCall = false;

                if (licDetails.licenseActivated == true && licDetails.isExpired == true)
                {
                    isTrial = false;
                    doCall = true;
                    licDetails.isExpired = true;
                    ComputedLicenseDetails.Set(true);
                }
                else if (productTrialComp.activated && productTrialComp.expired)
                {
                    isTrial = true;
                    doCall = true;
                }

                if (doCall)
                {
                    // Only reached when one of the branches above set doCall. isTrial tells the
                    // scheduler which license case applies.
                    SchedulerOperation.UpdateOnHoldStatusForPremiumSchedulers(isTrial, false);
                    Log.Info($"Successfully executed isTrial {isTrial} ");
                    Tracker.UpdateAppEvent("LicenseMgmt", $" UpdateOnHoldStatusForPremiumSchedulers completed. Disabled premium scheduler. IsTrial  {isTrial}");
                }

            }
            catch (Exception ex)
            {

                Log.Exception(ex);
                // Records the failure under "LicenseMgmt" and returns false, so the tracker sees
                // this task as failed.
                Tracker.UpdateAppEvent("LicenseMgmt", " UpdateOnHoldStatusForPremiumSchedulers Patch code Exception occurred " + ex.Message + " ");
                return false;
            }
            
            return true;
        }
    }
}
