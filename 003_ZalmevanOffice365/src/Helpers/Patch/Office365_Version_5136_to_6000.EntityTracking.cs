/*
 * One-time database and cache migration steps for an Office 365 upgrade, each exposed as a static
 * method that returns true on success. Most steps wrap their work in try/catch, log any exception
 * and return false, so a failure ends that one step without throwing. Column names are mostly
 * built from property names through StringUtil and spliced into raw SQL run on sessions from
 * DBService. Other steps clear cached report attributes, drop and rebuild database views, prune
 * persistent models, or create entity tracking profiles. TenantEntityTrackingPatch drops the
 * all-tenants view before it alters the tenant table and recreates the view in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.Office365.Operations.EmailAnalytics;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Exchange.PersistentObjects;
using NHibernate.Criterion;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;

namespace Zalmevan.Office365.Helpers.Patch
{
    public partial class Office365_Version_5136_to_6000
    {
        /// <summary>
        /// Moves the ManagementProfileDetail table to a six-column primary key. Before the key is
        /// rebuilt, existing rows get fixed values in profile_type, version and draft_id so that
        /// those key columns hold values.
        /// </summary>
        public static bool ManagementProfileDetailTablePatch()
        {
            try
            {
                var tableName = PersistentManager.NHibernatePersistentManager.GetTableName(typeof(ManagementProfileDetail));

                var primaryKeys = DbPatchHelper.GetPrimaryKeyColumns(tableName);
                // Property names go through StringUtil.CamelCaseToUnderscroreCase so they can be
                // used as column names in the SQL below and in the key list passed to
                // DbPatchHelper.
                var profileType = StringUtil.CamelCaseToUnderscroreCase(nameof(ManagementProfileDetail.profileType));
                var version = StringUtil.CamelCaseToUnderscroreCase(nameof(ManagementProfileDetail.version));
                var draftId = StringUtil.CamelCaseToUnderscroreCase(nameof(ManagementProfileDetail.draftId));
                var delegationId = StringUtil.CamelCaseToUnderscroreCase(nameof(ManagementProfileDetail.delegationId));
                // The order of this list is the column order handed to UpdatePrimaryKey.
                List<string> expectedPrimaryKeys = new List<string>
                    {
                     profileType,
                     StringUtil.CamelCaseToUnderscroreCase(nameof(ManagementProfileDetail.profileId)),
                     StringUtil.CamelCaseToUnderscroreCase(nameof(ManagementProfileDetail.itemId)),
                     version,
                     draftId,
                     delegationId
                    };

                // Only the column count is compared. A key that already has six columns counts as
                // migrated, so running the step again after a success changes nothing.
                if(primaryKeys.Count != expectedPrimaryKeys.Count)
                {
                    using (DBService.GetSession())
                    {
                        // The template has no WHERE clause, so each UPDATE below writes its value
                        // into every row. FormatWith fills {0} with the column name and {1} with
                        // the value.
                        string update = "UPDATE " + tableName + " SET {0} = {1}";
                        // The enum is cast to int so its numeric value is written into the SQL
                        // text.
                        DBService.GetSession().CreateSQLQuery(update.FormatWith(profileType, (int)Zalmevan.Common.Constants.Essentials.Configuration.ProfileType.Delegation)).ExecuteUpdate();
                        DBService.GetSession().CreateSQLQuery(update.FormatWith(version, 0)).ExecuteUpdate();
                        DBService.GetSession().CreateSQLQuery(update.FormatWith(draftId, 0)).ExecuteUpdate();
                    }

                    // The key is rebuilt only after all three updates have run.
                    DbPatchHelper.UpdatePrimaryKey(tableName, expectedPrimaryKeys);
                }
              
                // Returns true both after a rebuild and when no rebuild was needed. Any exception
                // is logged and gives false.
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }


        /// <summary>
        /// Copies dataSourceType and dataSourceTypeId from each ProductUser onto the Account whose
        /// objectId equals that user's DroidId.
        /// </summary>
        public static bool DevPatchToUpdateAccountDataSourceTypeAndItsId()
        {
            try
            {
                Log.Info("Updating dataSourceType & dataSourceTypeId of accounts...");

                var accounts = DBService.GetSession().CreateCriteria<Account>().List<Account>();

                // ToDictionary throws on a duplicate objectId. The catch below turns that into a
                // logged false before any account is updated.
                Dictionary<Guid, Account> essAccountMap = accounts.ToDictionary(acc => acc.objectId);

                // The In restriction only loads users whose DroidId is a key of the map, so the
                // indexer lookups inside the loop find an entry.
                foreach (ProductUser pu in DBService.GetSession().CreateCriteria<ProductUser>().Add(Restrictions.In(nameof(EssentialsParams.DroidId), essAccountMap.Keys)).List<ProductUser>())
                {
                    Log.Info($"Updating dataSourceType:{pu.DataSourceType} & dataSourceTypeId:{pu.DataSourceTypeId} to account:{pu.DroidId}");
                    essAccountMap[pu.DroidId].dataSourceType = pu.DataSourceType;
                    essAccountMap[pu.DroidId].dataSourceTypeId = pu.DataSourceTypeId;
                    // Each matched account is saved on its own. Accounts with no matching
                    // ProductUser keep their old values.
                    DBService.Update(essAccountMap[pu.DroidId]);
                }
                return true;
            }
            catch(Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Enables the Office365Service microservice item for every TenantInfo row under the
        /// Office365 product. An exception stops the loop, and tenants enabled before it stay
        /// enabled.
        /// </summary>
        public static bool AddTenantsToOffice365Service()
        {
            try
            {
                foreach (var tenantInfo in DBService.FetchDatabaseItems<TenantInfo>())
                {
                    MicroserviceManager.EnableMicroserviceItems((int)QueuedProduct.Office365, tenantInfo.TenantId, new List<int> { (int)Office365ServiceType.Office365Service });
                }
                return true;
            }
            catch(Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Rekeys the tenant table on its guid column and removes duplicate rows. It swaps the id
        /// and guid columns, points entity tracking profile details at a new delegation id, and
        /// fills in costing status and super admin login time per tenant. True is returned only by
        /// the early exit or the end of the inner try. An exception is logged and falls through to
        /// return false.
        /// </summary>
        public static bool TenantEntityTrackingPatch()
        {
            try
            {
                try
                {
                    // The view is dropped before the columns it reads are changed. The finally
                    // block recreates it on every path, including the early return.
                    DBService.DropView(AllTenantsViewMap.viewName);

                    // The name is lowercased so it matches the sequence name and the unquoted
                    // identifiers in the raw SQL below.
                    var tenantTableName = PersistentManager.NHibernatePersistentManager.GetTableName(typeof(TenantInfo)).ToLower();

                    // If neither the underscore-case TenantGuid column nor the lowercase tenantid
                    // column exists, the table is treated as already migrated.
                    if (!DbPatchHelper.CheckColumnExists(tenantTableName, StringUtil.CamelCaseToUnderscroreCase("TenantGuid")) && !DbPatchHelper.CheckColumnExists(tenantTableName, nameof(TenantInfo.TenantId).ToLower()))
                    {
                        return true;
                    }

                    using (var session = DBService.GetSession())
                    {
                        // Reads last_value from the sequence behind the id column (named
                        // table_column_seq) and passes it to SequenceIdGenerator.SetCustom for
                        // TenantInfo. This happens before that column is dropped further down.
                        // Indexing [0] throws if the query returns no row.
                        SequenceIdGenerator.SetCustom<TenantInfo>
                            (session.CreateSQLQuery($"SELECT last_value FROM {tenantTableName}_{nameof(TenantInfo.TenantId).ToLower()}_seq").List<long>()[0]);
                    }

                    // IF EXISTS keeps a column that is already gone from failing the ALTER.
                    var dropColumnQuery = "ALTER TABLE " + tenantTableName + " DROP COLUMN IF EXISTS {0}";

                    // Filled inside the session block and used after the schema change to decide
                    // each tenant's costing status.
                    List<int> alreadyEnabledTenants = new List<int>();

                    using (var session = DBService.GetSession())
                    {
                        // Deletes every row except the highest-TenantId row of each TenantGuid group
                        // that has more than one row, so only the latest row survives. For example, ids
                        // 3, 8 and 11 sharing one guid leave 11. Groups of size one are never touched.
                        string query = "WITH duplicates AS ( SELECT {1}, {2}, ROW_NUMBER() OVER (PARTITION BY {2} ORDER BY {1} DESC) AS RowNum, COUNT(*) OVER (PARTITION BY {2}) AS cnt FROM {0}) DELETE FROM {0} WHERE {1} IN (SELECT {1} FROM duplicates WHERE RowNum > 1 AND cnt > 1);";

                        // {0} is the table, {1} the lowercase id column and {2} the
                        // underscore-case guid column.
                        session.CreateSQLQuery(query.FormatWith(tenantTableName, 
                            nameof(TenantInfo.TenantId).ToLower(), 
                            StringUtil.CamelCaseToUnderscroreCase("TenantGuid"))).ExecuteUpdate();

                        // Read after the duplicate delete, so ids of removed rows never count as
                        // enabled. The list holds tenants that are enabled and not scheduled for
                        // deletion.
                        alreadyEnabledTenants = session.CreateSQLQuery($"SELECT {nameof(TenantInfo.TenantId).ToLower()} FROM {tenantTableName} WHERE {StringUtil.CamelCaseToUnderscroreCase(nameof(TenantInfo.IsEnabled))} = true and {StringUtil.CamelCaseToUnderscroreCase(nameof(TenantInfo.IsDeleteScheduled))} = false").List<int>().ToList();

                        Log.Info("alreadyEnabledTenants => " + alreadyEnabledTenants.ToJsonString(false));

                        // SET NOT NULL fails if any row still has a null guid. The exception is
                        // then logged and the step returns false after the view is recreated.
                        session.CreateSQLQuery($"ALTER TABLE {tenantTableName} ALTER COLUMN {StringUtil.CamelCaseToUnderscroreCase(nameof(TenantInfo.TenantGuid))} SET NOT NULL;").ExecuteUpdate();
                        
                        // Drops the lowercase guid column and renames the underscore-case one to
                        // the lowercase name, so the remaining guid values sit under the lowercase
                        // name.
                        if(DbPatchHelper.CheckColumnExists(tenantTableName, StringUtil.CamelCaseToUnderscroreCase("TenantGuid")))
                        {
                            session.CreateSQLQuery(dropColumnQuery.FormatWith(nameof(TenantInfo.TenantGuid).ToLower())).ExecuteUpdate();
                            DbPatchHelper.RenameColumnName(typeof(TenantInfo), StringUtil.CamelCaseToUnderscroreCase("TenantGuid"), nameof(TenantInfo.TenantGuid).ToLower());
                        }

                        // Runs after the rename so the key is built on the final guid column name.
                        DbPatchHelper.UpdatePrimaryKey(tenantTableName, new List<string> { nameof(TenantInfo.TenantGuid).ToLower() });

                        // The reverse swap for the id: the underscore-case id column is dropped
                        // and the lowercase one is renamed to the underscore-case name.
                        if (DbPatchHelper.CheckColumnExists(tenantTableName, nameof(TenantInfo.TenantId).ToLower()))
                        {
                            session.CreateSQLQuery(dropColumnQuery.FormatWith(StringUtil.CamelCaseToUnderscroreCase(nameof(TenantInfo.TenantId))))
                                .ExecuteUpdate();
                            DbPatchHelper.RenameColumnName(typeof(TenantInfo), nameof(TenantInfo.TenantId).ToLower(), StringUtil.CamelCaseToUnderscroreCase(nameof(TenantInfo.TenantId)));
                        }


                    }

                    // Looks up the entity tracking profile bound to the TenantInfo monitoring
                    // configuration. When there is none, the detail rows are left untouched.
                    var profile = DBService.FetchDatabaseFirstItem<EntityTrackingProfileInfo>
                        (Restrictions.Where<EntityTrackingProfileInfo>(etpi => 
                        etpi.monitoringEntityConfigId == 
                        MonitoringEntityConfig.Get<TenantInfo>().Id));

                    if(profile is not null)
                    {
                        foreach (var managementProfileDetail in DBService.FetchDatabaseItems<ManagementProfileDetail>
                            (Restrictions.Where<ManagementProfileDetail>(mpd => mpd.profileType == (int)Zalmevan.Common.Constants.Essentials.Configuration.ProfileType.EntityTracking 
                            && mpd.profileId == profile.profileId)))
                        {
                            // Every EntityTracking detail row of that profile gets delegationId 7
                            // and is saved one by one.
                            managementProfileDetail.delegationId = 7;
                            DBService.Update(managementProfileDetail);
                        }
                    }
                    
                    // Runs over every tenant row left after the schema change.
                    foreach(var tenantInfo in DBService.FetchDatabaseItems<TenantInfo>())
                    {
                        // Tenants found in the earlier query become Active with the AlreadyEnabled
                        // hold reason. All others become Inactive and keep their current hold
                        // reason.
                        if (alreadyEnabledTenants.Contains(tenantInfo.TenantId))
                        {
                            tenantInfo.CostingStatus = (int)Office365CostingStatus.Active;
                            tenantInfo.CostingOnHoldReason = (int)Office365CostingOnHoldReason.AlreadyEnabled;
                        }
                        else tenantInfo.CostingStatus = (int)Office365CostingStatus.Inactive;

                        // Matches super admin accounts of the Tenant data source whose
                        // dataSourceTypeId equals this tenant's id.
                        ICriterion criterion = Restrictions.Where<Account>(a => a.isSuperAdmin && a.dataSourceType == Office365DelegationControl.Tenant.id 
                        && a.dataSourceTypeId == tenantInfo.TenantId);

                        foreach(var account in DBService.FetchDatabaseItems<Account>(criterion))
                        {
                            // Keeps the latest login time. The stored value is only raised, never
                            // lowered, and stays as it was when no account matches.
                            if (account.lastLoginTime > tenantInfo.SuperAdminLastLoginTime) tenantInfo.SuperAdminLastLoginTime = account.lastLoginTime;
                        }
                        
                        DBService.Update(tenantInfo);
                    }

                    return true;
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
            finally
            {
                // Runs after success, after the early return and after a logged exception alike.
                // If CreateView throws here, that exception leaves the method.
                AllTenantsViewMap.CreateView();
            }

            return false;
        }

        /// <summary>
        /// Creates the TenantInfo tracking profile if it is missing, initializes delegation
        /// profiles, syncs the tracker and then initializes the scope cache, in that order. There
        /// is no catch, so failures propagate to the caller, and any completed run returns true.
        /// </summary>
        public static bool CreateTenantEntityTrackingProfile()
        {
            TenantInfo.CreateEntityTrackingProfileIfNot();

            DelegationProfileManager.Initialize();

            // Disposing DelegationContext.App at the end of the block limits that context to the
            // SyncFor call.
            using (DelegationContext.App)
            {
                EntityTracker.SyncFor<TenantInfo>();
            }

            ScopeInfoCache<TenantInfo>.Initialize(); 

            return true;
        }

        /// <summary>
        /// Creates the Account entity tracking profile only when no tracking profile exists for
        /// Account's monitoring configuration, so repeated runs are harmless. There is no catch
        /// here.
        /// </summary>
        public static bool CreateAdminEntityTrackingProfile()
        {
            MonitoringEntityConfig accountMonitoringEntityConfig = MonitoringEntityConfig.Get<Account>();

            if (DBService.FetchDatabaseFirstItem<EntityTrackingProfileInfo>(Restrictions.Where<EntityTrackingProfileInfo>(etpi => etpi.monitoringEntityConfigId == accountMonitoringEntityConfig.Id)) != null)
                return true;

            Account.CreateEntityTrackingProfile();

            return true;
        }

        /// <summary>
        /// Clears usageInfo on UserCreated and Default dynamic table metadata and writes it back.
        /// It then runs the unused-model cleanup with true and cleans the intermediate view
        /// tracker. The cleared values are saved before either cleanup call runs.
        /// </summary>
        public static bool DevelopmentCleanUp()
        {
            try
            {
                Order order = Order.Asc(nameof(DynamicTableMetaDataInfo.dynamicPersistentModelCategory));

                // The Disjunction ORs the two category checks, so rows of either category match.
                Junction junction = new Disjunction().Add(Restrictions.Eq(nameof(DynamicTableMetaDataInfo.dynamicPersistentModelCategory), DynamicPersistentModelCategory.UserCreated)).Add(Restrictions.Eq(nameof(DynamicTableMetaDataInfo.dynamicPersistentModelCategory), DynamicPersistentModelCategory.Default));

                // Rows come back ordered by category, ascending.
                var orms = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(junction, new List<Order>{ order }).ToList();

                foreach(var dpm in orms)
                {
                    dpm.usageInfo = null;
                }

                DBService.BulkInsertOrUpdate(orms);

                DynamicPersistentModelUsageTracker.cleanUnusedPersistentModels(null, true);

                IntermediateViewTrackerCache.CleanUp(true);

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return false;
        }

        /// <summary>
        /// Same clearing as DevelopmentCleanUp, limited to the persistent models that have a
        /// relation whose parent is NotificationDetailedView. The cleanup then runs with false, and
        /// the view tracker is not cleaned.
        /// </summary>
        public static bool DevelopmentCleanUp1()
        {
            try
            {
                // The projection returns only the persistentModel values, which become the In list
                // of the next query.
                var joinedPms = DBService.FetchDatabaseItemsByProjection<PersistentModelRelation>(Restrictions.Eq(nameof(PersistentModelRelation.parentPersistentModel), nameof(NotificationDetailedView)), Projections.ProjectionList().Add(Projections.Property(nameof(PersistentModelRelation.persistentModel)))).ToList();

                var orms = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(Restrictions.In(nameof(DynamicTableMetaDataInfo.persistentModel), joinedPms)).ToList();

                foreach (var dpm in orms)
                {
                    dpm.usageInfo = null;
                }

                DBService.BulkInsertOrUpdate(orms);

                DynamicPersistentModelUsageTracker.cleanUnusedPersistentModels(null, false);

                return true;
            }
            catch(Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the views for the MicrosoftTeams dynamic persistent model. Dependent views are
        /// deleted first, then the model's own view is dropped by its cached name, and then the
        /// model is recomputed.
        /// </summary>
        public static bool RecomputeDpmViews()
        {
            try
            {
                Log.Info("patch function RecomputeDpmViews invoked");

                List<string> dpmNames = new List<string> { "MicrosoftTeams" };

                DynamicPersistentModelHelper.DeleteViewsRelatedToDPMs(dpmNames);

                Dictionary<string, string> joinedSubClassPersistentNameToViewName = CacheManager.Get<Dictionary<string, string>>("JoinedSubClassPersistentNameToViewName");

                // The view name comes from a cached map keyed by persistent model name. A missing
                // key throws KeyNotFoundException, which is logged and gives false.
                DBService.DropView(joinedSubClassPersistentNameToViewName[dpmNames[0]]);

                DynamicPersistentModelHelper.RecomputingDynamicPersistentModels(dpmNames);

                Log.Info("patch function RecomputeDpmViews completed");

                return true;
            }
            catch(Exception e)
            {
                Log.Exception(e, "error while patching RecomputeDpmViews");

                return false;
            }
        }

        /// <summary>
        /// Clears the cached Query-type profiled attributes for a fixed set of report ids. The
        /// calls run in order, and an exception skips all later clears.
        /// </summary>
        public static bool UpdateReportColumns()
        {
            try
            {
                Log.Info("Cleaning up updated reports...");

                ProfiledReportAttributesCache.Clear(new List<int>() { 70021 }, ProfiledAttributesConfigTypes.Query, false);
                ProfiledReportAttributesCache.Clear(new List<int>() { 10008 }, ProfiledAttributesConfigTypes.Query, false);
                ProfiledReportAttributesCache.Clear(new List<int>() { 20142 }, ProfiledAttributesConfigTypes.Query, false);
                ProfiledReportAttributesCache.Clear(new List<int>() { 21012 }, ProfiledAttributesConfigTypes.Query, false);
                ProfiledReportAttributesCache.Clear(new List<int>() { 21026, 21087, 21027, 21044, 21046, 21022, 21023, 21024, 21025, 21028, 21029, 21032, 21063, 21070, 21066, 21101, 21102, 21103, 21104 }, ProfiledAttributesConfigTypes.Query, false);
                ProfiledReportAttributesCache.Clear(new List<int>() {22122, 22200, 22201, 22127, 22128, 22143, 22615, 22616, 22005, 22157, 22158 }, ProfiledAttributesConfigTypes.Query, false);
                ProfiledReportAttributesCache.Clear(new List<int>() { 22637, 22638, 23065, 22639, 22640}, ProfiledAttributesConfigTypes.Query, false);
                ProfiledReportAttributesCache.Clear(new List<int>() { 24624, 24618, 24617, 24619, 24622, 24606 , 24612 , 24613 , 24616 , 24614 , 24615 , 24605 , 24607 , 24610 , 24611 , 24642 , 24621 , 24629 , 24625 , 24604 , 24644 , 24632 , 24628 , 24637 , 24634 , 24638 , 24603 , 24631 , 24635 , 24633 , 24639 , 24640 , 24626 }, ProfiledAttributesConfigTypes.Query, false);
                ProfiledReportAttributesCache.Clear(new List<int>() { 20022, 20023 }, ProfiledAttributesConfigTypes.Query, false);
                ProfiledReportAttributesCache.Clear(new List<int>() { 90012 }, ProfiledAttributesConfigTypes.Query, false);
                ProfiledReportAttributesCache.Clear(new List<int>() { 60103 }, ProfiledAttributesConfigTypes.Query, false);
                ProfiledReportAttributesCache.Clear(new List<int>() { 20349 }, ProfiledAttributesConfigTypes.Query, false);
                ProfiledReportAttributesCache.Clear(new List<int>() { 20104 }, ProfiledAttributesConfigTypes.Query, false);
                ProfiledReportAttributesCache.Clear(new List<int>() { 301, 304, 305, 306, 307, 308, 310, 320, 324 }, ProfiledAttributesConfigTypes.Query, false);
            }
            catch(Exception ex) 
            {
                // On failure an app event tagged with patchId plus a suffix records the message
                // before the exception is logged.
                Tracker.UpdateAppEvent(patchId + "-UpdateReportColumns-Err", ex.Message);

                Log.Exception(ex);

                return false;
            }

            
            return true;
        }

        /// <summary>
        /// Rebuilds six views one after another. Each call passes a fresh single-type list and a
        /// callback that drops and recreates that view. GroupMembersView is dropped as a
        /// materialized view, and ExchangeUserViewMap.CreateView gets true. A failure stops the
        /// sequence, and earlier rebuilds stay in place.
        /// </summary>
        static bool UpdateViewsForGraph()
        {
            try
            {
                List<Type> ormTypes = new List<Type>();

                ormTypes.Add(typeof(ExchangeUserView));

                DBService.RebuildViewsOnTable(ormTypes, 
                () =>
                {
                    DBService.DropView(ExchangeUserViewMap.viewName);
                    ExchangeUserViewMap.CreateView(true);
                });

                ormTypes = new List<Type>();

                ormTypes.Add(typeof(DirectoryRoleMemberView));

                DBService.RebuildViewsOnTable(ormTypes,
                () =>
                {
                    DBService.DropView(DirectoryRoleMemberViewMap.viewName);
                    DirectoryRoleMemberViewMap.CreateView();
                });

                ormTypes = new List<Type>();

                ormTypes.Add(typeof(GroupMembersView));

                DBService.RebuildViewsOnTable(ormTypes,
                () =>
                {
                    DBService.DropMaterilaizedView(GroupMembersViewMap.viewName);
                    GroupMembersViewMap.CreateView();
                });

                ormTypes = new List<Type>();

                ormTypes.Add(typeof(GroupOwnersView));

                DBService.RebuildViewsOnTable(ormTypes,
                () =>
                {
                    DBService.DropView(GroupOwnersViewMap.viewName);
                    GroupOwnersViewMap.CreateView();
                });

                ormTypes = new List<Type>();

                ormTypes.Add(typeof(UserManagerRelationshipView));

                DBService.RebuildViewsOnTable(ormTypes,
                () =>
                {
                    DBService.DropView(UserManagerRelationshipViewMap.viewName);
                    UserManagerRelationshipViewMap.CreateView();
                });


                ormTypes = new List<Type>();

                ormTypes.Add(typeof(AggregatedEmailDataWithUserDetail));

                DBService.RebuildViewsOnTable(ormTypes, 
                () =>
                {
                    DBService.DropView(AggregatedEmailDataWithUserDetailMap.viewName);
                    AggregatedEmailDataWithUserDetailMap.CreateView();
                });

                return true;
            }
            catch(Exception ex)
            {
                Log.Exception(ex);

                return false;
            }
        }
    }
}
