/*
 * Holds this release's patch steps, which share one batch tracker keyed by "Patch-" plus the
 * product version, created in the static constructor. DoPreLoadPatch and DoPatch each run only
 * SamplePatchFunction through the tracker, and only while it reports pending tasks. DoPatch marks
 * the batch done and reports its JSON state in a finally block even if the task throws.
 * InitialStatsPatch passes every cached tenant scope id to
 * InitialSyncStats.UpdateInitialSyncStats.
 */
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Tracking;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Setup;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Configurations;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Version_5125_to_5126
    {
        private static BatchExecutionTracker _batchExecutionTracker;

        private static string patchId;

        static Version_5125_to_5126()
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
                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);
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

        public static bool InitialStatsPatch()
        {
            // Passes all tenant scope ids, an empty second list and true. There is no try here, so
            // a failure propagates to the caller; true is returned only after the update returns.
            InitialSyncStats.UpdateInitialSyncStats(ScopeInfoCache<TenantInfo>.GetAllScopeIds(true), new List<string>(), true);
            return true;
        }
    
        public static bool SamplePatchFunction()
        {
            return true;
        }
    }
}
