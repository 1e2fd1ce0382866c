/*
 * This release's patch steps, sharing a batch tracker keyed by "Patch-" plus the product version,
 * created by the static constructor. The pre-load step runs UpdateReportColumns, which clears
 * HideFromUser entries of the profiled report attributes cache for ids 30521, 30522 and 105.
 * DoPatch runs only SamplePatchFunction, then marks the batch done and reports its JSON state in a
 * finally block. Both steps do nothing when no task is pending.
 */
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Tracking;
using Newtonsoft.Json;
using System;
using Zalmevan.Common.Utils;
using System.Collections.Generic;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Version_5127_to_5128
    {
        private static BatchExecutionTracker _batchExecutionTracker;

        private static string patchId;

        static Version_5127_to_5128()
        {
            patchId = "Patch-" + InstallationConfig.productVersion;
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
                    _batchExecutionTracker.Execute("UpdateReportColumns", UpdateReportColumns);
                }
                catch (Exception e)
                {
                    Log.Exception(e, " ", true);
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
                    _batchExecutionTracker.Done(true, false);
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", Newtonsoft.Json.JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }

        public static bool UpdateReportColumns()
        {
            try
            {
                Log.Info("Cleaning up updated reports...");
                // If this first Clear call throws, the second is skipped; the message goes to an
                // -UpdateReportColumns-Err event and the log, and false is returned.
                ProfiledReportAttributesCache.Clear(new List<int>() { 30521, 30522 }, ProfiledAttributesConfigTypes.HideFromUser);
                ProfiledReportAttributesCache.Clear(new List<int>() { 105 }, ProfiledAttributesConfigTypes.HideFromUser);

            }
            catch (Exception e)
            {
                Tracker.UpdateAppEvent(patchId + "-UpdateReportColumns-Err", e.Message);
                Log.Exception(e);
                return false;
            }
            // Reached only when both Clear calls return.
            return true;
        }

        public static bool SamplePatchFunction()
        {
            return true;
        }
    }
}
