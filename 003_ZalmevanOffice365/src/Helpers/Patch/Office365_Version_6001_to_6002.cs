/*
 * Runs the one-time upgrade steps of the Office 365 plugin in two phases, handing each step by
 * name to a shared BatchExecutionTracker. DoPreLoadPatch removes the metadata rows of two views.
 * DoPatch recomputes statistics, migrates attribute definitions, starts a background purge of
 * version rows and reuses the schedule-report recompute from the 6000-to-6001 patch. Both phases
 * do nothing when the tracker reports no pending task. Only DoPatch calls Done on the tracker and
 * records the tracker's JSON form as an app event, which closes the batch.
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
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Linq;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using System.Collections.Concurrent;
using System.Data.SqlTypes;
using System.Security.Policy;
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Helpers.Patch;
using Zalmevan.ProductCore.Essentials.Tracking;
using System.Threading.Tasks;
using Zalmevan.Office365.Azure.AzureApplicationInstance;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;
using Zalmevan.ProductCore.Essentials.MigrationHandler;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Office365_Version_6001_to_6002
    {
        /// <summary>
        /// Shared by both phases. It is created once in the static constructor and keyed by
        /// patchId.
        /// </summary>
        private static BatchExecutionTracker _batchExecutionTracker;
        private static string patchId;

        static Office365_Version_6001_to_6002()
        {
            // The id comes from the running product version and the plugin name, not from the
            // numbers in the class name. For product version V and plugin name N it reads
            // Patch-V-N, so every patch class built this way gets the same id in a given run.
            patchId = "Patch-" + InstallationConfig.productVersion + "-" + Plugin.Office365.name;
            _batchExecutionTracker = new BatchExecutionTracker(patchId);
        }

        /// <summary>
        /// Only delegates to the tracker. It touches no table itself.
        /// </summary>
        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }

        public static void DoPreLoadPatch()
        {
            // When the tracker reports no pending task, neither step is called.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    // An exception escaping Execute stops the remaining steps of this phase. It is
                    // logged and startup goes on.
                    Log.Info("PreLoad Patching...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);
                    _batchExecutionTracker.Execute("RemoveItemFromTable", RemoveItemFromTable);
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
                    // The inner catch logs a failure that escapes Execute and skips the later
                    // steps. The outer finally still closes the batch.
                    try
                    {
                        Log.Info("Patching...");

                        PluginStateController.UpdateLoadProgress("Performing Patch...");

                        _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);
                        _batchExecutionTracker.Execute("RecomputeStats", RecomputeStats);
                        // Unlike the other steps, this one passes a third argument, 5, to Execute.
                        _batchExecutionTracker.Execute("MigrateAttributesForExcelBasedDPM", MigrateAttributesForExcelBasedDPM, 5);
                        _batchExecutionTracker.Execute("ClearSpodVersionData", ClearSpodVersionData);
                        // Reuses the step method of the 6000-to-6001 patch class, under the same
                        // step name.
                        _batchExecutionTracker.Execute("ReComputeScheduleReports", Office365_Version_6000_to_6001.ReComputeScheduleReports);
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                    }
                }
                finally
                {
                    // Runs whether the steps succeeded, threw or were only partly done. The
                    // tracker is always closed and its serialized state is sent as an app event
                    // keyed by product version.
                    _batchExecutionTracker.Done();
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }
        /// <summary>
        /// Recomputes stats for every tenant scope and each of four stat models, tenant by tenant.
        /// With 3 tenant scopes that makes 12 ComputeStats calls. The first exception stops the
        /// remaining calls and returns false, so true means every call finished.
        /// </summary>
        public static bool RecomputeStats()
        {
            try
            {
                List<string> persistentModels = new List<string>
                {
                    "DynamicallyCreatedClasses.ChannelSettingsStats",
                    "DynamicallyCreatedClasses.AADDeviceStats",
                    "DynamicallyCreatedClasses.AADAdminStats",
                    "DynamicallyCreatedClasses.MsolUserStats"
                };

                foreach (int scopeId in ScopeInfoCache<TenantInfo>.GetAllScopeIds())
                {
                    foreach (string persistentModel in persistentModels)
                    {
                        StatsComputationFinal.ComputeStats(scopeId, persistentModel, true);
                    }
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
        /// Deletes the DynamicTableMetaDataInfo rows of two view models, one after the other. If
        /// the first delete throws, the second is not attempted, and the exception is logged as
        /// JSON before returning false.
        /// </summary>
        public static bool RemoveItemFromTable()
        {
            try
            {
                DBService.DeleteDatabaseItems<DynamicTableMetaDataInfo>(Restrictions.Eq("persistentModel",
                    "DynamicallyCreatedClasses.DistributionListsView"));
                Log.Info("Deleted the Distribution Lists View item");

                DBService.DeleteDatabaseItems<DynamicTableMetaDataInfo>(Restrictions.Eq("persistentModel",
                    "DynamicallyCreatedClasses.MailSecurityGroupsView"));
                Log.Info("Deleted the Mail Security Groups View item");

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToJsonString());
                return false;
            }
            
        }
        /// <summary>
        /// Queues the purge with Task.Run and returns true at once, so the tracker records this
        /// step as done before the deletes run, whatever their outcome. The background task owns
        /// its session and transaction. Any error there is rolled back and logged, not reported to
        /// the caller.
        /// </summary>
        public static bool ClearSpodVersionData()
        {
            Task.Run(() =>
            {
                using (var session = DBService.GetSession())
                {
                    using (var transaction = session.BeginTransaction())
                    {
                        try
                        {
                            // Targets version rows by the site ids of SharePoint entities whose
                            // consumed_tokens is 12. The next query does the same for OneDrive
                            // entities with 18.
                            string sharepointDriveItemVersionMapTableName = $"DELETE FROM {DriveItemVersionMap.tableName} where site_id_pk IN (SELECT site_id FROM {SharepointEntityMap.tableName} WHERE consumed_tokens = 12)";
                            string onedriveDriveItemVersionMapTableName = $"DELETE FROM {DriveItemVersionMap.tableName} where site_id_pk IN (SELECT site_id FROM {OneDriveEntityMap.tableName} WHERE consumed_tokens = 18)";

                            var query1 = (session.CreateSQLQuery(sharepointDriveItemVersionMapTableName)).SetTimeout(0);
                            var query2 = (session.CreateSQLQuery(onedriveDriveItemVersionMapTableName)).SetTimeout(0);


                            // Both deletes share one transaction, so if the second throws, the
                            // rollback also undoes the first.
                            int queryResult1 = query1.ExecuteUpdate();
                            int queryResult2 = query2.ExecuteUpdate();

                            transaction.Commit();
                            Log.Info("Spod version data cleared successfully");
                        }
                        catch (Exception ex)
                        {
                            transaction.Rollback();
                            Log.Exception(ex, "Error while deleting spod version data");
                        }

                    }
                }
            });

            

            return true;
        }

        /// <summary>
        /// Placeholder step that always succeeds. Both phases register it.
        /// </summary>
        public static bool SamplePatchFunction()
        {
            return true;
        }
        /// <summary>
        /// Initialize runs before the migrater is built, and the four migrations run in this order.
        /// The result is the migrater's MigrationDone flag, so the step can report false without an
        /// exception. An exception is logged and also yields false.
        /// </summary>
        public static bool MigrateAttributesForExcelBasedDPM()
        {
            try
            {
                Log.Info("Patch - Migration  Starting");
                PatchHandlerForMigration.Initialize();

                AttributeMigrater attributeMigrater = new AttributeMigrater(true);
                attributeMigrater.MigrateProductViews();
                attributeMigrater.MigrateScheduleReports();
                attributeMigrater.MigrateAlerts();
                attributeMigrater.MigrateUserCustomizedProfiledReportAttributes();
                Log.Info("Patch - Migration  Completed");

                return attributeMigrater.MigrationDone;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }
    }
}
