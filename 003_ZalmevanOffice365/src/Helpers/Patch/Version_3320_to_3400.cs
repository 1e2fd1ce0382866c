/*
 * Applies this upgrade's schema and data migrations as named tasks through a
 * BatchExecutionTracker, whose id patchId also prefixes several app events the tasks report.
 * DoPreLoadPatch runs a report cleanup task. DoPatch then recreates the subscriptions view and
 * rebuilds per-user subscription and plan rows from stored license JSON. It also stamps the setup
 * time, widens ScheduledReportInfo columns to text, measures log and database folder sizes, and
 * deletes filter mappings for listed object classes and report ids. It passes Execute a number as
 * each task's third argument and calls Done in finally. Tasks log their failures, and some also
 * send them as tracker events.
 */
using Zalmevan.Configurations;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.DataBase.Pgsql;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Scheduler;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.DataContracts;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Constants = Zalmevan.ProductCore.Essentials.Constants;
using CacheManager = Zalmevan.ProductCore.Essentials.Caching.CacheManager;
using Newtonsoft.Json;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.AdoJobStore;
using Quartz.Impl.AdoJobStore.Common;
using Quartz.Util;
using Quartz.Impl.Calendar;
using Quartz.Impl.Triggers;
using Quartz.Impl.Matchers;
using Quartz.Simpl;
using Quartz.Spi;
using Zalmevan.Office365.Operations.Reporter.Azure;

namespace Zalmevan.Office365.Helpers.Patch
{
	public class Version_3320_to_3400
    {
        private static PerformanceTracker perfTracker;
        private static BatchExecutionTracker _batchExecutionTracker;
        /// <summary>
        /// Kept apart from the tracker so task methods can prefix their Tracker events with the
        /// same id the batch is keyed by.
        /// </summary>
        static string patchId;
        static Version_3320_to_3400()
        {
            patchId = $"Patch-{InstallationConfig.productVersion}";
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
                    Log.Info("Preload Patching...");
                    // An exception escaping this pre-load task is logged here and does not stop
                    // the caller.
                    _batchExecutionTracker.Execute("CleanupOldReports", CleanupOldReports);
                }
                catch (Exception ex)
                {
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

                    // The view is recreated before UpdateSubscriptionInfo rebuilds the data it
                    // reads. All tasks share one try, so an exception escaping Execute skips every
                    // later task, while Done still runs in finally.
                    _batchExecutionTracker.Execute("ReCreateUserBySubscriptionsView", ReCreateUserBySubscriptionsView, 2);

                    _batchExecutionTracker.Execute("UpdateSubscriptionInfo", UpdateSubscriptionInfo, 3);
                    _batchExecutionTracker.Execute("CreateServiceApp", CreateServiceApp, 3);
                    _batchExecutionTracker.Execute("UpdateSetupTimeInProductSettings", UpdateSetupTimeInProductSettings, 3);
                    _batchExecutionTracker.Execute("ResetProductTrial", ResetProductTrial, 4);
                    _batchExecutionTracker.Execute("AlterColumnTypeScheduledReportInfo", AlterColumnTypeScheduledReportInfo, 2);
                    _batchExecutionTracker.Execute("LogFolderSize", LogFolderSize, 1);
                    _batchExecutionTracker.Execute("CleanupOldFilters", CleanupOldFilters, 3);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, " ");
                }
                finally
                {
                    _batchExecutionTracker.Done();
                }
            }
        }

        private static bool CleanupOldReports()
        {
            try
            {

            }
            catch (Exception ex)
            {
                // A failure is reported under patchId plus -scheduleUpdate and makes the task
                // return false.
                Tracker.UpdateAppEvent(patchId+"-scheduleUpdate", ex.Message);
                Log.Exception(ex);
                return false;
            }
            return true;
        }

        private static bool CleanupOldFilters()
        {
            try
            {
                // Object class names whose ObjectClassToFilter rows are deleted. Union merges this
                // list with the next one and drops any duplicates.
                List<string> classesToCleanL2 = new List<string>()
                {
                    "CsActiveUser",
                    "CsAVConferenceTime",
                    "CsConference",
                    "CsP2PAVTime",
                    "CsP2PSession",
                    "CsPSTNConferenceTime",
                    "CsPSTNUsageDetail",
                    "CsClientDevice",
                    "CsClientDeviceDetail",
                    "CsUserActivities",
                    "CsUsersBlocked"
                };

                List<string> classesToClean = new List<string>()
                {
                    "ConnectionbyClientType",
                    "ConnectionbyClientTypeDetail",
                    "GroupActivity",
                    "MailboxActivity",
                    "MailboxUsage",
                    "StaleMailbox",
                    "ClientSoftwareOSDetail",
                    "ClientSoftwareOSSummary",
                    "ClientSoftwareBrowserDetail",
                    "ClientSoftwareBrowserSummary",
                    "LicenseVsUsageSummary",
                };


                using (var session = DBService.GetSession())
                {
                    // Loads every mapping whose objectClass is in either list, then deletes each
                    // one through DBService.Delete rather than through this session.
                    var r = session
                    .CreateCriteria<ObjectClassToFilter>()
                    .Add(NHibernate.Criterion.Restrictions.In("objectClass", classesToCleanL2.Union(classesToClean).ToList())).List<object>();

                    foreach (var obj in r)
                    {
                        DBService.Delete(obj);
                    }

                    // Reports the number of matched class mappings. For example, 3 matching rows
                    // send the count 3 with the label Class.
                    Tracker.UpdateAppEvent(patchId + "-CleanupOldFilters", "Class", r.Count);
                }
            }
            catch (Exception ex)
            {

                // A class-cleanup failure is recorded and logged but does not skip the report
                // cleanup below, which has its own try.
                Tracker.UpdateAppEvent(patchId + "-CleanupOldFilters-Err", "Class-"+ex.Message);
                Log.Exception(ex);
            }
            try
            {
                // Report ids whose ReportsToFilter rows are deleted. This list is combined with
                // the next one by Union in the same way as the class names.
                List<int> reportToClean = new List<int>()
                {
                    10101,
                    10102,
                    10103,
                    10104,
                    10105,
                    10106
                };



                List<int> reportToClean2 = new List<int>()
                {
                   40001,
                    40002,
                   40003,
                   40004,
                   40005,
                   40006,
                   40007,
                   40008,
                   40009,
                   40010,
                   40011,
                   40012,
                   40013,
                   40014,
                   40015,
                   40016,
                   40017,
                   40018,
                   40019
                };

                using (var session = DBService.GetSession())
                {
                    var r2 = session
                   .CreateCriteria<ReportsToFilter>()
                   .Add(NHibernate.Criterion.Restrictions.In("reportId", reportToClean2.Union(reportToClean).ToList())).List<object>();

                    foreach (var obj in r2)
                    {
                        DBService.Delete(obj);
                    }

                    // Reports the number of matched report mappings under the same event key as
                    // the class count, labelled Report.
                    Tracker.UpdateAppEvent(patchId + "-CleanupOldFilters", "Report", r2.Count);
                }
            }
            catch (Exception ex)
            {

                Tracker.UpdateAppEvent(patchId + "-CleanupOldFilters", "Report-" + ex.Message);
                Log.Exception(ex);
            }

            // Returns true even when either block failed, so the tracker sees success and failures
            // show only in events and logs.
            return true;
        }

        public static bool LogFolderSize()
        {
            try
            {
                // The scan runs on a background task, so Execute gets true at once. This try
                // covers only starting the task, not exceptions thrown inside it.
                Task.Run(() =>
                {
                    long size = DirectoryUtil.GetDirectorySize(ProductFolder.logRoot);
                    var r = ValueTransformer.MemoryUnitTransformer_fromByteToKbMbGb(size);
                    // The event carries the unit-formatted size as text and the byte count cast to
                    // int. The same pair is written to the log.
                    Tracker.UpdateAppEvent("LogFolderSize:" + InstallationConfig.productVersion, r.ToString(), (int)size);
                    Log.Enabled($"LogFolderSize:{InstallationConfig.productVersion}-{r}-{size}");

                    // Repeats the measurement for the PostgreSQL data directory, reusing size and
                    // r.
                    size = DirectoryUtil.GetDirectorySize(PgsqlManager.dbDataDirectory);
                    r = ValueTransformer.MemoryUnitTransformer_fromByteToKbMbGb(size);
                    Tracker.UpdateAppEvent("DbFolderSize:" + InstallationConfig.productVersion, r.ToString(), (int)size);
                    Log.Enabled($"DbFolderSize:{InstallationConfig.productVersion}-{r}-{size}");
                });
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return true;
        }

        private static bool CreateServiceApp()
        {
            
            return true;
        }


        private static bool ReCreateUserBySubscriptionsView()
        {
            
            // Drops the existing view first so that CreateView builds it anew from the current
            // definition.
            DBService.DropView(UserBySubscriptionsViewMap.viewName);
            UserBySubscriptionsViewMap.CreateView();

            return true;
        }

        private static bool UpdateSubscriptionInfo()
        {
            // Has no try of its own, so any failure propagates to DoPatch's catch and skips the
            // remaining tasks there.
            Tracker.UpdateAppEvent("SubscriptionInfoUpdate", "Start");
            // Clears SubscriptionToUser and drops the license-assigned table. UpdateSchema then
            // runs so the schema matches the current mappings before rows are reinserted below.
            DBService.DeleteTableData(typeof(SubscriptionToUser));
            DBService.DropTable(LicenseAssignedMap.tableName);

            PersistentManager.NHibernatePersistentManager.UpdateSchema();

            // Projects three properties, so each result row is an object[] holding objectId, the
            // assignedLicenses JSON and the assignedPlans JSON, in that order.
            var projectionList = NHibernate.Criterion.Projections.ProjectionList()
              .Add(NHibernate.Criterion.Projections.Property("objectId"))
              .Add(NHibernate.Criterion.Projections.Property("assignedLicenses"))
              .Add(NHibernate.Criterion.Projections.Property("assignedPlans"));


            IList<object> result;

            using (var session = DBService.GetSession())
            {
                // Only licensed users of tenant 1 are read, and every row written below also uses
                // tenant 1.
                result = session.CreateCriteria<User>()
              .SetProjection(projectionList)
              .Add(NHibernate.Criterion.Restrictions.Eq("tenantId", 1))
              .Add(NHibernate.Criterion.Restrictions.Eq("isLicensed", true))
              .List<object>();

            }

           var r = result.Cast<object[]>().ToList();
            foreach (var o in r)
            {
                var objectId = (Guid)o[0];
                var assignedLicesnse = (string)o[1];
                // assignedLicenses is a JSON array of objects, and each object's skuId becomes one
                // SubscriptionToUser row. For example, two entries with skuIds A and B give two
                // rows for this user.
                var subscription = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(assignedLicesnse);
                var skus = subscription.Select(item => new Guid(item["skuId"].ToString())).ToList();
                foreach(var l in skus)
                {
                    var lu = new SubscriptionToUser(1, objectId, l);
                    DBService.Insert(lu, false);
                }

                // The plans array is parsed into AssignedPlanCollectionInfo. Each entry in its
                // assignedPlans map is stamped with this user's id and inserted.
                var asp = new AssignedPlanCollectionInfo(1, JsonConvert.DeserializeObject<object[]>((string)o[2]));

                foreach (var key in asp.assignedPlans.Keys)
                {
                    var lick = asp.assignedPlans[key];
                    lick.userId = objectId;
                    DBService.Insert(lick, false);
                }


                using (var session = DBService.GetSession())
                {
                    // Writes the collection's licenseValueMask and disabledLicenses back to this
                    // user's row. Column names go through StringUtil.CamelCaseToUnderscroreCase to
                    // match the table's naming.
                    string strQuery = $"update {UserMap.tableName} set {StringUtil.CamelCaseToUnderscroreCase("licenseMask")} = {asp.licenseValueMask}, {StringUtil.CamelCaseToUnderscroreCase("disabledLicenseMask")} = {asp.disabledLicenses} where {StringUtil.CamelCaseToUnderscroreCase("tenantId")} =1 and {StringUtil.CamelCaseToUnderscroreCase("objectId")} ='{objectId.ToString()}';";
                    var sqlQuery = session.CreateSQLQuery(strQuery);
                    var q = sqlQuery.ExecuteUpdate();
                    // q is the number of rows the update changed, logged with the user's id.
                    Log.Info($"Updated : {q} :{objectId}");
                }
               
                
            }

            // The End event carries the number of licensed users processed.
            Tracker.UpdateAppEvent("SubscriptionInfoUpdate", "End", r.Count);
            return true;
        }

        public static bool UpdateSetupTimeInProductSettings()
        {
            try
            {
                Log.Info("Patch code SetupTime-O365 in product settings started ");
                // The init file is still read and converted, so an unparseable value throws and
                // the task returns false, although the stored value is the current UTC time.
                DateTime setupTime = Convert.ToDateTime(Plugin.Office365.ReadInitFile("dirRead.info"));
                ProductSettings.SetCustomProperty("SetupTime-O365", DateTime.UtcNow);//using DateTime.UtcNow instead of using setupTime for avoiding incorrect dateTime value
                Log.Info("Patch code SetupTime-O365 in product settings completed ");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        public static bool ResetProductTrial()
        {
            try
            {
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        public static bool AlterColumnTypeScheduledReportInfo()
        {
            try
            {
                Log.Info(" Start alter column ScheduledReportInfo ");
                // Each named ScheduledReportInfo column is changed to text. A result other than OK
                // is sent as an SQLPatch event, and the task still returns true.
                var columns = new Dictionary<string, string> { { "description", "text" }, { "mailSubject", "text" }, { "mailBody", "text" }, { "exportLocation", "text" }, { "filter", "text" } };
                var message = DbPatchHelper.UpdateColumnType(typeof(ScheduledReportInfo), columns);
                if (message != "OK") Tracker.UpdateAppEvent("SQLPatch-" + InstallationConfig.productVersion, message);
                Log.Info(" Finished alter column ScheduledReportInfo ");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        public static bool DefaultValueIsOverWriting()
        {
            try
            {
                Log.Info(" Start default value for  column isOverwriting in ScheduledReportInfo ");
                // Sets the default of isOverWriting to true and reports any non-OK message as an
                // SQLPatch event, as the column-type change does.
                var message = DbPatchHelper.UpdateDefaultValueForColumn(typeof(ScheduledReportInfo), "isOverWriting", "true");
                if (message != "OK") Tracker.UpdateAppEvent("SQLPatch-" + InstallationConfig.productVersion, message);
                Log.Info(" Finished default value for column isOverwriting in  ScheduledReportInfo ");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
    }
}
