/*
 * Keeps process-wide static maps that describe how base tables and views can be answered from
 * pre-aggregated tables and views, persists them through CacheManager, and builds
 * PeriodicAggregationSourceMapper instances from them. processAggregationFrameWork turns
 * projection lists, scope lists, date and period properties and restrictions into a map from each
 * base column to "aggregationProperty:type" strings. addToCache merges that map under a
 * "BaseFullName:AggregationFullName" key with a new group id, filters and a row-count column, then
 * rewrites the persistent cache. On the first registration of a pair, views over the base class
 * are compared with views over the aggregation class by table count and translated join
 * conditions, which fills eligibleAggregationViews. getSourceMappers reads aggregationTablesName
 * for tables and eligibleAggregationViews for views, and after a restart these maps stay empty
 * until init or loadFromPersistantCache restores them.
 */
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MessagePack;
using NHibernate.Criterion;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator;

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.AggregationFrameWork
{
    /// <summary>
    /// Apart from the constructor and getSourceMappers, every member is static, so all instances
    /// and callers share one set of maps for the whole process.
    /// </summary>
    public class PeriodicAggregationSourceMapperProvider : SourceMapperProvider
    {
        /// <summary>
        /// addToCache holds this lock while it assigns group ids, merges the column map and writes
        /// the persistent cache. No other method in this class takes it.
        /// </summary>
        static readonly object LOCK_OBJECT = new object();

        /// <summary>
        /// stores all the Aggregation table for each base table<para />
        /// Base Table --> Aggregation Table 1,Aggregation Table 2
        /// </summary>
        public static Dictionary<string, HashSet<string>> aggregationTablesName = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Maps a base view's name to the aggregation views that passed checkViewEligiblity.
        /// getSourceMappers resolves each entry to a class type. The entries are appended with
        /// List.Add and are not deduplicated, unlike the HashSet used in aggregationViewTablePairs.
        /// </summary>
        public static Dictionary<string, List<string>> eligibleAggregationViews = new Dictionary<string, List<string>>();

        /// <summary>
        /// Keyed by "baseView:aggregationView", this holds "baseClass:aggregationClass" pairs that
        /// justified the match. It is filled only by checkViewEligiblity, and it is neither
        /// persisted nor reset by clearPersistanceCache.
        /// </summary>
        public static Dictionary<string, HashSet<string>> aggregationViewTablePairs = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Keyed by the base-to-aggregation key, this holds the aggregation property that stores
        /// row counts. addToCache writes only the part before ':', so "RowCount:sum" is stored as
        /// "RowCount".
        /// </summary>
        public static Dictionary<string, string> rowInt64EligibleColumns = new Dictionary<string, string>();

        /// <summary>
        /// Maps an aggregation class's full name to the name of its period property.
        /// processAggregationFrameWork sets it whenever a period property is supplied, even when
        /// the rest of the configuration already exists.
        /// </summary>
        public static Dictionary<string, string> periodCache = new Dictionary<string, string>();

        /// <summary>
        /// stores all of the criterion that will be included in the SQL query when the raw data is aggregated.
        /// this should not include any of the projection and placed in there correct place,
        /// the criterions that are used are for filtering and give and exact count of the records.
        /// </summary>
        public static Dictionary<string, Dictionary<int, List<Filter>>> filtersUsedDuringAggregation = new Dictionary<string, Dictionary<int, List<Filter>>>();

        /// <summary>
        /// stores which columns was added to the aggregation table's projection list from the base table<para />
        /// Note: Inside these we store another dictionary.<para />
        /// Base Table --> {AggrTable1 --> { "ColumnName1" : [0,1,2,3] , "ColumnName2": [5,6,8] ..}, AggrTable2 ...} <para />
        /// after the value from the dictionary i.e the list we store the group id to which they were added. 
        /// </summary>
        public static Dictionary<string, Dictionary<string, Dictionary<string, List<int>>>> baseToAggregationColumnNamesWithGroupIds = new Dictionary<string, Dictionary<string, Dictionary<string, List<int>>>>();

        /// <summary>
        /// These are the type suffixes a mapped aggregation column must carry before it can stand
        /// in for a base column in a join. Scope mappings are written as "X:Scope", while
        /// projection types are lower-cased, so both spellings are listed.
        /// </summary>
        public static List<string> allowedAggregtionForJoinConditon = new List<string> { "Group", "Scope", "group", "scope" };

        /// <summary>
        /// Holds the last group id handed out per base-to-aggregation key. It lives only in memory:
        /// after a restart the next id is recomputed from the highest id stored in the column map.
        /// </summary>
        private static Dictionary<string, int> currentGroupIdForKey = new Dictionary<string, int>();

        /// <summary>
        /// The order of this list matters because getSplitComparator returns the first entry that a
        /// condition contains, comparing without regard to case.
        /// </summary>
        private static List<string> conditionCanBeUsedInJoin = new List<string> { "=", "<>", "<", ">", "<=", ">=", "IS NULL", "IS NOT NULL", "BETWEEN", "IN", "NOT IN", "LIKE", "NOT LIKE", "~", "!~" };

        public PeriodicAggregationSourceMapperProvider()
            : base()
        {
            // Nothing
        }

        /// <summary>
        /// MetadataCollector.init runs first and supplies the view join metadata used by
        /// checkJoinCondtion. Then the persisted maps replace the in-memory ones.
        /// </summary>
        public static void init()
        {
            MetadataCollector.init();

            loadFromPersistantCache();
        }

        /// <summary>
        /// A view is looked up in eligibleAggregationViews and anything else in
        /// aggregationTablesName, both by the type's FullName. An unknown type yields an empty
        /// list.
        /// </summary>
        public List<AbstractSourceMapper> getSourceMappers(System.Type sourceType)
        {
            List<AbstractSourceMapper> sourceMappers = new List<AbstractSourceMapper>();

            try
            {
                // DBService.checkIsView decides which of the two maps to use, because views and
                // tables are registered in separate maps.
                if(!DBService.checkIsView(sourceType))
                {
                    if (aggregationTablesName.ContainsKey(sourceType.FullName))
                    {
                        foreach (var item in aggregationTablesName[sourceType.FullName])
                        {
                            // Each stored name is turned back into a Type, and the source type is
                            // paired with it in a new mapper.
                            Type aggregationClassType = CommonUtils.getTableClassTypeFromClassName(item);
                            sourceMappers.Add(new PeriodicAggregationSourceMapper(sourceType, aggregationClassType));
                        }
                    }
                }
                else
                {
                    if(eligibleAggregationViews.ContainsKey(sourceType.FullName))
                    {
                        foreach(var item in eligibleAggregationViews[sourceType.FullName])
                        {
                            Type aggregationClassType = CommonUtils.getTableClassTypeFromClassName(item);
                            sourceMappers.Add(new PeriodicAggregationSourceMapper(sourceType, aggregationClassType));
                        }
                    }
                }
             
            }
            catch (Exception e)
            {
                // Any failure, such as an unresolvable class name, is only logged. Mappers added
                // before the failure are still returned.
                Log.Exception(e);
            }

            return sourceMappers;
        }


        /// <summary>
        /// Rebuilds aggregationTablesName from the keys of the column map. For example, the key
        /// "A.Base:A.Agg" adds "A.Agg" to the set for "A.Base". Existing entries are kept, and the
        /// HashSet drops duplicates.
        /// </summary>
        public static void addBaseToAggregationTables()
        {
            foreach (KeyValuePair<string, Dictionary<string, Dictionary<string, List<int>>>> pair in baseToAggregationColumnNamesWithGroupIds)
            {
                // The key comes from getKeyFromBaseAndAggregationClassType, so the base class is
                // part 0 and the aggregation class is part 1.
                var keyParts = pair.Key.Split(':');
                string baseClass = keyParts[0];
                string aggregationClass = keyParts[1];

                if(!aggregationTablesName.ContainsKey(baseClass)) aggregationTablesName[baseClass] = new HashSet<string>();

                aggregationTablesName[baseClass].Add(aggregationClass);
            }
        }


        /// <summary>
        /// This method is used to accept different forms of input and use this information to create a configration 
        /// in a standard format. These configurations are stored in a static cache on local level.
        /// these caches are then used to map the sources and use for aggregation.
        /// </summary>
        public static void processAggregationFrameWork<BaseTable,AggregationTable>(Dictionary<Type, ProjectionList> projectionList, Dictionary<Type, List<PeriodicDataCruncher<BaseTable, AggregationTable>.PropertyInfoTracker>> propertyInfoTrackerForProjection
            , List<string> fromScopes, List<string> toScopes, Dictionary<Type,PropertyInfo> datePropertyInfo = null,Dictionary<Type,PropertyInfo> periodPropertInfo = null, Dictionary<Type,List<ICriterion>> customRestrictions = null)
            where BaseTable : class
            where AggregationTable : class
        {

            try
            {

                // A table mapped onto itself is ignored and nothing is cached.
                if (typeof(BaseTable) == typeof(AggregationTable)) return;

                // reportRules is created but nothing in this method reads it.
                List<ReportRule> reportRules = new List<ReportRule>();

                //used to map the base table columns to the aggregation table columns,String is the name of the column of the base class
                Dictionary<string, List<string>> columnMapping = new Dictionary<string, List<string>>();

                // An empty value means no row-count column has been found yet. It is filled from a
                // RowCount projection or, failing that, by getRowInt64EligibleColumn.
                string RowInt64EligibleColumn = "";

                Type baseClassType = typeof(BaseTable);
                Type aggregationClassType = typeof(AggregationTable);

                // This key indexes baseToAggregationColumnNamesWithGroupIds,
                // filtersUsedDuringAggregation and rowInt64EligibleColumns.
                string key = getKeyFromBaseAndAggregationClassType(baseClassType, aggregationClassType);


                //mapping of scopes from base to aggregation classes
                //ex - Base - {"AccountName":"Scope","Role":"Team"} Aggregation - {"Scope":"Scope" , "Team":"Team" }
                for (int i = 0; i < fromScopes.Count() && i < toScopes.Count(); i++)
                {
                    if (!columnMapping.ContainsKey(fromScopes[i])) columnMapping[fromScopes[i]] = new List<string>();
                    columnMapping[fromScopes[i]].Add(toScopes[i] + ":Scope");
                }

                //mapping of date fields if provided
                if (datePropertyInfo != null)
                {
                    // A date mapping is added only when both classes have a date property. It is
                    // tagged ":Date", so it never qualifies for join translation.
                    if (datePropertyInfo.ContainsKey(baseClassType) && datePropertyInfo.ContainsKey(aggregationClassType))
                    {
                        if (!columnMapping.ContainsKey(datePropertyInfo[baseClassType].Name)) columnMapping[datePropertyInfo[baseClassType].Name] = new List<string>();
                        columnMapping[datePropertyInfo[baseClassType].Name].Add(datePropertyInfo[aggregationClassType].Name + ":Date");
                    }
                }

                if(periodPropertInfo != null)
                {
                    if(periodPropertInfo.ContainsKey(aggregationClassType))
                    {
                       
                        periodCache[aggregationClassType.FullName] = periodPropertInfo[aggregationClassType].Name;

                    }
                }


                // Position i in the base projection list is assumed to line up with position i in
                // the aggregation class's property trackers. Both lists are indexed with the same
                // i.
                for (int i = 0; i < projectionList[baseClassType].Length; i++)
                {
                    IProjection projection = projectionList[baseClassType][i];
                    Type projectionType = projection.GetType();
                    string propertyName = null;
                    string aggregationType = null;
                    try
                    {

                        // A row-count projection has no base column, so it only records which
                        // aggregation property receives the count, tagged ":sum", and maps no
                        // column.
                        if (projection.GetType().Equals(typeof(RowCountInt64Projection)) || projection.GetType().Equals(typeof(RowCountProjection)))
                        {
                            RowInt64EligibleColumn = propertyInfoTrackerForProjection[aggregationClassType][i].property.Name + ":sum";
                            continue;
                        }

                        var ProjectionDetails = ICriteriaTransFormer.getProjectionDetails(projection, baseClassType);
                        // When no projection details come back, the whole method returns.
                        // Projections after this one are not mapped and nothing is cached for the
                        // pair.
                        if (ProjectionDetails == null || ProjectionDetails.Count() == 0) return;
                        propertyName = ProjectionDetails[0].propertyName;
                        // The type is lower-cased, so a projection yields suffixes such as "sum",
                        // "count" or "group".
                        aggregationType = ProjectionDetails[0].aggregationType.ToString().ToLower();
                    }
                    catch (Exception)
                    {
                        propertyName = null;
                        // A failure while reading one projection also abandons the whole
                        // configuration rather than skipping that projection.
                        return;
                    }


                    if (!String.IsNullOrEmpty(propertyName))
                    {
                        if (!columnMapping.ContainsKey(propertyName)) columnMapping[propertyName] = new List<string>();
                        // The aggregation property at the same index gets the lower-cased type,
                        // for example "TotalAmount:sum".
                        string columnNameOfAggregationClass = propertyInfoTrackerForProjection[aggregationClassType][i].property.Name + ":" + aggregationType;
                        columnMapping[propertyName].Add(columnNameOfAggregationClass);
                    }
                }

                // This fallback runs only when no RowCount projection was present.
                if (RowInt64EligibleColumn.IsNullOrEmpty()) RowInt64EligibleColumn = getRowInt64EligibleColumn(columnMapping, typeof(BaseTable));

                // A configuration whose every base column and aggregation column is already cached
                // under this key is not added again, so it gets no new group id.
                if (!verifyBaseToAggregationConfigAlreadyExists(columnMapping, key))
                {
                    List<ICriterion> criterionList = null;
                    // Restrictions are taken only for the base class. With no entry, no filters
                    // are stored for the new group.
                    criterionList = customRestrictions == null ? null : (customRestrictions.ContainsKey(baseClassType) ? customRestrictions[baseClassType] : null);

                    addToCache(columnMapping, key, RowInt64EligibleColumn, criterionList);
                }

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

        }


        /// <summary>
        /// Picks an aggregation column that can serve as the row counter when no explicit RowCount
        /// projection was given. An empty result means none. The last column that passes the checks
        /// wins. Once a key is chosen, any later column makes the result empty, so a key survives
        /// only if it came from the final column examined.
        /// </summary>
        public static string getRowInt64EligibleColumn(Dictionary<string, List<string>> baseToAggregationColumnsConfig, Type baseClassType)
        {
            string key = "";
            foreach (var col in baseToAggregationColumnsConfig)
            {
                string baseColumnName = col.Key;
                List<string> aggregationColumns = col.Value;

                // These are the entries whose type suffix is "count", compared without regard to
                // case. An entry without ':' is never counted.
                var countAgregationColumns = aggregationColumns.Where(x => x.Split(':').Count() > 1 && x.Split(':')[1].Equals("Count", StringComparison.OrdinalIgnoreCase));
                //if the base column is not mapped to more than one column then it is a clear one to many mapping and only one colum exisit
                if (aggregationColumns.Count() > 1) return ""; //no eligible RowCounterColumn

                //if we do not have another column for one to many mapping hence this is like group by raw records so we need to identify the column that will be eligible for calculation of number f categories 
                else if (!key.IsNullOrEmpty()) return "";

                //this is a one to many mapping or the column would want occurence from multiple category columns in this case the column will be eligble only if it is a int64 field  
                else if (countAgregationColumns != null && countAgregationColumns.Count() > 0)
                {
                    //get the aggregation data type and check if it is int64
                    //we are using reflection for getting the property type, just so that it will be applicable only for few aggregation columns and not all
                   var dataType = baseClassType.GetProperty(baseColumnName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.PropertyType;
                    // Only when CommonUtils.checkNotIntergerType returns true for the base
                    // property's type is the single mapped column kept as the candidate. If the
                    // property is missing, the method passes a null type to that check.
                    if (!CommonUtils.checkNotIntergerType(dataType)) return "";
                        key = aggregationColumns[0];
                }
            }
            return key;
        }

        /// <summary>
        /// Returns true when every base column in the config, and every aggregation column under
        /// it, already exists under the key. An empty config also yields true. If an exception is
        /// thrown, it is logged and the method still returns true.
        /// </summary>
        public static bool verifyBaseToAggregationConfigAlreadyExists(Dictionary<string, List<string>> baseToAggregationColumnsConfig, string key)
        {
            try
            {
                foreach (var col in baseToAggregationColumnsConfig)
                {
                    if (baseToAggregationColumnNamesWithGroupIds.ContainsKey(key) && baseToAggregationColumnNamesWithGroupIds[key].ContainsKey(col.Key))
                    {
                        foreach (var aggregationColumns in col.Value)
                        {
                            // A single new aggregation column for a known base column is enough to
                            // treat the configuration as new.
                            if (!baseToAggregationColumnNamesWithGroupIds[key][col.Key].ContainsKey(aggregationColumns)) return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;

        }

        /// <summary>
        /// loads all the configurations that used to aggregate the tables that are persisted by configuration
        /// </summary>
        public static void loadFromPersistantCache()
        {
            // Any failure, including a cached value that is not a Dictionary<string, object>, is
            // logged, and the maps replaced before the failure keep their new values.
            try
            {
                //cache
                var value = CacheManager.Get("periodicAggregationSourceMapper");

                if (value != null)
                {
                    Dictionary<string, object> listofCacheObjects = (Dictionary<string, object>)value;

                    // Each entry is serialized to JSON and read back into the exact dictionary
                    // type, whatever object shape the cache returned. A map is replaced only when
                    // its entry is present and not null.
                    if (listofCacheObjects.ContainsKey("AggregationColumnName") && listofCacheObjects["AggregationColumnName"] != null) baseToAggregationColumnNamesWithGroupIds = listofCacheObjects["AggregationColumnName"].ToJsonString().DeserializeFromJson<Dictionary<string, Dictionary<string, Dictionary<string, List<int>>>>>();

                    if (listofCacheObjects.ContainsKey("RowIntColumns") && listofCacheObjects["RowIntColumns"] != null) rowInt64EligibleColumns = listofCacheObjects["RowIntColumns"].ToJsonString().DeserializeFromJson<Dictionary<string, string>>();

                    //big chance for exception over here, not sure what this is
                    if (listofCacheObjects.ContainsKey("FiltersUsedInAggregation") && listofCacheObjects["FiltersUsedInAggregation"] != null)
                    {
                        filtersUsedDuringAggregation = listofCacheObjects["FiltersUsedInAggregation"].ToJsonString().DeserializeFromJson<Dictionary<string, Dictionary<int, List<Filter>>>>();
                    }

                    //big chance for exception over here, not sure what this is
                    if (listofCacheObjects.ContainsKey("aggregationTableNames") && listofCacheObjects["aggregationTableNames"] != null) aggregationTablesName = listofCacheObjects["aggregationTableNames"].ToJsonString().DeserializeFromJson<Dictionary<string, HashSet<string>>>();

                    if (listofCacheObjects.ContainsKey("eligibleAggregationView") && listofCacheObjects["eligibleAggregationView"] != null) eligibleAggregationViews = listofCacheObjects["eligibleAggregationView"].ToJsonString().DeserializeFromJson<Dictionary<string, List<string>>>();

                    if (listofCacheObjects.ContainsKey("periodCache") && listofCacheObjects["periodCache"] != null)
                    {
                        periodCache = listofCacheObjects["periodCache"].ToJsonString().DeserializeFromJson<Dictionary<string, string>>();
                    }

                
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }


        /// <summary>
        /// updates the configurations used to aggregate the tables to be persisted.
        /// </summary>
        public static void updatetPeristanceCache()
        {
            // The six keys here must match the ones loadFromPersistantCache reads.
            // aggregationViewTablePairs and currentGroupIdForKey are not saved.
            Dictionary<string, object> cachedDict = new Dictionary<string, object>() {
            { "AggregationColumnName", baseToAggregationColumnNamesWithGroupIds},
            {"RowIntColumns",rowInt64EligibleColumns },
            {"FiltersUsedInAggregation", filtersUsedDuringAggregation },
            {"aggregationTableNames", aggregationTablesName },
            {"eligibleAggregationView", eligibleAggregationViews },
            {"periodCache", periodCache}
            };

            // The whole set of maps is rewritten on each call, so any change not followed by this
            // call is lost on restart.
            CacheManager.Put("periodicAggregationSourceMapper", cachedDict, true);
        }


        /// <summary>
        /// Resets the six persisted maps and stores an empty dictionary under the same cache key.
        /// aggregationViewTablePairs and currentGroupIdForKey are left as they are. Because the
        /// column map is now empty, the next group id for any key starts again at 0.
        /// </summary>
        public static void clearPersistanceCache()
        {
            baseToAggregationColumnNamesWithGroupIds = new Dictionary<string, Dictionary<string, Dictionary<string, List<int>>>>();
            rowInt64EligibleColumns = new Dictionary<string, string>();
            filtersUsedDuringAggregation = new Dictionary<string, Dictionary<int, List<Filter>>>();
            aggregationTablesName = new Dictionary<string, HashSet<string>>();
            eligibleAggregationViews = new Dictionary<string, List<string>>();

            periodCache = new Dictionary<string, string>();

            CacheManager.Put("periodicAggregationSourceMapper", new Dictionary<string, object>(), true);
        }

        /// <summary>
        /// adds to the list of aggregation tables using base class
        /// </summary>
        public static void addAggregationTableName(string baseClassName, string aggregationClassName)
        {
            // The HashSet keeps the same aggregation class from being listed twice for a base
            // class.
            if (!aggregationTablesName.ContainsKey(baseClassName)) aggregationTablesName[baseClassName] = new HashSet<string>();
            aggregationTablesName[baseClassName].Add(aggregationClassName);
        }

        /// <summary>
        /// Tests every view that uses the base class against the views that use this one
        /// aggregation class. Any failure is logged and stops the remaining views from being
        /// checked.
        /// </summary>
        public static void addEligibleAggregationViewForBaseClassView(string baseClassName,string aggregationClassName)
        {
            try
            {
                if(CommonUtils.getViewsUsingTableFromClassName(baseClassName) != null)
                {
                    foreach(var viewName in CommonUtils.getViewsUsingTableFromClassName(baseClassName))
                    {
                        checkViewEligiblity(viewName, new HashSet<string>() { aggregationClassName }, baseClassName);
                    }
                }
            }
            catch(Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// The parameter aggregationTablesName hides the static field of the same name inside this
        /// method. For each aggregation class, a view that uses it qualifies when it has as many
        /// tables as the base view and its join conditions correspond.
        /// </summary>
        public static void checkViewEligiblity(string viewName,HashSet<string> aggregationTablesName, string baseClassName)
        {
            foreach(var name in aggregationTablesName)
            {
                foreach(var aggregationViewName in CommonUtils.getViewsUsingTableFromClassName(name))
                {
                    //len based check between views
                    if(CommonUtils.getTablesUsedInView(aggregationViewName) != null)
                    {
                        var baseViewTableHashSet = CommonUtils.getTablesUsedInView(viewName);
                        var aggregationViewTableHashSet = CommonUtils.getTablesUsedInView(aggregationViewName);

                        // The table count is compared before the costlier join check, which looks
                        // up metadata for both views.
                        if(baseViewTableHashSet.Count == aggregationViewTableHashSet.Count && checkJoinCondtion(viewName, aggregationViewName))
                        {
                            if (!eligibleAggregationViews.ContainsKey(viewName)) eligibleAggregationViews[viewName] = new List<string>();
                            eligibleAggregationViews[viewName].Add(aggregationViewName);

                            if (!aggregationViewTablePairs.ContainsKey(viewName + ":" + aggregationViewName)) aggregationViewTablePairs[viewName + ":" + aggregationViewName] = new HashSet<string>();
                            aggregationViewTablePairs[viewName + ":" + aggregationViewName].Add(baseClassName + ":" + name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Accepts the pair only when both views have the same number of table-pair join entries
        /// and each base pair finds a matching aggregation pair whose conditions translate exactly.
        /// A missing metadata entry or unresolvable table throws, which is logged and gives false.
        /// </summary>
        public static bool checkJoinCondtion(string baseViewClassName,string aggregationViewClassName)
        {
            try
            {
                HashSet<string> tablesUsedInPairsWithAlisNames = new HashSet<string>();

                //Condtion 1
                //table names from famework catched from the user defined table-view configuration
                var baseViewName = CommonUtils.getTableNameFromClassName(baseViewClassName);
                var aggregationViewName = CommonUtils.getTableNameFromClassName(aggregationViewClassName);

                //tablenames will be unaliased here
                var joinConditonsForBaseView = MetadataCollector.joinConditionsForViews[baseViewName];
                var joinCondtionsForAggregationView = MetadataCollector.joinConditionsForViews[aggregationViewName];

                if (joinConditonsForBaseView.Count != joinCondtionsForAggregationView.Count) return false;


                foreach (var item in joinConditonsForBaseView)
                {
                    var joinLeftRightTableName = item.Key;

                    // The first segment is called right and the second left. The same convention
                    // is used for the aggregation pair passed to verifyJoinCondtion.
                    var tableNameRight = joinLeftRightTableName.Split(',')[0];
                    var tableNameLeft = joinLeftRightTableName.Split(',')[1];

                    var tablesAliastemp = new List<string>();
                    var tablesAliastemp1 = new List<string>();

                    //aggregation search tbales
                    var leftRightMaps = joinCondtionsForAggregationView.Keys.ToList().Where(x =>
                    {

                        if (joinLeftRightTableName.Equals(x)) return true;

                        // A key without a comma skips these checks, and the lambda accepts the
                        // pair.
                        if (joinLeftRightTableName.Split(',').Count() > 1 && x.Split(',').Count() > 1)
                        {

                            var tableNameRight1 = tableNameRight;
                            var tableNameLeft1 = tableNameLeft;

                            var tableNameRight2 = x.Split(',')[0];
                            var tableNameLeft2 = x.Split(',')[1];

                            List<string> listPoss1 = new List<string>() { tableNameLeft1,tableNameRight1 };
                            List<string> listPoss2 = new List<string>() { tableNameRight2, tableNameLeft2 };

                            //tno one to one match available in the condition lefts
                            if (tableNameLeft1.Equals(tableNameRight2) || tableNameLeft1.Equals(tableNameLeft2))
                            {
                                listPoss1.Remove(tableNameLeft1);
                                var clashName = tableNameLeft1.Equals(tableNameRight2) ? tableNameRight2 : tableNameLeft2;
                                listPoss2.Remove(clashName);
                            }

                            if(tableNameRight1.Equals(tableNameLeft2) || tableNameRight1.Equals(tableNameRight2))
                            {
                                listPoss1.Remove(tableNameRight1);
                                var clashName = tableNameRight1.Equals(tableNameRight2) ? tableNameRight2 : tableNameLeft2;
                                listPoss2.Remove(clashName);

                            }

                            var k = 0;
                            //no one shares this table hence we can inffer that we need to check the alisnames
                            foreach(var lp1 in listPoss1)
                            {
                                var tableName = CommonUtils.getTableClassTypeFromTableName(lp1).FullName;

                                if(!aggregationTablesName.ContainsKey(tableName))
                                {
                                    return false;
                                }

                                // The first remaining aggregation table is tried before the last,
                                // and the matched one is removed so it cannot be matched twice.
                                if(aggregationTablesName[tableName].Contains(CommonUtils.getTableClassTypeFromTableName(listPoss2[0]).FullName))
                                {
                                    listPoss2.Remove(listPoss2[0]);
                                }

                                else if(aggregationTablesName[tableName].Contains(CommonUtils.getTableClassTypeFromTableName(listPoss2[listPoss2.Count - 1]).FullName))
                                {
                                    listPoss2.Remove(listPoss2[listPoss2.Count - 1]);
                                }
                                else
                                {
                                    return false;
                                }
                            }


                        }



                        return true;
                    }).ToList();

                    // A base pair with no matching aggregation pair rejects the whole view pair.
                    if (leftRightMaps != null && leftRightMaps.Count() == 0) return false;


                    //Here we can take one extra step and compare in case we have more than the pairs which will some be present because the 
                    //have a three way join and this condition will be checked pair by pair
                    if(!verifyJoinCondtion(item.Value, joinCondtionsForAggregationView[leftRightMaps[0]],leftRightMaps[0].Split(',')[0], leftRightMaps[0].Split(',')[1], baseViewName, aggregationViewName)) return false;
                }

                return true;
            }
            catch(Exception e)
            {
                Log.Exception(e);
            }

            return false;

        }

        /// <summary>
        /// Each base condition is rewritten so that any base-table column which has an aggregation
        /// table in this pair becomes "aggregationTable.mappedColumn". The rewritten text must then
        /// appear verbatim among the aggregation view's conditions. A column that cannot be mapped,
        /// or any exception, gives false.
        /// </summary>
        public static bool verifyJoinCondtion(List<string> baseViewCondtions, List<string> aggregationViewCondition, string aggregationViewTableRight,string aggregationViewTableLeft,string baseViewName, string aggregationViewName)
        {
            try
            {
                // The two views must have the same number of conditions for this pair, because
                // each base condition has to find its own match.
                if (baseViewCondtions.Count != aggregationViewCondition.Count()) return false;

                var aggregatinTableNameLeftClassName = CommonUtils.getTableClassTypeFromTableName(aggregationViewTableLeft).FullName;
                var aggregationTableNameRightClassName = CommonUtils.getTableClassTypeFromTableName(aggregationViewTableRight).FullName;
                foreach (var item in baseViewCondtions)
                {
                    
                    // The condition is split at the first listed operator it contains. When none
                    // is found the separator is empty, the split leaves a single part, and reading
                    // split[1] throws, so the method ends in the catch and returns false.
                    var split = item.Split(getSplitComparator(item), StringSplitOptions.None);

                    var LHS = split[0];
                    var RHS = split[1];

                    var LHSSplit = LHS.Split('.');
                    var RHSSplit = RHS.Split('.');

                    var convertedCOndition = item;

                    //one is always going to be a string literal
                    if (RHSSplit.Count() > 1)
                    {
                        //get value from the field table as the alias name is visiable in the join table or not
                        var fieldTable = (MetadataCollector.tableNamesWithTheirAliasNames.ContainsKey(baseViewName) ? (MetadataCollector.tableNamesWithTheirAliasNames[baseViewName].ContainsKey(RHSSplit[0]) ? MetadataCollector.tableNamesWithTheirAliasNames[baseViewName][RHSSplit[0]] : RHSSplit[0]) : RHSSplit[0]).Replace(" ","");
                        var className = CommonUtils.getTableClassTypeFromTableName(fieldTable)?.FullName;
                        // A cast suffix such as "::text" is dropped, so only the column name is
                        // mapped.
                        var Name = RHSSplit[1].Split(new string[] { "::" }, StringSplitOptions.None)[0];


                        // the given tables field has a mapping to corresponding then translate from the conserning 
                        if (aggregationTablesName.ContainsKey(className))
                        {

                            if(aggregationTablesName[className].Contains(aggregatinTableNameLeftClassName))
                            {
                                var mappedName = getAggreagationColumnNameFromBaseTableNameColumnNameForJoin(fieldTable, aggregationViewTableLeft, Name);

                                if (mappedName.IsNullOrEmpty()) return false;

                                // String.Replace rewrites every occurrence of "alias.column" in
                                // the condition. Only the column part of the mapped name, before
                                // ':', is kept.
                                convertedCOndition = convertedCOndition.Replace(RHSSplit[0] + "." + Name, aggregationViewTableLeft + "." + mappedName.Split(':')[0]);

                            }
                            else if(aggregationTablesName[className].Contains(aggregationTableNameRightClassName))
                            {
                                var mappedName = getAggreagationColumnNameFromBaseTableNameColumnNameForJoin(fieldTable, aggregationViewTableRight, Name);

                                if (mappedName.IsNullOrEmpty()) return false;

                                convertedCOndition = convertedCOndition.Replace(RHSSplit[0] + "." + Name, aggregationViewTableRight + "." + mappedName.Split(':')[0]);
                            }

                        }
                     
                 
                    }

                    // The left-hand side goes through the same alias resolution and mapping as the
                    // right, so a condition can have both sides rewritten.
                    if (LHSSplit.Count() > 1)
                    {
                        //get value from the field table as the alias name is visiable in the join table or not
                        var fieldTable = (MetadataCollector.tableNamesWithTheirAliasNames.ContainsKey(baseViewName) ? (MetadataCollector.tableNamesWithTheirAliasNames[baseViewName].ContainsKey(LHSSplit[0]) ? MetadataCollector.tableNamesWithTheirAliasNames[baseViewName][LHSSplit[0]] : LHSSplit[0]) : LHSSplit[0]).Replace(" ","");
                        var className = CommonUtils.getTableClassTypeFromTableName(fieldTable).FullName;
                        var Name = LHSSplit[1].Split(new string[] { "::" }, StringSplitOptions.None)[0];

                        // the given tables field has a mapping to corresponding then translate from the conserning 
                        if (aggregationTablesName.ContainsKey(className))
                        {
                            if (aggregationTablesName[className].Contains(aggregatinTableNameLeftClassName))
                            {
                                var mappedName = getAggreagationColumnNameFromBaseTableNameColumnNameForJoin(fieldTable,aggregationViewTableLeft, Name);

                                if (mappedName.IsNullOrEmpty()) return false;

                                convertedCOndition = convertedCOndition.Replace(LHSSplit[0] + "." + Name, aggregationViewTableLeft + "." + mappedName.Split(':')[0]);
                            }
                            else if (aggregationTablesName[className].Contains(aggregationTableNameRightClassName))
                            {
                                var mappedName = getAggreagationColumnNameFromBaseTableNameColumnNameForJoin(fieldTable, aggregationViewTableRight, Name);

                                if (mappedName.IsNullOrEmpty()) return false;

                                convertedCOndition = convertedCOndition.Replace(LHSSplit[0] + "." + Name, aggregationViewTableRight + "." + mappedName.Split(':')[0] );
                            }

                        }



                    }


                    // The comparison is an exact string match, so spacing and operator spelling
                    // must be identical in both views' metadata.
                    if (!aggregationViewCondition.Contains(convertedCOndition)) return false;


                }

                return true;
            }
            catch(Exception e)
            {
                Log.Info($"the exception is {e}");
            }

            return false;


        }

        /// <summary>
        /// Returns the first operator from conditionCanBeUsedInJoin that the condition contains,
        /// comparing without regard to case, or an empty string when none matches.
        /// </summary>
        public static string getSplitComparator(string joinCondittion)
        {
            foreach(var item in conditionCanBeUsedInJoin)
            {
                if (joinCondittion.Contains(item, StringComparison.OrdinalIgnoreCase)) return item;
            }
            return "";
        }
        /// <summary>
        /// Finds the aggregation column that stands for a base column in a join. The base column
        /// name is matched against the base class's fields, ignoring underscores and case, so
        /// "account_id" matches "AccountId". The method returns "actualColumnName:type" for the
        /// first mapped entry whose type is Group or Scope, or null.
        /// </summary>
        public static string getAggreagationColumnNameFromBaseTableNameColumnNameForJoin(string baseTableName,string aggregationTableName,string baseTableColumnName)
        {
            try
            {
                Type baseTableClassName = CommonUtils.getTableClassTypeFromTableName(baseTableName);
                // Auto-properties appear as compiler-generated backing fields named
                // "<Name>k__BackingField". Taking the text between the angle brackets recovers the
                // property name.
                var baseTableFieldName = baseTableClassName.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Select(x => 
                {
                    //for properties field name translates to <PropertyName>k_BackingField
                    //so we want properties to be handled in this manner if it is a field it should work as it is
                    if(x.Name.Contains('<') && x.Name.Contains('>'))
                    {
                        return x.Name.Split('<')[1].Split('>')[0];
                    }
                    return x.Name;
                }).ToList();
                
                var fieldName = baseTableFieldName.Where(x => x.Replace("_","").ToLower() == baseTableColumnName.Replace("_","").ToLower()).ToList();

                // Zero matches or more than one match, such as both "Account_Id" and "AccountId",
                // give null.
                if (fieldName.Count() != 1) return null;

                Type aggregationTableClassName = CommonUtils.getTableClassTypeFromTableName(aggregationTableName);

                // If the base-to-aggregation key is missing from the column map, the indexer
                // throws, and the method logs it and returns null.
                if(baseToAggregationColumnNamesWithGroupIds[getKeyFromBaseAndAggregationClassType(baseTableClassName, aggregationTableClassName)].ContainsKey(fieldName[0]))
                {
                    List<string> eligibleAggrColumnName = new List<string>();
                    var aggregral = baseToAggregationColumnNamesWithGroupIds[getKeyFromBaseAndAggregationClassType(baseTableClassName, aggregationTableClassName)][fieldName[0]];
                    foreach(var item in aggregral.Keys)
                    {
                        if(allowedAggregtionForJoinConditon.Contains(item.Split(':')[1]))
                        {

                            // The stored aggregation property name is converted by
                            // LocalUtil.GetActualColumnName before being returned, and the type
                            // suffix is appended again. For example, "Scope:Scope" returns the
                            // converted name followed by ":Scope".
                            var result = LocalUtil.GetActualColumnName(aggregationTableClassName.FullName, item.Split(':')[0]);
                            return result + ":" +item.Split(':')[1];
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }
        /// <summary>
        /// Builds the shared key, for example "A.Orders:A.OrdersDaily". Other methods split it at
        /// ':' and read parts 0 and 1.
        /// </summary>
        public static string getKeyFromBaseAndAggregationClassType(Type baseClassType, Type aggregationClassType)
        {
            return baseClassType.FullName + ":" + aggregationClassType.FullName;
        }

        /// <summary>
        /// Returns 0 for a key not yet in the column map. With no in-memory counter, it returns one
        /// more than the highest id stored for the key, so loaded ids {0,1} and {2} give 3.
        /// Otherwise it returns the last id plus one. It returns -1 only after a logged exception.
        /// </summary>
        private static int getNextGroupIdForBaseTableToAggregateTable(string key)
        {

            try
            {
                if (!baseToAggregationColumnNamesWithGroupIds.ContainsKey(key))
                {
                    // The counter is set to 0 here, so once addToCache creates the key the next
                    // call takes the last branch and returns 1.
                    currentGroupIdForKey[key] = 0;
                    return 0;
                }
                else if (!currentGroupIdForKey.ContainsKey(key))
                {
                    var cols = baseToAggregationColumnNamesWithGroupIds[key].Values;
                    int groupId = -1;
                    foreach (var renameGroupInd in cols)
                    {
                        // The ids of every list are scanned for the greatest.
                        foreach (int id in renameGroupInd.Values.SelectMany(x => x))
                        {
                            if (groupId < id)
                            {
                                groupId = id;
                            }
                        }
                    }
                    currentGroupIdForKey[key] = ++groupId;
                    return groupId;
                }
                else
                {
                    var toBeReturned = currentGroupIdForKey[key] + 1;
                    currentGroupIdForKey[key] = toBeReturned;
                    return toBeReturned;

                }
            }
            catch(Exception e)
            {
                Log.Exception(e);
            }

            return -1;
      
        }

        /// <summary>
        /// Merges one configuration into the shared maps under a single new group id. Every
        /// aggregation column it names gets that id appended, so a column shared by two
        /// configurations ends up with ids such as [0,1]. Filters are stored under the same id.
        /// </summary>
        private static void addToCache(Dictionary<string, List<string>> baseToAggregationColumnsConfig
            , string key
            , string rowIntEligibleColumn = null,List<ICriterion> criterions = null)
        {
            lock (LOCK_OBJECT)
            {
                string baseClassName = key.Split(':')[0];
                string aggregationClassName = key.Split(':')[1];
                // The group id is taken before the key is created. For a new key this yields 0
                // through the first branch of getNextGroupIdForBaseTableToAggregateTable.
                int groupId = getNextGroupIdForBaseTableToAggregateTable(key);

                bool isFirstTimeAdd = false;
                if (!baseToAggregationColumnNamesWithGroupIds.ContainsKey(key))
                {
                    isFirstTimeAdd = true;
                    baseToAggregationColumnNamesWithGroupIds[key] = new Dictionary<string, Dictionary<string, List<int>>>();
                }




                foreach (var col in baseToAggregationColumnsConfig)
                {
                    string baseColumnName = col.Key;

                    if (!baseToAggregationColumnNamesWithGroupIds[key].ContainsKey(baseColumnName)) baseToAggregationColumnNamesWithGroupIds[key][baseColumnName] = new Dictionary<string, List<int>>();
                    foreach (var aggregationColumn in col.Value)
                    {

                        if (!baseToAggregationColumnNamesWithGroupIds[key][baseColumnName].ContainsKey(aggregationColumn))
                        {
                            baseToAggregationColumnNamesWithGroupIds[key][baseColumnName][aggregationColumn] = new List<int>();
                        }

                        // The id is appended without a duplicate check, because each call uses a
                        // new id.
                        baseToAggregationColumnNamesWithGroupIds[key][baseColumnName][aggregationColumn].Add(groupId);
                    }
                }

                //filters required to be applied while reporting must be stored here
                if (criterions != null)
                {
                    //rawrequestCriterionList
                    if (!filtersUsedDuringAggregation.ContainsKey(key)) filtersUsedDuringAggregation[key] = new Dictionary<int, List<Filter>>();
                    // Any filters already stored for this group id are replaced. They are
                    // converted against the persistent model type looked up by the base class
                    // name.
                    filtersUsedDuringAggregation[key][groupId] = new List<Filter>();
                    foreach (var item in CommonUtils.convertICriterionToFilter(criterions, ReportConfigCache.GetPersistentModelType(baseClassName, true)))
                    {
                        filtersUsedDuringAggregation[key][groupId].Add(item);
                    }
                }

                if(!rowIntEligibleColumn.IsNullOrEmpty()) 
                {
                    // A later configuration with a row-count column overwrites the one stored for
                    // the key.
                    rowInt64EligibleColumns[key] = rowIntEligibleColumn.Split(':')[0];
                }

                // Table and view registration happen only the first time a key is added, since
                // later configurations for the same pair change neither table list.
                if (isFirstTimeAdd)
                {
                    addAggregationTableName(baseClassName, aggregationClassName);

                    //check if any of the base view maps in the configuartion
                    addEligibleAggregationViewForBaseClassView(baseClassName, aggregationClassName);
                }


                Log.Info($"the column map is {baseToAggregationColumnNamesWithGroupIds.ToJsonString()} /n the rowInt64Column is  {rowInt64EligibleColumns.ToJsonString()} /n  the filters used  {filtersUsedDuringAggregation.ToJsonString()}");

                // Persists the whole state, including the maps changed outside this method, each
                // time a configuration is added.
                updatetPeristanceCache();
            }
        }

    }
}
