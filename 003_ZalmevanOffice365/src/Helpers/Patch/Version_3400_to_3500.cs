/*
 * Upgrades an installation by running named one-time tasks through a BatchExecutionTracker keyed
 * by a patch id built from the product version. DoPreLoadPatch runs only the report cache cleanup.
 * DoPatch runs the remaining tasks in a fixed order and then marks the tracker done. Each task
 * returns a bool to the tracker, and several log or track their own failures yet still return
 * true. An exception that reaches either try block skips the later calls in that block and is only
 * logged.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Azure;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Npgsql;
using Polly;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static Zalmevan.Configurations.InstallationConfig;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService;
using System.Net.Mail;
using Zalmevan.Office365.Operations.Graph.Photo;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Utils;
using Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Version_3400_to_3500
    {
        /// <summary>
        /// Runs before any static member is first used, so patchId and the tracker exist before
        /// NoPatch, DoPreLoadPatch or DoPatch reach them.
        /// </summary>
        static Version_3400_to_3500()
        {
            patchId = "Patch-" + productVersion;
            _batchExecutionTracker = new BatchExecutionTracker(patchId, false);
        }
        private static PerformanceTracker perfTracker;
        private static BatchExecutionTracker _batchExecutionTracker;
        private static string patchId;


        public static void NoPatch() => _batchExecutionTracker.NoPatch();
        public static void DoPreLoadPatch()
        {
            // When the tracker reports nothing pending, the whole preload step is skipped, so a
            // finished patch does no work on later starts.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Zalmevan.Common.Utils.Log.Info("Preload Patching...");
                    _batchExecutionTracker.Execute("CleanupOldReports", CleanupOldReports);
                }
                catch (Exception e)
                {
                    Common.Utils.Log.Exception(e, " ");
                }
            }
        }

        public static void DoPatch()
        {
            // The same pending-task guard as the preload step; Done below is reached only when
            // this check passes.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    _batchExecutionTracker.Execute("UpdateServiceAppPermission", UpdateServiceAppPermission, 2);
                    _batchExecutionTracker.Execute("SaveDefaultFilters", CustomFilterFormatFromJson.SaveDefaultFilters);
                    _batchExecutionTracker.Execute("ReCreateAuditRecordWithUserDetailView", ReCreateAuditRecordWithUserDetailView);
                    _batchExecutionTracker.Execute("ReCreateGroupMembersView", ReCreateGroupMembersView);
                    _batchExecutionTracker.Execute("UpdateExchangeItemGroupColumnTypes", UpdateExchangeItemGroupColumnTypes);
                    _batchExecutionTracker.Execute("UpdateOffice365GroupActivityDetailColumnTypes", UpdateOffice365GroupActivityDetailColumnTypes);
                    _batchExecutionTracker.Execute("LogFolderSize", Version_3320_to_3400.LogFolderSize, 1);
                    // Runs last so the collectors and view refresh it launches start only after
                    // the view, filter and column changes above.
                    _batchExecutionTracker.Execute("StartDependingJobs", StartDependingJobs);
                }
                catch (Exception e)
                {
                    Common.Utils.Log.Exception(e, " ");
                }
                finally
                {
                    // Being in finally, Done is called even when an earlier task threw and the
                    // later tasks were skipped.
                    _batchExecutionTracker.Done();
                }
            }
        }

        private static bool CleanupOldReports()
        {
            try
            {
                Log.Info("Cleaning up updated reports...");
                List<int> reportList = new List<int>()
                {
                    22045, 22046, 22047, 22048,
                    22056, 22057, 22058, 22059, 22060
                };
                // Clears the cached LastMod profiled attributes for exactly these report ids and
                // leaves other reports' cache entries untouched.
                ProfiledReportAttributesCache.Clear(reportList, ProfiledAttributesConfigTypes.LastMod);
            }
            catch (Exception e)
            {
                // A failure is recorded as an app event named after the patch id, and returning
                // false reports the task as failed to the tracker.
                Tracker.UpdateAppEvent($"{patchId}-scheduleUpdate", e.Message);
                Log.Exception(e);
                return false;
            }
            return true;
        }
        private static bool UpdateServiceAppPermission()
        {
            return Azure.AzureApplicationInstance.Management.ServiceAppManagement.GetZalmevanServiceApplicationManagement(1).UpdatePermissons();
        }
        private static bool ReCreateAuditRecordWithUserDetailView()
        {
            // The hasPhoto default update runs inside ExceptionUtil.Try, and its result string is
            // tracked as an app event. The view is then dropped and recreated, and true is
            // returned whatever CreateView yields.
            ExceptionUtil.Try(() => {
                string result = DbPatchHelper.UpdateDefaultValueForColumn(typeof(Office365.Operations.Reporter.Azure.DirectoryObject.User), "hasPhoto", "false");
                Tracker.UpdateAppEvent($"SQLPatch-UserHasPhoto{InstallationConfig.productVersion}", result);
            });
            DBService.DropView(AuditRecordWithUserDetailMap.viewName);
            AuditRecordWithUserDetailMap.CreateView();
            return true;
        }

        public static bool ReCreateGroupMembersView()
        {
            bool success;
            // The materialized view is dropped before it is created, so the new view is built from
            // the current definition.
            success = Zalmevan.ProductCore.Persistence.DBService.DropMaterilaizedView(GroupMembersViewMap.viewName);
            // The result follows the create, so a failed drop alone does not fail this task.
            success = Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.GroupMembersViewMap.CreateView();
            return success;
        }

        private static bool UpdateExchangeItemGroupColumnTypes()
        {
            Dictionary<string, string> fields = new Dictionary<string, string>()
            {
                {"T_Folders", "text" },
                {"T_AffectedItems", "text" }
            };
            string result = DbPatchHelper.UpdateColumnType(typeof(ExchangeItemGroup), fields);
            // Only a result other than "OK" is tracked, and true is returned either way, so a
            // failed type change never fails this task.
            if (result != "OK")
                Tracker.UpdateAppEvent($"SQLPatch-{InstallationConfig.productVersion}-ExchangeItemGroup", result);
            return true;
        }

        private static bool UpdateOffice365GroupActivityDetailColumnTypes()
        {
            // Each listed counter becomes PostgreSQL int8, a 64-bit integer; a mailbox byte count
            // above about 2.1 billion would not fit a 32-bit int4.
            Dictionary<string, string> fields = new Dictionary<string, string>()
            {
                {"exchangeMailboxTotalItemCount", "int8" },
                {"exchangeMailboxStorageUsedInBytes", "int8" },
                {"sharePointSiteStorageUsedInBytes", "int8" }
            };
            string result = DbPatchHelper.UpdateColumnType(typeof(Office365GroupsActivityDetail), fields);
            if (result != "OK")
                Tracker.UpdateAppEvent($"SQLPatch-{InstallationConfig.productVersion}-Office365GroupActivityDetail", result);
            return true;
        }

        private static bool DeleteOldLogs()
        {
            Log.Info($"LogArchive Loc:{ProductFolder.logRoot}/archive/{productVersion}");
            // Removes the archive folder of the current version, built as logRoot + "/archive/" +
            // productVersion.
            DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.logRoot + "/archive/" + productVersion);
            return true;
        }
        private static bool StartDependingJobs()
        {
            // The work is queued on the thread pool and true is returned at once, so the tracker
            // records success before collection finishes and errors inside never reach it.
            Task.Run(() =>
            {
                Log.Info($"Starting Depending Job for Patch -{InstallationConfig.productVersion}");
                Log.Info($"SPO Data Collection");
                Log.Info($"Mailbox Data Collection");
                DataCollector.Start(1, RwsCategory.Exchange);

                Log.Info($"Invoking Photo Sync");
                PhotoCollector.Start(1);

                Log.Info($"Refreshing GroupMembersView");
                // Refreshing here repopulates the GroupMembersView recreated earlier in DoPatch.
                Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.GroupMembersViewMap.RefreshViewData();

            });


            return true;
        }


    }
}
