/*
 * Runs the next version's upgrade tasks through a static BatchExecutionTracker keyed by the
 * version-based patch id. DoPatch first runs a task that does nothing. It then rebuilds the views
 * of one dynamic persistent model and clears two report ids from the profiled report attribute
 * cache. The rebuild is ordered: delete the model's views, drop its joined-subclass view named in
 * a cached map, and only then recompute. DoPreLoadPatch only logs.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Zalmevan.Common.Utils;

using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Caching;

using Zalmevan.Configurations;


namespace Zalmevan.Office365.Helpers.Patch
{
    public class Version_5122_to_5123
    {
        static BatchExecutionTracker _batchExecutionTracker;
        /// <summary>
        /// Set before the static constructor body runs, so the tracker is built from this id.
        /// </summary>
        private static string patchId = "Patch-" + InstallationConfig.productVersion;

        static Version_5122_to_5123()
        {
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
                    Log.Info("PreLoad Patching...");
                }
                catch (Exception e)
                {
                    Log.Exception(e, " ");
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

                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);
                    // The task name here is the plain "RecomputeDpmViews", unlike
                    // "RecomputeDpmViews1" in Version_5121_to_5122.
                    _batchExecutionTracker.Execute("RecomputeDpmViews", RecomputeDpmViews);
                    _batchExecutionTracker.Execute("UpdateReportColumns", UpdateReportColumns);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                finally
                {
                    // Runs even if a task threw, so the tracker is closed and its JSON status sent
                    // as an app event in both cases.
                    _batchExecutionTracker.Done();
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch",
                                            JsonConvert.SerializeObject(_batchExecutionTracker),
                                            null, null);
                }
            }
        }

        public static bool SamplePatchFunction()
        {
            return true;
        }

        #region RecomputeDPMViews
        /// <summary>
        /// The task returns false if the delete or recompute reports failure, or if something
        /// throws.
        /// </summary>
        public static bool RecomputeDpmViews()
        {
            try
            {
                Log.Info("patch function RecomputeDpmViews invoked");

                // This single model name drives both the delete and the recompute. The literal
                // "MicrosoftTeams" is also the key looked up in the cached view-name map.
                List<string> dynamicPersistentModelNames = new List<string>() { "MicrosoftTeams" };

                //Deleting Views
                if (!DynamicPersistentModelHelper.DeleteViewsRelatedToDPMs(dynamicPersistentModelNames))
                {
                    Log.Info("patch function RecomputeDpmViews: deleting views failed");
                    // Returning here leaves the joined-subclass view in place and skips
                    // recomputing.
                    return false;
                }

                //Drop child table view (joinedSubclass view)
                var viewNames= CacheManager.Get<Dictionary<string, string>>("JoinedSubClassPersistentNameToViewName");
                // The view name comes from the cache entry
                // "JoinedSubClassPersistentNameToViewName". If that map lacks "MicrosoftTeams",
                // the indexer throws KeyNotFoundException; if the cache returns null, the access
                // throws. In either case the catch returns false after the views were already
                // deleted and before any recompute.
                DBService.DropView(viewNames["MicrosoftTeams"]);

                //Recomputing
                if (!DynamicPersistentModelHelper.RecomputingDynamicPersistentModels(dynamicPersistentModelNames))
                {
                    // When this returns false, the model's views are already deleted and the
                    // joined-subclass view already dropped.
                    Log.Info("patch function RecomputeDpmViews: recomputing failed");
                    return false;
                }
                Log.Info("patch function RecomputeDpmViews completed");

                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from any of the three steps end here as false, leaving whichever
                // earlier steps had finished in effect.
                Log.Exception(ex, $"error while patching RecomputeDpmViews");
                return false;
            }

        }
        #endregion

        #region Update Reports
        public static bool UpdateReportColumns()
        {
            try
            {
                // The two ids are cleared in separate Clear calls with the same GenerationSample
                // type and false flag, so a throw in the first skips the second.
                Log.Info("Cleaning up updated reports...");

                /////////////////////// Updated Columns --- Start //////////////////////////////
                //Networking
                ProfiledReportAttributesCache.Clear(new List<int>() { 14 }, ProfiledAttributesConfigTypes.GenerationSample, false);
                //Account Status
                ProfiledReportAttributesCache.Clear(new List<int>() { 30001 }, ProfiledAttributesConfigTypes.GenerationSample, false);

                /////////////////////// Updated Columns --- End /////////////////////////////////
            }
            catch (Exception e)
            {
                // Sends only the exception message as an app event named "Patch-" plus the version
                // plus "-UpdateReportColumns-Err", before logging the full exception.
                Tracker.UpdateAppEvent(patchId + "-UpdateReportColumns-Err", e.Message);
                Log.Exception(e);
                return false;
            }

            return true;
        }
        #endregion
    }
}
