/*
 * Upgrades Active Directory plugin data from 6006 to 6007 with no data changes: both phases run
 * only the sample task through a BatchExecutionTracker keyed by product version and plugin name.
 * DoPatch then marks the tracker done and records its serialised state as an app event, but only
 * when a task was pending.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Helpers.Patch;
using Newtonsoft.Json;
using System;

namespace Zalmevan.ActiveDirectory.Helpers.Patch
{
    public class ActiveDirectory_Version_6006_to_6007
    {
        private static BatchExecutionTracker _batchExecutionTracker;

        private static string patchId;

        /// <summary>
        /// patchId depends only on version and plugin name, so the tracker id matches the one built
        /// by the other patch classes.
        /// </summary>
        static ActiveDirectory_Version_6006_to_6007()
        {
            patchId = "Patch-" + InstallationConfig.productVersion + "-" + Plugin.ActiveDirectory.name;
            _batchExecutionTracker = new BatchExecutionTracker(patchId, true);
        }

        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }
        /// <summary>
        /// An exception escaping Execute is logged with a blank message and the phase ends.
        /// </summary>
        public static void DoPreLoadPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction); // Every Patch must use a sample patching task, as third party may invoke AD_Patch Dll too
                }
                catch (Exception e) { Log.Exception(e, " "); }
            }
        }

        /// <summary>
        /// Done runs in finally, so the tracker is closed and recorded even when the sample task
        /// throws, as long as a task was pending.
        /// </summary>
        public static void DoPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("Patching...");
                    PluginStateController.UpdateLoadProgress("Performing Patch...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction); // Every Patch must use a sample patching task, as third party may invoke AD_Patch Dll too

                    //Your code
                }
                catch (Exception e) { Log.Exception(e); }
                finally
                {
                    //Dont Remove below statement
                    _batchExecutionTracker.Done();
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }
    }
}
