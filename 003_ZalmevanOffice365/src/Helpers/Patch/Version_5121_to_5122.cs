/*
 * Runs the next version's upgrade tasks through a static BatchExecutionTracker keyed by the
 * version-based patch id. DoPatch runs three named tasks in order: a task that does nothing, a
 * delete-and-recompute of views for two dynamic persistent models, and clearing one report id from
 * the profiled report attribute cache. DoPreLoadPatch only logs.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Caching;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Version_5121_to_5122
    {
        static BatchExecutionTracker _batchExecutionTracker;
        /// <summary>
        /// This initializer runs before the static constructor body, so the tracker below is built
        /// from an id that is already set.
        /// </summary>
        private static string patchId="Patch-"+InstallationConfig.productVersion;
        static Version_5121_to_5122()
        {
            _batchExecutionTracker= new BatchExecutionTracker(patchId);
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
            // Nothing runs, and no status event is sent, unless the tracker reports a pending
            // task.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("Patching...");

                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);
                    // Concatenation yields the name "RecomputeDpmViews1", while the other two
                    // tasks keep plain names.
                    _batchExecutionTracker.Execute("RecomputeDpmViews" + 1.ToString(), RecomputeDpmViews);
                    _batchExecutionTracker.Execute("UpdateReportColumns", UpdateReportColumns);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                finally
                {
                    // Runs even if a task threw, so the tracker is always closed and its JSON
                    // status is sent as the event named from the product version.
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
        
        
        public static bool RecomputeDpmViews()
        {
            try
            {
                Log.Info("patch function RecomputeDpmViews invoked");
                // Only these two models are handled, and the same list goes to both the delete and
                // the recompute call, so both steps act on the same set.
                List<string> dynamicPersistentModelNames = new List<string>() {"SpoSite", "MsolSubscription" };

                bool deletingViewStatus = DynamicPersistentModelHelper.DeleteViewsRelatedToDPMs(dynamicPersistentModelNames);
                // If deleting the views fails, the && stops before RecomputingDPMs, so nothing is
                // recomputed and the task returns false. The recompute call passes true as its
                // second argument.
                return deletingViewStatus && DynamicPersistentModelHelper.RecomputingDPMs(dynamicPersistentModelNames,true);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"error while patching RecomputeDpmViews");
                return false;
            }

        }


        public static bool UpdateReportColumns()
        {
            try
            {
                Log.Info("Cleaning up updated reports...");

                /////////////////////// Updated Columns --- Start //////////////////////////////
                //Account Status
                ProfiledReportAttributesCache.Clear(new List<int>() { 30001 }, ProfiledAttributesConfigTypes.GenerationSample, false);

                /////////////////////// Updated Columns --- End /////////////////////////////////
            }
            catch (Exception e)
            {
                // Sends the exception message as an app event named "Patch-" plus the version plus
                // "-UpdateReportColumns-Err", then logs the exception.
                Tracker.UpdateAppEvent(patchId + "-UpdateReportColumns-Err", e.Message);
                Log.Exception(e);
                return false;
            }

            return true;
        }

    }   
}
