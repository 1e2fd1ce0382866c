/*
 * Builds in-memory metadata that links base tables to their aggregation tables, and base views to
 * aggregation views that can stand in for them. All of it lives in static dictionaries shared by
 * every caller. addBaseToAggregationTables turns the "base:aggregation" keys of
 * baseToAggregationColumnNamesWithGroupIds into aggregationTablesName, which the view checks then
 * read, so it has to run before them. addEligibleAggregationViewsForBaseClassViews walks each base
 * class's views, and checkViewEligiblity, checkJoinCondtion and verifyJoinCondtion accept an
 * aggregation view only when its table count and every join condition line up once base columns
 * are rewritten to aggregation columns. updatetPeristanceCache stores the column map and the
 * row-count column map under one cache key.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.QueryBuilder;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Engine.Utils;
using System.Linq;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Zalmevan.ProductCore.Essentials.Security;
using Microsoft;
using System.Reflection;

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine
{
    public class AggregationTableMapperInitialMetaDataCollection
    {
        /// <summary>
        /// Keyed by "BaseClass:AggregationClass"; the next level is keyed by base column name and
        /// maps "aggregationColumn:Kind" strings to lists of ints, as
        /// getAggreagationColumnNameFromBaseTableNameColumnNameForJoin reads it.
        /// </summary>
        public static Dictionary<string, Dictionary<string, Dictionary<string, List<int>>>> baseToAggregationColumnNamesWithGroupIds = new Dictionary<string, Dictionary<string, Dictionary<string, List<int>>>>();
        public static Dictionary<string, Dictionary<int, List<ReportRule>>> mandatoryFilterCondition = new Dictionary<string, Dictionary<int, List<ReportRule>>>();
        public static Dictionary<string, Dictionary<int, List<QueryRule>>> mandatoryQueryRuleCondition = new Dictionary<string, Dictionary<int, List<QueryRule>>>();
        /// <summary>
        /// Filled by addRowInt64EligibleColumns, which maps the outer key it was given to one base
        /// column name; written to the persistent cache together with the column map.
        /// </summary>
        public static Dictionary<string, string> rowInt64EligibleColumns = new Dictionary<string, string>();
        private static bool isLoadedFromPersistantCache = false;

        /// <summary>
        /// The single cache key under which updatetPeristanceCache stores both maps.
        /// </summary>
        private static string persistentCacheKey = "BaseToAggregationConfig";

        /// <summary>
        /// Maps a view class name to the aggregation view names accepted for it; because this is a
        /// List, a pair found twice is stored twice.
        /// </summary>
        public static Dictionary<string,List<string>> eligibleAggregationViews = new Dictionary<string,List<string>>();

        /// <summary>
        /// Keyed by "baseView:aggregationView"; each set holds the "baseClass:aggregationClass"
        /// pairs that made the two views match.
        /// </summary>
        public static Dictionary<string, HashSet<string>> aggregationViewTablePairs = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Entries already in aggregationTablesName are kept and the sets only grow, so calling
        /// this again adds nothing new for keys it has already seen.
        /// </summary>
        public static void addBaseToAggregationTables(){
            foreach(var entry in baseToAggregationColumnNamesWithGroupIds)
            {
                // Only the first two colon-separated parts are used, e.g. "Orders:OrdersDaily"
                // gives base Orders and aggregation OrdersDaily.
                string[] basetableAndAggregationTableEntry = entry.Key.Split(":");
                string baseTableName = basetableAndAggregationTableEntry[0];
                string aggregationTableName = basetableAndAggregationTableEntry[1];

                if(aggregationTablesName.NotContainsKey(baseTableName))
                    aggregationTablesName[baseTableName]=new HashSet<string>();

                aggregationTablesName[baseTableName].Add(aggregationTableName);
            }
        }

        /// <summary>
        /// The outer key's part before the first colon names a base class, the second-level key
        /// names a property on it, and the innermost lists hold "baseColumn:Kind" strings per int
        /// group. For each group this picks the single base column from a Count entry whose
        /// property type is not an integer or floating type, and records it in
        /// rowInt64EligibleColumns.
        /// </summary>
        public static void addRowInt64EligibleColumns(Dictionary<string, Dictionary<string, Dictionary<int, List<string>>>> baseToAggregationColumnNamesWithGroupIds)
        {
            foreach(var entry in baseToAggregationColumnNamesWithGroupIds)
            {
                // Regroups this entry by group id first, so each group can be judged across all of
                // its second-level keys; each list is copied rather than shared.
                Dictionary<int,Dictionary<string,List<string>>> baseclassGroups = new Dictionary<int, Dictionary<string,List<string>>>();
                string baseTableName = entry.Key;
                // The base class found here is the type whose properties are inspected below.
                Type baseClassType = CommonUtils.getTableClassTypeFromClassName(baseTableName.Split(":")[0]);
                var aggregationTables = entry.Value;
                foreach(var aggregationTableName in aggregationTables)
                {
                    string aggregationTableKey = aggregationTableName.Key;
                    var groupToIndexes=aggregationTableName.Value;
                    
                    foreach(var groupToIndexEntry in groupToIndexes)
                    {
                        if(!baseclassGroups.ContainsKey(groupToIndexEntry.Key))
                            baseclassGroups[groupToIndexEntry.Key]=new Dictionary<string, List<string>>();
                        if(baseclassGroups[groupToIndexEntry.Key].NotContainsKey(aggregationTableKey))
                            baseclassGroups[groupToIndexEntry.Key][aggregationTableKey] = new List<string>(groupToIndexEntry.Value);
                    }
                }

                foreach(var groupEntry in baseclassGroups)
                {
                    int groupId = groupEntry.Key;
                    // Empty means no column has been chosen yet. A second qualifying key in the
                    // same group resets it to empty and stops the loop, so a group with two
                    // candidates yields nothing.
                    string eligibleColumnName = "";
                    foreach(var aggregationEntry in groupEntry.Value){
                        
                        string aggregationColumNameKey = aggregationEntry.Key;
                        // Keeps only strings whose kind is Count in any letter case, e.g.
                        // "OrderId:count" stays and "OrderId:Sum" is dropped.
                        List<string> columnList = aggregationEntry.Value.Where(x=>x.Split(':')[1].Equals("Count", StringComparison.OrdinalIgnoreCase)).ToList();

                        // Only a key with exactly one Count entry can supply a candidate column.
                        if(columnList.Count()==1){
                            string baseTableColumnName = columnList[0].Split(":")[0];
                            // The property is looked up on the base class by the second-level key,
                            // public or not; a missing property gives null, which
                            // checkNotIntergerType treats as not eligible.
                            Type propertyType = baseClassType.GetProperty(aggregationColumNameKey,BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.PropertyType;
                            
                            if(checkNotIntergerType(propertyType)){
                                if(!eligibleColumnName.IsNullOrEmpty()){
                                    eligibleColumnName="";
                                    break;
                                }
                                eligibleColumnName=baseTableColumnName;
                            }    
                        }
                    }
                    
                    // Each group that settles on one column overwrites the entry for this key, so
                    // when several groups qualify, the last one in the dictionary's order wins.
                    if(eligibleColumnName.IsNullOrEmpty()==false){
                        rowInt64EligibleColumns[baseTableName]=eligibleColumnName;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true for any non-null type other than the eight integer types, float and double,
        /// so decimal, string and nullable ints all count; null returns false.
        /// </summary>
        public static bool checkNotIntergerType(Type type){
            if(type ==null)
                return  false;
            return  !(type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte) ||
                        type == typeof(sbyte) || type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort)
                        || type == typeof(float) || type == typeof(double));
        }

        /// <summary>
        /// Path under ProductFolder.configRoot ending in "BaseToAggregationConfig.xls".
        /// </summary>
        private static string configFileLocation = ProductFolder.configRoot + "/" + "BaseToAggregationConfig" + ".xls";
        /// <summary>
        /// Maps a base class name to the set of its aggregation class names; filled by
        /// addBaseToAggregationTables and read by every view and join check below.
        /// </summary>
        public static Dictionary<string, HashSet<string>> aggregationTablesName = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// For each base class in aggregationTablesName, takes the names
        /// CommonUtils.getTablesUsedInView returns for it and checks each as a view against that
        /// class's aggregation tables; a null result skips the class.
        /// </summary>
        public static void addEligibleAggregationViewsForBaseClassViews()
        {
            foreach(var entry in aggregationTablesName )
            {
                if(CommonUtils.getTablesUsedInView(entry.Key)!=null){
                    foreach(var viewName in CommonUtils.getTablesUsedInView(entry.Key)){
                        checkViewEligiblity(viewName,entry.Value,entry.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Pairs the base view with every view returned for each aggregation table. It records a
        /// pair when both views report the same number of tables and checkJoinCondtion passes, and
        /// the results accumulate in eligibleAggregationViews and aggregationViewTablePairs.
        /// </summary>
        public static void checkViewEligiblity(string viewName,HashSet<string> aggregationTablesName,string baseClassName){
            foreach(var aggregationTableName in aggregationTablesName)
            {
                if(CommonUtils.getTablesUsedInView(aggregationTableName) != null)
                {
                    foreach (var agreegationViewName in CommonUtils.getTablesUsedInView(aggregationTableName))
                    {
                        // These hold the collections returned for each view, and only their Count
                        // values are compared, so a base view with three tables can match only an
                        // aggregation view with three.
                        var baseTableCount = CommonUtils.getTablesUsedInView(viewName);
                        var aggregationTableCount = CommonUtils.getTablesUsedInView(agreegationViewName);

                        if(baseTableCount.Count==aggregationTableCount.Count && checkJoinCondtion(viewName,agreegationViewName))
                        {
                            if(!eligibleAggregationViews.ContainsKey(viewName))
                            eligibleAggregationViews[viewName]=new List<string>();

                            eligibleAggregationViews[viewName].Add(agreegationViewName);

                            // The pair key joins both view names with a colon, e.g.
                            // "OrdersView:OrdersDailyView"; its set records which base/aggregation
                            // class pair linked them.
                            if(aggregationViewTablePairs.NotContainsKey((viewName+":"+agreegationViewName)))
                            aggregationViewTablePairs[viewName+":"+agreegationViewName]= new HashSet<string>();

                            aggregationViewTablePairs[viewName+":"+agreegationViewName].Add(baseClassName+":"+aggregationTableName);
                        }


                    }

                }
            }
            
        }

        /// <summary>
        /// Checks that the aggregation view joins the same shape of tables as the base view. Both
        /// views' join maps, keyed by "tableA,tableB", must have the same number of keys, and each
        /// base key must find a matching aggregation key whose condition list passes
        /// verifyJoinCondtion. Any exception makes the result false.
        /// </summary>
        public static bool checkJoinCondtion(string baseViewClassName,string aggregationViewClassName)
        {
            try
            {
                HashSet<string> aggregationTables= new HashSet<string>();
                // Class names are turned into table names because the join map is looked up by
                // table name.
                var baseViewName = CommonUtils.getTableNameFromClassName(baseViewClassName);
                var aggregationViewName = CommonUtils.getTableNameFromClassName(aggregationViewClassName);
                var baseViewjoinCondition = MetadataCollector.joinConditionsForViews[baseViewName];
                var agreegationViewJoinCondition=MetadataCollector.joinConditionsForViews[aggregationViewName];

                if(baseViewjoinCondition.Count != agreegationViewJoinCondition.Count){
                    return false;
                }
                foreach(var baseViewEntry in baseViewjoinCondition){
                    string baseViewJoinCondtion=baseViewEntry.Key;
                    // The key's first comma part is kept as tableNameRight and the second as
                    // tableNameLeft; the lambda below keeps the same naming.
                    string[] tableName = baseViewJoinCondtion.Split(",");
                    string tableNameRight=tableName[0];
                    string tableNameLeft=tableName[1];
                    List<string>aggregationViewNormalizedCondition = new List<string>();
                    List<string>aggregationViewJoinCondition = new List<string>();
                    // An aggregation key is a candidate when it equals the base key or passes the
                    // table-by-table checks below; a candidate key without a comma is also
                    // accepted.
                    List<string> eligibleColumnInAgggregateView= agreegationViewJoinCondition.Keys.ToList().Where(x=>{
                                                            //Also process the similar conditions containing strings which only have left and right tables
                                                            if(baseViewJoinCondtion.Equals(x))
                                                                return true;     
                                                            if(baseViewJoinCondtion.Split(',').Count()>1 && x.Split(',').Count()>1){
                                                                string baseViewTableRight=tableNameRight;
                                                                string baseViewTableLeft=tableNameLeft;
                                                                string viewTableLeft=x.Split(',')[0];
                                                                string viewTableRight=x.Split(',')[1];
                                                                List<string> baseViewTableNames = new List<string>(){baseViewTableLeft,baseViewTableRight};
                                                                List<string> viewTableNames =  new List<string>(){viewTableLeft,viewTableRight};

                                                                // Shared tables are dropped from both lists. For
                                                                // base "orders,customers" against candidate
                                                                // "orders_agg,customers", customers matches, leaving
                                                                // orders and orders_agg for the loop below.
                                                                if(baseViewTableLeft.Equals(viewTableRight)||baseViewTableLeft.Equals(viewTableLeft)){
                                                                    baseViewTableNames.Remove(baseViewTableLeft);
                                                                    var viewTableName=(baseViewTableLeft.Equals(viewTableRight)?viewTableRight:viewTableLeft);
                                                                    viewTableNames.Remove(viewTableName);
                                                                }
                                                            
                                                                if(baseViewTableRight.Equals(viewTableLeft)||baseViewTableRight.Equals(viewTableRight)){
                                                                    baseViewTableNames.Remove(baseViewTableRight);
                                                                     var viewTableName=(baseViewTableRight.Equals(viewTableLeft)?viewTableLeft:viewTableRight);
                                                                     viewTableNames.Remove(viewTableName);
                                                                }

                                                                // Each unmatched base table must be a base class
                                                                // whose aggregation set holds the class of the
                                                                // first, or else the last, remaining candidate
                                                                // table. That table is then removed so it cannot
                                                                // serve twice, and any failure rejects the key.
                                                                foreach(var hackedTableName in baseViewTableNames){
                                                                    string classNameOfHackedTable=CommonUtils.getClassNameFromTableName(hackedTableName,false);
                                                                    if(!aggregationTablesName.ContainsKey(classNameOfHackedTable)){
                                                                        return false;
                                                                    }
                                                                    else if(aggregationTablesName[classNameOfHackedTable].Contains(CommonUtils.getClassNameFromTableName(viewTableNames[0],false))){
                                                                        viewTableNames.Remove(viewTableNames[0]);
                                                                    }
                                                                    else if(aggregationTablesName[classNameOfHackedTable].Contains(CommonUtils.getClassNameFromTableName(viewTableNames[viewTableNames.Count-1],false))){
                                                                        viewTableNames.Remove(viewTableNames[viewTableNames.Count-1]);
                                                                    }
                                                                    else{
                                                                        return false;
                                                                    }
                                                                }
                                                            }
                                                            // Keys that are not both two-part, and two-part keys
                                                            // that pass every check above, are accepted.
                                                            return true;
                                                        }).ToList();
                    // With no candidate the views cannot match; when several exist, only the first
                    // one found is verified.
                    if(eligibleColumnInAgggregateView!=null && eligibleColumnInAgggregateView.Count()==0)
                        return false;
                    // The candidate key's first part is passed as the right table and its second
                    // part as the left, matching the parameter names of verifyJoinCondtion.
                    if(!verifyJoinCondtion(baseViewEntry.Value,agreegationViewJoinCondition[eligibleColumnInAgggregateView[0]],eligibleColumnInAgggregateView[0].Split(',')[0],eligibleColumnInAgggregateView[0].Split(',')[1],baseViewName,aggregationViewName))
                        return false;
                }
            }
            catch(Exception)
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// Rewrites each base join condition of the form "alias.column=alias.column" into
        /// aggregation-view terms and requires the rewritten text to appear verbatim in the
        /// aggregation view's list. Both lists must have the same length, and any exception is
        /// logged and gives false.
        /// </summary>
        public static bool verifyJoinCondtion(List<string>baseViewCondtions,List<string>aggregationViewCondition,string aggregationViewTableRight,string aggregationViewTableLeft,string baseViewName,string aggregationViewName){
            try{
                if(baseViewCondtions.Count != aggregationViewCondition.Count())
                    return false;
            
                string aggregationViewClassNameLeft = CommonUtils.getClassNameFromTableName(aggregationViewTableLeft,false);
                string aggregationViewClassNameRight = CommonUtils.getClassNameFromTableName(aggregationViewTableRight,false);

                foreach(var baseViewCondtion in baseViewCondtions){
                    // The text before '=' is named rightPart and the text after it leftPart; each
                    // is split on '.' into alias and column.
                    var splittingAtEqual = baseViewCondtion.Split('=');
                    var rightPart = splittingAtEqual[0];
                    var leftPart = splittingAtEqual[1];
                    var rightPartSplit = rightPart.Split('.');
                    var leftPartSplit = leftPart.Split('.');

                    string replacedJoinCondtion = baseViewCondtion;
                    // Count() on a string counts its characters, so any side longer than one
                    // character is processed.
                    if(leftPart.Count()>1){
                        // Resolves the alias through the base view's alias map, falling back to
                        // the alias text itself when the view or the alias is absent; spaces are
                        // then stripped.
                        string tableNameRightAlaised = MetadataCollector.tableNamesWithTheirAliasNames.ContainsKey(baseViewName)?MetadataCollector.tableNamesWithTheirAliasNames[baseViewName].ContainsKey(leftPartSplit[0])?MetadataCollector.tableNamesWithTheirAliasNames[baseViewName][leftPartSplit[0]]:leftPartSplit[0]:leftPartSplit[0];
                        tableNameRightAlaised=tableNameRightAlaised.Replace(" ","");
                        string rightClassName=CommonUtils.getClassNameFromTableName(tableNameRightAlaised,false);
                        // The column name drops anything after "::", so "o.customer_id::text"
                        // gives customer_id, while the "::text" suffix stays in the condition
                        // text.
                        string rightColumnName=leftPartSplit[1].Split(new string[]{"::"},StringSplitOptions.None)[0];

                        // A side is rewritten only when its table is a base class with
                        // aggregations, and only toward whichever candidate table is one of its
                        // aggregation classes, trying left first and then right; other sides stay
                        // as written.
                        if(aggregationTablesName.ContainsKey(rightClassName))
                        {
                            if(aggregationTablesName[rightClassName].Contains(aggregationViewClassNameLeft))
                            {
                                var dd =getAggreagationColumnNameFromBaseTableNameColumnNameForJoin(tableNameRightAlaised,aggregationViewTableLeft,rightColumnName);
                                if(dd.IsNullOrEmpty())
                                return false;
                                // Replaces "alias.column" with
                                // "aggregationTable.aggregationColumn"; e.g. "o.customer_id=c.id"
                                // becomes "orders_agg.cust_id=c.id" when the lookup returns
                                // "cust_id:Group".
                                replacedJoinCondtion= replacedJoinCondtion.Replace(leftPartSplit[0]+"."+rightColumnName,aggregationViewTableLeft+"."+dd.Split(':')[0]);

                            }
                            else if(aggregationTablesName[rightClassName].Contains(aggregationViewClassNameRight))
                            {
                                var dd =getAggreagationColumnNameFromBaseTableNameColumnNameForJoin(tableNameRightAlaised,aggregationViewTableRight,rightColumnName);
                                if(dd.IsNullOrEmpty())
                                return false;
                                replacedJoinCondtion= replacedJoinCondtion.Replace(leftPartSplit[0]+"."+rightColumnName,aggregationViewTableRight+"."+dd.Split(':')[0]);

                            }
                        }
                    }
                    // Applies the same rewrite to the text before '=', using the same alias map.
                    if(rightPart.Count()>1)
                    {
                        string tableNameLeftAlaised =MetadataCollector.tableNamesWithTheirAliasNames.ContainsKey(baseViewName)? MetadataCollector.tableNamesWithTheirAliasNames[baseViewName].ContainsKey(rightPartSplit[0])?MetadataCollector.tableNamesWithTheirAliasNames[baseViewName][rightPartSplit[0]]:rightPartSplit[0]:rightPartSplit[0];
                        tableNameLeftAlaised=tableNameLeftAlaised.Replace(" ","");
                        string leftClassName=CommonUtils.getClassNameFromTableName(tableNameLeftAlaised,false);
                        string leftColumnName=rightPartSplit[1].Split(new string[]{"::"},StringSplitOptions.None)[0];
                        if(aggregationTablesName.ContainsKey(leftClassName))
                        {
                            if(aggregationTablesName[leftClassName].Contains(aggregationViewClassNameLeft))
                            {
                                var dd =getAggreagationColumnNameFromBaseTableNameColumnNameForJoin(tableNameLeftAlaised,aggregationViewTableLeft,leftColumnName);
                                if(dd.IsNullOrEmpty())
                                return false;
                                replacedJoinCondtion= replacedJoinCondtion.Replace(rightPartSplit[0]+"."+leftColumnName,aggregationViewTableLeft+"."+dd.Split(':')[0]);

                            }
                            else if(aggregationTablesName[leftClassName].Contains(aggregationViewClassNameRight))
                            {
                                var dd =getAggreagationColumnNameFromBaseTableNameColumnNameForJoin(tableNameLeftAlaised,aggregationViewTableRight,leftColumnName);
                                if(dd.IsNullOrEmpty())
                                return false;
                                replacedJoinCondtion= replacedJoinCondtion.Replace(rightPartSplit[0]+"."+leftColumnName,aggregationViewTableRight+"."+dd.Split(':')[0]);

                            }
                        }
                    }
                    // The comparison is exact string equality, so spacing and the order of the two
                    // sides must match the aggregation view's stored condition.
                    if(!aggregationViewCondition.Contains(replacedJoinCondtion)){
                        return false;
                    }

                }
            }
            catch(Exception ex){
                Log.Info($"the exception is {ex}");
                return false;
            }
            return true;
        }


        /// <summary>
        /// Maps a base table column to the aggregation column used for joins and returns
        /// "actualColumnName:Kind". It returns null when the column cannot be matched, has no Group
        /// or Scope aggregation, or any step throws.
        /// </summary>
        public static string getAggreagationColumnNameFromBaseTableNameColumnNameForJoin(string baseTableName,string aggregationTableName,string baseTableColumnName){
            try{
            var baseClassType=CommonUtils.getTableClassTypeFromTableName(baseTableName);
            // Gathers every instance field name, public or not; names with angle brackets are cut
            // to the text between them, so an auto-property's backing field yields the property
            // name.
            var columns=baseClassType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Select(x=>{
                if(x.Name.Contains('<') && x.Name.Contains('>'))
                {
                    return (x.Name.Split('<')[1].Split('>')[0]);
                }
                return x.Name;
                }).ToList();

            // Matching ignores underscores and case, so "customer_id" matches "CustomerId"; zero
            // matches or several matches give null.
            var eligibleColumn = columns.Where(x=>x.Replace("_","").ToLower()==baseTableColumnName.Replace("_","").ToLower()).ToList();
            if(eligibleColumn.Count!=1)
                return null;
            var baseColumn = eligibleColumn[0];
            var aggregationClassName = CommonUtils.getClassNameFromTableName(aggregationTableName,false);
            var aggregationClassType = CommonUtils.getTableClassTypeFromTableName(aggregationTableName);
            // The map key is the base type's Name, a colon, and the aggregation class name, the
            // same form addBaseToAggregationTables splits.
            if(baseToAggregationColumnNamesWithGroupIds[baseClassType.Name+":"+aggregationClassName].ContainsKey(baseColumn)){
                List<string> temp= new List<string>();
                var required= baseToAggregationColumnNamesWithGroupIds[baseClassType.Name+":"+aggregationClassName][baseColumn];
                foreach(var entry in required.Keys){
                    // Keys are "aggregationColumn:Kind"; the first key whose Kind is Group or
                    // Scope, in the dictionary's order, is used.
                    if(allowedAggregtionForJoinConditon.Contains(entry.Split(':')[1])){
                        var columnName = LocalUtil.GetActualColumnName(aggregationClassName,entry.Split(':')[0]);
                        // The column part is translated by LocalUtil.GetActualColumnName before
                        // the kind is appended again; the callers in this class keep only the part
                        // before the colon.
                        return columnName+":"+entry.Split(':')[1];
                    }
                }
            }
            }
            catch(Exception e){}
            return null;
        }

        /// <summary>
        /// Aggregation kinds whose columns may replace base columns in join conditions;
        /// List.Contains compares them case-sensitively.
        /// </summary>
        public static List<string> allowedAggregtionForJoinConditon = new List<string>(){"Group","Scope"};

        /// <summary>
        /// Puts both maps into one dictionary under "AggregationColumnName" and "RowIntColumns",
        /// the entry names a cache reader must use, and stores it with CacheManager.Put under
        /// persistentCacheKey.
        /// </summary>
        public static void updatetPeristanceCache(){
                Dictionary<string,object> cacheDict = new Dictionary<string, object>();
                cacheDict["AggregationColumnName"] = baseToAggregationColumnNamesWithGroupIds;
                cacheDict["RowIntColumns"] = rowInt64EligibleColumns;
                CacheManager.Put(persistentCacheKey,cacheDict,true);
        }
    }
}
