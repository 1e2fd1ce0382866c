/*
 * Upgrade patch for the Office 365 plugin that runs only the sample patch function, in both the
 * pre-load and the main phase, through a BatchExecutionTracker keyed by the running product
 * version.
 */
using System;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Helpers.Patch;
using Newtonsoft.Json;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Office365_Version_6006_to_6007
    {
        private static BatchExecutionTracker _batchExecutionTracker;
        private static string patchId;

        static Office365_Version_6006_to_6007()
        {
            // The id is built from the running product version and plugin name, not from this
            // class's version numbers.
            patchId = "Patch-" + InstallationConfig.productVersion + "-" + Plugin.Office365.name;
            _batchExecutionTracker = new BatchExecutionTracker(patchId);
        }

        public static void NoPatch()
        {
            // This will be called if this patch doesn't need to run. In such cases, you can add 'Done' entries for all tasks in this patch.
            _batchExecutionTracker.NoPatch();
        }


        public static void DoPreLoadPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction);
                }
                catch (Exception e)
                {
                    // The exception is logged and swallowed, so plugin loading continues.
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
                    PluginStateController.UpdateLoadProgress("Performing Patch...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
                finally
                {
                    // Runs even after an exception, so the tracker is marked done and its
                    // serialized state is stored under "<version>-UpdateStatus-Batch" whenever
                    // tasks were pending.
                    _batchExecutionTracker.Done();
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
                }

            }
        }
    }
}
