/*
 * Runs the next Essentials upgrade step as named tasks on a shared static BatchExecutionTracker.
 * DoPreLoadPatch first backfills a JSON property of notifier templates from its legacy blob, then
 * refreshes the product-core snapshot, empties the edition packs and drops cached attributes for
 * two reports. DoPatch deletes search-table rows that point at a fixed set of dashboards, then
 * closes the batch and publishes its state. The tasks defined in this class catch their own
 * exceptions and hand a bool back to the tracker, and both phases do nothing when no task is
 * pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Tracking;
using Newtonsoft.Json;
using NHibernate.Criterion;
using Persistence = Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.FeatureAnalytics.PersistentObjects;

namespace Zalmevan.ProductCore.Helpers.Patch
{
    public class Essentials_Version_6008_to_6009
    {
        private static BatchExecutionTracker _batchExecutionTracker;
        private static string patchId;

        static Essentials_Version_6008_to_6009()
        {
            patchId = ("Patch-" + InstallationConfig.productVersion + "-" + Plugin.Essentials.name);
            _batchExecutionTracker = new BatchExecutionTracker(patchId);
        }

        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }

        public static void DoPreLoadPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...", new object[0]);

                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.SamplePatchFunction),
                        GeneralPatchHelper.SamplePatchFunction);

                     // Backfill runs before the snapshot refresh, so if the backfilled table is
                     // among those cloned, the clone already carries the filled JSON property.
                     _batchExecutionTracker.Execute(nameof(BackfillJsonColumnsFromLegacyBlobs), BackfillJsonColumnsFromLegacyBlobs);

                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.RefreshProductCoreSnapshot),
                        GeneralPatchHelper.RefreshProductCoreSnapshot);
                    
                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.ClearEditionPacks), GeneralPatchHelper.ClearEditionPacks);

                    _batchExecutionTracker.Execute(nameof(UpdateReportColumns), UpdateReportColumns);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, " ", true, new object[]
                    {

                    });
                }
            }
        }

        /// <summary>
        /// Removing parked dashboard links from product search tables
        /// </summary>
        public static void DoPatch()
        {
            // When nothing is pending, neither the tasks nor Done nor the status event run.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    try
                    {
                        Log.Info("Patching...", new object[0]);
                        PluginStateController.UpdateLoadProgress("Performing Patch...");

                        _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.SamplePatchFunction),
                            GeneralPatchHelper.SamplePatchFunction);

                        // If this throws past Execute, control goes to the catch below, and Done
                        // in the finally still runs.
                        _batchExecutionTracker.Execute(nameof(RemoveParkedDashboardsInProductSearchTables), RemoveParkedDashboardsInProductSearchTables);
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, null, true, new object[]
                        {

                        });
                    }
                }
                finally
                {
                    // Done and the status event sit in finally, so the batch is closed and
                    // reported even if logging in the catch throws.
                    _batchExecutionTracker.Done(true, false);
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus" + "-Batch",
                            JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }

        public static bool UpdateReportColumns()
        {
            try
            {
                Log.Info("Cleaning up updated reports...");

                var reportIds = new List<int>()
                {
                    1042,
                };

                ProfiledReportAttributesCache.Clear(reportIds, ProfiledAttributesConfigTypes.Report);

                // A separate list and a second Clear call; if the first Clear throws, this
                // report's cache is left as it was and the step returns false.
                var reportIds21011 = new List<int>()
                {
                    21011,
                };

                ProfiledReportAttributesCache.Clear(reportIds21011, ProfiledAttributesConfigTypes.Report);
            }
            catch (Exception ex)
            {
                Tracker.UpdateAppEvent(patchId + "-" + nameof(UpdateReportColumns) + "-Err", ex.Message);
                Log.Exception(ex, null, true, new object[]
                       {

                       });
                return false;
            }

            return true;
        }

        public static bool RemoveParkedDashboardsInProductSearchTables()
        {
            try
            {
                var dashboardIds = new List<int>
                {
                    6001,
                    6007,
                    6008,
                    6009,
                    6011,
                    6016,
                    6019,
                    6020
                };

                // Each id becomes ProductNameOffice365 + "/Dashboards/" + id, so id 6001 maps to
                // "{ProductNameOffice365}/Dashboards/6001"; both deletes match rows whose
                // uniqueString property is in this array.
                string[] uniqueStrings = dashboardIds.Select(dashboardId => $"{InstallationConfig.ProductNameOffice365}/Dashboards/{dashboardId}").ToArray();
                int removedTopProductLinks = Persistence.DBService.DeleteDatabaseItemsByCriteria<TopProductLinks>(Restrictions.In("uniqueString", uniqueStrings));

                int removedLinkClickDetails = Persistence.DBService.DeleteDatabaseItemsByCriteria<LinkClickDetails>(Restrictions.In("uniqueString", uniqueStrings));

                Log.Info($"Removed parked dashboard links from product search tables. TopProductLinks : {removedTopProductLinks}, LinkClickDetails : {removedLinkClickDetails}");

                // Zero deleted rows still counts as success, so a rerun after the rows are gone
                // returns true; only a negative count from the delete helper gives false.
                return removedTopProductLinks >= 0 && removedLinkClickDetails >= 0;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true, new object[]
                        {

                        });
                return false;
            }
        }

        public static bool BackfillJsonColumnsFromLegacyBlobs()
        {
            try
            {
                Log.Info("BackfillJsonColumnsFromLegacyBlobs Loading");

                // Passes the entity type, the JSON property to fill, the legacy blob property to
                // read from, and 500, then returns the helper's result unchanged.
                bool backfillSuccess = Persistence.DbPatchHelper.BackfillJsonPropertyFromLegacyBlob(
                    typeof(NotifierTemplate), 
                    "userBasedIntraRole",
                    "userBasedIntraRoleBlob",
                    500
                );

                Log.Info($"{ nameof(BackfillJsonColumnsFromLegacyBlobs)} is Done. Success: {backfillSuccess}");
                return backfillSuccess;

            }
            catch (Exception ex)
            {
                // A failure leaves an app event named
                // patchId-BackfillJsonColumnsFromLegacyBlobs-Err with the message, so the cause is
                // recorded outside the log while the tracker sees false.
                Tracker.UpdateAppEvent(patchId + "-" + nameof(BackfillJsonColumnsFromLegacyBlobs) + "-Err", ex.Message);
                Log.Exception(ex, null, true, new object[]
                       {

                       });
                return false;
            }
        }
    }
}
