/*
 * Upgrade patch for the Active Directory plugin that renames database indexes and moves legacy
 * blob data into JSON columns. A static BatchExecutionTracker, built once in the static
 * constructor, runs each named task. DoPreLoadPatch runs the sample task and the two blob-to-JSON
 * conversions. DoPatch runs the sample task and the index renames, then always marks the tracker
 * done and stores its serialized state as an app event. Only DoPatch calls Done, so DoPreLoadPatch
 * never closes the tracker.
 */
using System;
using Zalmevan.ActiveDirectory.ADEntities;
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Helpers.Patch;
using Newtonsoft.Json;

namespace Zalmevan.ActiveDirectory.Helpers.Patch
{
    public class ActiveDirectory_Version_6008_to_6009
    {
        private static BatchExecutionTracker _batchExecutionTracker;
        /// <summary>
        /// The id combines the product version and the plugin name. It is built the same way as in
        /// ActiveDirectory_Version_Old_to_New, so both classes produce an identical id string.
        /// </summary>
        private static string patchId = $"Patch-{InstallationConfig.productVersion}-" + Plugin.ActiveDirectory.name;

        static ActiveDirectory_Version_6008_to_6009() {
            _batchExecutionTracker = new BatchExecutionTracker(patchId, true);
        }

        public static void NoPatch() {
            _batchExecutionTracker.NoPatch();
        }

        public static void DoPreLoadPatch() {
            // Both phases do nothing unless the tracker reports a pending task.
            if (_batchExecutionTracker.HasAnyPendingTask()) {
                try {
                    Log.Info("PreLoad Patching...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction);
                    _batchExecutionTracker.Execute("BackfillJsonColumnsFromLegacyBlobs", BackfillJsonColumnsFromLegacyBlobs);
                    _batchExecutionTracker.Execute("ConvertDynamicTableBlobColumnsToJson", ConvertDynamicTableBlobColumnsToJson);
                }
                catch (Exception ex) {
                    // An exception from any Execute call skips the tasks after it in this block.
                    // It is only logged and never rethrown.
                    Log.Exception(ex, " ");
                }
            }
        }

        public static void DoPatch() {
            if (_batchExecutionTracker.HasAnyPendingTask()) {
                try {
                    Log.Info("Patching...");
                    PluginStateController.UpdateLoadProgress("Performing Patch...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction);
                    _batchExecutionTracker.Execute("RenameAdIndexesToNewScheme", RenameAdIndexesToNewScheme);
                }
                catch (Exception ex) {
                    Log.Exception(ex);
                }
                finally {
                    // Runs even when a task threw, so the tracker is always marked done and its
                    // serialized state is always recorded under the version's UpdateStatus-Batch
                    // event.
                    _batchExecutionTracker.Done(true, false);
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }

        /// <summary>
        /// Each tuple is (table, current index name, new index name) and is handed to
        /// DbPatchHelper.RenameIndex in the listed order.
        /// </summary>
        public static bool RenameAdIndexesToNewScheme()
        {
            var renames = new[]
            {
                ("ad_ad_computers", "indx_1_ad_ad_computers_machine_id", "idx_ad_ad_computers_machine_id"),
                ("ad_ad_computers", "indx_1_sam_account_name_lower", "idx_ad_ad_computers_lwr_sam_account_name"),
                ("ad_ad_computers", "indx_2_name_lower", "idx_ad_ad_computers_lwr_name"),
                ("ad_ad_contact", "indx_4_name_lower", "idx_ad_ad_contact_lwr_name"),
                ("ad_ad_groups", "indx_3_name_lower", "idx_ad_ad_groups_lwr_name"),
                ("ad_ad_ou_gpo_links", "indx_2_display_name_lower", "idx_ad_ad_ou_gpo_links_lwr_display_name"),
                ("ad_ad_users", "indx_1_name_lower", "idx_ad_ad_users_lwr_name"),
                ("ad_adou_list", "indx_3_display_name_lower", "idx_ad_adou_list_lwr_display_name"),
                ("ad_adou_list", "indx_5_name_lower", "idx_ad_adou_list_lwr_name"),
                ("ad_audit_active_directory_audit_record", "indx_1_ad_audit_active_directory_audit_record_audit_logged_date", "idx_ad_audit_active_directory_audit_record_audit_logged_date"),
                ("ad_audit_active_directory_audit_record", "indx_1_ad_audit_active_directory_audit_record_time_created_syst", "idx_ad_audit_active_directory_audit_record_time_cr_7b8cbf6a1b86"),
                ("ad_audit_active_directory_audit_record", "indx_1_computer", "idx_ad_audit_active_directory_audit_record_lwr_computer"),
                ("ad_audit_active_directory_audit_record", "indx_2_ad_audit_active_directory_audit_record_event_id_time_cre", "idx_ad_audit_active_directory_audit_record_event_i_ae1e1d961365"),
                ("ad_audit_logon", "indx_1_ad_audit_logon_t_target_user_name", "idx_ad_audit_logon_t_target_user_name"),
                ("ad_audit_user_account_management", "indx_1_ad_audit_user_account_management_t_target_sid", "idx_ad_audit_user_account_management_t_target_sid"),
                ("ad_ad_group_members_nested_view", "ad_ad_group_members_nested_view_lower_nested_level_idx", "idx_ad_ad_group_members_nested_view_lwr_group_name_nested_level")
            };

            // &= does not short-circuit, so every rename is attempted even after a failure. The
            // result is true only if all of them succeed: fifteen successes and one failure return
            // false.
            bool status = true;
            foreach (var rename in renames)
                status &= DbPatchHelper.RenameIndex(rename.Item1, rename.Item2, rename.Item3);
            return status;
        }

        /// <summary>
        /// Fills JSON-backed properties from their legacy blob properties: ServicePrincipalName on
        /// ADComputers, and BookMark and RecentDataTime on ADComputersEntity. BookMark and
        /// RecentDataTime each name the other in the final argument, while ServicePrincipalName
        /// passes null there.
        /// </summary>
        public static bool BackfillJsonColumnsFromLegacyBlobs()
        {
            try {
                Zalmevan.Common.Utils.Log.Info($"BackfillJsonColumnsFromLegacyBlobs Loading");
                // All three backfills are attempted whatever the earlier ones return. The logged
                // and returned status is their combined AND.
                var status = true;
                status &= DbPatchHelper.BackfillJsonPropertyFromLegacyBlob(typeof(ADComputers), "ServicePrincipalName", "ServicePrincipalNameBlob", 500, null);
                status &= DbPatchHelper.BackfillJsonPropertyFromLegacyBlob(typeof(ADComputersEntity), "BookMark", "BookMarkBlob", 500, new[] { "RecentDataTime" });
                status &= DbPatchHelper.BackfillJsonPropertyFromLegacyBlob(typeof(ADComputersEntity), "RecentDataTime", "RecentDataTimeBlob", 500, new[] { "BookMark" });
                Zalmevan.Common.Utils.Log.Info($"{nameof(BackfillJsonColumnsFromLegacyBlobs)} is Done. Success: {status}");
                return status;
            }
            catch (Exception ex) {
                // On an exception, its message is stored as an app event named after the patch id
                // and this task, the exception is logged, and false is returned to the caller.
                Tracker.UpdateAppEvent(patchId + "-BackfillJsonColumnsFromLegacyBlobs-Err", ex.Message);
                Log.Exception(ex);
                return false;
            }
        }

        public static bool ConvertDynamicTableBlobColumnsToJson()
        {
            try {
                Zalmevan.Common.Utils.Log.Info($"ConvertDynamicTableBlobColumnsToJson Loading");
                var status = true;
                // Converts the service_principal_name column of
                // dc_ad_computers_objectsnapshotsummary from legacy blob data to json.
                status &= DbPatchHelper.ConvertLegacyBlobColumnToJson("dc_ad_computers_objectsnapshotsummary", "service_principal_name", "json", 500);
                Zalmevan.Common.Utils.Log.Info($"{nameof(ConvertDynamicTableBlobColumnsToJson)} is Done. Success: {status}");
                return status;
            }
            catch (Exception ex) {
                Tracker.UpdateAppEvent(patchId + "-ConvertDynamicTableBlobColumnsToJson-Err", ex.Message);
                Log.Exception(ex);
                return false;
            }
        }
    }
}
