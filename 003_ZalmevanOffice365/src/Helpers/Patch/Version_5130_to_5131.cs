/*
 * Provides the patch entry points for a release with no real upgrade work. Both phases run only
 * the placeholder step, which always returns true, through a BatchExecutionTracker keyed by the
 * running product version. The phases act only when the tracker reports a pending task, and only
 * DoPatch marks the batch done and publishes its serialized state.
 */
using System;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Common;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials.Tracking;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Version_5130_to_5131
    {
        private static BatchExecutionTracker _batchExecutionTracker;
        private static string patchId;

        static Version_5130_to_5131()
        {
            patchId = "Patch-" + InstallationConfig.productVersion;

            // Created in the static constructor, so it exists before NoPatch or either phase runs.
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
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
                finally
                {
                    // Still executes after a failed step, so the batch is always closed and
                    // reported once DoPatch gets past the pending-task check.
                    _batchExecutionTracker.Done();
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch",
                        JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }

        public static bool SamplePatchFunction()
        {
            // Has no side effects. Its only effect is the success result handed to the tracker.
            return true;
        }
    }
}
