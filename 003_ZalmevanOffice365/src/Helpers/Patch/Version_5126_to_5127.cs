/*
 * This release's patch steps, driven by a shared batch tracker keyed by "Patch-" plus the product
 * version and created once in the static constructor. The pre-load step runs only
 * SamplePatchFunction. DoPatch runs that task and then
 * UpdateAggregatedEmailDataWithUserDetailView, which updates the persistence schema and then
 * creates the AggregatedEmailDataWithUserDetail view. Both steps are skipped when the tracker has
 * nothing pending.
 */
using Zalmevan.Configurations;
using Zalmevan.Office365.Operations.EmailAnalytics;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using System;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Version_5126_to_5127
    {
        private static BatchExecutionTracker _batchExecutionTracker;

        private static string patchId;

        static Version_5126_to_5127()
        {
            patchId = "Patch-" + InstallationConfig.productVersion;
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
                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);
                }
                catch (Exception e)
                {
                    Log.Exception(e, " ", true);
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
                    // Runs second; if the earlier Execute call throws, this one is skipped, but
                    // the finally block still marks the batch done and reports it.
                    _batchExecutionTracker.Execute("UpdateAggregatedEmailDataWithUserDetailView", UpdateAggregatedEmailDataWithUserDetailView);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
                finally
                {
                    _batchExecutionTracker.Done(true, false);
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", Newtonsoft.Json.JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }

        public static bool SamplePatchFunction()
        {
            return true;
        }

        /// <summary>
        /// Updates the schema first and creates the view only after that returns. An exception in
        /// either step is logged, skips the success message and yields false instead of
        /// propagating.
        /// </summary>
        public static bool UpdateAggregatedEmailDataWithUserDetailView()
        {
            try
            {
                Log.Info("Updating AggregatedEmailDataWithUserDetail view...");
                PersistentManager.NHibernatePersistentManager.UpdateSchema();
                AggregatedEmailDataWithUserDetailMap.CreateView();
                Log.Info("Updated AggregatedEmailDataWithUserDetail view Successfully...");
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return false;
        }

    }
}
