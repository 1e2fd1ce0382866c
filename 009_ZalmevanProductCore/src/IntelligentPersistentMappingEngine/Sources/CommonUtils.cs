/*
 * Static helpers for the mapping engine: they turn query rules and filter maps into report rules,
 * turn report rules into NHibernate criteria and criteria back into Filter objects, and translate
 * between class names, table names, view aliases and field names. Most lookups read static
 * dictionaries on MetadataCollector, so their results depend on what those tables hold when
 * called. GetTableColumnNameFromViewWithTableName keeps its successful answers in a static
 * per-view cache. Row counts for views come from mutual recursion between
 * getRowCountFromPersistantModelName and getRowCountForView, which add up the counts of each
 * underlying table. Many methods catch exceptions and return null or an empty result instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.QueryBuilder;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources;

public class CommonUtils
{
    #region Method to convert QueryRule to Report Rule
    /// <summary>
    /// Flattens a tree of query rules into reportRules in input order, using the same list through
    /// every level of recursion. REPORT_RULE entries are read directly; any other type except
    /// CONDITION_GROUP is treated as a nested rule list. A CONDITION_GROUP at any depth returns
    /// false at once, but rules already appended stay in reportRules, so the caller is left with a
    /// partial list.
    /// </summary>
    public static bool convertQueryRuleToReportRule(List<QueryRule> queryRules, ref List<ReportRule> reportRules)
    {
        bool success = true;
        foreach (QueryRule queryRule in queryRules)
        {
            if (queryRule.type==QueryRule.RuleType.CONDITION_GROUP)
            {
                return false;
            }
            if (queryRule.type.Equals(QueryRule.RuleType.REPORT_RULE))
            {
                // The expression is serialized to JSON and read back as the target type, so it
                // works whatever runtime object the expression holds.
                ReportRule reportRule = (ReportRule)queryRule.expression.ToJsonString().DeserializeFromJsonUsingType(typeof(ReportRule));
                reportRules.Add(reportRule);
            }
            else
            {
                // The nested list is decoded the same way and recursed into with the shared list;
                // a false result stops the outer loop too.
                success = convertQueryRuleToReportRule((List<QueryRule>)queryRule.expression.ToJsonString().DeserializeFromJsonUsingType(typeof(List<QueryRule>)), ref reportRules);
                if (!success)
                {
                    return success;
                }
            }
        }
        return success;
    }
    #endregion
    #region Method to get View Queries
    /// <summary>
    /// An unknown view name yields a new empty dictionary rather than a missing-key exception.
    /// </summary>
    public static Dictionary<string, string> GetViewQuery(string viewName) {
        return MetadataCollector.viewQueryConditions.ContainsKey(viewName) ? MetadataCollector.viewQueryConditions[viewName] : new Dictionary<string, string>();
    }
    #endregion
    #region Method to convert Fitlers map to ReportRule
    /// <summary>
    /// Each filter entry maps a property name to a flat list whose first item is an operator code.
    /// Codes 11 and 41 take Value[1] as one value, stored as JSON. Other value operators read the
    /// list as (operator, value) pairs, giving one rule per pair. An unknown attribute gets id 0.
    /// Any exception is logged, and the rules built so far are returned.
    /// </summary>
    public static List<ReportRule> ConvertFitlersToReportRule(Dictionary<string, List<object>> filters, string className)
    {
        List<ReportRule> reportRules = new List<ReportRule>();
        try
        {
            int orValue = 11, andValue = 41;
            if (filters != null && filters.Count > 0)
            {
                foreach (KeyValuePair<string, List<object>> entry in filters)
                {
                    int condition = Convert.ToInt32(entry.Value[0]);
                    int id = AttributesCache.GetAttributeInfoByName(className, entry.Key)?.attributeId ?? 0;
                    if (!ReportHelper.NonValueOperators.Contains((ComparisonOperator)condition))
                    {

                        if (condition.Equals(orValue) || condition.Equals(andValue))
                        {
                            ReportRule reportRule = new ReportRule
                            {
                                propertyName = entry.Key,
                                id = id,
                                condition = condition
                            };
                            object value = entry.Value[1];
                            reportRule.value = value.ToJsonString();
                            reportRules.Add(reportRule);
                        }
                        else
                        {
                            // Pairs are read from index 0, so Value[0] is read again as the first
                            // rule's operator. For [a, 5, b, 10] this builds two rules, (a, "5")
                            // and (b, "10"). An odd-length list makes Value[i + 1] throw, and the
                            // catch below logs it.
                            for (int i = 0; i < entry.Value.Count; i += 2)
                            {
                                ReportRule reportRule = new ReportRule
                                {
                                    propertyName = entry.Key,
                                    id = id,
                                    condition = Convert.ToInt32(entry.Value[i])
                                };
                                // Only values whose text is "true" or "false", in any case, are
                                // JSON-serialized; every other value keeps its plain ToString
                                // text.
                                if (entry.Value[i + 1].ToString().Equals("true", StringComparison.OrdinalIgnoreCase) || entry.Value[i + 1].ToString().Equals("false", StringComparison.OrdinalIgnoreCase))
                                    reportRule.value = entry.Value[i + 1].ToJsonString();
                                else
                                    reportRule.value = entry.Value[i + 1].ToString();
                                reportRules.Add(reportRule);
                            }

                        }
                    }
                    else
                    {
                        // Operators in NonValueOperators get a rule with no value, and anything in
                        // the list after Value[0] is ignored.
                        reportRules.Add(new ReportRule()
                        {
                            id = id,
                            condition = condition,
                            propertyName = entry.Key
                        });
                    }
                }

            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
        return reportRules;
    }
    #endregion

    #region Method to convert ReportRule to ICriterion
    /// <summary>
    /// Builds a Conjunction through CustomFilterHelper, then reads Junction's non-public "criteria"
    /// field by reflection to get the separate criteria rather than the combined junction. The list
    /// returned is the conjunction's own list object, cast but not copied. Any failure gives an
    /// empty list.
    /// </summary>
    public static List<NHibernate.Criterion.ICriterion> convertReportRuleToICriterion(List<ReportRule> reportRules, Type sourceType)
    {
        try
        {
            NHibernate.Criterion.Conjunction conjunction = new NHibernate.Criterion.Conjunction();
            CustomFilterHelper.SetCustomFilterCriteria(reportRules, PropertyDescriptorCollectionCache.Get(sourceType), conjunction, sourceType, null, true);
            var list = typeof(NHibernate.Criterion.Junction).GetField("criteria", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.FlattenHierarchy | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetField).GetValue(conjunction);
            if (list != null)
            {
                return (List<NHibernate.Criterion.ICriterion>)list;
            }
        }
        catch (Exception) { }
        return new List<NHibernate.Criterion.ICriterion>();
    }
    #endregion

    #region Methods to Convert fieldNames and ColumnNames
    /// <summary>
    /// Cache keyed by view class FullName, then by attribute name, holding results in the form
    /// "TableClassFullName:fieldName". Only successful resolutions are stored, so failed lookups
    /// are repeated on every call.
    /// </summary>
    static Dictionary<string, Dictionary<string, string>> columnsNameWithTableNameForViewColumnName = new Dictionary<string, Dictionary<string, string>>();
    /// <summary>
    /// Field names that contain '&lt;' and '&gt;' are cut to the text between the first pair.
    /// Matching ignores underscores and case, so column "first_name" matches field "FirstName". The
    /// method returns null when no field matches, when more than one matches, or on any exception.
    /// </summary>
    public static string getFieldNameFromColumnName(string columnName, Type classType)
    {
        try
        {
            List<string> fieldNames = classType.GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Select(x =>
            {
                if (x.Name.Contains('<') && x.Name.Contains('>'))
                {
                    return x.Name.Split('<')[1].Split('>')[0];
                }
                return x.Name;
            }).ToList();
            List<string> fields = fieldNames.Where(x => x.Replace("_", "").ToLower() == columnName.Replace("_", "").ToLower()).ToList();
            if (fields?.Count == 1)
            {
                return fields[0];
            }
        }
        catch (Exception) { }
        return null;
    }
    /// <summary>
    /// Resolves a view attribute to the underlying table field. It finds the lowercased view table
    /// name, maps the attribute to its view column with LocalUtil, and reads [sourceAlias,
    /// realColumn] from the view's alias map. It then resolves the alias to a table and its class,
    /// and matches realColumn against that class's fields as getFieldNameFromColumnName does. A
    /// view missing from the alias map throws KeyNotFoundException, which the catch turns into
    /// null.
    /// </summary>
    public static string GetTableColumnNameFromViewWithTableName(Type baseViewClassType, string attributeName)
    {
        try
        {
            string className = baseViewClassType.FullName;
            if (!columnsNameWithTableNameForViewColumnName.ContainsKey(className))
                columnsNameWithTableNameForViewColumnName[className] = new Dictionary<string, string>();
            if (columnsNameWithTableNameForViewColumnName[className].ContainsKey(attributeName))
            {
                return columnsNameWithTableNameForViewColumnName[className][attributeName];
            }
            string viewTableAliasName = PersistentManager.NHibernatePersistentManager.GetTableName(baseViewClassType).ToLower();
            var viewsAliasColumnNamesWithTableNameAndRealColumnName = MetadataCollector.viewsAliasColumnNamesWithTableNameAndRealColumnName[viewTableAliasName];
            string attributeNameInViewColumn = LocalUtil.GetActualColumnName(baseViewClassType.FullName, attributeName);
            if (viewsAliasColumnNamesWithTableNameAndRealColumnName.ContainsKey(attributeNameInViewColumn))
            {
                List<string> values = viewsAliasColumnNamesWithTableNameAndRealColumnName[attributeNameInViewColumn];
                string sourceAliasName = values[0];
                string columnName1 = values[1];
                // The alias is translated here and then again by getTableNameFromAliasName, so an
                // alias that maps to another alias is resolved two levels deep.
                if (MetadataCollector.tableNamesWithTheirAliasNames.ContainsKey(viewTableAliasName) && MetadataCollector.tableNamesWithTheirAliasNames[viewTableAliasName].ContainsKey(sourceAliasName))
                    sourceAliasName = MetadataCollector.tableNamesWithTheirAliasNames[viewTableAliasName][sourceAliasName];
                sourceAliasName = getTableNameFromAliasName(sourceAliasName, viewTableAliasName);
                Type tableType = getTableClassTypeFromTableName(sourceAliasName);
                List<string> fieldNames = tableType.GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Select(x =>
                {
                    if (x.Name.Contains('<') && x.Name.Contains('>'))
                    {
                        return x.Name.Split('<')[1].Split('>')[0];
                    }
                    return x.Name;
                }).ToList();
                List<string> fields = fieldNames.Where(x => x.Replace("_", "").ToLower() == columnName1.Replace("_", "").ToLower()).ToList();
                // An ambiguous or absent match falls through to null and is not cached.
                if (fields.Count() == 1)
                {
                    columnName1 = fields[0].ToString();
                    columnName1 = tableType.FullName + ":" + columnName1;
                    columnsNameWithTableNameForViewColumnName[className][attributeName] = columnName1;
                    return columnName1;
                }
            }
        }
        catch (Exception) { }
        return null;
    }
    #endregion
    #region Method to get table name from class name
    /// <summary>
    /// Returns null for a class name with no mapped table.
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
    #endregion
    #region Method to check if column type supports min/max Integer Operations
    /// <summary>
    /// Returns true for any non-null type outside the listed numeric types, including decimal,
    /// string and DateTime; float and double count as numeric here. A null type returns false.
    /// </summary>
    public static bool checkNotIntergerType(Type type)
    {
        if (type == null)
            return false;
        return type != typeof(int) && type != typeof(long) && type != typeof(short) && type != typeof(byte) && type != typeof(sbyte) && type != typeof(uint) && type != typeof(ulong) && type != typeof(ushort) && type != typeof(float) && type != typeof(double);
    }
    #endregion
    #region Method to get Projection from project type
    /// <summary>
    /// "select", "", "Group", "max", "sum", "avg" and "min" are compared case-sensitively, while
    /// "count" and "countdistinct" ignore case. A supplied projection replaces the property name
    /// for grouping and for max, sum, avg and min, but it is ignored by select, count and
    /// countdistinct. An unmatched type is logged and returns null, and a null projectionType
    /// throws.
    /// </summary>
    public static NHibernate.Criterion.IProjection GetProjection(string projectionType, String property, NHibernate.Criterion.IProjection projection = null)
    {
        if (projectionType.Equals("select"))
        {
            return NHibernate.Criterion.Projections.Property(property);

        }
        else if (projectionType.Equals("") || projectionType.Equals("Group"))
        {
            if (projection == null)
                return NHibernate.Criterion.Projections.GroupProperty(property);
            else
                return NHibernate.Criterion.Projections.GroupProperty(projection);
        }
        if (projectionType.Equals("max"))
        {
            return projection == null ? NHibernate.Criterion.Projections.Max(property) : NHibernate.Criterion.Projections.Max(projection);
        }
        else if (projectionType.Equals("sum"))
        {
            return projection == null ? NHibernate.Criterion.Projections.Sum(property) : NHibernate.Criterion.Projections.Sum(projection);
        }
        else if (projectionType.Equals("avg"))
        {
            return projection == null ? NHibernate.Criterion.Projections.Avg(property) : NHibernate.Criterion.Projections.Avg(projection);
        }
        else if (projectionType.Equals("min"))
        {
            return projection == null ? NHibernate.Criterion.Projections.Min(property) : NHibernate.Criterion.Projections.Min(projection);
        }
        else if (projectionType.ToLower().Equals("countdistinct"))
        {
            return NHibernate.Criterion.Projections.CountDistinct(property);
        }
        else if (projectionType.ToLower().Equals("count"))
        {
            return NHibernate.Criterion.Projections.Count(property);
        }
        else
        {
            Log.Error("No projection type is handled for '" + projectionType + "'");
        }
        return null;
    }
    #endregion
    #region Method to get Tables used in View
    /// <summary>
    /// Returns the stored set itself, so changing it changes the metadata. An unknown view gives
    /// null, unlike getViewsUsingTableFromClassName, which gives an empty set.
    /// </summary>
    public static HashSet<string> getTablesUsedInView(string viewClassName)
    {
        try
        {
            return MetadataCollector.viewNameToTablesName[viewClassName];
        }
        catch (Exception) { }
        return null;
    }
    #endregion
    #region Method to get views using this table
    public static HashSet<string> getViewsUsingTableFromClassName(string tableClassName)
    {
        try
        {
            return MetadataCollector.tableNameToViewsName[tableClassName];
        }
        catch (Exception) { }
        return new HashSet<string>();
    }
    #endregion
    #region Method to get RowCounts From PersistantModelName

    /// <summary>
    /// Views are counted as the sum of their tables' counts; plain tables use the statistics stored
    /// under their lowercased table name.
    /// </summary>
    public static long getRowCountFromPersistantModelName(Type persistentClassType)
    {
        if (DBService.checkIsView(persistentClassType))
        {
            return getRowCountForView(persistentClassType);
        }
        else
        {
            string tableName = PersistentManager.NHibernatePersistentManager.GetTableName(persistentClassType)?.ToLower();
            return MetadataCollector.getTableStatistics(tableName);
        }
    }
    public static long getRowCountForView(Type viewClassType)
    {
        long count = 0;
        HashSet<string> tables = getTablesUsedInView(viewClassType.FullName);
        if (tables != null)
        {
            foreach (string tableName in tables)
            {
                // If a table in a view is itself a view, this recurses back through
                // getRowCountForView, so nested views are expanded down to base tables.
                count += getRowCountFromPersistantModelName(ReportConfigCache.GetPersistentModelType(tableName, true));
            }
        }

        return count;
    }
    #endregion
    #region  Method to get TableName From Alias Name
    /// <summary>
    /// Falls back to the alias itself when the view has no mapping for it, so the result is never
    /// null for a non-null alias.
    /// </summary>
    public static string getTableNameFromAliasName(string tableAliasName, string viewName)
    {
        if (MetadataCollector.tableNamesWithTheirAliasNames.ContainsKey(viewName) && MetadataCollector.tableNamesWithTheirAliasNames[viewName].ContainsKey(tableAliasName))
            return MetadataCollector.tableNamesWithTheirAliasNames[viewName][tableAliasName];

        return tableAliasName;
    }
    #endregion
    #region Method to get ClassName from TableName
    public static string getClassNameFromTableName(string tableName)
    {
        return getTableClassTypeFromTableName(tableName)?.Name;
    }
    #endregion
    #region Method to get Class From Tablename
    /// <summary>
    /// Returns null for an unknown table name.
    /// </summary>
    public static Type getTableClassTypeFromTableName(string tableName)
    {
        Type type = MetadataCollector.tableNameToClassType.ContainsKey(tableName) ? MetadataCollector.tableNameToClassType[tableName] : null;

        return type;
    }
    #endregion

    #region Method to get table class type from class name
    public static Type getTableClassTypeFromClassName(string className)
    {
        // Two-step lookup from class name to table name to class type; it returns null if either
        // step has no entry.
        Type type = MetadataCollector.classNameToTableName.ContainsKey(className) ? MetadataCollector.tableNameToClassType.ContainsKey(MetadataCollector.classNameToTableName[className]) ? MetadataCollector.tableNameToClassType[MetadataCollector.classNameToTableName[className]] : null : null;
        return type;
    }
    #endregion
    #region Method to check if it is a view
    /// <summary>
    /// A class counts as a view when its mapped table name is a key in TablesUsedInViews; unmapped
    /// classes are not views.
    /// </summary>
    public static bool checkIsView(string className)
    {
        var tablename = getTableNameFromClassName(className);
        bool isView = tablename != null ? MetadataCollector.TablesUsedInViews.ContainsKey(tablename) : false;

        return isView;
    }
    #endregion
    #region Method to check if it is a viable to be date
    /// <summary>
    /// True only when the string parses as a date whose time is exactly midnight or exactly
    /// 23:59:59. A date with no time part parses to midnight and passes, while 12:30 fails, and so
    /// does 23:59:59.5 because the comparison is exact.
    /// </summary>
    public static bool checkIsDateElgible(string dateString)
    {
        try
        {
            if (DateTime.TryParse(dateString, out var date)) {
                if (date.TimeOfDay == TimeSpan.Zero || date.TimeOfDay == new TimeSpan(23, 59, 59)) {
                    return true;
                }
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
        return false;
    }
    #endregion
    #region Methods to Convert Criterion to Fitler
    /// <summary>
    /// Converts each criterion through an ICriteriaTransFormer built on an
    /// EmptyAbstractSourceMapper for sourceType, keeping the input order. Criteria that are already
    /// Filter objects are added as they are; the rest are sent to the function registered for their
    /// runtime type's simple name.
    /// </summary>
    public static List<Filter> convertICriterionToFilter(List<NHibernate.Criterion.ICriterion> criterions, Type sourceType)
    {
        EmptyAbstractSourceMapper mapper = new EmptyAbstractSourceMapper(sourceType);
        ICriteriaTransFormer iCriteriaTransFormer = new ICriteriaTransFormer(mapper);
        CriterionInput criterionInput = new CriterionInput();
        List<Filter> criterionFilters = new();
        // The transformer's filters field and the returned list are the same object.
        iCriteriaTransFormer.filters = criterionFilters;
        criterionInput.criteriaTransformer = iCriteriaTransFormer;
        foreach (var criterion in criterions)
        {
            criterionInput.criterion = criterion;
            if (criterion.GetType() != typeof(Filter))
            {
                // A criterion type with no registered function throws KeyNotFoundException, and
                // this method does not catch it.
                CriterionOutput criterionOutput = RegisterCriteironTransformerFunctions.criterionTransformerFunciton[criterion.GetType().Name].Invoke(criterionInput);
                criterionFilters.Add(ICriteriaTransFormer.getFitlerFromCriterionOutput(criterionOutput));
            }
            else
            {
                criterionFilters.Add((Filter)criterion);
            }
        }
        return criterionFilters;
    }
    #endregion

}
