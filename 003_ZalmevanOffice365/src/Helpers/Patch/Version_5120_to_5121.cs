/*
 * Runs one version's upgrade tasks through a static BatchExecutionTracker that the static
 * constructor builds from the version-based patch id. DoPreLoadPatch only logs. DoPatch runs two
 * named tasks and then, in a finally block, closes the tracker and reports it as an app event.
 */
using System;

using Newtonsoft.Json;
using Zalmevan.Common.Utils;

using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.AutomatedDataCollection;

using Zalmevan.Configurations;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Version_5120_to_5121
    {
        static BatchExecutionTracker _batchExecutionTracker;
        private static string patchId = "Patch-" + InstallationConfig.productVersion;
        static Version_5120_to_5121()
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

                    // The names are built by concatenation, so the tasks are passed as
                    // "SamplePatchFunction1" and "RecomputeDpmAndJoinedSubClassViews1".
                    _batchExecutionTracker.Execute("SamplePatchFunction" + 1.ToString(), SamplePatchFunction);
                    _batchExecutionTracker.Execute("RecomputeDpmAndJoinedSubClassViews" + 1.ToString(), RecomputeDpmAndJoinedSubClassViews);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                finally
                {
                    // Runs even if a task threw, so Done and the JSON status event happen in both
                    // cases.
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

        public static bool RecomputeDpmAndJoinedSubClassViews()
        {
            try
            {
                Log.Info("patch function RecomputeDpmAndJoinedSubClassViews invoked");
                
                bool deletingViewStatus = DynamicPersistentModelHelper.DeleteViewsRelatedToDynamicPersistentModels();
                // The && short-circuits: when deleting the views returns false, recomputing is
                // never called and the task returns false. The task returns true only when both
                // steps return true.
                return deletingViewStatus && DynamicPersistentModelHelper.RecomputingDynamicPersistentModels();
            }
            catch (Exception ex)
            {
                // Any exception from either step is logged here and turned into false instead of
                // reaching Execute.
                Log.Exception(ex, $"error while patching RecomputeDpmAndJoinedSubClassViews");
                return false;
            }

        }
    }
}
