/*
 * Applies one release's upgrade in two phases over a static BatchExecutionTracker. The pre-load
 * phase replaces the primary keys of the two aggregated audit operation tables by calling methods
 * defined on Version_5131_to_5132, then runs the placeholder. DoPatch clears cached report
 * attributes for one id, creates the mailbox sign-ins view, and rebuilds four dynamic models with
 * their views. It also runs two steps that only return true. Both phases are skipped when the
 * tracker has nothing pending, and only DoPatch marks the batch done and reports it.
 */
using System;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Common;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials.Tracking;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Office365.Operations.Activity.Schema;
using static Zalmevan.ProductCore.Essentials.Reporting.Configuration.ProfiledReportAttributesCache;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Version_5132_to_5133
    {
        private static BatchExecutionTracker _batchExecutionTracker;
        private static string patchId;

        static Version_5132_to_5133()
        {
            patchId = "Patch-" + InstallationConfig.productVersion;

            // Keyed by the running product version, built the same way as in the other patch
            // classes here.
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
                    // The key changes run in the pre-load phase, before DoPatch rebuilds the
                    // models whose names match these tables. If the first Execute throws, the
                    // second key update and the placeholder are skipped.
                    _batchExecutionTracker.Execute("UpdateAggregatedAuditOperationOfUserKey", Version_5131_to_5132.UpdateAggregatedAuditOperationOfUserKey);
                    _batchExecutionTracker.Execute("UpdateAggregatedAuditOperationKey", Version_5131_to_5132.UpdateAggregatedAuditOperationKey);
                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);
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
                    // Registered steps run in this order inside one try. An exception escaping
                    // Execute skips every later step, while the finally still closes the batch.
                    _batchExecutionTracker.Execute("UpdateReportColumns", UpdateReportColumns);
                    _batchExecutionTracker.Execute("UpdateMailboxAzureSignInsView", UpdateMailboxAzureSignInsView);
                    _batchExecutionTracker.Execute("RecomputeDpmViews", RecomputeDpmViews);
                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);
                    _batchExecutionTracker.Execute("UpdateO365StatTracker", UpdateO365StatTracker);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
                finally
                {
                    _batchExecutionTracker.Done();
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch",
                        JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }

        /// <summary>
        /// Registered as a step but performs no action, so its result is always success.
        /// </summary>
        public static bool UpdateO365StatTracker()
        {
            return true;
        }

        public static bool UpdateReportColumns()
        {
            try
            {
                Log.Info("Cleaning up updated reports...");
                // Only this one id is cleared, with the UIRead config type. A failure is recorded
                // as an app event named from patchId before false is returned.
                Clear(new List<int>
                {
                    60063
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

        public static bool UpdateMailboxAzureSignInsView()
        {
            try
            {
                // Exceptions from creating the view are logged and turned into a false result
                // rather than propagated to DoPatch.
                MailboxAzureSignInsViewMap.CreateView();
                Log.Info("MailboxAzureSignInsView is Created...");
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        public static bool RecomputeDpmViews()
        {
            try
            {
                Log.Info("patch function RecomputeDpmViews invoked");
                // The last two models match, by name, the tables whose primary keys DoPreLoadPatch
                // replaces. Views for all four are deleted before the models are recomputed.
                var dpmsToBeRecomputed = new List<string>
                {
                    "TeamsChannels",
                    "Teams",
                    "AggregatedAuditOperation",
                    "AggregatedAuditOperationOfUser"
                };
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

        public static bool SamplePatchFunction()
        {
            return true;
        }
    }
}
