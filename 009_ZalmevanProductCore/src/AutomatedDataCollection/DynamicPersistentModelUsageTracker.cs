/*
 * Keeps the usageInfo map of each DynamicTableMetaDataInfo row in step with the filters, schedules
 * and alerts that use a dynamic persistent model, and removes merged views that nothing uses.
 * Usage arrives as a 'key:value' string such as 'filterId:42'; the key names a bucket in the map,
 * and the value is added to or removed from that bucket's list. The overloads that take old and
 * new details run removeExistingValue for the old side and then the list form of updateUsageInfo
 * for the new side. cleanUnusedPersistentModels relies on this map: a MergedView row whose
 * usageInfo is null counts as unused unless an open browser tab still refers to it.
 */
using System;
using System.Runtime;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using MessagePack;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.Util;
using Zalmevan.ProductCore.Essentials.Reporting.Util;

namespace Zalmevan.ProductCore.AutomatedDataCollection
{
    public class DynamicPersistentModelUsageTracker
    {
        /// <summary>
        /// For each non-empty name, loads the matching metadata rows and changes only the first. On
        /// a row whose map is null, 'filterId:42' creates {filterId: [42]}; a later 'filterId:7'
        /// makes it {filterId: [42, 7]}. Repeating 'filterId:42' leaves the list unchanged but
        /// still records a tracking event and saves the row. When a row is found and the usage
        /// string has no ':', split[1] throws; the catch logs it and the remaining names are not
        /// processed.
        /// </summary>
        public static void updateUsageInfo(string usageInfo, List<string> dynamicPersistentNames)
        {
            IList<DynamicTableMetaDataInfo> dTableInfoList = new List<DynamicTableMetaDataInfo>();

            try
            {
                string[] split = usageInfo.Split(':');
                List<string> valueList;

                if (dynamicPersistentNames != null && dynamicPersistentNames.Count > 0)
                {
                    foreach (var dynamicPersitentName in dynamicPersistentNames)
                    {
                        if (!dynamicPersitentName.IsNullOrEmpty())
                        {
                            // Matches rows with Like on persistentModel using the bare name; when
                            // several rows match, only the first one in the result is updated.
                            Junction junctionCondition = (new Conjunction().Add(Restrictions.Like("persistentModel", dynamicPersitentName)));

                            dTableInfoList = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(junctionCondition).ToList();

                            if (dTableInfoList != null && dTableInfoList.Count > 0)
                            {
                                if (dTableInfoList[0].usageInfo == null)
                                {
                                    valueList = new List<string>();
                                    valueList.Add(split[1]);

                                    dTableInfoList[0].usageInfo = new Dictionary<string, List<string>>();
                                    dTableInfoList[0].usageInfo.Add(split[0], valueList);
                                }
                                else if (!dTableInfoList[0].usageInfo.ContainsKey(split[0]))
                                {
                                    valueList = new List<string>();
                                    valueList.Add(split[1]);
                                    dTableInfoList[0].usageInfo.Add(split[0], valueList);
                                }
                                else
                                {
                                    if (!dTableInfoList[0].usageInfo[split[0]].Contains(split[1]))
                                        dTableInfoList[0].usageInfo[split[0]].Add(split[1]);
                                }

                                string usageType;
                                // Maps the known id keys to display words for the tracking event;
                                // any other key is used as it is.
                                if (split[0] == "filterId")
                                    usageType = "View";
                                else if (split[0] == "scheduleId")
                                    usageType = "Schedule";
                                else if (split[0] == "alertId")
                                    usageType = "Alert";
                                else if (split[0] == "triggeredAlertId")
                                    usageType = "TriggeredAlert";
                                else
                                    usageType = split[0];

                                // The event is recorded before the save, so if DBService.Update
                                // fails the event has already been recorded.
                                Tracker.UpdateUserEvent("ColumnMerge-DPM added to {0}".FormatWith(usageType), "DPM was added to {0} with input info => {1}".FormatWith(usageType,dTableInfoList[0].inputInfo.ToJsonString(false)));
                                DBService.Update(dTableInfoList[0]);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Undoes updateUsageInfo on the first matching row for each name. The value is removed
        /// from the key's list, an emptied list takes its key with it, and an emptied map becomes
        /// null instead of staying empty. For example, {filterId: [42]} with 'filterId:42' ends as
        /// null. Rows with no map, or without the key, are not saved.
        /// </summary>
        public static void removeExistingValue(string usageInfo, List<string> dynamicPersistentNames)
        {
            IList<DynamicTableMetaDataInfo> dTableInfoList = new List<DynamicTableMetaDataInfo>();
            try
            {
                string[] split = usageInfo.Split(':');

                if (dynamicPersistentNames != null && dynamicPersistentNames.Count > 0)
                {
                    foreach (var dynamicPersitentName in dynamicPersistentNames)
                    {
                        if (!dynamicPersitentName.IsNullOrEmpty())
                        {
                            Junction junctionCondition = (new Conjunction().Add(Restrictions.Like("persistentModel", dynamicPersitentName)));

                            dTableInfoList = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(junctionCondition).ToList();

                            if (dTableInfoList != null && dTableInfoList.Count > 0 && dTableInfoList[0].usageInfo != null && dTableInfoList[0].usageInfo.ContainsKey(split[0]))
                            {
                                dTableInfoList[0].usageInfo[split[0]].Remove(split[1]);
                                if(dTableInfoList[0].usageInfo[split[0]].Count == 0)
                                {
                                    dTableInfoList[0].usageInfo.Remove(split[0]);
                                }

                                // Null is needed here: cleanUnusedPersistentModels selects unused
                                // rows with IsNull on usageInfo, so an empty map would keep the
                                // row.
                                if (dTableInfoList[0].usageInfo.Count == 0)
                                    dTableInfoList[0].usageInfo = null;
                                DBService.Update(dTableInfoList[0]);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }


        /// <summary>
        /// Every dynamically created model in the old details loses the link. Dynamically created
        /// models in the new details gain it, except aggregate models when
        /// updateAggregatePersistentModel is false. Because removal runs first, a model in both
        /// lists ends up linked again, unless it is such an aggregate, which then stays unlinked.
        /// </summary>
        public static void updateUsageInfo(string usageInfo, List<ReportDetails> oldReportDetails, List<ReportDetails> newReportDetails, bool updateAggregatePersistentModel = false)
        {
            try
            {
                List<string> dynamicPersitentNames = new List<string>();
                List<string> intermediateDynamicPersitentNames = new List<string>();

                foreach (var reportDetail in oldReportDetails)
                {
                    if (!reportDetail.tempPeristentModel.IsNullOrEmpty() && PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(reportDetail.tempPeristentModel))
                    {
                        dynamicPersitentNames.Add(reportDetail.tempPeristentModel);
                    }
                }
                removeExistingValue(usageInfo, dynamicPersitentNames);

                foreach (var reportDetail in newReportDetails)
                {
                    // The last clause skips aggregate models unless updateAggregatePersistentModel
                    // is true.
                    if (!reportDetail.tempPeristentModel.IsNullOrEmpty() && PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(reportDetail.tempPeristentModel) && !(IntermediateViewTrackerCache.IsAggregatePersistentModel(reportDetail.tempPeristentModel) && !updateAggregatePersistentModel))
                    {
                        intermediateDynamicPersitentNames.Add(reportDetail.tempPeristentModel);
                    }
                }
                updateUsageInfo(usageInfo, intermediateDynamicPersitentNames);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Same remove-then-add order for one old and one new detail, with no aggregate exclusion.
        /// Passing the same model on both sides keeps the link, because the value is removed and
        /// then added back.
        /// </summary>
        public static void updateUsageInfo(string usageInfo, ReportDetails oldReportDetails, ReportDetails newReportDetail)
        {
            try
            {
                List<string> oldDynamicPersitentNames = new List<string>();
                List<string> newintermediateDynamicPersitentNames = new List<string>();

                if (!oldReportDetails.tempPeristentModel.IsNullOrEmpty() && PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(oldReportDetails.tempPeristentModel))
                {
                    oldDynamicPersitentNames.Add(oldReportDetails.tempPeristentModel);
                }
                removeExistingValue(usageInfo, oldDynamicPersitentNames);

                if (!newReportDetail.tempPeristentModel.IsNullOrEmpty() && PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(newReportDetail.tempPeristentModel))
                {
                    newintermediateDynamicPersitentNames.Add(newReportDetail.tempPeristentModel);
                }
                updateUsageInfo(usageInfo, newintermediateDynamicPersitentNames);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Same as the single-detail form but takes model names directly; on either side, null or
        /// empty names and names that are not dynamically created are ignored.
        /// </summary>
        public static void updateUsageInfo(string usageInfo, string oldPersistentName, string newPersistentName)
        {
            try
            {
                List<string> oldDynamicPersitentNames = new List<string>();
                List<string> newintermediateDynamicPersitentNames = new List<string>();

                if (!oldPersistentName.IsNullOrEmpty() && PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(oldPersistentName))
                {
                    oldDynamicPersitentNames.Add(oldPersistentName);
                }
                removeExistingValue(usageInfo, oldDynamicPersitentNames);

                if (!newPersistentName.IsNullOrEmpty() && PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(newPersistentName))
                {
                    newintermediateDynamicPersitentNames.Add(newPersistentName);
                }
                updateUsageInfo(usageInfo, newintermediateDynamicPersitentNames);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Collects the models still shown in the given browser tabs, then fetches MergedView
        /// metadata rows that have a null usage map and are not among them. Each picked row adds
        /// its table name to one comma-separated list for a single DropView call, its input hash
        /// for removal from the relation cache, and its name for the metadata delete. Its attribute
        /// caches are cleared at once inside the loop. With guidList null, the exclusion list stays
        /// empty.
        /// </summary>
        public static void cleanUnusedPersistentModels(List<Guid> guidList = null, bool removeIntermediateViews = false)
        {
            try
            {
                List<string> persistentModels = new List<string>();
                List<string> dpmNames = new List<string>();
                StringBuilder tableNames = new StringBuilder();
                Dictionary<string, int> inputInfoHashes = new Dictionary<string, int>();
                List<string> dynamicPersitentNames = new List<string>();

                if (guidList != null)
                {
                    foreach (var guid in guidList)
                    {
                        // Each entry in a tab's cache is read as AnonymousFilterParams; entries
                        // that come back null or without a model add nothing.
                        foreach (var key in BrowserTabCache.browserTabCache[guid].Keys)
                        {
                            AnonymousFilterParams anonymousFilterParam = BrowserTabCache.Get<AnonymousFilterParams>(guid, key);
                            if (anonymousFilterParam != null && !anonymousFilterParam.persistentModel.IsNullOrEmpty())
                            {
                                persistentModels.Add(anonymousFilterParam.persistentModel);
                            }
                        }
                    }
                }

                Junction junctionCondition = (Restrictions.Conjunction()).Add(Restrictions.Not(Restrictions.In("persistentModel", persistentModels)))
                    .Add(Restrictions.IsNull("usageInfo"))
                    .Add(Restrictions.Eq("dynamicPersistentModelCategory", DynamicPersistentModelCategory.MergedView));

                List<DynamicTableMetaDataInfo> dTableInfoList = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(junctionCondition).ToList();

                foreach (var dTableInfo in dTableInfoList)
                {
                    // Views whose primary parent is an intermediate model are kept unless
                    // removeIntermediateViews is set.
                    if (IntermediateViewTrackerCache.IsIntermediatePersistentModel(dTableInfo.inputInfo.primaryParent) && !removeIntermediateViews)
                    {
                        continue;
                    }
                    if (tableNames.Length > 0) tableNames.Append(", ");
                    tableNames.Append(dTableInfo.viewInfo.tableName);

                    string dpmName = dTableInfo.persistentModel;
                    // Add throws on a second row with the same persistentModel. The catch then
                    // skips the drop and delete for the whole batch, while caches already cleared
                    // stay cleared.
                    inputInfoHashes.Add(dpmName, dTableInfo.inputInfo.GetInputInfoHash());
                    dpmNames.Add(dpmName);

                    AttributesCache.RemoveCachesForDynamicPersistentModel(dpmName);
                    // Only with removeIntermediateViews, and only for names that are not among the
                    // values of mergedPersistentModelsForGroupyReports, is the name queued with a
                    // 'dpm:' prefix for IntermediateViewTrackerCache.RemoveUsageInfo.
                    if (removeIntermediateViews && !IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.ContainsValue(dpmName)) dynamicPersitentNames.Add("dpm:" + dpmName);
                }

                // The drop, the cache removal and the delete run only if at least one row was
                // picked, so DropView never gets an empty list.
                if (dpmNames.Count > 0)
                {
                    DBService.DropView(tableNames.ToString());
                    PersistentModelRelationCache.Remove(inputInfoHashes);
                    AbstractCriterion criterion = Restrictions.In("persistentModel", dpmNames);
                    DBService.DeleteDatabaseItems<DynamicTableMetaDataInfo>(criterion);
                }
                if (dynamicPersitentNames.Count > 0) IntermediateViewTrackerCache.RemoveUsageInfo(dynamicPersitentNames);
            }
            catch (Exception ex)
            {
                // Failures are logged as the exception's JSON and are not rethrown.
                Log.Error(ex.ToJsonString(true));
            }
        }
    }
}
