/*
 * Runs the Office 365 plugin's one-time data and schema patches through a shared batch tracker.
 * DoPatch passes each step to _batchExecutionTracker.Execute under a string key, but only when the
 * tracker reports pending work. It branches on AppConfig.IsDevMode, so some steps run only outside
 * dev mode and others only on developer machines. Each step is a static bool method that returns
 * true on success, and most catch their own exceptions and return false. UpdateSpoStats and
 * DoPatch share the static _spoStatsCopyFailed flag, which decides whether DeleteStatTables runs.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Controllers;
using Zalmevan.Office365.Deprecated;
using Zalmevan.Office365.MicrosoftTeam;
using Zalmevan.Office365.MicrosoftTeam.Call.View;
using Zalmevan.Office365.MicrosoftTeam.Chat;
using Zalmevan.Office365.MicrosoftTeam.Chat.Views;
using Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.DataBase.Retention;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Helpers;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Helpers.Patch
{
    public partial class Office365_Version_5136_to_6000
    {
        /// <summary>
        /// Does nothing when the tracker has no pending task. Otherwise it reports load progress
        /// and passes every step to the tracker as a key plus a delegate, in the order written
        /// here. It then closes the tracker and stores its state whether or not a step failed.
        /// </summary>
        public static void DoPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("Patching...");
                    PluginStateController.UpdateLoadProgress("Performing Patch...");

                    // The first argument is the key the tracker receives for the step. Older steps
                    // pass literal strings and newer ones use nameof, which yields the same text
                    // as the method name.
                    _batchExecutionTracker.Execute("SetCanConsumeTokensForAlreadyLicensedAddOns", SetCanConsumeTokensForAlreadyLicensedAddOns);
                    _batchExecutionTracker.Execute("TransferingDataFromPersistentCacheToProfileSettingsCache",
                                                TransferingDataFromPersistentCacheToProfileSettingsCache);
                    _batchExecutionTracker.Execute("addNewGroupValue", addNewGroupValue);
                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);

                    _batchExecutionTracker.Execute("CreateTenantEntityTrackingProfile", CreateTenantEntityTrackingProfile);
                    _batchExecutionTracker.Execute("CreateAdminEntityTrackingProfile", CreateAdminEntityTrackingProfile);

                    _batchExecutionTracker.Execute(nameof(TriggerSPOAndOneDriveSync), TriggerSPOAndOneDriveSync);
                    _batchExecutionTracker.Execute(nameof(UpdateReportColumns), UpdateReportColumns);
                    _batchExecutionTracker.Execute(nameof(TriggeringViewsForGraph), TriggeringViewsForGraph);
                    // Appending a number changes the key, so nameof(UpdateViewsForGraph) + 1 is
                    // the string "UpdateViewsForGraph1", which differs from the plain method name.
                    // Several steps below use the same form with suffixes 1, 3, 4, 5 or 10.
                    _batchExecutionTracker.Execute(nameof(UpdateViewsForGraph) + 1,UpdateViewsForGraph);

                    // This block is registered only outside dev mode. The first two calls pass a
                    // third argument, 5, that the other calls leave out.
                    if (!AppConfig.IsDevMode)
                    {
                        _batchExecutionTracker.Execute("ReplaceFullNameForPersistentModels", ReplaceFullNameForPersistentModels, 5);
                        _batchExecutionTracker.Execute("AttributeMigration", AttributeMigration, 5);
                        _batchExecutionTracker.Execute("PatchDeprecatedAlertsAndScheduler", PatchDeprecatedAlertsAndScheduler);
                        _batchExecutionTracker.Execute("PatchForCreatingDelegatedServiceApplication", PatchForCreatingDelegatedServiceApplication);
                    }

                    _batchExecutionTracker.Execute(nameof(CPIDelegationInternalRole), CPIDelegationInternalRole);
                    _batchExecutionTracker.Execute(nameof(PatchAlertPolicyDeploymentStatus) + 5, PatchAlertPolicyDeploymentStatus);
                    

                    // These steps are registered only in dev mode. Many of them drop or rebuild
                    // tables, columns and views.
                    if (AppConfig.IsDevMode)
                    {
                        _batchExecutionTracker.Execute(nameof(DevPatchToUpdateAccountDataSourceTypeAndItsId), DevPatchToUpdateAccountDataSourceTypeAndItsId);
                        _batchExecutionTracker.Execute(nameof(UpdateLabelTableIDColName) + 3, UpdateLabelTableIDColName);
                        _batchExecutionTracker.Execute(nameof(DevsPatchForUserDelegationSettingsTable), DevsPatchForUserDelegationSettingsTable);
                        _batchExecutionTracker.Execute(nameof(UpdateEmailProductAccountAuthInfoForDevs),UpdateEmailProductAccountAuthInfoForDevs);
                        _batchExecutionTracker.Execute(nameof(UpdateViewsForAzureAppCredentials) , UpdateViewsForAzureAppCredentials);
                        _batchExecutionTracker.Execute(nameof(TemppatchForRecreateApplicationViews) + 1, TemppatchForRecreateApplicationViews);
                        _batchExecutionTracker.Execute(nameof(TempPatchToDeleteSpoAttributes), TempPatchToDeleteSpoAttributes);
                        _batchExecutionTracker.Execute(nameof(DevsPatchForWorkflow) + 1, DevsPatchForWorkflow);
                        _batchExecutionTracker.Execute(nameof(DevsPatchForVersionManager) + 1, DevsPatchForVersionManager);
                        _batchExecutionTracker.Execute(nameof(DevsPatchForCPIDelegationTable) + 1, DevsPatchForCPIDelegationTable);
                        _batchExecutionTracker.Execute(nameof(DevsPatchForCPIDelegation), DevsPatchForCPIDelegation);
                        _batchExecutionTracker.Execute(nameof(DevsPatchForFormsAttribute), DevsPatchForFormsAttribute);
                        _batchExecutionTracker.Execute(nameof(defaultRolePatchV1), defaultRolePatchV1);
                        _batchExecutionTracker.Execute(nameof(TempPatchtoLoadProfiledAttributes) + 4, TempPatchtoLoadProfiledAttributes);
                        _batchExecutionTracker.Execute(nameof(TempPatchForRecreateDirectoryRoleMemberViews), TempPatchForRecreateDirectoryRoleMemberViews);
                        _batchExecutionTracker.Execute(nameof(TempPatchForRecreateViews) + 5, TempPatchForRecreateViews);
                        _batchExecutionTracker.Execute(nameof(TempPatchForGraphChanges) + 1, TempPatchForGraphChanges);
                        _batchExecutionTracker.Execute(nameof(DeleteChangedAdminRolesInAD), DeleteChangedAdminRolesInAD);
                        _batchExecutionTracker.Execute(nameof(DevUserGUIDChangedInTeamsAnalytics) + 1, DevUserGUIDChangedInTeamsAnalytics);
                        // Lambdas let methods that take parameters fit the tracker's delegate
                        // form. The key joins the class name, the method name and a number, giving
                        // "UserPresenceEntryUserInfoViewMapCreateView1". The two view maps are
                        // created with different arguments, false here and true below.
                        _batchExecutionTracker.Execute(nameof(UserPresenceEntryUserInfoViewMap) + nameof(UserPresenceEntryUserInfoViewMap.CreateView) + 1, () => UserPresenceEntryUserInfoViewMap.CreateView(false));
                        _batchExecutionTracker.Execute(nameof(CallSessionChatInfoChannelInfoViewMap) + nameof(CallSessionChatInfoChannelInfoViewMap.CreateView) + 1, () => CallSessionChatInfoChannelInfoViewMap.CreateView(true));

                        _batchExecutionTracker.Execute(nameof(TeamsChatMessagFullSync), TeamsChatMessagFullSync);
                        _batchExecutionTracker.Execute(nameof(MultipleReactionPrimaryKeyPatch), MultipleReactionPrimaryKeyPatch);
                        _batchExecutionTracker.Execute(nameof(UpdateCustomDahsboardVersionFrom8To9), UpdateCustomDahsboardVersionFrom8To9);
                    }
                    _batchExecutionTracker.Execute(nameof(PatchForEmailContentColumns) + 3, PatchForEmailContentColumns);
                    _batchExecutionTracker.Execute(nameof(TeamsAnalyticsViewsCreation), TeamsAnalyticsViewsCreation);
                    _batchExecutionTracker.Execute(nameof(UpdateDefaultServiceIdValueForTaskDetail), UpdateDefaultServiceIdValueForTaskDetail);

                    _batchExecutionTracker.Execute(nameof(EnableAdvancedReportingModuleForTenants), EnableAdvancedReportingModuleForTenants);
                    _batchExecutionTracker.Execute(nameof(patchToUpdateRenamedMessageActivitiesPropsInDB), patchToUpdateRenamedMessageActivitiesPropsInDB);
                    _batchExecutionTracker.Execute(nameof(MapCustomRolesToOffice365), MapCustomRolesToOffice365);
                    _batchExecutionTracker.Execute(nameof(UpdateEmailProductAccountAuthInfo), UpdateEmailProductAccountAuthInfo);
                    _batchExecutionTracker.Execute(nameof(TestController.UpdateDroidIdInAzureAppAuthInfo), TestController.UpdateDroidIdInAzureAppAuthInfo);

                    _batchExecutionTracker.Execute(nameof(UpdateInitialStatsPatch) + 10, UpdateInitialStatsPatch);
                    _batchExecutionTracker.Execute(nameof(UpdateSpoStats), UpdateSpoStats);
                    // This step comes after UpdateSpoStats, so the copy from the old tables is
                    // done before they are deleted. It is skipped when the copy failed in this run.
                    if (!_spoStatsCopyFailed)
                    {
                        _batchExecutionTracker.Execute(nameof(DeleteStatTables) + 1, DeleteStatTables);
                    }

                    _batchExecutionTracker.Execute(nameof(moduleTypePatch), moduleTypePatch);
                    _batchExecutionTracker.Execute(nameof(AddDependentItemsInBoardItemsByRoleTable), AddDependentItemsInBoardItemsByRoleTable);
                    _batchExecutionTracker.Execute(nameof(adminTypePatch), adminTypePatch);
                    _batchExecutionTracker.Execute(nameof(PatchRetentionDeploymentServiceId), PatchRetentionDeploymentServiceId);

                    _batchExecutionTracker.Execute(nameof(UpdateScheduledReportExportLocationByInstalledRootMacro), UpdateScheduledReportExportLocationByInstalledRootMacro);

                    _batchExecutionTracker.Execute(nameof(MoveNotifyRelatedDataToNotifyModuleInScheduledReport), MoveNotifyRelatedDataToNotifyModuleInScheduledReport);
                    _batchExecutionTracker.Execute(nameof(MoveNotifyRelatedDataToNotifyModuleInAlert) + 1, MoveNotifyRelatedDataToNotifyModuleInAlert);

                    _batchExecutionTracker.Execute(nameof(RemoveScheduledReportInfoUnwantedColumnsInDB), RemoveScheduledReportInfoUnwantedColumnsInDB);
                    _batchExecutionTracker.Execute(nameof(RemoveAlertPolicyUnwantedColumnsInDB), RemoveAlertPolicyUnwantedColumnsInDB);
                    
                    
                    // The secret and certificate update and the full sync are registered only
                    // outside dev mode, and they come after the column cleanups above.
                    if (!AppConfig.IsDevMode)
                    {
                        _batchExecutionTracker.Execute(nameof(ServiceAppUpdateSecretAndCertificateForAllTenants), ServiceAppUpdateSecretAndCertificateForAllTenants);
                        _batchExecutionTracker.Execute(nameof(TriggerAADFullSync), TriggerAADFullSync);
                    }

                    _batchExecutionTracker.Execute(nameof(UpdateMailboxAutoReplyAutoReplyStateEnum), UpdateMailboxAutoReplyAutoReplyStateEnum);
                    _batchExecutionTracker.Execute(nameof(UpdateMailboxAutoReplyExternalAudienceEnum), UpdateMailboxAutoReplyExternalAudienceEnum);

                    _batchExecutionTracker.Execute(nameof(DropDuplicateColumn), DropDuplicateColumn);

                    _batchExecutionTracker.Execute(nameof(UpdatePatchOS), UpdatePatchOS);
                    
                    // Logs the tracker's execution info for this plugin as JSON once every step
                    // has been handed over. This line is not reached when an exception escapes an
                    // Execute call.
                    Log.Info("Patch progress DoPatch " + Plugin.Office365.name + ": " +
                             BatchExecutionTracker.GetExecutionInfo(Plugin.Office365.name).ToJsonString());
                }
                catch (Exception e)
                {
                    // This catch wraps the whole sequence, so an exception that escapes any
                    // Execute call skips every later step in this run. The exception is logged and
                    // not rethrown.
                    Log.Exception(e);
                }
                finally
                {
                    // Runs on success and on failure alike. It marks the tracker done and stores
                    // the tracker's serialized state as an app event whose key is the product
                    // version followed by "-UpdateStatus-Batch".
                    _batchExecutionTracker.Done();
                    Tracker.UpdateAppEvent(
                        $"{InstallationConfig.productVersion}-UpdateStatus-Batch",
                        Newtonsoft.Json.JsonConvert.SerializeObject(_batchExecutionTracker)
                    );
                }
            }
        }

        /// <summary>
        /// UpdateSpoStats sets this to true when its copy or the cache rebuild fails, and DoPatch
        /// reads it to skip DeleteStatTables. Nothing here resets it to false, so once set it stays
        /// true for the rest of the process.
        /// </summary>
        private static bool _spoStatsCopyFailed;

        /// <summary>
        /// Copies rows from the four old SPO stats tables into the new office365_stats tables with
        /// INSERT ... SELECT, setting site_type to 2 on every copied row. It then rebuilds the
        /// dashboard stats cache. It returns true only when both the copy and the rebuild succeed.
        /// </summary>
        public static bool UpdateSpoStats()
        {
            try
            {
                // The column lists pair up by position, not by name. Most columns keep their
                // names, but the site query maps storage_quota_used_percentage to
                // storage_used_percentage, total_storage to _total_storage and
                // remaning_storage_quota to storage_remaining.
                List<string> queries = new List<string>
                {
                    "INSERT into office365_stats_spoliststats  (site_type, sync_data_update_time, scope_id, profile_id, type_id, total, versioning, versioning_disabled, explicit_permission, irm_enabled, irm_expire, irm_reject, no_crawl, enable_attachment, hidden, empty, scope_type, scope_name) SELECT 2,sync_data_update_time, scope_id, profile_id, type_id, total, versioning, versioning_disabled, explicit_permission, irm_enabled, irm_expire, irm_reject, no_crawl, enable_attachment, hidden, empty, scope_type, scope_name FROM office365_spo_list_stats;",

                    "INSERT into office365_stats_spositestats  (site_type, storage_used_percentage, scope_id, profile_id, scope_type, sync_data_update_time, total, audit_enabled, _total_storage, deny_add_and_customize_pages, pwa_enabled, link_sharing, share_by_email, trim_audit_log, sharing_capabilities_disabled, sharing_capabilities_enabled, sharing_capabilities_external_users, sharing_capabilities_external_and_guest_users, sharing_capabilities_existing_external_users, total_site_users, total_site_groups, total_storage_quota, total_storage_quota_used, storage_remaining, scope_name) SELECT 2, storage_quota_used_percentage, scope_id, profile_id, scope_type, sync_data_update_time, total, audit_enabled, total_storage, deny_add_and_customize_pages, pwa_enabled, link_sharing, share_by_email, trim_audit_log, sharing_capabilities_disabled, sharing_capabilities_enabled, sharing_capabilities_external_users, sharing_capabilities_external_and_guest_users, sharing_capabilities_existing_external_users, total_site_users, total_site_groups, total_storage_quota, total_storage_quota_used, remaning_storage_quota, scope_name FROM office365_spo_site_stats;",

                    "INSERT into office365_stats_spowebstats  (site_type,scope_type, scope_id, profile_id, recycle_bin, syndication, sync_data_update_time, total, inactive, inactive7, inactive180, rss, members_can_share, no_crawl, scope_name, t_type) SELECT 2, scope_type, scope_id, profile_id, recycle_bin, syndication, sync_data_update_time, total, inactive, inactive7, inactive180, rss, members_can_share, no_crawl, scope_name, t_type FROM office365_spo_web_stats;",

                    "INSERT into office365_stats_spositegroupstats (site_type,scanned_member, scope_id, profile_id, scope_type, sync_data_update_time, allow_members_edit_membership, allow_request_to_join_leave, auto_accept_request_to_join_leave, can_current_user_edit_membership, can_current_user_manage_group, can_current_user_view_membership, only_allow_members_view_membership, empty, total, total_member, scope_name) SELECT 2, scanned_member, scope_id, profile_id, scope_type, sync_data_update_time, allow_members_edit_membership, allow_request_to_join_leave, auto_accept_request_to_join_leave, can_current_user_edit_membership, can_current_user_manage_group, can_current_user_view_membership, only_allow_members_view_membership, empty, total, total_member, scope_name FROM office365_spo_site_group_stats;"
                };

                using (var session = DBService.GetSession(false))
                {
                    // All INSERTs run in one transaction: a failure in one table copies none of
                    // them, so the step's next run does not copy a table twice. An old table that
                    // was never created has nothing to copy and is skipped.
                    try
                    {
                        using (var transaction = session.BeginTransaction())
                        {
                            foreach (var query in queries)
                            {
                                // The source table name is the text after the last "FROM " with
                                // trailing semicolons removed. For example, "... FROM
                                // office365_spo_web_stats;" gives office365_spo_web_stats. Each
                                // query must therefore end with its FROM table.
                                if (!DBService.CheckTableExists(query.Substring(query.LastIndexOf("FROM ") + 5).TrimEnd(';')))
                                    continue;
                                session.CreateSQLQuery(query).ExecuteUpdate();
                            }
                            transaction.Commit();
                        }
                    }
                    catch (Exception e)
                    {
                        // This inner catch keeps a copy failure from skipping the cache rebuild
                        // below, while the flag still records the failure.
                        _spoStatsCopyFailed = true;
                        Log.Exception(e);
                    }
                }

                // The dashboard stats cache is rebuilt after the copy, so it reads the new rows.
                // This step returns false when the copy failed.
                DashboardStatsCache.Initialize();
                return !_spoStatsCopyFailed;
            }
            catch (Exception e)
            {
                // Reached when opening the session or rebuilding the cache throws. The flag is set
                // here too, so DoPatch skips DeleteStatTables.
                _spoStatsCopyFailed = true;
                Log.Exception(e);
            }
            return false;
        }

        /// <summary>
        /// Lets the Account and TenantInfo add-ons consume tokens when they are already licensed.
        /// Unlicensed add-ons are only logged, and their flag is left as it is. The licenser is
        /// initialized before any GetAddOn call. ComputedLicenseDetails.Set runs once after the
        /// loop, when both flags have been handled.
        /// </summary>
        public static bool SetCanConsumeTokensForAlreadyLicensedAddOns()
        {
            try
            {
                var addOnTypes = new string[] { typeof(Account).FullName, typeof(Zalmevan.Office365.Operations.Setup.Tenant.TenantInfo).FullName };
                CostableEntityLicenser.Initialize();
                foreach (string packName in addOnTypes)
                {
                    // A null add-on would throw on isLicensed. The catch below then logs it and
                    // the step returns false.
                    var cost = CostableEntityLicenser.GetAddOn(packName);
                    if (cost.isLicensed)
                    {
                        Log.Info($"Setting CanConsumeTokens to true as the {cost.packName} ({cost.packDisplayName}) is licensed");
                        cost.CanConsumeTokens = true;
                    }
                    else
                    {
                        Log.Info($"Not setting CanConsumeTokens to true as the {cost.packName} ({cost.packDisplayName}) is not licensed");
                    }
                }

                ComputedLicenseDetails.Set();

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }

        /// <summary>
        /// Swaps the names of the id and tenantid columns in the table of each entity mapped by a
        /// JoinedSubclassMapping in the Zalmevan.Office365 assembly. A table is swapped only while
        /// its tenantid column has type uuid. The step returns false if that assembly is not
        /// loaded, because First throws, or if any rename fails.
        /// </summary>
        public static bool SwapAuditIdsName()
        {
            try
            {
                var types = PluginManager.LoadedAssemblies.Where(x => x.GetName().Name == "Zalmevan.Office365").First().GetTypes();

                foreach (var type in types)
                {
                    // IsInterface is tested first because interfaces have a null BaseType, which
                    // would throw on IsGenericType.
                    if (!type.IsInterface && type.BaseType.IsGenericType)
                    {
                        if (type.BaseType.GetGenericTypeDefinition() == typeof(NHibernate.Mapping.ByCode.Conformist.JoinedSubclassMapping<>))
                        {
                            var entityType = type.BaseType.GetGenericArguments().First();
                            string ID = "id";
                            string TENT = "tenantid";
                            string TEMP = "tempid";
                            // The table name is lower-cased before the check. The check looks only
                            // at tenantid's type.
                            var TENTUPPER = DbPatchHelper.CheckColumnType(PersistentManager.NHibernatePersistentManager.GetTableName(entityType).ToLower(), TENT, new List<string> { "uuid" });

                            if (TENTUPPER)
                            {
                                // Two columns cannot trade names directly, so three renames are
                                // needed. First id moves to tempid to free its name, then tenantid
                                // takes id, then tempid takes tenantid. A failure between renames
                                // leaves a tempid column in the table and returns false.
                                DbPatchHelper.RenameColumnName(entityType, ID, TEMP); // id to temp
                                DbPatchHelper.RenameColumnName(entityType, TENT, ID); // tentid to id
                                DbPatchHelper.RenameColumnName(entityType, TEMP, TENT); // temp to tenantid
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Outside dev mode, sends a configuration profile request for each ManagementProfileInfo
        /// row. Each request runs inside its own MicroserviceContext.ForProduct scope built from {
        /// 1 }, which is disposed after the request. No exception is caught here. When none is
        /// thrown, the step returns true, including in dev mode, where it does nothing.
        /// </summary>
        public static bool MapCustomRolesToOffice365()
        {
            if (!AppConfig.IsDevMode)
            {
                foreach (ManagementProfileInfo profileInfo in DBService.FetchDatabaseItems<ManagementProfileInfo>(null, null, 1000))
                {
                    using (MicroserviceContext.ForProduct(new int[] { 1 }))
                    {
                        ConfigurationProfileServiceIdMap.CreateConfigurationProfileRequest(profileInfo);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Runs the persistent manager's NHibernate schema update and reports success. Exceptions
        /// reach the caller.
        /// </summary>
        public static bool UpdateSchema()
        {
            PersistentManager.NHibernatePersistentManager.UpdateSchema();
            return true;
        }

        /// <summary>
        /// Copies each DynamicTableMetaDataInfo's viewInfo into oldViewInfo and saves the rows one
        /// at a time, in ascending persistentModel order. An empty table changes nothing and still
        /// returns true.
        /// </summary>
        public static bool CopyViewInfoToOldViewInfo()
        {
            List<Order> loolupOrders = new List<Order>() { Order.Asc("persistentModel") };
            foreach (DynamicTableMetaDataInfo dynamicTableMetaDataInfo in DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(null, loolupOrders))
            {
                dynamicTableMetaDataInfo.oldViewInfo = dynamicTableMetaDataInfo.viewInfo;
                DBService.Update(dynamicTableMetaDataInfo);
            }

            return true;
        }

        public static bool PatchDeprecatedAlertsAndScheduler()
        {
            try
            {
                // Both deprecated report ids map to 0, and the same map goes to the alert policy
                // handler and the scheduler handler.
                var newIdWithDeprecatedIds = new Dictionary<int, int>() { { 149, 0 }, { 150, 0 } };

                Log.Info("Onholding the deprecated alerts policies...");
                // Each handler call has its own ExceptionUtil.Try wrapper, so the outer catch sees
                // only what those wrappers let through.
                ExceptionUtil.Try(() => DeprecatedReportsHandler.ReplaceDeprecatedReportsInAlertPolicies(newIdWithDeprecatedIds));

                Log.Info("Replacing deprecated reports in schedulers...");
                ExceptionUtil.Try(() => DeprecatedReportsHandler.ReplaceDeprecatedReportsInSchedulers(newIdWithDeprecatedIds));

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }

        /// <summary>
        /// Creates the internal delegation role for each Account row by its id. There is no catch,
        /// so the first failure stops the loop and reaches the caller.
        /// </summary>
        public static bool CPIDelegationInternalRole()
        {
            foreach (Account account in DBService.FetchDatabaseItems<Account>(null, null, 1000))
            {
                ConfigurationProfileDelegation.CreateInternalRole(account.id);
            }
            return true;
        }

        /// <summary>
        /// Records the operating system string as the "6000_Patch_OS" app event. A failure is
        /// logged as an error and returns false.
        /// </summary>
        public static bool UpdatePatchOS()
        {
            try
            {
                Tracker.UpdateAppEvent("6000_Patch_OS", WindowsUtil.GetOperatingSystem());
                return true;
            }
            catch (Exception e)
            {
                Log.Error($"UpdatePatchOS returns error : {e}");
                return false;
            }
        }

        /// <summary>
        /// Sets the default value of RetentionConfig's ServiceId column to 1. An error is logged
        /// and returns false.
        /// </summary>
        public static bool PatchRetentionDeploymentServiceId()
        {
            try
            {
                DbPatchHelper.UpdateDefaultValueForColumn(typeof(RetentionConfig), "ServiceId", 1, false);
                return true;
            }
            catch (Exception e)
            {
                Log.Error($"The PatchRetentionDeploymentServiceId returns error : {e}");
                return false;
            }
        }

        /// <summary>
        /// Sets the default of AlertPolicy's is_deployed column to false before the loader patches
        /// deployment status. The step returns the loader's result, so a false from the loader also
        /// marks the step as failed.
        /// </summary>
        public static bool PatchAlertPolicyDeploymentStatus()
        {
            try
            {
                DbPatchHelper.UpdateDefaultValueForColumn(typeof(Zalmevan.ProductCore.Essentials.Alerting.AlertPolicy), "is_deployed", false);
                return DefaultAlertPolicyLoader.PatchAlertPolicyDeploymentStatus();
            }
            catch (Exception e)
            {
                Log.Error($"The PatchAlertPolicyDeploymentStatus returns error : {e}");
                return false;
            }
        }



        /// <summary>
        /// Drops four management template tables in one statement. IF EXISTS lets the step succeed
        /// when some or all of them are already gone.
        /// </summary>
        public static bool DropMgmtObjectTemplateTables()
        {
            try
            {
                using (var session = DBService.GetSession(false))
                {
                    string sql = "DROP TABLE IF EXISTS productcore_management_template_object_detail_info, productcore_management_template_object_info, productcore_management_template_object_tracker, productcore_template_applied_objects;";
                    session.CreateSQLQuery(sql).ExecuteUpdate();
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Deletes a NotifierTemplate row only when isTemplate and isDefault are both true, because
        /// the conjunction ANDs the two equality restrictions.
        /// </summary>
        public static bool DeleteReminderTemplates()
        {
            try
            {
                Conjunction filter = new Conjunction();
                filter.Add(Restrictions.Eq("isTemplate", true));
                filter.Add(Restrictions.Eq("isDefault", true));

                DBService.DeleteDatabaseItems<NotifierTemplate>(filter);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        // Only For Developers
        public static bool DevsPatchForVersionManager()
        {
            try
            {
                // Both tables are dropped before UpdateSchema, so the schema update finds them
                // missing and creates them from the current mappings.
                DBService.DropTable("productcore_version_manager");
                DBService.DropTable("productcore_delegation_intra_source_role");
                PersistentManager.NHibernatePersistentManager.UpdateSchema();  
                return true;
            }
            catch (Exception e)
            {
                Log.Error($"The DevsPatchForVersionManager returns error : {e}");
                return false;
            }
        }

        /// <summary>
        /// Returns the result of TeamsAnalyticsCPanel.CreateViews unchanged.
        /// </summary>
        public static bool TeamsAnalyticsViewsCreation()
        {
            return TeamsAnalyticsCPanel.CreateViews();
        }
        
        /// <summary>
        /// Drops the intra_source_role_id column from UserDelegationSettings's table. A failure
        /// returns false without logging.
        /// </summary>
        public static bool DevsPatchForUserDelegationSettingsTable()
        {
            try
            {
                DbPatchHelper.DropColumn(typeof(UserDelegationSettings), "intra_source_role_id");  
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces profile_id with the old item_id column. profile_id is dropped first so the
        /// rename has a free name. Once item_id is gone, the check makes another run a no-op that
        /// returns true.
        /// </summary>
        public static bool DevsPatchForCPIDelegationTable()
        {
            try
            {
                if(DbPatchHelper.CheckColumnExists("productcore_delegation_configuration_profile_delegation", "item_id")) {
                    DbPatchHelper.DropColumn(typeof(ConfigurationProfileDelegation), "profile_id");
                    DbPatchHelper.RenameColumnName(typeof(ConfigurationProfileDelegation), "item_id", "profile_id");  
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        /// <summary>
        /// Deletes the Attributes rows whose persistentModel is "Forms". Errors return false
        /// without logging.
        /// </summary>
        public static bool DevsPatchForFormsAttribute()
        {
            try
            {
                DBService.DeleteDatabaseItems<Attributes>(Restrictions.Eq("persistentModel", "Forms"));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Drops the configuration profile delegation table, then runs the schema update right away
        /// so the table is created again from its mapping.
        /// </summary>
        public static bool DevsPatchForCPIDelegation()
        {
            try
            {
                DBService.DropTable("productcore_delegation_configuration_profile_delegation");
                PersistentManager.NHibernatePersistentManager.UpdateSchema();  
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets is_latest_version to true on the highest version of each profile among rows with
        /// draft_id 0. For example, non-draft versions 1, 2 and 3 of one profile flag only version
        /// 3. Rows already set to true are not changed back to false.
        /// </summary>
        public static bool DevsPatchForWorkflow()
        {
            // do not delete this patch since dev machine can be updated from production or any other older versions directly
            try
            {
                string sql = @"update public.productcore_workflow_workflow_profile set is_latest_version = true where ( profile_id , version ) in ( select profile_id,max(version) from productcore_workflow_workflow_profile where draft_id = 0 group by profile_id)";
                DBService.GetSession().CreateSQLQuery(sql).ExecuteUpdate();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Does no work and returns true. DoPatch registers it under the key "SamplePatchFunction".
        /// </summary>
        public static bool SamplePatchFunction()
        {
            return true;
        }
    }
}
