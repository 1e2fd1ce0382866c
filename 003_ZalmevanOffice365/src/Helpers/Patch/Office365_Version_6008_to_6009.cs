/*
 * Runs the version-specific database and settings migrations for the Office 365 plugin, in two
 * phases. DoPreLoadPatch and DoPatch each check the shared static tracker for pending work and
 * then pass named steps to it in a fixed order. The steps backfill a mailbox column, rename many
 * database indexes, flag every cached tenant for a pending service-principal role assignment, move
 * an operation rule from easy filters into custom filters, and refresh service-app permissions.
 * Each step returns a bool success flag. Only DoPatch closes the tracker and records its
 * serialized state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Operations.Setup.Tenant;
using NHibernate.Criterion;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Helpers.Patch;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Helpers.Patch.Hotfix;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Office365_Version_6008_to_6009
    {
        /// <summary>
        /// Shared by both patch phases and created once in the static constructor. Every step is
        /// run through it under a string step name.
        /// </summary>
        private static BatchExecutionTracker _batchExecutionTracker;
        /// <summary>
        /// Static field initializers run before the static constructor body, so this id is already
        /// built when the tracker is created. It also prefixes every error log and app-event key
        /// the steps write.
        /// </summary>
        private static string patchId = "Patch-" + InstallationConfig.productVersion + "-" + Plugin.Office365.name;

        static Office365_Version_6008_to_6009()
        {
            // The tracker is keyed by patchId, which combines the product version and the plugin
            // name.
            _batchExecutionTracker = new BatchExecutionTracker(patchId);
        }

        /// <summary>
        /// Entry point that only forwards to the tracker's NoPatch, without running any step.
        /// </summary>
        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }

        /// <summary>
        /// First phase of the migration. It runs the steps that DoPatch does not run, and it does
        /// not call Done or record tracker state afterwards.
        /// </summary>
        public static void DoPreLoadPatch()
        {
            // When the tracker reports no pending task, the phase does nothing at all, not even
            // logging.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    // DoPatch also runs the same helper under the same step name.
                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction);
                    // Runs before DoPatch's steps, because it is part of the pre-load phase.
                    _batchExecutionTracker.Execute("BackfillJsonColumnsFromLegacyBlobs", BackfillJsonColumnsFromLegacyBlobs);
                    // This step uses the tracker's ExecuteAsTask rather than Execute, and it
                    // borrows its method from the 6007 hotfix patch class.
                    _batchExecutionTracker.ExecuteAsTask("ReorderAggregatedUserEmailDataPrimaryKey", Office365_HotfixPatch_6007.ReorderAggregatedUserEmailDataPrimaryKey);
                }
                catch (Exception ex)
                {
                    // An exception escaping the tracker skips the remaining pre-load steps, but it
                    // is logged rather than rethrown, so loading goes on.
                    Log.Exception(ex, " ");
                }
            }
        }

        /// <summary>
        /// Second phase of the migration. It runs five named steps in order and then always closes
        /// the tracker and records its state, even when a step throws.
        /// </summary>
        public static void DoPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("Patching...");
                    // Updates the plugin load progress text shown while the steps below run.
                    PluginStateController.UpdateLoadProgress("Performing Patch...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction);
                    // Renames indexes before the tenant and filter steps. None of the later steps
                    // depend on its result.
                    _batchExecutionTracker.Execute("RenameO365IndexesToNewScheme", RenameO365IndexesToNewScheme);
                    _batchExecutionTracker.Execute("FlagPendingSPAppRoleAssignmentForAllTenants", FlagPendingSPAppRoleAssignmentForAllTenants);
                    // This is the only step given a third argument, MoveOperationMaxAttempts (3).
                    _batchExecutionTracker.Execute("MoveOperationEasyFilterToCustomFilter", MoveOperationEasyFilterToCustomFilter, MoveOperationMaxAttempts);
                    // Runs last. It returns false instead of throwing when the permission update
                    // fails.
                    _batchExecutionTracker.Execute("UpdateServiceAppPermission", UpdateServiceAppPermission);
                }
                catch (Exception ex)
                {
                    // Most steps catch their own exceptions and return false, so reaching here
                    // means the tracker itself or an unguarded step threw. Any steps after it in
                    // the try block are skipped.
                    Log.Exception(ex);
                }
                finally
                {
                    // Runs in finally, so the tracker is closed whether the steps succeeded,
                    // failed or threw.
                    _batchExecutionTracker.Done();
                    // Stores the whole tracker as JSON under a key built from the product version
                    // plus "-UpdateStatus-Batch", after Done has been called.
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", Newtonsoft.Json.JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }

        /// <summary>
        /// Step that updates service-app permissions for every tenant of the given application
        /// type. It returns the helper's bool, or false after logging if the helper throws.
        /// </summary>
        public static bool UpdateServiceAppPermission()
        {
            try
            {
                return ServiceAppManagement.UpdateServiceAppPermissionForAllTenants(ServiceApplicationType.ZalmevanServiceApplication);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return false;
        }

        /// <summary>
        /// Report id whose schedules and alert policies this migration looks for. Report details
        /// with any other report id are left untouched.
        /// </summary>
        private const int MailboxItemUpdatesReportId = 21011;
        /// <summary>
        /// Rule id whose presence in a report's easy filter makes the whole easy filter move to the
        /// custom rules.
        /// </summary>
        private const int OperationIdAttributeId = 310040;
        /// <summary>
        /// Passed to the tracker only for the MoveOperationEasyFilterToCustomFilter step.
        /// </summary>
        private const int MoveOperationMaxAttempts = 3;
        /// <summary>
        /// Migrates the operation rule in both scheduled reports and alert policies. Both passes
        /// run on separate statements, so a schedule failure does not stop the alert-policy pass.
        /// The step succeeds only if both passes return true.
        /// </summary>
        public static bool MoveOperationEasyFilterToCustomFilter()
        {
            var isScheduledReportPatched = MoveOperationRuleInSchedules();
            var isAlertPolicyPatched = MoveOperationRuleInAlertPolicies();
            return isScheduledReportPatched & isAlertPolicyPatched;
        }

        /// <summary>
        /// Rewrites every fetched scheduled report whose details contain the target rule. It keeps
        /// going past per-report failures and returns false if any fetch, update or per-report
        /// exception occurred.
        /// </summary>
        private static bool MoveOperationRuleInSchedules()
        {
            try
            {
                // Unlike the alert-policy fetch, no report-id restriction is passed here.
                // MoveOperationRule filters each report's details instead.
                var scheduledReportInfos = DBService.FetchDatabaseItems<ScheduledReportInfo>(null, null, 1000);

                // A null result is treated as a failed fetch and ends the pass with false before
                // any report is touched.
                if (scheduledReportInfos == null)
                {
                    Log.Error($"{patchId}: could not fetch scheduled reports.");
                    return false;
                }

                // Stays true only while no report fails. A single failure makes the pass report
                // false, but the loop still visits every remaining report.
                var success = true;
                foreach (var scheduledReportInfo in scheduledReportInfos)
                {
                    // Per-report guard, so any exception for one report is logged and counted
                    // without stopping the loop. This includes a null reportsDetailsObject, which
                    // throws on .Values.
                    try
                    {
                        var isScheduledReportUpdated = false;
                        // A scheduled report can hold several report details, and each one is
                        // migrated on its own.
                        foreach (var reportDetails in scheduledReportInfo.reportsDetailsObject.Values)
                        {
                            // The |= operator always evaluates its right side, so every details
                            // entry is migrated even after an earlier one returned true. Example:
                            // results false, true, false give true, and all three entries are
                            // visited.
                            isScheduledReportUpdated |= MoveOperationRule(reportDetails);
                        }

                        // Only reports in which at least one entry changed are written back.
                        // Untouched reports cost no update call.
                        if (isScheduledReportUpdated)
                        {
                            // The report is saved under its addedBy user. A false return is logged
                            // and marks the pass failed without throwing.
                            if (!ScheduleReportOrganizer.Update(scheduledReportInfo.addedBy, scheduledReportInfo))
                            {
                                Log.Error($"{patchId}: could not update scheduled report {scheduledReportInfo.id}.");
                                success = false;
                            }
                        }
                    }
                    catch (Exception scheduledReportException)
                    {
                        Log.Error($"{patchId}: could not move the operation rule of scheduled report {scheduledReportInfo.id}.");
                        Log.Exception(scheduledReportException);
                        success = false;
                    }
                }

                // True when every changed report was saved and no report threw.
                return success;
            }
            catch (Exception ex)
            {
                // Records the fetch-level failure as an app event keyed by patchId plus this
                // method's name, with the exception message as the value.
                Tracker.UpdateAppEvent($"{patchId}-MoveOperationRuleInSchedules-Err", ex.Message);
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Same migration for alert policies. Policies are fetched already restricted to
        /// MailboxItemUpdatesReportId and are written back through TableCache.Put.
        /// </summary>
        private static bool MoveOperationRuleInAlertPolicies()
        {
            try
            {
                // The Restrictions.Eq criterion narrows the fetch to policies whose reportId
                // equals MailboxItemUpdatesReportId.
                var alertPolicies = DBService.FetchDatabaseItems<AlertPolicy>(Restrictions.Eq("reportId", MailboxItemUpdatesReportId), null, 1000);

                // A null result is logged as a failed fetch, and the pass returns false.
                if (alertPolicies == null)
                {
                    Log.Error($"{patchId}: could not fetch alert policies of report {MailboxItemUpdatesReportId}.");
                    return false;
                }

                var success = true;
                // No per-policy try block, unlike the schedule pass, so an exception from one
                // policy ends the whole pass through the outer catch.
                foreach (var alertPolicy in alertPolicies)
                {
                    // The && short-circuits, so Put is called only for policies whose rule was
                    // actually moved. A Put that returns false marks the pass failed, and the loop
                    // continues.
                    if (MoveOperationRule(alertPolicy.reportDetails) && !TableCache.Put(alertPolicy))
                    {
                        Log.Error($"{patchId}: could not update alert policy {alertPolicy.id}.");
                        success = false;
                    }
                }

                return success;
            }
            catch (Exception ex)
            {
                // The app-event key mirrors the schedule pass: patchId plus this method's name
                // plus "-Err".
                Tracker.UpdateAppEvent($"{patchId}-MoveOperationRuleInAlertPolicies-Err", ex.Message);
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Moves a report's whole easy filter into its unsaved filter rules when that filter
        /// contains the operation rule. It returns true only when it changed the details, which
        /// tells callers to persist them.
        /// </summary>
        private static bool MoveOperationRule(ReportDetails reportDetails)
        {
            // With null details, the ?. yields null, and null != 21011 is true, so null returns
            // false. The second condition is reached only for non-null details, so it cannot
            // throw.
            if (reportDetails?.reportId != MailboxItemUpdatesReportId ||
                reportDetails.easyFilterForServer == null)
            {
                return false;
            }

            // Any one rule with id 310040 qualifies the whole filter. Without it, the details are
            // left exactly as they were.
            if (!reportDetails.easyFilterForServer.Any(rule => rule.id == OperationIdAttributeId))
            {
                return false;
            }

            // Creates the target list when absent so AddRange has somewhere to append.
            if (reportDetails.unSavedFilterRules == null)
            {
                reportDetails.unSavedFilterRules = new List<ReportRule>();
            }

            // Appends every easy-filter rule, not just the operation rule, after any custom rules
            // already present. Example: easy [310040, A] and custom [B] become custom [B, 310040,
            // A].
            reportDetails.unSavedFilterRules.AddRange(reportDetails.easyFilterForServer);
            // Clearing the easy filter means a second call hits the null check above and returns
            // false, so the rules are never appended twice.
            reportDetails.easyFilterForServer = null;
            // Marks the report as no longer using only the default filter, since its rules now sit
            // in the custom list.
            reportDetails.isDefaultFilterOnly = false;
            return true;
        }

        /// <summary>
        /// Renames a fixed list of database indexes. Each tuple holds table name, current index
        /// name and target index name. Every rename is attempted even after a failure.
        /// </summary>
        public static bool RenameO365IndexesToNewScheme()
        {
            // Entries are processed in array order. Some tables appear several times, once per
            // index.
            var indexNamePairs = new[]
            {
                ("o365audit_audit_record", "indx_1_o365audit_audit_record_creation_time", "idx_o365audit_audit_record_creation_time"),
                ("o365audit_audit_record", "indx_2_o365audit_audit_record_workload_id_operation_id", "idx_o365audit_audit_record_workload_id_operation_id"),
                ("o365audit_audit_record", "indx_1_o365audit_audit_record_operation_id", "idx_o365audit_audit_record_operation_id"),
                ("o365audit_audit_record", "indx_1_o365audit_audit_record_object_id", "idx_o365audit_audit_record_object_id"),
                ("o365audit_audit_record", "indx_1_o365audit_audit_record_user_guid", "idx_o365audit_audit_record_user_guid"),
                ("o365audit_audit_record", "indx_1_o365audit_audit_record_user_id", "idx_o365audit_audit_record_user_id"),
                ("o365audit_audit_record", "indx_1_o365audit_audit_record_result_status_id", "idx_o365audit_audit_record_result_status_id"),
                ("o365audit_audit_record", "indx_1_o365audit_audit_record_local_time", "idx_o365audit_audit_record_local_time"),
                ("office365_rws_message_trace", "indx_1_office365_rws_message_trace_received", "idx_office365_rws_message_trace_received"),
                ("office365_rws_message_trace", "indx_1_office365_rws_message_trace_sender_address", "idx_office365_rws_message_trace_sender_address"),
                ("office365_rws_message_trace", "indx_1_office365_rws_message_trace_recipient_address", "idx_office365_rws_message_trace_recipient_address"),
                ("o365audit_aggregated_audit_operation", "indx_1_o365audit_aggregated_audit_operation_creation_time", "idx_o365audit_aggregated_audit_operation_creation_time"),
                ("o365audit_aggregated_audit_operation", "indx_4_o365audit_aggregated_audit_operation_tenant_id_creation_", "idx_o365audit_aggregated_audit_operation_tenant_id_0a342d9c539c"),
                ("o365audit_aggregated_audit_operation_of_user", "indx_1_o365audit_aggregated_audit_operation_of_user_creation_ti", "idx_o365audit_aggregated_audit_operation_of_user_creation_time"),
                ("o365audit_azure_sign_ins", "indx_1_o365audit_azure_sign_ins_created_date_time", "idx_o365audit_azure_sign_ins_created_date_time"),
                ("o365audit_exchange_mailbox", "indx_1_o365audit_exchange_mailbox_logon_type", "idx_o365audit_exchange_mailbox_logon_type"),
                ("o365audit_share_point", "indx_1_o365audit_share_point_item_type", "idx_o365audit_share_point_item_type"),
                ("o365audit_share_point_file_operation", "indx_1_o365audit_share_point_file_operation_item_type", "idx_o365audit_share_point_file_operation_item_type"),
                ("o365audit_share_point_sharing_operation", "indx_1_o365audit_share_point_sharing_operation_site_url", "idx_o365audit_share_point_sharing_operation_site_url"),
                ("o365audit_sign_ins_risk_detections", "o365audit_sign_ins_risk_detections_detected_date_time", "idx_o365audit_sign_ins_risk_detections_detected_date_time"),
                ("o365audit_sign_ins_risk_detections", "o365audit_sign_ins_risk_detections_last_updated_date_time", "idx_o365audit_sign_ins_risk_detections_last_updated_date_time"),
                ("office365_do_directory_link", "indx_1_office365_do_directory_link_source_object_id", "idx_office365_do_directory_link_source_object_id"),
                ("office365_do_directory_link", "indx_1_office365_do_directory_link_target_object_id", "idx_office365_do_directory_link_target_object_id"),
                ("office365_do_directory_link", "office365_do_directory_link_aad_is_deleted_association_type_sou", "idx_office365_do_directory_link_aad_is_deleted_ass_388e10a4b7f9"),
                ("office365_do_group", "office365_do_group_lower_display_name", "idx_office365_do_group_lwr_display_name"),
                ("office365_do_group", "office365_do_groupcreated_date_time_lower_display_name", "idx_office365_do_group_created_date_time_lwr_display_name"),
                ("office365_do_msol_user", "indx_1_office365_do_msol_user_when_created", "idx_office365_do_msol_user_when_created"),
                ("office365_do_msol_user", "indx_2_office365_do_msol_user_tenant_id_object_id", "idx_office365_do_msol_user_tenant_id_object_id"),
                ("office365_do_user", "indx_1_display_name_lower", "idx_office365_do_user_lwr_display_name"),
                ("office365_do_user", "indx_1_office365_do_user_aad_is_deleted", "idx_office365_do_user_aad_is_deleted"),
                ("office365_do_user", "indx_1_office365_do_user_object_id", "idx_office365_do_user_object_id"),
                ("office365_do_user", "indx_1_office365_do_user_user_principal_name", "idx_office365_do_user_user_principal_name"),
                ("office365_presence_ai_users_shift_info", "indx_1_office365_presence_ai_users_shift_info_date", "idx_office365_presence_ai_users_shift_info_date"),
                ("office365_reports_conditional_access_policies", "office365_reports_conditional_access_policies_lower_display_nam", "idx_office365_reports_conditional_access_policies__b087e341d6e1"),
                ("office365_reports_conditional_access_policies_by_category", "office365_reports_conditional_access_policies_by_category_lower", "idx_office365_reports_conditional_access_policies__9e6eff94bdc4"),
                ("office365_reports_daily_presence_data_by_user_properties", "indx_1_office365_reports_daily_presence_data_by_user_properties", "idx_office365_reports_daily_presence_data_by_user__06067924c841"),
                ("office365_reports_teams", "office365_reports_teams_lower_display_name", "idx_office365_reports_teams_lwr_display_name"),
                ("office365_reports_teams_channels", "office365_reports_teams_channels_lower_display_name", "idx_office365_reports_teams_channels_lwr_display_name"),
                ("office365_reports_user_presence", "indx_1_office365_reports_user_presence_date", "idx_office365_reports_user_presence_date"),
                ("office365_reports_user_presence_entry", "indx_1_office365_reports_user_presence_entry_date", "idx_office365_reports_user_presence_entry_date"),
                ("office365_rws_mail_detail_atp", "office365_rws_mail_detail_atp_date", "idx_office365_rws_mail_detail_atp_date"),
                ("office365_rws_t_mail_traffic_atp_transform", "office365_rws_t_mail_traffic_atp_transform_date", "idx_office365_rws_t_mail_traffic_atp_transform_date"),
                ("office365_rws_t_mail_traffic_transform", "office365_rws_t_mail_traffic_transform_date", "idx_office365_rws_t_mail_traffic_transform_date"),
                ("spod_analytics_drive_item", "spod_analytics_drive_item_file_system_info_created_date_time", "idx_spod_analytics_drive_item_file_system_info_cre_54b16cbcd0b3"),
                ("spod_analytics_drive_item", "spod_analytics_drive_item_file_system_info_last_modified_date_t", "idx_spod_analytics_drive_item_file_system_info_las_3ba37f73b31a"),
                ("spod_analytics_drive_item", "spod_analytics_drive_item_lowerhexparentpath", "idx_spod_analytics_drive_item_lwr_hex_parent_path"),
                ("spod_analytics_drive_item", "spod_analytics_drive_item_lowername", "idx_spod_analytics_drive_item_lwr_name"),
                ("spod_analytics_drive_item", "spod_analytics_drive_item_size", "idx_spod_analytics_drive_item_size"),
                ("spod_analytics_drive_item", "spod_analytics_drive_item_tolower", "idx_spod_analytics_drive_item_lwr_parent_id_lwr_id"),
                ("spod_analytics_file_permission_collection", "spod_analytics_file_permission_collection_expiration_data_time", "idx_spod_analytics_file_permission_collection_expi_68ab46b1b34e"),
                ("spod_analytics_file_permission_collection", "spod_analytics_file_permission_collection_tolower", "idx_spod_analytics_file_permission_collection_lwr__10fd7ec386c6"),
                ("spod_analytics_file_permission_user", "spod_analytics_file_permission_user_loweremail", "idx_spod_analytics_file_permission_user_lwr_email"),
                ("spod_analytics_file_permission_user", "spod_analytics_file_permission_user_tolower", "idx_spod_analytics_file_permission_user_lwr_parent_fc8faa46b51e"),
                ("email_mailbox_messages", "indx_1_email_mailbox_messages_conversation_id", "idx_email_mailbox_messages_conversation_id"),
                ("email_mailbox_messages", "indx_1_email_mailbox_messages_last_modified_date_time", "idx_email_mailbox_messages_last_modified_date_time"),
                ("email_mailbox_messages", "indx_1_email_mailbox_messages_received_date_time", "idx_email_mailbox_messages_received_date_time"),
                ("email_mailbox_messages", "indx_1_email_mailbox_messages_sent_date_time", "idx_email_mailbox_messages_sent_date_time"),
                ("email_message_attachements", "indx_1_email_message_attachements_received_date_time", "idx_email_message_attachements_received_date_time"),
                ("ms_teams_chat_base_table_all_message_mentions", "ms_teams_chat_base_table_all_message_mentions_date", "idx_ms_teams_chat_base_table_all_message_mentions_date"),
                ("ms_teams_chat_base_table_all_message_reactions", "ms_teams_chat_base_table_all_message_reactions_date", "idx_ms_teams_chat_base_table_all_message_reactions_date"),
                ("ms_teams_chat_base_table_all_messages", "ms_teams_chat_base_table_all_messages_createddatetime", "idx_ms_teams_chat_base_table_all_messages_created_date_time"),
                ("ms_teams_chat_chat_window", "ms_teams_chat_chat_window_created_date_time", "idx_ms_teams_chat_chat_window_created_date_time"),
                ("ms_teams_chat_chatid_activity_stats", "ms_teams_chat_chatid_activity_stats_date", "idx_ms_teams_chat_chatid_activity_stats_date"),
                ("ms_teams_chat_event_message_audit", "ms_teams_chat_event_message_audit_date", "idx_ms_teams_chat_event_message_audit_date"),
                ("ms_teams_chat_interactions_by_mentions", "ms_teams_chat_interactions_by_mentions_date", "idx_ms_teams_chat_interactions_by_mentions_date"),
                ("ms_teams_chat_interactions_by_reactions", "ms_teams_chat_interactions_by_reactions_date", "idx_ms_teams_chat_interactions_by_reactions_date"),
                ("ms_teams_chat_user_activity_stats", "ms_teams_chat_user_activity_stats_date", "idx_ms_teams_chat_user_activity_stats_date"),
                ("ms_teams_chat_user_to_chatid_activity_stats", "ms_teams_chat_user_to_chatid_activity_stats_date", "idx_ms_teams_chat_user_to_chatid_activity_stats_date"),
                ("o365_call_record_aggregated_user_call_count", "o365_call_record_aggregated_user_call_count_date", "idx_o365_call_record_aggregated_user_call_count_date"),
                ("o365_call_record_call_data_interaction", "o365_call_record_call_data_interaction_date", "idx_o365_call_record_call_data_interaction_date"),
                ("o365_call_record_call_segment", "o365_call_record_call_segment_startdatetime", "idx_o365_call_record_call_segment_start_date_time"),
                ("o365_call_record_call_session", "o365_call_record_call_session_callstarttime_userfirstjointime", "idx_o365_call_record_call_session_call_start_time__83e8e3719226"),
                ("o365_call_record_overall_call_stat", "o365_call_record_overall_call_stat_startdatetime", "idx_o365_call_record_overall_call_stat_start_date_time"),
                ("o365_exo_cas_mailbox", "o365_exo_cas_mailbox_lower_display_name", "idx_o365_exo_cas_mailbox_lwr_display_name"),
                ("o365_exo_mailbox", "o365_exo_mailbox_lower_display_name", "idx_o365_exo_mailbox_lwr_display_name"),
                ("o365_exo_mailbox", "o365_exo_mailbox_lower_primary_smtp_address", "idx_o365_exo_mailbox_lwr_primary_smtp_address"),
                ("o365_spo_list", "o365_spo_list_lower_title", "idx_o365_spo_list_lwr_title"),
                ("o365_spo_site", "o365_spo_site_lower_title", "idx_o365_spo_site_lwr_title"),
                ("o365_spo_web", "o365_spo_web_lower_title", "idx_o365_spo_web_lwr_title"),
                ("message_center", "indx_1_message_center_start_date_time", "idx_message_center_start_date_time"),
                ("dc_emailauditpermissionusage", "indx_1_dc_emailauditpermissionusage_creation_time", "idx_dc_emailauditpermissionusage_creation_time"),
                ("dc_emailauditpermissionusageagg", "dc_emailauditpermissionusageagg_lower_mailbox_affected", "idx_dc_emailauditpermissionusageagg_lwr_mailbox_affected"),
                ("dc_spodpurfileusertrend", "indx_1_dc_spodpurfileusertrend_creation_time", "idx_dc_spodpurfileusertrend_creation_time"),
                ("dc_spodpuritembasedactivitytrend", "indx_1_dc_spodpuritembasedactivitytrend_creation_time", "idx_dc_spodpuritembasedactivitytrend_creation_time"),
                ("dc_spodpuritembasedactivitytrend", "indx_1_dc_spodpuritembasedactivitytrend_file_access_activity", "idx_dc_spodpuritembasedactivitytrend_file_access_activity"),
                ("dc_spodpuritembasedactivitytrend", "indx_1_dc_spodpuritembasedactivitytrend_file_downloaded_activit", "idx_dc_spodpuritembasedactivitytrend_file_downloaded_activity"),
                ("dc_spodpuritembasedactivitytrend", "indx_1_dc_spodpuritembasedactivitytrend_file_modified_activity", "idx_dc_spodpuritembasedactivitytrend_file_modified_activity"),
                ("dc_spodpurlistbasedactivitytrend", "indx_1_dc_spodpurlistbasedactivitytrend_creation_time", "idx_dc_spodpurlistbasedactivitytrend_creation_time"),
                ("dc_spodpurlistbaseduseractivitytrend", "indx_1_dc_spodpurlistbaseduseractivitytrend_creation_time", "idx_dc_spodpurlistbaseduseractivitytrend_creation_time"),
                ("dc_spodpursitebasedactivitytrend", "indx_1_dc_spodpursitebasedactivitytrend_creation_time", "idx_dc_spodpursitebasedactivitytrend_creation_time"),
                ("dc_spodpursitebasedfiletypeactivitytrend", "indx_1_dc_spodpursitebasedfiletypeactivitytrend_creation_time", "idx_dc_spodpursitebasedfiletypeactivitytrend_creation_time"),
                ("dc_spodpursitebaseduserdomainactivitytrend", "indx_1_dc_spodpursitebaseduserdomainactivitytrend_creation_time", "idx_dc_spodpursitebaseduserdomainactivitytrend_creation_time"),
                ("dc_spodpursitebasedusertypeactivitytrend", "indx_1_dc_spodpursitebasedusertypeactivitytrend_creation_time", "idx_dc_spodpursitebasedusertypeactivitytrend_creation_time"),
                ("dc_spodpurtenantbasedactivitytrend", "indx_1_dc_spodpurtenantbasedactivitytrend_creation_time", "idx_dc_spodpurtenantbasedactivitytrend_creation_time"),
                ("dc_spodpurtenantbasedfiletypeactivitytrend", "indx_1_dc_spodpurtenantbasedfiletypeactivitytrend_creation_time", "idx_dc_spodpurtenantbasedfiletypeactivitytrend_creation_time"),
                ("dc_spodpurtenantbaseduseractivitytrend", "indx_1_dc_spodpurtenantbaseduseractivitytrend_creation_time", "idx_dc_spodpurtenantbaseduseractivitytrend_creation_time"),
                ("dc_spodpurtenantbasedusertypeactivitytrend", "indx_1_dc_spodpurtenantbasedusertypeactivitytrend_creation_time", "idx_dc_spodpurtenantbasedusertypeactivitytrend_creation_time"),
                ("dc_exo_mailbox_objectsnapshotsummary", "indx_7_dc_exo_mailbox_objectsnapshotsummary_tenant_id_guid_iden", "idx_dc_exo_mailbox_objectsnapshotsummary_tenant_id_5dd27981c7a8"),
                ("o365audit_audit_record", "indx_2_o365audit_audit_record_tenant_id_aad_session_id", "idx_pt_o365audit_audit_record_tenant_id_aad_session_id"),
                ("o365audit_azure_sign_ins", "indx_2_o365audit_azure_sign_ins_tenant_id_session_id", "idx_pt_o365audit_azure_sign_ins_tenant_id_session_id"),
                ("o365audit_exchange_mailbox", "indx_1_o365audit_exchange_mailbox_mailbox_guid", "idx_o365audit_exchange_mailbox_mailbox_guid"),
                ("email_mailbox_messages", "indx_2_email_mailbox_messages_tenant_id_mailbox_id", "idx_pt_email_mailbox_messages_tenant_id_mailbox_id"),
                ("office365_do_group_members_view", "office365_do_group_members_vi_tenant_id_group_id_member_id__idx", "idx_uq_office365_do_group_members_view_tenant_id_g_929622669a41"),
                ("office365_do_group_members_view", "office365_do_group_members_view_group_display_name_idx", "idx_office365_do_group_members_view_group_display_name"),
                ("office365_do_exchange_user_view", "indx_3_office365_do_exchange_user_view_temp_partition_id_tenant", "idx_uq_office365_do_exchange_user_view_temp_partit_a23564f6c4eb"),
                ("office365_do_exchange_user_view", "indx_2_mailbox_deletion_type_display_name_lower", "idx_office365_do_exchange_user_view_temp_partition_3f6d3f2f30a0")
            };

            // Becomes false if any single rename returns false.
            var success = true;
            foreach (var (tableName, oldIndexName, newIndexName) in indexNamePairs)
            {
                // The &= on bool does not short-circuit, so RenameIndex still runs for every
                // remaining tuple after a failure. Example: results true, false, true give false,
                // with all three attempted.
                success &= DbPatchHelper.RenameIndex(tableName, oldIndexName, newIndexName);
            }

            return success;
        }

        /// <summary>
        /// Writes a true flag into the cache for every tenant in the tenant scope cache. The flag's
        /// key is the tenant id followed by "-HasPendingSPAppRoleAssignment".
        /// </summary>
        public static bool FlagPendingSPAppRoleAssignmentForAllTenants()
        {
            try
            {
                // Only tenants present in ScopeInfoCache at this moment are flagged.
                foreach (var tenantInfo in ScopeInfoCache<TenantInfo>.GetEnumerator())
                {
                    // Per-tenant guard, so a cache write that throws for one tenant is logged and
                    // the remaining tenants are still flagged.
                    try
                    {
                        // Example key: a tenant whose TenantId is "t1" gets
                        // "t1-HasPendingSPAppRoleAssignment" set to true.
                        CacheManager.Put($"{tenantInfo.TenantId}-HasPendingSPAppRoleAssignment", true);
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }
                }
                // Returns true even if some per-tenant writes threw, because those failures are
                // only logged.
                return true;
            }
            catch (Exception exc)
            {
                // Reached only when enumerating the cache itself throws, so no further tenants are
                // flagged.
                Log.Exception(exc);
                return false;
            }
        }
        /// <summary>
        /// Pre-load step that asks the database helper to backfill one Mailbox property from its
        /// legacy blob counterpart. It returns the helper's bool, or false after recording the
        /// exception.
        /// </summary>
        public static bool BackfillJsonColumnsFromLegacyBlobs()
        {
            try
            {
                Log.Info("BackfillJsonColumnsFromLegacyBlobs Loading");
                // The Mailbox type plus the two property names tell the helper which entity to
                // read from and which property to fill.
                var result = DbPatchHelper.BackfillJsonPropertyFromLegacyBlob(
                    typeof(Mailbox),
                    "ItemAssistantCrawlVersionBlob",
                    "ItemAssistantCrawlVersionLegacyBlob");

                // Logs the helper's outcome whether it is true or false, so a false result is
                // visible without an exception.
                Log.Info($"{nameof(BackfillJsonColumnsFromLegacyBlobs)} is Done. Success: {result}");
                return result;
            }
            catch (Exception ex)
            {
                // Records the exception message as an app event keyed by patchId plus this step's
                // name, before logging the full exception.
                Tracker.UpdateAppEvent($"{patchId}-BackfillJsonColumnsFromLegacyBlobs-Err", ex.Message);
                Log.Exception(ex);
                return false;
            }
        }
    }
}
