/*
 * Rewrites stored report, view, schedule, alert and delegation settings so that attribute ids,
 * persistent model names and sort keys point at attributes and models that exist now.
 * FindReplacemenetAttribute is the central resolver: for a persistent model and an attribute id it
 * checks the PatchHandlerForMigration mapping tables and AttributesCache, and as a last step it
 * calls forModularity, which matches on the attribute's first global identifier. The Migrate*
 * methods read database tables in pages of 1000, deserialize JSON rules or report details, rewrite
 * them in place, then serialize and update each row. Every method shares the instance fields:
 * MigrationDone only ever becomes false, and hasDeprecatedAttribute is reset for each record.
 * MigrateProductViews fills deprecatedAttributesInvolvedFilters, which MigrateReportDetails reads,
 * so views must be migrated before the schedules and alerts that use those filters.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System.Collections.Generic;
using System;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Persistence;
using ReportRule = Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportRule;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Attributes = Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes;
using Newtonsoft.Json;
using Quartz;
using NHibernate;
using System.Data;
using CsvHelper;
using CsvHelper.Configuration;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Caching;

namespace Zalmevan.ProductCore.Essentials.MigrationHandler
{
    /// <summary>
    /// The instance fields are shared by every migration method, so one instance builds up
    /// MigrationDone, the filter id set and the loaded model set across successive calls.
    /// </summary>
    public class AttributeMigrater
    {
        private bool shouldProcessAlertsTable = false;
        /// <summary>
        /// Filled on the first IsDpmAndCreatedBefore6k call and then reused for the life of the
        /// instance; null means it has not been loaded yet.
        /// </summary>
        HashSet<string> dpmsCreateBefore6k;
        /// <summary>
        /// Starts true, and the code here only ever sets it to false, after a caught exception or
        /// an attribute that could not be resolved, so after a sequence of calls it tells whether
        /// any step failed.
        /// </summary>
        public bool MigrationDone = true;
        /// <summary>
        /// Set to true by MigrationForReportRules when a rule's original id is in the deprecated
        /// set, or by MigrateReportDetails when the report's filter was recorded earlier. The
        /// per-record loops reset it to false.
        /// </summary>
        public bool hasDeprecatedAttribute = false;
        /// <summary>
        /// Ids of saved views whose rules touched a deprecated attribute, collected by
        /// MigrateProductViews and checked by MigrateReportDetails.
        /// </summary>
        public HashSet<int> deprecatedAttributesInvolvedFilters = new HashSet<int>();
        /// <summary>
        /// Read only by FindReplacemenetAttributeForConfigPrep, where true bypasses the check that
        /// the model is in the deprecated sheet list.
        /// </summary>
        private bool migrateAllCases;

        /// <summary>
        /// Leaves migrateAllCases false.
        /// </summary>
        public AttributeMigrater()
        {

        }
        public AttributeMigrater(bool migrateAllCases)
        {
            this.migrateAllCases = migrateAllCases; 
        }
        /// <summary>
        /// Deletes every report-type profiled attribute row with profileId 0, then walks the
        /// remaining report-type rows. A row is replaced rather than updated: the original is
        /// bulk-deleted and the row with the new attribute id is bulk-inserted, one report group at
        /// a time.
        /// </summary>
        public void beginMigration()
        {
            int profiledReportAttributeConfigType = (int)ProfiledAttributesConfigTypes.Report;
            DBService.DeleteDatabaseItems<ProfiledReportAttributes>(Restrictions.And(Restrictions.Eq("configType", profiledReportAttributeConfigType), Restrictions.Eq("profileId", 0)));
            int prevReportId = 0;
            List<ProfiledReportAttributes> newAttributesList = new List<ProfiledReportAttributes>();
            List<ProfiledReportAttributes> oldAttributesList = new List<ProfiledReportAttributes>();
            SimpleExpression profiledReportAttributeExpression = Restrictions.Eq("configType", profiledReportAttributeConfigType);
            List<Order> profiledReportAttributeOrders = new List<Order>();
            profiledReportAttributeOrders.Add(Order.Asc("configTypeId"));

            // Rows arrive ordered by configTypeId, so each report's rows are contiguous; the batch
            // for the previous report is flushed when the id changes. The batch still pending
            // after the loop ends is flushed once the loop finishes.
            foreach (ProfiledReportAttributes profiledReportAttributeObject in DBService.FetchDatabaseItems<ProfiledReportAttributes>(profiledReportAttributeExpression, profiledReportAttributeOrders, 1000))
            {
                // On the first row prevReportId is 0, so a group with a non-zero id flushes two
                // empty lists. Example: for rows with ids 5, 5, 7, the block runs at the first 5
                // with nothing queued, is skipped for the second 5, and at 7 writes out the
                // changes for both rows of report 5.
                if (prevReportId != profiledReportAttributeObject.configTypeId)
                {
                    DBService.BulkDelete<ProfiledReportAttributes>(oldAttributesList);
                    DBService.BulkInsert<ProfiledReportAttributes>(newAttributesList);
                    prevReportId = profiledReportAttributeObject.configTypeId;
                    newAttributesList.Clear();
                    oldAttributesList.Clear();
                }

                // By this point prevReportId equals the current row's configTypeId, because the
                // block above has just updated it.
                string persistentModelForAttribute = ReportConfigCache.GetPersistentModel(prevReportId);
                AttributeReplacementResult attributeReplacement = FindReplacemenetAttribute(persistentModelForAttribute, profiledReportAttributeObject.attributeId);

                if (attributeReplacement.isReplacementNeeded)
                {
                    // The copy is taken before attributeId is overwritten, so the delete list
                    // still holds the old id. Without the copy, one object would sit in both lists
                    // carrying the new id.
                    oldAttributesList.Add(profiledReportAttributeObject.DeepCopy<ProfiledReportAttributes>());
                    profiledReportAttributeObject.attributeId = attributeReplacement.attributeId;
                    newAttributesList.Add(profiledReportAttributeObject);
                }
            }
            // Writes the last report's group, which the id-change check never reaches; when no
            // rows were fetched both lists are empty.
            DBService.BulkDelete<ProfiledReportAttributes>(oldAttributesList);
            DBService.BulkInsert<ProfiledReportAttributes>(newAttributesList);
        }

        /// <summary>
        /// Fallback resolver. It takes the removed attribute's first global identifier and looks it
        /// up in the persistent model's map from global identifiers to attribute ids. A match gives
        /// a replacement with that id. Anything else is logged, marks MigrationDone false and
        /// returns an error result without a replacement.
        /// </summary>
        public AttributeReplacementResult forModularity(string persistentModel,Attributes removedAttributeObject)
        {
            string globalIdentifier = null;
            // Only the first identifier counts. A null or empty list leaves globalIdentifier null,
            // which leads straight to the error path below.
            if(removedAttributeObject.globalIdentifier!=null && removedAttributeObject.globalIdentifier.Count > 0)
            {
                globalIdentifier= removedAttributeObject.globalIdentifier[0];
            }
            if(globalIdentifier != null && GlobalAttributeReference.GetAll(persistentModel).ContainsKey(globalIdentifier))
            {
                return new AttributeReplacementResult
                {
                    isReplacementNeeded = true,
                    attributeId = GlobalAttributeReference.GetAll(persistentModel)[globalIdentifier]
                };
            }
            // Also reached when the attribute has no global identifier at all, not only when the
            // identifier is missing from the model.
            Log.Error($"Error while finding suitable sibling attribute for attribute id - {removedAttributeObject.attributeId}; Persistent Model - {persistentModel}");
            MigrationDone = false;
            return new AttributeReplacementResult
            {
                isReplacementNeeded = false,
                isErrorOccured = true
            };
        }

        /// <summary>
        /// Changes reportDetails in place. Callers serialize it afterwards, and a dead report
        /// returns with the object untouched. The four rule lists, the sort options and the view
        /// columns are each rewritten against the model resolved from the same object.
        /// </summary>
        public void MigrateReportDetails(ReportDetails reportDetails)
        {
            if (PatchHandlerForMigration.isDeadReport(reportDetails.reportId))
            {
                Log.Info($"Skipping dead report Id {reportDetails.reportId}");
                return;
            }


            // Example: a temp model "Foo" becomes the dynamic classes namespace followed by
            // ".Foo". A name that already contains a dot is left alone, so running this again
            // changes nothing. The name is qualified before GetByReportDetails is called with the
            // same object.
            if (!reportDetails.tempPeristentModel.IsNullOrEmpty() && !reportDetails.tempPeristentModel.Contains('.'))
            {
                reportDetails.tempPeristentModel = $"{AutomatedDataCollection.Constants.DynamicClassesNamespace}.{reportDetails.tempPeristentModel}";
            }

            string persistentModelForAttribute = ReportConfigCache.GetByReportDetails(reportDetails).persistentModel;
            // Only sets the flag, never clears it. It takes effect only if MigrateProductViews has
            // already recorded this filter id on the same instance.
            if (deprecatedAttributesInvolvedFilters.Contains(reportDetails.filterId)) hasDeprecatedAttribute = true;

            // MigrationForReportRules ignores null lists, so report details without one of these
            // rule sets pass through.
            MigrationForReportRules(reportDetails.unSavedFilterRules, persistentModelForAttribute);
            MigrationForReportRules(reportDetails.easyFilterForServer, persistentModelForAttribute);
            MigrationForReportRules(reportDetails.globalFilters, persistentModelForAttribute);
            MigrationForReportRules(reportDetails.intelligentFilters, persistentModelForAttribute);
            MigrateSortOptions(reportDetails);
            MigrateViewColumns(persistentModelForAttribute, reportDetails.viewColumns);
        }
        /// <summary>
        /// Reads saved views with defaultFilterUniqueId 0. For each view it resolves the persistent
        /// model, rewrites the JSON rules, records views that touch deprecated attributes and
        /// migrates the view's profiled attributes. Each view has its own try block, so a failure
        /// is logged, marks MigrationDone false, and the loop moves on to the next view.
        /// </summary>
        public void MigrateProductViews()
        {
            Log.Info("Product Views Migration Starting..");
            foreach (ReportsFilter reportsFilterObject in DBService.FetchDatabaseItems<ReportsFilter>(Restrictions.Eq("defaultFilterUniqueId", 0),null,1000))
            {
                try
                {
                    // Reset for each view so the flag reflects only this view's rules when
                    // deciding whether to record its id.
                    hasDeprecatedAttribute = false;
                    string persistentModelForAttribute;
                    // The model is resolved in order: the view's own persistentModel, then the
                    // ObjectClassToFilter row for views saved to other reports, then the model of
                    // the single linked report.
                    if (!string.IsNullOrEmpty(reportsFilterObject.persistentModel))
                    {
                        persistentModelForAttribute = reportsFilterObject.persistentModel;
                    }
                    else if (reportsFilterObject.saveToOtherReports)
                    {
                        // If this lookup, or the one for the linked report, fails, the exception
                        // is caught below for this view only.
                        persistentModelForAttribute = DBService.FetchDatabaseFirstItem<ObjectClassToFilter>(Restrictions.Eq("filterId", reportsFilterObject.filterId)).objectClass;
                    }
                    else
                    {
                      int reportId =  DBService.FetchDatabaseFirstItem<ReportsToFilter>(Restrictions.Eq("filterId", reportsFilterObject.filterId)).reportId;
                        if (PatchHandlerForMigration.isDeadReport(reportId))
                        {
                            Log.Info($"Skipping dead report Id {reportId}");
                            // The continue skips both the rule rewrite and the profiled attribute
                            // migration for this view.
                            continue;
                        }
                        persistentModelForAttribute = ReportConfigCache.GetPersistentModel(reportId);
                    }

                    if (!reportsFilterObject.filters.IsNullOrEmpty())
                    {
                        // The rules are changed in place by MigrationForReportRule, so serializing
                        // the same list again writes the new ids back.
                        List<ReportRule> reportRules = reportsFilterObject.filters.DeserializeFromJson<List<ReportRule>>();
                        MigrationForReportRules(reportRules, persistentModelForAttribute);
                        if(hasDeprecatedAttribute)
                        {
                            // Recording the id lets later MigrateReportDetails calls for schedules
                            // and alerts that use this view set hasDeprecatedAttribute themselves.
                            if (!deprecatedAttributesInvolvedFilters.Contains(reportsFilterObject.filterId))
                                deprecatedAttributesInvolvedFilters.Add(reportsFilterObject.filterId);
                        } 
                        reportsFilterObject.filters = reportRules.ToJsonString();
                        DBService.Update(reportsFilterObject);
                    }

                    // Runs even when the view has no rules, because the profiled attributes are
                    // stored separately under the view's filter id.
                    MigrateProfiledReportAttributes(ProfiledAttributesConfigTypes.View, reportsFilterObject.filterId, persistentModelForAttribute);

                }
                catch (Exception e)
                {
                    Log.Exception(e);
                    Log.Error($"Error occured in Product filter id : {reportsFilterObject.filterId}.");
                    MigrationDone = false;
                }
            }
            Log.Info("Product Views Migration completed..");
        }

        /// <summary>
        /// Loads the profiled attributes for one configuration, sorts them by priority, swaps in
        /// replacement ids and renumbers the non-zero priorities 1, 2, 3 and so on, keeping their
        /// order. The result replaces the cached configuration. Failures are logged, mark
        /// MigrationDone false and are not rethrown.
        /// </summary>
        public void MigrateProfiledReportAttributes(ProfiledAttributesConfigTypes configType, int configTypeId, string persistentModel)
        {
            try
            {
                ICriterion profiledReportAttributesCriterion = Restrictions.And(Restrictions.Eq("configType", (int)configType), Restrictions.Eq("configTypeId", configTypeId));
                // LINQ OrderBy is stable, so rows with equal priority keep the order the database
                // returned them in.
                List<ProfiledReportAttributes> profiledReportAttributesList = DBService.FetchDatabaseItems<ProfiledReportAttributes>(profiledReportAttributesCriterion,null,1000).OrderBy(x => x.priority).ToList();
                int prority = 1;
                List<ProfiledReportAttributes> modifiedAttrs = new List<ProfiledReportAttributes>();
                foreach (var profiledReportAttributesObj in profiledReportAttributesList)
                {
                    AttributeReplacementResult attributeReplacement = FindReplacemenetAttribute(persistentModel, profiledReportAttributesObj.attributeId);
                    if (attributeReplacement.isReplacementNeeded)
                    {
                        profiledReportAttributesObj.attributeId = attributeReplacement.attributeId;
                    }
                    // Rows with priority 0 keep 0, and because they sort first they do not use up
                    // a number. Example: priorities 0, 3, 7, 9 become 0, 1, 2, 3.
                    if (profiledReportAttributesObj.priority != 0)
                    {
                        profiledReportAttributesObj.priority = prority;
                        prority++;
                    }
                    modifiedAttrs.Add(profiledReportAttributesObj);
                }

                // With no rows, nothing is removed from the cache, because there would be nothing
                // to put back.
                if (profiledReportAttributesList.Count > 0)
                {
                    ProfiledReportAttributesCache.RemoveViewConfig(1, configTypeId, configType);
                    ProfiledReportAttributesCache.BulkPutForProfiledAttributes(modifiedAttrs);
                }  
            }
            catch (Exception e)
            {
                Log.Exception(e);
                Log.Info($"Error occured in Profiled Report Attributes Migration.[ConfigType - {configType}, ConfigType Id - {configTypeId}]");
                MigrationDone = false;
            }
        }

        /// <summary>
        /// Ignores a null list and null entries. The deprecated check uses the rule's id before
        /// MigrationForReportRule can replace it, so it sees the stored, old id.
        /// </summary>
        public void MigrationForReportRules(List<ReportRule> reportRules , string persistentModel)
        {

            if (reportRules != null)
                foreach (ReportRule rule in reportRules)
                {
                    if (rule == null)
                        continue;

                    if (PatchHandlerForMigration.deprecatedAttributes.Contains(rule.id))
                        hasDeprecatedAttribute = true;
                    MigrationForReportRule(rule, persistentModel);
                }
        }

        /// <summary>
        /// Translates the rule's value through the special-case enum map before replacing the id,
        /// because the map is keyed by the old id. A value missing from that map is kept as it is.
        /// When no replacement is needed, the rule is not touched.
        /// </summary>
        public void MigrationForReportRule(ReportRule reportRule, string persistentModel)
        {

            if (reportRule == null)
                return;

            AttributeReplacementResult attributeReplacement = FindReplacemenetAttribute(persistentModel, reportRule.id);
            if (attributeReplacement.isReplacementNeeded)
            {
                if (PatchHandlerForMigration.SpecialCaseHandlingProps.ContainsKey(reportRule.id))
                {
                    if (PatchHandlerForMigration.SpecialCaseHandlingProps[reportRule.id].enumValue.ContainsKey(reportRule.value))
                    {
                        reportRule.value = PatchHandlerForMigration.SpecialCaseHandlingProps[reportRule.id].enumValue[reportRule.value];
                    }
                }
                reportRule.id = attributeReplacement.attributeId;
            }
            
        }

        /// <summary>
        /// Uses a throwaway instance, so MigrationDone and the other flags never reach the caller.
        /// The instance also starts with no loaded model set, so every call queries the table
        /// again. The caller's isValueModified is only ever set to true, never reset here.
        /// </summary>
        public static int ReturnReplacementAttributeOrReturnDefault(string persistentModel, int attributeId, InterLinkReturnClass interLinkReturnClass)
        {
            AttributeMigrater attributeMigrater = new AttributeMigrater();
            AttributeReplacementResult attributeReplacement = attributeMigrater.FindReplacemenetAttribute(persistentModel, attributeId);

            if (attributeReplacement.isReplacementNeeded)
            {
                interLinkReturnClass.isValueModified = true;
                return attributeReplacement.attributeId;
            }
            else
                return attributeId;
        }

        /// <summary>
        /// Loads, once per instance, the MergedView models carrying the single createdTime stamp
        /// named in the comment below, then checks the name against that set. Any exception is
        /// reported as false, that is, as not in the set.
        /// </summary>
        public bool IsDpmAndCreatedBefore6k(string persistentModelName)
        {
            try
            {
                if(dpmsCreateBefore6k == null)
                {
                    dpmsCreateBefore6k = new HashSet<string>();
                    // The 6000 patch (UpdateDefaultValuesForDPMTables) stamps every model that
                    // existed before it with exactly this createdTime.
                    foreach(var pm in DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(Restrictions.And(Restrictions.Eq("dynamicPersistentModelCategory", DynamicPersistentModelCategory.MergedView), Restrictions.Eq("createdTime", new DateTime(2025, 1, 1, 5, 0, 0, DateTimeKind.Utc))), null, 1000))
                    {
                        dpmsCreateBefore6k.Add(pm.persistentModel);
                    }
                    // Logged once per instance, when the set is first filled.
                    Log.Info("total dpm in installation in 5k is " + dpmsCreateBefore6k.Count);
                }
                return dpmsCreateBefore6k.Contains(persistentModelName);
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Decides whether an attribute id must change for a model. Models that are neither in the
        /// pre-6k set nor in PersistentModelsForAttributeMigration are skipped, as are ids the
        /// model still has. Otherwise the id goes through the model-specific map, or failing that
        /// the global map. If the mapped id exists in the model it becomes the replacement; if not,
        /// forModularity matches by global identifier. Example: id 100 missing from model M, model
        /// map 100→250, 250 present in M, gives a replacement of 250.
        /// </summary>
        public AttributeReplacementResult FindReplacemenetAttribute(string persistentModel, long attributeId)
        {
            try
            {
                
                if (!IsDpmAndCreatedBefore6k(persistentModel) && !PatchHandlerForMigration.PersistentModelsForAttributeMigration.Contains(persistentModel))
                    return new AttributeReplacementResult { isReplacementNeeded = false };

                if (AttributesCache.GetAttributesesByIdMap(persistentModel).ContainsKey(attributeId))
                    return new AttributeReplacementResult { isReplacementNeeded = false };

                long attributeIdToSearch = attributeId;

                // The model-specific entry wins over the global Attributes map. When neither map
                // has the id, the search id stays equal to an id already known to be missing, so
                // the check below fails and control falls through to forModularity.
                if (PatchHandlerForMigration.attributesForMigrationPersistentModelWise != null && PatchHandlerForMigration.attributesForMigrationPersistentModelWise.ContainsKey(persistentModel) && PatchHandlerForMigration.attributesForMigrationPersistentModelWise[persistentModel].ContainsKey(attributeId))
                {
                    attributeIdToSearch = PatchHandlerForMigration.attributesForMigrationPersistentModelWise[persistentModel][attributeId].AttributeId;
                }
                else if (PatchHandlerForMigration.Attributes != null && PatchHandlerForMigration.Attributes.ContainsKey(attributeId))
                {
                    attributeIdToSearch = PatchHandlerForMigration.Attributes[attributeId].AttributeId;
                }

                if (AttributesCache.GetAttributesesByIdMap(persistentModel).ContainsKey(attributeIdToSearch))
                {
                    return new AttributeReplacementResult
                    {
                        isReplacementNeeded = true,
                        attributeId = AttributesCache.GetAttributeByAttributeId(attributeIdToSearch).attributeId
                    };
                }
                
                // The attribute object for the mapped id supplies the global identifier, or the
                // one for the original id when there was no map entry.
                Attributes removedAttributeObject = AttributesCache.GetAttributeObj((int)attributeIdToSearch);
                return forModularity(persistentModel, removedAttributeObject);
            }
            catch (Exception e)
            {
                // Any failure in the lookups ends with no replacement and MigrationDone false, so
                // the caller keeps the old id.
                Log.Exception(e, $"Error while finding suitable attribute for attribute id - {attributeId}; Persistent Model - {persistentModel}");
                MigrationDone = false;
                return new AttributeReplacementResult
                {
                    isReplacementNeeded = false,
                    isErrorOccured = true
                };
            }
        }

        /// <summary>
        /// For every relation whose parent is in the persistent model rename map, loads the child
        /// model's metadata and renames its primary parent. It then re-keys its constraints under
        /// the new names and deals with a constraint that lands on the primary parent. An audit row
        /// is written before and after each update. It returns true when the loop finishes and
        /// false on an outer failure or a missing metadata row.
        /// </summary>
        public bool MigrateDPMsForGraph()
        {
            try
            {
                Log.Info("DPM Migration Starting..");
                List<string> persistentModelList = PatchHandlerForMigration.PersistentModels.Keys.ToList();
                List<PersistentModelRelation> pMRelationsListToRecompute = new List<PersistentModelRelation>();
                using (var session = DBService.GetSession())
                {
                    // NHibernate's LINQ provider turns the list Contains into a SQL IN on the
                    // parent model name.
                    pMRelationsListToRecompute = session.Query<PersistentModelRelation>().Where(x => persistentModelList.Contains(x.parentPersistentModel)).ToList();
                    foreach (var pmRelation in pMRelationsListToRecompute)
                    {
                        if (!PatchHandlerForMigration.PersistentModels.ContainsKey(pmRelation.parentPersistentModel))
                            continue;
                        var pmaPMInfo = DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(Restrictions.Eq("persistentModel", pmRelation.persistentModel));
                        DynamicPersistentModelAudit.InsertDynamicPersistentModelAudit(pmaPMInfo);
                        try
                        {
                            // Returning here leaves the remaining relations unprocessed and does
                            // not change MigrationDone.
                            if (pmaPMInfo == null)
                                return false;
                            Dictionary<string, Dictionary<string, string>> constraints = pmaPMInfo.inputInfo.constraints;
                            // Taken before any keys move, so it counts the model's original
                            // constraints.
                            int count = constraints.Keys.Count;
                            // Entries are moved in this copy because the loop below enumerates
                            // constraints, and changing a Dictionary while it is being enumerated
                            // throws InvalidOperationException.
                            Dictionary<string, Dictionary<string, string>> oldConstraints = new Dictionary<string, Dictionary<string, string>>(constraints);

                            //primary parent migration
                            if (PatchHandlerForMigration.PersistentModels.ContainsKey(pmaPMInfo.inputInfo.primaryParent))
                            {
                                // Renamed before the loop, so the primary-parent check below
                                // compares against the new name, the same name the re-keyed
                                // constraints use.
                                pmaPMInfo.inputInfo.primaryParent = PatchHandlerForMigration.PersistentModels[pmaPMInfo.inputInfo.primaryParent];
                            }


                            foreach (var item in constraints)
                            {
                                ////constraints migration
                                if (PatchHandlerForMigration.PersistentModels.ContainsKey(item.Key))
                                {
                                    Dictionary<string, string> value = constraints[item.Key];
                                    // Example: constraints {A: x} with the map A→B leave the copy
                                    // as {B: x}, with the old key removed.
                                    oldConstraints[PatchHandlerForMigration.PersistentModels[item.Key]] = value;
                                    oldConstraints.Remove(item.Key);
                                }

                                // RecomputingDynamicTables builds constraints only for parents
                                // other than the primary parent. A constraint keyed by the primary
                                // parent after renaming breaks that rule, so it is handled here on
                                // every pass.
                                if (oldConstraints.ContainsKey(pmaPMInfo.inputInfo.primaryParent))
                                {
                                    // With a single constraint, that constraint becomes the
                                    // primary parent's own. The views, schedules and alerts listed
                                    // in usageInfo are detached from this model and the usage list
                                    // is dropped. Each id has its own try block, so one bad id
                                    // does not stop the rest.
                                    if (count == 1)
                                    {
                                        if (pmaPMInfo.usageInfo.ContainsKey("filterId"))
                                        {
                                            foreach (string filterIdString in pmaPMInfo.usageInfo["filterId"])
                                            {
                                                try
                                                {
                                                    ReportsFilter reportsFilterObj = DBService.FetchDatabaseFirstItem<ReportsFilter>(Restrictions.Eq("filterId", Convert.ToInt32(filterIdString)));
                                                    // With persistentModel null, MigrateProductViews
                                                    // resolves the model from ObjectClassToFilter or the
                                                    // linked report instead.
                                                    reportsFilterObj.persistentModel = null;
                                                    DBService.Update(reportsFilterObj);
                                                }
                                                catch (Exception e) { 
                                                    Log.Exception(e); 
                                                }
                                                
                                            }
                                        }
                                        if (pmaPMInfo.usageInfo.ContainsKey("scheduleId"))
                                        {
                                            foreach (string scheduleId in pmaPMInfo.usageInfo["scheduleId"])
                                            {
                                                try
                                                {
                                                    ScheduledReportInfo scheduledReportInfoObject = DBService.FetchDatabaseFirstItem<ScheduledReportInfo>(Restrictions.Eq("id", Convert.ToInt32(scheduleId)));
                                                    foreach (ReportDetails reportDetails in scheduledReportInfoObject.reportsDetailsObject.Values)
                                                    {
                                                        // Only report details that point at this exact model
                                                        // are cleared. Other details in the same schedule
                                                        // keep their temp model.
                                                        if (!reportDetails.tempPeristentModel.IsNullOrEmpty() && reportDetails.tempPeristentModel.Equals(pmaPMInfo.persistentModel))
                                                            reportDetails.tempPeristentModel = null;
                                                    }
                                                    DBService.Update(scheduledReportInfoObject);
                                                }
                                                catch (Exception e) { 
                                                    Log.Exception(e);
                                                }

                                            }
                                        }
                                        if (pmaPMInfo.usageInfo.ContainsKey("alertId"))
                                        {
                                            foreach (string alertId in pmaPMInfo.usageInfo["alertId"])
                                            {
                                                try
                                                {
                                                    AlertPolicy alertPolicyObject = DBService.FetchDatabaseFirstItem<AlertPolicy>(Restrictions.Eq("id", Convert.ToInt64(alertId)));
                                                    alertPolicyObject.reportDetails.tempPeristentModel = null;
                                                    DBService.Update(alertPolicyObject);
                                                }
                                                catch (Exception e) { 
                                                    Log.Exception(e); 
                                                }
                                            }
                                        }
                                        pmaPMInfo.usageInfo = null;
                                    }
                                    else
                                    {
                                        // When there are several constraints, the one on the
                                        // primary parent is simply dropped and the rest are kept.
                                        oldConstraints.Remove(pmaPMInfo.inputInfo.primaryParent);
                                    }
                                }
                            }
                            // Written back even when no key was renamed, so the primary parent
                            // rename is always saved.
                            pmaPMInfo.inputInfo.constraints = oldConstraints;
                            DBService.Update(pmaPMInfo);
                            DynamicPersistentModelAudit.InsertDynamicPersistentModelAudit(pmaPMInfo);

                        }
                        catch (Exception e)
                        {
                            Log.Exception(e);
                            Log.Error("Error occured in DPM migration. DPM - " + pmaPMInfo.persistentModel);
                            MigrationDone = false;
                        }
                    }
                    Log.Info("DPM Migration Completed..");
                    return true;
                }
            }
            catch (Exception)
            {
                Log.Error("Error Occured in DPM Migration");
                MigrationDone = false;
                return false;
            }
        }

        /// <summary>
        /// A variant resolver. The global Attributes map is checked first and unconditionally, and
        /// its mapped id is returned without checking the model. Next comes the scope check, which
        /// migrateAllCases can bypass, then the check that the model still has the id. Finally
        /// forModularity runs with the attribute object from the deprecated cache, or from
        /// AttributesCache when the deprecated cache does not have it.
        /// </summary>
        public AttributeReplacementResult FindReplacemenetAttributeForConfigPrep(string persistentModel, long attributeId)
        {
            try
            {
                if (PatchHandlerForMigration.Attributes != null && PatchHandlerForMigration.Attributes.ContainsKey(attributeId))
                {
                    int replacementAttributeId = PatchHandlerForMigration.Attributes[attributeId].AttributeId;
                    return new AttributeReplacementResult
                    {
                        isReplacementNeeded = true,
                        attributeId = AttributesCache.GetAttributeByAttributeId(replacementAttributeId).attributeId
                    };
                }

                // Scope is the set of model names among the deprecated sheet-name map's values;
                // this is a linear scan of the values on each call.
                if (!migrateAllCases && !DeprecatedAttributesCache.sheetName_TO_PersistentModelName.Values.Contains(persistentModel))
                {
                    return new AttributeReplacementResult { isReplacementNeeded = false };
                }

                // Checks if the attribute is present in global attribute
                if (AttributesCache.GetAttributesesByIdMap(persistentModel).ContainsKey(attributeId))
                {
                    return new AttributeReplacementResult { isReplacementNeeded = false };
                }
                // Attribute not present , Finding a suitable sibling attribute
                if (DeprecatedAttributesCache.deprecatedAttributes.ContainsKey(attributeId))
                {
                    Attributes removedAttributeObject = DeprecatedAttributesCache.deprecatedAttributes[attributeId];
                    return forModularity(persistentModel, removedAttributeObject);

                }
                Attributes removedAttributeObj = AttributesCache.GetAttributeObj((int)attributeId);
                return forModularity(persistentModel, removedAttributeObj);
            }
            catch (Exception e)
            {
                // For ids that are in the global map, a failure returns no replacement without
                // logging and without clearing MigrationDone.
                if (PatchHandlerForMigration.Attributes.ContainsKey(attributeId))
                    return new AttributeReplacementResult { isReplacementNeeded = false };
                Log.Exception(e, $"Error while finding suitable attribute for attribute id - {attributeId}; Persistent Model - {persistentModel}");
                MigrationDone = false;
                return new AttributeReplacementResult
                {
                    isReplacementNeeded = false,
                    isErrorOccured = true
                };
            }
        }
        
        /// <summary>
        /// Rebuilds a dynamic model from its stored relations. It refreshes the relation cache and
        /// derives a constraint for each parent other than the primary one. Then it regenerates
        /// viewInfo and drops and recreates the database view. The metadata object is changed in
        /// memory; nothing here saves it.
        /// </summary>
        public static void RecomputingDynamicTables(DynamicTableMetaDataInfo dynamicTableMetaDataInfo)
        {
            Log.Info("started recomputation of DPM " + dynamicTableMetaDataInfo.persistentModel);
            ICriterion criterion = Restrictions.Eq("persistentModel", dynamicTableMetaDataInfo.persistentModel);
            // Ordered by parentOrder so the parent list handed to the cache follows the stored
            // parent order.
            List<PersistentModelRelation> persistentModelRelations = DBService.FetchDatabaseItems<PersistentModelRelation>(criterion, new List<Order> { Order.Asc("parentOrder") }, 1000).ToList();
            // The cache entry is removed using the input info hash taken before the constraints
            // are rebuilt below; UpdateInputInfoHash runs only after the new constraints are set.
            PersistentModelRelationCache.Remove(new Dictionary<string, int>{ { dynamicTableMetaDataInfo.persistentModel, dynamicTableMetaDataInfo.inputInfo.GetInputInfoHash() } });
            PersistentModelRelationCache.InsertAll(dynamicTableMetaDataInfo.persistentModel, persistentModelRelations.Select(pm => pm.parentPersistentModel).ToList(), true);
            Dictionary<string, Dictionary<string, string>> constraints = new Dictionary<string, Dictionary<string, string>>();
            foreach (var item in persistentModelRelations)
            {
                // The primary parent gets no constraint entry, the same rule MigrateDPMsForGraph
                // enforces when renaming.
                if (item.parentPersistentModel != dynamicTableMetaDataInfo.inputInfo.primaryParent)
                {
                    constraints[item.parentPersistentModel] = LocalUtil.PredictIntelligentComparissionConstraint(dynamicTableMetaDataInfo.inputInfo.primaryParent, item.parentPersistentModel);
                }
            }
            dynamicTableMetaDataInfo.inputInfo.constraints = constraints;
            DynamicTableInfo dynamicTableInfo = new DynamicTableInfo(dynamicTableMetaDataInfo.inputInfo.primaryParent, dynamicTableMetaDataInfo.inputInfo.constraints, dynamicTableMetaDataInfo.persistentModel);
            dynamicTableMetaDataInfo.viewInfo = dynamicTableInfo.viewInfo;
            PersistentModelRelationCache.UpdateInputInfoHash(dynamicTableMetaDataInfo.inputInfo);
            ViewQueryGenerator viewQueryGenerator = new ViewQueryGenerator(dynamicTableMetaDataInfo.viewInfo,"");
            try
            {
                // The old view is dropped before the CREATE runs. A failure in either step is only
                // logged, because this static method has no MigrationDone to clear.
                DBService.DropView(dynamicTableInfo.viewInfo.tableName);
                using (ISession session = DBService.GetSession())
                {
                    session.CreateSQLQuery(viewQueryGenerator.ConstructSQLQuery()).ExecuteUpdate();
                }
            }
            catch(Exception e)
            {
                Log.Exception(e, "View Creation of " + dynamicTableInfo.viewInfo.tableName + " failed during RecomputingDynamicTables patch");
            }
        }

        /// <summary>
        /// Renames objectClass in ObjectClassToFilter rows whose value appears in the rename map,
        /// skipping empty target names. Each row is updated with its own parameterized HQL
        /// statement in a new session. A single try covers the whole loop, so one failure stops
        /// every row after it.
        /// </summary>
        public void MigrateObjectClassToFilterForGraph()
        {
            try
            {
                Log.Info("Persistent Models Migration Starting..");
                foreach (ObjectClassToFilter objectClassToFilterObject in DBService.FetchDatabaseItems<ObjectClassToFilter>(null, null, 1000))
                {
                    if (PatchHandlerForMigration.PersistentModels.ContainsKey(objectClassToFilterObject.objectClass))
                    {
                        string value = PatchHandlerForMigration.PersistentModels[objectClassToFilterObject.objectClass];
                        if (!value.IsNullOrEmpty())
                        {
                            using (ISession session = DBService.GetSession())
                            {
                                // HQL refers to mapped entity and property names, not tables, and
                                // nameof keeps those names in step with the class.
                                string query = $"update {nameof(ObjectClassToFilter)} set {nameof(ObjectClassToFilter.objectClass)} = :objectClass where {nameof(ObjectClassToFilter.filterId)} = :filterId";
                                session.CreateQuery(query)
                                    .SetParameter("objectClass", value)
                                    .SetParameter("filterId", objectClassToFilterObject.filterId)
                                    .ExecuteUpdate();
                            }
                        }
                    }
                }
                Log.Info("Persistent Models Migration Completed..");
            }
            catch(Exception e)
            {
                Log.Exception(e);
                Log.Error("Error occured in ObjectClassToFilter table migration");
                MigrationDone = false;
            }
        }
        /// <summary>
        /// For each schedule, rewrites every live report details entry, serializes the dictionary
        /// back and updates the row. If any entry touched a deprecated attribute, the schedule is
        /// also put on hold with the Deprecated reason and updated again. Per-schedule failures are
        /// logged and the loop continues.
        /// </summary>
        public void MigrateScheduleReports()
        {
            try
            {
                Log.Info("Schedule Reports Migration Starting..");
                foreach (ScheduledReportInfo scheduledReportInfoObject in DBService.FetchDatabaseItems<ScheduledReportInfo>(null, null, 1000))
                {
                    try
                    {
                        // The flag builds up across all details of one schedule, so a single
                        // deprecated entry puts the whole schedule on hold.
                        hasDeprecatedAttribute = false;
                        if (!string.IsNullOrEmpty(scheduledReportInfoObject.reportsDetailsString))
                        {
                            Dictionary<int, ReportDetails> reportsDetails = scheduledReportInfoObject.reportsDetailsString.DeserializeFromJson<Dictionary<int, ReportDetails>>();

                            foreach (var reportsDetail in reportsDetails)
                            {
                                // Dead reports stay in the dictionary unchanged and are serialized
                                // back with the rest.
                                if (PatchHandlerForMigration.isDeadReport(reportsDetail.Value.reportId))
                                {
                                    Log.Info($"Skipping dead report Id {reportsDetail.Value.reportId}");
                                    continue;
                                }
                                MigrateReportDetails(reportsDetail.Value);
                            }
                            scheduledReportInfoObject.reportsDetailsString = reportsDetails.ToJsonString();

                            DBService.Update(scheduledReportInfoObject);
                        }
                        // With an empty details string nothing can set the flag, so the schedule's
                        // status is left as it is.
                        if(hasDeprecatedAttribute)
                        {
                            scheduledReportInfoObject.SetOnHoldStatus();
                            scheduledReportInfoObject.onHoldReason = (int)OnHoldReason.Deprecated;
                            DBService.Update(scheduledReportInfoObject);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                        Log.Error($"Error occured in Schedule Reports Migration: Schedule Report id - {scheduledReportInfoObject.id}");
                        MigrationDone = false;
                    }
                }
                Log.Info("Schedule Reports Migration Completed..");
            }
            catch (Exception e)
            {
                Log.Exception(e);
                Log.Error("Error occured in Schedule Reports Migration...");
                MigrationDone = false;
            }

        }
        /// <summary>
        /// For each alert policy, rewrites its report details, maps Enabled and Disabled to their
        /// on-hold statuses when a deprecated attribute is involved, and updates the row. A policy
        /// whose report is dead is skipped without any update.
        /// </summary>
        public void MigrateAlerts()
        {
            Log.Info("Alert Policy Migration Starting..");
            foreach (AlertPolicy alertPolicyObject in DBService.FetchDatabaseItems<AlertPolicy>(null, null, 1000))
            {
                try
                {
                    shouldProcessAlertsTable = false;
                    // Both fields are reset for every policy, so values left from the previous
                    // policy never carry over.
                    hasDeprecatedAttribute =false;
                    if (!string.IsNullOrEmpty(alertPolicyObject.reportsDetailsString))
                    {
                        ReportDetails reportsDetails = alertPolicyObject.reportsDetailsString.DeserializeFromJson<ReportDetails>();
                        if(PatchHandlerForMigration.isDeadReport(reportsDetails.reportId))
                        {
                            Log.Info($"Skipping dead report Id {reportsDetails.reportId}");
                            continue;
                        }
                        MigrateReportDetails(reportsDetails);
                        alertPolicyObject.reportsDetailsString = reportsDetails.ToJsonString();
                        if(hasDeprecatedAttribute)
                        {
                            // A status other than Enabled or Disabled is kept, but the Deprecated
                            // on-hold reason is still recorded.
                            if (alertPolicyObject.status == (int)AlertPolicyStatus.Enabled) alertPolicyObject.status = (int)AlertPolicyStatus.EnabledOnHold;
                            if (alertPolicyObject.status == (int)AlertPolicyStatus.Disabled) alertPolicyObject.status = (int)AlertPolicyStatus.DisabledOnHold;
                            alertPolicyObject.onHoldReason = (int)OnHoldReason.Deprecated;
                        }
                        DBService.Update(alertPolicyObject);

                        shouldProcessAlertsTable = PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(ReportConfigCache.GetByReportDetails(reportsDetails).persistentModel);
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                    Log.Error($"Error occured in Alerts Migration: Alert id - {alertPolicyObject.id}");
                    MigrationDone = false;
                }
            }
            Log.Info("Alert Policy Migration Completed..");
        }
        /// <summary>
        /// Rewrites the report details stored on each Alerts row of one policy. It does not reset
        /// hasDeprecatedAttribute, so the flag keeps whatever value earlier calls left. Rows for
        /// dead reports are still serialized back and updated, unchanged, because
        /// MigrateReportDetails returns early for them.
        /// </summary>
        public void MigrateAlertss(long alertPolicyId)
        {
            foreach (Alerts alertsObject in DBService.FetchDatabaseItems<Alerts>(Restrictions.Eq("alertPolicyId", alertPolicyId), null, 1000))
            {
                try
                {
                    if (!string.IsNullOrEmpty(alertsObject.reportDetails))
                    {
                         ReportDetails reportsDetails = alertsObject.reportDetails.DeserializeFromJson<ReportDetails>();
                        MigrateReportDetails(reportsDetails);
                        alertsObject.reportDetails = reportsDetails.ToJsonString();
                        DBService.Update(alertsObject);
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                    Log.Error($"Error occured in Alerts Migration: Alert id - {alertsObject.alertId}");
                    MigrationDone = false;
                }
            }
        }
        /// <summary>
        /// Applies the rename map when ShouldMigratePersistentModel allows it, then turns a name
        /// without a dot into its type's full name. Example: "X" mapped to "Y" ends as the full
        /// type name of "Y".
        /// </summary>
        public string MigratePersistnetModel(string persistenModel)
        {
            string persistentModelForAttribute = persistenModel;
            if (PatchHandlerForMigration.ShouldMigratePersistentModel(persistentModelForAttribute))
            {
                persistentModelForAttribute = PatchHandlerForMigration.PersistentModels[persistentModelForAttribute];
            }

            if (!persistentModelForAttribute.Contains('.'))
            {
                persistentModelForAttribute = ReportConfigCache.GetPersistentModelType(persistentModelForAttribute, true).FullName;
            }
            return persistentModelForAttribute;
        }
        /// <summary>
        /// Rewrites the keys of the sort options. newInfo starts as a deep copy, so the old keys
        /// stay and the renamed keys are added next to them with the same direction value. Models
        /// in the static rename table use it directly. Dynamic models trace each key through their
        /// old view info to an attribute id and its current name. Without a report config, the
        /// options stay as they are.
        /// </summary>
        public void MigrateSortOptions(ReportDetails reportDetails)
        {
            try
            {
                if (reportDetails.sortOptions != null)
                {
                    Dictionary<string, int> newInfo = new Dictionary<string, int>();
                    newInfo = reportDetails.sortOptions.DeepCopy<Dictionary<string, int>>();
                    ReportConfig reportConfig = ReportConfigCache.GetByReportDetails(reportDetails, reportDetails.reportId);
                    if (reportConfig != null)
                    {
                        string persistentModelForAttribute = reportConfig.persistentModel;
                        foreach (string sortOptionAttribute in reportDetails.sortOptions.Keys)
                        {
                            if (PatchHandlerForMigration.AttributeNamesWithPersistent.ContainsKey(persistentModelForAttribute))
                            {
                                if (PatchHandlerForMigration.AttributeNamesWithPersistent[persistentModelForAttribute].ContainsKey(sortOptionAttribute))
                                {
                                    string newAttributeName = PatchHandlerForMigration.AttributeNamesWithPersistent[persistentModelForAttribute][sortOptionAttribute];
                                    // Example: {"a": 1} with the mapping a→b becomes {"a": 1, "b":
                                    // 1}.
                                    newInfo[newAttributeName] = reportDetails.sortOptions[sortOptionAttribute];
                                }
                            }
                            else if (PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(persistentModelForAttribute))
                            {
                                DynamicTableMetaDataInfo dPM = DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(Restrictions.Eq("persistentModel", persistentModelForAttribute));
                                if (dPM != null && dPM.oldViewInfo != null)
                                {
                                    if (dPM.oldViewInfo.normalPropertiesDetails.ContainsKey(sortOptionAttribute))
                                    {
                                        PropertyDetails propertyDetailsObj = dPM.oldViewInfo.normalPropertiesDetails[sortOptionAttribute];
                                        // The column is read as "table.column", and the text
                                        // before the first dot is taken as the table name.
                                        string tablename = propertyDetailsObj.matchingColumnName.Split('.')[0];
                                        int attributeId = 0;

                                        // When NHibernate has no class for the table, the
                                        // joined-subclass view map is searched in reverse, by
                                        // value, and then the static table-to-class map. The class
                                        // may still be null after both.
                                        string clazz = PersistentManager.NHibernatePersistentManager.GetClassForTableName(tablename);
                                        if (clazz == null)
                                        {
                                            var JoinedSubclassPersistentNameToViewName = CacheManager.Get<Dictionary<string, string>>("JoinedSubClassPersistentNameToViewName");
                                            if (JoinedSubclassPersistentNameToViewName != null && JoinedSubclassPersistentNameToViewName.ContainsValue(tablename))
                                                clazz = JoinedSubclassPersistentNameToViewName.FirstOrDefault(x => x.Value == tablename).Key;
                                            else if (PatchHandlerForMigration.TableNameWithClassName.ContainsKey(tablename))
                                                clazz = PatchHandlerForMigration.TableNameWithClassName[tablename];
                                        }
                                        Attributes attribute = DeprecatedAttributesCache.GetDeprecatedAttributeInfo(clazz, propertyDetailsObj.propertyName);
                                        // The attribute id comes from the deprecated attribute's
                                        // mapping if there is one, otherwise from the renamed
                                        // model, otherwise from the class as it stands.
                                        if (attribute != null && PatchHandlerForMigration.Attributes.ContainsKey(attribute.attributeId))
                                        {
                                            attributeId = PatchHandlerForMigration.Attributes[attribute.attributeId].AttributeId;
                                        }
                                        else if (PatchHandlerForMigration.PersistentModels.ContainsKey(clazz))
                                            attributeId = AttributesCache.GetAttributeInfo(PatchHandlerForMigration.PersistentModels[clazz], propertyDetailsObj.propertyName).attributeId;
                                        else
                                            attributeId = AttributesCache.GetAttributeInfo(clazz, propertyDetailsObj.propertyName).attributeId;
                                        string name = AttributesCache.GetAttributeseName(attributeId, persistentModelForAttribute);
                                        // When the id has no name in the report's model, the
                                        // original key is written again with its own value, which
                                        // the copy already held.
                                        if (name != null) newInfo[name] = reportDetails.sortOptions[sortOptionAttribute];
                                        else
                                        {
                                            newInfo[sortOptionAttribute] = reportDetails.sortOptions[sortOptionAttribute];
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else newInfo = reportDetails.sortOptions;
                    reportDetails.sortOptions = newInfo;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                Log.Error($"Error occured in Sort Options Migration");
                MigrationDone = false;
            }
            
        }
        /// <summary>
        /// Replaces attributeId in each view column and qualifies short persistentModel names.
        /// attributeId must be a boxed long, which is what Json.NET produces for integers read into
        /// object. A boxed int fails the unboxing cast, and the catch then ends processing of the
        /// whole list.
        /// </summary>
        public void MigrateViewColumns(string persistentModel, List<Dictionary<string, object>> viewColumns)
        {
            try
            {
                if (viewColumns != null)
                {                        
                    foreach (Dictionary<string, object> viewColumn in viewColumns)
                    {
                        if (viewColumn.ContainsKey("attributeId"))
                        {
                            AttributeReplacementResult attributeReplacement = FindReplacemenetAttribute(persistentModel, (long)viewColumn["attributeId"]);
                            if (attributeReplacement.isReplacementNeeded)
                            {
                                // The replacement is stored as an int, so the column holds a boxed
                                // int from here until it is serialized.
                                viewColumn["attributeId"] = attributeReplacement.attributeId;
                            }
                        }
                        if (viewColumn.ContainsKey("persistentModel"))
                        {
                            string persistentModelForViewColumn = viewColumn["persistentModel"].ToString();
                            if (!persistentModelForViewColumn.IsNullOrEmpty() && !persistentModelForViewColumn.Contains("."))
                            {
                                viewColumn["persistentModel"] = GetPersistentModelFullName(persistentModelForViewColumn);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                Log.Error($"Error occured in View Columns Migration.(Persistent Model - {persistentModel})");
                MigrationDone = false;
            }
            
        }
        /// <summary>
        /// Rewrites the JSON rules of every management profile detail that has a filter persistent
        /// model, and updates the row even when there are no rules. Row failures are logged, mark
        /// MigrationDone false and do not change the return value. Only an outer failure returns
        /// false.
        /// </summary>
        public bool MigratePMNameForManagementProfileInfo()
        {
            try
            {
                Log.Info("Persistent model in ManagementProfileInfo Migration Starting..");
                foreach (ManagementProfileDetail managementProfileDetailObject in DBService.FetchDatabaseItems<ManagementProfileDetail>(Restrictions.IsNotNull("filterPersistentModel"), null, 1000))
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(managementProfileDetailObject.filterPersistentModel))
                        {
                            if (!managementProfileDetailObject.filter.IsNullOrEmpty())
                            {
                                List<ReportRule> reportRules = managementProfileDetailObject.filter.DeserializeFromJson<List<ReportRule>>();
                                foreach (ReportRule rule in reportRules)
                                {
                                    // MigrationForReportRule is called directly, so these rules
                                    // never touch hasDeprecatedAttribute.
                                    MigrationForReportRule(rule, managementProfileDetailObject.filterPersistentModel);
                                }
                                managementProfileDetailObject.filter = reportRules.ToJsonString();
                            }
                            DBService.Update(managementProfileDetailObject);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                        Log.Error("Error occured in migration for delegation info. PersistentModel - " + managementProfileDetailObject.filterPersistentModel + ", Filters - " + managementProfileDetailObject.filter);
                        MigrationDone = false;
                    }

                }
                Log.Info("Persistent model in ManagementProfileInfo Migration Completed..");
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                Log.Error("Error occured in migration for delegation info.");
                MigrationDone = false;
                return false;
            }
            
        }
        /// <summary>
        /// attributeId means something only when isReplacementNeeded is true; the error paths set
        /// isErrorOccured with no replacement and leave attributeId at 0.
        /// </summary>
        public class AttributeReplacementResult
        {
            public int attributeId;
            public bool isReplacementNeeded;
            public bool isErrorOccured;

        }

        /// <summary>
        /// For a fixed list of report ids, loads the user-specific rows (profileId not 0), ordered
        /// by profile and then priority. It swaps in replacement ids and replaces the cached
        /// configuration. Unlike MigrateProfiledReportAttributes, priorities are kept as stored.
        /// Each report id has its own try block.
        /// </summary>
        public void MigrateUserCustomizedProfiledReportAttributes()
        {
            int profiledReportAttributeConfigType = (int)ProfiledAttributesConfigTypes.Report;

            Log.Info("Profiled Report Attributes Migration for user customized reports Starting..");

            List<int> userCustomizedReportIds = new List<int> { 512,513 };

            foreach (var customizedReportId in userCustomizedReportIds)
            {
                try
                {
                    List<Order> profiledReportAttributesOrder = new List<Order> { Order.Asc("profileId"), Order.Asc("priority") };       
                    ICriterion profiledReportAttributesRestriction = Restrictions.And(
                              Restrictions.Not(Restrictions.Eq("profileId", 0L)),
                              Restrictions.And(Restrictions.Eq("configType", profiledReportAttributeConfigType), Restrictions.Eq("configTypeId", customizedReportId)));

                    List<ProfiledReportAttributes> userCustomizedAttributesList = DBService.FetchDatabaseItems<ProfiledReportAttributes>(profiledReportAttributesRestriction, profiledReportAttributesOrder,1000).ToList();
                    if (userCustomizedAttributesList.Count == 0)
                    {
                        continue;
                    }

                    List<ProfiledReportAttributes> migratedAttributesList = new List<ProfiledReportAttributes>();
                    foreach (ProfiledReportAttributes userCustomizedAttributeObject in userCustomizedAttributesList)
                    {
                        // The report's persistent model is looked up again for every row.
                        AttributeReplacementResult attributeReplacement = FindReplacemenetAttribute(ReportConfigCache.GetPersistentModel(customizedReportId), userCustomizedAttributeObject.attributeId);
                        if (attributeReplacement.isReplacementNeeded)
                        {
                            userCustomizedAttributeObject.attributeId = attributeReplacement.attributeId;
                        }
                        migratedAttributesList.Add(userCustomizedAttributeObject);
                    }

                    if (userCustomizedAttributesList.Count > 0)
                    {
                        // Called with the extra true argument, which the view-level migration does
                        // not pass.
                        ProfiledReportAttributesCache.RemoveViewConfig(1, customizedReportId, ProfiledAttributesConfigTypes.Report, true);
                        ProfiledReportAttributesCache.BulkPutForProfiledAttributes(migratedAttributesList);
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                    Log.Info($"Error occured in Profiled Report Attributes Migration.[ConfigType - {profiledReportAttributeConfigType}, ConfigType Id - {customizedReportId}]");
                    MigrationDone = false;
                }
            }
            Log.Info("Profiled Report Attributes Migration for user customized reports Completed..");
        }
        /// <summary>
        /// Static counterpart of MigratePersistnetModel. The rename map is applied whenever it has
        /// the name, with no ShouldMigratePersistentModel check, and names without a dot are
        /// qualified through PersistentModelInfo.
        /// </summary>
        public static string GetPersistentModelFullName(string persistentModel)
        {
            if (PatchHandlerForMigration.PersistentModels.ContainsKey(persistentModel)) persistentModel = PatchHandlerForMigration.PersistentModels[persistentModel];
            if (!persistentModel.Contains(".")) persistentModel = PersistentModelInfo.GetPersistentModelFullName(persistentModel);
            return persistentModel;
        }
    }
}
