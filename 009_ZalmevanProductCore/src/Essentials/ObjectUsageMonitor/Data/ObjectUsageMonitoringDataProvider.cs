/*
 * Answers where a monitored object is used by reading its usage records and, on some paths,
 * loading the objects those records point to. Get builds an ObjectInfo for the object and fetches
 * the matching rows from the record table named in the object's configuration. The GetUsedOn
 * methods pass those rows through ObjectUsageMonitoringInfo and group them by used-on type, then
 * by category. GetUsedOnObjects goes further and reloads each used-on object by turning its stored
 * ids back into a criterion. GetLatestCreatedSourceObjectByUsedOnModule works in the reverse
 * direction, from a used-on type and author to the most recently monitored source object.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Config;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json.Linq;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Data
{
    public class ObjectUsageMonitoringDataProvider
    {
        /// <summary>
        /// Any failure is logged and gives null instead of an exception. This includes a missing
        /// configuration, which throws on the RecordTablePersistentType access.
        /// </summary>
        public static List<object> Get(object obj)
        {
            try
            {
                var objectInfo = new ObjectInfo(obj);
                var records = DBService.FetchDatabaseItemsForType(ObjectUsageMonitorConfig.GetConfig(objectInfo.Type).RecordTablePersistentType, objectInfo.Criterion, null);
                return records.ToList();
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }
        public static Dictionary<string, Dictionary<string, List<string>>> GetUsedOnObjectsIds(object obj)
        {
            var records = Get(obj);
            var usedOnInfos = ObjectUsageMonitoringInfo.ConvertRecordsToObjectUsageMonitoringInfos(records, obj);
            if (usedOnInfos != null && usedOnInfos.Count != 0)
            {
                // The result runs usedOnType, then category, then a list of id strings. For
                // example, two Order records in category Lines give Order -> Lines -> [their two
                // id strings].
                var objectUsedOnObjectConfigGroup = usedOnInfos.GroupBy(info => info.UsedOnObjectType)
                                                                .ToDictionary(g => g.Key, g => g.GroupBy(info => info.Category)
                                                                                                .ToDictionary(subGroup => subGroup.Key, subGroup => subGroup.Select(info => info.UsedOnObjectIdsString).ToList()));
                return objectUsedOnObjectConfigGroup;
            }
            return null;
        }
        /// <summary>
        /// Uses the same grouping as GetUsedOnObjectsIds, but the leaves are display names instead
        /// of id strings.
        /// </summary>
        public static Dictionary<string, Dictionary<string, List<string>>> GetUsedOnObjectsDisplayNames(object obj)
        {
            var records = Get(obj);
            var usedOnInfos = ObjectUsageMonitoringInfo.ConvertRecordsToObjectUsageMonitoringInfos(records, obj);
            if (usedOnInfos != null && usedOnInfos.Count != 0)
            {
                var objectUsedOnObjectConfigGroup = usedOnInfos.GroupBy(info => info.UsedOnObjectType)
                                                                .ToDictionary(g => g.Key, g => g.GroupBy(info => info.Category)
                                                                                                .ToDictionary(subGroup => subGroup.Key, subGroup => subGroup.Select(info => info.UsedOnObjectDisplayName).ToList()));
                return objectUsedOnObjectConfigGroup;
            }
            return null;
        }
        /// <summary>
        /// Finds the usage record with the newest MonitoredTime for this used-on type and author,
        /// then loads the source object whose ids that record holds. Both types need a
        /// configuration. The result is null when no record matches or the source object no longer
        /// exists.
        /// </summary>
        public static object GetLatestCreatedSourceObjectByUsedOnModule(string sourceObjectType, string usedOnObjectType, long authorId)
        {
            var sourceObjectConfig = ObjectUsageMonitorConfig.GetConfig(sourceObjectType);
            var usedOnObjectConfig = ObjectUsageMonitorConfig.GetConfig(usedOnObjectType);
            if(sourceObjectConfig == null || usedOnObjectConfig == null)
            {
                Log.Error("Both the source and usedOn config must need, Source:" + sourceObjectType + ", UsedOn:" + usedOnObjectType);
                return null;
            }
            // Sorting in descending order and then taking FirstOrDefault picks the latest record.
            List<Order> order = new List<Order>(){
                Order.Desc("MonitoredTime")
            };
            var objectUsageRecord = DBService.FetchDatabaseItemsForType(sourceObjectConfig.RecordTablePersistentType, Restrictions.Eq("UsedOnObjectType", usedOnObjectType) & Restrictions.Eq("AuthorId", authorId), order)
                                    .FirstOrDefault();
            if (objectUsageRecord != null)
            {
                // The record holds the source's id values under the same property names as the
                // source, so the source configuration's id list is read from the record.
                var criterion = ObjectInfoProvider.CreateCriterion(GetObjectIdsByObjectUsageRecord(sourceObjectConfig, objectUsageRecord));
                return DBService.FetchDatabaseItemsForType(sourceObjectConfig.Type, criterion, null).FirstOrDefault();
            }
            return null;

        }
        /// <summary>
        /// Works like ObjectInfoProvider.GetObjectIds, but reads the values from a usage record
        /// instead of from the object itself.
        /// </summary>
        private static HashSet<ObjectIdInfo> GetObjectIdsByObjectUsageRecord(ObjectUsageMonitorConfig sourceObjectConfig, object objectUsageRecord)
        {
            HashSet<ObjectIdInfo> usedOnObjectIds = new HashSet<ObjectIdInfo>();
            if (sourceObjectConfig != null)
            {
                foreach (var id in sourceObjectConfig.IdsPropertyInfo)
                {
                    var tmpValue = objectUsageRecord.GetType().GetProperty(id.PropertyName).GetValue(objectUsageRecord, null).ToString();
                    usedOnObjectIds.Add(new ObjectIdInfo(id, tmpValue));
                }
            }
            return usedOnObjectIds;
        }
        /// <summary>
        /// Resolves every used-on reference to its loaded object and keeps the type-then-category
        /// grouping. Returns null when there are no records or when anything throws.
        /// </summary>
        public static Dictionary<string, Dictionary<string, List<object>>> GetUsedOnObjects(object obj)
        {
            try
            {
                var records = Get(obj);
                if (records == null || records.Count == 0)
                    return null;
                var usedOnInfos = ObjectUsageMonitoringInfo.ConvertRecordsToObjectUsageMonitoringInfos(records, obj);
                // Here the leaves are ObjectIdInfo sets, one per record, which are later turned
                // back into criteria.
                var objectUsedOnObjectConfigGroup = usedOnInfos.GroupBy(info => info.UsedOnObjectType)
                                                                .ToDictionary(g => g.Key, g => g.GroupBy(info => info.Category)
                                                                                                .ToDictionary(subGroup => subGroup.Key, subGroup => subGroup.Select(info => info.UsedOnObjectIds).ToList()));
                var usedOnObjectFullInfo = new Dictionary<string, Dictionary<string, List<object>>>();
                foreach (var usedOnTypeInfoIds in objectUsedOnObjectConfigGroup)
                {
                    foreach (var usedOnCategoryInfoIds in usedOnTypeInfoIds.Value)
                    {
                        var objectList = new List<object>();
                        foreach (var ids in usedOnCategoryInfoIds.Value)
                        {
                            // The grouping key, a used-on type name, is resolved to a Type for
                            // each id set.
                            var type = TypeUtil.GetType(usedOnTypeInfoIds.Key);
                            var criterion = ObjectInfoProvider.CreateCriterion(ids);
                            // Adds exactly one entry per id set. If the referenced object is no
                            // longer found, FirstOrDefault adds null, so lists can hold null
                            // entries.
                            objectList.Add(DBService.FetchDatabaseItemsForType(type, criterion, null).FirstOrDefault());
                        }
                        // The first category of a type creates that type's inner dictionary. Later
                        // categories of the same type are added to it by key.
                        if (usedOnObjectFullInfo.ContainsKey(usedOnTypeInfoIds.Key))
                            usedOnObjectFullInfo[usedOnTypeInfoIds.Key][usedOnCategoryInfoIds.Key] = objectList;
                        else
                            usedOnObjectFullInfo.Add(usedOnTypeInfoIds.Key, new Dictionary<string, List<object>>()
                            {
                                {
                                    usedOnCategoryInfoIds.Key, objectList
                                }
                            });
                    }
                }
                return usedOnObjectFullInfo;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }
    }
}
