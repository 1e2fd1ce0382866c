/*
 * Upgrade steps for one version migration, each a static method that makes a single data, schema,
 * cache or file change and returns a bool for success. Most steps wrap their work in try/catch,
 * log the exception and return false. DeleteChangedAdminRolesInAD and
 * DevUserGUIDChangedInTeamsAnalytics return true even after logging a failure, and
 * UpdateCustomDahsboardVersionFrom8To9 returns true whether or not the version was bumped. Column
 * renames and table renames first check the current state, so running them again leaves the
 * database unchanged. View and column changes go through DBService.RebuildViewsOnTable, which
 * receives the affected types and a callback holding the actual change.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.View;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.AutomatedDataCollection.JoinedSubClassMapping;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Dashboard;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Utils;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Authentication.Models;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject;
using Zalmevan.Office365.MicrosoftTeam.Call.View;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Chat.Views;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Configurations;
using System.IO;

namespace Zalmevan.Office365.Helpers.Patch
{
    public partial class Office365_Version_5136_to_6000
    {

        #region Schema change

        /// <summary>
        /// Returns whatever the generator reports. Unlike most steps here it has no try/catch, so
        /// an exception reaches the caller instead of becoming false.
        /// </summary>
        private static bool CreateViewsForAllJoinedSubClasses()
        {
            var generator = new JoinedSubClassMappingSqlGenerator();

            return generator.CreateViewsForAllJoinedSubClasses();
        }
        #endregion

        #region dev updates

        /// <summary>
        /// Marks management profiles as default, non-deprecated built-ins and repairs their missing
        /// creation times.
        /// </summary>
        private static bool defaultRolePatchV1()
        {
            try
            {
                var updateList = new List<ManagementProfileInfo>();

                // The Where keeps only latest-version profiles with profileId below 3100. A
                // profile with id 3099 is updated, while one with id 3100 is left untouched.
                var itemList = DBService
                .FetchDatabaseItems<ManagementProfileInfo>(null).Where(x => x.profileId < 3100 && x.isLatestVersion);
                foreach (var item in itemList)
                {
                    item.isDefault = true;
                    item.isDeprecated = false;

                    // A creation time equal to default(DateTime), which is DateTime.MinValue, is
                    // replaced with the row's update time, so the saved row carries a real
                    // timestamp.
                    if (item.creationTime == default(DateTime)) // This condition handles when item is saved with default creation time
                    {
                        item.creationTime = item.updateTime;
                    }
                    
                    updateList.Add(item);
                }
                // Everything is written in one bulk call after the loop. An exception inside the
                // loop jumps to the catch before anything is saved.
                DBService.BulkSaveOrUpdate(updateList, false);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Assigns every cached account an admin type, a user role type and the list of products it
        /// may manage, based on the super-admin flag and its enabled delegation data.
        /// </summary>
        private static bool adminTypePatch()
        {
            try
            {
                var updateList = new List<Account>();

                foreach (var item in TableCache.GetAll<Account>())
                {
                    // Any earlier product list is discarded, so each account's list is rebuilt
                    // from scratch. Standard users end with an empty list.
                    item.ProductsWithManagementAccess = new List<int>();
                    if (item.isSuperAdmin)
                    {
                        // Super admins get only the Commons product, whatever their delegation
                        // data holds.
                        item.AdminType = (int)SetUpOptions.AccountAdminType.SuperAdministrator;
                        item.UserRoleType = (int)UserRoleTypes.InternalUser;
                        item.ProductsWithManagementAccess.Add((int)Product.Commons);
                    }
                    else
                    {
                        var privilegeContainer = ProductDelegationData.GetEnabledProductDelegationObject(item.DelegationInfo);
                        // Full access in any single enabled product is enough to make the account
                        // an Administrator. Its product list then takes every product whose
                        // privilege object reports management access.
                        if(privilegeContainer.Any(x=>x.Value.hasFullAccess))
                        {
                            item.AdminType = (int)SetUpOptions.AccountAdminType.Administrator;
                            item.UserRoleType = (int)UserRoleTypes.InternalUser;
                            item.ProductsWithManagementAccess.AddRange(privilegeContainer.Values.Where(x=>x.HasManagementAccess()).Select(x=>x.productId));
                        }
                        else if (privilegeContainer.Any(x => x.Value.roleContainers.Any(x => x.roleContainerInfo.roleNo != (int)ManagementRole.View)))
                        {
                            // Reached when no product grants full access but at least one role
                            // container, in any product, holds a role other than View.
                            item.AdminType = (int)SetUpOptions.AccountAdminType.PolicyBasedAdministrator;
                            item.UserRoleType = (int)UserRoleTypes.InternalUser;
                            item.ProductsWithManagementAccess.AddRange(privilegeContainer.Values.Where(x => x.HasManagementAccess()).Select(x => x.productId));
                        }
                        else
                        {
                            // Accounts with only View roles, or with no enabled delegation entries
                            // at all, become standard end users.
                            item.AdminType = (int)SetUpOptions.AccountAdminType.StandardUser;
                            item.UserRoleType = (int)UserRoleTypes.EndUser;
                        }
                    }

                    updateList.Add(item);
                }
                // All accounts are written back in one call through the table cache rather than
                // through DBService.
                TableCache.BulkUpdate(updateList, true);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Runs the property-update rules on each user's most recent sign-in record.
        /// </summary>
        public static bool GetLatestSigninInfoForUser()
        {
            try
            {
                var conjunciton = new Conjunction();
                //to get both recently used app name and os for user
                var detachedMaxSigninCreatedTimeQuery = DetachedCriteria.For<AzureSignIns>()
                    .SetProjection(Projections.ProjectionList()
                        .Add(Projections.GroupProperty("userGuid"))
                        .Add(Projections.Max("createdDateTime")));

                // Keeps rows whose (userGuid, createdDateTime) pair matches a per-user maximum
                // from the grouped subquery. If two sign-ins of one user share the latest time,
                // both rows are fetched and both go through the rules.
                conjunciton.Add(new MultiPropertiesSubqueryExpression(new[] { "userGuid", "createdDateTime" }, "in", detachedMaxSigninCreatedTimeQuery, false));
                foreach (var signInReport in DBService.FetchDatabaseItems<AzureSignIns>(conjunciton))
                {
                    // The operation id comes from int.Parse on a cache constant. A non-numeric
                    // value would throw and the method would return false.
                    PuRuleExecution.Execute(signInReport, AuditDataSource.Office365Portal, AuditDataModule.Office365,
                                          AuditDataSubModule.App.ToString(), typeof(AzureSignIns), nameof(AzureSignIns),
                                          int.Parse(PuRulesCache.ALL_OPERATION_ID));
                }

                return true;
            }
            catch (Exception ex)
            {
                // Logs through Log.Error with the exception text, unlike the other steps, which
                // use Log.Exception.
                Log.Error($"{ex}");
                return false;
            }
        }

        /// <summary>
        /// Renames folder_deletion_state to folder_deletion_status in email_mail_folder_view, but
        /// only while the old column still exists.
        /// </summary>
        public static bool DevPatchToRenameFolderDeletionStateInMailFolderView()
        {
            try
            {
                using (ISession session = DBService.GetSession(false))
                {
                    // The INFORMATION_SCHEMA lookup filters by table name only, not by schema, so
                    // columns of a same-named table in another schema would also be listed.
                    string schemaCheckSqlQuery = $"SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.columns WHERE TABLE_NAME = 'email_mail_folder_view';";
                    IList<string> columns = session.CreateSQLQuery(schemaCheckSqlQuery).List<string>();
                    if (columns.Contains("folder_deletion_state"))
                    {
                        var query = "ALTER TABLE email_mail_folder_view RENAME COLUMN folder_deletion_state TO folder_deletion_status;";
                        int returnValue = session.CreateSQLQuery(query).ExecuteUpdate();
                        return true;
                    }
                    else
                    {
                        // The old column is absent, for example after an earlier run, so nothing
                        // needs doing and the step counts as successful.
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error:" + ex.ToJsonString() + " in patch for updating column name in email_mail_folder_view");
                return false;
            }
        }

        /// <summary>
        /// Renames three last_message_* columns of email_mail_folder_view to last_email_* names,
        /// each only if its old name is still present.
        /// </summary>
        public static bool DevPatchToRenameFolderEmailActivitiesInMailFolderView()
        {
            try
            {
                using (ISession session = DBService.GetSession(false))
                {

                    // The column list is read once and reused by all three checks. This works
                    // because each rename touches a different column.
                    string schemaCheckSqlQuery = $"SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.columns WHERE TABLE_NAME = 'email_mail_folder_view';";
                    IList<string> columns = session.CreateSQLQuery(schemaCheckSqlQuery).List<string>();
                    if (columns.Contains("last_message_received_time"))
                    {
                        var query = "ALTER TABLE email_mail_folder_view RENAME COLUMN last_message_received_time TO last_email_received_time;";
                        int returnValue = session.CreateSQLQuery(query).ExecuteUpdate();
                    }
                    if (columns.Contains("last_message_modified_time"))
                    {
                        var query = "ALTER TABLE email_mail_folder_view RENAME COLUMN last_message_modified_time TO last_email_modified_time;";
                        int returnValue = session.CreateSQLQuery(query).ExecuteUpdate();
                    }
                    if (columns.Contains("last_message_sent_time"))
                    {
                        var query = "ALTER TABLE email_mail_folder_view RENAME COLUMN last_message_sent_time TO last_email_sent_time;";
                        int returnValue = session.CreateSQLQuery(query).ExecuteUpdate();
                    }
                    return true;

                }
            }
            catch (Exception ex)
            {
                Log.Error("Error:" + ex.ToJsonString() + " in patch for updating last email activity column names in email_mail_folder_view");
                return false;
            }
        }

        /// <summary>
        /// Shortens the DynamicClasses_ prefix of dynamic group-member tables to DC_, keeping each
        /// metadata row's table name in step, and then removes the Member-category metadata rows.
        /// </summary>
        public static bool ShortenDPMTablesPrefix()
        {
            try
            {
                Log.Info("renaming dpm tables started");

                foreach (var dpmMeta in DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(Restrictions.Eq(
                    nameof(DynamicTableMetaDataInfo.dynamicPersistentModelCategory), DynamicPersistentModelCategory.DirectoryGroupMember)))
                {
                    var oldTableName = dpmMeta.viewInfo.tableName;
                    // Tables already carrying another prefix are skipped, so a second run renames
                    // nothing.
                    if (!oldTableName.StartsWith("DynamicClasses_"))
                    {
                        continue;
                    }

                    // The rename runs as the callback for the persistent model type behind the
                    // metadata row, so the views on that table are rebuilt around the change.
                    DBService.RebuildViewsOnTable(new List<Type>
                    {
                        ReportConfigCache.GetPersistentModelType(dpmMeta.viewInfo.persistentModelName)
                    }, () =>
                    {
                        // The new name is DC_ followed by whatever the string TrimStart extension
                        // leaves of the old name.
                        var newTableName = "DC_" +
                                           oldTableName.TrimStart("DynamicClasses_");
                        DbPatchHelper.RenameTable(oldTableName, newTableName);
                        dpmMeta.viewInfo.tableName = newTableName;
                        // The metadata row is saved inside the callback, so the stored table name
                        // changes together with the physical table.
                        DBService.Update(dpmMeta, true);
                    });
                }

                // Deletes every Member-category metadata row, independent of what the loop above
                // renamed.
                DBService.DeleteDatabaseItems<DynamicTableMetaDataInfo>(Restrictions.Eq(
                    nameof(DynamicTableMetaDataInfo.dynamicPersistentModelCategory), DynamicPersistentModelCategory.Member));

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Clears the default profiled report attributes for Active Directory, Office 365 and
        /// Exchange Online.
        /// </summary>
        public static bool TempPatchtoLoadProfiledAttributes()
        {
            try
            {
                ProfiledReportAttributesCache.Clear(new List<int> { Product.ActiveDirectory, Product.Office365, Product.ExchangeOnline }, ProfiledAttributesConfigTypes.Default);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        #endregion 

        #region recreate directory role member views
        /// <summary>
        /// Drops and recreates the directory role member view inside a view rebuild for that view
        /// type.
        /// </summary>
        private static bool TempPatchForRecreateDirectoryRoleMemberViews()
        {
            try
            {
                var viewTypes = new List<Type>();
                viewTypes.Add(typeof(DirectoryRoleMemberView));
                DBService.RebuildViewsOnTable(viewTypes, () =>
                {
                    // The view is dropped before CreateView, so the recreation does not run into
                    // the existing view.
                    DBService.DropView(DirectoryRoleMemberViewMap.viewName);
                    DirectoryRoleMemberViewMap.CreateView();
                });
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        #endregion 

        #region change ms graph column in user
        /// <summary>
        /// Recreates two views one after the other, each in its own rebuild with its own type list.
        /// </summary>
        private static bool TempPatchForRecreateViews()
        {
            try
            {
                var viewTypes = new List<Type>();
                viewTypes.Add(typeof(AzureApplicationRolesandScopesView));
                DBService.RebuildViewsOnTable(viewTypes, () =>
                {
                    DBService.DropView(AzureApplicationRolesandScopesViewMap.viewName);
                    AzureApplicationRolesandScopesViewMap.CreateView();
                });
                viewTypes = new List<Type>();
                viewTypes.Add(typeof(UserSponsorRelationshipView));
                DBService.RebuildViewsOnTable(viewTypes, () =>
                {
                    DBService.DropView(UserSponsorRelationshipViewMap.viewName);
                    UserSponsorRelationshipViewMap.CreateView();
                });
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Clears Graph user sync state and user rows, changes two user columns to int, recreates
        /// the MFA detail view and queues a full user sync for each tenant.
        /// </summary>
        private static bool TempPatchForGraphChanges()
        {
            try
            {
                // Matches the stored initUrl exactly, including the double slash. Sync rows with
                // any other URL remain.
                DBService.DeleteDatabaseItems<MsGraphSyncInfo>(Restrictions.Eq("initUrl", "https://graph.microsoft.com//v1.0/users/delta"));
                // Emptying the User table means the column type change below runs on no existing
                // rows. The full syncs queued at the end refill it.
                DBService.DeleteTableData(typeof(User));


                var viewTypes = new List<Type>();
                viewTypes.Add(typeof(User));
                // Maps each column name to its new SQL type.
                var columnNameAndType = new Dictionary<string, string>
                {
                    { "creation_type", "int" },
                    { "legal_age_group_classification", "int" }
                };
                DBService.RebuildViewsOnTable(viewTypes, () =>
                {
                    DbPatchHelper.UpdateColumnType(typeof(User), columnNameAndType);
                });


                viewTypes = new List<Type>();
                viewTypes.Add(typeof(UserMFADetailedView));
                DBService.RebuildViewsOnTable(viewTypes, () =>
                {
                    DBService.DropView(UserMFADetailedViewMap.viewName);
                    UserMFADetailedViewMap.CreateView();
                });


                // Queues one on-demand AzureSyncJob per tenant in the tenant cache. Each job gets
                // type User and isFull true, and runs under the user id of the current delegation
                // context.
                foreach (var tenant in ScopeInfoCache<TenantInfo>.GetEnumerator())
                {
                    var jobInfo = new Dictionary<string, object>
                    {
                        { "type", typeof(User) },
                        {"isFull", true}
                    };

                    TaskManager.Run<AzureSyncJob>(tenant.TenantId, DelegationContext.GetCurrentContext().userId, SyncSourceConfig.GetTaskName<AzureSyncJob>(true), SetUpOptions.TriggerType.OnDemand.Value, jobInfo);
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        #endregion
        /// <summary>
        /// Moves the stored custom dashboard version from 8 to 9. Any other current version is left
        /// as it is.
        /// </summary>
        private static bool UpdateCustomDahsboardVersionFrom8To9()
        {
            ExceptionUtil.JustTry(() =>
            {
                long currentVersion = DashboardCacheHelper.GetVersion();

                if (currentVersion == 8)
                {
                    DashboardCacheHelper.Persist(9);
                }
            });
            return true;
        }

        /// <summary>
        /// Reloads all property-update rule spreadsheets through the plugin state controller.
        /// </summary>
        private static bool LoadPuRuleXls()
        {
            try
            {
                Office365PluginStateController.LoadAllPuRulesXls();

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        #region AD allRolesPatch

        /// <summary>
        /// Deletes management profiles 208 to 213 together with their detail rows. BETWEEN is
        /// inclusive, so six ids are affected.
        /// </summary>
        private static bool DeleteChangedAdminRolesInAD()
        {
            try
            {
                using (var session = DBService.GetSession(false))
                {
                    using (var transaction = session.BeginTransaction())
                    {
                        try
                        {
                            // These are HQL statements on mapped entity names, not raw SQL. Both
                            // deletes share one transaction, so they are committed together or
                            // rolled back together.
                            session.CreateQuery("DELETE FROM " + nameof(ManagementProfileInfo) + @" where profileId BETWEEN 208 and 213 ")
                            .ExecuteUpdate();
                            session.CreateQuery("DELETE FROM " + nameof(ManagementProfileDetail) + @" where profileId BETWEEN 208 and 213 ")
                                .ExecuteUpdate();
                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            Log.Exception(ex);
                            transaction.Rollback();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            // Reports success even when the delete failed and was rolled back.
            return true;
        }

        #endregion

        #region temp patch to update ms team ms graph user guid key

        /// <summary>
        /// Recreates the Teams analytics views, then fills new user GUID columns in the call and
        /// chat tables from their old text id columns.
        /// </summary>
        private static bool DevUserGUIDChangedInTeamsAnalytics()
        {
            try
            {
                //recreate the table as this table is created with view
                AggregatedUserCallCountUserInfoViewMap.CreateView(false);
                CallSegmentChatInfoChannelInfoViewMap.CreateView(false);
                CallSessionChatInfoChannelInfoViewMap.CreateView(false);
                OverallCallStatChatInfoChannelInfoViewMap.CreateView(false);
                UserToUserInteractionViewMap.CreateView(false);
                InteractionsByMentionsUserInfoChannelInfoViewMap.CreateView(false);
                UserActivityStatsUserInfoViewMap.CreateView(false);

                // Maps each table name to its old text id column and its new GUID column.
                var spMStoMSG = new Dictionary<string, (string oldKey, string newKey)>
                {
                    ["o365_call_record_call_record_attendance_report"] = ("user_id", "user_guid"),
                    ["o365_call_record_call_segment"] = ("caller_id", "caller_user_guid"),
                    ["o365_call_record_call_session"] = ("user_id", "user_guid"),
                    ["o365_call_record_overall_call_stat"] = ("organizer_id", "organizer_guid"),
                    ["ms_teams_chat_chat_window_member"] = ("user_id", "user_guid"),
                    ["ms_teams_chat_event_message_audit"] = ("initiator_entity_id", "initiator_user_guid"),
                    ["ms_teams_chat_interactions_by_mentions"] = ("entity_id", "user_guid"),
                    ["ms_teams_chat_base_table_all_message_mentions"] = ("entity_id", "user_guid"),
                    ["ms_teams_chat_base_table_all_messages"] = ("from_entity_id", "from_user_guid")
                };
                foreach (var (tableName, (oldKey, newKey)) in spMStoMSG)
                {
                    string query = @$"update {tableName} set {newKey} = CAST({oldKey} AS uuid) where not ({oldKey} like '%@%');";
                    // Each table's update runs in a session of its own.
                    using (ISession session = DBService.GetSession(false))
                    {
                        session.CreateSQLQuery(query).ExecuteUpdate();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return true;
        }

        /// <summary>
        /// Drops the participant_info_string column from the MicrosoftTeams table.
        /// </summary>
        private static bool DropDuplicateColumn()
        {
            try
            {
                DbPatchHelper.DropColumn(typeof(MicrosoftTeams), "participant_info_string");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        #endregion

        #region remove guid files in workflow and custom dashboard path

        /// <summary>
        /// Deletes files whose name, without extension, parses as a GUID, in five configuration
        /// folders of the Office 365 and Active Directory products.
        /// </summary>
        private static bool removeGuidFilesInWorkflowAndCustomDashboardPath()
        {
            try
            {
                var pathList = new List<string>
                {
                    "\\office365\\CustomDashboards",
                    "\\office365\\management\\portal",
                    "\\office365\\management\\WorkflowJson",

                    "\\activedirectory\\CustomDashboards",
                    "\\activedirectory\\management\\WorkflowJson"
                };

                foreach (string path in pathList)
                {
                    // Directory.GetFiles throws if one of these folders does not exist. The step
                    // then returns false and skips any folders not yet processed.
                    var filePaths = Directory.GetFiles(ProductFolder.configRoot + path);
                    foreach (var filePath in filePaths)
                    {
                        // A file such as 3f2504e0-4f89-11d3-9a0c-0305e82c3301.json is deleted,
                        // while report.json is kept.
                        if (Guid.TryParse(Path.GetFileNameWithoutExtension(filePath), out _))
                        {
                            File.Delete(filePath);
                        }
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
        #endregion
    }

}
