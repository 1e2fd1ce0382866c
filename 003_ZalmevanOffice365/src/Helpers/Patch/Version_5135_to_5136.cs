using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using System.Collections.Generic;
using System;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;
using Zalmevan.Configurations;
using Zalmevan.Common.Utils;
namespace Zalmevan.Office365.Helpers.Patch
{
    /// <summary>
    ///  Helper class to perform post installation patching operations.
    ///  Sample class to be used for creating patch during version updates.
    ///  For example, while creating a patch like 3.4 -> 3.5, use Version_3_4_to_3_5 and create DoPatch() method
    /// </summary>
    public class Version_5135_to_5136
    {
        private static BatchExecutionTracker _batchExecutionTracker = null;
        private static string patchId = "Patch-" + InstallationConfig.productVersion;

        static Version_5135_to_5136()
        {

            _batchExecutionTracker = new BatchExecutionTracker(patchId);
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
                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);
                    // Runs in PreLoad so the column types change before plugins load and use
                    // MessageTrace.
                    _batchExecutionTracker.Execute("UpdateMailTraceColumnTypeToText", UpdateMailTraceColumnTypeToText);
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
                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);
                }
                catch (Exception exc)
                {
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

        /// <summary>
        /// Placeholder patch step.
        /// </summary>
        /// <returns></returns>
        public static bool SamplePatchFunction()
        {
            return true;
        }
        /// <summary>
        /// Changes SenderAddress, RecipientAddress and MessageId in MessageTrace to text. Returns
        /// false on any exception so the tracker keeps the step pending for a later run.
        /// </summary>
        public static bool UpdateMailTraceColumnTypeToText()
        {
            try
            {
                Log.Info("Starting alter column for SenderAddress, RecipientAddress, MessageId in MessageTrace...");
                Dictionary<string, string> columnData = new Dictionary<string, string>()
                {
                    { "SenderAddress","text"}, {"RecipientAddress","text"},{"MessageId", "text"}
                };
                string response = DbPatchHelper.UpdateColumnType(typeof(MessageTrace), columnData);
                // The result text from UpdateColumnType is reported under its own SQLPatch event
                // name, apart from the batch status event.
                Tracker.UpdateAppEvent(category: "SQLPatch-" + InstallationConfig.productVersion + "-MessageTrace", action: response);
                Log.Info("Finished Updating column type for MessageTrace");
                return true;
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
                return false;
            }
        }
    }
}
