/*
 * Builds chart and dashboard data for reports. It checks report access, turns requested group-by
 * and aggregate columns into NHibernate projections, runs them through a generic query that is
 * closed over the report's mapped class by reflection, and reshapes the rows into dictionaries
 * with converted, labelled values. GetGroupByAggregationData is the main path: GetProjectionList,
 * then GetAggregatedDataForGroupByHelper, then MergeGroupByResults, TransformKeys and
 * TransformListOfValues, or the single-value TransformSingleValue when there is no grouping.
 * Columns backed by a multi-valued transformer are queried apart as raw value plus row count, and
 * are expanded and recounted in memory. Every row follows one layout: group-by columns first, then
 * ordinary aggregates, then multi-valued aggregates.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.DataBase.Pgsql;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.ReportChart;
using Zalmevan.ProductCore.Essentials.ReportChart.Util;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Utils;
using Humanizer;
using NHibernate;
using NHibernate.Criterion;
using AppSettings = Zalmevan.ProductCore.AppEnvironment.AppSettings;

namespace Zalmevan.ProductCore.Essentials.Dashboard;

#region Class Declaration

/// <summary>
/// Every member is static and the class holds no mutable state of its own; results depend on the
/// attribute and report caches and on the database session opened per query.
/// </summary>
public class DataViewModelGenerator
{
    /// <summary>
    /// To determine the access permission for the given report id
    /// </summary>
    /// <param name="reportId"></param>
    /// <returns></returns>
    public static bool DoWeHaveGivenReportAccess(int reportId)
    {
        // The whole decision is delegated to ReportAccessVerifier; GetDataViewModel returns null
        // whenever this is false, so a denied report looks the same to callers as an unsupported
        // one.
        return ReportAccessVerifier.Verify(reportId);
    }

    /// <summary>
    /// By default it handles charts. 
    /// To handle other query instance types, extend required condition checking in first if
    /// </summary>
    /// <param name="dashboardMetadataModelObject"></param>
    /// <param name="dashboardId"></param>
    /// <returns></returns>
    public static object GetDataViewModel(DashboardMetadataModelObject dashboardMetadataModelObject, int dashboardId)
    {
        // Only the case-sensitive pair mainSourceType "Reports" with queryInstanceType "chart"
        // produces data. Any other combination, denied access or an exception inside chart
        // preparation ends in the shared null return. These checks sit outside the try block, so a
        // null mainSourceType or metaData throws to the caller instead of being logged.
        var mainSourceType = dashboardMetadataModelObject.mainSourceType;

        if (mainSourceType.Equals("Reports"))
        {
            var reportDetails = dashboardMetadataModelObject.metaData.reportDetails;
            var reportId = reportDetails.reportId;
            var doWeHaveAccess = DoWeHaveGivenReportAccess(reportId);

            if (doWeHaveAccess)
            {
                var queryInstanceType = dashboardMetadataModelObject.metaData.queryInstanceType;
                if (queryInstanceType.Equals("chart"))
                {
                    try
                    {
                        var chart = dashboardMetadataModelObject.metaData.chart;

                        var mainPayload = chart.mainPayload;
                        var queryParamObject = chart.queryParamObject;
                        var unSavedFilterId = queryParamObject.unSavedFilterId;
                        var usId = queryParamObject.usId;

                        // Dashboard widgets never carry a grid filter, so an empty filter name and
                        // a false flag are always passed to the shared chart builder.
                        var gridFilterName = "";
                        var isGridFilterApplied = false;

                        // The dashboard id is passed through so the shared chart preparation can
                        // tell this request apart from a plain report view.
                        var data = ReportChartHelper.PrepareCharts(mainPayload, reportId, unSavedFilterId, usId,
                            gridFilterName,
                            isGridFilterApplied, dashboardId);
                        return data;
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged and swallowed, so control falls through to the
                        // null return instead of failing the whole dashboard.
                        Log.Exception(ex, ex.Message, true);
                    }
                }
            }
        }

        return null;
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Maps a projection keyword to an NHibernate projection on one property. A null or empty
    /// keyword counts as "groupBy". "groupByCount" becomes COUNT(DISTINCT property), while "count"
    /// counts the non-null values of the property. For example ("sum", "size") gives SUM(size). The
    /// comparison is case-sensitive, so "Sum" is not recognised.
    /// </summary>
    public static IProjection GetProjection(string projectionType, string property)
    {
        if (string.IsNullOrEmpty(projectionType) || projectionType.Equals("groupBy"))
            return Projections.GroupProperty(Projections.Property(property));
        else if (projectionType.Equals("max"))
            return Projections.Max(Projections.Property(property));
        else if (projectionType.Equals("sum"))
            return Projections.Sum(Projections.Property(property));
        else if (projectionType.Equals("avg"))
            return Projections.Avg(Projections.Property(property));
        else if (projectionType.Equals("min"))
            return Projections.Min(Projections.Property(property));
        else if (projectionType.Equals("select"))
            return Projections.Property(property);
        else if (projectionType.Equals("groupByCount"))
            return Projections.CountDistinct(property);
        else if (projectionType.Equals("count")) return Projections.Count(Projections.Property(property));

        // An unknown keyword is logged and null is returned; the caller has to handle the missing
        // projection itself.
        Log.Error("No projection type is handled for '" + projectionType + "'");
        return null;
    }

    /// <summary>
    /// Reduces the rows of a multi-valued column to one number. Each row holds a raw stored value
    /// at index and its row count at index + 1, as produced by GroupProperty plus RowCount in
    /// GetProjectionList. MergeAggregationOnlyResults passes index i * 2, so each multi-valued
    /// column takes two adjacent slots.
    /// </summary>
    public static object SingleStatDataAggregatorForMultiValuedColumn(ReportConfig reportInfo,
        IList<object[]> data, int index,
        GroupByAggregationAttrObject attribute, ReportDetails reportDetails = null)
    {
        try
        {
            // An empty result returns 0 before any attribute lookup, so a filter that matches
            // nothing still gives a number.
            if (data.Count == 0)
            {
                return 0;
            }

            var attributeId = attribute.attributeId;
            var aggregationType = attribute.aggregationType;

            var attributeInfo =
                AttributesCache.GetAttributeInfo(reportInfo.persistentModel, attributeId);
            var reportId = reportInfo.reportId;
            // "count" weights each stored value by the number of values it expands into. For
            // example, a raw value that transforms into 3 entries and occurs in 4 rows adds 3 × 4
            // = 12 to the total.
            if (aggregationType.Equals("count"))
            {
                var totalCount = 0;
                foreach (var current in data)
                {
                    var groupKey = current[index];

                    // The row count comes back from the RowCount projection; Convert.ToInt32
                    // accepts it whatever integral type the driver returns.
                    var groupCount = Convert.ToInt32(current[index + 1]);
                    var transformedData = ChartValueTransformer.TransformMultiValue(reportId, groupKey, attributeInfo,
                        reportDetails);

                    totalCount += transformedData.Count * groupCount;
                }

                return totalCount;
            }

            // "groupByCount" counts distinct transformed entries across all rows. For example, raw
            // values expanding to {a, b} and {b, c} give {a, b, c}, which is 3. The row counts are
            // ignored because repeats add nothing to a distinct count.
            if (aggregationType.Equals("groupByCount"))
            {
                var countedData = new List<object>();

                foreach (var current in data)
                {
                    var groupKey = current[index];

                    var transformedData = ChartValueTransformer.TransformMultiValue(reportId, groupKey, attributeInfo,
                        reportDetails);
                    if (transformedData.Count <= 0) continue;
                    // Entries are boxed key/value pairs, so Contains treats two entries as equal
                    // only when both the raw key and the display value match.
                    foreach (var key in transformedData.Where(key => !countedData.Contains(key)))
                        countedData.Add(key);
                }

                var actualCount = countedData.Count;
                return actualCount;
            }

            // Any other aggregation type on a multi-valued column yields 0 rather than an error.
            return 0;
        }
        catch (Exception ex)
        {
            // Failures are logged and reported as 0, so one bad column does not drop the whole
            // single-stat response.
            Log.Exception(ex, ex.Message, true);
        }

        return 0;
    }

    /// <summary>
    /// Count-type results are plain tallies, not values in the attribute's unit, so both value
    /// transformers use this check to skip storage and duration conversion for them.
    /// </summary>
    private static bool IsCountTypeAggregateFunction(string aggregationType)
    {
        return aggregationType.EqualsAnyOf("count", "groupByCount");
    }

    /// <summary>
    /// Cached handle to the open generic query method, looked up by its name as a string. If that
    /// method is renamed or stops being public and static, this becomes null and every call through
    /// GetAggregatedDataForGroupByHelper fails into its empty-result fallback.
    /// </summary>
    public static readonly MethodInfo GetAggregatedDataForGroupByInfo = typeof(DataViewModelGenerator).GetMethod("GetAggregatedDataForGroupBy", BindingFlags.Public | BindingFlags.Static);

    /// <summary>
    /// Group-by types that produce a "Key" entry in each chart row. Apart from plain "groupBy",
    /// they only make sense for date-time attributes: GetProjectionList turns "groupBy:hour" into
    /// the hour of the day, merging the same hour across days, while "groupBy:hourly" and
    /// "groupBy:minute" truncate the timestamp.
    /// </summary>
    public static readonly string[] ValidGroupByAggregations =
    {
        "groupBy",
        "groupBy:hour",
        "groupBy:hourly",
        "groupBy:minute",
        "groupBy:monthly"
    };

    /// <summary>
    /// Aggregations whose results are treated as numbers and pass through unit conversion and
    /// rounding. Others that the projection builder accepts, such as "first" and "last", go through
    /// ValueTransformer.Transform instead.
    /// </summary>
    public static readonly string[] ValidNumericalAggregateFunctions =
    {
        "sum",
        "min",
        "max",
        "avg",
        "count",
        "groupByCount"
    };

    /// <summary>
    /// Translates the client's storageSize setting into a MemoryUnitSize. "Default" is deliberately
    /// absent, so IsNotDefaultClientStorageUnit rejects it, and the lookup is case-sensitive
    /// because the dictionary uses the default comparer.
    /// </summary>
    public static readonly Dictionary<string, MemoryUnitSize> ClientStorageUnitTypeToStorageEnum = new()
    {
        { "Byte", MemoryUnitSize.Byte },
        { "KB", MemoryUnitSize.KiloByte },
        { "MB", MemoryUnitSize.MegaByte },
        { "GB", MemoryUnitSize.GigaByte },
        { "TB", MemoryUnitSize.TeraByte },
    };

    /// <summary>
    /// Numeric overload used for chart series values. With skipUnitConversion set, or with a
    /// commonUnit of "Default" or "DefaultConversion", the value is only rounded and tagged "None",
    /// so the automatic K/M/B scaling of "DefaultConversion" is never applied here. Otherwise
    /// FinalValueConversion applies the fixed unit: for example 2500 with unit "K" and 2 decimal
    /// places gives (2.5, "K").
    /// </summary>
    internal static ValueTuple<double, string> TransformSingleValue(double value, AttributeSettings attrSettings,
        bool skipUnitConversion = false)
    {
        if (skipUnitConversion || attrSettings.commonUnit.EqualsAnyOf("Default", "DefaultConversion"))
        {
            return new ValueTuple<double, string>(
                RoundOffToSpecifiedDecimalPoints(value, attrSettings.decimalPlaces), "None");
        }

        return FinalValueConversion(value, attrSettings.commonUnit, attrSettings.decimalPlaces);
    }

    /// <summary>
    /// Entry point for a chart request with group-by and/or aggregate columns. It has three
    /// outcomes: a row list when grouping is requested, a single dictionary of values when only
    /// aggregates are requested, or null when neither is present or when anything throws. The
    /// elapsed query and transform time is reported in the response.
    /// </summary>
    public static ChartAPIResponseToClient GetGroupByAggregationData(
        GroupByAggregationRequestBodyFormat body,
        int reportId, int dashboardId)
    {
        // Both are outputs of the intermediate-model preparation and are read again in the finally
        // block; the lock is released only when both show that one was taken.
        var shouldCollectRecordID = false;
        object lockObj = null;
        var stopWatch = new Stopwatch();
        try
        {
            stopWatch.Start();
            var reportDetails = body.reportDetails;
            // An empty ReportDetails stands in for a missing one so that the cache lookups and
            // transformers below can always dereference it.
            reportDetails ??= new ReportDetails();

            #region Schedule Report and Dashboard Handling
            
            // Runs before the report configuration is read or any query is built, and may hand
            // back a lock object that this method keeps until its finally block.
            IntermediateViewGenerator.CommonComputationPartForIntermediatePersistentModel(reportId, reportDetails,
                out shouldCollectRecordID, out lockObj, false,dashboardId : dashboardId);
            #endregion

            #region Common

            var groupByAttributes = body.groupByAggregation.groupByColumns;
            var aggregateAttributes = body.groupByAggregation.aggregateColumns;
            var doesAggregateAttributePresent = aggregateAttributes.Count > 0;

            // The configuration is taken from the cache keyed by both the details and the id, so
            // the same report id can resolve to different persistent models depending on the
            // request.
            var reportInfo = ReportConfigCache.GetByReportDetails(reportDetails, reportId);
            var isMultiValueTransformerPresent = false;
            var multiValuedAggregatedAttributes = new List<GroupByAggregationAttrObject>();
            var otherTypesOfAggregatedAttributes = new List<GroupByAggregationAttrObject>();

            // Splits aggregate columns into multi-valued and ordinary ones, keeping request order
            // in each list. This split fixes the row layout used below: ordinary aggregates come
            // right after the group-by columns and multi-valued ones after them, matching what
            // GetProjectionList and the merge step produce.
            for (var i = 0; i < aggregateAttributes.Count; i++)
            {
                var attrInfo = AttributesCache.GetAttributeInfo(reportInfo.persistentModel,
                    aggregateAttributes[i].attributeId);
                if (AttributesUtil.IsMultiValueTransformer(reportInfo.reportId, attrInfo))
                {
                    isMultiValueTransformerPresent = true;
                    multiValuedAggregatedAttributes.Add(aggregateAttributes[i]);
                }
                else
                {
                    otherTypesOfAggregatedAttributes.Add(aggregateAttributes[i]);
                }
            }

            // Only the flag matters here. A multi-valued group-by column also turns off SQL
            // paging, because expanding its values changes the number of rows after the query.
            for (var i = 0; i < groupByAttributes.Count; i++)
            {
                var attrInfo = AttributesCache.GetAttributeInfo(reportInfo.persistentModel,
                    groupByAttributes[i].attributeId);

                if (!AttributesUtil.IsMultiValueTransformer(reportInfo.reportId, attrInfo)) continue;
                isMultiValueTransformerPresent = true;
                break;
            }

            #endregion

            #region Handle Grouping

            // Grouping path. Every row is built as group-by keys followed by aggregate values, and
            // then passes through key transformation, value conversion and, for multi-valued data,
            // an in-memory sort and limit.
            if (groupByAttributes.Count > 0)
            {
                var projectionObj =
                    GetProjectionList(reportId, reportInfo, groupByAttributes, aggregateAttributes, out var sortOptions);

                var chartData = new List<Dictionary<string, object>>();

                // A positive limit becomes the SQL page size starting at row 0; otherwise -1 means
                // "no paging". For example, a limit of 10 fetches the first 10 groups, unless
                // multi-valued attributes are present, in which case the limit is applied later in
                // memory.
                var startingNum = body.groupByAggregation.limit > 0 ? body.groupByAggregation.limit : -1;

                var queryResult = GetAggregatedDataForGroupByHelper(projectionObj, body.groupByAggregation,
                    isMultiValueTransformerPresent, reportInfo, reportDetails, sortOptions, 0, startingNum);

                IList<object[]> basicResults = new List<object[]>();

                // With any aggregate column, or more than one group-by column, the query returns
                // object[] rows that have to be merged with the multi-valued results. A lone
                // group-by column comes back as plain scalars, which are wrapped into one-element
                // rows so the loop below can index them the same way.
                if (doesAggregateAttributePresent || groupByAttributes.Count > 1)
                {
                    basicResults = MergeGroupByResults(queryResult, body.groupByAggregation, reportInfo,reportDetails);
                }
                else if (queryResult.groupByResultsForSingleGroupByAttrAlone.Count > 0)
                {
                    foreach (var category in queryResult.groupByResultsForSingleGroupByAttrAlone)
                    {
                        basicResults.Add(new[] { category });
                    }
                }

                // Converts each positional row into a dictionary keyed by the client's
                // attributeKey and valueKey. Group-by values are wrapped as {"Key": value} so that
                // TransformKeys can later replace the key and add "RawKey" in place.
                for (var i = 0; i < basicResults.Count; i++)
                {
                    var data = basicResults[i];

                    var dict = new Dictionary<string, object>();
                    for (var gg = 0; gg < groupByAttributes.Count; gg++)
                    {
                        var attribute = groupByAttributes[gg];
                        var attributeInfo =
                            AttributesCache.GetAttributeInfo(reportInfo.persistentModel, attribute.attributeId);
                        // A group-by column whose type is not listed, such as "select", gets no
                        // dictionary entry, but its value still occupies position gg in the row.
                        if (attribute.aggregationType.EqualsAnyOf(ValidGroupByAggregations))
                        {
                            dict.Add(attribute.attributeKey, new Dictionary<string, object> { { "Key", data[gg] } });
                        }
                    }

                    for (var ag = 0; ag < otherTypesOfAggregatedAttributes.Count; ag++)
                    {
                        var attribute = otherTypesOfAggregatedAttributes[ag];
                        if (attribute.aggregationType.EqualsAnyOf("count", "groupByCount", "min", "max", "sum", "avg",
                            "first", "last"))
                        {
                            var key = attribute.valueKey;
                            // Ordinary aggregate ag sits right after the group-by block. For
                            // example, with 2 group-by columns, ag = 1 reads data[3].
                            dict.Add(key, data[groupByAttributes.Count + ag]);
                        }
                    }

                    for (var ag = 0; ag < multiValuedAggregatedAttributes.Count; ag++)
                    {
                        var attribute = multiValuedAggregatedAttributes[ag];
                        if (attribute.aggregationType.EqualsAnyOf("count", "groupByCount"))
                        {
                            var key = attribute.valueKey;
                            // Multi-valued aggregates follow both blocks. For example, with 2
                            // group-by columns and 3 ordinary aggregates, ag = 0 reads data[5].
                            dict.Add(key,
                                data[groupByAttributes.Count + otherTypesOfAggregatedAttributes.Count + ag]);
                        }
                    }

                    chartData.Add(dict);
                }

                List<Dictionary<string, object>> transformedAndSeparatedListForAdvancedTransformers = null;
                // For a single multi-valued group-by column with a client transformer, a parallel
                // list is built as well. Each source row keeps all of its expanded labels together
                // as "Keys" and "RawKeys" instead of being split into one row per label.
                if (groupByAttributes.Count == 1)
                {
                    var groupByAttribute = groupByAttributes[0];
                    var attributeInfo =
                        AttributesCache.GetAttributeInfo(reportInfo.persistentModel, groupByAttribute.attributeId);
                    if (DoesClientTransformerPresent(reportId, attributeInfo, reportDetails) &&
                        AttributesUtil.IsMultiValueTransformer(reportId, attributeInfo))
                    {
                        transformedAndSeparatedListForAdvancedTransformers =
                            new List<Dictionary<string, object>>();
                        for (var i = 0; i < basicResults.Count; i++)
                        {
                            var data = basicResults[i];
                            var dataEntry = new Dictionary<string, object>();
                            var keys = new List<object>();
                            var rawKeys = new List<object>();
                            foreach (var kvp in
                                ChartValueTransformer.TransformMultiValue(reportId, data[0], attributeInfo,
                                    reportDetails))
                            {
                                keys.Add(kvp.Value);
                                rawKeys.Add(kvp.Key);
                            }

                            dataEntry.Add(groupByAttribute.attributeKey,
                                new Dictionary<string, object> { { "Keys", keys }, { "RawKeys", rawKeys } });
                            for (var ag = 0; ag < aggregateAttributes.Count; ag++)
                            {
                                // Reads aggregate values straight after the single group-by
                                // column, in the order of the full aggregate list, not the split
                                // lists used for chartData.
                                dataEntry.Add(aggregateAttributes[ag].valueKey, data[ag + 1]);
                            }

                            transformedAndSeparatedListForAdvancedTransformers.Add(dataEntry);
                        }

                        // Converts the parallel list's values in place; null info lists mean no
                        // per-row humanized text is collected for it.
                        for (var ag = 0; ag < aggregateAttributes.Count; ag++)
                        {
                            var attribute = aggregateAttributes[ag];
                            TransformListOfValues(reportInfo, transformedAndSeparatedListForAdvancedTransformers,
                                attribute, null, null, reportDetails);
                        }
                    }
                }

                var lablesBasedOnAttributes = new Dictionary<string, List<List<object>>>();

                #region Client Transformer

                // TransformKeys may return a new list: with a multi-valued group-by it expands and
                // regroups rows, so chartData has to be replaced rather than relied on as mutated
                // in place.
                ValueTuple<List<Dictionary<string, object>>, Dictionary<string, List<List<object>>>> onResult =
                    TransformKeys(reportInfo, groupByAttributes, aggregateAttributes, chartData, reportDetails);
                chartData = onResult.Item1;
                lablesBasedOnAttributes = onResult.Item2;

                var commonConversionUnitsForEachAttribute = new List<MetaDataObjectForGroupByAggregation>();
                var transformedValuesAdditonalInfo =
                    new List<Dictionary<string, Dictionary<string, string>>>();
                var individualValuesInfo = new List<Dictionary<string, Dictionary<string, object>>>();

                // Value conversion runs after TransformKeys, so it works on the final rows. The
                // per-row info lists it fills are indexed by position in that final list, which
                // the response must keep aligned.
                for (var k = 0; k < aggregateAttributes.Count; k++)
                {
                    var attribute = aggregateAttributes[k];
                    var resultTuple =
                        TransformListOfValues(reportInfo, chartData, attribute, transformedValuesAdditonalInfo,
                            individualValuesInfo, reportDetails);

                    var humanizedTimeUnit = resultTuple.Item1;
                    var commonConversionUnit = resultTuple.Item2;

                    // One metadata entry per requested aggregate, in request order, carrying the
                    // humanized unit and the common conversion unit returned by the value
                    // transformer.
                    var commonConversionUnitObj = new MetaDataObjectForGroupByAggregation(
                        attribute.aggregationType,
                        attribute.attributeId,
                        humanizedTimeUnit,
                        MetaDataObjectForGroupByAggregation.Value,
                        new Dictionary<string, object>
                            { { "commonConversionUnit", commonConversionUnit } });
                    commonConversionUnitsForEachAttribute.Add(commonConversionUnitObj);
                }

                #endregion

                #region Multi Value Handling

                // Multi-valued expansion and regrouping happen in memory after the query, so
                // ordering and the row limit are applied again here. The first group-by column
                // with a sort setting wins; only when none has one is the first sorted aggregate
                // column used.
                if (isMultiValueTransformerPresent)
                {
                    GroupByAggregationAttrObject attributeUsedForSorting = null;
                    var isSortingAppliedOnGrpByAttr = false;
                    for (var i = 0; i < groupByAttributes.Count; i++)
                    {
                        if (groupByAttributes[i].sortValue != SortOrder.None)
                        {
                            attributeUsedForSorting = groupByAttributes[i];
                            isSortingAppliedOnGrpByAttr = true;
                            break;
                        }
                    }

                    if (attributeUsedForSorting == null)
                    {
                        for (var i = 0; i < aggregateAttributes.Count; i++)
                        {
                            if (aggregateAttributes[i].sortValue != SortOrder.None)
                            {
                                attributeUsedForSorting = aggregateAttributes[i];
                                break;
                            }
                        }
                    }

                    if (attributeUsedForSorting != null)
                    {
                        var keyName = isSortingAppliedOnGrpByAttr
                            ? attributeUsedForSorting.attributeKey
                            : attributeUsedForSorting.valueKey;
                        var isAsc = attributeUsedForSorting.sortValue == SortOrder.Asc;
                        chartData.Sort((el1, el2) =>
                        {
                            try
                            {
                                // Group-by sorting compares the display "Key" strings ordinally,
                                // so "B" comes before "a". A non-string key fails the cast; the
                                // exception is logged and the pair is treated as equal.
                                if (isSortingAppliedOnGrpByAttr)
                                {
                                    var el1AdvancedValueDict =
                                        (Dictionary<string, object>)el1[keyName];
                                    var el2AdvancedValueDict =
                                        (Dictionary<string, object>)el2[keyName];

                                    if (isAsc)
                                    {
                                        return string.Compare((string)el1AdvancedValueDict["Key"],
                                            (string)el2AdvancedValueDict["Key"],
                                            StringComparison.Ordinal);
                                    }

                                    return string.Compare((string)el2AdvancedValueDict["Key"],
                                        (string)el1AdvancedValueDict["Key"], StringComparison.Ordinal);
                                }

                                // Aggregate sorting converts both values to double. Values that
                                // cannot be converted are caught and treated as equal, like the
                                // case above.
                                if (isAsc)
                                {
                                    return Convert.ToDouble(el1[keyName])
                                        .CompareTo(Convert.ToDouble(el2[keyName]));
                                }

                                return Convert.ToDouble(el2[keyName])
                                    .CompareTo(Convert.ToDouble(el1[keyName]));
                            }
                            catch (Exception ex)
                            {
                                Log.Exception(ex);
                                return 0;
                            }
                        });
                    }

                    // The limit is cut only after sorting, so the top N rows are kept. For
                    // example, a limit of 5 over 12 regrouped rows keeps the first 5 in sort
                    // order.
                    if (body.groupByAggregation.limit > 0 && chartData.Count > body.groupByAggregation.limit)
                    {
                        chartData = chartData.GetRange(0, body.groupByAggregation.limit);
                    }
                }

                #endregion

                // Stopped before building the response, so the reported milliseconds cover the
                // query and transformations but not serialisation.
                stopWatch.Stop();

                var responseObj =
                    new ChartAPIResponseToClient(chartData, body.groupByAggregation,
                        commonConversionUnitsForEachAttribute, reportDetails,
                        stopWatch.ElapsedMilliseconds)
                    {
                        labelsBasedOnAttributes = lablesBasedOnAttributes
                    };

                // The optional response members are set only when they have content, so otherwise
                // they keep whatever default the response type gives them.
                if (transformedAndSeparatedListForAdvancedTransformers != null)
                {
                    responseObj.multiValueAttributeLabelsSeparated =
                        transformedAndSeparatedListForAdvancedTransformers;
                }

                if (transformedValuesAdditonalInfo.Count > 0)
                {
                    responseObj.transformedValuesAdditonalInfo = transformedValuesAdditonalInfo;
                }

                if (individualValuesInfo.Count > 0)
                {
                    responseObj.individualValuesInfo = individualValuesInfo;
                }

                return responseObj;
            }

            #endregion

            #region Single Stat Handling

            else if (aggregateAttributes.Count > 0)
            {
                // Single-stat path, with no group-by columns. The projection list then holds only
                // aggregates, so the query yields at most one row, and each value is converted on
                // its own rather than to a common unit for a column.
                var projectionObj =
                    GetProjectionList(reportId, reportInfo, groupByAttributes, aggregateAttributes,
                        out var sortOptions);

                // Paging arguments are left at their defaults (0 and -1) because a single
                // aggregate row needs none.
                var queryResult = GetAggregatedDataForGroupByHelper(projectionObj, body.groupByAggregation,
                    isMultiValueTransformerPresent, reportInfo, reportDetails, sortOptions);

                var queryResultForOnlySimpleAggregations = queryResult.simpleMultiGrpByOrAggrResult;

                var aggregatedData = new Dictionary<string, object>();
                var commonConversionUnitsForEachAttribute = new List<MetaDataObjectForGroupByAggregation>();
                var individualValuesInfo = new Dictionary<string, Dictionary<string, object>>();

                for (var i = 0; i < otherTypesOfAggregatedAttributes.Count; i++)
                {
                    var humanizedTimeUnit = "";

                    var attribute = otherTypesOfAggregatedAttributes[i];
                    var attributeId = attribute.attributeId;
                    var aggregationType = attribute.aggregationType;
                    var key = attribute.valueKey;
                    var commonConversionUnit = "None";

                    // Expects exactly one non-empty result row. Otherwise the value key is left
                    // out of aggregatedData, while the metadata entry is still added with an empty
                    // humanized unit and "None".
                    if (queryResultForOnlySimpleAggregations.Count == 1 &&
                        queryResultForOnlySimpleAggregations[0].Length != 0)
                    {
                        // SQL aggregates such as SUM over no matching rows come back as null;
                        // those are shown as 0.
                        var data = queryResultForOnlySimpleAggregations[0][i] ?? 0;
                        // Only ordinary aggregates collect per-value details; the multi-valued
                        // loop below passes no details dictionary.
                        var result = TransformSingleValue(reportInfo, data, attribute,
                            individualValueInfo: individualValuesInfo, reportDetails: reportDetails);
                        aggregatedData.Add(key, result.Item1);
                        // In this overload's tuple, Item2 is the humanized unit and Item3 the
                        // common conversion unit, which differs from the two-item tuple returned
                        // by TransformListOfValues.
                        commonConversionUnit = result.Item3;
                        humanizedTimeUnit = result.Item2;
                    }

                    var commonConversionUnitObj = new MetaDataObjectForGroupByAggregation(
                        aggregationType,
                        attributeId,
                        humanizedTimeUnit,
                        MetaDataObjectForGroupByAggregation.Value,
                        new Dictionary<string, object>
                            { { "commonConversionUnit", commonConversionUnit } });
                    commonConversionUnitsForEachAttribute.Add(commonConversionUnitObj);
                }

                for (var i = 0; i < multiValuedAggregatedAttributes.Count; i++)
                {
                    var humanizedTimeUnit = "";

                    var attribute = multiValuedAggregatedAttributes[i];
                    var attributeId = attribute.attributeId;
                    var aggregationType = attribute.aggregationType;
                    var key = attribute.valueKey;
                    var otherValuesLength = otherTypesOfAggregatedAttributes.Count;
                    var commonConversionUnit = "None";

                    if (queryResultForOnlySimpleAggregations.Count == 1 &&
                        queryResultForOnlySimpleAggregations[0].Length != 0)
                    {
                        // Multi-valued results were appended after the ordinary ones when the
                        // query merged them. For example, with 2 ordinary aggregates, multi-valued
                        // column i = 0 is read from index 2.
                        var data = queryResultForOnlySimpleAggregations[0][otherValuesLength + i];
                        var result =
                            TransformSingleValue(reportInfo, data, attribute, reportDetails: reportDetails);
                        aggregatedData.Add(key, result.Item1);
                        commonConversionUnit = result.Item3;
                        humanizedTimeUnit = result.Item2;
                    }

                    var commonConversionUnitObj = new MetaDataObjectForGroupByAggregation(
                        aggregationType,
                        attributeId,
                        humanizedTimeUnit,
                        MetaDataObjectForGroupByAggregation.Value,
                        new Dictionary<string, object>
                            { { "commonConversionUnit", commonConversionUnit } });
                    commonConversionUnitsForEachAttribute.Add(commonConversionUnitObj);
                }


                stopWatch.Stop();

                var responseObj =
                    new ChartAPIResponseToClient(aggregatedData, body.groupByAggregation,
                        commonConversionUnitsForEachAttribute, reportDetails,
                        stopWatch.ElapsedMilliseconds);
                if (individualValuesInfo.Count > 0)
                {
                    responseObj.individualValuesInfo = individualValuesInfo;
                }

                return responseObj;
            }

            #endregion
        }
        catch (Exception ex)
        {
            // Any failure is logged and the method falls through to return null after the finally
            // block has run.
            Log.Exception(ex);
        }
        finally
        {
            // Monitor.IsEntered only reports the current thread's ownership, so this loop undoes
            // every nested entry this thread holds on lockObj and never touches a lock held by
            // another thread.
            if (shouldCollectRecordID && lockObj != null)
            {
                while (Monitor.IsEntered(lockObj))
                {
                    Monitor.Exit(lockObj);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Cartesian product of two value lists as two-element rows. For example, [a, b] and [x, y]
    /// give [a,x], [a,y], [b,x], [b,y]; if either list is empty the result is empty.
    /// </summary>
    private static List<List<KeyValuePair<object, string>>> CombineTwoOneDimensionalList(
        List<KeyValuePair<object, string>> matrix1, List<KeyValuePair<object, string>> matrix2)
    {
        var finalmatrix = new List<List<KeyValuePair<object, string>>>();
        foreach (var num1 in matrix1)
        {
            foreach (var num2 in matrix2)
            {
                finalmatrix.Add(new List<KeyValuePair<object, string>>
                {
                    new(num1.Key, num1.Value),
                    new(num2.Key, num2.Value)
                });
            }
        }

        return finalmatrix;
    }

    /// <summary>
    /// Extends each existing combination with each entry of the next list, copying the row each
    /// time so that no two results share a list. For example, 4 two-element rows and [p, q] give 8
    /// three-element rows.
    /// </summary>
    private static List<List<KeyValuePair<object, string>>> ExpandItemsByMultiplication(
        List<List<KeyValuePair<object, string>>> mainMatrix, List<KeyValuePair<object, string>> subMatrix)
    {
        var finalmatrix = new List<List<KeyValuePair<object, string>>>();
        foreach (var rowFromMainMatrix in mainMatrix)
        {
            foreach (var columnFromSubMatrix in subMatrix)
            {
                var newRow = new List<KeyValuePair<object, string>>();
                foreach (var cell in rowFromMainMatrix)
                {
                    newRow.Add(new KeyValuePair<object, string>(cell.Key, cell.Value));
                }

                newRow.Add(new KeyValuePair<object, string>(columnFromSubMatrix.Key, columnFromSubMatrix.Value));
                finalmatrix.Add(newRow);
            }
        }

        return finalmatrix;
    }

    /// <summary>
    /// True when a client transformer name is configured for the attribute in this report and
    /// details context; an empty or null name means none.
    /// </summary>
    private static bool DoesClientTransformerPresent(int reportId, Attributes attributeInfo, ReportDetails reportDetails)
    {
        var transformerString =
            ValueTransformer.ValueTransformer.GetClientTransformerNameForAttribute(reportId, attributeInfo, reportDetails);
        return !string.IsNullOrEmpty(transformerString);
    }

    /// <summary>
    /// Rewrites group-by keys into display values and collects the label list for each group-by
    /// attributeKey. Labels are distinct by display value, in first-seen order, and hold [display,
    /// raw] for transformed keys or just [display] for plain ones. On an exception an empty pair is
    /// returned, not the input rows.
    /// </summary>
    private static ValueTuple<List<Dictionary<string, object>>, Dictionary<string, List<List<object>>>> TransformKeys(
        ReportConfig reportInfo, List<GroupByAggregationAttrObject> groupByAttributes,
        List<GroupByAggregationAttrObject> aggregateAttributes, List<Dictionary<string, object>> returnData,
        ReportDetails reportDetails = null)
    {
        try
        {
            var chartData = new List<Dictionary<string, object>>();
            var lablesBasedOnAttributes = new Dictionary<string, List<List<object>>>();
            var reportId = reportInfo.reportId;
            // Each group-by column falls into exactly one of these lists: multi-valued ones need
            // both a client transformer and a multi-value transformer, and the second list is the
            // exact complement.
            var multiValueAttributeList =
                groupByAttributes.Where(attribute => DoesClientTransformerPresent(reportId,
                    AttributesCache.GetAttributeInfo(reportInfo.persistentModel, attribute.attributeId),reportDetails) && AttributesUtil.IsMultiValueTransformer(reportId,AttributesCache.GetAttributeInfo(reportInfo.persistentModel,
                    attribute.attributeId))).ToList();
            var normalAndDateTimeAttributeList =
                groupByAttributes.Where(attr => !DoesClientTransformerPresent(reportId,
                    AttributesCache.GetAttributeInfo(reportInfo.persistentModel, attr.attributeId),reportDetails) || !AttributesUtil.IsMultiValueTransformer(reportId,AttributesCache.GetAttributeInfo(reportInfo.persistentModel,
                    attr.attributeId))).ToList();

            // chartData starts as the caller's own list, so on the non-multi-valued path the rows
            // are changed in place and the same instances are returned.
            chartData = returnData;

            // Creates an empty label list for every group-by key up front, so the direct
            // dictionary indexing below never misses.
            for (var i = 0; i < groupByAttributes.Count; i++)
            {
                var currentAttributeKey = groupByAttributes[i].attributeKey;
                if (!lablesBasedOnAttributes.ContainsKey(
                    currentAttributeKey))
                {
                    lablesBasedOnAttributes.Add(currentAttributeKey,
                        new List<List<object>>());
                }
            }

            #region MultiValued

            // Turns one row's group-by entry into its display form. Transformed values replace
            // "Key" and add "RawKey"; date-time attributes are transformed even without a client
            // transformer. Adding "RawKey" throws if it already exists, so this must run only once
            // per entry dictionary.
            void TransformData(Dictionary<string, object> dataObj, GroupByAggregationAttrObject chartAttribute)
            {
                var attributeKey = chartAttribute.attributeKey;
                var dataObjAdvancedValueDict = (Dictionary<string, object>)dataObj[attributeKey];
                var attrInfo =
                    AttributesCache.GetAttributeInfo(reportInfo.persistentModel,
                        chartAttribute.attributeId);
                if (DoesClientTransformerPresent(reportId,
                    attrInfo,reportDetails) || AttributesUtil.IsDateTimeInputType(attrInfo.inputType))
                {
                    var transformedValue =
                        ChartValueTransformer.Transform(reportId,
                            dataObjAdvancedValueDict["Key"],
                            attrInfo,
                            chartAttribute.aggregationType,reportDetails);
                    dataObjAdvancedValueDict["Key"] = transformedValue.Value;
                    dataObjAdvancedValueDict.Add("RawKey", transformedValue.Key);
                    // Labels are deduplicated by display value, so when two raw values show the
                    // same text, only the first raw value is kept as that label's raw key.
                    if (lablesBasedOnAttributes[attributeKey].Find(x =>
                        x.Count > 0 && x[0].Equals(transformedValue.Value)) == null)
                    {
                        lablesBasedOnAttributes[attributeKey]
                            .Add(new List<object> { transformedValue.Value, transformedValue.Key });
                    }
                }
                else
                {
                    // For plain keys the label is a string: booleans become lower-case "true" or
                    // "false", since Convert.ToString would give "True". Null or empty becomes
                    // "-", which is also written back into "Key"; other keys keep their original
                    // type in the row.
                    var tempStr =
                        dataObjAdvancedValueDict["Key"] != null &&
                        dataObjAdvancedValueDict["Key"].GetType() == typeof(bool)
                            ? ((bool)dataObjAdvancedValueDict["Key"] ? "true" : "false")
                            : Convert.ToString(dataObjAdvancedValueDict["Key"]);
                    if (string.IsNullOrEmpty(tempStr))
                    {
                        dataObjAdvancedValueDict["Key"] = tempStr = "-";
                    }

                    // Gives the same list as indexing by attributeKey, because every group-by key
                    // was added to the dictionary beforehand.
                    if (lablesBasedOnAttributes
                        .FirstOrDefault(entry => entry.Key.Equals(attributeKey)).Value.Find(x =>
                            x.Count > 0 && x[0].Equals(tempStr)) == null)
                    {
                        lablesBasedOnAttributes.FirstOrDefault(entry => entry.Key.Equals(attributeKey))
                            .Value.Add(new List<object> { tempStr });
                    }
                }
            }

            if (multiValueAttributeList.Count > 0)
            {
                var transformedAndSeparatedList =
                    new List<List<List<KeyValuePair<object, string>>>>();

                // Each source row is expanded into every combination of the display values of its
                // multi-valued group-by columns. A value that transforms into nothing is replaced
                // by a single (null, "-") entry, so the row is kept instead of vanishing from the
                // product.
                for (var i = 0; i < returnData.Count; i++)
                {
                    var dataObj = returnData[i];
                    var multiValues = new List<List<KeyValuePair<object, string>>>();

                    foreach (var groupByAttribute in multiValueAttributeList)
                    {
                        var individualListOfValues =
                            (Dictionary<string, object>)dataObj[groupByAttribute.attributeKey];
                        var attributeInfo =
                            AttributesCache.GetAttributeInfo(reportInfo.persistentModel,
                                groupByAttribute.attributeId);
                        var data = individualListOfValues["Key"];
                        var list = ChartValueTransformer.TransformMultiValue(reportId, data,
                            attributeInfo,reportDetails);
                        multiValues.Add(list.Count > 0
                            ? list
                            : new List<KeyValuePair<object, string>>
                            {
                                new(null, "-")
                            });
                    }

                    var expandedMultiValues =
                        new List<List<KeyValuePair<object, string>>>();
                    // With one multi-valued column every value becomes its own row; with more, the
                    // product is built pairwise and then widened. For example, [x, y] and [p, q,
                    // r] give 6 combinations.
                    if (multiValues.Count == 1)
                    {
                        foreach (var item in multiValues[0])
                            expandedMultiValues.Add(new List<KeyValuePair<object, string>>
                            {
                                new(item.Key, item.Value)
                            });
                    }
                    else
                    {
                        expandedMultiValues =
                            CombineTwoOneDimensionalList(multiValues[0], multiValues[1]);
                        if (multiValues.Count > 2)
                        {
                            for (var currCol = 2; currCol < multiValues.Count; currCol++)
                            {
                                expandedMultiValues = ExpandItemsByMultiplication(
                                    expandedMultiValues,
                                    multiValues[currCol]);
                            }
                        }
                    }

                    transformedAndSeparatedList.Add(expandedMultiValues);
                }

                var transformedAndSeparatedListOfDict =
                    new List<List<Dictionary<string, object>>>();
                // Index i lines up with returnData, because exactly one list of combinations was
                // added per source row.
                for (var i = 0; i < transformedAndSeparatedList.Count; i++)
                {
                    var tempList = new List<Dictionary<string, object>>();
                    var dataObj = returnData[i];
                    foreach (var entryList in transformedAndSeparatedList[i])
                    {
                        var temp = new Dictionary<string, object>();
                        for (var k = 0; k < multiValueAttributeList.Count; k++)
                        {
                            // Position k in a combination belongs to multiValueAttributeList[k],
                            // since the lists were multiplied in that order.
                            var entry = entryList[k];
                            var attributeKey = multiValueAttributeList[k].attributeKey;
                            temp.Add(attributeKey,
                                new Dictionary<string, object>
                                    { { "Key", entry.Value }, { "RawKey", entry.Key } });
                            if (lablesBasedOnAttributes[attributeKey].Find(x =>
                                x.Count > 0 && x[0].Equals(entry.Value)) == null)
                            {
                                lablesBasedOnAttributes[attributeKey]
                                    .Add(new List<object> { entry.Value, entry.Key });
                            }
                        }

                        // Plain group-by values are copied into a fresh dictionary for each
                        // combination before transforming, so the one-time "RawKey" addition
                        // happens per copy and the source row is left as it was.
                        for (var k = 0; k < normalAndDateTimeAttributeList.Count; k++)
                        {
                            var chartAttribute = normalAndDateTimeAttributeList[k];
                            var attributeKey = normalAndDateTimeAttributeList[k].attributeKey;
                            var multiValueObj =
                                (Dictionary<string, object>)dataObj[attributeKey];
                            temp.Add(attributeKey, new Dictionary<string, object>
                            {
                                { "Key", multiValueObj["Key"] }
                            });
                            TransformData(temp, chartAttribute);
                        }

                        // Aggregate values are copied unchanged, so every expanded combination
                        // carries the full aggregate of its source group until the regrouping
                        // below merges them.
                        for (var k = 0; k < aggregateAttributes.Count; k++)
                        {
                            var attributeKey = aggregateAttributes[k].valueKey;
                            temp.Add(attributeKey, dataObj[attributeKey]);
                        }

                        tempList.Add(temp);
                    }

                    transformedAndSeparatedListOfDict.Add(tempList);
                }

                //Adding group by count !!
                var groupedData = new Dictionary<string, Dictionary<string, object>>();
                // Counts how many expanded rows were folded into each group key; the average step
                // below divides by it.
                var groupedDataCount = new Dictionary<string, int>();

                foreach (var objList in transformedAndSeparatedListOfDict)
                {
                    foreach (var obj in objList)
                    {
                        // The group key is the concatenation of the display values in group-by
                        // order, with no separator, and null contributes nothing.
                        var uniqueAttributeConcatenatedStr = "";
                        for (var i = 0; i < groupByAttributes.Count; i++)
                        {
                            var groupByAttributeKey = groupByAttributes[i].attributeKey;
                            var data = (Dictionary<string, object>)obj[groupByAttributeKey];
                            uniqueAttributeConcatenatedStr += data["Key"]?.ToString();
                        }

                        // The first row seen for a key becomes that group's stored dictionary, and
                        // later rows are folded into it through GetValueByComparison. For example,
                        // sum values 3 then 5 give 8.
                        if (groupedData.ContainsKey(uniqueAttributeConcatenatedStr))
                        {
                            for (var i = 0; i < aggregateAttributes.Count; i++)
                            {
                                var attribute = aggregateAttributes[i];
                                var attributeKey = attribute.valueKey;
                                groupedData[uniqueAttributeConcatenatedStr][
                                    attributeKey] = GetValueByComparison(
                                    groupedData[uniqueAttributeConcatenatedStr][
                                        attributeKey], obj[attributeKey],
                                    attribute.aggregationType);
                            }

                            groupedDataCount[uniqueAttributeConcatenatedStr]++;
                        }
                        else
                        {
                            groupedDataCount.Add(uniqueAttributeConcatenatedStr, 1);
                            groupedData.Add(uniqueAttributeConcatenatedStr, obj);
                        }
                    }
                }

                //Making average calculation based on total count here...
                var normalAvgAggrAttrList = new List<GroupByAggregationAttrObject>();
                // "avg" values were added together by the default branch of GetValueByComparison,
                // so they are divided here by the number of merged rows. For example, averages 4
                // and 6 from two merged rows give (4 + 6) / 2 = 5, with no weighting by the
                // underlying row counts.
                for (var i = 0; i < aggregateAttributes.Count; i++)
                {
                    if (aggregateAttributes[i].aggregationType.Equals("avg"))
                    {
                        normalAvgAggrAttrList.Add(aggregateAttributes[i]);
                    }
                }

                if (normalAvgAggrAttrList.Count > 0)
                {
                    var grpKeys = groupedData.Keys;
                    foreach (var uniqueAttributeConcatenatedStr in grpKeys)
                    {
                        var count = groupedDataCount[uniqueAttributeConcatenatedStr];
                        // A group built from one row already holds its own average and is left
                        // alone.
                        if (count == 1)
                        {
                            continue;
                        }

                        for (var i = 0; i < normalAvgAggrAttrList.Count; i++)
                        {
                            var chartAttribute = normalAvgAggrAttrList[i];
                            var attributeKey = chartAttribute.valueKey;
                            var avgVal = Convert.ToDouble(
                                groupedData[uniqueAttributeConcatenatedStr][attributeKey]);
                            groupedData[uniqueAttributeConcatenatedStr][attributeKey] = avgVal / count;
                        }
                    }
                }

                // The regrouped dictionaries become the chart rows, and their labels were
                // collected during expansion.
                chartData = groupedData.Values.ToList();
            }

            #endregion
            #region Handle normal aggregate value type

            else if (normalAndDateTimeAttributeList.Count > 0)
            {
                //no need to do aggregation for group by types. but only for data point supplied by user
                for (var i = 0; i < chartData.Count; i++)
                {
                    // Without multi-valued group-by columns each row keeps its shape and only its
                    // group-by keys are transformed in place.
                    var keyValuePairs = chartData[i];
                    for (var j = 0;
                        j < normalAndDateTimeAttributeList.Count;
                        j++) //This will have data only when Group By is applied
                    {
                        var attribute = normalAndDateTimeAttributeList[j];
                        TransformData(keyValuePairs, attribute);
                    }
                }
            }

            #endregion
            return new ValueTuple<List<Dictionary<string, object>>, Dictionary<string, List<List<object>>>>(chartData,lablesBasedOnAttributes);
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }

        return new ValueTuple<List<Dictionary<string, object>>, Dictionary<string, List<List<object>>>>(new List<Dictionary<string, object>>(),new Dictionary<string, List<List<object>>>());
    }


    private static object GetValueByComparison(object oldValue, object newValue, string valueAggregationType)
    {
        // Folds two values of one aggregate column: "first" keeps the earlier value, "last" takes
        // the later one, "max" and "groupByCount" keep the larger, "min" the smaller, and every
        // other type, including "sum", "count" and "avg", adds them. For example, max of 3 and 7
        // is 7, and sum of 3 and 7 is 10.
        switch (valueAggregationType)
        {
            case "first":
                return oldValue;
            case "last":
                return newValue;
            case "max":
            case "groupByCount":
                return Convert.ToDouble(oldValue) < Convert.ToDouble(newValue) ? newValue : oldValue;
            case "min":
                return Convert.ToDouble(oldValue) > Convert.ToDouble(newValue) ? newValue : oldValue;
            default:
                return Convert.ToDouble(oldValue) + Convert.ToDouble(newValue);
        }
    }

    /// <summary>
    /// Picks one memory unit for a whole column so all values share a scale. Each non-null,
    /// non-zero value gets its own best unit, and the lowest MemoryUnitSize seen is kept. If every
    /// value is null or zero, Byte is returned.
    /// </summary>
    private static MemoryUnitSize
        GetCommonMemoryUnitForChartData(List<Dictionary<string, object>> chartData, string valueKey,
            MemoryUnitSize currentUnit)
    {
        var commonUnit = MemoryUnitSize.Byte;
        var firstEncounter = false;
        for (var i = 0; i < chartData.Count; i++)
        {
            var dataObj = chartData[i];
            var _val = dataObj[valueKey];
            if (_val == null)
            {
                continue;
            }

            var val = Convert.ToDouble(_val);
            //Since 0 appears in random internally, we are ignoring 0. if 0 is a valid value in future, this logic needs changes.
            if (val == 0) continue;
            var convertedUnit = GetBestMemoryUnit(val, currentUnit);
            if (firstEncounter)
            {
                if (convertedUnit < commonUnit)
                {
                    commonUnit = convertedUnit;
                }
            }
            else
            {
                commonUnit = convertedUnit;
                firstEncounter = true;
            }
        }

        return commonUnit;
    }

    /// <summary>
    /// Picks one time unit for a whole column. Unlike the memory version, the highest
    /// TimeUnitConverter value seen is kept. If every value is null or zero, Second is returned.
    /// </summary>
    private static TimeUnitConverter GetCommonTimeUnitForChartData(List<Dictionary<string, object>> chartData,
        string valueKey, TimeUnitConverter currentUnit)
    {
        var commonUnit = TimeUnitConverter.Second;
        var firstEncounter = false;
        for (var i = 0; i < chartData.Count; i++)
        {
            var dataObj = chartData[i];
            var _val = dataObj[valueKey];
            if (_val == null)
            {
                continue;
            }

            var val = Convert.ToDouble(_val);
            //Since 0 appears in random internally, we are ignoring 0. if 0 is a valid value in future, this logic needs changes.
            if (val == 0) continue;
            var convertedUnit = GetBestTimeUnit(val, currentUnit);
            if (firstEncounter)
            {
                if (convertedUnit > commonUnit)
                {
                    commonUnit = convertedUnit;
                }
            }
            else
            {
                commonUnit = convertedUnit;
                firstEncounter = true;
            }
        }

        return commonUnit;
    }

    private static bool IsNotDefaultClientStorageUnit(string value)
    {
        // "Default" is rejected explicitly even though the lookup would reject it anyway; other
        // names must match a dictionary key exactly, including case.
        return value != "Default" && ClientStorageUnitTypeToStorageEnum.ContainsKey(value);
    }

    private static bool IsNotDefaultClientTimeUnit(string value)
    {
        // Only these four exact, case-sensitive names count as an explicit client time unit;
        // anything else, such as "Week", falls back to automatic unit choice.
        var listOfValidUnits = new[] { "Second", "Minute", "Hour", "Day" };
        return value != "Default" && listOfValidUnits.Contains(value);
    }

    private static double GetTransformedDurationFromTimeSpan(TimeSpan timeSpan, string clientTimeUnit)
    {
        // Reads a duration in the client's unit. For example, a 90-minute span with "Hour" gives
        // 1.5; an unrecognised unit gives 0.
        switch (clientTimeUnit)
        {
            case "Second":
                return timeSpan.TotalSeconds;
            case "Minute":
                return timeSpan.TotalMinutes;
            case "Hour":
                return timeSpan.TotalHours;
            case "Day":
                return timeSpan.TotalDays;
        }

        return 0;
    }

    private static TimeUnitConverter GetTimeUnitEnumFromClientUnit(string clientUnit)
    {
        // Any name outside the four recognised units maps to Second.
        switch (clientUnit)
        {
            case "Second":
                return TimeUnitConverter.Second;
            case "Minute":
                return TimeUnitConverter.Minute;
            case "Hour":
                return TimeUnitConverter.Hour;
            case "Day":
                return TimeUnitConverter.Day;
        }

        return TimeUnitConverter.Second;
    }

    /// <summary>
    /// Converts through bytes using the memory extension methods; the same unit on both sides
    /// returns the value untouched, with no round trip.
    /// </summary>
    private static double TransformMemoryUnitValue(double value, MemoryUnitSize fromUnit, MemoryUnitSize toUnit)
    {
        if (fromUnit == toUnit)
            return value;

        var transformedInBytes = value.ConvertToBytes(fromUnit);
        return transformedInBytes.ConvertToMemoryUnitSize(toUnit);
    }

    /// <summary>
    /// Converts through a TimeSpan. For example, 90 Minute to Hour gives 1.5. Tick is accepted as a
    /// source unit, but a target other than Second, Minute, Hour or Day returns the input value
    /// unchanged.
    /// </summary>
    public static double TransformTimeUnitValue(double value, TimeUnitConverter fromUnit, TimeUnitConverter toUnit)
    {
        if (fromUnit == toUnit)
            return value;

        var timespan = GetTimeSpanFromUnit(value, fromUnit);
        switch (toUnit)
        {
            case TimeUnitConverter.Second:
                return timespan.TotalSeconds;
            case TimeUnitConverter.Minute:
                return timespan.TotalMinutes;
            case TimeUnitConverter.Hour:
                return timespan.TotalHours;
            case TimeUnitConverter.Day:
                return timespan.TotalDays;
        }

        return value;
    }

    private static MemoryUnitSize GetBestMemoryUnit(double value, MemoryUnitSize currentUnit)
    {
        // The byte value is rounded to a whole number before the best unit is chosen;
        // Convert.ToInt64 rounds to nearest, with ties to even.
        var bytesValue = value.ConvertToBytes(currentUnit);
        var longValue = Convert.ToInt64(bytesValue);
        var bestUnit = longValue.ConvertByteToMemoryUnitAndValue().Key;
        // A Bit result is raised to Byte, so Byte is the smallest unit this method ever reports.
        return bestUnit != MemoryUnitSize.Bit ? bestUnit : MemoryUnitSize.Byte;
    }

    private static TimeSpan GetTimeSpanFromUnit(double value, TimeUnitConverter currentUnit)
    {
        // An unrecognised unit leaves the span at zero, and Tick input is rounded to whole ticks.
        var timespan = TimeSpan.Zero;
        switch (currentUnit)
        {
            case TimeUnitConverter.Tick:
                return TimeSpan.FromTicks(Convert.ToInt64(value));
            case TimeUnitConverter.Second:
                return TimeSpan.FromSeconds(value);
            case TimeUnitConverter.Minute:
                return TimeSpan.FromMinutes(value);
            case TimeUnitConverter.Hour:
                return TimeSpan.FromHours(value);
            case TimeUnitConverter.Day:
                return TimeSpan.FromDays(value);
        }

        return timespan;
    }

    public static TimeUnitConverter GetBestTimeUnit(double value, TimeUnitConverter currentUnit)
    {
        var timespan = GetTimeSpanFromUnit(value, currentUnit);
        var totalTicks = timespan.Ticks;
        // The best display unit is chosen from the span's total ticks by the time-unit extension.
        return totalTicks.GetBestTimeUnitValueFromTicks().Key;
    }


    private static double RoundOffToSpecifiedDecimalPoints(double value, int decimalPlaces)
    {
        // A negative decimalPlaces is read as "unset" and means 2 places: 3.14159 with -1 gives
        // 3.14. Math.Round rounds midpoints to even and throws for more than 15 decimal places.
        return Math.Round(value, decimalPlaces > -1 ? decimalPlaces : 2);
    }

    private static ValueTuple<double, string> FinalValueConversion(double value, string commonConversionUnit,
        int decimalPlaces)
    {
        // "DefaultConversion" tries billions, then millions, then thousands, and keeps the first
        // rounded result of at least 1. For example, 2,500,000 gives 0.00 for "B", then 2.5 for
        // "M". Rounding comes before the test, so 999,999 with 2 places becomes (1, "M"). Values
        // below 1000, and negative values, end up rounded with "None".
        if (commonConversionUnit == "DefaultConversion")
        {
            var defaultUnitOrder = new List<string> { "B", "M", "K" };
            foreach (var unitNow in defaultUnitOrder)
            {
                var regularizedVal = ConvertValuesBasedOnCommonUnit(value, unitNow, decimalPlaces);
                if (regularizedVal >= 1)
                {
                    return new ValueTuple<double, string>(regularizedVal, unitNow);
                }
            }

            return new ValueTuple<double, string>(RoundOffToSpecifiedDecimalPoints(value, decimalPlaces), "None");
        }

        if (commonConversionUnit == "Default")
        {
            return new ValueTuple<double, string>(RoundOffToSpecifiedDecimalPoints(value, decimalPlaces), "None");
        }

        // Any other unit string is returned as the unit label; unknown strings are not divided at
        // all, only rounded.
        return new ValueTuple<double, string>(ConvertValuesBasedOnCommonUnit(value, commonConversionUnit, decimalPlaces),
            commonConversionUnit);
    }

    private static double ConvertValuesBasedOnCommonUnit(double value, string unit,
        int decimalPlaces)
    {
        // Units are matched case-sensitively, and any other string leaves the value unscaled
        // before rounding.
        switch (unit)
        {
            case "K":
                value /= 1000; //For charts we need decimal values, lesser than 1 . so instead of using 1024 we are using 1000
                break;
            case "M":
                value /= (1000 * 1000);
                break;
            case "B":
                value /= (1000 * 1000 * 1000);
                break;
        }

        return RoundOffToSpecifiedDecimalPoints(value, decimalPlaces);
    }


    /// <summary>
    /// Converts one aggregate result and returns (value, humanized unit, common conversion unit).
    /// Null data gives (0, "", "None"). Numeric aggregates on number attributes with a storage or
    /// duration client transformer are scaled to a memory or time unit chosen for this single
    /// value; other numeric ones use the commonUnit setting. Non-numeric aggregations go through
    /// ValueTransformer.Transform. On an exception the raw data is returned.
    /// </summary>
    public static ValueTuple<object, string, string> TransformSingleValue(ReportConfig reportInfo, object data,
        GroupByAggregationAttrObject attribute, Dictionary<string, Dictionary<string, object>> individualValueInfo = null,
        ReportDetails reportDetails = null)
    {
        var humanizedValue = "";
        try
        {
            if (data == null)
            {
                return new ValueTuple<object, string, string>(0, humanizedValue, "None");
            }

            var reportId = reportInfo.reportId;
            var attributeId = attribute.attributeId;
            var aggregationType = attribute.aggregationType;
            var attrInfo = AttributesCache.GetAttributeInfo(reportInfo.persistentModel, attributeId);
            var key = attribute.valueKey;

            if (ValidNumericalAggregateFunctions.Contains(aggregationType))
            {
                var decimalPlaces = attribute.otherSettings.decimalPlaces;

                var individualData = Convert.ToDouble(data);
                // Keeps the unconverted value so the per-value details describe the original
                // number, not the one forced into the chart unit.
                var valueTemp = individualData;

                // Stays true unless a known client transformer takes over, which sends the value
                // through commonUnit scaling at the end instead of plain rounding.
                var skipDefaultValueTransformation = true;

                if (!IsCountTypeAggregateFunction(aggregationType) &&
                    AttributesUtil.IsNumberInputAttribute(reportId, attrInfo))
                {
                    var clientTransformationType = ValueTransformer.ValueTransformer.GetClientTransformerNameForAttribute(reportId,
                        attrInfo, reportDetails);

                    if (!clientTransformationType.IsNullOrEmpty())
                    {
                        if (ValueTransformer.ValueTransformer.StorageTypeClientTransformers.ContainsKey(clientTransformationType))
                        {
                            skipDefaultValueTransformation = false;
                            var clientTransformerUnitTypeFromServerTransformers =
                                ValueTransformer.ValueTransformer.StorageTypeClientTransformers.GetValueOrDefault(
                                    clientTransformationType);

                            var isNotDefaultStorageType =
                                IsNotDefaultClientStorageUnit(attribute.otherSettings.storageSize);

                            // An explicit storageSize setting wins; otherwise the best unit for
                            // this one value is used, starting from the unit the server-side
                            // transformer reports.
                            var storageToForce = isNotDefaultStorageType
                                ? ClientStorageUnitTypeToStorageEnum.GetValueOrDefault(attribute.otherSettings
                                    .storageSize)
                                : MemoryUnitSize.Byte;

                            if (!isNotDefaultStorageType)
                            {
                                storageToForce = GetBestMemoryUnit(individualData,
                                    clientTransformerUnitTypeFromServerTransformers);
                            }

                            humanizedValue = storageToForce.GetMemoryUnitString();
                            individualData = TransformMemoryUnitValue(individualData,
                                clientTransformerUnitTypeFromServerTransformers,
                                storageToForce);
                            // Details are recorded only once per value key, so repeated calls for
                            // the same key keep the first entry.
                            if (individualValueInfo != null && !individualValueInfo.ContainsKey(key))
                            {
                                var individualValuesInfo =
                                    GetIndividualValuesInfoForMemoryData(valueTemp,
                                        clientTransformerUnitTypeFromServerTransformers, decimalPlaces);
                                individualValueInfo.Add(key, individualValuesInfo);
                            }
                        }
                        else if (ValueTransformer.ValueTransformer.TimeSpanDurationTypeClientTransformers.ContainsKey(
                            clientTransformationType) ||
                                 clientTransformationType
                                     .Equals("HourTransformer_From30Minutes") /*Since not able to transform back to server unit*/)
                        {
                            skipDefaultValueTransformation = false;
                            var timeUnit = attribute.otherSettings.timeUnit;
                            var isNotDefaultTimeUnit = IsNotDefaultClientTimeUnit(timeUnit);

                            // Fallback label, overwritten by both duration branches below.
                            humanizedValue = "Second";

                            if (clientTransformationType
                                .Equals("HourTransformer_From30Minutes")) /*Since not able to transform back to server unit*/
                            {
                                // The value is read as a whole number of half-hour slots, whatever
                                // numeric type the database returns.
                                var val = Convert.ToInt64(data);
                                // The stored number counts half-hour slots: long division gives
                                // whole hours, and an odd count adds half an hour. For example, 5
                                // slots give 2 + 0.5 = 2.5 hours.
                                var hours = val / 2 + (val % 2 == 0 ? 0 : 0.5);
                                var timeSpanX = TimeSpan.FromHours(hours);
                                var serverUnitTypeDefault =
                                    TimeUnitConverter.Hour;

                                // Hour is the default display unit, or the client's explicit unit
                                // when set. For example, 5 slots shown in "Minute" become 150.
                                humanizedValue = !isNotDefaultTimeUnit ? "Hour" : timeUnit;
                                individualData = GetTransformedDurationFromTimeSpan(timeSpanX, humanizedValue);
                                if (individualValueInfo != null &&
                                    !individualValueInfo.ContainsKey(key))
                                {
                                    var individualValuesInfo =
                                        GetIndividualValuesInfoForDurationData(valueTemp, serverUnitTypeDefault,
                                            decimalPlaces);
                                    individualValueInfo.Add(key, individualValuesInfo);
                                }
                            }
                            else
                            {
                                // This indexer cannot miss: the enclosing branch was entered
                                // either because the key exists or because of the half-hour
                                // transformer, which the branch above has already taken.
                                var clientTransformerUnitTypeFromServerTransformers =
                                    ValueTransformer.ValueTransformer.TimeSpanDurationTypeClientTransformers[
                                        clientTransformationType];
                                var forcedTo =
                                    TimeUnitConverter.Second;

                                if (isNotDefaultTimeUnit)
                                {
                                    forcedTo = GetTimeUnitEnumFromClientUnit(timeUnit);
                                }
                                else
                                {
                                    // Without an explicit unit, the best unit for this single
                                    // value is chosen from the server-side unit the transformer
                                    // reports.
                                    forcedTo = GetBestTimeUnit(individualData,
                                        clientTransformerUnitTypeFromServerTransformers);
                                }

                                humanizedValue = forcedTo.GetTimeUnitString();
                                individualData = TransformTimeUnitValue(individualData,
                                    clientTransformerUnitTypeFromServerTransformers,
                                    forcedTo);
                                if (individualValueInfo != null &&
                                    !individualValueInfo.ContainsKey(key))
                                {
                                    var individualValuesInfo =
                                        GetIndividualValuesInfoForDurationData(valueTemp,
                                            clientTransformerUnitTypeFromServerTransformers, decimalPlaces);
                                    individualValueInfo.Add(key, individualValuesInfo);
                                }
                            }
                        }
                        else if (clientTransformationType.EqualsAnyOf("DoubleTransformer_toPercentage"))
                        {
                            skipDefaultValueTransformation = false;
                            humanizedValue = "%";
                        }
                        else
                        {
                            // An unrecognised transformer only logs a warning; the flag stays
                            // true, so the value still gets commonUnit conversion.
                            Log.Warn("No value transformation has been handled for transformer " +
                                     clientTransformationType);
                        }
                    }
                }

                if (skipDefaultValueTransformation)
                {
                    var result = FinalValueConversion(individualData, attribute.otherSettings.commonUnit,
                        decimalPlaces);
                    var roundedValue = result.Item1;
                    var commonConversionUnit = result.Item2;
                    return new ValueTuple<object, string, string>(roundedValue, humanizedValue, commonConversionUnit);
                }

                // Values already converted to a memory or time unit are rounded and tagged "None",
                // because the humanized unit describes them.
                return new ValueTuple<object, string, string>(RoundOffToSpecifiedDecimalPoints(individualData,
                    decimalPlaces), humanizedValue, "None");
            }
            else
            {
                // Non-numeric aggregations, such as "first" or "last" on text, are shown through
                // the attribute's value transformer.
                var transformData = ValueTransformer.ValueTransformer.Transform(reportId, attributeId, data, reportDetails: reportDetails);
                return new ValueTuple<object, string, string>(transformData, humanizedValue, "None");
            }
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }

        return new ValueTuple<object, string, string>(data, humanizedValue, "None");
    }

    /// <summary>
    /// Formats a span with Humanizer, whose Humanize arguments here are precision, culture, maximum
    /// unit, minimum unit and separator, so dayUnit is the largest and hourUnit the smallest unit.
    /// By default up to 3 parts from days down to seconds are joined by spaces: 93,784 seconds give
    /// "1 day 2 hours 3 minutes" before the word replacements shorten them.
    /// </summary>
    private static string HumanizeDuration(TimeSpan timeSpan, string targetTimeUnit = null)
    {
        var hourUnit = Humanizer.Localisation.TimeUnit.Second;
        var dayUnit = Humanizer.Localisation.TimeUnit.Day;

        var maxUnit = 3;
        // An explicit client unit pins both limits to that unit with a precision of 1, so the text
        // shows a single part in that unit.
        if (!string.IsNullOrEmpty(targetTimeUnit) && IsNotDefaultClientTimeUnit(targetTimeUnit))
        {
            maxUnit = 1;
            switch (targetTimeUnit)
            {
                case "Second":
                    hourUnit = dayUnit = Humanizer.Localisation.TimeUnit.Second;
                    break;
                case "Minute":
                    hourUnit = dayUnit = Humanizer.Localisation.TimeUnit.Minute;
                    break;
                case "Hour":
                    hourUnit = dayUnit = Humanizer.Localisation.TimeUnit.Hour;
                    break;
                case "Day":
                    hourUnit = dayUnit = Humanizer.Localisation.TimeUnit.Day;
                    break;
            }
        }

        return timeSpan.Humanize(maxUnit, null, dayUnit, hourUnit, " ").ReplaceWholeWord("second", "sec")
            .ReplaceWholeWord("seconds", "secs")
            .ReplaceWholeWord("minute", "min").ReplaceWholeWord("minutes", "mins").ReplaceWholeWord("hour", "hr")
            .ReplaceWholeWord("hours", "hrs");
    }

    /// <summary>
    /// Describes one memory value in its own best unit, independent of the unit shared by the
    /// column. For example, a value whose best unit is MegaByte is rounded in megabytes and given
    /// "value unit" as its humanized text.
    /// </summary>
    private static Dictionary<string, object> GetIndividualValuesInfoForMemoryData(double value,
        MemoryUnitSize currentUnit,
        int decimalPlaces)
    {
        var bestUnitForThisValue = GetBestMemoryUnit(value, currentUnit);
        var transformedValue = TransformMemoryUnitValue(value, currentUnit, bestUnitForThisValue);
        var finalValue = RoundOffToSpecifiedDecimalPoints(transformedValue, decimalPlaces);
        return new Dictionary<string, object>
        {
            { "value", finalValue },
            { "valueUnit", bestUnitForThisValue.GetMemoryUnitString() },
            { "humanized", $"{finalValue} {bestUnitForThisValue.GetMemoryUnitString()}" },
            { "commonConversionUnit", "None" }
        };
    }

    /// <summary>
    /// Describes one duration in its own best unit. The humanized text uses the default multi-part
    /// format, not a forced client unit.
    /// </summary>
    private static Dictionary<string, object> GetIndividualValuesInfoForDurationData(double value,
        TimeUnitConverter currentUnit, int decimalPlaces)
    {
        var bestUnit = GetBestTimeUnit(value, currentUnit);
        var transformedValue = TransformTimeUnitValue(value, currentUnit, bestUnit);
        var actualTimeSpan = GetTimeSpanFromUnit(transformedValue, bestUnit);
        var finalValue = RoundOffToSpecifiedDecimalPoints(transformedValue, decimalPlaces);
        return new Dictionary<string, object>
        {
            { "value", finalValue },
            { "valueUnit", bestUnit.GetTimeUnitString() },
            { "humanized", HumanizeDuration(actualTimeSpan) },
            { "commonConversionUnit", "None" }
        };
    }

    /// <summary>
    /// Describes a plain number using the automatic K/M/B scaling; the unit is appended to the
    /// humanized text only when scaling applied.
    /// </summary>
    private static Dictionary<string, object> GetIndividualValuesInforForCommonUnitValue(double value,
        int decimalPlaces)
    {
        var bestUnit = "DefaultConversion";
        var result = FinalValueConversion(value, bestUnit, decimalPlaces);
        var roundedValue = result.Item1;
        var commonUnit = result.Item2;
        var humanized = roundedValue.ToString();
        if (commonUnit != "None")
        {
            humanized += " " + commonUnit;
        }

        return new Dictionary<string, object>
        {
            { "value", roundedValue },
            { "valueUnit", "" },
            { "humanized", humanized },
            { "commonConversionUnit", commonUnit }
        };
    }

    /// <summary>
    /// Adds one humanized entry to the info for row index. When the list is not longer than index,
    /// a new dictionary is appended at the end rather than at that index, so callers have to visit
    /// rows in order without gaps. A repeated valueKey for the same row throws.
    /// </summary>
    private static void AddItemToTransformedValuesAdditonalInfo(
        List<Dictionary<string, Dictionary<string, string>>> transformedValuesAdditonalInfo, int index,
        string valueKey, Dictionary<string, string> value)
    {
        if (transformedValuesAdditonalInfo.Count > index)
        {
            transformedValuesAdditonalInfo[index].Add(valueKey, value);
        }
        else
        {
            transformedValuesAdditonalInfo.Add(new Dictionary<string, Dictionary<string, string>>
            {
                { valueKey, value }
            });
        }
    }

    /// <summary>
    /// Same positional rule as the humanized-info helper, for the per-value detail dictionaries.
    /// </summary>
    private static void AddItemToIndividualValuesInfo(
        List<Dictionary<string, Dictionary<string, object>>> individualValuesInfo, int index,
        string valueKey, Dictionary<string, object> value)
    {
        if (individualValuesInfo.Count > index)
        {
            individualValuesInfo[index].Add(valueKey, value);
        }
        else
        {
            individualValuesInfo.Add(new Dictionary<string, Dictionary<string, object>>
            {
                { valueKey, value }
            });
        }
    }

    /// <summary>
    /// Converts one value column across all rows in place and returns (humanized unit, common
    /// conversion unit). Unlike the single-value overload, memory and duration units are chosen
    /// once for the whole column, so all chart points share a scale. Both info lists are optional;
    /// when given, they collect per-row text and details by row position.
    /// </summary>
    public static ValueTuple<string, string> TransformListOfValues(ReportConfig reportInfo,
        List<Dictionary<string, object>> data, GroupByAggregationAttrObject attribute,
        List<Dictionary<string, Dictionary<string, string>>> transformedValuesAdditonalInfo = null,
        List<Dictionary<string, Dictionary<string, object>>> individualValuesInfo = null,
        ReportDetails reportDetails = null)
    {
        var humanizedTimeUnit = "";
        // The return value for plain numeric and non-numeric columns: "Default" and
        // "DefaultConversion" report "None", and any fixed unit is reported as it is, matching the
        // scaling applied in the loop near the end.
        var commonUnit = attribute.otherSettings.commonUnit.EqualsAnyOf("Default", "DefaultConversion") ? "None" : attribute.otherSettings.commonUnit;
        try
        {
            if (data == null)
            {
                return new ValueTuple<string, string>(humanizedTimeUnit, commonUnit);
            }

            var reportId = reportInfo.reportId;
            var attributeId = attribute.attributeId;
            var aggregationType = attribute.aggregationType;
            var attrInfo = AttributesCache.GetAttributeInfo(reportInfo.persistentModel, attributeId);
            var key = attribute.valueKey;
            var decimalPlaces = attribute.otherSettings.decimalPlaces;
            if (ValidNumericalAggregateFunctions.Contains(aggregationType))
            {
                if (!IsCountTypeAggregateFunction(aggregationType) &&
                    AttributesUtil.IsNumberInputAttribute(reportId, attrInfo))
                {
                    var clientTransformationType = ValueTransformer.ValueTransformer.GetClientTransformerNameForAttribute(reportId,
                        attrInfo, reportDetails);

                    if (!clientTransformationType.IsNullOrEmpty())
                    {
                        if (ValueTransformer.ValueTransformer.StorageTypeClientTransformers.ContainsKey(clientTransformationType))
                        {
                            // Here this reads the storageSize setting, despite the time-based
                            // name; "Default" or an unknown size means the column's common memory
                            // unit is computed.
                            var timeUnit = attribute.otherSettings.storageSize;
                            var isNotDefaultTimeUnit = IsNotDefaultClientStorageUnit(timeUnit);

                            var clientTransformerUnitTypeFromServerTransformers =
                                ValueTransformer.ValueTransformer.StorageTypeClientTransformers.GetValueOrDefault(
                                    clientTransformationType);
                            var forcedTo = MemoryUnitSize.Byte;

                            if (isNotDefaultTimeUnit)
                            {
                                forcedTo = ClientStorageUnitTypeToStorageEnum.GetValueOrDefault(timeUnit);
                            }
                            else
                            {
                                // The shared unit comes from the non-null, non-zero values of this
                                // column only.
                                forcedTo = GetCommonMemoryUnitForChartData(data, key,
                                    clientTransformerUnitTypeFromServerTransformers);
                            }


                            humanizedTimeUnit = forcedTo.GetMemoryUnitString();
                            for (var i = 0; i < data.Count; i++)
                            {
                                // Null values are written back as 0 after rounding, so the column
                                // holds only numbers from here on.
                                var transformedVal = 0d;
                                var rawData = data[i][key];
                                if (rawData != null)
                                {
                                    var val = Convert.ToDouble(rawData);
                                    transformedVal =
                                        TransformMemoryUnitValue(val,
                                            clientTransformerUnitTypeFromServerTransformers,
                                            forcedTo);
                                    if (transformedValuesAdditonalInfo != null)
                                    {
                                        AddItemToTransformedValuesAdditonalInfo(transformedValuesAdditonalInfo,
                                            i, key,
                                            new Dictionary<string, string>
                                            {
                                                {
                                                    "humanized",
                                                    $"{RoundOffToSpecifiedDecimalPoints(transformedVal, decimalPlaces)} {humanizedTimeUnit}"
                                                }
                                            });
                                    }

                                    if (individualValuesInfo != null)
                                    {
                                        var individualValuesInfoCombination =
                                            GetIndividualValuesInfoForMemoryData(val,
                                                clientTransformerUnitTypeFromServerTransformers, decimalPlaces);
                                        AddItemToIndividualValuesInfo(individualValuesInfo, i, key,
                                            individualValuesInfoCombination);
                                    }
                                }

                                // Conversion is already done, so the double overload is asked only
                                // to round.
                                data[i][key] = DataViewModelGenerator
                                    .TransformSingleValue(
                                        transformedVal, attribute.otherSettings,
                                        true).Item1;
                            }

                            return new ValueTuple<string, string>(humanizedTimeUnit, "None");
                        }
                        else if (ValueTransformer.ValueTransformer.TimeSpanDurationTypeClientTransformers.ContainsKey(
                            clientTransformationType) ||
                                 clientTransformationType
                                     .Equals("HourTransformer_From30Minutes") /*Since not able to transform back to server unit*/)
                        {
                            var timeUnit = attribute.otherSettings.timeUnit;
                            var isNotDefaultTimeUnit = IsNotDefaultClientTimeUnit(timeUnit);

                            humanizedTimeUnit = "Second";
                            Func<double, TimeSpan> funcToConvert = val => { return TimeSpan.Zero; };
                            if (clientTransformationType
                                .Equals("HourTransformer_From30Minutes") /*Since not able to transform back to server unit*/)
                            {
                                funcToConvert = val =>
                                {
                                    var valLong = Convert.ToInt64(val);
                                    // Same half-hour slot arithmetic as the single-value path. For
                                    // example, 3 slots give 1 + 0.5 = 1.5 hours.
                                    var hourDouble = valLong / 2 + (valLong % 2 == 0 ? 0 : 0.5);
                                    return TimeSpan.FromHours(hourDouble);
                                };

                                // Hour is the default unit, or the client's explicit one when set.
                                humanizedTimeUnit = !isNotDefaultTimeUnit ? "Hour" : timeUnit;
                                var serverUnitTypeDefault =
                                    TimeUnitConverter.Hour;

                                for (var i = 0; i < data.Count; i++)
                                {
                                    var rawData = data[i][key];
                                    var transformedVal = 0d;
                                    if (rawData != null)
                                    {
                                        var val = Convert.ToDouble(rawData);
                                        var timeSpanVal = funcToConvert.Invoke(val);
                                        if (transformedValuesAdditonalInfo != null)
                                        {
                                            AddItemToTransformedValuesAdditonalInfo(transformedValuesAdditonalInfo,
                                                i, key,
                                                new Dictionary<string, string>
                                                {
                                                    {
                                                        "humanized",
                                                        HumanizeDuration(timeSpanVal, humanizedTimeUnit)
                                                    }
                                                });
                                        }

                                        if (individualValuesInfo != null)
                                        {
                                            var individualValuesInfoCombination =
                                                GetIndividualValuesInfoForDurationData(val, serverUnitTypeDefault,
                                                    decimalPlaces);
                                            AddItemToIndividualValuesInfo(individualValuesInfo, i, key,
                                                individualValuesInfoCombination);
                                        }

                                        // The series value is read from the span in the display
                                        // unit and then only rounded.
                                        var d =
                                            GetTransformedDurationFromTimeSpan(timeSpanVal, humanizedTimeUnit);
                                        transformedVal =
                                            DataViewModelGenerator.TransformSingleValue(d,
                                                attribute.otherSettings, true).Item1;
                                    }

                                    data[i][key] = transformedVal;
                                }

                                return new ValueTuple<string, string>(humanizedTimeUnit, "None");
                            }
                            else
                            {
                                var clientTransformerUnitTypeFromServerTransformers =
                                    ValueTransformer.ValueTransformer.TimeSpanDurationTypeClientTransformers[
                                        clientTransformationType];
                                var forcedTo =
                                    TimeUnitConverter.Second;

                                if (isNotDefaultTimeUnit)
                                {
                                    forcedTo = GetTimeUnitEnumFromClientUnit(timeUnit);
                                }
                                else
                                {
                                    // Without an explicit unit, one time unit is computed across
                                    // the column from the transformer's server-side unit.
                                    forcedTo = GetCommonTimeUnitForChartData(data, key,
                                        clientTransformerUnitTypeFromServerTransformers);
                                }

                                humanizedTimeUnit = forcedTo.GetTimeUnitString();
                                for (var i = 0; i < data.Count; i++)
                                {
                                    var rawData = data[i][key];
                                    var transformedVal = 0d;
                                    if (rawData != null)
                                    {
                                        var val = Convert.ToDouble(rawData);
                                        transformedVal = TransformTimeUnitValue(val,
                                            clientTransformerUnitTypeFromServerTransformers,
                                            forcedTo);
                                        // Rebuilds a span from the converted value so the
                                        // humanized text is forced into the same unit as the chart
                                        // value.
                                        var timeSpanVal = GetTimeSpanFromUnit(transformedVal, forcedTo);
                                        if (transformedValuesAdditonalInfo != null)
                                        {
                                            AddItemToTransformedValuesAdditonalInfo(transformedValuesAdditonalInfo,
                                                i, key,
                                                new Dictionary<string, string>
                                                    { { "humanized", HumanizeDuration(timeSpanVal, humanizedTimeUnit) } });
                                        }

                                        if (individualValuesInfo != null)
                                        {
                                            var individualValuesInfoCombination =
                                                GetIndividualValuesInfoForDurationData(val,
                                                    clientTransformerUnitTypeFromServerTransformers, decimalPlaces);
                                            AddItemToIndividualValuesInfo(individualValuesInfo, i, key,
                                                individualValuesInfoCombination);
                                        }
                                    }

                                    data[i][key] = DataViewModelGenerator
                                        .TransformSingleValue(
                                            transformedVal, attribute.otherSettings,
                                            true).Item1;
                                }

                                return new ValueTuple<string, string>(humanizedTimeUnit, "None");
                            }
                        }
                        else if (clientTransformationType.EqualsAnyOf("DoubleTransformer_toPercentage"))
                        {
                            // Percentages keep their numbers and only get the "%" unit; nulls
                            // become 0.
                            humanizedTimeUnit = "%";
                            for (var i = 0; i < data.Count; i++)
                            {
                                var rawData = data[i][key];
                                var transformedVal = 0d;
                                if (rawData != null)
                                {
                                    var valDbl = Convert.ToDouble(rawData);
                                    transformedVal = DataViewModelGenerator.TransformSingleValue(valDbl,
                                        attribute.otherSettings, true).Item1;
                                }

                                data[i][key] = transformedVal;
                            }

                            return new ValueTuple<string, string>(humanizedTimeUnit, "None");
                        }
                        else
                        {
                            // After the warning, execution reaches the generic numeric loop below,
                            // so the column is still converted with commonUnit.
                            Log.Warn("No value transformation has been handled for transformer " +
                                     clientTransformationType);
                        }
                    }
                }

                // Generic numeric path, also used for count-type aggregates: nulls become 0 and
                // each value gets commonUnit scaling and rounding through the double overload.
                for (var i = 0; i < data.Count; i++)
                {
                    var rawData = data[i][key];
                    var transformedVal = 0d;
                    if (rawData != null)
                    {
                        var val = Convert.ToDouble(rawData);
                        transformedVal = DataViewModelGenerator.TransformSingleValue(val,
                            attribute.otherSettings).Item1;
                    }

                    data[i][key] = transformedVal;
                }
            }
            else
            {
                // Non-numeric aggregations replace each value with the attribute's transformed
                // form, and nulls are passed to the transformer as they are.
                for (var i = 0; i < data.Count; i++)
                {
                    var dataObj = data[i][key];
                    data[i][key] = ValueTransformer.ValueTransformer.Transform(reportId, attributeId, dataObj, reportDetails:reportDetails);
                }
            }
        }
        catch (Exception ex)
        {
            // Rows converted before a failure keep their new values; the method still returns the
            // default unit pair.
            Log.Exception(ex);
        }

        return new ValueTuple<string, string>(humanizedTimeUnit, commonUnit);
    }

    /// <summary>
    /// Builds three projection lists for the generic query: group-by projections, simple aggregates
    /// aliased as attributeName plus a suffix such as ":_sum", and, for each multi-valued count or
    /// groupByCount, a pair of GroupProperty and RowCount. sortOptions maps a property name or
    /// aggregate alias to the requested sort value, and the query uses the suffix to tell the two
    /// apart.
    /// </summary>
    public static SeparateProjectionsListForCategoricalMapping GetProjectionList(int reportId, ReportConfig reportInfo,
        List<GroupByAggregationAttrObject> groupByAttributes, List<GroupByAggregationAttrObject> aggregateAttributes,
        out Dictionary<string, int> sortOptions)
    {
        var attributes = reportInfo.propertyInfo;
        var projectionsObj = new SeparateProjectionsListForCategoricalMapping();
        sortOptions = new Dictionary<string, int>();
        for (var i = 0; i < groupByAttributes.Count; i++)
        {
            var attribute = groupByAttributes[i];
            var aggregationType = attribute.aggregationType;
            var attributeInfo =
                AttributesCache.GetAttributeInfo(reportInfo.persistentModel, attribute.attributeId);
            // This condition comes down to: the type is in ValidGroupByAggregations, or is
            // "select", empty or null. Any other group-by type adds no projection and no sort
            // option.
            if (!(!aggregationType.EqualsAnyOf(ValidGroupByAggregations) &&
                  aggregationType != "select" && aggregationType != "") ||
                aggregationType.IsNullOrEmpty())
            {
                if (AttributesUtil.IsDateTimeInputType(attributeInfo.inputType))
                {
                    // Date-time attributes marked as UTC are wrapped in
                    // CustomProjections.UtcToLocalDateTime before bucketing; other date-time
                    // attributes are used as stored.
                    IProjection projectionNew =
                        !AttributesUtil.IsUtcDateTimeAttribute(reportId,attributeInfo) ? Projections.Property(attributeInfo.attributeName):CustomProjections.UtcToLocalDateTime(Projections.Property(attributeInfo.attributeName));
                    IProjection projection = projectionNew;
                    IProjection groupProjection = null;
                    // PostgreSQL date_trunc buckets timestamps: "groupBy" keeps the start of the
                    // day, so every time within one day falls into the same group;
                    // "groupBy:hourly" and "groupBy:minute" keep the start of the hour or minute;
                    // "groupBy:monthly" keeps the start of the month.
                    if (aggregationType == "groupBy")
                    {
                        groupProjection = Projections.GroupProperty(
                            Projections.SqlFunction("date_trunc", NHibernateUtil.Date, Projections.Constant("day"),
                                projection));
                    }
                    else if (aggregationType == "groupBy:hour")
                    {
                        // Groups by the hour-of-day number only, so, for example, 14:05 on
                        // different days fall into the same group.
                        groupProjection = Projections.GroupProperty(
                            Projections.SqlFunction("hour", NHibernateUtil.Int32, projection));
                    }
                    else if (aggregationType == "groupBy:hourly")
                    {
                        groupProjection = Projections.GroupProperty(
                            Projections.SqlFunction("date_trunc", NHibernateUtil.DateTime, Projections.Constant("hour"),
                                projection));
                    }
                    else if (aggregationType == "groupBy:monthly")
                    {
                        groupProjection = Projections.GroupProperty(
                            Projections.SqlFunction("date_trunc", NHibernateUtil.Date, Projections.Constant("month"),
                                projection));
                    }
                    else if (aggregationType == "groupBy:minute")
                    {
                        groupProjection = Projections.GroupProperty(
                            Projections.SqlFunction("date_trunc", NHibernateUtil.DateTime, Projections.Constant("minute"),
                                projection));
                    }

                    // A date-time column with "select" or an empty type leaves groupProjection
                    // null and adds nothing. Bucketed projections are aliased with the property
                    // name, so a sort by that name can resolve.
                    if (groupProjection != null)
                        projectionsObj.groupByList.Add(groupProjection, attributeInfo.attributeName);
                }
                else
                {
                    projectionsObj.groupByList.Add(
                        GetProjection(aggregationType, attributeInfo.attributeName));
                }

                // Sorts on group-by columns are keyed by property name; if the same property
                // appears twice, the later setting wins.
                if (attribute.sortValue != SortOrder.None)
                {
                    if (!sortOptions.ContainsKey(attributeInfo.attributeName))
                    {
                        sortOptions.Add(attributeInfo.attributeName, (int)attribute.sortValue);
                    }
                    else
                    {
                        sortOptions[attributeInfo.attributeName] = (int)attribute.sortValue;
                    }
                }
            }
        }

        var doGroupByPresent = groupByAttributes.Count > 0;

        for (var i = 0; i < aggregateAttributes.Count; i++)
        {
            var attribute = aggregateAttributes[i];
            var attributeInfo =
                AttributesCache.GetAttributeInfo(reportInfo.persistentModel, attribute.attributeId);
            var propertyDescriptor = attributes[attributeInfo.attributeName];
            // Nullable wrappers are removed, so Guid? and bool? properties take the same special
            // cases as Guid and bool.
            var propertyType = Nullable.GetUnderlyingType(propertyDescriptor.PropertyType) ??
                               propertyDescriptor.PropertyType;
            var aggregationType = attribute.aggregationType;

            if (aggregationType == "sum")
            {
                var projectionFieldName = attributeInfo.attributeName + ":_sum";
                if (doGroupByPresent && attribute.sortValue != SortOrder.None)
                {
                    if (!sortOptions.ContainsKey(projectionFieldName))
                    {
                        sortOptions.Add(projectionFieldName, (int)attribute.sortValue);
                    }
                    else
                    {
                        sortOptions[projectionFieldName] = (int)attribute.sortValue;
                    }
                }

                projectionsObj.simpleAggregateList.Add(
                    Projections.Sum(Projections.Property(attributeInfo.attributeName)),
                    projectionFieldName);
            }
            else if (aggregationType.EqualsAnyOf("min", "first"))
            {
                var projectionFieldName = attributeInfo.attributeName + ":_min";
                // Guid values are compared as text. Booleans become 1 or 0, so MIN is 1 only when
                // every row is true.
                if (propertyType == typeof(Guid))
                {
                    projectionsObj.simpleAggregateList.Add(
                        Projections.Min(
                            Projections.Cast(NHibernateUtil.String,
                                Projections.Property(attributeInfo.attributeName))),
                        projectionFieldName);
                }
                else if (propertyType == typeof(bool))
                {
                    projectionsObj.simpleAggregateList.Add(
                        Projections.Min(
                            Projections.Conditional(Restrictions.Eq(attributeInfo.attributeName, true),
                                Projections.Constant(1),
                                Projections.Constant(0))),
                        projectionFieldName);
                }
                else
                {
                    projectionsObj.simpleAggregateList.Add(
                        Projections.Min(Projections.Property(attributeInfo.attributeName)),
                        projectionFieldName);
                }

                if (doGroupByPresent && attribute.sortValue != SortOrder.None)
                {
                    if (!sortOptions.ContainsKey(projectionFieldName))
                    {
                        sortOptions.Add(projectionFieldName, (int)attribute.sortValue);
                    }
                    else
                    {
                        sortOptions[projectionFieldName] = (int)attribute.sortValue;
                    }
                }
            }
            else if (aggregationType.EqualsAnyOf("max", "last"))
            {
                var projectionFieldName = attributeInfo.attributeName + ":_max";
                if (propertyType == typeof(Guid))
                {
                    projectionsObj.simpleAggregateList.Add(
                        Projections.Max(
                            Projections.Cast(NHibernateUtil.String,
                                Projections.Property(attributeInfo.attributeName))),
                        projectionFieldName);
                }
                else if (propertyType == typeof(bool))
                {
                    // With booleans mapped to 1 or 0, MAX is 1 when any row is true.
                    projectionsObj.simpleAggregateList.Add(
                        Projections.Max(
                            Projections.Conditional(Restrictions.Eq(attributeInfo.attributeName, true),
                                Projections.Constant(1),
                                Projections.Constant(0))),
                        projectionFieldName);
                }
                else
                {
                    projectionsObj.simpleAggregateList.Add(
                        Projections.Max(Projections.Property(attributeInfo.attributeName)),
                        projectionFieldName);
                }

                if (doGroupByPresent && attribute.sortValue != SortOrder.None)
                {
                    if (!sortOptions.ContainsKey(projectionFieldName))
                    {
                        sortOptions.Add(projectionFieldName, (int)attribute.sortValue);
                    }
                    else
                    {
                        sortOptions[projectionFieldName] = (int)attribute.sortValue;
                    }
                }
            }
            else if (aggregationType == "avg")
            {
                var projectionFieldName = attributeInfo.attributeName + ":_avg";
                projectionsObj.simpleAggregateList.Add(
                    Projections.Avg(Projections.Property(attributeInfo.attributeName)),
                    projectionFieldName);
                if (doGroupByPresent && attribute.sortValue != SortOrder.None)
                {
                    if (!sortOptions.ContainsKey(projectionFieldName))
                    {
                        sortOptions.Add(projectionFieldName, (int)attribute.sortValue);
                    }
                    else
                    {
                        sortOptions[projectionFieldName] = (int)attribute.sortValue;
                    }
                }
            }
            else if (aggregationType == "count")
            {
                // Multi-valued counts cannot be counted in SQL, because one stored value expands
                // into several, so the raw value is grouped with its row count and counted in
                // memory. No alias and no sort option are recorded for them.
                if (AttributesUtil.IsMultiValueTransformer(reportId,attributeInfo))
                {
                    projectionsObj.multiValueProjectionsList.Add(
                        Projections.ProjectionList()
                            .Add(Projections.GroupProperty(attributeInfo.attributeName))
                            .Add(Projections.RowCount()));
                }
                else
                {
                    var projectionFieldName = attributeInfo.attributeName + ":_count";
                    projectionsObj.simpleAggregateList.Add(
                        Projections.RowCount(),
                        projectionFieldName);
                    if (doGroupByPresent && attribute.sortValue != SortOrder.None)
                    {
                        if (!sortOptions.ContainsKey(projectionFieldName))
                        {
                            sortOptions.Add(projectionFieldName, (int)attribute.sortValue);
                        }
                        else
                        {
                            sortOptions[projectionFieldName] = (int)attribute.sortValue;
                        }
                    }
                }
            }
            else if (aggregationType == "groupByCount")
            {
                if (AttributesUtil.IsMultiValueTransformer(reportId,attributeInfo))
                {
                    projectionsObj.multiValueProjectionsList.Add(
                        Projections.ProjectionList()
                            .Add(Projections.GroupProperty(attributeInfo.attributeName))
                            .Add(Projections.RowCount()));
                }
                else
                {
                    // For ordinary columns "groupByCount" counts distinct stored values in SQL,
                    // matching the in-memory distinct count used for multi-valued ones.
                    var projectionFieldName = attributeInfo.attributeName + ":_groupByCount";
                    projectionsObj.simpleAggregateList.Add(
                        Projections.CountDistinct(attributeInfo.attributeName),
                        projectionFieldName);
                    if (doGroupByPresent && attribute.sortValue != SortOrder.None)
                    {
                        if (!sortOptions.ContainsKey(projectionFieldName))
                        {
                            sortOptions.Add(projectionFieldName, (int)attribute.sortValue);
                        }
                        else
                        {
                            sortOptions[projectionFieldName] = (int)attribute.sortValue;
                        }
                    }
                }
            }
            else
            {
                // An unknown aggregation type is logged and projected as nothing.
                Log.Error("This{ " + aggregationType +
                          " } type of aggregation was not defined in the query generator!!!");
            }
        }

        return projectionsObj;
    }

    public static MultiFacetResultDBObject GetAggregatedDataForGroupByHelper(
        SeparateProjectionsListForCategoricalMapping projectionsObj,
        CustomGroupByAggregationObject groupByAggregationObject, bool isMultiValueTransformerAttributesPresent,
        ReportConfig reportInfo, ReportDetails reportDetails = null, Dictionary<string, int> sortOptions = null,
        int startingNumber = 0, int resCount = -1)
    {
        try
        {
            // Closes the generic query over the report's mapped class at run time. The argument
            // array is matched by position, so it must follow GetAggregatedDataForGroupBy's
            // parameter order exactly.
            var getAggregatedDataForGroupByHelper =
                GetAggregatedDataForGroupByInfo.MakeGenericMethod(
                    reportInfo.classType);
            var arguments = new object[] { projectionsObj, groupByAggregationObject,isMultiValueTransformerAttributesPresent, reportInfo, reportDetails, sortOptions, startingNumber, resCount };
            var queryResult = (MultiFacetResultDBObject)getAggregatedDataForGroupByHelper.Invoke(null, arguments);
            return queryResult;
        }
        catch (Exception ex)
        {
            // Reflection wraps failures, and any of them is logged and turned into an empty result
            // object, which callers then treat as "no rows".
            Log.Exception(ex, ex.Message, true);
        }

        return new MultiFacetResultDBObject();
    }

    /// <summary>
    /// Runs the aggregation against entity type T. One Conjunction collects report filters, rules,
    /// sub-scope filters and default filters. Then up to two clones of the base criteria are
    /// queried: one for group-by columns plus simple aggregates, one for group-by columns plus
    /// multi-valued pairs. Which result members are filled depends on that shape, and multi-valued
    /// aggregates without grouping are reduced to one combined row.
    /// </summary>
    public static MultiFacetResultDBObject GetAggregatedDataForGroupBy<T>(
        SeparateProjectionsListForCategoricalMapping projectionsObj,
        CustomGroupByAggregationObject groupByAggregationObject, bool isMultiValueTransformerAttributesPresent,
        ReportConfig reportInfo, ReportDetails reportDetails = null, Dictionary<string, int> sortOptions = null,
        int startingNumber = 0, int resCount = -1) where T : class
    {
        var multiFacetResultDbObject = new MultiFacetResultDBObject();
        List<ReportRule> rulesData = new();


        try
        {
            // The feature context stays open for the whole query, and the session is disposed when
            // the using scope ends.
            using (FeatureContext.Create(FeatureType.ReportId, reportInfo.reportId))
            {
                using var session = DBService.GetSession();
                var criteria = session.CreateCriteria<T>();
                var type = typeof(T);
                var conj = new Conjunction();
                if (reportDetails != null)
                {
                    rulesData = reportDetails.GetComputedReportRules();
                }
                else
                {
                    Log.Error(
                        $"ReportDetails can't be null. Since this method can be used only when there is ReportDetails data. Except reportAPI call from client for viewing reports, other places(SendMail,Download,scheduler export) we are using this.  ");
                }

                var persistentModel = reportInfo.persistentModel;

                // For grouped reports or aggregate persistent models, rules that target group-by
                // columns are removed before they become SQL filters.
                if ((reportInfo != null && reportInfo.groupBy != null) || (!string.IsNullOrEmpty(persistentModel) && IntermediateViewTrackerCache.IsAggregatePersistentModel(persistentModel)))
                {
                    // Rules are checked against the first report registered for the intermediate
                    // model, and against this report when no intermediate model is found.
                    var originalReportIdForIntermediateModel = reportInfo;
                    if (!string.IsNullOrEmpty(persistentModel))
                    {
                        var intermediateModelToBeUsed = IntermediateViewTrackerCache.
                            GetIntermediatePersistentModelWithKnownPersistentModel(persistentModel);
                        var persistentObj =
                            IntermediateViewTrackerCache.GetIntermediatePersistentModelInfo(intermediateModelToBeUsed);
                        if (persistentObj?.reports.Count > 0)
                        {
                            var firstReportId = persistentObj.reports.First();
                            originalReportIdForIntermediateModel = ReportConfigCache.Get(firstReportId);
                        }
                    }

                    if (originalReportIdForIntermediateModel != null)
                    {
                        foreach (var ruleFilters in IntermediateViewTrackerCache.RemoveGroupByColumns(rulesData,
                                     originalReportIdForIntermediateModel, true))
                        {
                            rulesData.Remove(ruleFilters);
                        }
                    }
                }

                if (reportInfo?.filters != null && reportInfo.filters.Count > 0)
                {
                    var filters = reportInfo.filters;

                    // For grouped or aggregate models only the tenant filter is kept; without a
                    // tenant attribute no report filter applies at all.
                    if (reportInfo.groupBy != null ||
                        IntermediateViewTrackerCache.IsAggregatePersistentModel(reportInfo.persistentModel))
                    {
                        var tenantAttributename =
                            GlobalAttributeReference.Get(reportInfo.classType,
                                AppSettings.DelegationControlNameForTenant(type));
                        filters = tenantAttributename != null
                            ? reportInfo.filters?.Where(dict => dict.Key.Equals(tenantAttributename.attributeName))
                                .ToDictionary(dict => dict.Key, dict => dict.Value)
                            : null;
                    }

                    if (reportInfo.filters?.Count > 0)
                    {
                        ReportHelper.GetFilterCriteria(reportInfo, conj, filters, null);
                    }
                }

                // Each sub-query entry names a column and, through ReportHelper.GetProjection, a
                // projection type and property. Together they form a multi-column IN sub-query
                // over T.
                if (reportInfo.subQuery is { Count: > 0 })
                {
                    var listSubQueryColumns = new List<string>();
                    var subQueryProjections = Projections.ProjectionList();
                    foreach (var item in reportInfo.subQuery)
                    {
                        var columnName = item.Key;
                        listSubQueryColumns.Add(columnName);
                        subQueryProjections.Add(
                            ReportHelper.GetProjection(item.Value[0].ToString(), item.Value[1].ToString()));
                    }

                    var dcQuery = DetachedCriteria.For<T>().SetProjection(subQueryProjections);

                    //Create new condition to avoid recursive call while formation 

                    var filterConditionVal = conj.DeepCopy();

                    // The copy taken here contains only the report filters added so far; the rules
                    // added to conj further down do not reach the sub-query.
                    dcQuery.Add(filterConditionVal);
                    var subQuery = new MultiPropertiesSubqueryExpression(listSubQueryColumns.ToArray(), "in",
                        dcQuery, false);

                    // GetExecutableCriteria binds the detached criteria to the session and returns
                    // its underlying criteria, so the partition and delegation updates made here
                    // also shape the sub-query added to the main criteria.
                    var criteriaSubQuery = dcQuery.GetExecutableCriteria(session);
                    PartitionRecordManager.UpdatePartitionIdInCriteria<T>(criteriaSubQuery);

                    //For Multi Tenant
                    DelegationRuleManager.UpdateDelegationRules(criteriaSubQuery);
                    criteria.Add(subQuery);
                }

                if (rulesData is { Count: > 0 })
                {
                    // Every filter source below is added to the same conjunction, so all of them
                    // have to hold for a row to count.
                    CustomFilterHelper.SetCustomFilterCriteria(rulesData, reportInfo.propertyInfo, conj);
                }

                if (reportDetails.unsavedQueryRules != null)
                {
                    CustomFilterHelper.SetCustomFilterCriteria(null,
                        PropertyDescriptorCollectionCache.Get(type), conj, type,
                        reportDetails.unsavedQueryRules);
                }

                if (reportDetails.mandatoryQueryRules != null)
                {
                    CustomFilterHelper.SetCustomFilterCriteria(null,
                        PropertyDescriptorCollectionCache.Get(type), conj, type,
                        reportDetails.mandatoryQueryRules);
                }

                if (reportDetails.subScopeFilters != null)
                {
                    CustomFilterHelper.SetCustomFilterCriteria(null,
                        PropertyDescriptorCollectionCache.Get(type), conj, type,
                        reportDetails.subScopeFilters);
                }

                if (reportInfo.queryRuleDefaultFilters != null)
                {
                    ReportHelper.GetFilterCriteria(reportInfo, conj, null, reportInfo.queryRuleDefaultFilters);
                }

                // The conjunction is attached once, after all rule sources have been gathered.
                criteria.Add(conj);

                if (projectionsObj.groupByList.Length > 0)
                {
                    if (sortOptions?.Count > 0)
                    {
                        // First pass: only plain property sorts go on the base criteria, so both
                        // cloned queries inherit them. Aggregate aliases are skipped here because
                        // they exist only once the projections are set. A positive sort value
                        // means ascending, and string properties sort case-insensitively.
                        foreach (var item in sortOptions)
                        {
                            var key = item.Key;
                            if (key.EndsWith(":_count") || key.EndsWith(":_min") || key.EndsWith(":_max") ||
                                key.EndsWith(":_sum") || key.EndsWith(":_avg") || key.EndsWith(":_groupByCount"))
                            {
                                continue;
                            }

                            var propertyDescriptor = reportInfo.propertyInfo[item.Key];
                            if (propertyDescriptor != null)
                            {
                                var order = item.Value > 0 ? Order.Asc(key) : Order.Desc(key);
                                if (propertyDescriptor.PropertyType == typeof(string))
                                {
                                    order = order.IgnoreCase();
                                }

                                criteria.AddOrder(order);
                            }
                            else
                            {
                                // A sort on an unknown property name is skipped, and the message
                                // goes to the log.
                                Log.Enabled(
                                    $"Sort Error : property '{item.Key}' not found in type '{type}'");
                            }
                        }
                    }

                    var doGetSimpleAggr = projectionsObj.simpleAggregateList.Length > 0;
                    // This query runs when simple aggregates exist, or when there is nothing
                    // multi-valued, which covers group-by columns alone.
                    if (doGetSimpleAggr || projectionsObj.multiValueProjectionsList.Length == 0)
                    {
                        var projectionList = Projections.ProjectionList();

                        projectionList.Add(projectionsObj.groupByList);
                        if (doGetSimpleAggr)
                        {
                            projectionList.Add(projectionsObj.simpleAggregateList);
                        }

                        // The clone receives projections, alias orders and paging, leaving the
                        // base criteria clean for the multi-valued query.
                        var criteriaWithProjection = CriteriaTransformer.Clone(criteria);

                        if (sortOptions?.Count > 0)
                        {
                            foreach (var item in sortOptions)
                            {
                                var key = item.Key;
                                if (key.EndsWith(":_count") || key.EndsWith(":_min") || key.EndsWith(":_max") ||
                                    key.EndsWith(":_sum") || key.EndsWith(":_avg") || key.EndsWith(":_groupByCount"))
                                {
                                    var order = item.Value > 0 ? Order.Asc(key) : Order.Desc(key);
                                    criteriaWithProjection.AddOrder(order);
                                }
                            }
                        }

                        // SQL paging is used only without multi-valued attributes, because those
                        // rows are expanded and regrouped later.
                        if (!isMultiValueTransformerAttributesPresent && resCount > 0)
                        {
                            criteriaWithProjection.SetFirstResult(startingNumber).SetMaxResults(resCount);
                        }

                        // Projections are set before delegation and partition rules are applied,
                        // and the criteria transformer runs last on the finished criteria.
                        criteriaWithProjection.SetProjection(projectionList);
                        DelegationRuleManager.UpdateDelegationRules(criteriaWithProjection);
                        PartitionRecordManager.UpdatePartitionIdInCriteria<T>(criteriaWithProjection);

                        criteriaWithProjection = ICriteriaTransFormer.getTranformedCriteria(criteriaWithProjection);
                        // Aggregates or several group-by columns give object[] rows. A single
                        // group-by projection gives scalars and returns at once; no multi-valued
                        // query is skipped, because this branch requires that none exist.
                        if (doGetSimpleAggr || projectionsObj.groupByList.Length > 1)
                            multiFacetResultDbObject.simpleMultiGrpByOrAggrResult =
                                criteriaWithProjection.List<object[]>();
                        else
                        {
                            multiFacetResultDbObject.groupByResultsForSingleGroupByAttrAlone =
                                criteriaWithProjection.List<object>();
                            return multiFacetResultDbObject;
                        }
                    }

                    // Rows here are laid out as [group-by values..., raw value 1, count 1, raw
                    // value 2, count 2, ...], which is the layout MergeGroupByResults reads with
                    // its groupByCount + 2i offsets. Only the base property orders apply, and
                    // there is no paging.
                    if (projectionsObj.multiValueProjectionsList.Length > 0)
                    {
                        var projectionListForMultiVal = Projections.ProjectionList();
                        projectionListForMultiVal.Add(projectionsObj.groupByList);
                        projectionListForMultiVal.Add(projectionsObj.multiValueProjectionsList);
                        var criteriaWithProjectionForMultiVal = CriteriaTransformer.Clone(criteria);
                        criteriaWithProjectionForMultiVal.SetProjection(projectionListForMultiVal);
                        DelegationRuleManager.UpdateDelegationRules(criteriaWithProjectionForMultiVal);
                        PartitionRecordManager.UpdatePartitionIdInCriteria<T>(
                            criteriaWithProjectionForMultiVal);

                        criteriaWithProjectionForMultiVal =
                            ICriteriaTransFormer.getTranformedCriteria(criteriaWithProjectionForMultiVal);
                        multiFacetResultDbObject.multiValTransformerResult =
                            criteriaWithProjectionForMultiVal.List<object[]>();
                    }
                }
                else
                {
                    // Without group-by columns the simple aggregates return a single row, and
                    // multi-valued aggregates are reduced in memory and appended to it.
                    IList<object[]> simpleAggregationResult = new List<object[]>();
                    if (projectionsObj.simpleAggregateList.Length > 0)
                    {
                        var projectionList = Projections.ProjectionList();

                        projectionList.Add(projectionsObj.simpleAggregateList);
                        var criteriaWithProjection = CriteriaTransformer.Clone(criteria);
                        criteriaWithProjection.SetProjection(projectionList);
                        DelegationRuleManager.UpdateDelegationRules(criteriaWithProjection);
                        PartitionRecordManager.UpdatePartitionIdInCriteria<T>(criteriaWithProjection);

                        // Several projections return object[] rows, while a single projection
                        // returns a scalar that is wrapped into a one-element row, so callers
                        // always index object[] rows.
                        if (projectionsObj.simpleAggregateList.Length > 1)
                        {
                            criteriaWithProjection = ICriteriaTransFormer.getTranformedCriteria(criteriaWithProjection);
                            simpleAggregationResult = criteriaWithProjection.List<object[]>();
                        }
                        else if (projectionsObj.simpleAggregateList.Length == 1)
                        {
                            criteriaWithProjection = ICriteriaTransFormer.getTranformedCriteria(criteriaWithProjection);
                            simpleAggregationResult.Add(new[]
                            {
                                criteriaWithProjection.UniqueResult()
                            });
                        }

                        multiFacetResultDbObject.simpleMultiGrpByOrAggrResult = simpleAggregationResult;
                    }

                    if (projectionsObj.multiValueProjectionsList.Length > 0)
                    {
                        var projectionListForMultiVal = Projections.ProjectionList();
                        projectionListForMultiVal.Add(projectionsObj.multiValueProjectionsList);
                        var criteriaWithProjectionForMultiVal = CriteriaTransformer.Clone(criteria);
                        criteriaWithProjectionForMultiVal.SetProjection(projectionListForMultiVal);
                        DelegationRuleManager.UpdateDelegationRules(criteriaWithProjectionForMultiVal);
                        PartitionRecordManager.UpdatePartitionIdInCriteria<T>(
                            criteriaWithProjectionForMultiVal);

                        criteriaWithProjectionForMultiVal =
                            ICriteriaTransFormer.getTranformedCriteria(criteriaWithProjectionForMultiVal);
                        // Multi-valued columns are grouped by raw value with counts, then reduced
                        // by MergeAggregationOnlyResults to one value per column in request order.
                        var multiValAggregationResult= criteriaWithProjectionForMultiVal.List<object[]>();
                        var mergedResult = MergeAggregationOnlyResults(multiValAggregationResult, groupByAggregationObject,
                            reportInfo, reportDetails);
                        
                        // The final row is the simple values followed by the multi-valued ones.
                        // For example, simple [10, 3.5] and merged [7] give [10, 3.5, 7]; with no
                        // simple row, the merged values stand alone.
                        var existsSimpleResult = simpleAggregationResult.Count > 0;
                        var simpleAggrResultLength = existsSimpleResult ? simpleAggregationResult[0].Length : 0;
                        var finalArrayForSimpleAggregationResult =
                            new object[simpleAggrResultLength + mergedResult.Length];
                        if (existsSimpleResult)
                        {
                            for (var i = 0; i < simpleAggregationResult[0].Length; i++)
                            {
                                finalArrayForSimpleAggregationResult[i] = simpleAggregationResult[0][i];
                            }    
                        }
                        
                        for (var i = 0; i < mergedResult.Length; i++)
                        {
                            finalArrayForSimpleAggregationResult[simpleAggrResultLength + i] = mergedResult[i];
                        }

                        multiFacetResultDbObject.simpleMultiGrpByOrAggrResult =
                            new List<object[]>()
                            {
                                finalArrayForSimpleAggregationResult
                            };
                    }
                }
            }


            return multiFacetResultDbObject;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }

        // After an exception, whatever result members were filled before it are returned.
        return multiFacetResultDbObject;
    }

    /// <summary>
    /// Builds the string used to match group rows between the simple and multi-valued queries. Null
    /// becomes "-". For multi-valued attributes the display values are sorted and joined with
    /// commas, so a raw value showing b then a and one showing a then b both give "a,b". Other
    /// values use ToString.
    /// </summary>
    private static string GetStringKeyFromGroupByRawData(ReportConfig reportInfo, int attributeId, object data, ReportDetails reportDetails = null)
    {
        if (data == null)
        {
            return "-";
        }

        var attrInfo = AttributesCache.GetAttributeInfo(reportInfo.persistentModel, attributeId);
        if (AttributesUtil.IsMultiValueTransformer(reportInfo.reportId, attrInfo))
        {
            var multiValues = ChartValueTransformer.TransformMultiValue(reportInfo.reportId, data, attrInfo, reportDetails);
            var listOfValues = multiValues.Select(x => x.Value).ToList();
            listOfValues.Sort();
            return listOfValues.Join(",");            
        }

        return data.ToString() ?? "-";
    }

    /// <summary>
    /// Joins the multi-valued counts onto the simple rows by matching group-key strings. Without
    /// multi-valued results, or on any exception, the simple rows are returned unchanged.
    /// </summary>
    private static IList<object[]> MergeGroupByResults(MultiFacetResultDBObject obj,
        CustomGroupByAggregationObject groupByObject, ReportConfig reportInfo, ReportDetails reportDetails = null)
    {
        try
        {
            var multiValAttributes = new List<GroupByAggregationAttrObject>();
            var currentQueryAttributeList = new List<GroupByAggregationAttrObject>();
            var allMultiValuesByGrp = new Dictionary<string, List<object>>();
            var groupByObjectCount = groupByObject.groupByColumns.Count;
            if (obj.multiValTransformerResult.Count > 0)
            {
                for (var i = 0; i < groupByObject.aggregateColumns.Count; i++)
                {
                    var currentAttr = groupByObject.aggregateColumns[i];
                    var attrInfo = AttributesCache.GetAttributeInfo(reportInfo.persistentModel, currentAttr.attributeId);
                    if (AttributesUtil.IsMultiValueTransformer(reportInfo.reportId, attrInfo))
                    {
                        multiValAttributes.Add(currentAttr);
                    }
                    else
                    {
                        currentQueryAttributeList.Add(currentAttr);
                    }
                }

                for (var i = 0; i < multiValAttributes.Count; i++)
                {
                    var chartAggregateAttribute = multiValAttributes[i];
                    // When an aggregate column is also a group-by column, each group holds exactly
                    // one of its values, so "count" uses the plain row count and "groupByCount" is
                    // 1.
                    var basicNormalAttribute = groupByObject.groupByColumns.Find(x =>
                        x.attributeId.Equals(chartAggregateAttribute.attributeId)) != null;
                    // Each multi-valued column takes two slots after the group-by block. For
                    // example, with 1 group-by column the second multi-valued column reads its raw
                    // value at index 3 and its count at 4.
                    var startingIndex = groupByObjectCount + i * 2;
                    var currentMultiValueWithAttrValueCountMap =
                        new Dictionary<string, List<object>>();

                    var attrInfo =
                        AttributesCache.GetAttributeInfo(reportInfo.persistentModel,
                            chartAggregateAttribute.attributeId);
                    for (var j = 0; j < obj.multiValTransformerResult.Count; j++)
                    {
                        var list = obj.multiValTransformerResult[j];
                        var stringBuilder = new StringBuilder();
                        var listToAdd = new List<object>();
                        for (var k = 0; k < groupByObject.groupByColumns.Count; k++) //Grp by attributes
                        {
                            var key = list[k];
                            var value = GetStringKeyFromGroupByRawData(reportInfo,
                                groupByObject.groupByColumns[k].attributeId, key, reportDetails);
                            stringBuilder.Append(value);
                            listToAdd.Add(key);
                        }

                        var keyString = stringBuilder.ToString();
                        // "groupByCount" gathers distinct transformed entries per group across all
                        // rows; the distinct count is added to each group after the scan.
                        if (chartAggregateAttribute.aggregationType == "groupByCount")
                        {
                            if (!allMultiValuesByGrp.ContainsKey(keyString))
                            {
                                allMultiValuesByGrp.Add(keyString, listToAdd);
                            }

                            if (!currentMultiValueWithAttrValueCountMap.ContainsKey(keyString))
                            {
                                currentMultiValueWithAttrValueCountMap.Add(keyString, new List<object>());
                            }

                            var transformMultiValue = ChartValueTransformer.TransformMultiValue(reportInfo.reportId, list[startingIndex],
                                attrInfo,reportDetails);
                            foreach (var kvp in transformMultiValue)
                            {
                                var value = kvp;
                                if (!currentMultiValueWithAttrValueCountMap[keyString].Contains(value))
                                {
                                    currentMultiValueWithAttrValueCountMap[keyString].Add(value);
                                }
                            }
                        }
                        else if (chartAggregateAttribute.aggregationType == "count")
                        {
                            var transformMultiValue = ChartValueTransformer.TransformMultiValue(reportInfo.reportId, list[startingIndex],
                                attrInfo,reportDetails);
                            var groupByCount = Convert.ToInt32(list[startingIndex + 1]);
                            // For example, a raw value expanding into 3 entries over 2 rows gives
                            // 6, unless the column is also grouped on, in which case it gives 2.
                            var currentCount = basicNormalAttribute ? groupByCount : transformMultiValue.Count * groupByCount;

                            if (!allMultiValuesByGrp.ContainsKey(keyString))
                            {
                                // A new group's list holds its raw group-by values followed by
                                // this count, in the same layout as a simple row.
                                listToAdd.Add(currentCount);
                                allMultiValuesByGrp.Add(keyString, listToAdd);
                            }

                            else
                            {
                                // A later row for the same group adds its count to the existing
                                // slot. For example, 6 and 4 give 10; when this column has no slot
                                // yet, the count is appended.
                                if (allMultiValuesByGrp[keyString].Count > groupByObjectCount + i)
                                {
                                    allMultiValuesByGrp[keyString][groupByObjectCount + i] =
                                        currentCount + Convert.ToInt32(
                                            allMultiValuesByGrp[keyString][
                                                groupByObjectCount + i]);
                                }
                                else
                                {
                                    allMultiValuesByGrp[keyString].Add(currentCount);
                                }
                            }
                        }
                    }

                    // Appended after the scan to every group seen so far, which puts this column's
                    // value at position groupByObjectCount + i in each group list.
                    if (chartAggregateAttribute.aggregationType == "groupByCount")
                    {
                        var multiValKeys = allMultiValuesByGrp.Keys.ToList();
                        foreach (var keyString in multiValKeys)
                        {
                            allMultiValuesByGrp[keyString].Add(basicNormalAttribute
                                ? 1
                                : currentMultiValueWithAttrValueCountMap[keyString].Count);
                        }
                    }
                }

                var simpleMultiValuesByGrp = new Dictionary<string, List<object>>();


                // Simple rows are keyed the same way and hold group-by values followed by ordinary
                // aggregate values.
                for (var i = 0; i < obj.simpleMultiGrpByOrAggrResult.Count; i++)
                {
                    var allValues = obj.simpleMultiGrpByOrAggrResult[i];

                    var stringBuilder = new StringBuilder();
                    var listToAdd = new List<object>();
                    for (var j = 0; j < groupByObject.groupByColumns.Count; j++)
                    {
                        var key = allValues[j];
                        var value = GetStringKeyFromGroupByRawData(reportInfo,
                            groupByObject.groupByColumns[j].attributeId, key);
                        stringBuilder.Append(value);
                        listToAdd.Add(key);
                    }

                    for (var j = 0; j < currentQueryAttributeList.Count; j++)
                    {
                        var value = allValues[groupByObjectCount + j];
                        listToAdd.Add(value);
                    }

                    var keyString = stringBuilder.ToString();
                    simpleMultiValuesByGrp.Add(keyString, listToAdd);
                }

                var doSimpleListHasData = (obj.simpleMultiGrpByOrAggrResult.Count > 0);

                var multiValedKeysLst = allMultiValuesByGrp.Keys.ToList();
                foreach (var keyString in multiValedKeysLst)
                {
                    for (var i = 0; i < multiValAttributes.Count; i++)
                    {
                        // When simple rows exist, multi-valued values are appended only to groups
                        // found there, and groups seen only in the multi-valued query are dropped.
                        // Without simple rows, the multi-valued lists themselves become the rows.
                        if (doSimpleListHasData)
                        {
                            if (simpleMultiValuesByGrp.ContainsKey(keyString))
                            {
                                simpleMultiValuesByGrp[keyString].Add(allMultiValuesByGrp[keyString][
                                    groupByObjectCount +
                                    i]);
                            }
                        }
                        else
                        {
                            if (!simpleMultiValuesByGrp.ContainsKey(keyString))
                            {
                                simpleMultiValuesByGrp.Add(keyString, allMultiValuesByGrp[keyString]);
                            }
                            else
                            {
                                simpleMultiValuesByGrp[keyString].Add(allMultiValuesByGrp[keyString][
                                    groupByObjectCount +
                                    i]);
                            }
                        }
                    }
                }

                // The rows come out in the dictionary's enumeration order, not in SQL order, and
                // the caller may sort them again.
                var finalResult =
                    simpleMultiValuesByGrp.Values.ToList().Select(x => x.ToArray()).ToList();
                return finalResult;
            }
        }
        catch (Exception ex)
        {
            Log.Info("Error while merging results");
            Log.Exception(ex);
        }

        return obj.simpleMultiGrpByOrAggrResult;
    }
    

    /// <summary>
    /// Reduces multi-valued aggregate columns without grouping to one value each, in request order,
    /// reading pairs at i * 2 from the grouped query. An empty query result gives an empty array,
    /// so nothing is appended to the simple row.
    /// </summary>
    private static object[] MergeAggregationOnlyResults(
        IList<object[]> queryResult,
        CustomGroupByAggregationObject groupByObject, ReportConfig reportInfo, ReportDetails reportDetails = null)
    {
        var multiValuedAggregateResult = new List<object>();
        try
        {
            var multiValAttributes = new List<GroupByAggregationAttrObject>();

            for (var i = 0; i < groupByObject.aggregateColumns.Count; i++)
            {
                var attrInfo =
                    AttributesCache.GetAttributeInfo(reportInfo.persistentModel,
                        groupByObject.aggregateColumns[i].attributeId);
                if (AttributesUtil.IsMultiValueTransformer(reportInfo.reportId, attrInfo))
                {
                    multiValAttributes.Add(groupByObject.aggregateColumns[i]);
                }
            }


            if (queryResult.Count > 0)
            {
                for (var i = 0; i < multiValAttributes.Count; i++)
                {
                    multiValuedAggregateResult.Add(SingleStatDataAggregatorForMultiValuedColumn(reportInfo, queryResult, i * 2,
                        multiValAttributes[i],reportDetails));
                }
            }

            return multiValuedAggregateResult.ToArray();
        }
        catch (Exception ex)
        {
            // On failure the values gathered so far are returned, which can be fewer than the
            // number of multi-valued columns.
            Log.Info("Error while merging results");
            Log.Exception(ex);
        }

        return multiValuedAggregateResult.ToArray();
    }
    #endregion
}
