using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.DataBase.Pgsql.Maintenance;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Helpers.Patch
{
    #region Patch for 6.0.0.2
    /// <summary>
    /// Patch to update essentials data of 6.0.0.2 to 6.0.0.3.
    /// </summary>
    public class Essentials_Version_6002_to_6003
    {
        /// <summary>
        /// Shared by both entry points, so every step is recorded under one patch id; DoPatch
        /// serializes it to JSON once it is done.
        /// </summary>
        private static BatchExecutionTracker _batchExecutionTracker = null;
        /// <summary>
        /// Made from the product version and the Essentials plugin name only, the same way as in
        /// the other version classes.
        /// </summary>
        private static string patchId;

        /// <summary>
        /// Runs before any static member is used, so the tracker exists before NoPatch,
        /// DoPreLoadPatch or DoPatch reads it.
        /// </summary>
        static Essentials_Version_6002_to_6003()//for static variables, this executes only once when the first static method is invoked
        {
            //Initializing Batch execution Tracker:
            patchId = "Patch-" + InstallationConfig.productVersion + "-" + AppEnvironment.Plugins.Plugin.Essentials.name;
            _batchExecutionTracker = new BatchExecutionTracker(patchId, true);
        }

        public static void NoPatch()
        {
            //Called from delegation helper when there is no patch!
            _batchExecutionTracker.NoPatch();
        }


        public static void DoPreLoadPatch()   // Executes before plugins loaded
        {
            // Skips every step and the log line when the tracker reports nothing pending.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);

                    // Steps run in this order inside one try block, so a step that throws stops
                    // the rest of the list and the exception is only logged.
                    _batchExecutionTracker.Execute("ClearEditionPacks", ClearEditionPacks);
                    _batchExecutionTracker.Execute("UpdateGeneratorForJobScheduleInfo", UpdateGeneratorForJobScheduleInfo);
                    _batchExecutionTracker.Execute("CreateDefaultDbMaintenanceConfig", CreateDefaultDbMaintenanceConfig);
                    // This step returns as soon as its background loop is started, so
                    // DropTablesOfViewBasedPersistentModels can run while retention dates are
                    // still being computed.
                    _batchExecutionTracker.Execute("UpdateMinDateForRetenionConfig", UpdateMinDateForRetenionConfig);
                    _batchExecutionTracker.Execute("DropTablesOfViewBasedPersistentModels", DropTablesOfViewBasedPersistentModels);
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
                    Log.Info("Patching...");

                    PluginStateController.UpdateLoadProgress("Performing Patch...");


                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);

                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                finally
                {
                    // Runs whether or not a step threw: the tracker is marked done and its
                    // serialized state is stored as an app event keyed by product version.
                    _batchExecutionTracker.Done(true);
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
                }


            }
        }

        /// <summary>
        /// A no-op step that always succeeds, run in both entry points under the same name.
        /// </summary>
        public static bool SamplePatchFunction()
        {
            return true;
        }

        /// <summary>
        /// Returns whatever PgsqlMaintenanceConfig.CreateDefaultConfig returns. There is no
        /// try/catch here, so an exception goes to the caller.
        /// </summary>
        public static bool CreateDefaultDbMaintenanceConfig() => PgsqlMaintenanceConfig.CreateDefaultConfig();
        
        public static bool UpdateMinDateForRetenionConfig()
        {
            try
            {
                // This is a time intensive query, kept on background thread
                var allRetentionConfigs = DataBase.Retention.RetentionConfig.GetConfigList();
                // Configs are fetched on the calling thread, so a failure while fetching them is
                // caught below. The returned true only means the loop was handed to Task.Run, and
                // exceptions thrown inside the task are not seen by this method's catch.
                Task.Run(() =>
                {
                    foreach (var retentionConfig in allRetentionConfigs)
                    {
                        DateTime? globalMin = null;

                        // TableNameVsColumns holds JSON that maps a table name to the date column
                        // checked in that table.
                        var tableNameVsColumns =
                        retentionConfig.TableNameVsColumns.DeserializeFromJson<Dictionary<string, string>>();
                        // Keeps the smallest non-null earliest date across all pairs. For example,
                        // tables giving day 10, null and day 4 leave globalMin at day 4.
                        foreach (var kvp in tableNameVsColumns)
                        {
                            var earliestDate = DataBase.Retention.RetentionHandler.GetEarliestDate(kvp.Key, kvp.Value);
                            if (earliestDate is not null)
                            {
                                if (globalMin is null || earliestDate.Value < globalMin.Value)
                                    globalMin = earliestDate;
                            }
                        }

                        // With an empty map, or with every table returning null, the config row is
                        // neither changed nor saved.
                        if (globalMin is not null)
                        {
                            retentionConfig.OldestRecordDate = globalMin.Value;
                            DBService.Update(retentionConfig);
                        }
                    }
                });

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            // Reached only after the catch above has logged an exception.
            return false;
        }
        /// <summary>
        /// Adds database-side id generation to productcore_job_schedule_info inside
        /// DBService.RebuildViewsOnTable, which receives the JobScheduleInfo type and this
        /// callback, and returns its success flag. There is no try/catch here, so exceptions go to
        /// the tracker's Execute call.
        /// </summary>
        public static bool UpdateGeneratorForJobScheduleInfo()
        {
            var list = new List<Type> { typeof(JobScheduleInfo) };
            bool success = DBService.RebuildViewsOnTable(list, () =>
            {
                using (var session = DBService.GetSession()) // regular connection needed
                {
                    // OWNED BY ties the sequence to the id column, so PostgreSQL drops the
                    // sequence together with that column or table.
                    session.CreateSQLQuery(
                        "CREATE SEQUENCE productcore_job_schedule_info_id_seq START WITH 1 INCREMENT BY 1 OWNED BY productcore_job_schedule_info.id;"
                    ).ExecuteUpdate();

                    // After this, inserts that leave out id take the next sequence value.
                    session.CreateSQLQuery(
                        "ALTER TABLE productcore_job_schedule_info ALTER COLUMN id SET DEFAULT nextval('productcore_job_schedule_info_id_seq');"
                    ).ExecuteUpdate();

                    // With false as the third argument, the next nextval returns exactly this
                    // value. If MAX(id) is 42 the next id is 43, and for an empty table COALESCE
                    // gives 0 + 1, so the next id is 1.
                    session.CreateSQLQuery(
                        "SELECT setval('productcore_job_schedule_info_id_seq', COALESCE((SELECT MAX(id) FROM productcore_job_schedule_info), 0) + 1, false);"
                    ).ExecuteUpdate();
                }
            });

            return success;
        }

        public static bool ClearEditionPacks()
        {
            try
            {
                // The pack_info column is dropped first; if that throws, the table and both cache
                // entries are left untouched and false is returned.
                DbPatchHelper.DropColumn(typeof(EditionPacks), "pack_info");
                DBService.TruncateTable("license_edition_packs");
                CacheManager.Delete("global-edition-packs"); // for indirect cleaning
                CacheManager.Delete("Global-Product-Items"); // Added because some editions may go away. Not very sure.
                Log.Info("License-edition-packs and Global-Product-Items cache cleared in patch.");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        
        public static bool DropTablesOfViewBasedPersistentModels()
        {
            try
            {
                Log.Info("Dropping tables of view based intermediate persistent models...");
                // Loads metadata rows whose dynamicPersistentModelCategory is IntermediateView,
                // with top set to 1000.
                var tableInfos =
                    DBService.FetchDatabaseItems<AutomatedDataCollection.DynamicTableMetaDataInfo>(
                        NHibernate.Criterion.Restrictions.Eq("dynamicPersistentModelCategory",
                            AutomatedDataCollection.DynamicPersistentModelCategory.IntermediateView), top : 1000);
                foreach (var tableInfo in tableInfos)
                {
                    // A row whose table no longer exists is skipped. Only tables are dropped; the
                    // metadata rows themselves are kept.
                    if (DBService.CheckTableExists(tableInfo.viewInfo.tableName))
                    {
                        DBService.CascadeDropTable(tableInfo.viewInfo.tableName); // needed seemingly even if we use "if exists" 
                    }
                }
            }
            catch (Exception ex)
            {
                // A throw on any table ends the loop with false, and tables dropped before it stay
                // dropped.
                Log.Exception(ex);
                return false;
            }
            return true;
        }

    }
    #endregion
}
