/*
 * Provides patch hooks for one product version step. The static constructor builds the patch id
 * and its batch tracker before any method runs. DoPreLoadPatch and DoPatch both return at once
 * when the tracker reports no pending task; otherwise they only log a message. NoPatch hands off
 * to the tracker.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Tracking;
using System;
using Zalmevan.Configurations;


namespace Zalmevan.ActiveDirectory.Helpers.Patch
{
    public class ActiveDirectory_Version_5136_to_6000
    {
        static private BatchExecutionTracker _batchExecutionTracker;
        static string patchId;

        static ActiveDirectory_Version_5136_to_6000()
        {
            // For example, version "6.0.0" and plugin name "ActiveDirectory" give
            // "Patch-6.0.0-ActiveDirectory".
            patchId = "Patch-" + InstallationConfig.productVersion
                 + "-" + Plugin.ActiveDirectory.name;

            _batchExecutionTracker = new BatchExecutionTracker(patchId, true);
        }


        static public void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }


        static public void DoPreLoadPatch()
        {
            // The pending-task check keeps this hook from doing anything once the tracker has
            // nothing left to run.
            if (!_batchExecutionTracker.HasAnyPendingTask())
                return;

            try
            {
                Log.Info("Patching...");               
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }


        static public void DoPatch()
        {
            // Uses the same guard as DoPreLoadPatch, so both hooks skip their work on the same
            // tracker state.
            if (!_batchExecutionTracker.HasAnyPendingTask())
                return;
            try
            {
                Log.Info("Patching...");                
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
    }
}
