/*
 * Runs one-time database and configuration migrations for the Office 365 plugin during startup,
 * before data is loaded. A static BatchExecutionTracker, keyed by an id built from the product
 * version and plugin name, reports whether any step is still pending. DoPreLoadPatch then hands
 * each step to the tracker by name in a fixed order. Some steps run only in dev mode and one runs
 * only outside it. The steps shown here return bool and rename, drop or re-key columns and tables
 * through DbPatchHelper and DBService, or run raw SQL through NHibernate sessions.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.MicrosoftTeam;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.TeamsEntities;
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CommonSettings;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Helpers.Patch
{
    public partial class Office365_Version_5136_to_6000
    {
        /// <summary>
        /// Shared by every entry point of this class; it is created once, with the patch id, in the
        /// static constructor.
        /// </summary>
        private static BatchExecutionTracker _batchExecutionTracker;
        /// <summary>
        /// With productVersion V and plugin name N, this holds "Patch-V-N". That value identifies
        /// this patch to the tracker.
        /// </summary>
        private static string patchId;
        private static List<User> updatedUsersList;

        /// <summary>
        /// The runtime runs this once, before any static member is first used, so NoPatch and
        /// DoPreLoadPatch always find the id and the tracker already set up.
        /// </summary>
        static Office365_Version_5136_to_6000()
        {
            patchId = "Patch-" + InstallationConfig.productVersion + "-" + Plugin.Office365.name;
            _batchExecutionTracker = new BatchExecutionTracker(patchId, true);
            updatedUsersList = new List<User>();
        }

        /// <summary>
        /// Passes straight through to the tracker's NoPatch for this patch id.
        /// </summary>
        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }

        /// <summary>
        /// Does nothing unless the tracker reports a pending task. Steps are passed to Execute one
        /// after another, so their order here is their run order. Any exception that escapes the
        /// sequence is logged once, and every later step in this call is skipped.
        /// </summary>
        public static void DoPreLoadPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    // LoadPuRuleXls is the one step that runs only outside dev mode.
                    if (!AppConfig.IsDevMode)
                    {
                        _batchExecutionTracker.Execute("LoadPuRuleXls", LoadPuRuleXls);
                    }
                    _batchExecutionTracker.Execute("PatchForScopeTypeTenantInfo", PatchForScopeTypeTenantInfo);
                    _batchExecutionTracker.Execute("CopyViewInfoToOldViewInfo", CopyViewInfoToOldViewInfo);
                    _batchExecutionTracker.Execute("DeleteServiceAccountTableInfo", DeleteServiceAccountTableInfo);
                    // Appending a number makes the step name a different string: here
                    // "TenantEntityTrackingPatch" + 1 gives "TenantEntityTrackingPatch1". Changing
                    // the suffix therefore gives the tracker a name it has not seen before.
                    _batchExecutionTracker.Execute("TenantEntityTrackingPatch" + 1, TenantEntityTrackingPatch);
                    _batchExecutionTracker.Execute("AddTenantsToOffice365Service", AddTenantsToOffice365Service);
                    _batchExecutionTracker.Execute("ModifyRoleFlagsColumn" + 5, ModifyRoleFlagsColumn);
                    _batchExecutionTracker.Execute("UpdateAzureADObjectColumns" + 1, UpdateAzureADObjectColumns);
                    _batchExecutionTracker.Execute("ModifyColumnsInAzureApplication", ModifyColumnsInAzureApplication);
                    _batchExecutionTracker.Execute("ModifyColumnsInServicePrincipal", ModifyColumnsInServicePrincipal);
                    _batchExecutionTracker.Execute("UpdatePrimaryKeys" + 1, UpdatePrimaryKeys);
                    _batchExecutionTracker.Execute("CommonServiceSync" + 9, CommonServiceSync);
                    _batchExecutionTracker.Execute("SwapAuditIdsName" + 1, SwapAuditIdsName);
                    _batchExecutionTracker.Execute("UpdateTaskDetailColumnTypeToText", UpdateTaskDetailColumnTypeToText);
                    // Existing joined-subclass views are dropped on the line before they are
                    // recreated on the next one.
                    _batchExecutionTracker.Execute("DropAllJoinedSubClassesView", DropAllJoinedSubClassesView);
                    _batchExecutionTracker.Execute("CreateViewsForAllJoinedSubClasses", CreateViewsForAllJoinedSubClasses);
                    // This block runs only in dev mode. Inside it, DevRenameServiceAppInfoV2 runs
                    // before the service-app primary-key step further below.
                    if (AppConfig.IsDevMode)
                    {
                        _batchExecutionTracker.Execute("ShortenDPMTablesPrefix" + 8, ShortenDPMTablesPrefix);
                        _batchExecutionTracker.Execute("ClearOldSelectedColumnEntriesInAlerts" + 1, ClearOldSelectedColumnEntriesInAlerts);
                        _batchExecutionTracker.Execute("ClearOldSelectedColumnEntriesInReminder" + 21, ClearOldSelectedColumnEntriesInReminder);
                        _batchExecutionTracker.Execute("RecreateTemplateSelectedColumnEntriesInReminder" + 2, RecreateTemplateSelectedColumnEntriesInReminder);
                        _batchExecutionTracker.Execute("ClearOldViewsReminder" + 12, ClearOldViewsReminder);
                        _batchExecutionTracker.Execute("DEVPatchCategoryUpdationForDPM" + 1, DEVPatchCategoryUpdationForDPM);
                        _batchExecutionTracker.Execute("NotificationInfoObjectIdUpdateDevPatch" + 2, NotificationInfoObjectIdUpdateDevPatch);
                        _batchExecutionTracker.Execute("DeleteMistakeDPMMetaData", DeleteMistakeDPMMetaData);
                        _batchExecutionTracker.Execute("updatePrimaryConstraintInEmailMessageActivities", updatePrimaryConstraintInEmailMessageActivities);
                        _batchExecutionTracker.Execute("patchToUpdateRenamedMessageActivitiesPropsInDB", patchToUpdateRenamedMessageActivitiesPropsInDB);
                        _batchExecutionTracker.Execute("DevPatchToRenameFolderDeletionStateInMailFolderView", DevPatchToRenameFolderDeletionStateInMailFolderView);
                        _batchExecutionTracker.Execute("DevPatchToRenameFolderEmailActivitiesInMailFolderView", DevPatchToRenameFolderEmailActivitiesInMailFolderView);
                        _batchExecutionTracker.Execute("DevelopmentPatchForFullNameChanges" + 3, DevelopmentPatchForFullNameChanges);
                        _batchExecutionTracker.Execute("TempPatchToDeletePuRuleTables" + 3, TempPatchToDeletePuRuleTables);
                        _batchExecutionTracker.Execute("LoadAllPuRuleAttributes" + 60, LoadAllPuRuleAttributes);
                        _batchExecutionTracker.Execute("LoadAllAttributes" + 1, LoadAllAttributes);
                        _batchExecutionTracker.Execute("ReInitReminderTableAndView" + 10, ReInitReminderTableAndView);
                        _batchExecutionTracker.Execute("DropMgmtObjectTemplateTables" + 1, DropMgmtObjectTemplateTables);
                        _batchExecutionTracker.Execute("ChatMessageDevPatchToUpdateEnumValues" + 5, ChatMessageDevPatchToUpdateEnumValues);
                        _batchExecutionTracker.Execute("DevCreateUserPresenceView" + 1, DevCreateUserPresenceView);
                        _batchExecutionTracker.Execute("DevRenameServiceAppInfoV2", DevRenameServiceAppInfoV2);
                        _batchExecutionTracker.Execute("UpdateServiceAppPermission" + 1, UpdateServiceAppPermission);
                        _batchExecutionTracker.Execute("RenameTeamsUserEntityColumns", RenameTeamsUserEntityColumns);
                        _batchExecutionTracker.Execute("removeGuidFilesInWorkflowAndCustomDashboardPath", removeGuidFilesInWorkflowAndCustomDashboardPath);
                        _batchExecutionTracker.Execute("UpdatePrimaryKeyForServiceAppRoleAssignment", UpdatePrimaryKeyForServiceAppRoleAssignment);
                        _batchExecutionTracker.Execute("UpdatePrimaryKeyForAzureAppCredentials", UpdatePrimaryKeyForAzureAppCredentials);
                        _batchExecutionTracker.Execute("RenameCostableEntityColumns", RenameCostableEntityColumns);
                    }
                    // This step is called in every mode, but its body does work only outside dev
                    // mode.
                    _batchExecutionTracker.Execute("UpdatePrimaryKeyForServiceAppInfo", UpdatePrimaryKeyForServiceAppInfo);
                    _batchExecutionTracker.Execute("DeleteServiceAppInfoDataForDeletedTenants", DeleteServiceAppInfoDataForDeletedTenants);
                    _batchExecutionTracker.Execute("UpdateClientRequestIdTypeGuidToString", UpdateClientRequestIdTypeGuidToString);
                    _batchExecutionTracker.Execute("removeallxls", removeallxls);
                    _batchExecutionTracker.Execute("removealljson", removealljson);
                    // Reuses a step defined on Version_5135_to_5136 under this patch's tracker.
                    _batchExecutionTracker.Execute("UpdateMailTraceColumnTypeToText", Version_5135_to_5136.UpdateMailTraceColumnTypeToText);
                    // Logs the tracker's execution info for the plugin as JSON after the whole
                    // sequence has been attempted.
                    Log.Info("Patch progress DoPreLoadPatch " + Plugin.Office365.name + ": " + BatchExecutionTracker.GetExecutionInfo(Plugin.Office365.name).ToJsonString());
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, " ");
                }
            }
        }

        /// <summary>
        /// For each listed table, a legacy column is moved to its new name only when the legacy
        /// column still exists. Any column that already has the target name is dropped first, so
        /// the rename cannot clash with it. The status and on-hold-reason columns are handled
        /// separately and in the same way. Returns true once every table is processed. An exception
        /// is logged and returns false; tables handled before the failure keep their changes.
        /// </summary>
        public static bool RenameCostableEntityColumns()
        {
            try
            {
                string currentName = "status";
                string renamedName = StringUtil.CamelCaseToUnderscroreCase("CostingStatus");

                string currentOnHoldReasonName = "on_hold_reason";
                string renamedOnHoldReasonName = StringUtil.CamelCaseToUnderscroreCase("CostingOnHoldReason");

                var accountTableType = "productcore_account";
                var ymTenantInfoTableType = "office365_tenant_info";
                var adTenantInfoTableType = "ad_ad_tenant_info";
                var adobjectsTableType = "ad_entities_ad_computers_entity";

                // Type.GetType with an assembly-qualified name returns null when the type cannot
                // be resolved. In that case the dictionary holds null for these two tables.
                var adTenantInfoType = Type.GetType("Zalmevan.ActiveDirectory.Operations.Setup.Tenant.AdTenantInfo, Zalmevan.ActiveDirectory");
                var adobjectsType = Type.GetType("Zalmevan.ActiveDirectory.ADEntities.ADComputersEntity,Zalmevan.ActiveDirectory");

                // Keys are the physical table names used for the existence checks. Values are the
                // mapped types that DbPatchHelper uses for the drop and the rename.
                Dictionary<string, Type> costableEntityTables = new Dictionary<string, Type>
            {
                { MailboxMonitoringEntityMap.tableName, typeof(ExchangeMailboxEntity) },
                { SharepointEntityMap.tableName, typeof(SharepointEntity) },
                { OneDriveEntityMap.tableName, typeof(OneDriveEntity) },
                { TeamsUserEntityMap.tableName, typeof(TeamsUserEntity) },
                { TeamsChannelEntityMap.tableName, typeof(TeamsChannelEntity) },
                { accountTableType, typeof(Account) },
                { ymTenantInfoTableType, typeof(TenantInfo) },
                { adTenantInfoTableType, adTenantInfoType },
                { adobjectsTableType, adobjectsType }
            };

                foreach (var costableEntityTable in costableEntityTables)
                {
                    // If the table no longer has a "status" column, the table is skipped for this
                    // pair. A second run therefore changes nothing.
                    if (DbPatchHelper.CheckColumnExists(costableEntityTable.Key, currentName))
                    {
                        Log.Info($"Dropping column '{renamedName}' from '{costableEntityTable.Key}' for {costableEntityTable.Value.FullName}");
                        DbPatchHelper.DropColumn(costableEntityTable.Value, renamedName);

                        Log.Info($"Renaming column '{currentName}' to '{renamedName}' in {costableEntityTable.Key} for {costableEntityTable.Value.FullName}");
                        DbPatchHelper.RenameColumnName(costableEntityTable.Value, currentName, renamedName);
                    }
                    // The check runs independently of the status check above, so a table can have
                    // one column renamed and not the other.
                    if (DbPatchHelper.CheckColumnExists(costableEntityTable.Key, currentOnHoldReasonName))
                    {
                        Log.Info($"Dropping column '{renamedOnHoldReasonName}' from '{costableEntityTable.Key}' for {costableEntityTable.Value.FullName}");
                        DbPatchHelper.DropColumn(costableEntityTable.Value, renamedOnHoldReasonName);

                        Log.Info($"Renaming column '{currentOnHoldReasonName}' to '{renamedOnHoldReasonName}' in {costableEntityTable.Key} for {costableEntityTable.Value.FullName}");
                        DbPatchHelper.RenameColumnName(costableEntityTable.Value, currentOnHoldReasonName, renamedOnHoldReasonName);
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
        /// Reports success unconditionally; any exception from CreateView propagates to the
        /// tracker.
        /// </summary>
        public static bool DevCreateUserPresenceView()
        {
            UserPresenceUserInfoViewMap.CreateView(false);
            return true;
        }

        /// <summary>
        /// Rebuilds the primary key of the ServicePrincipalAppRoleAssignedTo table as the composite
        /// of resource, tenant, app role and principal columns. Failures are logged and return
        /// false.
        /// </summary>
        public static bool UpdatePrimaryKeyForServiceAppRoleAssignment()
        {
            try
            {
                List<string> columns = new List<string>() { StringUtil.CamelCaseToUnderscroreCase("resourceId"), StringUtil.CamelCaseToUnderscroreCase("tenantId"), StringUtil.CamelCaseToUnderscroreCase("appRoleId"), StringUtil.CamelCaseToUnderscroreCase("principalId") };
                DbPatchHelper.UpdatePrimaryKey(DirectoryObject.GetTableName(typeof(ServicePrincipalAppRoleAssignedTo)), columns);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the AzureApplicationCredentials primary key as the composite of key id, tenant,
        /// app object id and credential type. Failures are logged and return false.
        /// </summary>
        public static bool UpdatePrimaryKeyForAzureAppCredentials()
        {
            try
            {
                List<string> columns = new List<string>() { StringUtil.CamelCaseToUnderscroreCase("keyId"), StringUtil.CamelCaseToUnderscroreCase("tenantId"), StringUtil.CamelCaseToUnderscroreCase("appObjectId"), StringUtil.CamelCaseToUnderscroreCase("credentialType") };
                DbPatchHelper.UpdatePrimaryKey(DirectoryObject.GetTableName(typeof(AzureApplicationCredentials)), columns);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Acts only outside dev mode, and only while the legacy "tenantid" column exists, so it
        /// returns true without changes on later runs. The primary key is rebuilt last because it
        /// names tenant_id, which exists only after the rename.
        /// </summary>
        public static bool UpdatePrimaryKeyForServiceAppInfo()
        {
            if (!AppConfig.IsDevMode)
            {
                if (DbPatchHelper.CheckColumnExists("office365_service_app_info", "tenantid"))
                {
                    // Any tenant_id column already present is dropped so that the legacy column
                    // can take its name.
                    DbPatchHelper.DropColumn(typeof(ServiceAppInfo), "tenant_id");
                    DbPatchHelper.RenameColumnName(typeof(ServiceAppInfo), "tenantid", "tenant_id");
                    DbPatchHelper.UpdateDefaultValueForColumn(typeof(ServiceAppInfo), "serviceAppType", 0);
                    DbPatchHelper.UpdateDefaultValueForColumn(typeof(ServiceAppInfo), "SignInAudience", "AzureADMyOrg");
                    DbPatchHelper.UpdatePrimaryKey("office365_service_app_info", new List<string>() { "tenant_id", StringUtil.CamelCaseToUnderscroreCase("serviceAppType") });
                }
            }
            return true;
        }

        /// <summary>
        /// When a v2 table exists, the current office365_service_app_info table is dropped and the
        /// v2 table is renamed into its place. Rows in the dropped table are not carried over. The
        /// drop has to come first so the target name is free for the rename.
        /// </summary>
        public static bool DevRenameServiceAppInfoV2()
        {
            if (DBService.CheckTableExists("office365_service_app_info_v2"))
            {
                DBService.DropTable("office365_service_app_info");
                DbPatchHelper.RenameTable("office365_service_app_info_v2", "office365_service_app_info");
                DbPatchHelper.RenameColumnName(typeof(ServiceAppInfo), "service_application_name_int", StringUtil.CamelCaseToUnderscroreCase("serviceAppType"));
            }
            return true;
        }

        /// <summary>
        /// Sets the TenantInfo scope_type default to 1. It then overwrites scope_type with 50 on
        /// every row of ad_ad_tenant_info, because the update has no where clause. There is no try
        /// block, so an exception goes to the tracker.
        /// </summary>
        public static bool PatchForScopeTypeTenantInfo()
        {
            DbPatchHelper.UpdateDefaultValueForColumn(typeof(TenantInfo), "scope_type", 1);
            using (ISession session = DBService.GetSession(false))
            {
                string updateSql = "update ad_ad_tenant_info set scope_type = :defaultValue";
                // The value 50 is bound as a named parameter rather than built into the SQL text.
                session.CreateSQLQuery(updateSql)
                        .SetParameter("defaultValue", 50)
                        .ExecuteUpdate();
            }
            return true;
        }

        /// <summary>
        /// Converts text message-type columns into integer columns: 1 for 'message' and 2 for any
        /// other non-null value. An outer failure is logged and returns false, and tables already
        /// converted stay converted.
        /// </summary>
        private static bool ChatMessageDevPatchToUpdateEnumValues()
        {
            try
            {
                string query = "";
                try
                {
                    // Only the first table of the later loop is checked. If it already has
                    // lastmessage_type_s, the whole method returns true at once.
                    if (DbPatchHelper.CheckColumnExists("ms_teams_chat_chat_window", "lastmessage_type_s"))
                    {
                        return true;
                    }

                    // Failures in this block are logged by the inner catch. Execution then
                    // continues to the table loop below.
                    DbPatchHelper.RenameColumnName(typeof(Messages), "message_type_s", "message_type");

                    using (ISession session = DBService.GetSession(false))
                    {
                        query = "update ms_teams_chat_base_table_all_messages set message_type_int = 1 where message_type = 'message'";
                        session.CreateSQLQuery(query).ExecuteUpdate();
                        // SQL "<>" is not true for NULL, so rows whose message_type is NULL match
                        // neither update and keep their existing message_type_int.
                        query = "update ms_teams_chat_base_table_all_messages set message_type_int = 2 where message_type <> 'message'";
                        session.CreateSQLQuery(query).ExecuteUpdate();
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }

                // Table names come from this fixed list and are joined directly into the DDL and
                // update statements.
                List<string> tables = new List<string>() { "ms_teams_chat_chat_window", "ms_teams_chat_chat_window_member", "ms_teams_entity_teams_channel_entity" };
                foreach (string table in tables)
                {
                    query = "";
                    using (ISession session = DBService.GetSession(false))
                    {
                        // The text column is renamed first, so the new integer column can take the
                        // original name lastmessage_type. The two updates then read from the
                        // renamed _s column.
                        query = "alter table " + table + " rename column lastmessage_type to lastmessage_type_s";
                        session.CreateSQLQuery(query).ExecuteUpdate();

                        query = "alter table " + table + " add lastmessage_type int4";
                        session.CreateSQLQuery(query).ExecuteUpdate();

                        query = "update " + table + " set lastmessage_type = 1 where lastmessage_type_s = 'message'";
                        session.CreateSQLQuery(query).ExecuteUpdate();

                        query = "update " + table + " set lastmessage_type = 2 where lastmessage_type_s <> 'message'";
                        session.CreateSQLQuery(query).ExecuteUpdate();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Registers a bit-array length equal to the number of DirectoryRoleTemplates.config
        /// entries, then calls BitArrayLength.Initialize. Both happen before the sync runs. Any
        /// exception is logged and returns false.
        /// </summary>
        private static bool CommonServiceSync()
        {
            try
            {
                var directoryRoleTemplatesConfigList = Plugin.Office365.ReadConfigFile<List<DirectoryRoleTemplatesInfo>>("DirectoryRoleTemplates.config", false);
                BitArrayLength.SetBitArrayLengthsByColumnName(typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName, directoryRoleTemplatesConfigList.Count(), "");
                BitArrayLength.Initialize();

                // DeleteDatabaseItemsUsingType is called for ProductUser and
                // ProductDataSourceMapping before CommonService.Sync. Droid ids and admin manager
                // ids are updated only after the sync.
                DBService.DeleteDatabaseItemsUsingType(typeof(ProductUser), null);
                DBService.DeleteDatabaseItemsUsingType(typeof(ProductDataSourceMapping), null);
                CommonService.Sync();
                ProductUser.TryDroidIdUpdate();
                Account.UpdateManagerIdsForAllAdmins();
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// The tenant scope cache is initialized before the permission update. The update's result
        /// becomes this step's result.
        /// </summary>
        private static bool UpdateServiceAppPermission()
        {
            ScopeInfoCache<TenantInfo>.Initialize();
            return ServiceAppManagement.UpdateServiceAppPermissionForAllTenants(Config.ServiceApplicationType.ZalmevanServiceApplication);
        }

        /// <summary>
        /// Drops any existing chatContentVisibility column, then renames collect_message_content
        /// into it. A second run finds no collect_message_content column and changes nothing.
        /// </summary>
        private static bool RenameTeamsUserEntityColumns()
        {
            if (DbPatchHelper.CheckColumnExists("ms_teams_entity_teams_user_entity", "collect_message_content"))
            {
                DbPatchHelper.DropColumn(typeof(TeamsUserEntity), StringUtil.CamelCaseToUnderscroreCase("chatContentVisibility"));
                DbPatchHelper.RenameColumnName(typeof(TeamsUserEntity), "collect_message_content", StringUtil.CamelCaseToUnderscroreCase("chatContentVisibility"));
            }

            return true;
        }

        /// <summary>
        /// Requests a UserMessages module sync for each tenant the TenantInfo scope cache yields.
        /// Returns true regardless of the sync outcomes.
        /// </summary>
        private static bool TeamsChatMessagFullSync()
        {
            foreach (TenantInfo tenantInfo in ScopeInfoCache<TenantInfo>.GetEnumerator())
            {
                TeamsAnalyticsCPanel.SyncModules(tenantInfo.TenantId, TeamsAnalyticsModuleType.UserMessages, true);
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the key only when reaction_type is not yet part of it, so repeated runs leave
        /// an updated key alone. The new six-column key adds reaction_type to tenant, message,
        /// chat, chat type and reacting user. Rows that differ only in reaction type can then
        /// coexist.
        /// </summary>
        private static bool MultipleReactionPrimaryKeyPatch()
        {
            List<string> list = DbPatchHelper.GetPrimaryKeyColumns(BaseTableAllMessageReactionsMap.tableName, false);
            if (!list.Contains("reaction_type"))
            {
                DbPatchHelper.UpdatePrimaryKey(BaseTableAllMessageReactionsMap.tableName, new List<string> { StringUtil.CamelCaseToUnderscroreCase("TenantId"), StringUtil.CamelCaseToUnderscroreCase("messageId"), StringUtil.CamelCaseToUnderscroreCase("chatId"), StringUtil.CamelCaseToUnderscroreCase("chatType"), StringUtil.CamelCaseToUnderscroreCase("reactedUserId"), "reaction_type" });
            }
            return true;
        }
    }
}
