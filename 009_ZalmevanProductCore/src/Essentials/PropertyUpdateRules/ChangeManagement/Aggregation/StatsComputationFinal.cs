/*
 * Computes aggregated stat objects from source tables through NHibernate projections.
 * ComputeForSyncJob and ComputeStats resolve a stat type and hand it to Compute. For each source
 * class and mapping key, Compute builds a grouped query from the mapping configs and passes each
 * distinct group row to UpdateStats. UpdateStats fills a stat object from that row, computes its
 * remaining columns through UpdateStatsInfo.ProcessData, runs post-collection callbacks, and
 * persists the object. Two dictionaries shared across one Compute run merge rows with the same
 * primary key into a single object and stop a column from being computed twice. TurnOffUpdateFlag
 * is invoked for the stat type at the end.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.ExcelSource;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation
{
    public class StatsComputationFinal
    {
        /// <summary>
        /// Resolved once as an open generic method; Compute closes it over the concrete stat type
        /// before invoking it.
        /// </summary>
        public static MethodInfo FlagOffMethod = typeof(DashboardStatsCache).GetMethod(nameof(DashboardStatsCache.TurnOffUpdateFlag));
        
        /// <summary>
        /// Computes for a specific profile with the default deletePrevStats of true, and without
        /// ComputeStats' check that mappings exist.
        /// </summary>
        public static void ComputeByStatType(Type statType, int scopeId, long profileId)
        {
            int scopeType = PostCollectionConfig.GetScopeType(statType.FullName);
            Compute(statType, scopeType, scopeId, profileId);
        }

        /// <summary>
        /// Each stat is computed independently: a failure is logged and the next stat still runs.
        /// </summary>
        public static void ComputeForSyncJob(int scopeId, string syncJob, bool deletePrevStats = true)
        {
            var statsList = PostCollectionConfig.GetStatsFromSyncJob(syncJob);
            foreach(var item in statsList)
            {
                try{
                    ComputeStats(scopeId, item.className, deletePrevStats);
                }catch(Exception ex){ Log.Exception(ex); }
            }
        }

        /// <summary>
        /// Stops with a log entry when the type or its source mappings are unknown; otherwise
        /// computes at profile level 0.
        /// </summary>
        public static void ComputeStats(int scopeId, string statsName, bool deletePrevStats = true)
        {
            try{
                Type statType = ReportConfigCache.GetPersistentModelTypeForFullName(statsName);
                if(statType == null) 
                {
                    Log.Info("Type not found for the crunched stat - " + statsName);
                    return;
                }

                var sourceProperties = CrunchedStatSourceMapperProvider.GetReqInfoByStatName(statType.FullName);

                if(sourceProperties.IsNullOrEmpty())
                {
                    Log.Info(statType.FullName + " Stat is not found in the crunched stats cache");
                    return;
                }

                int scopeType = PostCollectionConfig.GetScopeType(statType.FullName);
                
                Compute(statType, scopeType, scopeId, 0, deletePrevStats);
            }catch(Exception ex){ Log.Exception(ex); }
        }

        /// <summary>
        /// Joins the primary attribute values in list order with ':' and appends the type name.
        /// Values "12" and "5" for type UserStats give "12:5:UserStats", and an empty list gives
        /// ":UserStats". A property whose value is null throws on ToString.
        /// </summary>
        public static string PreparePrimaryKey(List<Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes> primaryAttributes, Type type, object obj)
        {
            var attrs = TypeDescriptor.GetProperties(type);
            string primaryKey = "";
            foreach(var attribute in primaryAttributes)
            {
                var value = attrs[attribute.attributeName].GetValue(obj).ToString();
                if(primaryKey != "") primaryKey += ":" + value;
                else primaryKey = value;
            }
            return primaryKey + ":" + type.Name;
        }

        static void Compute(Type type, int scopeType, int scopeId, long profileId, bool deletePrevStats = true)
        {
            var primaryAttributes = AttributesCache.GetPrimaryKeyAttributeList(type.FullName).OrderBy(x => x.attributeName).ToList();
            // Shared by every source and mapping key in this run, so rows from different sources
            // with the same primary key update one object.
            var unSavedStatsObjects = new Dictionary<string, object>();
            Log.Info($"Computing for the {type.Name} for profile {profileId} scopeId {scopeId} scopeType {scopeType}");

            // A failed delete is logged and computation continues, so old rows may remain
            // alongside new ones.
            if(deletePrevStats) 
            {
                try{ 
                    DashboardStatsCache.DeleteForType(type, scopeType, scopeId, profileId);
                }catch(Exception ex){ Log.Exception(ex); }
            }

            // Passed to ProcessData for every row; while it holds entries, each UpdateStats call
            // runs callbacks for all of them and persists them.
            var MultiValueProperties = new Dictionary<string, object>();
            // Maps primary key to group id to target columns already computed, so a column mapped
            // from several sources is filled only once per object and group.
            Dictionary<string, Dictionary<int, List<string>>> processedProperty = new Dictionary<string, Dictionary<int, List<string>>>();
            // The outer loop runs over source class names and the inner one over mapping keys;
            // each key gets its own query.
            foreach(var sourceProperties in CrunchedStatSourceMapperProvider.GetReqInfoByStatName(type.FullName))
            {
                foreach(var item2 in sourceProperties.Value)
                {
                    try{
                        // The first mapping config supplies the source and target classes, and
                        // sourceView takes precedence over sourceClassName when it is set.
                        var sourceRequiredInfo = CrunchedStatSourceMapperProvider.GetRequiredInfo(type.FullName, sourceProperties.Key, item2.Key).FirstOrDefault();
                        var sourceClassType = ReportConfigCache.GetPersistentModelType(sourceRequiredInfo.sourceView.IsNullOrEmpty() ? sourceRequiredInfo.sourceClassName : sourceRequiredInfo.sourceView);

                        var targetClassType = ReportConfigCache.GetPersistentModelType(sourceRequiredInfo.targetClassName);
                        
                        var conjunction = new Conjunction();
                        List<ICriterion> criterias = new List<ICriterion>();

                        Dictionary<string, string> projectionObjects = new Dictionary<string, string>();
                        ProjectionList projectionList = Projections.ProjectionList();
                        var specialProperties = new Dictionary<string, object>();
                        var columnCondition = new Dictionary<string, List<object>>();
                        MethodInfo callBackMethod = null;
                        foreach(var item in CrunchedStatSourceMapperProvider.GetRequiredInfo(type.FullName, sourceProperties.Key, item2.Key))
                        {
                            // A mapping whose target column is scopeId restricts the source rows
                            // to the requested scope through the mapped source column.
                            if(!item.targetColumnName.IsNullOrEmpty() && item.targetColumnName.Equals("scopeId"))
                            {
                                conjunction.Add(Restrictions.Eq(item.sourceColumnName, scopeId));
                            }

                            // UpdateStats pairs the i-th entry of projectionObjects with the i-th
                            // projected column, so both are filled here in the same order.
                            if(!item.value.IsNullOrEmpty() && item.value.Equals("group", StringComparison.OrdinalIgnoreCase))
                            {
                                projectionObjects[item.targetColumnName] = item.sourceColumnName;
                                projectionList.Add(Projections.GroupProperty(item.sourceColumnName));
                            }
                            else if(!item.value.IsNullOrEmpty() && item.value.Equals("Name", StringComparison.OrdinalIgnoreCase))
                            {
                                // The value later written to the target column is the source
                                // column name text itself, not a value read from a row.
                                specialProperties[item.targetColumnName] = item.sourceColumnName;
                            }
                            else if(!item.value.IsNullOrEmpty() && item.value.Equals("MultiValue", StringComparison.OrdinalIgnoreCase))
                            {
                                // Resolves a public method taking one object argument; when
                                // several MultiValue mappings name one, the last resolved wins.
                                if(item.callBackType != null && !item.methodName.IsNullOrEmpty())
                                {
                                    var methodArgs = new Type[] { typeof(object) };
                                    callBackMethod = item.callBackType.GetMethod(item.methodName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public, null, methodArgs, null);
                                }
                            }
                            
                            // AggWithCondition mappings add filters built from their report rules
                            // to the query.
                            if(!item.condition.IsNullOrEmpty() && item.condition.Equals("AggWithCondition") && !item.columnCondition.IsNullOrEmpty())
                            {
                                criterias.AddRange(CommonUtils.convertReportRuleToICriterion(item.reportRules, sourceClassType));
                            }
                        }
                        int groupCount = projectionObjects.Count;
                        // One result per distinct combination of the grouped columns, limited to
                        // the scope and condition filters.
                        var dataSource = GetSampleData(sourceClassType, projectionList, conjunction, criterias);
                        using (var session = DBService.GetSession())
                        {
                            foreach(var item in dataSource)
                            {
                                // A row that fails is logged and the remaining rows are still
                                // processed.
                                try{
                                    UpdateStats(type, sourceClassType, scopeId, scopeType, profileId, projectionList, item, projectionObjects, unSavedStatsObjects, item2.Key, sourceProperties.Key, specialProperties, MultiValueProperties, callBackMethod, processedProperty);
                                }catch(Exception ex){ Log.Exception(ex); }
                            }
                        }
                    }catch(Exception ex){ Log.Exception(ex); }
                }
            }
            Log.Info($"Computed for the {type.Name} for profile {profileId} scopeId {scopeId} scopeType {scopeType}");
            // The closed generic method is invoked as a static method with scopeType, scopeId and
            // profileId, but only for types implementing ICrunchedStat.
            if(type.GetInterfaces().Contains(typeof(ICrunchedStat)))
            {
                FlagOffMethod.MakeGenericMethod(new Type[] { type }).Invoke(null, new object[] { scopeType, scopeId, profileId });
            }
        }

        /// <summary>
        /// Turns one grouped row into a stat object keyed by its primary attributes and restricts a
        /// new criteria to that group. ProcessData then computes that object's remaining columns.
        /// </summary>
        public static void UpdateStats(Type statType, Type sourceClassType, int scopeId, int scopeType, long profileId, ProjectionList projectionList, object item, Dictionary<string, string> projectionObjects, Dictionary<string, object> previousObjects, int key, string sourceClassName, Dictionary<string, object> specialProperties, Dictionary<string, object> MultiValueProperties, MethodInfo callBackMethod, Dictionary<string, Dictionary<int, List<string>>> processedProperty)
        {
            var projectionLength = projectionObjects.Count;
            var primaryAttributes = AttributesCache.GetPrimaryKeyAttributeList(statType.FullName).OrderBy(x => x.attributeName).ToList();
            
            var temp = Activator.CreateInstance(statType);
            var attrs = TypeDescriptor.GetProperties(statType);
            // The scope and profile fields are set before the primary key is built, so the key can
            // include them.
            attrs["scopeName"].SetValue(temp, CrunchedStat.GetScopeName(scopeType, scopeId));
            attrs["scopeType"].SetValue(temp, scopeType);
            attrs["profileId"].SetValue(temp, profileId);
            
            bool persist = false;
            bool updateCrStat = false;
            using (var session = DBService.GetSession())
            {
                var criteria = session.CreateCriteria(sourceClassType);
                DelegationRuleManager.UpdateDelegationRules(criteria);
                // With several group columns, item is an object array. For columns tenant and dept
                // it holds [tenantValue, deptValue], and each value becomes an equality
                // restriction and a field on the stat. With one column, item is the bare value.
                // With no group columns, the method returns and nothing is created.
                if(projectionList.Length > 1)
                {
                    var rows = (object[])item;
                    for(int i=0; i<projectionLength; i++)
                    {
                        var prop = projectionObjects.ElementAt(i);
                        criteria.Add(Restrictions.Eq(prop.Value, rows[i]));
                        attrs[prop.Key].SetValue(temp, rows[i]);
                    }
                }
                else if(projectionLength > 0)
                {
                    var prop = projectionObjects.ElementAt(0);
                    criteria.Add(Restrictions.Eq(prop.Value, item));
                    attrs[prop.Key].SetValue(temp, item);
                }
                else return;
                
                // Values whose type differs from the target property are converted with
                // Convert.ChangeType, which throws if no conversion exists.
                foreach(var property in specialProperties)
                {
                    if(attrs[property.Key].PropertyType != property.Value.GetType())
                        attrs[property.Key].SetValue(temp, Convert.ChangeType(property.Value, attrs[property.Key].PropertyType));
                    else 
                        attrs[property.Key].SetValue(temp, property.Value);
                }
                var objectKey = PreparePrimaryKey(primaryAttributes, statType, temp);
                // When an earlier row or source produced the same key, that earlier instance is
                // used from here on and the freshly filled one is discarded.
                if(previousObjects.ContainsKey(objectKey)) //if source does not have the columns
                    temp = previousObjects[objectKey];
                else 
                    previousObjects.Add(objectKey, temp);
                
                if(processedProperty.NotContainsKey(objectKey)) processedProperty[objectKey] = new Dictionary<int, List<string>>();

                List<CrunchedStatSouceMappingConfig> sourceMappingConfigs = new List<CrunchedStatSouceMappingConfig>();
                // Only columns not yet computed for this object and group id are passed on. If
                // group 1's licensed column came from an earlier source, a later source mapping it
                // in group 1 is skipped.
                foreach(var item2 in CrunchedStatSourceMapperProvider.GetParamsInfo(sourceClassName, statType.FullName, key))
                {
                    if(processedProperty[objectKey].NotContainsKey(item2.groupId)) processedProperty[objectKey][item2.groupId] = new List<string>();
                    if(!processedProperty[objectKey][item2.groupId].Contains(item2.targetColumnName))
                    {
                        processedProperty[objectKey][item2.groupId].Add(item2.targetColumnName);
                        sourceMappingConfigs.Add(item2);
                    }
                }
                (persist, updateCrStat) = UpdateStatsInfo.ProcessData(sourceMappingConfigs, temp, criteria, statType, sourceClassType, MultiValueProperties, callBackMethod);
                var postCollectionConfig = PostCollectionConfig.GetPostCollectionConfig(statType.FullName);
                // Callbacks run before Persist, and only when the stat class has a post-collection
                // config; isPartial is false, so callBackOnFinalOnly never blocks them.
                if(postCollectionConfig != null)
                {
                    if(MultiValueProperties.Count > 0)
                    {
                        foreach(var item2 in MultiValueProperties.Values)
                        {
                            PostCollectionConfig.CallBackService(postCollectionConfig, (ICrunchedStat)item2, false);
                        }
                    }
                    if(updateCrStat)
                    {
                        PostCollectionConfig.CallBackService(postCollectionConfig, (ICrunchedStat)temp, false);
                    }
                }
                // Multi-value objects are persisted on every row while any exist, whether or not a
                // config exists.
                if(MultiValueProperties.Count > 0)
                {
                    foreach(var item2 in MultiValueProperties.Values)
                    {
                        ((ICrunchedStat)item2).Persist();
                    }
                }
                if(updateCrStat)
                { 
                    ((ICrunchedStat)temp).Persist();
                }
            }
        }

        /// <summary>
        /// The scope restrictions and the converted condition criteria are both applied, and every
        /// projected row is copied into a list before the session closes.
        /// </summary>
        public static List<object> GetSampleData(Type sourceClassType, ProjectionList projectionList, Conjunction conjunction, List<ICriterion> criterias)
        {
            var objects = new List<object>();
            using (var session = DBService.GetSession())
            {
                var criteria = session.CreateCriteria(sourceClassType);
                criteria.Add(conjunction);
                UpdateStatsInfo.CriteriaTranform(criterias, criteria);
                criteria.SetProjection(projectionList);
                objects = criteria.List<object>().ToList();
            }
            return objects;
        }
    }
}
