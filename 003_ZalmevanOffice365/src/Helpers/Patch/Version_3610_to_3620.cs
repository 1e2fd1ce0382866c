/*
 * Runs the one-off upgrade steps for moving an installation to this product version, under a
 * BatchExecutionTracker keyed by the product version. DoPreLoadPatch and DoPatch each act only
 * while the tracker reports pending tasks, and pass each step to it by name. Each step returns
 * true on success and false on a caught failure. In DoPatch the order matters: tables and views
 * are renamed or rebuilt before the steps that read them. Some steps are borrowed from older patch
 * classes. Steps run with ExecuteAsTask are handed to the tracker as tasks rather than plain
 * calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.DataBase.Pgsql;
using Zalmevan.ProductCore.Essentials.Maintenance;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Reporter.MicrosoftGraph;
using Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject;
using Zalmevan.Common.Extensions;
using NHibernate;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Version_3610_to_3620
    {
        /// <summary>
        /// Shared by every entry point of this class, and by Version_3620_to_3630 through NoPatch,
        /// DoPreLoadPatch and DoPatch, so all of them record progress in one tracker.
        /// </summary>
        private static BatchExecutionTracker _batchExecutionTracker;

        private static string patchId;
        /// <summary>
        /// Builds the patch id from InstallationConfig.productVersion when the type is first used.
        /// That id names the tracker and prefixes the app events raised below, so it must be set
        /// before any step runs.
        /// </summary>
        static Version_3610_to_3620()
        {
            patchId = "Patch-" + InstallationConfig.productVersion;
            _batchExecutionTracker = new BatchExecutionTracker(patchId);
        }
        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }

        /// <summary>
        /// Runs only the report-column cache cleanup. Any exception thrown out of Execute is logged
        /// and swallowed, so start-up goes on.
        /// </summary>
        public static void DoPreLoadPatch()
        {
            if(_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    _batchExecutionTracker.Execute("UpdateReportColumns", UpdateReportColumns, 0);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, " ");
                }
            }
        }

        /// <summary>
        /// Steps run in the listed order inside one try. If an Execute call throws, the steps after
        /// it are skipped for this run. The finally block still marks the tracker done and records
        /// its serialized state as an app event.
        /// </summary>
        public static void DoPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    _batchExecutionTracker.Execute("LogFolderSize", Version_3320_to_3400.LogFolderSize, 1);
                    _batchExecutionTracker.Execute("AlterColumnTypeTenantSecureScore", AlterColumnTypeTenantSecureScore, 1);
                    _batchExecutionTracker.ExecuteAsTask("TenantSecureScorePatch", TenantSecureScorePatch, 1);
                    _batchExecutionTracker.Execute("PatchSubscriptionToUser", PatchSubscriptionToUser, 1);
                    _batchExecutionTracker.Execute("UpdateServiceApp", UpdateServiceApp, 1);
                    _batchExecutionTracker.Execute("UpdatePgSqlConfForLogging", UpdatePgSqlConfForLogging, 1);
                    _batchExecutionTracker.Execute("CreateRetentionConfigurations", CreateRetentionConfigurations, 1);
                    // The custom-filter table rename is not attempted in dev mode.
                    if(!AppConfig.IsDevMode) _batchExecutionTracker.Execute("HandleCustomFilterTablesRename", HandleCustomFilterTablesRename, 1);
                    _batchExecutionTracker.Execute("UpdatePostDataCollectionJobStatus", Version_3600_to_3610.UpdatePostDataCollectionJobStatus, 1);
                    _batchExecutionTracker.Execute("MakeFirstDriveConsumptionLog", MakeFirstDriveConsumptionLog, 1);
                    _batchExecutionTracker.Execute("UpdateServiceAccountRole", UpdateServiceAccountRole, 1);
                    _batchExecutionTracker.ExecuteAsTask("UpdateTeamsMemberRole", UpdateTeamsMemberRole, 1);
                    _batchExecutionTracker.Execute("UpdateExchangeUserView", UpdateExchangeUserView, 1);
                    _batchExecutionTracker.Execute("UpdateCustomizedExchangeView", UpdateCustomizedExchangeView, 1);
                    _batchExecutionTracker.Execute("UpdateDirectoryRoleMemberView", UpdateDirectoryRoleMemberView, 1);
                    _batchExecutionTracker.Execute("HandleSchedulerTableNameChange", HandleSchedulerTableNameChange, 1);
                    _batchExecutionTracker.Execute("AlterColumnTypeScheduledReportInfo", Version_3320_to_3400.AlterColumnTypeScheduledReportInfo, 1);
                    _batchExecutionTracker.Execute("UpdateGroupMembersView", UpdateGroupMembersView, 1);
                    // The + 3 makes the step name "UpdateLicenseMaskForUsers3", which is the name
                    // the tracker records.
                    _batchExecutionTracker.ExecuteAsTask("UpdateLicenseMaskForUsers" + 3, Operations.Reporter.DirectoryPatchUtil.UpdateLicenseMaskForUsers, 1);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, " ");
                }
                finally
                {
                    _batchExecutionTracker.Done();

                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }

        /// <summary>
        /// Widens the score columns of both secure-score tables to float8. A result other than "OK"
        /// from UpdateColumnType is only recorded as an app event, one per table, and the method
        /// still returns true. Only an exception makes it return false.
        /// </summary>
        public static bool AlterColumnTypeTenantSecureScore()
        {
            try
            {
                Log.Info("Starting alter column TenantSecureScores...");
                var columnUpdateDictionary = new Dictionary<string, string>
                    { {"secureScore", "float8"},
                        { "identityScore", "float8"},
                        { "accountScore", "float8"},
                        { "dataScore", "float8"},
                        { "deviceScore", "float8"},
                        { "appsScore", "float8"}
                };
                var result = DbPatchHelper.UpdateColumnType(typeof(TenantSecureScores), columnUpdateDictionary);
                if (result != "OK") Tracker.UpdateAppEvent("Patch-" + InstallationConfig.productVersion + "-TenantSecureScores", result);
                Log.Info("Finished alter column TenantSecureScores");

                Log.Info("Starting alter column TenantSecureScoresControlScores...");
                columnUpdateDictionary = new Dictionary<string, string>
                    { {"score", "float8"}
                };
                result = DbPatchHelper.UpdateColumnType(typeof(TenantSecureScoresControlScores), columnUpdateDictionary);
                if (result != "OK") Tracker.UpdateAppEvent("Patch-" + InstallationConfig.productVersion + "-TenantSecureScoresControlScores", result);
                Log.Info("Finished alter column TenantSecureScoresControlScores");

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// refreshDate is UTC midnight 90 days before today. The strict &gt; keeps a row dated
        /// exactly at that midnight and deletes every later one. The cached report is dropped first
        /// so stale data is not served. Then O365UsageSyncJob is started so the deleted window is
        /// collected again.
        /// </summary>
        public static bool TenantSecureScorePatch()
        {
            Log.Info("Updating TenantSecureScores...");
            DateTime refreshDate = DateTime.UtcNow.Date.AddDays(-90);
            
            CacheManager.Delete("o365-usgReport-001-o365-TenantSecureScores");
            using (ISession delSession = DBService.GetSession())
            {
                string delQuery = "delete from TenantSecureScores where reportDate>:refreshDate";
                IQuery delCommand = delSession.CreateQuery(delQuery).SetParameter("refreshDate", refreshDate);
                int deletedCount = delCommand.ExecuteUpdate();
                Log.Info("Delete Count: " + deletedCount);

                delQuery = "delete from TenantSecureScoresControlScores where reportDate>:refreshDate";
                delCommand = delSession.CreateQuery(delQuery).SetParameter("refreshDate", refreshDate);
                deletedCount = delCommand.ExecuteUpdate();
                Log.Info("Delete Count: " + deletedCount);
            }

            TaskManager.Run<O365UsageSyncJob>(1, 0);
            return true;
        }

        private static bool UpdateGroupMembersView()
        {
            // The materialized view is dropped before it is recreated, so the new definition
            // replaces the old one. The other view steps call CreateView without a drop.
            DBService.DropMaterilaizedView("office365_do_group_members_view");
            GroupMembersViewMap.CreateView();
            Log.Info("Creating GroupMembersView after patch execution");
            return true;
        }

        private static bool UpdateDirectoryRoleMemberView()
        {
            DirectoryRoleMemberViewMap.CreateView();
            Log.Info("Created DirectoryRoleMemberView after patch execution");
            return true;
        }

        private static bool UpdateExchangeUserView()
        {
            ExchangeUserViewMap.CreateView();
            Log.Info("Created ExchangeUserView after patch execution");
            // Default filters are saved right after the Exchange user view is created, so defaults
            // that refer to it can be stored.
            CustomFilterFormatFromJson.SaveDefaultFilters();
            Log.Info("Default View for Exchange is Created");
            return true;
        }

        /// <summary>
        /// Points customized persistence that used the "Mailbox" source at "ExchangeUserView"
        /// instead. DoPatch runs this after UpdateExchangeUserView has created that view.
        /// Exceptions are logged and give false.
        /// </summary>
        private static bool UpdateCustomizedExchangeView()
        {
            var sourceTableReplacements = new Dictionary<string, string> {
                    {"Mailbox", "ExchangeUserView"}
                };

            try
            {
                Zalmevan.ProductCore.Persistence.DBService.UpdateCustomizedPersistence(sourceTableReplacements);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Loads at most 1000 Teams audit rows whose OperationId is one of the three listed codes.
        /// For each row it reads the Role of the first entry in the T_Members JSON array into
        /// RoleChangedTo. For example, [{"Role":1}] gives 1. Every fetched row is then written back
        /// in one bulk call, and the end event records how many there were.
        /// </summary>
        private static bool UpdateTeamsMemberRole()
        {
            Log.Info("Updating Teams Member Role Type...");
            Tracker.UpdateAppEvent(patchId + "-UpdateTeamsMemberRole", "Start");
            var memberJoinRestrictions = NHibernate.Criterion.Restrictions.In("OperationId", new List<int>() { 25001, 25002, 25003 });
            var allMemberJoins = DBService.FetchDatabaseItems<MicrosoftTeams>(memberJoinRestrictions, top: 1000);
            var modifiedTeamsAudits = new List<MicrosoftTeams>();
            foreach (var allMemberJoin in allMemberJoins)
            {
                var members = allMemberJoin.T_Members.Trim().DeserializeFromJson<List<Dictionary<object, object>>>();
                allMemberJoin.RoleChangedTo = Convert.ToInt32(members[0]["Role"]);
                modifiedTeamsAudits.Add(allMemberJoin);
            }
            DBService.BulkInsertOrUpdate(modifiedTeamsAudits);
            Tracker.UpdateAppEvent(patchId + "-UpdateTeamsMemberRole", "End", modifiedTeamsAudits.Count());
            return true;
        }

        private static bool UpdateServiceAccountRole()
        {
            return true;
        }

        private static bool CreateRetentionConfigurations()
        {
            return true;
        }

        /// <summary>
        /// Runs only while the old office365_reports_filter table exists, so a second run does
        /// nothing. For each of the three tables, any table already holding the new name is dropped
        /// first, so the rename cannot collide. Data in those new-name tables is discarded in
        /// favour of the old tables.
        /// </summary>
        private static bool HandleCustomFilterTablesRename()
        {
            if (DBService.CheckTableExists("office365_reports_filter"))
            {
                Log.Info("Updating table - ReportsFilterMap");
                DBService.DropTable(ReportsFilterMap.tableName);
                DbPatchHelper.RenameTable("office365_reports_filter", ReportsFilterMap.tableName);

                Log.Info("Updating table - ReportsToFilterMap");
                DBService.DropTable(ReportsToFilterMap.tableName);
                DbPatchHelper.RenameTable("office365_reports_to_filter", ReportsToFilterMap.tableName);

                Log.Info("Updating table - ObjectClassToFilterMap");
                DBService.DropTable(ObjectClassToFilterMap.tableName);
                DbPatchHelper.RenameTable("office365_object_class_to_filter", ObjectClassToFilterMap.tableName);
            }
            return true;
        }

        /// <summary>
        /// The drop-then-rename of the scheduler table happens only while the old table exists.
        /// ScheduleReportOrganizer.Initialize runs in every case, so it starts against the new
        /// table name.
        /// </summary>
        private static bool HandleSchedulerTableNameChange()
        {
            if (DBService.CheckTableExists("office365_scheduled_report_info"))
            {
                Log.Info("Updating table - ScheduledReportInfo");
                DBService.DropTable("productcore_scheduled_report_info");
                DbPatchHelper.RenameTable("office365_scheduled_report_info", "productcore_scheduled_report_info");
            }

            ScheduleReportOrganizer.Initialize();
            return true;
        }

        public static bool UpdateServiceApp()
        {
            ServiceAppManagement.GetZalmevanServiceApplicationManagement(1).UpdateKeyOrSecret(true, true);
            ServiceAppManagement.GetZalmevanServiceApplicationManagement(1).UpdateKeyOrSecret(true, true);
            return true;
        }

        /// <summary>
        /// Clears the cached profiled attributes, with the Default config type, for the listed
        /// report ids. The ids are sent in four groups, and a failure in any group skips the groups
        /// after it. A failure is recorded as an "-Err" app event and gives false.
        /// </summary>
        private static bool UpdateReportColumns()
        {
            try
            {
                Log.Info("Cleaning up updated reports...");
                ProfiledReportAttributesCache.Clear(new List<int> {
                    10001,
                    10002,
                    10003,
                    10005,
                    10007,
                    10009,
                    10689
                }, ProfiledAttributesConfigTypes.Default);
                ProfiledReportAttributesCache.Clear(new List<int> {
                    24101 ,
                    24102 ,
                    24103 ,
                    24104 
                }, ProfiledAttributesConfigTypes.Default);
                ProfiledReportAttributesCache.Clear(new List<int> { 24201 }, ProfiledAttributesConfigTypes.Default);
                ProfiledReportAttributesCache.Clear(new List<int> { 81009 }, ProfiledAttributesConfigTypes.Default);
            }
            catch (Exception ex)
            {
                Tracker.UpdateAppEvent(patchId + "-UpdateReportColumns-Err", ex.Message);
                Log.Exception(ex);
                return false;
            }

            return true;
        }



        /// <summary>
        /// Empties SubscriptionToUser and rebuilds it from the licensed users of tenant 1, at most
        /// 1000 of them. Each user's assignedLicenses JSON is read as a list of objects, and each
        /// skuId becomes a Guid. So a user with two entries gets two rows. Users whose license JSON
        /// is null are skipped.
        /// </summary>
        private static bool PatchSubscriptionToUser()
        {
            try
            {
                Log.Info("Performing 'Users By Subscription' Cleanup...");
                // All old rows are deleted first, so the inserts below cannot duplicate earlier
                // mappings.
                DBService.DeleteTableData(typeof(SubscriptionToUser));

                var filterCriterion = NHibernate.Criterion.Restrictions.And(
                    NHibernate.Criterion.Restrictions.Eq("tenantId", 1),
                    NHibernate.Criterion.Restrictions.Eq("isLicensed", true)
                );
                var users = DBService.FetchDatabaseItems<User>(filterCriterion, top: 1000);


                foreach (var user in users)
                {
                    Log.Enabled("Processing " + user.displayName + "...");
                    var assignedLicenses = user.assignedLicenses?.DeserializeFromJson<List<Dictionary<string, object>>>();
                    var subsIds = assignedLicenses?.Select(item => new Guid(item["skuId"].ToString())).ToList();
                    Log.Enabled(user.assignedLicenses + " :: " + subsIds.ToJsonString(false));
                    if (subsIds == null)
                    {
                        Log.Enabled("Null value found for '" + user.displayName + "' : " + user.assignedLicenses);
                        continue;
                    }

                    foreach (var sub in subsIds)
                    {
                        var obj = new SubscriptionToUser(1, user.objectId, sub);
                        DBService.Insert(obj);
                    }
                }
            }
            catch (Exception ex)
            {
                Tracker.UpdateAppEvent(patchId + "-PatchSubscriptionToUserErr", ex.Message);
                Log.Exception(ex);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Inserts the empty subscription info row before VerifyFreeSpace(true) runs, so the
        /// free-space check has a record to log against.
        /// </summary>
        private static bool MakeFirstDriveConsumptionLog()
        {
            DiskWatcher.InsertEmptyProductSubscriptionInfo();
            DiskWatcher.VerifyFreeSpace(true);
            return true;
        }
        /// <summary>
        /// Edits postgresql.conf in the data directory by plain text replacement, so a line not
        /// written exactly as shown is left unchanged. With hourly rotation (60 minutes) and
        /// truncation on, names like postgresql_server-1400.log come back each day, and their files
        /// are overwritten rather than growing. Any exception is logged and gives false.
        /// </summary>
        private static bool UpdatePgSqlConfForLogging()
        {
            try
            {
                Log.Info("Updating PgSql Conf...");
                var configFilePath = PgsqlManager.dbDataDirectory + "\\postgresql.conf";
                var content = File.ReadAllText(configFilePath);
                content = content.Replace("#log_truncate_on_rotation = off", "log_truncate_on_rotation = on");
                content = content.Replace("log_filename = 'postgresql_server-%a.log'", "log_filename = 'postgresql_server-%H%M.log'");
                content = content.Replace("log_rotation_age = 1d", "log_rotation_age = 60");

                File.WriteAllText(configFilePath, content);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return false;
        }
    }
}
