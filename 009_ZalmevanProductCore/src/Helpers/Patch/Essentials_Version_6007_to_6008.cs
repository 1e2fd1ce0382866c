/*
 * Runs one upgrade step for the Essentials plugin as named tasks on a shared static
 * BatchExecutionTracker. DoPreLoadPatch refreshes the product-core table snapshot, empties the
 * edition packs, drops cached report attributes and adds a column to the workflow profile table.
 * DoPatch runs only a placeholder task, then closes the batch and publishes its state as an app
 * event. Both phases do nothing when the tracker reports no pending task, and NoPatch passes that
 * case to the tracker.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Helpers.Patch
{
    public class Essentials_Version_6007_to_6008
    {
        /// <summary>
        /// Created in the static constructor and shared by every phase method, so both phases
        /// report to the same tracker instance.
        /// </summary>
        private static BatchExecutionTracker _batchExecutionTracker;
        private static string patchId;

        static Essentials_Version_6007_to_6008()
        {
            // Built from the installed productVersion and the plugin name, not from this class's
            // name; it keys the tracker and prefixes the error events of the task methods.
            patchId = ("Patch-" + InstallationConfig.productVersion + "-" + Plugin.Essentials.name);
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
                // One try covers every step, so an exception escaping Execute skips all the steps
                // after it and is only logged.
                try
                {
                    Log.Info("PreLoad Patching...", new object[0]);

                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.SamplePatchFunction),
                        GeneralPatchHelper.SamplePatchFunction);

                    // Runs before the later steps, so any table it clones holds its state from
                    // before those steps change it.
                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.RefreshProductCoreSnapshot),
                        GeneralPatchHelper.RefreshProductCoreSnapshot);
                    
                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.ClearEditionPacks), GeneralPatchHelper.ClearEditionPacks);

                    _batchExecutionTracker.Execute(nameof(UpdateReportColumns), UpdateReportColumns);

                    _batchExecutionTracker.Execute(nameof(AddDefaultLicenseInfoColumnToWorkflowProfile), AddDefaultLicenseInfoColumnToWorkflowProfile);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, " ", true, new object[]
                    {

                    });
                }
            }
        }

        public static void DoPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    try
                    {
                        Log.Info("Patching...", new object[0]);
                        PluginStateController.UpdateLoadProgress("Performing Patch...");

                        _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.SamplePatchFunction),
                            GeneralPatchHelper.SamplePatchFunction);
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, null, true, new object[]
                        {

                        });
                    }
                }
                finally
                {
                    // In finally so the batch is closed and reported even if the catch itself
                    // throws; the tracker is serialized with Json.NET under the key
                    // productVersion-UpdateStatus-Batch.
                    _batchExecutionTracker.Done(true, false);
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus" + "-Batch",
                            JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }

        public static bool UpdateReportColumns()
        {
            try
            {
                Log.Info("Cleaning up updated reports...");

                var reportIds = new List<int>()
                {
                    1027,
                };

                ProfiledReportAttributesCache.Clear(reportIds, ProfiledAttributesConfigTypes.Report);
            }
            catch (Exception ex)
            {
                // Errors become an app event named patchId-UpdateReportColumns-Err with the
                // exception message, plus a log entry, and false goes back to the tracker instead
                // of a throw.
                Tracker.UpdateAppEvent(patchId + "-" + nameof(UpdateReportColumns) + "-Err", ex.Message);
                Log.Exception(ex, null, true, new object[]
                       {

                       });
                return false;
            }

            return true;
        }

        public static bool AddDefaultLicenseInfoColumnToWorkflowProfile()
        {
            try
            {
                var columnName = StringUtil.CamelCaseToUnderscroreCase("DefaultLicenseInfo");
                // Checking first makes the step repeatable: a rerun finds the column and returns
                // true rather than failing the ALTER on a duplicate column.
                var columnAlreadyExists = DbPatchHelper.CheckColumnExists(WorkflowProfileMap.tableName, columnName);

                if (columnAlreadyExists)
                {
                    Log.Info($"{columnName} already exists in {WorkflowProfileMap.tableName}");
                    return true;
                }

                // Names are spliced into the SQL text because identifiers cannot be bound as
                // parameters; existing rows get null in the new varchar(255) column.
                DBService.GetSession().CreateSQLQuery($@"ALTER TABLE {WorkflowProfileMap.tableName} ADD COLUMN {columnName} varchar(255)").ExecuteUpdate();

                Log.Info($"Added {columnName} column to {WorkflowProfileMap.tableName}");

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true, new object[]
                        {

                        });
                return false;
            }
        }
    }
}
