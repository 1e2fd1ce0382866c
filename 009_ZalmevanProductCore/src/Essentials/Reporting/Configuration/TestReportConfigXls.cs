/*
 * Checks the report, attribute, enum and default-filter configuration held in in-memory caches
 * against the persistent model types and against each other, recording every finding instead of
 * stopping at the first one. StartTest drives the suites. Each check writes Info or Error lines
 * into CustomLog's static map keyed by case name, and PrintAllLog flushes that map to the main log
 * at the end. CheckinterLink also has a migration mode that rewrites unknown attribute ids and
 * returns the rebuilt links. LoadReportGroupDetails separately walks report-group tab
 * configuration and returns maps of where reports and views appear.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Mapping;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.MigrationHandler;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Newtonsoft.Json.Linq;
using NHibernate.Cfg;
using System;
using System.Collections;
using System.Data;
using Environment = System.Environment;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration

{
    /// <summary>
    /// Every member is static. The state the class holds itself is the logger field and CustomLog's
    /// map; everything else is read from the shared configuration caches each time a check runs.
    /// </summary>
    public class TestReportConfigXls
    {
        public static CustomLogger logger = null;
        /// <summary>
        /// Runs once, before the first use of any static member, so the log path is built from
        /// ProductFolder.logRoot as it is at that moment.
        /// </summary>
        static TestReportConfigXls()
        {
            logger = new CustomLogger("Xls-Testing", $@"{ProductFolder.logRoot}\webapp\XlsTesting.txt", 5, "10MB");
        }
        /// <summary>
        /// Chooses suites by case name. The default empty name runs the four suites in the order
        /// below, and "detailedView" runs only CheckDetailedViewConfig. Any other name runs no
        /// check. PrintAllLog is called in every case, and no method here clears CustomLog, so
        /// findings gathered by earlier calls in the same process are printed again.
        /// </summary>
        public static void StartTest(string testCaseName = "")
        {
            if (testCaseName.IsNullOrEmpty())
            {
                ReportRelatedCases();
                AttributeRelatedCases();
                EnumValueMisMatchCases();
                CheckDeafaultFilter();
            }
            else if (testCaseName == "detailedView")
            {
                CheckDetailedViewConfig();
            }
            CustomLog.PrintAllLog();

        }
        /// <summary>
        /// Goes through every board whose key is listed in lhsBoards and hands its items to
        /// startReportTest with one shared id set, so a report placed on several boards is checked
        /// only once. A failure while iterating the boards is logged, and the method still returns
        /// true, as the other suites do.
        /// </summary>
        public static bool ReportRelatedCases(string testCaseName = "")
        {
            try
            {
                // boardItems maps a board key to that board's list of items; only the lhsBoards
                // subset is tested below.
                var boards = ReportBoard.ReportBoard.boardItems;
                int countOfReports = 0;
                bool muststop = false;
                // Shared across all boards. An id enters the set only after its report was found
                // in the cache, and its final size is the total logged under "General".
                HashSet<int> reportIds = new HashSet<int>();
                foreach (var board in boards)
                {
                    if (ReportBoard.ReportBoard.lhsBoards.Contains(board.Key))
                    {
                        startReportTest(board.Value, boards, reportIds);
                    }
                }
                CustomLog.Info("General", $"total Reports = {reportIds.Count}");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "exception while start process");
            }

            return true;
        }
        /// <summary>
        /// Runs the per-report checks for each item that is a Report with a positive id not yet in
        /// reportIds. Report data comes from ReportConfigCache and ReportsAttributesCache, not from
        /// the board. The individual checks' return values are ignored, so their results exist only
        /// as CustomLog entries.
        /// </summary>
        public static bool startReportTest(List<BoardItem> items, Dictionary<int, List<BoardItem>> boardItems, HashSet<int> reportIds)
        {

            Dictionary<long, Dictionary<int, ReportConfig>> reportsById = ReportConfigCache.reportsById;
            Dictionary<int, Dictionary<int, Dictionary<int, Dictionary<string, object>>>> reportsAtributes =
                ReportsAttributesCache.reportBasedAttributesConfig;
            foreach (var item in items)
            {
                // Board entries of other types, and ids of zero or below, are passed over without
                // a message.
                if (item.type == (int)ReportBoard.BoardItemType.Report && item.id > 0)
                {
                    if (!reportIds.Contains(item.id))
                    {
                        try
                        {
                            // The lookup comes before the Add. A report id missing from
                            // reportsById[0] throws KeyNotFoundException, is logged by the catch
                            // below and stays out of reportIds, so the same id on a later board is
                            // tried, and logged, again.
                            var report = reportsById[0][item.id];
                            reportIds.Add(item.id);
                            // The checks share one try block and run in this order. An exception
                            // in one of them skips every check after it for this report only. For
                            // example, CheckAggregate meeting a key that is not a property of the
                            // model skips the constraint, interlink and query-parameter checks.
                            // The next item is still processed.
                            CheckEasyFilterConfig(report.easyFilterConfigIds, report.persistentModel, report.reportId, "EasyFilterConfigIds");
                            CheckSortBy(report.sortBy, report.persistentModel, report.reportId, "SortBy");
                            CheckSearchByColumn(report.searchColumns, report.persistentModel, report.reportId, "SearchByColumn");
                            CheckFilters(report.filters, report.persistentModel, report.reportId, "filters");
                            CheckGroupByorAggregateHaveSortBy(report, "GroupByorAggregateHaveSortBy");
                            CheckGroupBy(report.groupBy, report.persistentModel, report.reportId, "GroupBy");
                            CheckAggregate(report.aggreagateColumns, report.persistentModel, report.reportId, "AggreGate");
                            CheckAttributeNotInConstraint(report.reportId, "AttributeNotInConstraint");
                            CheckReportsInterLinks(reportsAtributes, report.reportId, reportsById[0], "ReportInterLinks");
                            CheckQueryParamsValue(report.queryParams, report, "ReportQueryParams");
                        }
                        catch (Exception ex)
                        {
                            Log.Exception(ex, "Exception While check Value");
                        }


                    }
                }

            }
            return true;

        }

        /// <summary>
        /// Fetches the attribute map grouped by persistent-model name and runs three
        /// attribute-level checks on every attribute of every model. Both loops sit inside a single
        /// try, so one exception ends the walk for all remaining models. It is logged, and the
        /// method still returns true.
        /// </summary>
        public static bool AttributeRelatedCases()
        {
            try
            {
                Dictionary<string, Dictionary<long, Attributes>>
                    attributesByIdMap = AttributesCache.GetAttributesesByIdMap();
                Dictionary<string, Dictionary<string, Attributes>> allAttributesByName =
                    AttributesCache.GetAttributesesByNameMap();
                var reportData = (ReportConfigCache.reportsById[0]);
                var persistentModelItems = PersistentModelInfo.Items;
                var config = PersistentManager.NHibernatePersistentManager.GetConfiguration();
                foreach (var atttributesById in attributesByIdMap)
                {
                    foreach (var attribute in atttributesById.Value)
                    {
                        CheckAttributesInterLinks(attribute, reportData, "AttributeInterLinks");
                        CheckTransFormerPresentInXls(attribute, reportData, "CheckTransFormerPresence");
                        // The outer map key is the persistent-model name, which is passed only for
                        // the message text.
                        CheckInputValue(attribute, reportData, atttributesById.Key, "CheckAttributeInputType");

                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Exception while check AttributeRelatedCases");
                return true;
            }
        }

        /// <summary>
        /// For each mapped class under the "zalmevan.office365" namespace, logs table columns that
        /// have neither a spreadsheet attribute nor a model property, ignoring columns starting
        /// with "component".
        /// </summary>
        public static bool CheckObjectClassAttribute(ICollection<NHibernate.Mapping.PersistentClass> classMappings,
            Dictionary<string, Dictionary<string, Attributes>> allAttributesByName, string logCaseName)

        {

            // Each mapped class gets its own try, so a class whose lookups throw is logged and the
            // remaining classes are still checked.
            foreach (var classMapping in classMappings)
            {
                try
                {
                    var persistentModel = ReportConfigCache.GetPersistentModelType(classMapping.MappedClass.Name);
                    bool ISMissingTransformer = false;
                    // Only classes that have an attribute sheet under their short name are
                    // examined, and only if their full name, lowercased, starts with the prefix
                    // tested here. The lowercasing makes that prefix test case-insensitive.
                    if (allAttributesByName.ContainsKey(classMapping.MappedClass.Name) && classMapping.MappedClass.FullName.ToLower().StartsWith("zalmevan.office365"))
                    {

                        foreach (Column column_ in classMapping.Table.ColumnIterator)
                        {
                            // A column is reported only when both conditions hold:
                            // CheckPropertyPresence returns false, and its camel-cased, lowercased
                            // name does not begin with "component".
                            if (!CheckPropertyPresence(column_.Name, allAttributesByName, classMapping.MappedClass.Name,
                                    classMapping) && !column_.Name.UnderscoreToCamelCase().ToLower().StartsWith("component"))
                            {
                                TestReportConfigXls.CustomLog.Error(logCaseName, $"{column_.Name.UnderscoreToCamelCase()} column was not present in {classMapping.MappedClass.Name} persistentModel's xls , tableName ={classMapping.Table.Name}, persistentModel = {classMapping.MappedClass.Name}");
                                ISMissingTransformer = true;
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "Exception while CheckObjectClass Attribute");
                }
            }

            return true;

        }

        /// <summary>
        /// Returns true when the column has an attribute of the same name, ignoring case, or when
        /// neither the model nor any Zalmevan base class has a matching property.
        /// </summary>
        public static bool CheckPropertyPresence(string columnName,
            Dictionary<string, Dictionary<string, Attributes>> allAttributesByName, string className,
            PersistentClass classMapping)
        {
            // If the model type lookup gives null, the GetProperty call on the next line throws,
            // and the per-class catch in CheckObjectClassAttribute logs it.
            Type model = (ReportConfigCache.GetPersistentModelType(classMapping.MappedClass.Name));
            var prop = model.GetProperty(columnName.UnderscoreToCamelCase());
            // Matching lowercases both the camel-cased column name and the attribute key, so an
            // attribute keyed "DisplayName" matches a converted column "displayName". The indexer
            // needs className to be in the map; CheckObjectClassAttribute checks that before
            // calling.
            if (allAttributesByName[className].Any(attribute => attribute.Key.ToLower() == columnName.UnderscoreToCamelCase().ToLower()))

            {

                return true;
            }
            else if (prop == null && !CheckWithBaseClass(classMapping.MappedClass.BaseType, columnName))
            {


                return true;
            }
            return false;
        }

        /// <summary>
        /// Walks up base types while the full name starts with "Zalmevan", returning true at the
        /// first persistent model that has the property.
        /// </summary>
        public static bool CheckWithBaseClass(Type baseClass, string ColumnName)
        {
            // The recursion stops at the first base type outside the prefix. System.Object always
            // fails the test, so a walk up a class hierarchy never reaches a null base type.
            if (baseClass.FullName.StartsWith("Zalmevan"))
            {
                // Base classes are looked up by short name. One that is not a persistent model
                // (null), or that lacks the property, passes the search on to its own base type.
                var basemodel = ReportConfigCache.GetPersistentModelType(baseClass.Name);
                if (basemodel != null && (basemodel.GetProperty(ColumnName.UnderscoreToCamelCase()) != null))
                {
                    return true;
                }
                else
                {
                    return CheckWithBaseClass(baseClass.BaseType, ColumnName);
                }
            }
            else return false;
        }

        /// <summary>
        /// Only attributes with clientTransformer, dataType and attributeName all set are examined.
        /// An error is logged only when none of these three names an enum sheet and
        /// ValueTransformer reports the transformer as unregistered. A match on attributeName alone
        /// is recorded as Info. Exceptions are logged, and the method returns true on every path.
        /// </summary>
        public static bool CheckTransFormerPresentInXls(KeyValuePair<long, Attributes> attribute, Dictionary<int, ReportConfig> reportData, string logCaseName)
        {
            try
            {
                if (attribute.Value.clientTransformer != null)
                {
                    // This map is keyed by enum sheet name. The three attribute fields below are
                    // each tried as a sheet name against it.
                    Dictionary<string, Dictionary<object, EnumConfig>> enumsByEnumName = ReportEnums.enumsObjectByEnumName;

                    if (attribute.Value.clientTransformer != null && attribute.Value.dataType != null && attribute.Value.attributeName != null)
                    {
                        if (!enumsByEnumName.ContainsKey(attribute.Value.clientTransformer) && !enumsByEnumName.ContainsKey(attribute.Value.dataType))
                        {
                            if (!enumsByEnumName.ContainsKey(attribute.Value.attributeName))
                            {
                                if (!(ValueTransformer.ValueTransformer.IsTransFormerWasRegister(attribute.Value.clientTransformer)))
                                {
                                    TestReportConfigXls.CustomLog.Error(logCaseName, $"clientTransformer = {attribute.Value.clientTransformer} dataType ={attribute.Value.dataType} ; attributeId ={attribute.Value.attributeId} , PersistentModel ={attribute.Value.persistentModel}, Reason = Client Transformer Was not Present in Enums Xls");
                                }
                            }
                            else
                            {
                                TestReportConfigXls.CustomLog.Info(logCaseName, $"attributeName = {attribute.Value.attributeName}, clientTransformer = {attribute.Value.clientTransformer} persistentModel = {attribute.Value.persistentModel} , Reason = transformer registered in it's attribute Name");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Exception While chek Transformer");
            }
            return true;
        }

        /// <summary>
        /// Applies only when a report has both groupBy and aggregate columns. It collects the
        /// aggregate keys, the column named after a "count" function in an aggregate value, and the
        /// groupBy entries. At least one sortBy key must be among them. Example: aggregates
        /// {"size": "sum", "id": "count,owner"} with groupBy ["type"] give [size, id, owner, type].
        /// sortBy {"owner": 1} passes, and sortBy {"name": 1} logs an error.
        /// </summary>
        public static bool CheckGroupByorAggregateHaveSortBy(ReportConfig reportData, string logCaseName)
        {
            try
            {


                bool sortByWasPresentGroupByAggregate = false;
                if (reportData.groupBy != null && reportData.aggreagateColumns != null)
                {
                    List<string> groupByAggregateColumn = new List<string>();
                    foreach (var aggregateData in reportData.aggreagateColumns)
                    {
                        groupByAggregateColumn.Add(aggregateData.Key.ToString());

                        // The aggregate value is split on commas; the first part names the
                        // function and, for "count,owner", the second part "owner" is also
                        // collected.
                        string[] groupByFunction = aggregateData.Value.ToString().Split(',');
                        if ((groupByFunction.Length > 1 && groupByFunction[0] == "count") || groupByFunction[0] == "countDistinct")
                        {
                            groupByAggregateColumn.Add(aggregateData.Value.ToString().Split(',')[1]);
                        }
                    }
                    groupByAggregateColumn.AddRange(reportData.groupBy);
                    foreach (var sortBy in reportData.sortBy)
                    {
                        // A single matching sortBy key is enough, and the flag is never reset to
                        // false inside the loop.
                        if (groupByAggregateColumn.Contains(sortBy.Key)) sortByWasPresentGroupByAggregate = true;
                    }

                    if (!sortByWasPresentGroupByAggregate)
                        TestReportConfigXls.CustomLog.Error(logCaseName, $"reportId ={reportData.reportId} , Reason = this report have GroupBy but GroupBy or Aggregate column was not Present in SortBy");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Exception While chek Transformer");
            }
            return true;
        }

        /// <summary>
        /// Flags attributes whose inputType is "ps-enum", "bit-mask" or "bit-mask-long" when both
        /// clientTransformer and dataType are null. Either one being set is enough to pass. Other
        /// input types are not examined.
        /// </summary>
        public static bool CheckInputValue(KeyValuePair<long, Attributes> attribute, Dictionary<int, ReportConfig> reportData, string persistentModel, string logCaseName)
        {
            try
            {
                if (attribute.Value.inputType == "ps-enum" || attribute.Value.inputType == "bit-mask" || attribute.Value.inputType == "bit-mask-long" )
                {
                    if (attribute.Value.clientTransformer == null && attribute.Value.dataType == null)
                    {
                        TestReportConfigXls.CustomLog.Error(logCaseName, $" attribute = {attribute.Key} , persistentModel = {persistentModel}, Reason = Enums and bit-mask inputType SHould have ClientTransformer");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Exception While CheckInputvalue");
            }
            return true;
        }
        /// <summary>
        /// Hands non-empty interLinks to CheckinterLink with reportId -1. That makes CheckinterLink
        /// use the attribute's own persistentModel as the base model and word its messages by
        /// source attribute id. isTestings keeps its default, so nothing is migrated here. The
        /// result is false only when CheckinterLink reports a failure.
        /// </summary>
        public static bool CheckAttributesInterLinks(KeyValuePair<long, Attributes> attribute, Dictionary<int, ReportConfig> reportData, string logCaseName)
        {
            var returnValue = true;
            if (!attribute.Value.interLinks.IsNullOrEmpty())
            {

                if (!CheckinterLink(logCaseName, attribute.Value.interLinks, reportData, -1,
                        attribute.Value.persistentModel, attribute.Value.attributeId).returnValue)
                {
                    returnValue = false;
                }
            }
            return returnValue;
        }

        public static bool CheckAggregateColumnValue(dynamic value, string inputType)
        {
            return true;
        }


        /// <summary>
        /// Returns false at the first configured id that is not an attribute of the model, so ids
        /// after it in the list are neither checked nor logged. An empty list passes.
        /// </summary>
        public static bool CheckEasyFilterConfig(List<string> configIds, string persistentModel, long reportId, string logCaseName)
        {
            if (!configIds.IsNullOrEmpty())
            {
                foreach (var config in configIds)
                {
                    if (!CheckattributeIdInPersistentModel(config, persistentModel, reportId, logCaseName))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Every sortBy key is checked, unlike CheckEasyFilterConfig, which stops at the first
        /// miss. A missing key is logged inside CheckattributeIdInPersistentModel, and the method
        /// still returns true.
        /// </summary>
        public static bool CheckSortBy(Dictionary<string, int> sortBy, string persistentModel, long reportId, string logCaseName)
        {
            if (!sortBy.IsNullOrEmpty())
            {
                foreach (var kvp in sortBy)
                {
                    var key = kvp.Key;
                    if (!CheckattributeIdInPersistentModel(key, persistentModel, reportId, logCaseName))
                    {

                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Follows the same pattern for search columns: each name is checked against the model's
        /// attribute names, and misses are logged by the helper.
        /// </summary>
        public static bool CheckSearchByColumn(List<string> serachColumn, string persistentModel, long reportId, string logCaseName)
        {
            if (!serachColumn.IsNullOrEmpty())
            {
                foreach (var attribute in serachColumn)
                {
                    var target = attribute;
                    if (!CheckattributeIdInPersistentModel(target, persistentModel, reportId, logCaseName))
                    {

                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Each filter maps an attribute name to a list whose first element is an operator code and
        /// whose optional second element is the operand. Filters on unknown attributes are skipped
        /// after logging. A first element that is not an integer string skips the filter silently.
        /// Operator 11 needs an array operand whose items are each type-checked; other codes
        /// type-check the single operand.
        /// </summary>
        public static bool CheckFilters(Dictionary<string, List<object>> filters, string persistentModel, long reportId, string logCaseName)
        {
            try
            {
                if (!filters.IsNullOrEmpty())
                {
                    foreach (var filter in filters)
                    {
                        var attributeName = filter.Key;
                        if (!CheckattributeIdInPersistentModel(attributeName, persistentModel, reportId, logCaseName))
                        {

                            continue;
                        }

                        int FilterCondition;
                        // An empty value list makes this index throw. The catch below logs it, and
                        // the remaining filters of the report are not checked.
                        if(int.TryParse(filter.Value[0].ToString(), out FilterCondition))
                        {
                            if (filter.Value.Count > 1)
                            {
                                if (FilterCondition == 11)
                                {
                                    // The operand is compared by runtime type name. Only a JArray
                                    // operand qualifies, and it is round-tripped through JSON into
                                    // a list so each item can be checked on its own.
                                    if (filter.Value[1].GetType().FullName == typeof(JArray).FullName)
                                    {
                                        var values = (filter.Value[1].ToJsonString().DeserializeFromJson<List<dynamic>>());
                                        foreach (var value in values)
                                        {
                                            IsTypeAreSame(logCaseName, persistentModel, attributeName, (ComparisonOperator)FilterCondition, reportId, value);
                                        }
                                    }
                                    else
                                    {
                                        // A non-array operand for operator 11 is reported, and its
                                        // contents are not examined.
                                        TestReportConfigXls.CustomLog.Error(logCaseName, $"reportId = {reportId} , attributeName = {attributeName} , Reason = Opeartor IN (11) should be in Array Format.");
                                    }
                                }
                                else
                                {
                                    // Every other operator with an operand has that single value
                                    // type-checked.
                                    IsTypeAreSame(logCaseName, persistentModel, attributeName, (ComparisonOperator)FilterCondition, reportId, filter.Value[1]);
                                }
                            }
                            else
                            {
                                // With no operand, only operator 13 is reported; other
                                // single-element filters pass.
                                if (FilterCondition == 13) TestReportConfigXls.CustomLog.Error(logCaseName, $"reportId = {reportId} and attributeName = {attributeName} Reason = filter didn't have value");
                            }
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Exception While Check Filter Values reportId = {reportId}");
            }
            return true;
        }

        /// <summary>
        /// Compares a filter operand's runtime type with the attribute property's type. Null
        /// operands are errors, and the four day operators require a bool. Int, long and DateTime
        /// properties, and properties whose type name contains "BitArrayWrappers", require an int
        /// or long operand. Guid properties require a string. Anything else needs the same type
        /// name after nullable unwrapping. Example: for a long? property, an Int64 operand passes
        /// and the string "5" is logged.
        /// </summary>
        public static bool IsTypeAreSame(string logCaseName, string persistentModel, string attributeName, ComparisonOperator filterOperator, long reportId, dynamic value)
        {
            try
            {


                var persistentType = ReportConfigCache.GetPersistentModelType(persistentModel);
                // If the model has no property of that name, type is null, and the first branch
                // that reads type.PropertyType throws. The catch logs it and returns false. Null
                // operands and the day operators never read it.
                var type = persistentType.GetProperty(attributeName);
                if (value == null)
                {
                    TestReportConfigXls.CustomLog.Error(logCaseName, $"reportId = {reportId}, attributeName = {attributeName}, condition = {filterOperator} , Reason = Value Was null");
                }
                else
                {
                    if (filterOperator == ComparisonOperator.IS_TODAY || filterOperator == ComparisonOperator.NOT_TODAY || filterOperator == ComparisonOperator.IS_YESTERDAY || filterOperator == ComparisonOperator.IS_ANYDAY)
                    {
                        // For the day operators the operand's own type is tested, and the property
                        // type plays no part.
                        var attributeDataType = RemoveNullReference(value.GetType().FullName);
                        if (attributeDataType != typeof(bool).FullName)
                        {
                            TestReportConfigXls.CustomLog.Error(logCaseName, $"reportId = {reportId}, attributeName = {attributeName}, condition = {filterOperator} , value = {value} , Reason = Value Should Be in 'bool' dataType;  ");
                        }
                    }

                    else if (ISValueWasInt(type.PropertyType.FullName) || RemoveNullReference(type.PropertyType.FullName) == typeof(DateTime).FullName || RemoveNullReference(type.PropertyType.FullName).Contains("BitArrayWrappers"))
                    {
                        if (!(ISValueWasInt(value.GetType().FullName)))
                        {
                            TestReportConfigXls.CustomLog.Error(logCaseName, $"reportId = {reportId}, attributeName = {attributeName}, value = {value}, value's DataType = {value.GetType().FullName} , Reason = Value Should be in 'Int' DataType");
                        }
                    }
                    else if (RemoveNullReference(type.PropertyType.FullName) == typeof(System.Guid).FullName)
                    {
                        // Guid properties take their operands as text, so any non-string operand
                        // is logged.
                        if (value.GetType().FullName != typeof(System.String).FullName)
                        {
                            TestReportConfigXls.CustomLog.Error(logCaseName, $"reportId = {reportId}, attributeName = {attributeName}, value = {value}, value's DataType = {value.GetType().FullName}, Reason = Values Should Be in 'String' DataType");
                        }
                    }
                    else if (RemoveNullReference(type.PropertyType.FullName) != value.GetType().FullName)
                    {
                        TestReportConfigXls.CustomLog.Error(logCaseName, $"reportId = {reportId}, attributeName = {attributeName}, condition = {filterOperator} , value = {value}, value's DataType = {value.GetType().FullName} , Attribute's DataType = {type.PropertyType.FullName}, Reason = value's and Attribute's DataType are MisMatching");
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Exception while chekinh Type reportId ={reportId} attributeName={attributeName}");
                return false;
            }
        }


        /// <summary>
        /// Takes a type name, not a value. After nullable unwrapping only System.Int32 and
        /// System.Int64 count, so the names for short, decimal and double return false.
        /// </summary>
        public static bool ISValueWasInt(string type)
        {
            var ModelType = RemoveNullReference(type);

            if (ModelType == typeof(int).FullName || ModelType == typeof(long).FullName)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Type.GetType resolves names from the core library and assembly-qualified names. A
        /// nullable name such as "System.Nullable`1[[System.Int32, ...]]" becomes "System.Int32". A
        /// non-nullable or unresolvable name comes back unchanged.
        /// </summary>
        public static string RemoveNullReference(string type)
        {
            var model = Type.GetType(type);
            if (model != null && Nullable.GetUnderlyingType(model) != null)
            {
                return Nullable.GetUnderlyingType(model).FullName;
            }
            return type;
        }
        /// <summary>
        /// Group entries may carry a suffix after a colon, and only the part before the first colon
        /// is checked, so "owner:day" checks "owner". Misses are logged by the helper, and the
        /// method returns true.
        /// </summary>
        public static bool CheckGroupBy(List<string> groupBy, string persistentModel, long reportId, string logCaseName)
        {
            if (!groupBy.IsNullOrEmpty())
            {
                foreach (var group in groupBy)
                {
                    var target = group.Contains(':') ? group.Split(':')[0] : group;
                    if (!CheckattributeIdInPersistentModel(target, persistentModel, reportId, logCaseName))
                    {

                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Checks each aggregate key as an attribute. Its property must then be int, long or
        /// DateTime, unless the function (the text before the first comma) is "count" or
        /// "countDistinct". Example: {"size": "sum"} on a long property passes, {"name": "sum"} on
        /// a string property logs an error, and {"name": "count"} passes.
        /// </summary>
        public static bool CheckAggregate(Dictionary<string, string> aggregateColumn, string persistentModel, long reportId, string logCaseName)
        {
            if (!aggregateColumn.IsNullOrEmpty())
            {
                foreach (var kvp in aggregateColumn)
                {
                    var key = kvp.Key;
                    if (!CheckattributeIdInPersistentModel(key, persistentModel, reportId, logCaseName))
                    {

                    }
                    // A key that is not a property leaves type null, so the condition below
                    // throws. Nothing here catches it, and startReportTest's catch skips the
                    // report's remaining checks.
                    var persistentType = ReportConfigCache.GetPersistentModelType(persistentModel);
                    var type = persistentType.GetProperty(kvp.Key);
                    if (!ISValueWasInt(type.PropertyType.FullName) && RemoveNullReference(type.PropertyType.FullName) != typeof(DateTime).FullName && kvp.Value.ToString().Split(',')[0] != "count" && kvp.Value.ToString().Split(',')[0] != "countDistinct")
                    {
                        TestReportConfigXls.CustomLog.Error(logCaseName, $"reportId ={reportId} , attribuet ={kvp.Key} , Reason = Aggregate Column was not in int or date time dataType");
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// The shared membership test for report settings. It returns true when the name is a key
        /// of the model's attribute-by-name map; otherwise it writes an Error under the caller's
        /// case name and returns false. The map is fetched outside the try, so an exception from
        /// that fetch reaches the caller.
        /// </summary>
        public static bool CheckattributeIdInPersistentModel(string attributesName, string persistentModel, long reportId, string logCaseName)
        {

            var attributebyName = AttributesCache.GetAttributesesByNameMap(persistentModel);
            try
            {
                ConcurrentDictionary<int, ReportAttributesConstraint> reportConstraints = ReportAttributesConstraintCache.items;
                int reportId_ = (int)reportId;

                if (!attributebyName.ContainsKey(attributesName))
                {
                    TestReportConfigXls.CustomLog.Error(logCaseName, $"reportId = {reportId} , attributeName = {attributesName}, persistentModel = {persistentModel}, Reason = attribute was not Presented in Respective PersistentModel");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"attribute error for attributeName = {attributesName} PersistentModel ={persistentModel} id {reportId} sample = {attributebyName.Keys}");
                return false;
            }
        }
        /// <summary>
        /// Looks up this report in the ChildReport section of the report-based attribute config.
        /// Every attribute entry there that has an "interLinks" value goes to CheckinterLink with
        /// the report id. The result is reassigned for each entry, so it reflects the last one
        /// checked. A report absent from that section returns true.
        /// </summary>
        public static bool CheckReportsInterLinks(Dictionary<int, Dictionary<int, Dictionary<int, Dictionary<string, object>>>> attributeConfig, long reportId, Dictionary<int, ReportConfig> reports, string logCaseName)
        {
            bool returnValue = true;
            try
            {
                if (attributeConfig[(int)ProfiledAttributesConfigTypes.ChildReport].ContainsKey((int)reportId))
                {

                    foreach (var attributes in attributeConfig[(int)ProfiledAttributesConfigTypes.ChildReport][(int)reportId])
                    {
                        if (attributes.Value.ContainsKey("interLinks"))
                        {
                            if ((int)reportId == 62550)
                            {
                                Log.Info("id");
                            }
                            returnValue = (CheckinterLink(logCaseName, attributes.Value["interLinks"], reports, (int)reportId)).returnValue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Exception while startInterLinks Process");
                returnValue = false;
            }

            return returnValue;
        }

        /// <summary>
        /// Validates the "easyFilter" part of a report's query parameters. Each key is looked up as
        /// an attribute of the report's model, and its value is then tested by dataType or
        /// inputType. A key that is not an attribute, or a value that int.Parse rejects, throws.
        /// The catch logs it, and the remaining keys of that report go unchecked.
        /// </summary>
        public static bool CheckQueryParamsValue(Dictionary<string, dynamic> queryParams, ReportConfig reportData, string logCaseName)
        {

            var attibuteByName = AttributesCache.GetAttributesesByNameMap(reportData.persistentModel);
            Type persistentModelType = ReportConfigCache.GetPersistentModelType(reportData.persistentModel);

            try
            {
                if (!queryParams.IsNullOrEmpty() && queryParams.ContainsKey("easyFilter"))
                {

                    // Round-tripping through JSON turns whatever object holds the easyFilter into
                    // a string-keyed dictionary that can be enumerated.
                    var easyFilterKey = ((object)queryParams["easyFilter"]).ToJsonString().DeserializeFromJson<Dictionary<string, dynamic>>();
                    foreach (var value in easyFilterKey)
                    {
                        string dataType = attibuteByName[value.Key].dataType;
                        string transformer = attibuteByName[value.Key].clientTransformer;
                        string inputType = attibuteByName[value.Key].inputType;
                        // Date attributes must hold an integer between 0 and 22 inclusive: 5
                        // passes, while 30 or -1 is logged.
                        if (dataType == "datetime" || dataType == "datetime-local")
                        {
                            if (int.Parse(value.Value.ToString()) < 0 || int.Parse(value.Value.ToString()) > 22)
                            {
                                TestReportConfigXls.CustomLog.Error(logCaseName, $"reportId = {reportData.reportId}, value = {value.Value}, attributeName = {value.Key}, Reason = value Not in DataTime Range");
                            }
                        }
                        else if (inputType == "ps-enums" || inputType == "bit-mask" || inputType == "bit-mask-long")
                        {
                            long enumValue;
                            // Enum-like inputs are checked only when the value parses as a long;
                            // other values pass unchecked. CheckEnumValue then matches the value
                            // against the enum sheet.
                            if (long.TryParse(value.Value.ToString(), out enumValue))
                            {
                                if(enumValue > 10)
                                {
                                    TestReportConfigXls.CustomLog.Info(logCaseName, "value was greater than 9");
                                }
                                CheckEnumValue(logCaseName, transformer, dataType, reportData, value.Key, value.Value);
                            }
                            
                        }
                        else if (inputType == "number-input")
                        {
                            // int.Parse either yields an int or throws, so a non-integer value
                            // surfaces through the catch rather than through this message.
                            if ((int.Parse(value.Value.ToString())).GetType().FullName != typeof(int).FullName)
                            {
                                TestReportConfigXls.CustomLog.Error(logCaseName, $"reportId = {reportData.reportId}, value = {value.Value}, attributeName = {value.Key}, inputType = {inputType},  Reason = value Should be in 'Int' DataType");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Exception while Check QueryParams value ; reportId ={reportData.reportId}");
            }
            return false;
        }

        /// <summary>
        /// Check QueryParamValue Present in Respective Enum.xls is present or not
        /// </summary>
        public static bool CheckEnumValue(string logCaseName, string enumName, string dataType, ReportConfig reportData, string attributeName, dynamic enumValue = null)
        {
            // If neither dataType nor the transformer name is an enum sheet, only an Info line is
            // written. Otherwise the dataType sheet is used when it exists, and the transformer
            // sheet when it does not. Keys and value are compared as text, so a long 3 matches a
            // sheet key of 3 or "3". The attribute lookup below throws for an unknown name, and
            // the caller's catch handles it.
            var enumsByEnumName = ReportEnums.enumsObjectByEnumName;
            var attibuteByName = AttributesCache.GetAttributesesByNameMap(reportData.persistentModel);
            int attributeId = attibuteByName[attributeName].attributeId;
            if (!enumsByEnumName.ContainsKey(dataType) && !enumsByEnumName.ContainsKey(enumName))
            {
                TestReportConfigXls.CustomLog.Info(logCaseName, $"reportId = {reportData.reportId} ,attribute = {attributeName} , Reason = attribute's clientTransformer was not have entry in o365Enums.xls sheet");
            }
            else
            {
                if (enumsByEnumName.ContainsKey(dataType))
                {
                    {
                        if (!enumsByEnumName[dataType].Keys.Any(x => x.ToString() == enumValue.ToString()))
                        {
                            TestReportConfigXls.CustomLog.Error(logCaseName, $"reportId = {reportData.reportId} ,attribute = {attributeName}, EnumValue ={enumValue.ToString()} , Reason = Value was miss matched with {dataType} enum Xls sheet");

                        }
                    }
                }
                else
                {
                    {
                        if (!enumsByEnumName[enumName].Keys.Any(x => x.ToString() == enumValue.ToString()))
                        {
                            TestReportConfigXls.CustomLog.Error(logCaseName, $"reportId = {reportData.reportId} ,attribute = {attributeName}, EnumValue ={enumValue.ToString()} , Reason = Value was miss matched with {enumName} enum Xls sheet");
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Finds the report's configured attributes in the ChildReport section of the raw attribute
        /// config, or failing that in ChildView, and checks them against the report's constraint
        /// entry. An id in neither section is logged. Both sections must exist as keys; otherwise
        /// the indexer throws and the catch logs it.
        /// </summary>
        public static bool CheckAttributeNotInConstraint(long reportId, string logCaseName)
        {
            try
            {
                ConcurrentDictionary<int, ReportAttributesConstraint> constraints = ReportAttributesConstraintCache.items;
                Dictionary<int, Dictionary<int, List<ReportsAttributes>>>
                    reportAttributesFromConfig = ReportsAttributesCache.reportsAttributesRaw;
                if (reportAttributesFromConfig[(int)ProfiledAttributesConfigTypes.ChildReport]
                    .ContainsKey((int)reportId))
                {
                    CheckAttributeWithConstraint(logCaseName, constraints, reportAttributesFromConfig, reportId,
                        (int)ProfiledAttributesConfigTypes.ChildReport);
                }
                else if (reportAttributesFromConfig[(int)ProfiledAttributesConfigTypes.ChildView]
                    .ContainsKey((int)reportId))
                {
                    CheckAttributeWithConstraint(logCaseName, constraints, reportAttributesFromConfig, reportId,
                        (int)ProfiledAttributesConfigTypes.ChildView);
                }
                else
                {
                    TestReportConfigXls.CustomLog.Error(logCaseName, $"reportId = {reportId} , Reason = reportId not mentioned in reportAttributeConfig Cache");
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Exception while Checking attribute Constraint with report Id {reportId}");
            }
            return true;
        }

        /// <summary>
        /// Only rows with a non-zero priority take part. A row is logged if the report's constraint
        /// also lists its attribute id, and again if the id is unknown to the report's model.
        /// Duplicates show up when the row count differs from the size of the id set or the
        /// priority set. Example: ids 5, 5, 7 with priorities 1, 2, 3 give an id set of 2 for 3
        /// rows, so a duplicated-attribute error is logged; the priorities pass.
        /// </summary>
        public static bool CheckAttributeWithConstraint(string logCaseName, ConcurrentDictionary<int, ReportAttributesConstraint> constraint,
            Dictionary<int, Dictionary<int, List<ReportsAttributes>>> reportAttributeFromConfig, long reportId, int configType)

        {

            var idSet = new HashSet<int>();
            var priorityIds = new HashSet<int>();
            List<ReportsAttributes> ReportAttributesList =
                (reportAttributeFromConfig[configType][(int)reportId]).Where(item => item.priority != 0).ToList();
            foreach (var attribute in ReportAttributesList)
            {
                if (constraint.ContainsKey((int)reportId) && constraint[(int)reportId].attrIds.Contains(attribute.attributeId))
                    TestReportConfigXls.CustomLog.Error(logCaseName, $"reportId = {reportId}, AttributeId = {attribute.attributeId}, priority = {attribute.priority}, Reason = AttributeId  was present in both config and constraint");
                idSet.Add(attribute.attributeId);
                priorityIds.Add(attribute.priority);

                // The model comes from reportsById[0] under the same id. A missing entry throws to
                // CheckAttributeNotInConstraint's catch, which ends the loop.
                var PersistentModel = ReportConfigCache.reportsById[0][(int)reportId].persistentModel;

                Dictionary<long, Attributes> attributes = AttributesCache.GetAttributesesByIdMap(PersistentModel);
                if (!attributes.ContainsKey(attribute.attributeId))
                {
                    // Logged under its own fixed case name, so these lines print in a section
                    // separate from logCaseName.
                    TestReportConfigXls.CustomLog.Error("config Attribute not in PersistentModel", $"reportId  = {reportId}, attributeId = {attribute.attributeId}, persistentModel = {PersistentModel}");
                }
            }
            if (ReportAttributesList.Count != idSet.Count)
                TestReportConfigXls.CustomLog.Error(logCaseName, $"reportId  = {reportId} , Reason = Attribute ids get Duplicated in reportAttributeFromConfig");
            if (ReportAttributesList.Count != priorityIds.Count)
                TestReportConfigXls.CustomLog.Error(logCaseName, $"reportId  = {reportId} , Reason = Priority ids get Duplicated in reportAttributeFromConfig");


            bool returnTruevalue = true;
            return returnTruevalue;
        }

        /// <summary>
        /// Walks a list of single-entry link dictionaries. Each key is a target report id, and each
        /// value maps attribute ids, or the keys "filters" and "title". In test mode (isTestings
        /// true) problems are logged and make the result false. In migration mode unknown ids are
        /// swapped through AttributeMigrater, which records into returnClass. A reportId of -1
        /// means the base model comes from pesistentModel and messages name SourceAttributeId.
        /// </summary>
        public static InterLinkReturnClass CheckinterLink(string logCaseName, dynamic interLinks, Dictionary<int, ReportConfig> reportData, long reportId = -1, string pesistentModel = "", long SourceAttributeId = -1, bool isTestings = true)
        {
            bool returnValue = true;
            InterLinkReturnClass returnClass = new InterLinkReturnClass();
            try
            {
                if (interLinks != null)
                {
                    // The cast requires exactly a List of string-keyed dictionaries. Any other
                    // runtime type throws, the catch sets the result to false, and the original
                    // interLinks object is returned unchanged.
                    var links = (List<Dictionary<string, dynamic>>)(interLinks);
                    var checkedLinks = new List<Dictionary<string, dynamic>>();
                    foreach (var interLinkDatas in links)
                    {
                        // Only the first entry of each link dictionary is read, and any further
                        // entries are dropped from the rebuilt link.
                        KeyValuePair<string, dynamic> interLinkData = interLinkDatas.First();
                        if (interLinkData.Value != null)
                        {
                            //cannot convert interLinkData.Key to int when it is "NORESULT".

                            int.TryParse(interLinkData.Key, out int targetReportId_);

                            // A non-numeric key parses to 0, so report 0 is looked up. A missing
                            // report throws to the outer catch, which ends the walk with false and
                            // leaves interLinks unchanged.
                            string targetpersistentModel = reportData[targetReportId_].persistentModel;

                            // Tvalue is the copy iterated below. migratedTvalue is a second copy
                            // that migration mode edits and that becomes the rebuilt link's value,
                            // so edits never disturb the running enumeration.
                            var Tvalue = (((object)interLinkData.Value).ToJsonString().DeserializeFromJson<Dictionary<string, dynamic>>());
                            var migratedTvalue = (((object)interLinkData.Value).ToJsonString().DeserializeFromJson<Dictionary<dynamic, dynamic>>());
                            foreach (var act in Tvalue)
                            {

                                // This is the base model for value ids and title ids: the source
                                // report's model when a report id is given, otherwise the caller's
                                // persistent model.
                                string interlinkBaseModel = reportId != -1 ? reportData[(int)reportId].persistentModel : pesistentModel;
                                // A numeric key is an attribute id of the linked report's model.
                                // Its value is either a numeric attribute id of the base model or,
                                // when not numeric, a global identifier that CheckGlobalIdentifier
                                // checks.
                                if (int.TryParse(act.Key, out int Sourceattribute))
                                {

                                    if (!int.TryParse(act.Value.ToString(), out int targetAttribute))
                                    {
                                        returnValue = CheckGlobalIdentifier(logCaseName, Sourceattribute,
                                            targetReportId_, act, reportData, reportId, pesistentModel);
                                    }
                                    else
                                    {

                                        var attribuetById = AttributesCache.GetAttributesesByIdMap(interlinkBaseModel);
                                        if (!attribuetById.ContainsKey(targetAttribute))
                                        {

                                            // An unknown value id is replaced by
                                            // AttributeMigrater's replacement or default in
                                            // migration mode. In test mode it is logged, worded by
                                            // whether a report id was given, and the result
                                            // becomes false.
                                            if (!isTestings) //mode == "Migration"
                                            {
                                                migratedTvalue[act.Key] =
                                                    AttributeMigrater.ReturnReplacementAttributeOrReturnDefault(
                                                        interlinkBaseModel, targetAttribute, returnClass);
                                            }
                                            else
                                            {
                                                if (reportId == -1)
                                                    TestReportConfigXls.CustomLog.Error(logCaseName, $"AttributeId = {SourceAttributeId}, persistentModel = {interlinkBaseModel} , Reason = value AttributeId {targetAttribute} was not present in it's PersistentModel");
                                                else TestReportConfigXls.CustomLog.Error(logCaseName, $" reportId = {reportId}, persistentModel = {interlinkBaseModel} Reason = , Reason = value AttributeId {targetAttribute} was not present in it's PersistentModel");
                                                returnValue = false;
                                            }

                                        }
                                        else if (attribuetById[targetAttribute].globalIdentifier != null && attribuetById[targetAttribute].globalIdentifier.Count > 0)
                                        {
                                            // A known value id that carries global identifiers is
                                            // noted as Info only and does not affect the result.
                                            if (reportId == -1)
                                                TestReportConfigXls.CustomLog.Info(logCaseName, $"AttributeId  = {SourceAttributeId} , PersistentModel  = {interlinkBaseModel} , Reason = value AttributeId {targetAttribute} have {attribuetById[targetAttribute].globalIdentifier[0]} Global Identifier");
                                            else
                                                TestReportConfigXls.CustomLog.Info(logCaseName, $"reportId = {reportId}, PersistentModel  = {interlinkBaseModel} , Reason = value AttributeId {targetAttribute} have {attribuetById[targetAttribute].globalIdentifier[0]} Global Identifier");
                                        }


                                    }
                                    // In migration mode the key itself is also checked against the
                                    // linked report's model, and an unknown key moves its value to
                                    // the replacement id. Example: key "12" unknown with
                                    // replacement 40 moves the entry to key "40".
                                    if (!isTestings) //mode == "Migration"
                                    {
                                        var sourcepersistenceModel = reportData[targetReportId_].persistentModel;
                                        var sourceAttributesById = AttributesCache.GetAttributesesByIdMap(sourcepersistenceModel);
                                        if (!sourceAttributesById.ContainsKey(Sourceattribute))
                                        {
                                            object Vaaal = migratedTvalue[act.Key];
                                            migratedTvalue.Remove(act.Key);
                                            var newkey = AttributeMigrater.ReturnReplacementAttributeOrReturnDefault(sourcepersistenceModel, Sourceattribute, returnClass).ToString();
                                            migratedTvalue[newkey] = Vaaal;

                                        }
                                    }

                                }
                                else if (act.Key == "filters") //filters
                                {
                                    // Each filter is checked against the linked report's model by
                                    // CheckReportFilters, which in migration mode rewrites an
                                    // unknown "id" in the same dictionary. Writing the list back
                                    // into migratedTvalue keeps those rewrites. A non-null return
                                    // is a problem text; it is logged without changing the result.
                                    var filters = (((object)act.Value).ToJsonString().DeserializeFromJson<List<Dictionary<string, dynamic>>>());

                                    foreach (Dictionary<string, dynamic> filter in filters)
                                    {
                                        var persistentModel_ = reportData[targetReportId_].persistentModel;
                                        string returnValue_ = CheckReportFilters(filter, persistentModel_, isTestings, returnClass);
                                        if (returnValue_ != null)
                                        {
                                            if (reportId == -1)
                                                TestReportConfigXls.CustomLog.Error(logCaseName, $"targetpersistentModel = {pesistentModel}, targetReportId = {targetReportId_} ,Source persistentModel = {interlinkBaseModel} Reason = " + returnValue_);
                                            else
                                                TestReportConfigXls.CustomLog.Error(logCaseName, $"targetpersistentModel = {pesistentModel}, targetReportId = {targetReportId_} ,reportId = {reportId}, Reason = " + returnValue_);
                                        }
                                    }
                                    migratedTvalue["filters"] = filters;
                                }
                                else if (act.Key == "title")
                                {
                                    string value = act.Value.ToString();
                                    // Attribute ids appear in braces inside the title text, so
                                    // "{12} by {15}" yields 12 and 15, and each must exist in the
                                    // base model. Misses go to the fixed case "InterLinks title"
                                    // and do not change the result.
                                    List<long> attributes = GetAttributetId(value);

                                    var attribuetById = AttributesCache.GetAttributesesByIdMap(interlinkBaseModel);
                                    if (!attributes.IsNullOrEmpty())
                                    {
                                        foreach (long attriubteId in attributes)
                                        {
                                            if (!attribuetById.ContainsKey(attriubteId))
                                            {
                                                if (reportId == -1)
                                                    TestReportConfigXls.CustomLog.Error("InterLinks title", $"persistentModel = {interlinkBaseModel}, Reason = attributeId = {attriubteId} not presented in {interlinkBaseModel} persistentModel ");
                                                else
                                                    TestReportConfigXls.CustomLog.Error("InterLinks title", $" reportAttributesConfig's reportId = {reportId},  Reason = attributeId = {attriubteId} not presented in {interlinkBaseModel} persistentModel");

                                            }
                                        }
                                    }

                                }
                            }

                            // Keys other than numbers, "filters" and "title" are carried over
                            // untouched in migratedTvalue.
                            var interLink = new Dictionary<string, dynamic> { { interLinkData.Key, migratedTvalue } };
                            // Each processed link goes to a new list, which replaces interLinks
                            // once every link is checked; the list being iterated stays as it is.
                            checkedLinks.Add(interLink);
                        }
                        else
                        {
                            // A link whose value is null is logged, fails the result and is kept
                            // as it was.
                            TestReportConfigXls.CustomLog.Error(logCaseName, $"reportId = {reportId} , value id = {interLinkData.Key} , Reason = reportLink report value was Null");
                            returnValue = false;
                            checkedLinks.Add(interLinkDatas);
                        }
                    }
                    // Rebinding the parameter changes only this method's reference. The caller's
                    // collection is untouched, and the checked list reaches callers through
                    // returnClass.interLinks.
                    interLinks = checkedLinks;
                }
                else
                {
                    // Reached when a report config entry's "interLinks" value is null;
                    // CheckAttributesInterLinks filters out empty values before calling.
                    TestReportConfigXls.CustomLog.Error(logCaseName, $"interLinks value with Null");
                    returnValue = false;
                }
            }
            catch (Exception Ex)
            {
                Log.Exception(Ex, $"exception while get InterLinks");
                returnValue = false;
            }
            // The returned class carries the overall pass flag plus the interLinks object, which
            // after a full walk is the list of checked links that callers in migration mode read
            // back.
            returnClass.returnValue = returnValue;
            returnClass.interLinks = interLinks;
            return returnClass;


        }

        /// <summary>
        /// CheckGlobalIdentifier
        /// </summary>
        /// <param name="targetAttributeId">TargetAttribute</param>
        /// <param name="targetReportId">TargetReportId</param>
        /// <param name="interLinkData">whole InterlinkData</param>
        /// <param name="reportData">Reports from ReportCache</param>
        /// <param name="sourceReportId">SourceID</param>
        public static bool CheckGlobalIdentifier(string logCaseName, long targetAttributeId, long targetReportId, KeyValuePair<string, dynamic> interLinkData, Dictionary<int, ReportConfig> reportData, long sourceReportId = -1, string parentPersistentModel = "")
        {
            bool returnValue = true;
            try
            {
                // The attribute id from the link's key must exist in the target report's model. A
                // miss is logged and fails the result, but checking continues on the source side.
                var targetpersistentModel = reportData[(int)targetReportId].persistentModel;
                var targetAttributeById = AttributesCache.GetAttributesesByIdMap(targetpersistentModel);
                if (!targetAttributeById.ContainsKey(targetAttributeId))
                {
                    if (sourceReportId == -1)
                        TestReportConfigXls.CustomLog.Error(logCaseName, $"targetReportId = {targetReportId}; SourcePersistentModel ={parentPersistentModel}, Reason = targetAttributeId {targetAttributeId} not present in targetPersistentModel {targetpersistentModel}");
                    else TestReportConfigXls.CustomLog.Error(logCaseName, $"targetReportId = {targetReportId} ; sourceReportId ={sourceReportId}, Reason = targetAttributeId {targetAttributeId} not present in targetPersistentModel {targetpersistentModel}");
                    returnValue = false;
                }
                // The source model comes from the source report when one is given, otherwise from
                // parentPersistentModel.
                var sourcepersistentModel = sourceReportId != -1 ? reportData[(int)sourceReportId].persistentModel : parentPersistentModel;
                var sourceAttributeById = AttributesCache.GetAttributesesByIdMap(sourcepersistentModel);
                bool isGlobalIdentifierWasPresent = false;
                // Scans every source attribute's globalIdentifier list for the lowercased value
                // and stops at the first hit. List entries are compared exactly, so an entry
                // stored with capitals never matches.
                foreach (var attribute in sourceAttributeById)
                {
                    if (!(attribute.Value.globalIdentifier.IsNullOrEmpty()))
                    {
                        if (attribute.Value.globalIdentifier.Contains(interLinkData.Value.ToString().ToLower()))
                        {
                            isGlobalIdentifierWasPresent = true; break;
                        }
                    }

                }
                // The lowercased value must also be a key of
                // ManagementObjectManager.ItemsByGlobalId. A miss fails the result without writing
                // any log line.
                if (!ManagementObjectManager.ItemsByGlobalId.ContainsKey(interLinkData.Value.ToString().ToLower()))
                {
                    returnValue = false;
                }
                if (!isGlobalIdentifierWasPresent)
                {
                    if (sourceReportId == -1)
                        TestReportConfigXls.CustomLog.Error(logCaseName, $"sourcePersistentModel = {sourcepersistentModel} , Reason = {interLinkData.Value.ToString()} global identifier Not Present In its PersistentModel");
                    else
                        TestReportConfigXls.CustomLog.Error(logCaseName, $"sourceReportId {sourceReportId} , sourcePersistentModel = {sourcepersistentModel} , Reason = {interLinkData.Value.ToString()} global identifier Not Present in its PersistentModel");
                    returnValue = false;
                }
            }
            catch (Exception Ex)
            {
                Log.Exception(Ex, $"exception While Check InterLinks");
                returnValue = false;
            }
            return returnValue;
        }

        /// <summary>
        /// Validates one filter of the form {id, value, condition} against a model's attributes and
        /// returns a problem text, or null when the filter passes. All three keys must be present,
        /// or the indexer throws to the caller. In migration mode an unknown id is replaced in the
        /// filter dictionary itself and checking continues with the new id. In test mode the
        /// unknown id is returned as the problem.
        /// </summary>
        public static string CheckReportFilters(Dictionary<string, dynamic> filter, string attributePersistentModel, bool isTesting = true, InterLinkReturnClass interLinkReturnClass = null)
        {
            var id = filter["id"];
            var value = filter["value"];
            var condition = filter["condition"];

            var attributes = AttributesCache.GetAttributesesByIdMap(attributePersistentModel);
            if (!attributes.ContainsKey(id))
            {
                if (!isTesting)
                {
                    filter["id"] = AttributeMigrater.ReturnReplacementAttributeOrReturnDefault(attributePersistentModel, int.Parse(id.ToString()), interLinkReturnClass);
                }
                else return $"attributeId = {id} was not presented in persistentModel = {attributePersistentModel} ";
            }
            // The id is reparsed from its text, so it works whether it arrived as a long, an int
            // or a digit string. After migration it reads the replacement id.
            string inputType = attributes[long.Parse(filter["id"].ToString())].inputType;

            // Enum-like inputs accept a non-empty JSON array of ints, a single int or long, or a
            // string that either deserializes into a list of ints or parses as a number. Example:
            // the long 3 passes, the double 3.0 and an empty array are rejected, and "7" passes
            // through CheckNumberTryParse.
            if (inputType == "ps-enums" || inputType == "boolean-button" || inputType == "tenant-dropdown" || inputType == "bit-mask" || inputType == "bit-mask-long")
            {

                System.Collections.Generic.List<int> value_ = new List<int>();
                if (value.GetType().FullName == typeof(Newtonsoft.Json.Linq.JArray).FullName)
                {
                    value_ = (((object)value).ToJsonString().DeserializeFromJson<List<int>>());
                }
                if (value_.Count <= 0 && !(ISValueWasInt(value.GetType().FullName)) && value.GetType().FullName != typeof(string).FullName)
                {
                    return $"InputType {inputType} of attributeId = {id} need to be in Array of int or int ";

                }
                if (value.GetType().FullName == typeof(string).FullName)
                {
                    List<int> list = ((object)value).ToString().DeserializeFromJson<List<int>>(true);
                    if (list == null && !CheckNumberTryParse(value))
                    {
                        return $"InputType {inputType} of attributeId = {id} need to be in Array of int or int ";
                    }
                }
            }
            else if (inputType == "ps-ds")
            {
                // "ps-ds" accepts a non-empty JSON array of strings or a plain string; any other
                // type is rejected.
                List<string> value_ = new List<string>();
                if (value.GetType().FullName == typeof(Newtonsoft.Json.Linq.JArray).FullName)
                {
                    value_ = (((object)value).ToJsonString().DeserializeFromJson<List<string>>());
                }
                if (value_.Count <= 0 && value.GetType().FullName != typeof(string).FullName)
                {
                    return $"InputType {inputType} of attributeId = {id} need to be in Array of string or string ";
                }
            }
            else if (inputType == "date-time" || inputType == "datetime-2days-delay" ||
                     inputType == "datetime-future-options" || inputType == "bit-mask-bitarray" || inputType == "number-input")
            {
                // These inputs must be a string that parses as a number: "7" passes, while the
                // number 7 and the text "abc" are rejected.
                if (value.GetType().FullName != typeof(string).FullName || !CheckNumberTryParse(value))
                {
                    return $"InputType {inputType} of attributeId = {id} need to be in String type ";
                }
            }
            else
            {
                // Any input type not named in the branches above is reported, so a new input type
                // needs a branch here before filters that use it can pass.
                return $"Not Expected Input type = {inputType} value = {value} ";
            }
            return null;
        }

        /// <summary>
        /// Returns true when the value's text parses as an int, a long or a double: "12",
        /// "3000000000" and "2.5" all pass, while "abc" fails.
        /// </summary>
        public static bool CheckNumberTryParse(dynamic value)
        {
            bool returnValue = false;
            if (int.TryParse(value.ToString(), out int result) || long.TryParse(value.ToString(), out long result2) || double.TryParse(value.ToString(), out double result1))
            {
                returnValue = true;
            }
            return returnValue;
        }
        /// <summary>
        /// Runs the enum comparison first for the common sheets and then for the report sheets,
        /// each under its own case name, so their mismatches print in separate sections.
        /// </summary>
        public static bool EnumValueMisMatchCases()
        {
            CheckEnumVale(CommonEnums.enumsByEnumName, "CommonEnums");
            CheckEnumVale(ReportEnums.enumsByEnumName, "o365Enums");
            return true;
        }
        /// <summary>
        /// Matches each spreadsheet enum sheet to an enum type of the same name, ignoring case, in
        /// loaded assemblies whose module name contains "Zalmevan", then compares counts and
        /// values.
        /// </summary>
        public static bool CheckEnumVale(Dictionary<string, Dictionary<string, dynamic>> EnumsbyValue, string logCaseName)
        {

            var count = 0;

            try
            {
                // The assembly filter is a deferred query, so it is evaluated again for every
                // sheet.
                var assemblys = AppDomain.CurrentDomain.GetAssemblies().Where(x => x.ManifestModule.Name.Contains("Zalmevan"));
                foreach (var xlEnums in EnumsbyValue)
                {
                    foreach (var assembly in assemblys)
                    {
                        var types = assembly.GetTypes();

                        // GetTypes can throw for an assembly whose types fail to load. The outer
                        // catch then ends the whole comparison with an Info log line.
                        var type = assembly.GetTypes().Where(x => x.Name.ToLower() == xlEnums.Key.ToLower() && x.IsEnum).FirstOrDefault();
                        if (type != null)
                        {
                            count++;

                            var EnumValue = SerializationUtil.StaticTypeToDictinary(type);

                            // Counts must match before any value is compared. On a count mismatch
                            // only one error is written for that sheet.
                            if (EnumValue.Count == xlEnums.Value.Count)
                            {

                                // Sheet keys are trimmed before use, and each enum entry's value,
                                // as text, must be one of them. An error names the enum entry's
                                // key.
                                var xlenumvalueMap = xlEnums.Value.ToDictionary(x => x.Key.Trim());
                                foreach (var enumLikeValue in EnumValue)
                                {
                                    try
                                    {
                                        if (!xlenumvalueMap.ContainsKey(enumLikeValue.Value.ToString()))
                                        {
                                            TestReportConfigXls.CustomLog.Error($"{logCaseName} MisMatching", $"Reason = {enumLikeValue.Key} is not Present in this {xlEnums.Key} Xls sheet");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Exception(ex, "Exception While check enum value with xls");
                                    }
                                }
                            }
                            else
                            {
                                TestReportConfigXls.CustomLog.Error($"{logCaseName} MisMatching", $"Reason = {xlEnums.Key} xls sheet and and its Enum value counts are MissMatched");
                            }
                            // The first assembly with a matching enum decides; later assemblies
                            // are not searched. A sheet with no matching enum anywhere produces no
                            // log line.
                            break;
                        }


                    }
                }

            }
            catch (Exception ex)
            {
                Log.Info("exception" + ex);
            }
            return true;
        }

        /// <summary>
        /// Parses each default filter's JSON filter list, looks up its object class in the database
        /// by filterId, and checks every filter with CheckReportFilters in test mode. Each default
        /// filter has its own try, so a failing entry is logged and the rest continue.
        /// </summary>
        public static bool CheckDeafaultFilter()
        {
            var DefaultFilter = ReportHelper.GetDefaultFilters();
            foreach (var filter in DefaultFilter)
            {
                try
                {
                    List<Dictionary<string,dynamic>> filters = filter.filters.DeserializeFromJson<List<Dictionary<string,dynamic>>>();
                    // A filter text that deserializes to null is skipped without a message.
                    if (filters != null)
                    {
                        var attributeObjectClass = DBService.FetchDatabaseFirstItem<ObjectClassToFilter>(Restrictions.Eq("filterId", filter.filterId)).objectClass;
                        foreach (Dictionary<string, dynamic> filter_ in filters)
                        {
                            var Value = CheckReportFilters(filter_, attributeObjectClass);
                            // Each problem text from CheckReportFilters ends with a space, so the
                            // appended filter id reads on directly.
                            if (Value != null)
                                TestReportConfigXls.CustomLog.Error("defaultFilter", Value + $"in filterId = {filter.defaultFilterUniqueId}");
                        }
                    }
                }
                catch(Exception ex)
                {
                    Log.Exception(ex, "Exception while Check Dfault Filter");
                }
                
            }
            return true;
        }
        /// <summary>
        /// Describes one child report as built by SetReportDetailFromTab, which fills reportId,
        /// name, persistentModel and the two presence lists. Group ids are kept as strings.
        /// </summary>
        public class ChildReportDetail
        {
            public int reportId;
            public int groupId;
            public string name;
            public List<string> lhsLabels;
            public List<int> availableViews;
            public int levels;
            public string persistentModel;
            public List<string> presentInTheseGroupIds;
            public List<int> presentInTheseParentReportIds;
        }
        /// <summary>
        /// Describes one child view as built by LoadChildViewDetail. presentInTheseReportIds holds
        /// "groupId/parentReportId" strings, and groupId is the group of the first visit.
        /// </summary>
        public class ChildViewDetail
        {
            public int viewId;
            public string name;
            public int groupId;
            public List<string> lhsLables;
            public List<int> availableLables;
            public int levels;
            public string persistentModel;
            public List<string> presentInTheseReportIds;
            public List<int> presentInTheseParentReportIds;
        }
        public static bool CheckDetailedViewConfig()
        {
            List<Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects.Board> board = new List<Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects.Board>();
            HashSet<string> logKey = new HashSet<string>();
            try
            {
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Exception while Check Detailed View");
            }

            return true;
        }

        /// <summary>
        /// Collects the numbers written in braces in a title. It remembers the last '{' and the
        /// last '}' seen. Once both are set, it parses the text between them as a long, keeps the
        /// result if it is numeric, and resets both marks. Example: "A {12} B {x} {7}" yields [12,
        /// 7], and in "{{3}}" the inner brace wins, yielding [3].
        /// </summary>
        public static List<long> GetAttributetId(string titleString = "")
        {
            string title = titleString.Trim();

            int leftBracket = -1;

            int rightBracket = -1;

            List<long> atts = new List<long>();

            if (!title.IsNullOrEmpty())

            {

                for (int idx = 0; idx < title.Length; idx++)

                {

                    if (title[idx] == '{') leftBracket = idx;

                    if (title[idx] == '}') rightBracket = idx;



                    if (leftBracket > -1 && rightBracket > -1)

                    {

                        try

                        {

                            var expLength = (rightBracket - (leftBracket + 1));

                            if (long.TryParse(title.Substring(leftBracket + 1, expLength), out long element))

                            {

                                atts.Add(element);

                            }

                            leftBracket = -1;

                            rightBracket = -1;

                        }

                        catch (Exception ex)

                        {

                            Log.Exception(ex);

                        }

                    }

                }
            }
            return atts;
        }


        /// <summary>
        /// Builds a description of report groups. For every report of type ReportGroup whose
        /// dynamicSegments carry a groupId with cached tab config, LoadDetailFromGroupConfig fills
        /// the shared maps with that report as the super parent. The result is a string-keyed
        /// dictionary of nine maps. On an exception the method returns false instead, so callers
        /// must handle both shapes.
        /// </summary>
        public static dynamic LoadReportGroupDetails()
        {
            try
            {
                Dictionary<int, ChildReportDetail> childReportDetailData = new Dictionary<int, ChildReportDetail>();
                Dictionary<int, ChildViewDetail> childViewDetailData = new Dictionary<int, ChildViewDetail>();
                Dictionary<string, List<string>> persistentModelData = new Dictionary<string, List<string>>();
                Dictionary<int, List<string>> ReportIdPresentInTheseGroupIds = new Dictionary<int, List<string>>();
                Dictionary<int, List<string>> ReportIdPresentInTheseLevels = new Dictionary<int, List<string>>();
                Dictionary<int, Dictionary<string, Dictionary<string, List<dynamic>>>> LevelBasedDetail = new Dictionary<int, Dictionary<string, Dictionary<string, List<dynamic>>>>();
                Dictionary<string, dynamic> returnValue = new Dictionary<string, dynamic>();
                Dictionary<int, List<int>> parentReportIdBasedChildView = new Dictionary<int, List<int>>();
                Dictionary<int, Dictionary<int, List<int>>> parentReportIdBasedChildList = new Dictionary<int, Dictionary<int, List<int>>>();
                Dictionary<int, List<string>> persistentModelInParentReportId = new Dictionary<int, List<string>>();

                foreach (var item in ReportConfigCache.reportsById[0])
                {
                    var report = item.Value;
                    if (report.reportType == ProfiledAttributesConfigTypes.ReportGroup)
                    {
                        if (report.dynamicSegments.ContainsKey("groupId"))
                        {
                            // Convert.ToInt32 accepts the stored segment whether it is a number or
                            // numeric text. Other text throws to the catch and ends the whole
                            // build.
                            int groupId = Convert.ToInt32(report.dynamicSegments["groupId"]);
                            if (ReportConfigCache.reportGroupTabsConfigCache.ContainsKey(groupId))
                            {
                                ReportConfigCache.GroupConfig groupConfig = ReportConfigCache.reportGroupTabsConfigCache[groupId];
                                LoadDetailFromGroupConfig(groupConfig, childReportDetailData, childViewDetailData, persistentModelData, LevelBasedDetail, parentReportIdBasedChildList, persistentModelInParentReportId, report.reportId);
                                // A parent report may hold several groups; each group id is
                                // appended in the order the reports are enumerated.
                                if (parentReportIdBasedChildView.NotContainsKey(report.reportId)) parentReportIdBasedChildView[report.reportId] = new List<int>();
                                parentReportIdBasedChildView[report.reportId].Add(groupId);
                            }
                            else Log.Error($"{groupId} groupId not persent in cache");
                        }
                    }
                }
                foreach (var item in childReportDetailData)
                {
                    // The fresh list is replaced at once by the detail's own list, so this map and
                    // the detail object share the same list instance.
                    if (ReportIdPresentInTheseGroupIds.NotContainsKey(item.Key)) ReportIdPresentInTheseGroupIds[item.Key] = new List<string>();
                    ReportIdPresentInTheseGroupIds[item.Key] = item.Value.presentInTheseGroupIds;
                }
                foreach (var item in childViewDetailData)
                {
                    if (ReportIdPresentInTheseLevels.NotContainsKey(item.Key)) ReportIdPresentInTheseLevels[item.Key] = new List<string>();
                    ReportIdPresentInTheseLevels[item.Key] = item.Value.presentInTheseReportIds;
                }
                returnValue["reportDetails"] = (childReportDetailData);
                returnValue["viewDetails"] = (childViewDetailData);
                returnValue["persistentModel_Present_In_These_GroupIds"] = (persistentModelData);
                returnValue["report_Present_In_These_GroupIds"] = (ReportIdPresentInTheseGroupIds);
                returnValue["View_Present_In_These_GroupIds"] = (ReportIdPresentInTheseLevels);
                returnValue["LevelBasedDetail"] = (LevelBasedDetail);
                returnValue["ParentReportId_Use_These_GroupIds"] = (parentReportIdBasedChildView);
                returnValue["childList_In_ParentReportId"] = (parentReportIdBasedChildList);
                returnValue["persistentModels_In_ParentReportId"] = (persistentModelInParentReportId);

                return returnValue;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// When the first tab has id 0, it is treated as a wrapper: its sub-tabs are used and
        /// counting starts at level 2; otherwise counting starts at level 1. Child report tabs go
        /// to SetReportDetailFromTab, and child view tabs go to LoadChildViewDetail with parent
        /// report -1. An empty tab map gives a null first value, which throws and makes the method
        /// return false.
        /// </summary>
        public static bool LoadDetailFromGroupConfig(ReportConfigCache.GroupConfig groupConfig, Dictionary<int, ChildReportDetail> childReportDetailData, Dictionary<int, ChildViewDetail> childViewDetailData,
          Dictionary<string, List<string>> persistentModelData,
          Dictionary<int, Dictionary<string, Dictionary<string, List<dynamic>>>> LevelBasedDetail, Dictionary<int, Dictionary<int, List<int>>> parentReportIdBasedChildList,
          Dictionary<int, List<string>> persistentModelInParentReportId, int superParentReportId)
        {
            try
            {
                var groupId = groupConfig.groupId;
                int level = 1;
                Dictionary<int, ReportConfigCache.ReportGroupTab> tabs = new Dictionary<int, ReportConfigCache.ReportGroupTab>();
                if (groupConfig.tabs.FirstOrDefault().Value.id == 0)
                {

                    tabs = groupConfig.tabs.FirstOrDefault().Value.tabs;
                    level = 2;
                }
                else tabs = groupConfig.tabs;
                foreach (var tab in tabs.Values)
                {
                    if (tab.configType == (int)ProfiledAttributesConfigTypes.ChildReport)
                    {
                        SetReportDetailFromTab(childReportDetailData, childViewDetailData,
                            tab, groupId, persistentModelData, level, LevelBasedDetail, parentReportIdBasedChildList, persistentModelInParentReportId, superParentReportId);
                    }
                    else if (tab.configType == (int)ProfiledAttributesConfigTypes.ChildView)
                    {
                        LoadChildViewDetail(childReportDetailData, childViewDetailData, tab, groupId, -1, level,
                            LevelBasedDetail, parentReportIdBasedChildList, persistentModelInParentReportId, superParentReportId);
                    }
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
        /// Records one child report tab. Its detail is created on first sight, and then its
        /// sub-tabs are visited: views one level down with this report as parent, other reports
        /// recursively one level down, and views two levels down. Finally it updates the group
        /// list, the "group/report" string under the report's model, the super parent, the level
        /// entry, the parent's child list and the parent's model list.
        /// </summary>
        public static bool SetReportDetailFromTab(Dictionary<int, ChildReportDetail> childReportDetailData,
            Dictionary<int, ChildViewDetail> childViewDetailData,
            ReportConfigCache.ReportGroupTab tab, int groupId,
            Dictionary<string, List<string>> persistentModelData, int level,
            Dictionary<int, Dictionary<string, Dictionary<string, List<dynamic>>>> LevelBasedDetail, Dictionary<int, Dictionary<int, List<int>>> parentReportIdBasedChildList,
            Dictionary<int, List<string>> persistentModelInParentReportId, int superParentReportId)


        {
            try
            {
                if (childReportDetailData.NotContainsKey(tab.configTypeId))
                {
                    childReportDetailData[tab.configTypeId] = new ChildReportDetail();
                    var childReportDetail = childReportDetailData[tab.configTypeId];
                    var reports = (ReportConfigCache.reportsById[0]);

                    childReportDetail.reportId = tab.configTypeId;
                    childReportDetail.name = reports[tab.configTypeId].reportName;
                    childReportDetail.persistentModel = reports[tab.configTypeId].persistentModel;
                    childReportDetail.presentInTheseGroupIds = new List<string>();
                    childReportDetail.presentInTheseParentReportIds = new List<int>();
                }
                if (!tab.tabs.IsNullOrEmpty())
                {
                    foreach (var child in tab.tabs.Values)
                    {
                        if (child.configType == (int)ProfiledAttributesConfigTypes.ChildView)
                        {
                            LoadChildViewDetail(childReportDetailData, childViewDetailData, child, groupId, tab.configTypeId, level + 1, LevelBasedDetail, parentReportIdBasedChildList, persistentModelInParentReportId, superParentReportId);
                        }
                        else if (child.configType == (int)ProfiledAttributesConfigTypes.ChildReport && child.configTypeId != tab.configTypeId)
                        {
                            // A child report with a different id is logged as an error but still
                            // recorded. A child with the same id is skipped, which stops direct
                            // self-recursion.
                            Log.Error($"{tab.configTypeId} ParentReportId Has {child.configTypeId} Child ReportId");
                            SetReportDetailFromTab(childReportDetailData, childViewDetailData, child, groupId, persistentModelData, level + 1, LevelBasedDetail, parentReportIdBasedChildList, persistentModelInParentReportId, superParentReportId);
                        }
                        // Views two levels down are recorded with this tab's report as their
                        // parent report, not with the child between them. Other grandchild types
                        // are ignored.
                        if (!child.tabs.IsNullOrEmpty())
                        {
                            foreach (var child1 in child.tabs.Values)
                            {
                                if (child1.configType == (int)ProfiledAttributesConfigTypes.ChildView)
                                {
                                    LoadChildViewDetail(childReportDetailData, childViewDetailData, child1, groupId, tab.configTypeId, level + 2, LevelBasedDetail, parentReportIdBasedChildList, persistentModelInParentReportId, superParentReportId);
                                }
                            }
                        }
                    }
                }
                // Group ids and "group/report" strings are added once each.
                // presentInTheseParentReportIds and the level and child lists gain an entry on
                // every visit, so a report reached twice appears twice there.
                if (!(childReportDetailData[tab.configTypeId].presentInTheseGroupIds).Contains($"{groupId}"))
                {
                    childReportDetailData[tab.configTypeId].presentInTheseGroupIds.Add($"{groupId}");
                }
                // Example: report 301 with model M, found in group 7, adds "7/301" to
                // persistentModelData["M"].
                var key = childReportDetailData[tab.configTypeId].persistentModel;
                if (persistentModelData.NotContainsKey(key)) persistentModelData[key] = new List<string>();
                if (!persistentModelData[key].Contains($"{groupId}/{tab.configTypeId}"))
                {
                    persistentModelData[key].Add($"{groupId}/{tab.configTypeId}");
                }

                childReportDetailData[tab.configTypeId].presentInTheseParentReportIds.Add(superParentReportId);
                StoreLevelBasedData(LevelBasedDetail, groupId, level, (int)ProfiledAttributesConfigTypes.ChildReport, childReportDetailData[tab.configTypeId]);
                StoreChildListInParentReportId(superParentReportId, (int)ProfiledAttributesConfigTypes.ChildReport, tab.configTypeId, parentReportIdBasedChildList);
                if (persistentModelInParentReportId.NotContainsKey(superParentReportId)) persistentModelInParentReportId[superParentReportId] = new List<string>();
                if (!persistentModelInParentReportId[superParentReportId].Contains(childReportDetailData[tab.configTypeId].persistentModel)) persistentModelInParentReportId[superParentReportId].Add(childReportDetailData[tab.configTypeId].persistentModel);
                return true;

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Records one child view tab. The detail takes its name from the default filter cache and
        /// its model from the parent report. It is created only on the first visit, so groupId
        /// reflects that visit. Each visit appends the super parent and adds level and child-list
        /// entries, while the "group/parent" string is added only once.
        /// </summary>
        public static bool LoadChildViewDetail(Dictionary<int, ChildReportDetail> childReportDetailData,
                    Dictionary<int, ChildViewDetail> childViewDetailData,
                    ReportConfigCache.ReportGroupTab tab, int groupId, int parentReportId, int level,
                    Dictionary<int, Dictionary<string, Dictionary<string, List<dynamic>>>> LevelBasedDetail, Dictionary<int, Dictionary<int, List<int>>> parentReportIdBasedChildList,
                    Dictionary<int, List<string>> persistentModelInParentReportId, int superParentReportId)
        {
            try
            {
                if (childViewDetailData.NotContainsKey(tab.configTypeId))
                {
                    // The view is stored only once it is filled, so a lookup that throws below
                    // leaves no half-filled entry for a later visit.
                    var childViewDetail = new ChildViewDetail();
                    var highlightedTab = ReportConfigCache.defaultFilterCache[tab.configTypeId];
                    var reports = (ReportConfigCache.reportsById[0]);
                    childViewDetail.viewId = tab.configTypeId;
                    childViewDetail.groupId = groupId;
                    childViewDetail.name = highlightedTab.filterName;
                    childViewDetail.persistentModel = reports[parentReportId].persistentModel;
                    childViewDetail.presentInTheseReportIds = new List<string>();
                    childViewDetail.presentInTheseParentReportIds = new List<int>();
                    childViewDetailData[tab.configTypeId] = childViewDetail;
                }
                childViewDetailData[tab.configTypeId].presentInTheseParentReportIds.Add(superParentReportId);
                if (!childViewDetailData[tab.configTypeId].presentInTheseReportIds.Contains($"{groupId}/{parentReportId}"))
                {
                    childViewDetailData[tab.configTypeId].presentInTheseReportIds.Add($"{groupId}/{parentReportId}");
                }
                StoreLevelBasedData(LevelBasedDetail, groupId, level, (int)ProfiledAttributesConfigTypes.ChildView, childViewDetailData[tab.configTypeId]);
                StoreChildListInParentReportId(superParentReportId, (int)ProfiledAttributesConfigTypes.ChildView, tab.configTypeId, parentReportIdBasedChildList);
                return true;

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Files a detail under its group, level name and kind. Level 1 is "ReportLevel", level 2
        /// is "FilterLevel", and any other level is "ColumnLevel". ChildReport details go under
        /// "Reports", and every other type goes under "Filters". Example: a view at level 2 in
        /// group 7 is appended to LevelBasedDetail[7]["FilterLevel"]["Filters"].
        /// </summary>
        public static bool StoreLevelBasedData(Dictionary<int, Dictionary<string, Dictionary<string, List<dynamic>>>> LevelBasedDetail, int groupId, int level, int configType, dynamic childDetail)
        {
            try
            {
                string levelName = level switch
                {
                    1 => "ReportLevel",

                    2 => "FilterLevel",

                    _ => "ColumnLevel"
                };
                string type = configType == (int)ProfiledAttributesConfigTypes.ChildReport ? "Reports" : "Filters";
                if (LevelBasedDetail.NotContainsKey(groupId)) LevelBasedDetail[groupId] = new Dictionary<string, Dictionary<string, List<dynamic>>>();
                if (LevelBasedDetail[groupId].NotContainsKey(levelName)) LevelBasedDetail[groupId][levelName] = new Dictionary<string, List<dynamic>>();
                if (LevelBasedDetail[groupId][levelName].NotContainsKey(type)) LevelBasedDetail[groupId][levelName][type] = new List<dynamic>();
                LevelBasedDetail[groupId][levelName][type].Add(childDetail);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        /// <summary>
        /// Appends the child id under its parent and config type, creating the nested map and list
        /// on first use. Ids are not deduplicated.
        /// </summary>
        public static bool StoreChildListInParentReportId(int parentReportId, int configType, int configTypeId, Dictionary<int, Dictionary<int, List<int>>> parentReportIdBasedChildList)
        {
            try
            {
                if (parentReportIdBasedChildList.NotContainsKey(parentReportId)) parentReportIdBasedChildList[parentReportId] = new Dictionary<int, List<int>>();
                if (parentReportIdBasedChildList[parentReportId].NotContainsKey(configType)) parentReportIdBasedChildList[parentReportId][configType] = new List<int>();
                parentReportIdBasedChildList[parentReportId][configType].Add(configTypeId);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        /// <summary>
        /// Collects test findings in memory by case name and kind until PrintAllLog writes them
        /// out. All members are static, so entries persist across StartTest runs in the same
        /// process.
        /// </summary>
        public static class CustomLog
        {
            // outer Key = logCaseName,  => fileName
            // Inner Key = key is "Error"/"Info" => Key of the file
            //list Value = List of Values to be logged with the key
            public static Dictionary<string, Dictionary<string, List<string>>> LoggerFile { get; set; } = new Dictionary<string, Dictionary<string, List<string>>>();

            /// <summary>
            /// Adds an empty inner map for a new case name and leaves an existing one as it is, so
            /// Info and Error can call it on every write.
            /// </summary>
            public static bool RegisterLogger(string loggerName)
            {
                if (!LoggerFile.ContainsKey(loggerName))
                {
                    LoggerFile.Add(loggerName, new Dictionary<string, List<string>>());
                }
                return true;
            }
            /// <summary>
            /// Appends to the case's "Info" list, creating the list on first use; messages keep
            /// their insertion order.
            /// </summary>
            public static bool Info(string loggerName, string logValue)
            {
                RegisterLogger(loggerName);
                if (!LoggerFile[loggerName].ContainsKey("Info"))
                {
                    LoggerFile[loggerName]["Info"] = new List<string>();
                }
                LoggerFile[loggerName]["Info"].Add(logValue);
                return true;
            }
            /// <summary>
            /// Works like Info for the "Error" list. The two lists of a case are separate, so
            /// printing does not interleave them by time.
            /// </summary>
            public static bool Error(string loggerName, string logValue)
            {
                RegisterLogger(loggerName);
                if (!LoggerFile[loggerName].ContainsKey("Error"))
                {
                    LoggerFile[loggerName]["Error"] = new List<string>();
                }
                LoggerFile[loggerName]["Error"].Add(logValue);
                return true;
            }
            /// <summary>
            /// Prints a header for each case name, then each of that case's lists: Info lines
            /// through InfoWithoutMethod and Error lines through ErrorWithoutMethod. The map is not
            /// cleared afterwards.
            /// </summary>
            public static bool PrintAllLog()
            {
                foreach (var item in LoggerFile)
                {
                    Log.InfoWithoutMethod(Environment.NewLine + Environment.NewLine + Environment.NewLine + "----------------------------------------------------------- " + item.Key + " Case logs -----------------------------------------------------------------" + Environment.NewLine);
                    foreach (var kvp in item.Value)
                    {
                        if (kvp.Key == "Info")
                        {
                            foreach (var v in kvp.Value)
                            {
                                Log.InfoWithoutMethod(v);
                            }
                        }
                        else if (kvp.Key == "Error")
                        {
                            foreach (var v in kvp.Value)
                            {
                                Log.ErrorWithoutMethod(v);
                            }
                        }
                    }
                }
                return true;
            }
        }
    }
}
