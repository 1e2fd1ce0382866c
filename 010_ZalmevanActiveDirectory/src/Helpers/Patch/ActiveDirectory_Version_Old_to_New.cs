/*
 * Version patch for the Active Directory plugin. It uses a static BatchExecutionTracker keyed by
 * the product version and plugin name, and runs only SamplePatchFunction in both its pre-load and
 * main phases. Each phase runs only when the tracker has a pending task.
 */
using System;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;

using Zalmevan.ProductCore.Helpers.Patch;
using Newtonsoft.Json;


namespace Zalmevan.ActiveDirectory.Helpers.Patch
{
    public class ActiveDirectory_Version_Old_to_New
    {
        private static BatchExecutionTracker _batchExecutionTracker;
        private static string patchId = $"Patch-{InstallationConfig.productVersion}-" + Plugin.ActiveDirectory.name;

        static ActiveDirectory_Version_Old_to_New() {
            _batchExecutionTracker = new BatchExecutionTracker(patchId, true);
        }

        public static void NoPatch() {
            _batchExecutionTracker.NoPatch();
        }

        public static void DoPreLoadPatch() {
            if (_batchExecutionTracker.HasAnyPendingTask()) {
                try {
                    Log.Info("PreLoad Patching...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction);
                }
                catch (Exception ex) {
                    // Pre-load failures are logged and swallowed. This phase never calls Done on
                    // the tracker.
                    Log.Exception(ex, " ");
                }
            }
        }

        public static void DoPatch() {
            if (_batchExecutionTracker.HasAnyPendingTask()) {
                try {
                    Log.Info("Patching...");
                    PluginStateController.UpdateLoadProgress("Performing Patch...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction);
                }
                catch (Exception ex) {
                    Log.Exception(ex);
                }
                finally {
                    // The finally block marks the tracker done and stores its serialized state
                    // even when the sample task threw.
                    _batchExecutionTracker.Done(true, false);
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }
    }
}
