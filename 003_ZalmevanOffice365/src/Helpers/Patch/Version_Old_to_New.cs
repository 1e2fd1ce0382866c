using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Configurations;
using Zalmevan.Common.Utils;
using System.Linq;
using Zalmevan.Office365.Configurations;
using Newtonsoft.Json;
using System;
using Zalmevan.ProductCore.Helpers.Patch;
using static Zalmevan.ProductCore.Helpers.Patch.GeneralPatchHelper;

namespace Zalmevan.Office365.Helpers.Patch
{
    /// <summary>
    ///  Helper class to perform post installation patching operations.
    ///  Sample class to be used for creating patch during version updates.
    ///  For example, while creating a patch like 3.4 -> 3.5, use Version_3_4_to_3_5 and create DoPatch() method
    /// </summary>
    public class Version_Old_to_New
    {
        private static BatchExecutionTracker _batchExecutionTracker = null;
        private static string patchId = "Patch-"+ InstallationConfig.productVersion;

        static Version_Old_to_New()
        {
            // The second argument true differs from the version-specific classes, which pass only
            // the patch id; both share the same "Patch-" + productVersion id.
            _batchExecutionTracker = new BatchExecutionTracker(patchId,true);
        }

        /// <summary>
        /// To mark the patch as NOT NEEDED in tracker so that it will be recognized in future executions
        /// </summary>
        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }

        /// <summary>
        /// To be called from PreLoad step of StartupHandlerType. No exceptions raised from this method as it will lead to aborting application startup
        /// Log.Exception only raised for handling. This is used if patching needs to be done before plugins are loaded
        /// </summary>
        public static void DoPreLoadPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    // PreLoad uses the shared GeneralPatchHelper step; DoPatch below calls the
                    // statically imported SamplePatchFunction.
                    _batchExecutionTracker.Execute("SamplePatchFunction", Zalmevan.ProductCore.Helpers.Patch.GeneralPatchHelper.SamplePatchFunction);
                }
                catch (Exception exc)
                {
                    Log.Exception(exc, " ");
                }
            }
        }

        /// <summary>
        /// To be called from OnApplicationStarted of StartupHandlerType. No exceptions raised from this method as it will lead to aborting application startup
        /// Log.Exception only raised for handling.
        /// Any method that return false or raises exception should be recalled if any new task has been added after latest patch.
        /// </summary>
        public static void DoPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {

                    Log.Info("Patching...");

                    // Shows patch progress on the plugin load screen before steps run, since
                    // patching can delay startup.
                    PluginStateController.UpdateLoadProgress("Performing Patch...");

                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);
                }
                catch (Exception exc)
                {
                    // Exceptions are logged, not rethrown, so startup goes on; the finally block
                    // still records the batch outcome.
                    Log.Exception(exc);
                }
                finally
                {
                    // If exception raised in batch, retry again for all failed methods if latest patch is loaded
                    // To handle this issue, please raise the Exception instead of Log.Exception to not to mark the patch successful
                    // In addition to this, take care of the failed tasks in new new patch.
                    _batchExecutionTracker.Done();

                    // To track batch execution log marking the live process as successful without exception use isLiveProcessSuccessful as true
                    // To track batch execution log marking the live process as successful with exception use isLiveProcessSuccessful as false
                    // Please refer other operation to learn where the event name is used.
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }
    }
}
