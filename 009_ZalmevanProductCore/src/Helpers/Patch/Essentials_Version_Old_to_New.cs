/*
 * Holds the same three-phase layout as the numbered patch classes, with only the shared helper
 * tasks: a static BatchExecutionTracker keyed by a patch id, a preload phase that refreshes the
 * product-core snapshot and clears edition packs, and a main phase that runs a placeholder task
 * before closing the batch. Both phases first ask the tracker for pending tasks, and NoPatch hands
 * the no-patch case to the tracker.
 */
using System;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Tracking;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Helpers.Patch
{
     public class Essentials_Version_Old_to_New
    {
        /// <summary>
        /// Set once by the static constructor and used by NoPatch, DoPreLoadPatch and DoPatch
        /// alike.
        /// </summary>
        private static BatchExecutionTracker _batchExecutionTracker;
        private static string patchId;

        static Essentials_Version_Old_to_New()
        {
            patchId = ("Patch-" + InstallationConfig.productVersion + "-" + Plugin.Essentials.name);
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
                    Log.Info("PreLoad Patching...", new object[0]);

                    // The placeholder task always succeeds, so the tracker has at least one task
                    // to record.
                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.SamplePatchFunction),
                        GeneralPatchHelper.SamplePatchFunction);

                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.RefreshProductCoreSnapshot),
                        GeneralPatchHelper.RefreshProductCoreSnapshot);
                    
                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.ClearEditionPacks), GeneralPatchHelper.ClearEditionPacks);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, " ", true, new object[]
                    {

                    });
                }
            }
        }

        public static void DoPatch()
        {
            // Skipping here also skips Done, so the status event is only written when work was
            // pending.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    try
                    {
                        Log.Info("Patching...", new object[0]);
                        PluginStateController.UpdateLoadProgress("Performing Patch...");

                        _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.SamplePatchFunction),
                            GeneralPatchHelper.SamplePatchFunction);
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, null, true, new object[]
                        {

                        });
                    }
                }
                finally
                {
                    // Runs after the try whether or not a task threw; the JSON snapshot of the
                    // tracker becomes the value of the productVersion-UpdateStatus-Batch app
                    // event.
                    _batchExecutionTracker.Done(true, false);
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus" + "-Batch",
                            JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }
    }
}
