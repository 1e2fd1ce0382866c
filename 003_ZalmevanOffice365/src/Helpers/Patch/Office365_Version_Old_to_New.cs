/*
 * Runs GeneralPatchHelper.SamplePatchFunction as a named task under a batch tracker whose id
 * combines the product version and the Office 365 plugin name. The static constructor runs on the
 * first reflective call, so the tracker exists before any phase uses it. No DoPostPatch is
 * declared, so that phase has nothing to invoke here.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Helpers.Patch;
using Newtonsoft.Json;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Office365_Version_Old_to_New
    {
        static BatchExecutionTracker _batchExecutionTracker;
        static string patchId;
        static Office365_Version_Old_to_New()
        {
            patchId = $"Patch-{InstallationConfig.productVersion}-{Plugin.Office365.name}";
            _batchExecutionTracker = new BatchExecutionTracker(patchId, true);
        }
        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }
        public static void DoPreLoadPatch()
        {
            // The task runs only when the tracker reports pending work.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    _batchExecutionTracker.Execute(
                        nameof(GeneralPatchHelper.SamplePatchFunction),
                        GeneralPatchHelper.SamplePatchFunction);
                }
                catch (Exception ex)
                {
                    // The error is logged and not rethrown, so plugin loading goes on.
                    Log.Exception(ex, " ");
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
                    // Updates the progress text shown while the plugin loads, before the task
                    // starts.
                    PluginStateController.UpdateLoadProgress("Performing Patch...");
                    _batchExecutionTracker.Execute(
                        nameof(GeneralPatchHelper.SamplePatchFunction),
                        GeneralPatchHelper.SamplePatchFunction);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                finally
                {
                    // Done is called before the tracker is serialized. The app event, keyed by
                    // product version, therefore records the tracker's state after completion,
                    // even when the task threw.
                    _batchExecutionTracker.Done();
                    Tracker.UpdateAppEvent(
                       $"{InstallationConfig.productVersion}-UpdateStatus-Batch",
                       JsonConvert.SerializeObject(_batchExecutionTracker)
                       );
                }
            }
        }
    }
}
