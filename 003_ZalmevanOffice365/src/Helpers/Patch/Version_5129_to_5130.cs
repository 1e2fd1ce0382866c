/*
 * Runs one release's upgrade steps in two phases through a shared BatchExecutionTracker.
 * DoPreLoadPatch clears cached report attributes. DoPatch rebuilds one dynamic persistent model
 * with its views, then re-derives recent MailDetailATP data for each tenant. Each step is a
 * bool-returning method registered with the tracker under a name, and both phases do nothing
 * unless the tracker reports a pending task. NoPatch is the other entry point: it passes straight
 * to the tracker and runs no step. Only DoPatch marks the batch done and publishes the tracker's
 * serialized state as an app event.
 */
using System;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Newtonsoft.Json;
using static Zalmevan.ProductCore.Essentials.Reporting.Configuration.ProfiledReportAttributesCache;
using NHibernate.Linq;
using Zalmevan.Office365.Operations.Activity.Schema;
using System.Linq;
using NHibernate;
using System.Collections.Generic;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Version_5129_to_5130
    {
        /// <summary>
        /// NoPatch and both patch phases use this one instance, so DoPatch works with the same
        /// pending-task state the pre-load phase used.
        /// </summary>
        private static BatchExecutionTracker _batchExecutionTracker;
        /// <summary>
        /// Built from the running product version, not from the class's own version pair. It is
        /// reused as the prefix of the error app-event name in UpdateReportColumns.
        /// </summary>
        private static string patchId;

        /// <summary>
        /// Runs once, before the first static member is touched, so the tracker always exists when
        /// any entry point is called.
        /// </summary>
        static Version_5129_to_5130()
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
            // When nothing is pending, the whole phase is skipped, including its log line.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                // Steps run in the listed order inside one try. If Execute throws, the catch below
                // logs it and the later steps of this phase are skipped.
                try
                {
                    Log.Info("PreLoad Patching...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);
                    _batchExecutionTracker.Execute("UpdateReportColumns", UpdateReportColumns);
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
                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);
                    _batchExecutionTracker.Execute("RecomputeDpmViews", RecomputeDpmViews);
                    _batchExecutionTracker.ExecuteAsTask("TransformAndCrunchMailDetailATPData", TransformAndCrunchMailDetailATPData);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
                finally
                {
                    // Runs even when a step throws, so the batch is closed and its JSON-serialized
                    // state is sent under a key built from the product version.
                    _batchExecutionTracker.Done();
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch",
                        JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }
        
        public static bool SamplePatchFunction()
        {
            return true;
        }

        public static bool UpdateReportColumns()
        {
            try
            {
                Log.Info("Cleaning up updated reports...");
                // Each id is cleared in its own call with the UIRead config type. If the first
                // call throws, the second id is not cleared, and the error message is recorded as
                // an app event before false is returned.
                Clear(new List<int>
                {
                    10008
                }, ProfiledAttributesConfigTypes.UIRead);
                Clear(new List<int>
                {
                    82108
                }, ProfiledAttributesConfigTypes.UIRead);
                
            }
            catch (Exception e)
            {
                Tracker.UpdateAppEvent(patchId + "-UpdateReportColumns-Err",e.Message);
                Log.Exception(e);
                return false;
            }

            return true;
        }

        public static bool RecomputeDpmViews()
        {
            try
            {
                Log.Info("patch function RecomputeDpmViews invoked");
                var dpmsToBeRecomputed = new List<string>
                {
                    "MailTrafficSummaryTransform"
                };
                // Views tied to the model are deleted first, and then the model is recomputed with
                // the flag set to true. Every RecomputeDpmViews in these patches uses this same
                // delete-then-recompute order.
                DynamicPersistentModelHelper.DeleteViewsRelatedToDPMs(dpmsToBeRecomputed);
                DynamicPersistentModelHelper.RecomputingDPMs(dpmsToBeRecomputed, true);
                Log.Info("patch function RecomputeDpmViews completed");
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, "error while patching RecomputeDpmViews", true);
                return false;
            }
        }

        public static bool TransformAndCrunchMailDetailATPData()
        {
            try
            {
                string dataTransformationType = "MailDetailATP";
                // Local time minus 30 days, keeping the time of day. A run at 10:15 on the 31st of
                // a 31-day month starts from 10:15 on the 1st of that month.
                DateTime dateToComputeFrom = System.DateTime.Now.AddDays(-30); //Setting 30 days to compute
                Log.Info($"Transforming & crunching MailDetailATP data from {dateToComputeFrom} (last 30 days)");
                foreach (TenantInfo tenant in ScopeInfoCache<TenantInfo>.GetEnumerator())
                {
                    Log.Info($"Recomputing data for Tenant:{tenant.TenantName} [{tenant.TenantId}]");
                    // For each tenant, the transform runs before the crunch, both from the same
                    // start date and with the same data type name. Each tenant's pair is wrapped
                    // in ExceptionUtil.Try.
                    ExceptionUtil.Try(() =>
                    {
                        DataTransformer.Do("MailDetailATP", tenant.TenantId, dateToComputeFrom);
                        new DataCruncher(tenant.TenantId).Do(dataTransformationType, tenant.TenantId, dateToComputeFrom);
                    });
                }
                Log.Info($"Transformed & crunched MailDetailATP data from {dateToComputeFrom} (last 30 days) successfully.");

                return true;
            }
            catch (Exception e)
            {
                // Returns false instead of rethrowing, so an exception caught here never reaches
                // DoPatch's catch.
                Log.Exception(e);
                return false;
            }
        }
    }
}
