/*
 * This release's patch steps use one batch tracker keyed by "Patch-" plus the product version,
 * created by the static constructor and shared by both steps. Each step runs only while the
 * tracker reports pending tasks and executes only SamplePatchFunction, which does no work and
 * returns true. DoPatch marks the batch done and reports the tracker as JSON in a finally block,
 * so this happens even if the task throws.
 */
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Tracking;
using Newtonsoft.Json;
using System;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Version_5128_to_5129
    {
        private static BatchExecutionTracker _batchExecutionTracker;

        private static string patchId;

        static Version_5128_to_5129()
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
                    // Runs after the log line; a thrown exception is caught and passed to
                    // Log.Exception instead of escaping.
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
    }
}
