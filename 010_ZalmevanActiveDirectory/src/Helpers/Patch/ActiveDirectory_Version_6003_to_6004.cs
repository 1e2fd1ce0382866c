/*
 * Upgrade entry points for the following plugin version that carry no migration of their own. Both
 * batches run only GeneralPatchHelper.SamplePatchFunction, through a BatchExecutionTracker keyed
 * by product version and plugin name, and only when it reports pending work. DoPatch still marks
 * the tracker done and publishes its serialized state, and NoPatch forwards to the tracker.
 */
using System;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Helpers.Patch;
using Newtonsoft.Json;
using Tracker = Zalmevan.ProductCore.Essentials.Tracking.Tracker;

namespace Zalmevan.ActiveDirectory.Helpers.Patch
{
    public class ActiveDirectory_Version_6003_to_6004
    {
        private static readonly BatchExecutionTracker _batchExecutionTracker;
        private static string patchId;

        static ActiveDirectory_Version_6003_to_6004()
        {
            patchId = "Patch-" + InstallationConfig.productVersion + "-" + Plugin.ActiveDirectory.name;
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
                    // The step comes from the shared GeneralPatchHelper rather than a local
                    // method. nameof yields "SamplePatchFunction", the same step name the other
                    // patch classes record.
                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.SamplePatchFunction), GeneralPatchHelper.SamplePatchFunction);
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
                    PluginStateController.UpdateLoadProgress("Performing Patch...");
                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.SamplePatchFunction), GeneralPatchHelper.SamplePatchFunction);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
                finally
                {
                    // Runs even if Execute throws, so this version's batch is marked done and
                    // reported in either case.
                    _batchExecutionTracker.Done();
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch",
                        JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }
    }
}
