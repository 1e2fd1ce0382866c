/*
 * Runs this release's patch steps through a batch tracker keyed by "Patch-" plus the product
 * version, created once by the static constructor. Both steps run only while the tracker reports
 * pending tasks, and each executes only SamplePatchFunction, which does no work and returns true.
 * DoPatch then marks the batch done and reports its JSON state in a finally block.
 */
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Tracking;
using System;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Version_5124_to_5125
    {
        private static BatchExecutionTracker _batchExecutionTracker;

        private static string patchId;

        static Version_5124_to_5125()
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
                    // Runs after the log line, so the message appears even when the task throws;
                    // the exception is caught here and passed to Log.Exception.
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
