using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.DataBase.Pgsql;
using System;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using NHibernate.Criterion;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.ReportChart.Util;
using NHibernate.Criterion.Lambda;
using NHibernate;
using System.Linq;
using System.Linq.Expressions;
using System.Diagnostics;
namespace Zalmevan.ProductCore.Essentials.ReportChart
{
    public partial class ReportChartHelper
    {
        /// <summary>
        /// It prepares a list of raw log data containing label values and their respective aggregations for the charts without grouping by ReportModel.viewDate.
        /// </summary>
        /// <param name="reportId">The id of the report for preparing the chart</param>
        /// <param name="reportInfo">An instance of ReportConfig model</param>
        /// <param name="reportDetails">An instance of ReportDetails class</param>
        /// <param name="labelAttributeArray">A list of label attributes that are going to be used for x-axis  and for setting the sort direction for the trend charts</param>
        /// <param name="valueAttributeArray">A list of value attributes that are going to be used for y-axis</param>
        /// <param name="auditFilterRule">A reference to the filter in the fileters array that is of date or datetime type. This filter is used for date/datetime trend charts</param>
        /// <param name="aggregationDict">A dictionary that returns the aggregation type for each attribute. Keys represents the attribute name and values represents its aggregation type</param>
        /// <param name="isAggregatedReport">The flag signifies if it is a aggregation type report</param>
        /// <param name="chartPreparationDateRange">Custom date range that supersedes the Default Days filter used in all-time Charts</param>
        /// <returns>List of object array depicting the chart data</returns>
        private static (IList<object[]> Result, bool ExecutionStopped) GetAggregatedRawDataBasedOnDateRange(int reportId, ReportConfig reportInfo, ReportDetails reportDetails, ref List<Attributes> labelAttributeArray, ref List<Attributes> valueAttributeArray, ref ReportRule auditFilterRule, out Dictionary<string, string> aggregationDict, bool isAggregatedReport, ReportRule chartPreparationDateRange = null)
        {
            // Holds the last grouped result; a caller can reuse it directly when the probe range
            // is also the final range.
            IList<object[]> result = new List<object[]>();
            aggregationDict = null;
            try
            {
                ProjectionList projections = null;
                List<Attributes> allAttributesArray = new List<Attributes>(labelAttributeArray);
                // A non-null value list means the 'int' attributes are summed; the flag is passed
                // on to the projection builder and widens isAggregatedReport further down.
                bool doSumForInt = valueAttributeArray != null;
                if (doSumForInt)
                    valueAttributeArray.ForEach(valueAttr =>
                    {
                        // Value attributes that are already label attributes are skipped, so each
                        // attribute id is projected only once.
                        if (!allAttributesArray.Exists(labelAttr => labelAttr.attributeId == valueAttr.attributeId))
                            allAttributesArray.Add(valueAttr);
                    });
                // The projections are built before isAggregatedReport is widened, so a default
                // report with value attributes still uses the default-chart projections. From that
                // point on it is treated as aggregated, which means row thresholds count result
                // rows instead of summing counts.
                if (isAggregatedReport)
                    projections = GetProjectionList(reportInfo, allAttributesArray, out aggregationDict);
                else
                    projections = GetProjectionForDefaultCharts(reportId, allAttributesArray, out aggregationDict, doSumForInt);

                // changing the isAggregatedReport flag after getting projections.
                isAggregatedReport |= doSumForInt;
                // A caller-supplied range overrides everything. It is used as given, with no
                // search for a better range.
                if (chartPreparationDateRange != null)
                    auditFilterRule = chartPreparationDateRange;
                else if (auditFilterRule != null && auditFilterRule.id != -1)
                {
                    /* The predefined filter '0~Report Period' will have a predefined value, so if we replace it with 'last' operator,
                     * it will report the wrong results. So we first check if the Report Period value is already predefined for all-time report,
                     * if it is predefined then we use that else we replace it with 'last' operator */
                    bool isReportPeriodPreDefined = false;
                    // Computed rules hold the predefined Report Period values. A match means the
                    // rule's own value is kept and the search below is skipped.
                    List<ReportRule> computedReportRule = reportDetails.GetComputedReportRules();
                    int attributeId = auditFilterRule.id;
                    if (computedReportRule != null && computedReportRule.Exists(x => x.id == attributeId))
                    {
                        auditFilterRule.condition = (int)RelationalOp.is_;
                        auditFilterRule.value = computedReportRule.Find(x => x.id == attributeId).value;
                        isReportPeriodPreDefined = true;
                    }
                    // preDefinedRules wont be present if filter has been modified, in such cases we default to last
                    if(!isReportPeriodPreDefined)
                    {
                        // The range search runs from the shortest range to the longest, with an
                        // index into the filter values that is adjusted as each range is probed.
                        auditFilterRule.condition = (int)RelationalOp.last;
                        int dateRangeIndex = 0, dateRangeCount;
                        bool doIterateToFindOptimalDateRange = true;
                        Attributes auditFilterAttribute = AttributesCache.GetAttributeInfo(reportId, auditFilterRule.id);
                        string[] dateTimeFilterValue;
                        // Future-dated attributes probe future ranges; everything else probes past
                        // ranges.
                        if (auditFilterAttribute.inputType == "datetime-future-options")
                            dateTimeFilterValue = FutureDateTimeFilterValue;
                        else
                            dateTimeFilterValue = PastDateTimeFilterValue;
                        ProjectionList OEMinProjectionList = Projections.ProjectionList();
                        int MAXIMUM_NUMBER_OF_ROWS_FOR_CHART_PREPARATION;
                        int MINIMUM_NUMBER_OF_ROWS_FOR_CHART_PREPARATION;
                        // Aggregated reports probe with the full projections because their row
                        // count is the number of groups. Audit reports probe with one label plus
                        // the row count, which keeps each probe query light.
                        if (isAggregatedReport)
                        {
                            MAXIMUM_NUMBER_OF_ROWS_FOR_CHART_PREPARATION = MAXIMUM_NUMBER_OF_ROWS_FOR_AGGREGATION_REPORT_CHART_PREPARATION;
                            MINIMUM_NUMBER_OF_ROWS_FOR_CHART_PREPARATION = MINIMUM_NUMBER_OF_ROWS_FOR_AGGREGATION_REPORT_CHART_PREPARATION;
                            OEMinProjectionList = projections;
                        }
                        else
                        {
                            MAXIMUM_NUMBER_OF_ROWS_FOR_CHART_PREPARATION = MAXIMUM_NUMBER_OF_ROWS_FOR_AUDIT_CHART_PREPARATION;
                            MINIMUM_NUMBER_OF_ROWS_FOR_CHART_PREPARATION = MINIMUM_NUMBER_OF_ROWS_FOR_AUDIT_CHART_PREPARATION;
                            /* after adding the date filter the query run time will vary the based on the count of records in the date range. So, for reporting the optimal date range we must query only the specific columns instead of querying the entire columns */
                            OEMinProjectionList = GetProjectionForDefaultCharts(reportId, labelAttributeArray.GetRange(0, 1), out aggregationDict);
                        }
                        // dateRangeCount bounds the index into dateTimeFilterValue.
                        // DaysCountDateRangeIdIndex is expected to line up with those entries
                        // position by position.
                        dateRangeCount = dateTimeFilterValue.Length;
                        double allDaysTotalCount = 0;
                        bool queryExecutionTimeLimitExceeded = false;
                        // Each pass queries one range. It either accepts the range, jumps ahead to
                        // a range estimated to hold enough rows, or steps back once when the range
                        // holds too many.
                        while (dateRangeIndex < dateRangeCount)
                        {
                            auditFilterRule.value = dateTimeFilterValue[dateRangeIndex];
                            Stopwatch watch = Stopwatch.StartNew();
                            (IList<object[]> result1, bool executionStopped) = GetAggregatedRawData(OEMinProjectionList, reportInfo, reportDetails, null, 0, -1, auditFilterRule);
                            result = result1;
                            // An execution stop abandons the whole preparation and returns an
                            // empty list with the stop flag set.
                            if (executionStopped)
                            {
                                return (new List<object[]>(), ExecutionStopped: true);
                            }
                            watch.Stop();
                            // The time budget grows with the index: with a limit of L, index 0
                            // allows L ms and index 2 allows 3L ms. This only applies when
                            // ImproveChartPerformance is on.
                            queryExecutionTimeLimitExceeded = AppConfig.ImproveChartPerformance && watch.ElapsedMilliseconds > (MAX_QUERY_EXECUTION_TIME_LIMIT * (dateRangeIndex + 1));
                            if (result != null)
                            {
                                // For audit probes, column 1 holds the row count per label value,
                                // so summing it gives the total number of records in the range.
                                allDaysTotalCount = isAggregatedReport ? result.Count : result.Sum(item => Convert.ToDouble(item[1]));
                                if (queryExecutionTimeLimitExceeded)
                                    Log.Error($"Query execution time limit is exceeded with {watch.ElapsedMilliseconds} ms so proceeding with the current date range for chart preparation!");
                                // The range is accepted when the total lies within [MIN, MAX] and
                                // the probe stayed inside its time budget.
                                if (allDaysTotalCount <= MAXIMUM_NUMBER_OF_ROWS_FOR_CHART_PREPARATION && allDaysTotalCount >= MINIMUM_NUMBER_OF_ROWS_FOR_CHART_PREPARATION && !queryExecutionTimeLimitExceeded)
                                {
                                    break;
                                }
                                else if (allDaysTotalCount < MINIMUM_NUMBER_OF_ROWS_FOR_CHART_PREPARATION)
                                {
                                    // count comes from DaysCountDateRangeIdIndex rather than from
                                    // the filter values, so the jump-ahead can never index past
                                    // the day table.
                                    int count = DaysCountDateRangeIdIndex.Length;
                                    if (queryExecutionTimeLimitExceeded || dateRangeIndex == count)
                                    {
                                        break;
                                    }
                                    // Estimate the date range holding enough records from the records count per day
                                    double recordsCountPerDay = allDaysTotalCount > 0 ? allDaysTotalCount / DaysCountDateRangeIdIndex[dateRangeIndex] : 0;
                                    var loopIndex = dateRangeIndex + 1;
                                    for (; loopIndex < count; loopIndex++)
                                        if (recordsCountPerDay * DaysCountDateRangeIdIndex[loopIndex] >= MINIMUM_NUMBER_OF_ROWS_FOR_CHART_PREPARATION)
                                            break;
                                    dateRangeIndex = loopIndex;
                                    // Once a range has been too large, the search does not jump
                                    // forward again, so it cannot swing back and forth between
                                    // ranges.
                                    if (!doIterateToFindOptimalDateRange)
                                        break;
                                }
                                else
                                {
                                    // The range held too many rows, so the search falls back to
                                    // the previous, shorter range. From index 0 this gives -1,
                                    // which is clamped below.
                                    doIterateToFindOptimalDateRange = false;
                                    // going back to the part to prepare chart data
                                    dateRangeIndex--;
                                }
                            }
                            else
                                break;
                            // The search stops once the time budget is exceeded, even if the index
                            // is still in range.
                            if(dateRangeIndex < dateRangeCount && dateRangeIndex >= 0 && !queryExecutionTimeLimitExceeded)
                                continue;
                            else
                                break;
                        }

                        //We are choosing the longest day's count if date range is not selected
                        if (dateRangeIndex >= dateRangeCount)
                            dateRangeIndex = dateRangeCount - 1;
                        else if (dateRangeIndex < 0)
                            dateRangeIndex = 0;

                        bool returnResult = false;
                        if (!isAggregatedReport)
                        {
                            /* Limiting the default charts automatically even if the query execution time is within MAX_QUERY_EXECUTION_TIME_LIMIT */
                            if(AppConfig.ImproveChartPerformance && ((dateRangeIndex == 0 && allDaysTotalCount / 7 > MAXIMUM_NUMBER_OF_ROWS_FOR_AUDIT_CHART_PREPARATION * 2) | queryExecutionTimeLimitExceeded))
                            {
                                // A time-limit breach was already logged inside the loop, so only
                                // the volume case is logged here.
                                if (!queryExecutionTimeLimitExceeded)
                                    Log.Error($"This report {reportId} has {allDaysTotalCount} records for minimum 7 days, so limiting the default charts.");
                                // The label list is passed by ref, so the caller sees the reduced
                                // list and can report the Performance limitation.
                                labelAttributeArray = labelAttributeArray.GetRange(0, 1);
                                // When the final range differs from the last probe, the chart
                                // query reuses the one-label probe projections, because the label
                                // list has just been cut to that one label.
                                if (auditFilterRule.value != dateTimeFilterValue[dateRangeIndex])
                                   /* we are passing projections object because while calculating the optimal date range we will passing specific projections instead of entire X, Y values,
                                    * so here we are reinitializing the projections with the valid X,Y values based on which will calculate the actual chart data */
                                   projections = OEMinProjectionList; 
                            }
                            else
                                returnResult = true;
                        } 
                        // When the last probe already ran on the chosen range, its result is
                        // returned directly and the query is not repeated. Unlimited audit reports
                        // (returnResult true) skip this reuse, because the probe projections do
                        // not match the full label list.
                        if (!returnResult && auditFilterRule.value == dateTimeFilterValue[dateRangeIndex])
                            return (result, ExecutionStopped: false);
                        // The range is reset to the chosen index, since the last probe may have
                        // moved the value somewhere else.
                        auditFilterRule.value = dateTimeFilterValue[dateRangeIndex];
                    }
                }
                else
                    auditFilterRule = null;
                // Get resulted chart raw data.
                (IList<object[]> result2, bool executionStopped1) = GetAggregatedRawData(projections, reportInfo, reportDetails, null, 0, -1, auditFilterRule);
                result = result2;
                if (executionStopped1)
                {
                    return (result, executionStopped1);
                }
            }
            catch (Exception exp)
            {
                // Any failure returns a null result with ExecutionStopped false, so callers must
                // handle a null list.
                Log.Exception(exp, exp.Message);
                return (Result: null, ExecutionStopped: false);
            }
            return (result, ExecutionStopped: false);
        }

        public static ProjectionList GetProjectionList(ReportConfig reportInfo, List<Attributes> attributesList, out Dictionary<string, string> aggregationList, bool skipIntermediateView = false)
        {
            aggregationList = new Dictionary<string, string>();
            ProjectionList projections = Projections.ProjectionList();

            // Construct projection List for the Charts
            foreach (Attributes attribute in attributesList)
            {
                string aggregationType;
                var projection = GetProjection(reportInfo, attribute, out aggregationType, skipIntermediateView);
                if (projection != null)
                {
                    projections.Add(projection);
                    aggregationList.Add(attribute.attributeName, aggregationType);
                }
                else
                {
                    // An attribute with no aggregation is grouped once any grouping projection
                    // already exists, and otherwise only selected. Because of this, attribute
                    // order affects whether plain columns end up in GROUP BY.
                    var groupByExists = projections.IsGrouped;
                    aggregationList.Add(attribute.attributeName, groupByExists ? "groupBy" : "select");
                    projection = groupByExists ? Projections.GroupProperty(attribute.attributeName) : Projections.Property(attribute.attributeName);
                    projections.Add(Projections.Alias(projection, attribute.attributeName));
                }
            }
            return projections;
        }

        public static IProjection GetProjection(ReportConfig reportInfo, Attributes attribute, out string aggregationType, bool skipIntermediateView = false)
        {
            aggregationType = "";
            // The non-short-circuit & evaluates both operands, but the result is the same as &&.
            // The intermediate-view branch runs only when groupBy is set and skipIntermediateView
            // is true.
            if (reportInfo.groupBy != null & skipIntermediateView)
            {
                var isAggregationExists = false;
                // Prefix matching lets a groupBy entry such as a suffixed name still match its
                // base attribute.
                if (reportInfo.groupBy.Contains(attribute.attributeName) || reportInfo.groupBy.Exists(value => value.StartsWith(attribute.attributeName)))
                {
                    aggregationType = "groupBy";
                    // Date/time group-by values are truncated to day. UTC attributes are converted
                    // to local time first, so a day boundary follows local time.
                    if (AttributesUtil.IsDateTimeInputType(attribute.inputType))
                    {
                        if (AttributesUtil.IsUtcDateTimeAttribute(reportInfo.reportId, attribute))
                            return Projections.Alias(Projections.GroupProperty(Projections.SqlFunction("date_trunc", NHibernateUtil.Date, Projections.Constant("day"), CustomProjections.UtcToLocalDateTime(Projections.Property(attribute.attributeName)))), attribute.attributeName);

                        return Projections.Alias(Projections.GroupProperty(Projections.SqlFunction("date_trunc", NHibernateUtil.Date, Projections.Constant("day"), Projections.Property(attribute.attributeName))), attribute.attributeName);

                    }
                    return Projections.Alias(Projections.GroupProperty(attribute.attributeName), attribute.attributeName);
                }
                else if ((isAggregationExists = reportInfo.aggreagateColumns.ContainsKey(attribute.attributeName)) || reportInfo.aggreagateColumns.Values.ToList().Exists(value => value.Contains(attribute.attributeName)))
                {
                    string projectionAttributeName = attribute.attributeName;
                    string projectionType = "";
					string attributeNameValue = "";
					if (isAggregationExists)
					{
						projectionType = reportInfo.aggreagateColumns[attribute.attributeName];
						attributeNameValue = attribute.attributeName;
					}
					else
					{
						projectionType = reportInfo.aggreagateColumns.Values.ToList().Find(value => value.Contains(attribute.attributeName));
						attributeNameValue = reportInfo.aggreagateColumns.FirstOrDefault(x => x.Value == projectionType).Key;
					}
					// A value of the form "type,alias" splits into the aggregation type and the
					// output alias. For example, "sum,total" aggregates with sum and aliases the
					// result as total.
					if (projectionType.Contains(','))
					{
						string[] splittedData = projectionType.Split(',');
						projectionType = splittedData[0];
						projectionAttributeName = splittedData[1];
					}
					// Counts are reported as "sum" because the chart re-aggregates counted rows by
					// summing them.
					if(projectionType == "countDistinct" || projectionType == "count")
                        aggregationType = "sum";
                    else
                        aggregationType = projectionType;
                    return Projections.Alias(ReportHelper.GetProjection(projectionType, attributeNameValue), projectionAttributeName);
                }
                // When no match is found, this only logs and falls through to return null, which
                // makes GetProjectionList group or select the column.
                Log.Error(string.Format("This reportId '{0}' have a attribute '{1}' that not present in the chart aggregationColumn list: ", reportInfo.reportId, attribute.attributeName));
            }
            else
            {
                if (reportInfo.subQuery != null && reportInfo.subQuery.Count > 0)
                {
                    // Only the sub-query entry whose key is this attribute is used. The first
                    // element of that entry's value gives the aggregation, and an empty value
                    // means group-by.
                    var subQuery = reportInfo.subQuery.FirstOrDefault(x => x.Key == attribute.attributeName);
                    if (subQuery.Value == null)
                        return null;
                    if (subQuery.Value[0].ToString().IsNullOrEmpty())
                        aggregationType = "groupBy";
                    else
                        aggregationType = subQuery.Value[0].ToString();
                    return Projections.Alias(ReportHelper.GetProjection(subQuery.Value[0].ToString(), attribute.attributeName), attribute.attributeName);
                }
                else
                {
                    // A null chart aggregation from the cache means the attribute is grouped or
                    // selected by the caller.
                    aggregationType = AttributesCache.GetChartAggregationDetailForAttributeId(reportInfo.persistentModel, attribute.attributeId);
                    if (aggregationType != null)
                        return Projections.Alias(ReportHelper.GetProjection(aggregationType, attribute.attributeName), attribute.attributeName);
                }
            }
            return null;
        }

        /// <summary>
        /// It prepares projection list for the given attributes. Date/time attributes are grouped by day and, unless the 'int' attributes are summed, the row count is added as the aggregated value.
        /// </summary>
        /// <param name="reportId">The id of the report for preparing the chart</param>
        /// <param name="allAttributesArray">A list of attributes that are going to be projected for the chart</param>
        /// <param name="aggregationDict">A dictionary that returns the aggregation type for each summed attribute of inputType 'int'</param>
        /// <param name="doSumForInt">The flag signifies if atttribute of inputType 'int' has to be aggregate to display in chart.</param>
        /// <returns>Returns a projection list containing the grouped attributes and their resulted aggregation values</returns>
        private static ProjectionList GetProjectionForDefaultCharts(int reportId, List<Attributes> allAttributesArray, out Dictionary<string, string> aggregationDict, bool doSumForInt = false)
        {
            ProjectionList projections = Projections.ProjectionList();
            // The dictionary stays null unless ints are summed, so callers must not read it for
            // plain default charts.
            aggregationDict = doSumForInt ? new Dictionary<string, string>() : null; // Initializing only for inputType 'int'

            try
            {
                for (int j = 0; j < allAttributesArray.Count; j++)
                {
                    // "view date" projection is necessary because the raw data is grouped by time axis.
                    if (AttributesUtil.IsDateTimeInputType(allAttributesArray[j].inputType))
                    {
                        // Date and month attributes are grouped as stored. Other date/times are
                        // truncated to day, with UTC values converted to local time first.
                        if (AttributesUtil.IsDateOrMonthAttribute(reportId, allAttributesArray[j]))
                            projections.Add(Projections.GroupProperty(Projections.Property(allAttributesArray[j].attributeName)));
                        else if (AttributesUtil.IsUtcDateTimeAttribute(reportId, allAttributesArray[j]))
                            projections.Add(Projections.GroupProperty(Projections.SqlFunction("date_trunc", NHibernateUtil.Date, Projections.Constant("day"), CustomProjections.UtcToLocalDateTime(Projections.Property(allAttributesArray[j].attributeName)))));
                        else
                            projections.Add(Projections.GroupProperty(Projections.SqlFunction("date_trunc", NHibernateUtil.Date, Projections.Constant("day"), Projections.Property(allAttributesArray[j].attributeName))));
                    }
                    // 'int' to be proceeded in the below case only while calling from availableCharts.
                    // Used to handle the cases where chart is need to preview with actual count without grouping.
                    else if (doSumForInt && AttributesUtil.IsNumberInputAttribute(reportId, allAttributesArray[j]))
                    {
                        aggregationDict.Add(allAttributesArray[j].attributeName, "sum");
                        projections.Add(ReportHelper.GetProjection("sum", allAttributesArray[j].attributeName));
                    }
                    else
                        projections.Add(Projections.GroupProperty(Projections.Property(allAttributesArray[j].attributeName)));
                }
                // The row count is added as the last column only when nothing is summed. Callers
                // rely on it being the final element of each row.
                if (!doSumForInt)
                    projections.Add(Projections.RowCountInt64());
                return projections;
            }
            catch (Exception ex)
            {
                Log.Exception(ex,ex.Message);
            }
            // A failure returns null projections, and the later data query then runs with them.
            return null;
        }

        /// <summary>
        /// It prepares default charts for the x-axis and y-axis values specified in the arrays labelAttributesArray and valueAttributesArray respectively
        /// </summary>
        /// <param name="reportId">The id of the report for preparing the chart</param>
        /// <param name="reportInfo">An instance of ReportConfig model</param>
        /// <param name="reportDetails">An instance of ReportDetails class</param>
        /// <param name="isAggregationReport">The flag signifies if it is a aggregate report</param>
        /// <param name="labelAttributesArray">A list of label attributes that are going to be used for x-axis  and for setting the sort direction for the trend charts</param>
        /// <param name="valueAttributesArray">A list of value attributes that are going to be used for y-axis. For default charts there is no value attribute since no aggregation involved. Hence most of the time this array contains null</param>
        /// <param name="auditFilterRule">A reference to the filter in the fileters array that is of date or datetime type. This filter is used for trend daily charts</param>
        /// <param name="defaultChartsLimited">A reference object that is used to return the reason for limitation. True if even after selected 16 charts but there still have labels to prepare chart</param>
        /// <param name="dontLimitDefaultCharts">The flag that signifies if to limit the default charts to 7 where it is default to 16</param>
        /// <param name="chartPreparedDateRange">Custom date range that supersedes the Default Days filter used in all-time Charts</param>
        /// <param name="summaryBasedAttributes">context menu Attributes from summary charts to avoid column access </param>
        /// <param name="summaryChartList">Already Computed Summary Chart List to avoid Re-computation</param>
        /// <returns>List of GeneralChartDataModel objects</returns>
        private static (List<GeneralChartDataModel> Result, bool ExecutionStopped) PrepareDefaultChartsFromAggregatedData(int reportId, ReportConfig reportInfo, ReportDetails reportDetails, bool isAggregationReport, List<Attributes> labelAttributesArray, List<Attributes> valueAttributesArray,
            ref ReportRule auditFilterRule, ref DefaultChartsLimitedReason defaultChartsLimited, bool dontLimitDefaultCharts = false, ReportRule chartPreparedDateRange = null, List<string> summaryBasedAttributes = null, List<GeneralChartDataModel> summaryChartList = null)
        {
            List<GeneralChartDataModel> charts = new List<GeneralChartDataModel>();
            try
            {
                IList<object[]> result1;
                int valueIndex;
                bool isExecutionStopped;
                Dictionary<string, string> aggregationDict;
                // With no value attributes, each label is charted against its own row count.
                var doNotUseExistingTrendCharts = valueAttributesArray == null;
                var processingAuditReport = !isAggregationReport & doNotUseExistingTrendCharts;
                // Limit the count of default charts unless dontLimitDefaultCharts is set.
                int defaultChartsCount = dontLimitDefaultCharts ? DEFAULT_CHARTS_MAX_COUNT_LIMIT : DEFAULT_CHARTS_MAX_BEST_COUNT;


                string tableName = reportInfo.persistentModel;
                List<string> easyFilterIds = reportInfo.easyFilterConfigIds;
                // When the first easy filter is a date/time attribute, it replaces the caller's
                // audit filter as the range filter, with only its id set.
                if (easyFilterIds != null && easyFilterIds.Count > 0)
                {
                    Attributes attribute = AttributesCache.GetAttributeInfo(tableName, easyFilterIds[0]);
                    if (AttributesUtil.IsDateTimeInputType(attribute.inputType))
                    {
                        auditFilterRule = new ReportRule { id = attribute.attributeId };
                    }
                }

                int labelArrayLength = labelAttributesArray.Count;
                int valueArrayLength = doNotUseExistingTrendCharts ? 1 : valueAttributesArray.Count;
                // Example: 20 labels × 1 value against a best count of 7 keeps 7 labels. 3 labels
                // × 10 values keeps 1 label × 7 values. 10 labels × 3 values keeps ceil(7/3) = 3
                // labels.
                if ((labelArrayLength * valueArrayLength) > defaultChartsCount)
                {
                    if (!dontLimitDefaultCharts)
                    {
                        defaultChartsLimited = Util.DefaultChartsLimitedReason.MoreCharts;
                    }

                    if (valueArrayLength >= defaultChartsCount)
                    {
                        labelArrayLength = 1;
                        valueArrayLength = defaultChartsCount;
                    }
                    else
                    {
                        // Rounding up can select more labels than exist when labels × values
                        // barely exceeds the limit. GetRange then needs labelArrayLength to be no
                        // greater than Count.
                        labelArrayLength = Convert.ToInt32(Math.Ceiling((decimal)defaultChartsCount / valueArrayLength));
                    }

                    labelAttributesArray = labelAttributesArray.GetRange(0, labelArrayLength);
                    if (!doNotUseExistingTrendCharts)
                    {
                        valueAttributesArray = valueAttributesArray.GetRange(0, valueArrayLength);
                    }
                }

                // The label count before the fetch is recorded, so a drop afterwards shows that
                // the range search cut the labels for performance.
                var labelArrayLengthBeforeFetchValue = labelArrayLength;
                (result1, isExecutionStopped) = GetAggregatedRawDataBasedOnDateRange(reportId, reportInfo, reportDetails, ref labelAttributesArray, ref valueAttributesArray, ref auditFilterRule, out aggregationDict, isAggregationReport, chartPreparedDateRange);
                if (isExecutionStopped)
                {
                    return (new List<GeneralChartDataModel>(), isExecutionStopped);
                }
                // A null result from the fetch fails here and ends up in the catch, which returns
                // the charts built so far.
                if (result1.Count == 0)
                {
                    return (charts, false);
                }
                if (!dontLimitDefaultCharts && labelArrayLengthBeforeFetchValue > labelAttributesArray.Count)
                {
                    defaultChartsLimited = Util.DefaultChartsLimitedReason.Performance;
                }

                bool computePieChart = false, computeDonutRadarChart = false;
                // prepareMultipleLineCharts needs the first label to be a date/time of an audit
                // report. Only then can a pie chart be followed by a donut-with-stacked-bar chart.
                bool isDatetimeField = AttributesUtil.IsDateTimeInputType(labelAttributesArray[0].inputType);
                bool prepareMultipleLineCharts = processingAuditReport && isDatetimeField;
                int valueAttributeArrayCounter = 0, valueAttributeArrayLength = doNotUseExistingTrendCharts ? 0 : valueAttributesArray.Count;
                int labelAttributeArrayLength = labelAttributesArray.Count;
                // By default the value column is the last column, which is the row count.
                valueIndex = result1.FirstOrDefault().Length - 1;
                var valueAggregateType = "count";
                Dictionary<string, Dictionary<string, object>> legendsInfo = new Dictionary<string, Dictionary<string, object>>();
                List<Dictionary<string, object>> aggregatedData = new List<Dictionary<string, object>>();
                do
                {
                    Attributes valueAttribute;
                    if (!doNotUseExistingTrendCharts)
                    {
                        // With summed values, value columns follow the label columns in projection
                        // order, so the index is the label count plus the value position.
                        valueIndex = (labelAttributeArrayLength + valueAttributeArrayCounter);
                        valueAttribute = valueAttributesArray[valueAttributeArrayCounter];
                        valueAggregateType = aggregationDict[valueAttributesArray[valueAttributeArrayCounter].attributeName];
                    }
                    else
                    {
                        valueAttribute = null;
                    }
                    // Turns one group of fetched rows into a chart row: the group's label as "Key"
                    // and the group's value column, aggregated, as "Value". With no value
                    // attributes that column is each row's count, summed whatever the label's type
                    // (a date label is not a date value).
                    Func<IGrouping<object, object[]>, Dictionary<string, object>> ExtractData() => group => new Dictionary<string, object>
                    {
                        ["Key"] = group.Key,
                        ["Value"] = doNotUseExistingTrendCharts ? group.Sum(row => Convert.ToDouble(row[valueIndex])) : AggregateValue(reportId, group.ToList(), valueIndex, valueAttribute, valueAggregateType, reportDetails)
                    };
                    List<int> geoAttributeList;
                    List<GeneralChartDataModel> geoCharts = GetGeoCharts(reportInfo, reportDetails, result1, labelAttributesArray, out geoAttributeList, valueAttribute, valueIndex, valueAggregateType, auditFilterRule);
                    for (int labelAttributeArrayCounter = 0; labelAttributeArrayCounter < labelAttributeArrayLength; labelAttributeArrayCounter++)
                    {
                        GeneralChartDataModel generalChart = null;
                        string chartTitle = "";
                        // The cap counts every chart added, including geo, time-axis and summary
                        // charts.
                        if (charts.Count >= defaultChartsCount)
                        {
                            break;
                        }

                        var labelAttribute = labelAttributesArray[labelAttributeArrayCounter];
                        bool isGeoAttribute = geoAttributeList.Contains(labelAttribute.attributeId);
                        // A geo label is charted only when its geo chart exists. Its id is removed
                        // from the list so that later value passes do not chart it again.
                        if (!isGeoAttribute || geoCharts.FindIndex(geoChart => geoChart.id == labelAttribute.attributeId) != -1)
                        {
                            if (isGeoAttribute)
                            {
                                geoAttributeList.Remove(labelAttribute.attributeId);
                            }
                            if (doNotUseExistingTrendCharts)
                            {
                                valueAttribute = labelAttribute;
                            }

                            // Numeric labels on audit reports reuse the precomputed summary chart
                            // with the same name and are never regrouped. This needs
                            // summaryBasedAttributes and summaryChartList to be non-null.
                            if (processingAuditReport && AttributesUtil.IsNumberInputAttribute(reportId, labelAttribute))
                            {
                                var valueCounterIndex = summaryBasedAttributes.IndexOf(labelAttribute.attributeName);
                                if (valueCounterIndex != -1)
                                {
                                    charts.Add(summaryChartList[valueCounterIndex]);
                                }
                                continue;
                            }

                            // Compute DonutWithStackedBar chart for the attribute that was previously prepared as a pie chart.
                            if (computeDonutRadarChart)
                            {
                                Dictionary<string, Dictionary<string, object>> legendsInfo1 = new Dictionary<string, Dictionary<string, object>>();
                                // The data is regrouped by the first label, which is the date,
                                // paired with the current label, to build the stacked bar that
                                // follows the pie.
                                aggregatedData = TransformAggregatedRawData(reportId, result1.GroupBy(item => item[0]).Select(ExtractData()).ToList(), out legendsInfo1, ref chartTitle, labelAttributesArray[0], valueAttribute, null, null, null, null, reportDetails);
                                ChartType chartType = ChartType.DonutWithStackedBar;
                                List<ChartAttribute> chartAttributes = new List<ChartAttribute> { new ChartAttribute("groupBy", labelAttributesArray[0].attributeName, SortOrder.Asc), new ChartAttribute("groupBy", valueAttribute.attributeName), new ChartAttribute(valueAggregateType, valueAttribute.attributeName) };
                                List<Attributes> involvingAttributesArray = new List<Attributes> { labelAttributesArray[0], valueAttribute, valueAttribute };
                                computeDonutRadarChart = false;
                                generalChart = new GeneralChartDataModel(reportId, chartType, chartAttributes, aggregatedData, legendsInfo1, involvingAttributesArray, chartTitle, reportInfo, reportDetails, auditFilterRule, true);
                            }
                            else
                            {
                                List<Dictionary<string, object>> groupData = result1.GroupBy(item => item[labelAttributeArrayCounter]).Select(ExtractData()).ToList();
                                List<ChartAttribute> chartAttributes = new List<ChartAttribute> { new ChartAttribute("groupBy", labelAttribute.attributeName), new ChartAttribute(valueAggregateType, valueAttribute.attributeName, SortOrder.Desc) };
                                List<Attributes> chartInvolvingAttributes = new List<Attributes> { labelAttribute, valueAttribute };
                                aggregatedData = TransformAggregatedRawData(reportId, groupData, out legendsInfo, ref chartTitle, labelAttribute, null, valueAggregateType != "count" ? valueAttribute : null, valueAggregateType != "count" ? chartAttributes[1] : null, null, null, reportDetails);
                                if (ChartUtil.IsValidChart(aggregatedData, true) == false)
                                {
                                    continue;
                                }
                                else if (AttributesUtil.IsDateTimeInputType(labelAttribute.inputType))
                                {
                                    // A pie chart is allowed later only if the first label is a
                                    // date with at most BAR_MAX_LIMIT points.
                                    if (labelAttributeArrayCounter == 0 & processingAuditReport)
                                    {
                                        if (aggregatedData.Count <= BAR_MAX_LIMIT)
                                        {
                                            computePieChart = true;
                                        }
                                    }

                                    chartAttributes[0].sortValue = SortOrder.Asc;
                                    chartAttributes[1].sortValue = SortOrder.NA;
                                    charts.AddRange(GetTimeAxisChartsBasedOnData(reportId, reportInfo, reportDetails, chartInvolvingAttributes, chartAttributes, aggregatedData, legendsInfo, chartTitle, auditFilterRule, labelAttributesArray.Find(attribute => AttributesUtil.IsDateOrMonthAttribute(reportId, attribute)), defaultChartsLimited));
                                    continue;
                                }
                                else if (!AttributesUtil.IsBitMaskInputType(labelAttribute.inputType) && aggregatedData.Count <= PIE_OFFSET)
                                {
                                    if (prepareMultipleLineCharts && computePieChart)
                                    {
                                        computeDonutRadarChart = true;
                                        // Stepping the counter back makes the loop revisit this
                                        // label, so the donut-with-stacked-bar is built right
                                        // after the pie chart.
                                        labelAttributeArrayCounter--;
                                    }
                                    var chartType = ChartType.PieStat;
                                    generalChart = new GeneralChartDataModel(reportId, chartType, chartAttributes, aggregatedData, legendsInfo, chartInvolvingAttributes, chartTitle, reportInfo, reportDetails, auditFilterRule, true);
                                }
                                else
                                {
                                    var chartType = ChartType.DonutChart;
                                    generalChart = new GeneralChartDataModel(reportId, chartType, chartAttributes, aggregatedData, legendsInfo, chartInvolvingAttributes, chartTitle, reportInfo, reportDetails, auditFilterRule, true);
                                }
                            }
                            charts.Add(generalChart);
                        }
                        if (isGeoAttribute && geoCharts != null && geoCharts.Count > 0)
                        {
                            var geoChartIndex = geoCharts.FindIndex(geoChart => geoChart.id == labelAttribute.attributeId);
                            if (geoChartIndex != -1)
                            {
                                // A geo chart is added only if some point has a non-null "view"
                                // value. It is removed either way so it is not checked again.
                                if (geoCharts[geoChartIndex].chartData.Any(val => val["view"] != null))
                                {
                                    charts.Add(geoCharts[geoChartIndex]);
                                }
                                geoCharts.RemoveAt(geoChartIndex);
                            }
                        }
                    }
                } while (++valueAttributeArrayCounter < valueAttributeArrayLength);
            }
            catch (Exception ex)
            {
                // Errors are logged and the charts built so far are returned, always with
                // ExecutionStopped false.
                Log.Exception(ex, null);
            }
            return (charts, false);
        }

    }
}
