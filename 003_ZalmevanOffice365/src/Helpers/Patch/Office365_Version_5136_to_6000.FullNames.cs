/*
 * Schema and data migrations run as one-off patch steps, each returning a bool that reports
 * success to the caller. Most work on the database through DBService: some drop and rebuild tables
 * or columns, others rewrite stored persistent-model names. The full-name patches turn a short
 * model name without a dot into a namespaced one and write the rows back.
 * ReplaceFullNameForPersistentModels chains the AttributeMigrater steps with the two full-name
 * patches, and its result is true only if every step succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NHibernate.Criterion;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.MigrationHandler;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating.Views;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.Common;
using AutomatedDataCollection = Zalmevan.ProductCore.AutomatedDataCollection;

namespace Zalmevan.Office365.Helpers.Patch
{
    public partial class Office365_Version_5136_to_6000
    {
        /// <summary>
        /// Returns false rather than throwing, so the caller can tell the step failed; the
        /// exception is logged first.
        /// </summary>
        public static bool RemoveAlertPolicyUnwantedColumnsInDB()
        {
            try
            {
                var types = new List<Type>();
                types.Add(typeof(AlertPolicy));
                // Both column drops run inside the callback given to RebuildViewsOnTable together
                // with the AlertPolicy type, so views on that table are handled around the drops.
                DBService.RebuildViewsOnTable(types, () =>
                {
                    DbPatchHelper.DropColumn(typeof(AlertPolicy),
                        StringUtil.CamelCaseToUnderscroreCase("recipients"));
                    DbPatchHelper.DropColumn(typeof(AlertPolicy),
                        StringUtil.CamelCaseToUnderscroreCase("sendNotification"));
                });
                return true;
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
                return false;
            }
        }

        /// <summary>
        /// The return value does not depend on the loop: true is returned after
        /// ExceptionUtil.JustTry whatever happens inside it.
        /// </summary>
        public static bool UpdateProductUserAccountId()
        {
            Log.Info("invoking account id in product user patch...");
            ExceptionUtil.JustTry(() =>
            {
                // Passes no criterion or ordering, and calls ProductUser.UpdateAccountId once for
                // each account fetched.
                foreach (var account in DBService.FetchDatabaseItems<Account>(null, null))
                {
                    ProductUser.UpdateAccountId(account);
                }
            });
            return true;
        }

        public static bool TempPatchToDeletePuRuleTables()
        {
            var tablesToBeDropped = new List<string>()
            {
                "productcore_pu_rule",
                "productcore_pu_rule_table_attributes",
                "productcore_sub_pu_rule",
                "productcore_advanced_droid_audit_data"
            };
            // "drop table if exists" lets this step run again after the tables are gone without
            // the statement failing; each dropped name is logged through Log.PuruleInfo.
            using (var session = DBService.GetSession(false))
            {
                {
                    foreach (var table in tablesToBeDropped)
                    {
                        var query = $"drop table if exists {table}";
                        var executeResult = session.CreateSQLQuery(query).ExecuteUpdate();
                        Log.PuruleInfo($"table dropped : {table}");
                    }
                }
            }
            // The schema update runs only after every listed table has been dropped.
            PersistentManager.NHibernatePersistentManager.UpdateSchema();
            return true;
        }

        public static bool LoadAllPuRuleAttributes()
        {
            // Clears stored PuRuleTableAttributes rows with no criterion, then sets the PuRule
            // flag; nothing here reloads the attributes.
            DBService.DeleteDatabaseItems<PuRuleTableAttributes>(null);
            PuRule.loadAllPuRuleAttributes = true;
            return true;
        }

        public static bool LoadAllAttributes()
        {
            // Only sets the static AttributesCache flag; the cache does no loading in this method.
            AttributesCache.loadAllAttributes = true;
            return true;
        }

        public static bool ReInitReminderTableAndView()
        {
            // The order matters: the cascade drop also removes objects that depend on the table,
            // the schema update follows, and the detailed view is created last on top of the new
            // table.
            DBService.CascadeDropTable("productcore_notifier_template");
            PersistentManager.NHibernatePersistentManager.UpdateSchema();
            NotificationDetailedViewMap.CreateView();
            return true;
        }
        /// <summary>
        /// Runs only when AppConfig.IsDevMode is true; in any other mode it changes nothing and
        /// returns true.
        /// </summary>
        public static bool DeleteMistakeDPMMetaData()
        {
            try
            {
                if(AppConfig.IsDevMode)
                {
                    foreach(var dmt in DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(null, null))
                    {
                        // Metadata whose view has no id properties gets usageInfo set to null, so
                        // it matches the IsNull("usageInfo") filter in
                        // cleanUnusedPersistentModels.
                        if(dmt.viewInfo.idPropertiesDetails.Count==0)
                        {
                            dmt.usageInfo = null;
                            DBService.Update(dmt);
                        }
                    }

                }
                return true;
            }
            catch(Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Rebuilds email_message_activities only when the table has both the tenant_id and the
        /// tenent_id column; otherwise it leaves the table as it is, and both branches return true.
        /// </summary>
        public static bool patchToUpdateRenamedMessageActivitiesPropsInDB()
        {
            try
            {
                using (var session = DBService.GetSession(false))
                {
                    // Lists the table's column names from INFORMATION_SCHEMA so the rebuild can be
                    // decided from the live schema rather than from the mapping.
                    var query = "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.columns WHERE TABLE_NAME = 'email_message_activities';";
                    var result = session.CreateSQLQuery(query).List<string>();
                    if(result.Contains("tenant_id") && result.Contains("tenent_id"))
                    {
                        var types = new List<Type>();
                        types.Add(typeof(MessageActivities));
                        DBService.RebuildViewsOnTable(types, () =>
                        {
                            // The drop uses cascade, so dependent views go with the table;
                            // UpdateSchema then recreates the table from the current mapping.
                            session.CreateSQLQuery("drop table email_message_activities cascade;").ExecuteUpdate();
                            UpdateSchema();
                            // Cached dynamic metadata for MessageActivitiesView is removed because
                            // it was built from the dropped table.
                            var dqp = Restrictions.Eq("persistentModel", "MessageActivitiesView");
                            DBService.DeleteDatabaseItems<DynamicTableMetaDataInfo>(dqp);
                        });
                        return true;
                    }
                    else
                    {
                        return true;
                    }
                    
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error:" + ex.ToJsonString() + " in patch for updating column name in emailMessageActivites");
                return false;
            }
        }
        /// <summary>
        /// Drops and recreates email_message_activities when tenant_id is nullable or new_folder is
        /// not in the nullable list, which covers a new_folder that is NOT NULL as well as one that
        /// is missing.
        /// </summary>
        public static bool updatePrimaryConstraintInEmailMessageActivities()
        {
            try
            {
                using (var session = DBService.GetSession(false))
                {
                    // Only nullable columns are returned, so the check reads both conditions from
                    // one result list.
                    var query = "SELECT column_name FROM information_schema.columns WHERE table_name = 'email_message_activities' AND is_nullable = 'YES';";
                    var result = session.CreateSQLQuery(query).List<string>();
                    if (result.Contains("tenant_id") || !result.Contains("new_folder")) 
                    { 
                        // Unlike the renamed-columns patch, this drop is not wrapped in
                        // RebuildViewsOnTable.
                        session.CreateSQLQuery("drop table email_message_activities cascade;").ExecuteUpdate();
                        UpdateSchema();
                        var dqp = Restrictions.Eq("persistentModel", "MessageActivitiesView");
                        DBService.DeleteDatabaseItems<DynamicTableMetaDataInfo>(dqp);
                        return true;

                    }
                    else
                    {
                        return true;
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Error("Error:" + ex.ToJsonString() + " in patch for updating primary attribute form emailMessageActivites");
                return false;
            }
        }
        /// <summary>
        /// Runs under the application delegation scope and goes through every tenant in
        /// ScopeInfoCache, writing each one back with Update.
        /// </summary>
        public static bool EnableAdvancedReportingModuleForTenants()
        {
            try
            {
                using (var scope = DelegationContext.App)
                {
                    foreach (var tenant in ScopeInfoCache<TenantInfo>.GetEnumerator())
                    {
                        // Every tenant gets dirWriteConsentStatus true and tenantMode 1, whether
                        // or not advanced reporting is on.
                        tenant.dirWriteConsentStatus = true;
                        tenant.tenantMode = 1;
                        if (tenant.AdvancedReporting)
                        {
                            // The OR only adds bits, so running the patch again leaves
                            // enabledModules unchanged; a tenant with enabledModules 0 ends up
                            // with 33.
                            tenant.enabledModules |= 33;
                        }
                        ScopeInfoCache<TenantInfo>.Update(tenant);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Error:" + ex.ToJsonString() + " in patch for updating primary attribute form emailMessageActivites");
                return false;
            }
        }
        /// <summary>
        /// Handles every DynamicTableMetaDataInfo row, whatever its category, unlike
        /// PatchFullNameForDPM, which handles only the Normal category.
        /// </summary>
        public static bool DevelopmentPatchForFullNameChanges()
        {
            try
            {
                var dynamicMetaData = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(null, null).ToList();
                foreach (var persistentMetaData in dynamicMetaData)
                {
                    try
                    {
                        // Matches relations stored under the model's current name or under the
                        // class name derived from it, so rows written in either form are found.
                        ICriterion crt = Restrictions.In("persistentModel", new[] { persistentMetaData.persistentModel, PersistentModelInfo.GetClassNameFromPersistentModelFullName(persistentMetaData.persistentModel) });
                        var personistentModelRelations = DBService.FetchDatabaseItems<PersistentModelRelation>(crt, null).ToList();
                        foreach (var personistentModelRelation in personistentModelRelations)
                        {
                            // A name that already holds a dot is kept; a bare name such as Foo
                            // becomes DynamicClassesNamespace + ".Foo". Parent names are resolved
                            // through AttributeMigrater.GetPersistentModelFullName instead.
                            personistentModelRelation.persistentModel = personistentModelRelation.persistentModel.Contains('.') ? personistentModelRelation.persistentModel : AutomatedDataCollection.Constants.DynamicClassesNamespace + "." + personistentModelRelation.persistentModel;
                            personistentModelRelation.parentPersistentModel = personistentModelRelation.parentPersistentModel.Contains('.') ? personistentModelRelation.parentPersistentModel : AttributeMigrater.GetPersistentModelFullName( personistentModelRelation.parentPersistentModel);
                        }
                        // The matching relations are deleted and the rewritten list is inserted in
                        // bulk, so rows are replaced rather than updated in place.
                        DBService.DeleteDatabaseItems<PersistentModelRelation>(crt);
                        DBService.BulkInsertOrUpdate(personistentModelRelations);
                        persistentMetaData.persistentModel = persistentMetaData.persistentModel.Contains('.') ? persistentMetaData.persistentModel : AutomatedDataCollection.Constants.DynamicClassesNamespace + "." + persistentMetaData.persistentModel;
                        if (persistentMetaData.inputInfo != null)
                        {
                            persistentMetaData.inputInfo.persistentModel = persistentMetaData.inputInfo.persistentModel.Contains('.') ? persistentMetaData.inputInfo.persistentModel : AutomatedDataCollection.Constants.DynamicClassesNamespace + "." + persistentMetaData.inputInfo.persistentModel;
                            persistentMetaData.inputInfo.primaryParent = persistentMetaData.inputInfo.primaryParent.Contains('.') ? persistentMetaData.inputInfo.primaryParent : AttributeMigrater.GetPersistentModelFullName(persistentMetaData.inputInfo.primaryParent);
                            // Constraints are rebuilt under full-name keys; if two keys resolve to
                            // the same full name, the value enumerated first is kept.
                            var constraints = new Dictionary<string,Dictionary<string, string>>();
                            foreach (var constraint in persistentMetaData.inputInfo.constraints)
                            {
                                var constarintPersistentModel = constraint.Key.Contains('.') ? constraint.Key :AttributeMigrater.GetPersistentModelFullName(constraint.Key);
                                if (!constraints.ContainsKey(constarintPersistentModel))
                                    constraints[constarintPersistentModel] = constraint.Value;

                            }
                            persistentMetaData.inputInfo.constraints = constraints;
                        }
                        if (persistentMetaData.viewInfo != null && !persistentMetaData.viewInfo.persistentModelName.Contains('.'))
                        {
                            // The view name is built from persistentModel, which already carries
                            // the namespace by this point, so it is used as it is.
                            persistentMetaData.viewInfo.persistentModelName = persistentMetaData.persistentModel;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged per model and the loop moves on; that model stays in
                        // the list with whatever changes were made before the error.
                        Log.Exception( ex,"Error in persistent model : "+ persistentMetaData.persistentModel + " updation");
                    }
                }

                // The whole metadata table is cleared and then refilled from the in-memory list,
                // including models whose update failed partway.
                DBService.DeleteDatabaseItems<DynamicTableMetaDataInfo>(null);
                DBService.BulkInsertOrUpdate(dynamicMetaData);
                
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error in DevelopmentPatchForFullNameChanges");
                return false;
            }
        }
        /// <summary>
        /// Like the development patch, but limited to the Normal category. Each row is saved in a
        /// finally block, and the method returns false if any model failed.
        /// </summary>
        public static bool PatchFullNameForDPM()
        {
            bool patchCompleted = true;
            try
            {
                Log.Info("Starting PatchFullNameForDPM");
                ICriterion crt= Restrictions.Eq("dynamicPersistentModelCategory", AutomatedDataCollection.DynamicPersistentModelCategory.Normal);
                var dynamicMetaData = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(crt, null).ToList();
                foreach (var persistentMetaData in dynamicMetaData)
                {
                    try
                    {
                        ICriterion crt2 = Restrictions.In("persistentModel", new[] { persistentMetaData.persistentModel, PersistentModelInfo.GetClassNameFromPersistentModelFullName(persistentMetaData.persistentModel) });
                        // Relations are sorted by parentOrder before the names are rewritten, so
                        // the dictionary below keeps the lowest-order relation for each parent.
                        var personistentModelRelations = DBService.FetchDatabaseItems<PersistentModelRelation>(crt2,null).OrderBy(i=>i.parentOrder).ToList();
                        var personistentModelRelationsDict = new Dictionary<string, PersistentModelRelation>();
                        foreach (var personistentModelRelation in personistentModelRelations)
                        {
                            personistentModelRelation.persistentModel = personistentModelRelation.persistentModel.Contains('.') ? personistentModelRelation.persistentModel : AutomatedDataCollection.Constants.DynamicClassesNamespace + "." + personistentModelRelation.persistentModel;
                            personistentModelRelation.parentPersistentModel = personistentModelRelation.parentPersistentModel.Contains('.') ? personistentModelRelation.parentPersistentModel : AttributeMigrater.GetPersistentModelFullName(personistentModelRelation.parentPersistentModel);
                            // Once parent names are full, relations stored once with a short
                            // parent name and once with a full one collapse to a single key; only
                            // the first is inserted again.
                            if (personistentModelRelationsDict.NotContainsKey(personistentModelRelation.parentPersistentModel))
                                personistentModelRelationsDict[personistentModelRelation.parentPersistentModel] = personistentModelRelation;
                        }
                        DBService.DeleteDatabaseItems<PersistentModelRelation>(crt2);
                        DBService.BulkInsertOrUpdate(personistentModelRelationsDict.Values.ToList());
                        persistentMetaData.persistentModel = persistentMetaData.persistentModel.Contains('.') ? persistentMetaData.persistentModel : AutomatedDataCollection.Constants.DynamicClassesNamespace + "." + persistentMetaData.persistentModel;
                        if (persistentMetaData.inputInfo != null)
                        {
                            persistentMetaData.inputInfo.persistentModel = persistentMetaData.inputInfo.persistentModel.Contains('.') ? persistentMetaData.inputInfo.persistentModel : AutomatedDataCollection.Constants.DynamicClassesNamespace + "." + persistentMetaData.inputInfo.persistentModel;
                            persistentMetaData.inputInfo.primaryParent = persistentMetaData.inputInfo.primaryParent.Contains('.') ? persistentMetaData.inputInfo.primaryParent : AttributeMigrater.GetPersistentModelFullName(persistentMetaData.inputInfo.primaryParent);
                            var constraints = new Dictionary<string, Dictionary<string, string>>();
                            foreach (var constraint in persistentMetaData.inputInfo.constraints)
                            {
                                var constarintPersistentModel = constraint.Key.Contains('.') ? constraint.Key : AttributeMigrater.GetPersistentModelFullName(constraint.Key);
                                if (!constraints.ContainsKey(constarintPersistentModel))
                                    constraints[constarintPersistentModel] = constraint.Value;

                            }
                            persistentMetaData.inputInfo.constraints = constraints;
                        }
                        if (persistentMetaData.viewInfo != null && !persistentMetaData.viewInfo.persistentModelName.Contains('.'))
                        {
                            persistentMetaData.viewInfo.persistentModelName = persistentMetaData.persistentModel;
                        }
                        // Recomputes only models that have usageInfo, are Normal, and whose
                        // createdTime equals the fixed UTC timestamp given here.
                        if(persistentMetaData.usageInfo != null && persistentMetaData.dynamicPersistentModelCategory == AutomatedDataCollection.DynamicPersistentModelCategory.Normal && persistentMetaData.createdTime == new DateTime(2025, 01, 01, 05, 00, 0, DateTimeKind.Utc))
                            AttributeMigrater.RecomputingDynamicTables(persistentMetaData);
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, "Error in persistent model : " + persistentMetaData.persistentModel + " updation");
                        patchCompleted = false;
                    }
                    finally
                    {
                        // Runs even when the update above threw: the row stored under the short
                        // class name is deleted, the object is upserted with whatever changes it
                        // has, and an audit entry is written.
                        DBService.DeleteDatabaseItems<DynamicTableMetaDataInfo>(Restrictions.Eq("persistentModel", PersistentModelInfo.GetClassNameFromPersistentModelFullName(persistentMetaData.persistentModel)));
                        DBService.TryInsertOrUpdate(persistentMetaData);
                        DynamicPersistentModelAudit.InsertDynamicPersistentModelAudit(persistentMetaData);
                    }
                }
                // Runs once after all models are saved; then a dynamic assembly is built from the
                // Normal-category metadata as it now stands in the database.
                DynamicPersistentModelUsageTracker.cleanUnusedPersistentModels();
                LocalUtil.DynamicAssemblyForBulkCreation(DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(Restrictions.Eq("dynamicPersistentModelCategory", AutomatedDataCollection.DynamicPersistentModelCategory.Normal),null), "dynamicclassesinpatch");
                Log.Info("Completed PatchFullNameForDPM");
                return patchCompleted;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error in PatchFullNameForDPM");
                patchCompleted = false;
                return patchCompleted;
            }
        }
        /// <summary>
        /// Removes dynamic persistent models that have no usageInfo and are not in use by any
        /// browser tab cache listed in guidList. It drops their views, clears their relation cache
        /// entries and deletes their metadata rows. Errors are logged and not rethrown.
        /// </summary>
        public static void cleanUnusedPersistentModels(List<Guid> guidList = null,bool removeIntermediateViews=false)
        {
            try
            {
                var queryCacheInUseList = new List<string>();
                var dynamicclassestobedeleted = new List<string>();
                var viewstobeDropedForPM = new StringBuilder();
                var viewinfosToBeDeleted = new Dictionary<string,int>();
                var intermediatePMstobeDeleted = new List<string>();
                // When guidList is null, no model counts as in use by a query cache, and the In
                // filter below gets an empty list.
                if (guidList != null)
                {
                    foreach (var guid in guidList)
                    {
                        foreach (var key in BrowserTabCache.browserTabCache[guid].Keys)
                        {
                            var filterParams = BrowserTabCache.Get<AnonymousFilterParams>(guid, key);
                            if(filterParams!=null && !filterParams.persistentModel.IsNullOrEmpty())
                            {
                                queryCacheInUseList.Add(filterParams.persistentModel);
                            }
                        }
                    }
                }
                // Candidates are in neither the in-use list nor any usage record, and are in the
                // Intermediate or Normal category.
                var crt = Restrictions.Conjunction()
                .Add(Restrictions.Not(Restrictions.In("persistentModel", queryCacheInUseList)))
                .Add(Restrictions.IsNull("usageInfo"))
                .Add(Restrictions.In("dynamicPersistentModelCategory", new System.Collections.Generic.List<AutomatedDataCollection.DynamicPersistentModelCategory> { AutomatedDataCollection.DynamicPersistentModelCategory.Intermediate, AutomatedDataCollection.DynamicPersistentModelCategory.Normal }));
                var persistentMetaData = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(crt, null).ToList();
                foreach (var pr in persistentMetaData)
                {
                    // Unless removeIntermediateViews is true, a model whose primary parent is a
                    // tracked intermediate model is kept.
                    if(!removeIntermediateViews && IntermediateViewTrackerCache.IsIntermediatePersistentModel(pr.inputInfo.primaryParent))
                        continue;
                    // View names build up as one comma-separated list, for example "v1, v2", so
                    // all views are dropped in one DropView call.
                    if (viewstobeDropedForPM.Length > 0)
                        viewstobeDropedForPM.Append(", ");
                    if(pr.viewInfo!=null)
                        viewstobeDropedForPM.Append($"{pr.viewInfo.tableName}");
                    var dmti = pr.persistentModel;
                    // The cache key pairs the model name with its input hash; a model without
                    // inputInfo is deleted without a cache key entry.
                    if (pr.inputInfo != null)
                        viewinfosToBeDeleted.Add(dmti,pr.inputInfo.GetInputInfoHash());
                    dynamicclassestobedeleted.Add(dmti);
                    AttributesCache.RemoveCachesForDynamicPersistentModel(dmti);
                }


                // When no candidate remains, nothing is dropped or deleted.
                if (dynamicclassestobedeleted.Count > 0)
                {
                    DBService.DropView(viewstobeDropedForPM.ToString());
                    PersistentModelRelationCache.Remove(viewinfosToBeDeleted);
                    var crt1 = Restrictions.In("persistentModel", dynamicclassestobedeleted);
                    DBService.DeleteDatabaseItems<DynamicTableMetaDataInfo>(crt1);
                }
                
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToJsonString(true));
            }
        }
        /// <summary>
        /// Rewrites short model names to full names in ObjectClassToFilter rows and in saved report
        /// filters. It returns false if any single item failed but keeps processing the rest.
        /// </summary>
        public static bool PatchFullNameForObjectClassToFilterTable()
        {
            bool patchCompleted = true;
            try
            {
                Log.Info("Starting PatchFullNameForObjectClassToFilterTable");
                var dynamicMetaData = DBService.FetchDatabaseItems<ObjectClassToFilter>(null, null).ToList();
                foreach (var persistentMetaData in dynamicMetaData)
                {
                    try
                    {
                        persistentMetaData.objectClass = persistentMetaData.objectClass.Contains('.') ? persistentMetaData.objectClass : AttributeMigrater.GetPersistentModelFullName(persistentMetaData.objectClass);    
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, "ObjectClassName :" + persistentMetaData.objectClass);
                        patchCompleted = false;
                    }
                }
                // As with the metadata patches, the table is cleared and refilled with the
                // rewritten list, including items that failed and kept their old name.
                DBService.DeleteDatabaseItems<ObjectClassToFilter>(null);
                DBService.BulkInsertOrUpdate(dynamicMetaData);
                //Updating in report filter

                 //The restriction is to avoid null and empty string for PM(Saved report from MSG which has PM)
                var persistentModelReportFilters = DBService.FetchDatabaseItems<ReportsFilter>(
                    Restrictions.And(
                        Restrictions.IsNotNull("persistentModel"),
                        Restrictions.Not(Restrictions.Eq("persistentModel", string.Empty)))
                    , null);
                foreach (var filter in persistentModelReportFilters)
                {
                    // Filters whose name already holds a dot are skipped; the others are updated
                    // one row at a time, so a failure affects only that filter.
                    if (!filter.persistentModel.Contains('.'))
                    {
                        try
                        {
                            filter.persistentModel = AttributeMigrater.GetPersistentModelFullName(filter.persistentModel);
                            DBService.Update(filter);

                        }
                        catch (Exception ex)
                        {
                            Log.Exception(ex, "ReportFilter PersistentModel:" + filter.persistentModel);
                            patchCompleted = false;
                        }
                    }
                }
                Log.Info("Completed PatchFullNameForObjectClassToFilterTable");
                return patchCompleted;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                Log.Error("Error occured in PatchFullNameForObjectClassToFilterTable");
                patchCompleted = false;
                return patchCompleted;
            }
        }
        /// <summary>
        /// PatchHandlerForMigration.Initialize runs first, then the three AttributeMigrater
        /// migrations, then the two full-name patches in order.
        /// </summary>
        public static bool ReplaceFullNameForPersistentModels()
        {
            PatchHandlerForMigration.Initialize();
            var patchHandler = new AttributeMigrater();
            patchHandler.MigrateObjectClassToFilterForGraph();
            patchHandler.MigrateDPMsForGraph();
            patchHandler.MigratePMNameForManagementProfileInfo();
            // PatchFullNameForDPM is the left operand, so it runs even when MigrationDone is
            // already false; its result is combined with the earlier state.
            patchHandler.MigrationDone =  PatchFullNameForDPM() && patchHandler.MigrationDone;
            patchHandler.MigrationDone = PatchFullNameForObjectClassToFilterTable() && patchHandler.MigrationDone;
            return patchHandler.MigrationDone;
        }
    }


}
