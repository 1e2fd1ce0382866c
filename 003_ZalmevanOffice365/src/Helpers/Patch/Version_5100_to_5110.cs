/*
 * Runs one-time upgrade steps on the product database and related state: it drops and rebuilds
 * database views, rewrites the ordered parent rows for each dynamic table mapping, changes column
 * types, and starts a mail re-sync for each tenant. Every step in DoPatch goes through one static
 * BatchExecutionTracker, keyed by a patch id built from the installed product version. Both entry
 * points do nothing when the tracker reports no pending task. The step order matters: views are
 * dropped first, the relation rows are written before RecomputingDynamicPersistentModels reads
 * them back, and the tracker state is saved as an app event at the end. Some steps reuse methods
 * from Version_5002_to_5100.
 */
#region USING DIRECTIVES

using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.AutomatedDataCollection.JoinedSubClassMapping;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Settings;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Office365.Operations.Activity.Schema;

#endregion

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Version_5100_to_5110
    {
        /// <summary>
        /// One tracker, shared by every static method. It is created once in the static constructor
        /// and is what DoPatch, DoPreLoadPatch and NoPatch all report to.
        /// </summary>
        static BatchExecutionTracker _batchExecutionTracker;
        /// <summary>
        /// Holds "Patch-" followed by the product version that was current when the type was first
        /// used, so the tracker's identity follows the installed version.
        /// </summary>
        static string patchId;

        /// <summary>
        /// The runtime runs this before the first static member is used, so the tracker exists
        /// before any entry point runs.
        /// </summary>
        static Version_5100_to_5110()
        {
            patchId = "Patch-" + InstallationConfig.productVersion;
            _batchExecutionTracker = new BatchExecutionTracker(patchId, false);
        }

        /// <summary>
        /// Hands straight to the shared tracker; no patch step runs on this path.
        /// </summary>
        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }

        public static void DoPreLoadPatch()
        {
            // Returns at once when the tracker has nothing pending, so this method does no work
            // once the batch is recorded as finished.
            if (!_batchExecutionTracker.HasAnyPendingTask()) return;

            // The pre-load stage only logs; no tracker step is registered here.
            try
            {
                Log.Info($"PreLoad Patching...");

            }
            catch (Exception ex)
            {
                Log.Exception(ex, " ");
            }
        }

        public static void DoPatch()
        {
            // Same guard as the pre-load stage: the whole batch is skipped when the tracker has no
            // pending task.
            if (!_batchExecutionTracker.HasAnyPendingTask()) return;

            try
            {
                Log.Info($"Patching...");

                // Views are dropped before any table or mapping changes, so later steps can
                // rebuild them from the updated definitions.
                _batchExecutionTracker.Execute("DeleteViewsRelatedToDynamicPersistentModels", DeleteViewsRelatedToDynamicPersistentModels);

                // This must run before RecomputingDynamicPersistentModels, which reads the
                // parentOrder rows written here to rebuild each dynamic view.
                _batchExecutionTracker.Execute("PatchingForPersistentModelRelationTable", PatchingForPersistentModelRelationTable);

                _batchExecutionTracker.Execute("TransferingDataFromPersistentCacheToProfileSettingsCache", TransferingDataFromPersistentCacheToProfileSettingsCache);

                _batchExecutionTracker.Execute("UpdateSignInEventTypesCodeValues", Version_5002_to_5100.UpdateSignInEventTypesCodeValues);
                
                _batchExecutionTracker.Execute("AzureSignInsCreateIndexes", Version_5002_to_5100.AzureSignInsCreateIndexes);

                _batchExecutionTracker.Execute("UpdateColumnTypesToText", Version_5002_to_5100.UpdateColumnTypesToText);

                _batchExecutionTracker.Execute("UpdateServiceAppPermission", UpdateServiceAppPermission);

                _batchExecutionTracker.Execute("UpdateExchangeAdminView", UpdateExchangeAdminView);

                _batchExecutionTracker.Execute("RecomputingDynamicPersistentModels", RecomputingDynamicPersistentModels);

                _batchExecutionTracker.Execute("GetDeletedTenants", Version_5002_to_5100.GetDeletedTenants);

                _batchExecutionTracker.Execute("UpdateFilterName", UpdateFilterName);

                _batchExecutionTracker.Execute("LoggingMissedTrackingInfoForColumnMerge", LoggingMissedTrackingInfoForColumnMerge);

                // Registered with ExecuteAsTask rather than Execute, unlike the other steps in
                // this sequence.
                _batchExecutionTracker.ExecuteAsTask("RecomputeMailTrafficSummaryStats", RecomputeMailTrafficSummaryStats);

                _batchExecutionTracker.Execute("UpdateScheduleAndAlertsColumnType", UpdateScheduleAndAlertsColumnType);

                _batchExecutionTracker.Execute("UpdateDelegatedItemAccessCountTable", UpdateDelegatedItemAccessCountTable);

                // The key passed to the tracker ends in "91" and so differs from the method name;
                // the tracker records the step under this key.
                _batchExecutionTracker.Execute("UpdateAADAdminStatsAttributes91", UpdateAADAdminStatsAttributes);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            finally
            {
                // Runs on success and on failure, so the tracker is marked done and its serialized
                // state is always recorded under a version-specific app event key.
                _batchExecutionTracker.Done();
                Tracker.UpdateAppEvent($"{InstallationConfig.productVersion}-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
            }
        }

        /// <summary>
        /// The result is whatever the service-app update for all tenants reports, with no local
        /// handling.
        /// </summary>
        static bool UpdateServiceAppPermission()
        {
            return ServiceAppManagement.UpdateServiceAppPermissionForAllTenants(ServiceApplicationType.ZalmevanServiceApplication);
        }

        public static bool UpdateAADAdminStatsAttributes()
        {
            try
            {
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// The view is dropped before it is created, so CreateView builds it from its current
        /// definition instead of keeping the old one.
        /// </summary>
        public static bool UpdateExchangeAdminView()
        {
            try
            {
                DBService.DropView(ExchangeAdminViewMap.viewName);
                ExchangeAdminViewMap.CreateView();

                Log.Info($"ExchangeAdmin View is Created...");

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Writes one PersistentModelRelation row per parent for each dynamic mapping. The primary
        /// parent comes first, then each constraint parent, ordered by its position in the primary
        /// parent's mergable list. For example, with mergable [A,B,C] and constraint keys {C,A},
        /// the map is {2:C,0:A}, the sorted keys are [0,2], and the rows are (primary,1), (A,2),
        /// (C,3). A constraint key not in the list gets index -1 and sorts first. A second such key
        /// causes a duplicate-key exception, which makes the step return false.
        /// </summary>
        public static bool PatchingForPersistentModelRelationTable()
        {
            try
            {
                var mappings = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>();
                foreach (var mapping in mappings)
                {
                    var mergablePersistentModels = PersistentModelInfo.Items[mapping.inputInfo.primaryParent].mergablePersistentModels.ToList();
                    var parents = new List<string>();
                    parents.Add(mapping.inputInfo.primaryParent);
                    var indexParentMap = new Dictionary<int, string>();
                    foreach (var item in mapping.inputInfo.constraints.Keys)
                    {
                        indexParentMap.Add(mergablePersistentModels.IndexOf(item), item);
                    }
                    var sortedIndex = indexParentMap.Keys.ToList();
                    sortedIndex.Sort();
                    foreach (var item in sortedIndex)
                    {
                        parents.Add(indexParentMap[item]);
                    }
                    // The count starts at 1, so the primary parent always gets parentOrder 1.
                    var i = 1;
                    foreach (var parent in parents)
                    {
                        DBService.Update(new PersistentModelRelation { persistentModel = mapping.inputInfo.persistentModel, parentPersistentModel = parent, parentOrder = i });
                        i++;
                    }
                }
                Log.Info("PatchingForPersistentModelRelationTable executed succesfully");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "error while PatchingForPersistentModelRelationTable during patch");
                return false;
            }
        }

        /// <summary>
        /// Drops the view of every dynamic table mapping, then every joined-subclass view listed in
        /// the cached name map. The audit-record view is skipped inside the loop and dropped once
        /// afterward, so it is dropped exactly once whether or not the map contains it.
        /// </summary>
        public static bool DeleteViewsRelatedToDynamicPersistentModels()
        {
            try
            {
                var mappings = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>();
                foreach (var mapping in mappings)
                {
                    DBService.DropView(mapping.viewInfo.tableName);
                }
                var JoinedSubClassPersistentNameToViewName = CacheManager.Get<Dictionary<string, string>>("JoinedSubClassPersistentNameToViewName");
                foreach (var viewName in JoinedSubClassPersistentNameToViewName.Values)
                {
                    if (ExchangeMailbox_AuditRecord_ManagementMapping._viewName != viewName) DBService.DropView(viewName);
                }
                DBService.DropView(ExchangeMailbox_AuditRecord_ManagementMapping._viewName);
                Log.Info("DeleteViewsRelatedToDynamicPersistentModels executed succesfully");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "error while DeleteViewsRelatedToDynamicPersistentModels during patch");
                return false;
            }
        }

        /// <summary>
        /// First recreates the joined-subclass views. Then, for each mapping, it reads that model's
        /// relation rows in ascending parentOrder. For every non-primary parent it recomputes the
        /// comparison constraint and writes it both back into inputInfo and into a fresh
        /// dictionary. That dictionary, the primary parent and the model name build a new
        /// DynamicTableInfo. Its viewInfo replaces the mapping's, the generated SQL runs directly
        /// on the session, and the updated mapping is saved.
        /// </summary>
        public static bool RecomputingDynamicPersistentModels()
        {
            try
            {
                JoinedSubClassMappingSqlGenerator joinedSubClassMappingSqlGenerator = new JoinedSubClassMappingSqlGenerator();
                joinedSubClassMappingSqlGenerator.CreateViewsForAllJoinedSubClasses();
                var mappings = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>();
                foreach (var mapping in mappings)
                {
                    var constraints = new Dictionary<string, Dictionary<string, string>>();
                    var expr = Restrictions.Eq("persistentModel", mapping.persistentModel);
                    var allinRelations = DBService.FetchDatabaseItems<PersistentModelRelation>(expr, new List<Order> { Order.Asc("parentOrder") });
                    foreach (var relation in allinRelations)
                    {
                        // The primary parent's own relation row (parentOrder 1) is left out,
                        // because the view is built from it rather than constrained against it.
                        if (relation.parentPersistentModel != mapping.inputInfo.primaryParent)
                        {
                            mapping.inputInfo.constraints[relation.parentPersistentModel] = LocalUtil.PredictIntelligentComparissionConstraint(mapping.inputInfo.primaryParent, relation.parentPersistentModel);
                            // The indexer above overwrites an existing entry, but Add throws when
                            // two relation rows name the same parent, and that fails the whole
                            // step.
                            constraints.Add(relation.parentPersistentModel, mapping.inputInfo.constraints[relation.parentPersistentModel]);
                        }
                    }
                    var dynamicTableInfo = new DynamicTableInfo(mapping.inputInfo.primaryParent,constraints,mapping.persistentModel);
                    mapping.viewInfo = dynamicTableInfo.viewInfo;
                    var viewQueryGenerator = new ViewQueryGenerator(mapping.viewInfo, "");
                    DBService.GetSession(false).CreateSQLQuery(viewQueryGenerator.ConstructSQLQuery()).ExecuteUpdate();
                    DBService.Update(mapping);
                }
                Log.Info("RecomputingDynamicPersistentModels executed succesfully");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "error while RecomputingDynamicPersistentModels during patch");
                return false;
            }
        }

        /// <summary>
        /// Loads the persistent-cache entry stored under "UiTipsSettings" and deserializes its JSON
        /// into a dictionary. It then sets that dictionary on UiTipsSettingsManager and also places
        /// it in the in-memory cache under the same key.
        /// </summary>
        public static bool ChangeUiTipsSettingsTypeInDB()
        {
            try
            {
                var pCacheEntry = DBService.FetchDatabaseFirstItem<PersistentCache>(Restrictions.Eq("key", "UiTipsSettings"));
                UiTipsSettingsManager.uiTipsSettingsAll = pCacheEntry.value.DeserializeFromJson<Dictionary<string, object>>();
                CacheManager.Put("UiTipsSettings", UiTipsSettingsManager.uiTipsSettingsAll);

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "error while ChangeUiTipsSettingsTypeInDB during patch");
                return false;
            }
        }

        public static bool TransferingDataFromPersistentCacheToProfileSettingsCache()
        {
            try
            {
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "error while TransferingDataFromPersistentCacheToProfileSettingsCache during patch");
                return false;
            }
        }

        static bool UpdateFilterName()
        {
            try
            {
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "error while UpdateFilterName during patch");
                return false;
            }
        }

        /// <summary>
        /// Makes no data change. For each mapping it turns usageInfo into a count per key, for
        /// example {"x": three entries} becomes {"x":3}, and records a user event holding the
        /// mapping's input as JSON together with those counts.
        /// </summary>
        public static bool LoggingMissedTrackingInfoForColumnMerge()
        {
            try
            {
                var mappings = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>();
                foreach (var mapping in mappings)
                {
                    var keyCounts = new Dictionary<string, int>();
                    foreach (var key in mapping.usageInfo.Keys)
                    {
                        keyCounts[key] = mapping.usageInfo[key].Count;
                    }
                    Tracker.UpdateUserEvent("ColumnMerge-PatchMissedStats", $"dynamicClassInput => {mapping.inputInfo.ToJsonString()} - usageInfo => {keyCounts.ToJsonString()}");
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
        /// For each tenant returned for sync, it clears that tenant's "MailDetailATP" collected
        /// data, reinitializes the cache, and starts an EmailSyncJob as the current delegated user.
        /// The cache is reinitialized once per tenant. An exception on one tenant stops the tenants
        /// after it and makes the step return false.
        /// </summary>
        public static bool RecomputeMailTrafficSummaryStats()
        {
            try
            {
                var tenants = TenantInfo.GetTenantsForSync();
                foreach (var tenant in tenants)
                {
                    DataCollector.CleanUp(tenant.TenantId, new List<string> { "MailDetailATP" });
                    CacheManager.Initialize(true);
                    TaskManager.Run<EmailSyncJob>(tenant.TenantId, DelegationContext.GetCurrentContext().userId,
                         SyncSourceConfig.GetTaskName<EmailSyncJob>(), 0, null);

                    Log.Info($"Triggered MailDetailATP full sync for T:{tenant.TenantId} {tenant.TenantName} tenant.");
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
        /// The two alert-policy views are dropped before the AlertPolicy name column changes type
        /// and are recreated afterward, so no view depends on that column while it is being
        /// altered. The ScheduledReportInfo columns change type without any view handling.
        /// </summary>
        public static bool UpdateScheduleAndAlertsColumnType()
        {
            try
            {
                DbPatchHelper.UpdateColumnType(typeof(ScheduledReportInfo), "name", "text");
                DbPatchHelper.UpdateColumnType(typeof(ScheduledReportInfo), "subscribersList", "text");

                DBService.DropView(AlertPolicyLabelViewMap.viewName);
                DBService.DropView(AlertPolicyRecipientViewMap.viewName);

                DbPatchHelper.UpdateColumnType(typeof(AlertPolicy), "name", "text");

                AlertPolicyLabelViewMap.CreateView();
                AlertPolicyRecipientViewMap.CreateView();

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        
        /// <summary>
        /// Reads every row and passes the same unchanged list back through BulkInsertOrUpdate, so
        /// any effect on the table comes from that call alone.
        /// </summary>
        public static bool UpdateDelegatedItemAccessCountTable()
        {
            try
            { 
                var resources = DBService.FetchDatabaseItems<DelegatedItemAccessCount>().ToList();
                DBService.BulkInsertOrUpdate(resources);

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Converts each of the four property names with CamelCaseToUnderscroreCase and builds the
        /// table name from "office365_" plus the converted type name. It then makes those four
        /// columns the table's primary key.
        /// </summary>
        public static bool UpdateAzureAuthInfoPrimaryKey()
        {
            try
            {
                List<string> primaryColumns = new List<string> { "authorizerProfileId".CamelCaseToUnderscroreCase(), "tenantId".CamelCaseToUnderscroreCase(),
                    "appClientId".CamelCaseToUnderscroreCase(), "appAuthorizerId".CamelCaseToUnderscroreCase() };
                DbPatchHelper.UpdatePrimaryKey($"office365_{ typeof(AzureAppAuthInfo).Name.CamelCaseToUnderscroreCase() }", primaryColumns);

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

    }
}
