/*
 * Removes stored data for several features during the preload phase. This covers the metadata row
 * of a Teams private channel member view, a set of usage-report tables and their sync task rows,
 * and SharePoint list and site-group snapshot tables with their metadata, attribute and
 * update-rule rows. It also rebuilds a groups-details table whose primary key includes
 * partition_id. Each removal is a named step run in a fixed order through a BatchExecutionTracker
 * keyed by product version and plugin name, and each returns true only when it finished without an
 * exception. DoPatch runs only the shared placeholder step, then closes the batch and records the
 * tracker's JSON form as an app event.
 */
using Newtonsoft.Json;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Linq;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using System.Linq;
using System.Collections.Concurrent;
using Zalmevan.ProductCore.Helpers.Patch;
using System.Data.SqlTypes;
using System.Security.Policy;
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Office365.Azure.AzureApplicationInstance;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;
namespace Zalmevan.Office365.Helpers.Patch
{
    public class Office365_Version_6003_to_6004
    {
        private static BatchExecutionTracker _batchExecutionTracker;
        private static string patchId;

        /// <summary>
        /// Runs once before the class is first used. The id comes from the running product version,
        /// not from the numbers in the class name.
        /// </summary>
        static Office365_Version_6003_to_6004()
        {
            patchId = "Patch-" + InstallationConfig.productVersion + "-" + Plugin.Office365.name;
            _batchExecutionTracker = new BatchExecutionTracker(patchId);
        }

        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }

        public static void DoPreLoadPatch()
        {
            // With no pending task, none of the removal steps is called.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    // Steps run in this order. An exception escaping Execute skips the steps after
                    // it, is logged, and startup goes on.
                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction);
                    _batchExecutionTracker.Execute("ClearExcelBasedViewEntries", ClearExcelBasedViewEntries);
                    _batchExecutionTracker.Execute("DropSkypeUsageTables", DropSkypeUsageTables);
                    _batchExecutionTracker.Execute("DropChangeManagementTables", DropChangeManagementTables);
                    _batchExecutionTracker.Execute("RemoveDPMAndAttributes", RemoveDPMAndAttributes);
                    _batchExecutionTracker.Execute("RemovePuruleAndPuAttributesForCM", RemovePuruleAndPuAttributesForCM);
                    _batchExecutionTracker.Execute("DropTableforGroupdetails", DropTableforGroupdetails);
                }
                catch (Exception e)
                {
                    Log.Exception(e, " ");
                }
            }
        }
        public static void DoPatch()
        {
            // Only the placeholder step runs in this phase. The finally block still closes the
            // batch and records it as an app event.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    try
                    {
                        Log.Info("Patching...");

                        PluginStateController.UpdateLoadProgress("Performing Patch...");

                        _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction);
                        
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                    }
                }
                finally
                {
                    _batchExecutionTracker.Done();
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }


        /// <summary>
        /// Drops the eight snapshot tables, four per entity kind, one at a time. The first failing
        /// drop stops the loop, leaves the later tables in place and returns false.
        /// </summary>
        public static bool DropChangeManagementTables()
        {
            try
            {
                List<string> tableNames = new List<string>() {
                    "dc_spo_spolist_attributesnapshothistory",
                    "dc_spo_spolist_attributesnapshotsummary",
                    "dc_spo_spolist_objectsnapshothistory",
                    "dc_spo_spolist_objectsnapshotsummary",

                    "dc_spo_spositegroup_attributesnapshothistory",
                    "dc_spo_spositegroup_attributesnapshotsummary",
                    "dc_spo_spositegroup_objectsnapshothistory",
                    "dc_spo_spositegroup_objectsnapshotsummary"
                };
                foreach (string tableName in tableNames)
                {
                    DBService.DropTable(tableName);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }
        /// <summary>
        /// First deletes update rules whose destinationTableNameManual is one of the two
        /// attribute-history models, then table-attribute rows whose puRuleTableName matches the
        /// same names. If the first delete throws, the attribute rows are left and false is
        /// returned.
        /// </summary>
        public static bool RemovePuruleAndPuAttributesForCM()
        {
            try
            {
                var puRuleModelNames = new List<string>()
                {
                    "DynamicallyCreatedClasses.SPO_SpoSiteGroup_AttributeSnapshotHistory",
                    "DynamicallyCreatedClasses.SPO_SpoList_AttributeSnapshotHistory"
                };
                var criterion = Restrictions.In("destinationTableNameManual", puRuleModelNames);
                DBService.DeleteDatabaseItems<PuRule>(criterion);

                criterion = Restrictions.In("puRuleTableName", puRuleModelNames);
                DBService.DeleteDatabaseItems<PuRuleTableAttributes>(criterion);

                
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }
        /// <summary>
        /// Deletes the table metadata rows first and then the Attributes rows of the eight snapshot
        /// models. Both deletes match persistentModel against the same list.
        /// </summary>
        public static bool RemoveDPMAndAttributes()
        {
            try
            {
                var DPMModelNames = new List<string>()
                {
                    "DynamicallyCreatedClasses.SPO_SpoSiteGroup_AttributeSnapshotHistory",
                    "DynamicallyCreatedClasses.SPO_SpoSiteGroup_AttributeSnapshotSummary",
                    "DynamicallyCreatedClasses.SPO_SpoSiteGroup_ObjectSnapshotHistory",
                    "DynamicallyCreatedClasses.SPO_SpoSiteGroup_ObjectSnapshotSummary",
                    "DynamicallyCreatedClasses.SPO_SpoList_AttributeSnapshotHistory",
                    "DynamicallyCreatedClasses.SPO_SpoList_AttributeSnapshotSummary",
                    "DynamicallyCreatedClasses.SPO_SpoList_ObjectSnapshotHistory",
                    "DynamicallyCreatedClasses.SPO_SpoList_ObjectSnapshotSummary"
                };
                var criterion = Restrictions.In("persistentModel", DPMModelNames);
                DBService.DeleteDatabaseItems<DynamicTableMetaDataInfo>(criterion);

                criterion = Restrictions.In("persistentModel", DPMModelNames);
                DBService.DeleteDatabaseItems<Attributes>(criterion);

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }
        /// <summary>
        /// Rebuilds the groups-details table only when its current primary key includes
        /// partition_id, and otherwise does nothing and returns true. The new key is (tenant_id,
        /// id), so a later run finds no partition_id and leaves the table alone. Rows in the old
        /// table are not copied into the new one.
        /// </summary>
        public static bool DropTableforGroupdetails()
        {
            try
            {
                string groupsDetailstableName = PersistentManager.NHibernatePersistentManager.GetTableName(typeof(GroupsDetails));

                List<string> columnNames = DbPatchHelper.GetPrimaryKeyColumns(groupsDetailstableName);
                // List Contains is a case-sensitive match against the lower-case name. It finds
                // the column only if GetPrimaryKeyColumns returns the name in lower case.
                if (columnNames.Contains("partition_id".ToLower()))
                {
                    using (var session = DBService.GetSession())
                    {
                        string dropQuery = "DROP TABLE " + groupsDetailstableName;
                        session.CreateSQLQuery(dropQuery).ExecuteUpdate();

                        // The table is recreated without partition_id. The column types (int4,
                        // int8, uuid, bool, timestamp) use PostgreSQL syntax.
                        string createTableQuery = $@"
                                     CREATE TABLE office365_reports_groups_details (
                                     tenant_id int4 NOT NULL,
                                     id uuid NOT NULL,
                                     deleted_date_time timestamp NULL,
                                     created_date_time timestamp NULL,
                                     display_name varchar(255) NULL,
                                     is_assignable_to_role bool NULL,
                                     mail varchar(255) NULL,
                                     mail_enabled bool NULL,
                                     mail_nickname varchar(255) NULL,
                                     on_premises_domain_name varchar(255) NULL,
                                     on_premises_last_sync_date_time timestamp NULL,
                                     on_premises_net_bios_name varchar(255) NULL,
                                     on_premises_sam_account_name varchar(255) NULL,
                                     on_premises_security_identifier varchar(255) NULL,
                                     on_premises_sync_enabled bool NULL,
                                     preferred_data_location varchar(255) NULL,
                                     renewed_date_time timestamp NULL,
                                     security_enabled bool NULL,
                                     security_identifier varchar(255) NULL,
                                     visibility varchar(255) NULL,
                                     resource_behavior_options_flag int8 NULL,
                                     resource_provisioning_options_flag int8 NULL,
                                     group_types_flag int8 NULL,
                                     creation_options_flag int8 NULL,
                                     t_proxy_addresses text NULL,
                                     t_on_premises_provisioning_errors text NULL,
                                     PRIMARY KEY (tenant_id, id)
                                  );";
                         
                        session.CreateSQLQuery(createTableQuery).ExecuteUpdate();


                    }
                }
            } catch (Exception ex)
            {
                Log.Error(ex.ToJsonString());
                return false;
            }
            return true;
        }
        /// <summary>
        /// Drops twelve usage-report tables, then deletes TaskInfo rows whose taskType is
        /// 'SkypeSyncJob'. Because the task rows are deleted last, a failed drop leaves them in
        /// place and the step returns false.
        /// </summary>
        public static bool DropSkypeUsageTables()
        {
            try
            {
                List<string> tableNames = new List<string>()
                {
                    "o365_ur_skype_for_business_activity_counts",
                    "o365_ur_skype_for_business_activity_user_counts",
                    "o365_ur_skype_for_business_activity_user_detail",
                    "o365_ur_skype_for_business_device_usage_distribution_user_count",
                    "o365_ur_skype_for_business_device_usage_user_counts",
                    "o365_ur_skype_for_business_device_usage_user_detail",
                    "o365_ur_skype_for_business_organizer_activity_minute_counts",
                    "o365_ur_skype_for_business_organizer_activity_user_counts",
                    "o365_ur_skype_for_business_participant_activity_minute_counts",
                    "o365_ur_skype_for_business_participant_activity_user_counts",
                    "o365_ur_skype_for_business_peer_to_peer_activity_minute_counts",
                    "o365_ur_skype_for_business_peer_to_peer_activity_user_counts"
                };
                foreach (string tableName in tableNames)
                {
                    DBService.DropTable(tableName);
                }
                DBService.DeleteTableData(typeof(TaskInfo), "taskType = 'SkypeSyncJob'");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;   
        }
        /// <summary>
        /// Deletes the table metadata row of one view model. An exception is logged as JSON and
        /// yields false.
        /// </summary>
        public static bool ClearExcelBasedViewEntries()
        {
            try
            {
                DBService.DeleteDatabaseItems<DynamicTableMetaDataInfo>(Restrictions.In("persistentModel", new List<string>()
                    {
                        "DynamicallyCreatedClasses.TeamsPrivateChannelMemberView"
                    }));
                return true;
            } 
            catch (Exception ex)
            {
                Log.Error(ex.ToJsonString());
                return false;
            }
            
        }
    }
}
