/*
 * Runs the one-time data and schema migrations for the Essentials plugin between two product
 * versions, with each step a static method that returns true on success. DoPreLoadPatch and
 * DoPatch hand named steps to a shared BatchExecutionTracker, which is keyed by a patch id built
 * from the product version and plugin name. Each pass enters its step list only when that tracker
 * reports pending work. Steps reach the database through DBService sessions, raw SQL and
 * DbPatchHelper, and also touch config files on disk and cached report attributes. DoPatch closes
 * the batch by marking the tracker done and recording its serialized state as an app event; the
 * delegation and notification methods follow the same bool-returning, exception-logging pattern
 * but are not invoked from either pass here.
 */
using Log = Zalmevan.Common.Utils.Log;
using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static Npgsql.PostgresTypes.PostgresCompositeType;
using static NPOI.HSSF.Util.HSSFColor;
using static System.Net.Mime.MediaTypeNames;
using Zalmevan.ProductCore.Essentials.Maintenance;
using Zalmevan.Common.Extensions;
using NHibernate.Criterion;
using NHibernate.Linq;
using NPOI.SS.Formula.Functions;
using NHibernate.Hql.Ast;
using NHibernate.Exceptions;
using Npgsql;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Configurations;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using MathNet.Numerics;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using System.Security.Cryptography;
using Quartz;
using Zalmevan.ProductCore.Essentials.Alerting;
using Quartz.Impl;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.DataBase.Pgsql.Backup;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationsCache;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using NHibernate;
using Microsoft.Graph;
using Org.BouncyCastle.Utilities;
using System.Threading.Tasks;

using static Zalmevan.ProductCore.Essentials.Delegation.DelegationsCache.DelegationCacheByRoles;
using static Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence.ManagementProfileDetail;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Dependency;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.TeamsBot.Notify;
using Zalmevan.ProductCore.Essentials.EmailHandler.Notify;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Data;

namespace Zalmevan.ProductCore.Helpers.Patch
{
    /// <summary>
    /// Holds only static members; all shared state lives in the two static fields set by the static
    /// constructor.
    /// </summary>
    public class Essentials_Version_6000_to_6001
    {

        /// <summary>
        /// Shared by both patch passes: it decides whether any step is still pending, and it is
        /// what Execute, NoPatch and Done act on.
        /// </summary>
        private static BatchExecutionTracker _batchExecutionTracker;

        /// <summary>
        /// Used both as the tracker key and as the prefix of the error event written by
        /// UpdateReportColumns.
        /// </summary>
        private static string patchId ;

        /// <summary>
        /// Runs once before the first use of the class, so patchId and the tracker exist before any
        /// pass method is called. Example: product version V and plugin name P give the id
        /// "Patch-V-P".
        /// </summary>
        static Essentials_Version_6000_to_6001()
        {
            patchId = "Patch-" + InstallationConfig.productVersion + "-" + Plugin.Essentials.name;
            // The target-typed new builds the tracker with patchId as its key, so its pending-task
            // state is separate for each product version and plugin.
            _batchExecutionTracker = new(patchId);
        }

        /// <summary>
        /// Forwards to the tracker for runs where no patch work applies; it calls none of the step
        /// methods.
        /// </summary>
        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }

        /// <summary>
        /// Pre-load pass: clears cached report columns, renames constraints and, outside
        /// development builds, deletes stale config files.
        /// </summary>
        public static void DoPreLoadPatch()
        {

            // Skips the whole pre-load step list when the tracker reports nothing pending.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
               
                // A single try wraps every step, so an exception escaping Execute stops the
                // remaining steps of this pass; it is logged with the extra flag set and not
                // rethrown.
                try
                {
                    Log.Info("PreLoad Patching...");
                    // Each Execute call pairs a step name with its delegate; the name is the
                    // identity the tracker records the step under.
                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);
                    _batchExecutionTracker.Execute("UpdateReportColumns", UpdateReportColumns);
                    // RenameFK is the only step registered with an extra argument, 10.
                    _batchExecutionTracker.Execute("RenameFK", RenameFK, 10);
                    // Config file cleanup is skipped on development builds, so local config trees
                    // keep all their .ads and .adj files.
                    if(!ExcelUtil.isDevBuild)
                        _batchExecutionTracker.Execute("DeletePrevVersionConfigFiles", DeletePrevVersionConfigFiles);
                }
                catch (Exception e)
                {
                    // Unlike DoPatch, this pass has no finally block and never calls Done on the
                    // tracker.
                    Log.Exception(e, " ", true);

                }
            }

        }
        /// <summary>
        /// Main patch pass: runs the database steps in a fixed order under the same tracker, then
        /// always closes the batch.
        /// </summary>
        public static void DoPatch()
        {

            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("Patching...");
                    // Updates the plugin load progress text before any step runs.
                    PluginStateController.UpdateLoadProgress("Performing Patch...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);
                    // DeleteChangeTrackHistoryData hands its table deletes to a background task
                    // and returns at once, so the steps after it run concurrently with those
                    // deletes.
                    _batchExecutionTracker.Execute("DeleteChangeTrackHistoryData", DeleteChangeTrackHistoryData);
                    _batchExecutionTracker.Execute("UpdateBackupStatsBuildVersion", UpdateBackupStatsBuildVersion);
                    _batchExecutionTracker.Execute("UpdateDependencyInfoTable", UpdateDependencyInfoTable);
                    _batchExecutionTracker.Execute("DeleteProductDriveConsumptionsDuplicateEntries", DeleteProductDriveConsumptionsDuplicateEntries);

                }
                catch (Exception e)
                {
                    // The exception is logged and the remaining steps are skipped, but the finally
                    // block still closes the batch.
                    Log.Exception(e);

                }
                finally
                {
                    // Runs on success and on failure alike, marking the batch done before its
                    // state is serialized.
                    _batchExecutionTracker.Done();
                    // Stores the tracker as serialized by Newtonsoft.Json under the event name
                    // "<productVersion>-UpdateStatus-Batch".
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", Newtonsoft.Json.JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }


        #region Patching

        /// <summary>
        /// Renames foreign-key constraints on the O365Audit tables to fixed short names, one ALTER
        /// statement at a time over a single session. It returns false only when a statement throws
        /// something other than GenericADOException, or when work outside the loop fails.
        /// </summary>
        public static bool RenameFK()
        {
            Log.Info("Rename the FK is proceed now");
            bool result = true;
            try
            {
                string[] sqlStatements = new string[]
                {
                    "alter table O365Audit_azure_active_directory rename constraint FKD456D071728C0C16 to FK_F4D2A323",
                    "alter table O365Audit_azure_active_directory_account_logon rename constraint FKF7827E99728C0C16 to FK_925B2445;",
                    "alter table O365Audit_azure_active_directory_sts_logon rename constraint FKFA89CCF4728C0C16 to FK_E75A2ABB;",
                    "alter table O365Audit_compliance_dlp_exchange rename constraint FKA78829E7728C0C16 to FK_363269E2;",
                    "alter table O365Audit_compliance_dlp_share_point rename constraint FKF63B6B64728C0C16 to FK_B03F629B;",
                    "alter table O365Audit_data_center_security_cmdlet rename constraint FKFA75D5E6728C0C16 to FK_1251C49A;",
                    "alter table O365Audit_exchange_admin rename constraint FKD2B9C4DC728C0C16 to FK_B19596C0;",
                    "alter table O365Audit_exchange_mailbox rename constraint FKCBDA3989728C0C16 to FK_D1BF246C;",
                    "alter table O365Audit_exchange_item rename constraint FK2C270A7E4888819D to FK_F2881231;",
                    "alter table O365Audit_exchange_item_group rename constraint FK87B5F9E4888819D to FK_DFECC0C3;",
                    "alter table O365Audit_inbox_rule_changes rename constraint FK79906974728C0C16 to FK_C56B7188;",
                    "alter table O365Audit_microsoft_stream rename constraint FKCF41B038728C0C16 to FK_F7786E29;",
                    "alter table O365Audit_microsoft_teams rename constraint FK5F2AF6CE728C0C16 to FK_6C04A4F0;",
                    "alter table O365Audit_microsoft_teams_add_ons rename constraint FKB11F44A7728C0C16 to FK_46CC14E6;",
                    "alter table O365Audit_microsoft_teams_settings_operation rename constraint FK3A3E45BC728C0C16 to FK_CECC074B;",
                    "alter table O365Audit_power_bi_audit rename constraint FK686633BA728C0C16 to FK_B355861A;",
                    "alter table O365Audit_security_compliance_alerts rename constraint FK4ADAF3A3728C0C16 to FK_A331F175;",
                    "alter table O365Audit_security_compliance_center_eop_cmdlet rename constraint FK16400862728C0C16 to FK_49C93562;",
                    "alter table O365Audit_share_point rename constraint FKEE49D94B728C0C16 to FK_8033FBB;",
                    "alter table O365Audit_share_point_content_type_operation rename constraint FK3E585E0E728C0C16 to FK_6EEC0643;",
                    "alter table O365Audit_share_point_field_operation rename constraint FKB4D1FE14728C0C16 to FK_2159E668;",
                    "alter table O365Audit_share_point_file_operation rename constraint FK190ED4E2728C0C16 to FK_144B65B;",
                    "alter table O365Audit_sharepoint_list_operation rename constraint FK46B358BB728C0C16 to FK_AF0B2ACF;",
                    "alter table O365Audit_share_point_sharing_operation rename constraint FK585801D4728C0C16 to FK_BAED9F0C;"

                 };
                using ISession session = DBService.GetSession();
                // A failure on one statement is caught inside the loop, so the remaining tables
                // are still attempted.
                foreach (var sqlStatement in sqlStatements)
                {
                    try
                    {
                        // The affected-row count is not used; success of the ALTER is judged only
                        // by the absence of an exception.
                        int cnt = session.CreateSQLQuery(sqlStatement).ExecuteUpdate();
                    }
                    catch (GenericADOException ex)
                    {
                        //If issue occurred because of Automatic FK generation in the latest version, ignore and save the successful result
                        var npgsqlEx = ex.InnerException as PostgresException;
                        // 42710 == duplicate_object
                        if (npgsqlEx != null && npgsqlEx.SqlState == "42710")
                        {
                            // The target name already exists, so this table counts as done and
                            // result stays true.
                            Log.Warn($"Foreign-key constraint already exists; skipping SQL: {sqlStatement}");
                            continue;
                        }
                        // Any other database error wrapped in GenericADOException is logged as a
                        // warning and also leaves result true.
                        Log.Warn(ex.ToJsonString() + " Key not found");

                    }
                    catch (Exception e)
                    {
                        // Only exceptions that are not GenericADOException mark the step failed,
                        // and the loop still moves on to the next statement.
                        result = false;
                        Log.Exception(e, $"Failed executing SQL: {sqlStatement}");
                    }

                }
            }
            catch (Exception e)
            {
                // Reached for failures outside the per-statement handlers, such as obtaining or
                // disposing the session.
                result = false;
                Log.Exception(e);
            }
            return result;
        }


        /// <summary>
        /// Placeholder step that always succeeds; both passes register it under the same name.
        /// </summary>
        public static bool SamplePatchFunction()
        {

            return true;
        }


        /// <summary>
        /// Moves productcore_dependency_info off its item_id column. When that column is absent the
        /// method only logs and returns true, so a rerun after success changes nothing.
        /// </summary>
        public static bool UpdateDependencyInfoTable()
        {
            try
            {
                if (DbPatchHelper.CheckColumnExists("productcore_dependency_info", "item_id"))
                {
                    Log.Info("productcore_dependency_info,item_id exist");
                    // The primary key is rebuilt over the five remaining id columns before item_id
                    // is dropped, so the key no longer depends on item_id when the column goes.
                    if (DbPatchHelper.GetPrimaryKeyColumns("productcore_dependency_info").Contains("item_id"))
                    {
                        DbPatchHelper.UpdatePrimaryKey("productcore_dependency_info",new List<string>{ "workflow_id", "sub_task_id", "sequence_id", "sub_sequence_id", "execution_id" });
                    }
                    // The column is located through the DependencyInfo entity type rather than
                    // through the table name string.
                    DbPatchHelper.DropColumn(typeof(DependencyInfo),"item_id");
                }
                Log.Info($"Updated dependency columns table.");
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return false;
        }

        /// <summary>
        /// Sets the default value of the buildVersion column of the PgsqlBackupStat entity to
        /// InstallationConfig.patchSupported.
        /// </summary>
        public static bool UpdateBackupStatsBuildVersion()
        {
            try
            {
                DbPatchHelper.UpdateDefaultValueForColumn(typeof(PgsqlBackupStat),"buildVersion",InstallationConfig.patchSupported);
                Log.Info("Updated build version for existing backup stats.");
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return false;
        }

        /// <summary>
        /// Deletes version_id 1 rows from a fixed list of snapshot history tables on a background
        /// task, tracking each table as its own task.
        /// </summary>
        public static bool DeleteChangeTrackHistoryData()
        {
            try
            {
                // A separate tracker keyed "DeleteSnapshotHistory" records each table's delete,
                // independent of the patch-wide tracker.
                BatchExecutionTracker batchExecution = new("DeleteSnapshotHistory");

                // With no pending table deletes, the step reports success without starting any
                // work.
                if (!batchExecution.HasAnyPendingTask())
                {
                    return true;
                }

                // The task is not awaited, so exceptions thrown inside it never reach the catch
                // below; each table's work catches its own exceptions instead.
                Task.Run(() =>
                {
                    List<string> tableNames = new List<string>
                    {
                        "dc_ad_oulist_attributesnapshothistory",
                        "dc_ad_users_attributesnapshothistory",
                        "dc_ad_computers_attributesnapshothistory",
                        "dc_ad_contact_attributesnapshothistory",
                        "dc_ad_group_attributesnapshothistory",
                        "dc_azuread_aaddevices_attributesnapshothistory",
                        "dc_azuread_azureapp_attributesnapshothistory",
                        "dc_azuread_domain_attributesnapshothistory",
                        "dc_azuread_group_attributesnapshothistory",
                        "dc_azuread_serviceapp_attributesnapshothistory",
                        "dc_azuread_spapproles_attributesnapshothistory",
                        "dc_azuread_subscribedsku_attributesnapshothistory",
                        "dc_azuread_user_attributesnapshothistory",
                        "dc_azuread_usermfa_attributesnapshothistory",
                        "dc_exo_casmailbox_attributesnapshothistory",
                        "dc_exo_mailbox_attributesnapshothistory",
                        "dc_exo_mailtraffic_attributesnapshothistory",
                        "dc_exo_mobiledevice_attributesnapshothistory",
                        "dc_exo_spoofmailreport_attributesnapshothistory",
                        "dc_spo_spolist_attributesnapshothistory",
                        "dc_spo_sposite_attributesnapshothistory",
                        "dc_spo_spositegroup_attributesnapshothistory",
                        "dc_spo_spoweb_attributesnapshothistory",
                        "dc_teams_channelmembers_attributesnapshothistory",
                        "dc_teams_teams_attributesnapshothistory",
                        "dc_teams_teamschannels_attributesnapshothistory"
                    };
                    using ISession session = DBService.GetSession();
                    // One session is opened for the background task and reused for every table; it
                    // is disposed when the task finishes.
                    foreach (string tableName in tableNames)
                    {
                        // Example: table dc_ad_users_attributesnapshothistory is tracked under the
                        // id DeleteHistoryData-dc_ad_users_attributesnapshothistory.
                        var Id = "DeleteHistoryData-" + tableName;
                        batchExecution.Execute(Id, () =>
                        {
                            try
                            {
                                // Each table gets its own transaction, so a failed delete rolls
                                // back only that table while earlier commits stand.
                                using (var transaction = session.BeginTransaction())
                                {
                                    Log.Info("Deleting the history data for the table : " + tableName + " ......");

                                    // Table names come from the fixed list above and are
                                    // concatenated into the SQL; only rows whose version_id is 1
                                    // are removed.
                                    String query = "DELETE FROM " + tableName + " WHERE version_id = 1;";
                                    session.CreateSQLQuery(query).ExecuteUpdate();
                                    transaction.Commit();
                                    Log.Info("Deleted the history data for the table : " + tableName);
                                }
                                return true;
                            }
                            catch (Exception e)
                            {
                                Log.Exception(e);
                            }
                            return false;
                        }); 
                    }
                    // Marks this inner batch done, with false as its argument, once every table
                    // has been attempted.
                    batchExecution.Done(false);
                });
            }
            catch (Exception e)
            {
                Log.Exception(e);
                

            }
            // Returns false both after starting the background work and after an exception; only
            // the nothing-pending case returns true.
            return false;
        }

        /// <summary>
        /// Clears cached profiled attributes for fixed sets of report and view ids, grouped by
        /// configuration type; some calls pass true as a third argument. The calls run in order,
        /// and the first exception stops the rest.
        /// </summary>
        public static bool UpdateReportColumns()
        {
            try
            {
                Log.Info("Cleaning up updated reports...");
                ProfiledReportAttributesCache.Clear(new List<int> { 0 }, ProfiledAttributesConfigTypes.Report, true);
                ProfiledReportAttributesCache.Clear(new List<int> { 11208 }, ProfiledAttributesConfigTypes.Report);
                ProfiledReportAttributesCache.Clear(new List<int> { 447, 448 }, ProfiledAttributesConfigTypes.View);
                ProfiledReportAttributesCache.Clear(new List<int> { 10002 }, ProfiledAttributesConfigTypes.Report);
                ProfiledReportAttributesCache.Clear(new List<int> { 10641, 10642, 10643, 10644, 10645 }, ProfiledAttributesConfigTypes.Report);
                ProfiledReportAttributesCache.Clear(new List<int> { 10646, 10647, 10649, 10650 }, ProfiledAttributesConfigTypes.Report);
                ProfiledReportAttributesCache.Clear(new List<int> { 90087 }, ProfiledAttributesConfigTypes.Report);
                ProfiledReportAttributesCache.Clear(new List<int> { 11768, 11769 }, ProfiledAttributesConfigTypes.Report);
                ProfiledReportAttributesCache.Clear(new List<int> { 20421 }, ProfiledAttributesConfigTypes.Report, true);
                ProfiledReportAttributesCache.Clear(new List<int> { 1031, 621, 714 }, ProfiledAttributesConfigTypes.Report);
                ProfiledReportAttributesCache.Clear(new List<int> { 62401, 62405, 62521, 62522, 62523, 62414, 62415, 62413, 62125, 62126, 62127, 62411, 62412, 62417, 62461, 62462, 62463 }, ProfiledAttributesConfigTypes.Report);
                ProfiledReportAttributesCache.Clear(new List<int> { 208, 196, 44, 45, 46, 47, 48, 49, 50, 51, 52, 53, 54, 55, 56, 57, 58, 211, 212, 213, 214, 215, 216 }, ProfiledAttributesConfigTypes.View);
                ProfiledReportAttributesCache.Clear(new List<int> { 24605, 24607, 29812 }, ProfiledAttributesConfigTypes.Report);
                ProfiledReportAttributesCache.Clear(new List<int> { 34194, 34038, 32225, 34026, 32203, 34472, 32413, 34473, 32414, 34474, 32415, 70081, 30103, 32143, 23045, 23056, 22631, 30671, 32028, 32205, 30976, 22031, 30978, 27777, 28888, 34130, 32234 }, ProfiledAttributesConfigTypes.Report);

                ProfiledReportAttributesCache.Clear(new List<int> { 11892 }, ProfiledAttributesConfigTypes.Report);
                ProfiledReportAttributesCache.Clear(new List<int> { 377, 378, 379 }, ProfiledAttributesConfigTypes.View);
                ProfiledReportAttributesCache.Clear(new List<int> { 34089, 34090, 34087, 34088, 34107, 34108, 34125, 34126, 34127, 34128, 34129, 34130, 34132, 34133, 34134, 34135, 34136, 34137, 34465, 34124, 34040 }, ProfiledAttributesConfigTypes.Report);
                ProfiledReportAttributesCache.Clear(new List<int> { 5900000 }, ProfiledAttributesConfigTypes.Report,true);
                ProfiledReportAttributesCache.Clear(new List<int> { 5000170 }, ProfiledAttributesConfigTypes.Report, true);
                ProfiledReportAttributesCache.Clear(new List<int> { 5100315, 5100112, 5100245, 5100005, 5100017, 5100008, 5100002, 5100006, 5100102, 5100113, 5100146, 5100118, 5100000, 5100085, 5100142, 5100018, 5100092, 5100132, 5100125, 5100241 }, ProfiledAttributesConfigTypes.Report, true);
                ProfiledReportAttributesCache.Clear(new List<int> { 5100278 }, ProfiledAttributesConfigTypes.Report, true);

            }
            catch (Exception e)
            {
                // Besides logging, the message is recorded as an app event. Example: patchId
                // "Patch-V-P" gives the event name "Patch-V-P-UpdateReportColumns-Err".
                Tracker.UpdateAppEvent(patchId + "-UpdateReportColumns-Err", e.Message);
                Log.Exception(e);
                return false;

            }
            return true;
        }


        /// <summary>
        /// Converts the tenant delegation rows (delegation ids 1 and 50) of resource management
        /// profiles into a single handpicked-tenant filter row. Profiles whose rows all include and
        /// contain a category-0 row keep only that row, with item id 1001. Every other unconverted
        /// profile is rewritten to a picker row listing scope ids fetched under an impersonated
        /// context. Disabled tenants are enabled for that fetch, and the finally block disables
        /// them again.
        /// </summary>
        public static bool UpdateVirtualScopeTenantRuleToSimpleFilterRule()
        {
            #region initialization
            // Set once disabled tenants of that kind have been enabled, so later profiles with the
            // same delegation skip the lookup and the enable step.
            bool o365DefaultDelegationDisabled = false;

            bool adDefaultDelegationDisabled = false;

            // Ids of tenants this method enabled; the finally block uses them to restore the
            // disabled state, and they are filled only from the disabled-tenant queries.
            List<int> o365TenantIds = new List<int>();

            List<int> ADTenantIds = new List<int>();
             
             
            #endregion
            
            try
            {

                #region HandPick Filter conversion 
                // Selects non-default management profiles of the Resources module.
                var virtualTenantProfileInfoList =
                            DBService.FetchDatabaseItems<ManagementProfileInfo>()
                            .Where(x => x.profileType == (int)ConfigurationProfileType.ManagementProfile && x.moduleType == ModuleType.Resources && !x.isDefault );
                foreach (var virtualTenantProfileInfo in virtualTenantProfileInfoList)
                {
                    // Only rows of the profile's current version whose delegation id is 1 or 50
                    // are considered.
                    var temp = DBService.FetchDatabaseItems<ManagementProfileDetail>().Where(x => x.profileId == virtualTenantProfileInfo.profileId && x.version == virtualTenantProfileInfo.version && x.delegationId.EqualsAnyOf(1, 50)).ToList();
                    if (temp.Count == 0)
                    {
                        continue;
                    }
                    else
                    {
                        // A lone included row that is already in picker mode or has category 0
                        // needs no change.
                        if (temp.Count == 1 && temp.All(x => x.toInclude) && (temp.First().isPickerMode || temp.First().categoryId == 0))
                        {
                            //for already exist handpicked tenant
                            continue;
                        }
                        else if (temp.Any(x => x.categoryId == 0) && temp.All(x => x.toInclude))
                        {
                            //for existing all applied multi tenant profiles
                            var allOrVirtualTenantProfileDetail = temp.Where(x => x.categoryId == 0).First();
                            // All rows are removed and the category-0 row is inserted back with
                            // item id 1001, then the delegation cache for this profile is rebuilt.
                            DBService.BulkDelete(temp);
                            allOrVirtualTenantProfileDetail.itemId = 1001;
                            DBService.Insert(allOrVirtualTenantProfileDetail);
                            DelegationCacheByRoles.RecomputeCache(ConfigurationProfileType.ManagementProfile, virtualTenantProfileInfo.profileId);
                        }
                        else
                        {
                            // The delegation of the first row decides which tenant table is
                            // consulted; && binds tighter than ||, so each side pairs one
                            // delegation id with its own flag.
                            if (temp.First().delegationId == 1 && !o365DefaultDelegationDisabled || temp.First().delegationId == 50 && !adDefaultDelegationDisabled)
                            {
                                using ISession session = DBService.GetSession();
                                // Raw SQL reads the ids of the tenants of that kind that are
                                // currently disabled.
                                if (temp.First().delegationId == 1)
                                    o365TenantIds = session.CreateSQLQuery($"SELECT tenant_id FROM office365_tenant_info WHERE is_enabled = false").List<int>().ToList();
                                else
                                    ADTenantIds = session.CreateSQLQuery($"SELECT tenantid FROM ad_ad_tenant_info WHERE is_enabled = false").List<int>().ToList();

                                // Disabled tenants are enabled and their scheduled deletion is
                                // cleared before the scope fetch below, so that fetch runs while
                                // they are enabled.
                                if (temp.First().delegationId == 1 && o365TenantIds.Count > 0)
                                {
                                    Log.Info($"Disabled O365 Tenant {o365TenantIds.Count} : \"{o365TenantIds}\"");
                                    var result = session.CreateSQLQuery("update office365_tenant_info set is_enabled = true, is_delete_scheduled = false where tenant_id in (:tenantIds)")
                                    .SetParameterList("tenantIds", o365TenantIds)
                                    .ExecuteUpdate();
                                    Log.Info($"Enable Disabled O365 Tenant {result}  for VT Patch");
                                    // The flag is set only when some tenants were enabled, so a
                                    // profile that found none lets the next profile query again.
                                    o365DefaultDelegationDisabled = true;
                                }
                                if (temp.First().delegationId == 50 && ADTenantIds.Count > 0)
                                {
                                    Log.Info($"Disabled O365 Tenant {ADTenantIds.Count} : \"{ADTenantIds}\"");
                                    int effectedRows = session.CreateSQLQuery("update ad_ad_tenant_info set is_enabled = true, is_delete_scheduled = false where tenantid in (:tenantIds)")
                                    .SetParameterList("tenantIds", ADTenantIds)
                                    .ExecuteUpdate();
                                    Log.Info($"Enable Disabled AD Tenant {effectedRows} for VT Patch");
                                    adDefaultDelegationDisabled = true;
                                }
                            }
                            //replace with simple filter rule
                            var delegation = DelegationManager.MapById[temp.First().delegationId];
                            var dataSource = delegation.dataSource;
                            HashSet<int> itemsIds = new();
                            // Items are fetched inside the app delegation context and an
                            // impersonated context given the profile's existing rows, and only
                            // their ScopeId values are kept.
                            using (DelegationContext.App)
                            using (DelegationContext.ImpersonatedContext(0, temp, Essentials.Delegation.Impersonation.ImpersonationType.Logic))
                            {
                                var items = DBService.FetchDatabaseItemsForType(dataSource)?.OfType<IScope>().ToList();
                                itemsIds = items?.Select(x => x.ScopeId).ToHashSet();
                            }
                            // An empty result is replaced by the single id -1, so the new filter
                            // never holds an empty id list.
                            if (itemsIds.Count() == 0)
                                itemsIds.Add(-1);
                            // The first old row is reused as the new single row: all old rows are
                            // deleted, then it is saved again through ForceInsertOrUpdate.
                            var allOrVirtualTenantProfileDetail = temp.FirstOrDefault();
                            DBService.BulkDelete(temp);
                            allOrVirtualTenantProfileDetail.toInclude = true;
                            allOrVirtualTenantProfileDetail.name = "Handpicked Tenants";
                            allOrVirtualTenantProfileDetail.description = "Add description";
                            allOrVirtualTenantProfileDetail.categoryId = 1;
                            allOrVirtualTenantProfileDetail.itemId = 1001;
                            allOrVirtualTenantProfileDetail.isPickerMode = true;
                            // Template id and rule attribute id depend on the delegation: 1 gives
                            // template 20200 and rule id 810100, while 50 gives template 200200
                            // and rule id 208800.
                            allOrVirtualTenantProfileDetail.templateId = allOrVirtualTenantProfileDetail.delegationId == 1 ? 20200 : 200200;
                            // The filter is one rule with condition 11 whose value is the JSON
                            // form of the id set, and the rule list is itself serialized into the
                            // filter string. Example: ids {7, 9} under delegation 1 give a rule
                            // with id 810100 whose value holds 7 and 9.
                            allOrVirtualTenantProfileDetail.filter = new List<ReportRule> { new ReportRule { condition = 11, id = (allOrVirtualTenantProfileDetail.delegationId == 1 ? 810100 : 208800), value = itemsIds.ToJsonString(false) } }.ToJsonString(false);
                            DBService.ForceInsertOrUpdate(allOrVirtualTenantProfileDetail);
                            DelegationCacheByRoles.RecomputeCache(ConfigurationProfileType.ManagementProfile, virtualTenantProfileInfo.profileId);
                        }
                    }
                }
                #endregion
                return true;

            }
            catch (Exception e) 
            {
                Log.Exception(e);
                return false;
            }
            finally
            {
                #region disable the tenants that were enabled for the patch
                using ISession session = DBService.GetSession();
                // Runs even when conversion fails. A new session is opened because those opened in
                // the loop were disposed with their blocks; for the recorded ids it sets
                // is_enabled to false and is_delete_scheduled to true.
                if (o365TenantIds.Count > 0)
                {
                    Log.Info($"Disabled O365 Tenant {o365TenantIds.Count} : \"{o365TenantIds}\"");
                    int result = session.CreateSQLQuery("update office365_tenant_info set is_enabled = false, is_delete_scheduled = true where tenant_id in (:tenantIds)")
                    .SetParameterList("tenantIds", o365TenantIds)
                    .ExecuteUpdate();
                    Log.Info($"Disable Enabled O365 Tenant {result} for VT Patch");
                }
                if (ADTenantIds.Count > 0)
                {
                    Log.Info($"Disabled O365 Tenant {ADTenantIds.Count} : \"{ADTenantIds}\"");
                    int result = session.CreateSQLQuery("update ad_ad_tenant_info set is_enabled = false, is_delete_scheduled = true where tenantid in (:tenantIds)")
                    .SetParameterList("tenantIds", ADTenantIds)
                    .ExecuteUpdate();
                    Log.Info($"Disable Enabled AD Tenant {result} for VT Patch");
                } 
                #endregion
            }
        }

        /// <summary>
        /// For latest-version, non-default profiles of profile type 1 in module types 2 or 6, it
        /// first collapses version history so the latest version becomes version 1. Then, for
        /// profiles whose module type equals Reader combined with Manager, it replaces the workflow
        /// delegation rows (delegation 1001, template 2002) with one handpicked rule. The first
        /// exception stops the work and returns false.
        /// </summary>
        public static bool UpdateWorkFlowDelegationAdvancedRuleToSimpleRule()
        {
            try
            {
                #region Patch for default_templates
                ICriterion _profileMetaCriteria = new Conjunction()
                    .Add(Restrictions.Eq("profileType", 1))
                    .Add(Restrictions.Eq("isDefault", false))
                    .Add(Restrictions.Eq("isLatestVersion", true))
                    .Add(Restrictions.In("moduleType", new List<int>() { 2, 6 }));

                var ProfileInfoList = DBService.FetchDatabaseItems<ManagementProfileInfo>(_profileMetaCriteria);
                foreach (var ProfileInfo in ProfileInfoList)
                {
                    // Older versions of both info and detail rows are deleted before the latest is
                    // renumbered, so version 1 is free when the update assigns it.
                    if (ProfileInfo.version != 1)
                    {
                        ICriterion _cleanUpCriteria = new Conjunction()
                            .Add(Restrictions.Eq("profileType", 1))
                            .Add(Restrictions.Eq("profileId", ProfileInfo.profileId))
                            .Add(Restrictions.Lt("version", ProfileInfo.version));
                        DBService.DeleteDatabaseItems<ManagementProfileInfo>(_cleanUpCriteria);

                        // The same criteria are rebuilt for the detail rows.
                        _cleanUpCriteria = new Conjunction()
                                .Add(Restrictions.Eq("profileType", 1))
                                .Add(Restrictions.Eq("profileId", ProfileInfo.profileId))
                                .Add(Restrictions.Lt("version", ProfileInfo.version));
                        DBService.DeleteDatabaseItems<ManagementProfileDetail>(_cleanUpCriteria);
                        using ISession session = DBService.GetSession();
                        // HQL update built from entity and property names via typeof and nameof,
                        // with profile id and version interpolated as numbers. Example: profile 12
                        // at version 4 becomes version 1.
                        String query1 = $"update {typeof(ManagementProfileInfo).Name} set {nameof(ManagementProfileInfo.version)} =  1 where {nameof(ManagementProfileInfo.profileId)}={ProfileInfo.profileId} and {nameof(ManagementProfileInfo.version)} = {ProfileInfo.version} and {nameof(ManagementProfileInfo.profileType)}='1'";
                        var updateCountTemp = session.CreateQuery(query1);
                        var updateCount = updateCountTemp.ExecuteUpdate();
                        Log.Enabled($"Update Count:{updateCount}");

                        // Detail rows of the same profile and version are renumbered the same way,
                        // keeping them aligned with their info row.
                        query1 = $"update {typeof(ManagementProfileDetail).Name} set {nameof(ManagementProfileDetail.version)} =  1 where {nameof(ManagementProfileDetail.profileId)}={ProfileInfo.profileId} and {nameof(ManagementProfileDetail.version)} = {ProfileInfo.version} and {nameof(ManagementProfileDetail.profileType)}='1'";
                        updateCountTemp = session.CreateQuery(query1);
                        updateCount = updateCountTemp.ExecuteUpdate();
                        Log.Enabled($"Update Count:{updateCount}");
                    }




                    // The module type must equal the combined Reader and Manager flags exactly; a
                    // profile carrying only one of them is not converted.
                    if ((int)ProfileInfo.moduleType == ((int)ModuleType.Reader | (int)ModuleType.Manager))
                    {

                        // Rows are matched on profile id, delegation 1001, management profile type
                        // and template 2002.
                        List<ManagementProfileDetail> temp = DBService.FetchDatabaseItems<ManagementProfileDetail>().Where(
                            x => x.profileId == ProfileInfo.profileId &&
                                 x.delegationId == 1001 &&
                                 x.profileType == (int)ConfigurationProfileType.ManagementProfile &&
                                x.templateId == 2002).ToList();

                        // Profiles with no such rows, or with a single included picker row, are
                        // already in the target form.
                        if (temp.Count == 0 || (temp.Count == 1 && temp[0].isPickerMode && temp.All(x => x.toInclude)))
                            continue;
                        // The rule ids are the profileId values of non-user
                        // ConfigurationProfileDelegation rows whose id equals this profile's id.
                        var executionIds = DBService.FetchDatabaseItems<ConfigurationProfileDelegation>().Where(x => x.id == temp.First().profileId && !x.isUser).Select(x => x.profileId).ToList();

                        var UpdatingProfileDetail = temp.FirstOrDefault();
                        // Old rows are deleted, and the first one is saved back as the only row:
                        // an included picker rule with category 1 and template 2002.
                        DBService.BulkDelete(temp);
                        UpdatingProfileDetail.toInclude = true;
                        UpdatingProfileDetail.name = "Handpicked Items";
                        UpdatingProfileDetail.description = "Add description";
                        UpdatingProfileDetail.categoryId = 1;
                        UpdatingProfileDetail.isPickerMode = true;
                        UpdatingProfileDetail.templateId = 2002;

                        // One rule with condition 11 on attribute 807000 lists the collected ids;
                        // an empty list stays empty here, unlike the -1 substitution in the tenant
                        // conversion.
                        UpdatingProfileDetail.filter = new List<ReportRule> { new ReportRule { condition = 11, id = 807000, value = executionIds.ToJsonString(false) } }.ToJsonString(false);
                        DBService.ForceInsertOrUpdate(UpdatingProfileDetail);
                    }
                }

                #endregion
                return true;
            }
            catch(Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }



        /// <summary>
        /// Deletes every .ads and .adj file under the config root that the current core bindings do
        /// not map, then deletes the CoreBindings-6.0.0.0.adi file in the plugin config directory.
        /// </summary>
        public static bool DeletePrevVersionConfigFiles()
        {
            try
            {
                List<string> relativePaths = new();
                foreach (var config in ExcelUtil.coreBindings.guidMapper)
                {
                    // Each guidMapper entry maps a relative file path to a value whose text
                    // becomes the file name on disk. Example: key Reports\a.ads with value 5 gives
                    // <configRoot>\Reports\5.ads.
                    relativePaths.Add(Path.Combine(ProductFolder.configRoot, Path.GetDirectoryName(config.Key), config.Value.ToString() + Path.GetExtension(config.Key)));
                }
                string[] adsFiles = Directory.GetFiles(ProductFolder.configRoot, "*.ads", SearchOption.AllDirectories);
                foreach (var file in adsFiles)
                {
                    // List.Contains compares strings exactly and case-sensitively, so a file
                    // survives only if its Directory.GetFiles path matches a built path character
                    // for character.
                    if (!relativePaths.Contains(file))
                    {
                        File.Delete(file);
                    }
                }
                string[] adjFiles = Directory.GetFiles(ProductFolder.configRoot, "*.adj", SearchOption.AllDirectories);
                foreach (var file in adjFiles)
                {
                    if (!relativePaths.Contains(file))
                    {
                        File.Delete(file);
                    }
                }

                // File.Delete raises no error when this file is already gone, so a rerun does not
                // fail at this line.
                File.Delete(Plugin.Essentials.configDirectory + "\\CoreBindings-6.0.0.0.adi");

                Log.Info($"Previous version config files were removed successfully");
                return true;
            }
            catch(Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
        /// <summary>
        /// Keeps one drive consumption row per calendar day of collectedDate and deletes the
        /// others, then inserts again a row whose totalDriveSize is 0 if one was found.
        /// </summary>
        public static bool DeleteProductDriveConsumptionsDuplicateEntries()
        {
            try
            {
                string table = PersistentManager.NHibernatePersistentManager.GetTableName(typeof(ProductDriveConsumption));
                string groupColumn = "collectedDate";
                ProductDriveConsumption item = null;
                using (ISession session = DBService.GetSession())
                {
                    using (ITransaction transaction = session.BeginTransaction())
                    {
                        // A zero-size row, if any, is read read-only before the delete, so it can
                        // be inserted again after the delete commits.
                        item = session.QueryOver<ProductDriveConsumption>().Where(x => x.totalDriveSize == 0).ReadOnly().Take(1).SingleOrDefault();

                        // Delete duplicate rows
                        string query = $"DELETE FROM {table} T1 USING {table} T2 WHERE T1.ctid < T2.ctid  AND date(T1.{groupColumn}) = date(T2.{groupColumn})";
                        // ctid is PostgreSQL's physical row location, so the kept row is not
                        // chosen by any column value. Example: same-day rows at ctids (0,1), (0,2)
                        // and (0,5): the first two each have a later match and are deleted,
                        // leaving (0,5).
                        session.CreateSQLQuery(query).ExecuteUpdate();
                        transaction.Commit();
                        // The insert goes through DBService after the commit, outside this
                        // session's transaction.
                        if (item != null) DBService.Insert(item);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
        #endregion

        #region notification

        /// <summary>
        /// Turns off Teams and Email notification channels that are enabled but have no recipients,
        /// saves each changed Notify, and pushes the new notify settings to the scheduled reports
        /// and alert policies that use it.
        /// </summary>
        public static bool DisableNotifyIfRecipientsEmpty()
        {
            try
            {
                var notifies = DBService.FetchDatabaseItems<Notify>();

                // A null or empty fetch means nothing to do and counts as success.
                if (notifies == null || notifies.Count() == 0)
                {
                    Log.Info("No notifications found.");
                    return true;
                }

                foreach (var notify in notifies)
                {
                    bool IsNotifyModified = false;
                    // Both helpers run for every notify, so one pass can disable both channels.
                    if (DisableTeamsNotifyIfEmpty(notify)) IsNotifyModified = true;
                    if (DisableEmailNotifyIfEmpty(notify)) IsNotifyModified = true;

                    if (IsNotifyModified)
                    {
                        // Update returns the saved state, which is cast to NotifyBasicInfo and
                        // reused to refresh the dependent objects.
                        var notifyBasicInfo = (NotifyBasicInfo)notify.Update(notify);
                        if (!notifyBasicInfo.IsNotifySavedSuccessful)
                        {
                            Log.Error($"Failed to update IsEnabled property in notification. NotifyId: {notify.profileId}");
                            // On a failed save the dependents are left alone and the loop moves on
                            // to the next notify.
                            continue;
                        }

                        var usageData = ObjectUsageMonitoringDataProvider.GetUsedOnObjects(notify);
                        // Any usage-data key containing the type's full name, compared ignoring
                        // case, contributes its values, which are flattened and filtered to
                        // ScheduledReportInfo; alert policies are collected the same way.
                        var scheduledReportInfos = usageData.Where(d => d.Key.Contains(typeof(ScheduledReportInfo).FullName, StringComparison.OrdinalIgnoreCase)).SelectMany(d => d.Value.Values).SelectMany(v => v.OfType<ScheduledReportInfo>()).ToList();
                        var alertPolicies = usageData.Where(d => d.Key.Contains(typeof(AlertPolicy).FullName, StringComparison.OrdinalIgnoreCase)).SelectMany(d => d.Value.Values).SelectMany(v => v.OfType<AlertPolicy>()).ToList();

                        foreach (var scheduledReportInfo in scheduledReportInfos)
                        {
                            scheduledReportInfo.UpdateNotifyPropsUsingNotifyBasicInfo(notifyBasicInfo);
                            DBService.Update(scheduledReportInfo, true);
                        }
                        foreach (var alertPolicy in alertPolicies)
                        {
                            alertPolicy.UpdateNotifyPropsUsingNotifyBasicInfo(notifyBasicInfo);
                            DBService.Update(alertPolicy, true);
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error while updating IsEnabled property in notifications");
                return false;
            }
        }

        /// <summary>
        /// Returns true only when Teams settings exist, are enabled and have zero total recipients;
        /// it then changes the notify in memory but does not save it.
        /// </summary>
        private static bool DisableTeamsNotifyIfEmpty(Notify notify)
        {
            if (!notify.Notifies.TryGetValue(NotifyType.Teams, out object? teamsNotifyVal))
                return false;

            // The stored value is an untyped object, so it is converted by serializing it to JSON
            // and reading it back as TeamsNotifyInfo.
            TeamsNotifyInfo? teamsNotifyInfo = teamsNotifyVal.ToJsonString(false).DeserializeFromJson<TeamsNotifyInfo>();

            // Example: IsEnabled true with TotalRecipients 0 falls through and gets disabled,
            // while TotalRecipients 3 returns false and leaves the notify unchanged.
            if (teamsNotifyInfo is null or { IsEnabled: false } or { Recipients.TotalRecipients: > 0 })
                return false;

            teamsNotifyInfo!.IsEnabled = false;
            // The typed object replaces the untyped entry, and Teams is removed from SendNotifyOn.
            notify.Notifies[NotifyType.Teams] = teamsNotifyInfo;
            notify.SendNotifyOn.Remove(NotifyType.Teams);
            return true;
        }

        /// <summary>
        /// Applies the same check and changes as the Teams helper to the Email entry, converting it
        /// to EmailNotifyInfo.
        /// </summary>
        private static bool DisableEmailNotifyIfEmpty(Notify notify)
        {
            if (!notify.Notifies.TryGetValue(NotifyType.Email, out object? emailNotifyVal))
                return false;

            EmailNotifyInfo? emailNotifyInfo = emailNotifyVal.ToJsonString(false).DeserializeFromJson<EmailNotifyInfo>();

            if (emailNotifyInfo is null or { IsEnabled: false } or { Recipients.TotalRecipients: > 0 })
                return false;

            emailNotifyInfo!.IsEnabled = false;
            notify.Notifies[NotifyType.Email] = emailNotifyInfo;
            notify.SendNotifyOn.Remove(NotifyType.Email);
            return true;
        }

        #endregion
    }
}
