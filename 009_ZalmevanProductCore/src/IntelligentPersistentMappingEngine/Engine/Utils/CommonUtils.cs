/*
 * Static helpers that translate between persistent class names, table names, view columns and
 * their source tables, mostly by reading MetadataCollector's static dictionaries, plus a resolver
 * that matches column names to reflected field names. GetTableColumnNameFromViewWithTableName
 * chains several of these (view class to table, view column to source table and column, alias to
 * table, table to Type, then field match) and caches each unique hit. Other helpers build
 * NHibernate projections from a type string, test numeric types and day-boundary times, and
 * flatten query rule trees into report rules. Missing metadata usually yields null or an empty
 * collection instead of an exception.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.AutomatedDataCollection;

using Zalmevan.ProductCore.Essentials.QueryBuilder;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using NHibernate.Criterion;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Data;
using Zalmevan.Common.Utils;

using System.Reflection;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Engine.Utils
{
    public class CommonUtils
    {
        /// <summary>
        /// Keyed by view class name, then by the attribute name as passed in, holding resolved
        /// "TypeName:field" strings; only successful resolutions are stored, so failed lookups are
        /// recomputed on every call.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> columnsNameWithTableNameForViewColumnName = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Returns the single field of classType whose name equals columnName once underscores and
        /// case are ignored, or null when there is no match, more than one match, or any exception
        /// such as a null argument. Private fields declared in base classes are not part of what
        /// GetFields returns here.
        /// </summary>
        public static string getFieldNameFromColumnName(string columnName, Type classType)
        {
            try {
                var propertyListans = classType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Select(x =>
                {
                    // Auto-property backing fields carry the property name between angle brackets,
                    // so "<OrderDate>k__BackingField" becomes "OrderDate" and is matched like a
                    // plain field.
                    if (x.Name.Contains('<') && x.Name.Contains('>'))
                    {
                        return x.Name.Split('<')[1].Split('>')[0];
                    }
                    else
                        return x.Name;
                }).ToList();
                // Column "order_date" matches field "OrderDate" because both reduce to
                // "orderdate"; two fields that reduce to the same key make the match ambiguous and
                // give null.
                var filteredList = propertyListans.Where(x => x.Replace("_", "").ToLower() == columnName.Replace("_", "").ToLower()).ToList();
                if (filteredList?.Count() == 1)
                    return filteredList[0];
            }
            catch (Exception) { }
            return null;
        }
        /// <summary>
        /// Resolves a view attribute to the table class and field it reads from, as
        /// "TypeName:field", or null when any step fails. The attribute is first translated by
        /// LocalUtil.GetActualColumnName, then looked up in the view's column map, whose entries
        /// hold the source table or alias at index 0 and the real column at index 1.
        /// </summary>
        public static string GetTableColumnNameFromViewWithTableName(string baseViewClassName, string attributeName)
        {
            try
            {
                // The inner cache dictionary is created up front so the cache write further down
                // needs no existence check.
                if (!columnsNameWithTableNameForViewColumnName.ContainsKey(baseViewClassName))
                    columnsNameWithTableNameForViewColumnName[baseViewClassName] = new Dictionary<string, string>();
                if (columnsNameWithTableNameForViewColumnName[baseViewClassName].ContainsKey(attributeName))
                    return columnsNameWithTableNameForViewColumnName[baseViewClassName][attributeName];
                string baseViewTableName =  CommonUtils.getTableNameFromClassName(baseViewClassName);
                
                // Indexing throws when the view's table has no entry or its name is null; the
                // catch below turns that into a null result.
                Dictionary<string , List<string>> map = MetadataCollector.viewsAliasColumnNamesWithTableNameAndRealColumnName[baseViewTableName];
                string virCualAttributeName = LocalUtil.GetActualColumnName(baseViewClassName, attributeName);
                if (map.ContainsKey(virCualAttributeName))
                {
                    string columnName = "";
                    var valueList = map[virCualAttributeName];
                    string table = valueList[0];
                    string attribute = valueList[1];
                    // A table alias used in the view is translated through the view's alias map;
                    // the call below applies the same map to the result once more and leaves names
                    // without an entry unchanged.
                    if (MetadataCollector.tableNamesWithTheirAliasNames.ContainsKey(baseViewTableName))
                    {
                        if (MetadataCollector.tableNamesWithTheirAliasNames[baseViewTableName].ContainsKey(table))
                            table = MetadataCollector.tableNamesWithTheirAliasNames[baseViewTableName][table];
                    }
                    table = getTableNameFromAliasName(table, baseViewTableName);
                    string className = getClassNameFromTableName(table);
                    // A class name missing from the metadata gives a null type, so GetFields
                    // throws and the method ends with null.
                    Type baseType = CommonUtils.getTableClassTypeFromClassName(className);
                    var propertyListans = baseType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Select(x =>
                    {
                        if (x.Name.Contains('<') && x.Name.Contains('>'))
                        {
                            return x.Name.Split('<')[1].Split('>')[0];
                        }
                        else
                            return x.Name;
                    }).ToList(); 
                    // Same underscore- and case-insensitive match as getFieldNameFromColumnName,
                    // here against the source column, e.g. "total_amount" matching "TotalAmount".
                    var filteredList = propertyListans.Where(x => x.Replace("_", "").ToLower() == attribute.Replace("_", "").ToLower()).ToList();
                    if (filteredList.Count() == 1)
                    {
                        attribute = filteredList[0].ToString();
                        // Uses the Type's short Name, e.g. "Invoice:TotalAmount", and is cached
                        // under the attribute name originally passed in, not the translated one.
                        columnName =  baseType.Name + ":" + attribute;
                        columnsNameWithTableNameForViewColumnName[baseViewClassName][attributeName] = columnName;
                        return columnName;
                    }
                }
            }
            catch (Exception) { }
            return null;
        }
        /// <summary>
        /// Unknown class names give null; a null className makes ContainsKey throw, which is caught
        /// and also gives null.
        /// </summary>
        public static string getTableNameFromClassName(string className)
        {
            try
            {
                    if (MetadataCollector.classNameToTableName.ContainsKey(className))
                        return MetadataCollector.classNameToTableName[className];
            }
            catch (Exception) { }
            return null;
        }
        /// <summary>
        /// False for null and for the listed primitive numeric types, float and double included;
        /// any other type, such as decimal, a nullable int or string, gives true.
        /// </summary>
        public static bool checkNotIntergerType(Type type)
        {
            if (type == null)
                return false;
            return !(type == typeof(int) || type == typeof(long) ||
    type == typeof(short) || type == typeof(byte) || type == typeof(sbyte) || type == typeof(uint) ||
    type == typeof(ulong) || type == typeof(ushort) || type == typeof(float) || type == typeof(double));

        }
        /// <summary>
        /// Maps a type string to a projection over the property name, or over the given projection
        /// for grouping and the max, sum, avg and min aggregates. "select", "Group", an empty
        /// string and the aggregate names are compared case-sensitively, so "Sum" is logged and
        /// yields null, while the two count types ignore case. select and both counts always use
        /// the property; a null projectionType throws.
        /// </summary>
        public static IProjection GetProjection(string projectionType, string property, IProjection projection = null)
        {
            if (projectionType.Equals("select"))
                return Projections.Property(property);
            else if (projectionType.Equals("") || projectionType.Equals("Group"))
            {
                if (projection == null)
                    return Projections.GroupProperty(property);
                return Projections.GroupProperty(projection);
            }
            else if (projectionType.Equals("max"))
                return projection == null ? Projections.Max(property) : Projections.Max(projection);
            else if (projectionType.Equals("sum"))
                return projection == null ? Projections.Sum(property) : Projections.Sum(projection);
            else if (projectionType.Equals("avg"))
                return projection == null ? Projections.Avg(property) : Projections.Avg(projection);
            else if (projectionType.Equals("min"))
                return projection == null ? Projections.Min(property) : Projections.Min(projection);
            else if (projectionType.ToLower().Equals("countdistinct"))
                return Projections.CountDistinct(property);
            else if (projectionType.ToLower().Equals("count"))
                return Projections.Count(property);
            else
            {
                Log.Error("No projection type is handled for '" + projectionType + "'");
                return null;
            }
        }
        /// <summary>
        /// A missing view name throws KeyNotFoundException, which is caught, so callers get null
        /// rather than an empty set.
        /// </summary>
        public static HashSet<string> getTablesUsedInView(string viewClassName)
        {
            try
            {
               return MetadataCollector.viewNameToTablesName[viewClassName];
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// An unknown name returns null here as well; a found set is the metadata's own instance.
        /// </summary>
        public static HashSet<string> getViewsUsingTableFromClassName(string tableClassName)
        {
            try
            {
                return MetadataCollector.tableNameToViewsName[tableClassName];
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Walks view, then source class, then view attribute to the source attribute name; each
        /// level is checked first, so any missing key returns null without throwing.
        /// </summary>
        public static string GetSourceAttributeNameOfViewAttribute(string viewname, string sourceClassName, string viewAttributeName)
        {
            var attributeMap = MetadataCollector.viewToSourceAllPrimaryAttributesMap;
            if (attributeMap.ContainsKey(viewname) && attributeMap[viewname].ContainsKey(sourceClassName) && attributeMap[viewname][sourceClassName].ContainsKey(viewAttributeName))
                return attributeMap[viewname][sourceClassName][viewAttributeName];
            return null;
        }
        /// <summary>
        /// The reverse direction through a separate map: view, persistent class and persistent
        /// attribute lead to the linked view attribute, or null.
        /// </summary>
        public static string GetViewAttributeNameOfAttribute(string viewFullName, string persistentFullname, string persistentAttributeName)
        {
            var attributeMap = MetadataCollector.persistentViewLinkedColumn;
            if (attributeMap.ContainsKey(viewFullName) && attributeMap[viewFullName].ContainsKey(persistentFullname) && attributeMap[viewFullName][persistentFullname].ContainsKey(persistentAttributeName))
                return attributeMap[viewFullName][persistentFullname][persistentAttributeName];
            return null;
        }
        /// <summary>
        /// A missing view yields a fresh empty dictionary so callers can iterate without a null
        /// check; a found entry is MetadataCollector's own dictionary, so changing it changes the
        /// metadata.
        /// </summary>
        public static Dictionary<string, Dictionary<string, Dictionary<string, string>>> GetMappedViewConditions(string viewName)
        {
            if (MetadataCollector.ViewMappedSourceAttributeCombinations.ContainsKey(viewName))
                return MetadataCollector.ViewMappedSourceAttributeCombinations[viewName];
            return new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
        }
        /// <summary>
        /// Returns the whole attribute map for one view and source class, or a fresh empty
        /// dictionary when either key is missing.
        /// </summary>
        public static Dictionary<string, string> GetMappingAttribute(string viewName, string sourceClassName)
        {
            var attributeMap = MetadataCollector.viewToSourceAllPrimaryAttributesMap;
            if (attributeMap.ContainsKey(viewName) && attributeMap[viewName].ContainsKey(sourceClassName))
                return attributeMap[viewName][sourceClassName];
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Falls back to the given name when the view or alias has no entry, so a real table name
        /// passes through unchanged.
        /// </summary>
        public static string getTableNameFromAliasName(string tableAliasName, string viewName)
        {
            if (MetadataCollector.tableNamesWithTheirAliasNames.ContainsKey(viewName))
            {
                if (MetadataCollector.tableNamesWithTheirAliasNames[viewName].ContainsKey(tableAliasName))
                    return MetadataCollector.tableNamesWithTheirAliasNames[viewName][tableAliasName];
            }
            return tableAliasName;
        }
        /// <summary>
        /// isFullName selects the namespace-qualified or the short type name; null when the table
        /// has no resolvable class.
        /// </summary>
        public static string getClassNameFromTableName(string tableName, bool isFullName = false)
        {
            if (isFullName)
                return getTableClassTypeFromTableName(tableName)?.FullName;
            else
                return getTableClassTypeFromTableName(tableName)?.Name;
        }
        /// <summary>
        /// A null or empty class name from the persistence manager gives null; otherwise the type
        /// is resolved by full name through ReportConfigCache.
        /// </summary>
        public static Type getTableClassTypeFromTableName(string tableName)
        {
                string persistentName = PersistentManager.NHibernatePersistentManager.GetClassForTableName(tableName);
                if (!persistentName.IsNullOrEmpty())
                      return ReportConfigCache.GetPersistentModelTypeForFullName(persistentName);

              
            return null;
        }
        public static Type getTableClassTypeFromClassName(string className)
        {

           
            // Two lookups, class name to table name and then table name to Type; null when either
            // key is missing, while a null className throws from ContainsKey.
            Type tableClassType = MetadataCollector.classNameToTableName.ContainsKey(className) ? MetadataCollector.tableNameToClassType.ContainsKey(MetadataCollector.classNameToTableName[className]) ?MetadataCollector.tableNameToClassType[MetadataCollector.classNameToTableName[className]] : null :null;
              
            
            return tableClassType;
        }

        public static bool checkIsView(string className)
        {
            string tableName = getTableNameFromClassName(className);
            // True only when the class resolves to a table name that is a key in
            // TablesUsedInViews; unknown classes give false.
            bool result = tableName != null ? MetadataCollector.TablesUsedInViews.ContainsKey(tableName) : false;
            return result;
        }
        public static string GetViewConditionQuery(string viewName)
        {
            if (MetadataCollector.viewQuery.ContainsKey(viewName))
                return MetadataCollector.viewQuery[viewName];
            // string.Empty rather than null when no query is stored for the view.
            return string.Empty;
        }
        public static Dictionary<string, HashSet<string>> GetViewNotNullProperties(string viewName)
        {
            if (MetadataCollector.viewNotNullAttributes.ContainsKey(viewName))
                return MetadataCollector.viewNotNullAttributes[viewName];
            return new Dictionary<string, HashSet<string>>();
        }
        /// <summary>
        /// True only when the string parses under the current culture to a time of exactly 00:00:00
        /// or 23:59:59: a date-only string parses to midnight and passes, while 23:59:59.5 fails
        /// because the fraction makes TimeOfDay unequal. Unparsable or null input gives false.
        /// </summary>
        public static bool checkIsDateElgible(string dateString)
        {
            try
            {
                DateTime date;
                if (DateTime.TryParse(dateString, out date))
                {
                    if (date.TimeOfDay == TimeSpan.Zero || date.TimeOfDay == new TimeSpan(23, 59, 59))
                        return true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }
        /// <summary>
        /// Flattens a rule tree depth-first into reportRules through a JSON round trip of each
        /// expression: RULE entries become one ReportRule, and any other non-GROUP entry is read as
        /// a nested rule list and recursed into. A GROUP anywhere returns false at once and keeps
        /// rules already appended, e.g. [RULE a, nested[RULE b], RULE c] gives [a, b, c] and true,
        /// while [RULE a, GROUP] gives [a] and false; an empty list gives true.
        /// </summary>
        public static bool convertQueryRuleToReportRule(List<QueryRule> queryRules,ref List<ReportRule> reportRules)
        {
            bool orgin = true;
            foreach (QueryRule rule in queryRules)
            {
                if (rule.type == QueryRule.RuleType.GROUP)
                    return false;
                else
                {
                    if (rule.type == QueryRule.RuleType.RULE)
                    {
                        var reportRule = (ReportRule)StringExtensions.DeserializeFromJsonUsingType(GenericExtension.ToJsonString<object>(rule.expression, false), typeof(ReportRule), true, false);
                        reportRules.Add(reportRule);
                    }
                    else
                    {
                        orgin =  convertQueryRuleToReportRule((List<QueryRule>)StringExtensions.DeserializeFromJsonUsingType(GenericExtension.ToJsonString<object>(rule.expression, false), typeof(List<QueryRule>), true, false),ref reportRules);
                        // A false from a nested list also stops this loop, so later siblings are
                        // not converted.
                        if (!orgin)
                            return orgin;
                    }
                }
            }
            return orgin;
        }

        /// <summary>
        /// IsSubclassOf follows only the class chain, so an interface parentType gives false unless
        /// the types are equal; a null childType throws.
        /// </summary>
        public static bool checkIsSameOrInheritedType(Type parentType,Type childType)
        {
            if (childType.Equals(parentType) || childType.IsSubclassOf(parentType))
                return true;
            return false;
        }
    }
}
