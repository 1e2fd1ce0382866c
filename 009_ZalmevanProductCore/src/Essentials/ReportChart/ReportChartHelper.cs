/*
 * Builds the chart models for a report, either one custom chart from a caller-supplied rule or a
 * set of default charts picked from the report's columns. PrepareCharts resolves the report
 * details (optionally from the browser tab cache), takes an interlock through
 * IntermediateViewGenerator, loads the report config, and then either calls GetCustomChart or
 * GetDefaultCharts. GetDefaultCharts sorts attributes into label and value lists according to the
 * report kind (group-by, sub-query, per-column aggregation, or plain columns). It then combines
 * summary charts, donut charts and charts from aggregated data, and removes near-duplicates with
 * IsDuplicateChart. A timed-out query anywhere in the default path discards every chart built so
 * far and reports the timeout instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Models;
using Zalmevan.Common.Utils;
using Microsoft.AspNetCore.Mvc;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ReportChart.Util;
using ZalmeVan.Essentials.Core;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.AutomatedDataCollection;

namespace Zalmevan.ProductCore.Essentials.ReportChart
{
    public partial class ReportChartHelper
    {
        /// <summary>
        /// Prepare report charts(default or custom)
        /// </summary>
        /// <param name="chartRequestParams">Params based on which chart needs to be prepared</param>
        /// <param name="reportId">report id</param>
        /// <param name="unSavedFilterId">filter Id</param>
        /// <param name="usId">user session id</param>
        /// <param name="dontLimitDefaultCharts">pass true to allow up to the maximum default charts count. false to limit to the best default charts</param>
        /// <param name="reportDetailsId">Cached Report Details Id</param>
        /// <param name="dashboardId">dashboard id</param>
        /// <returns>A map with following keys and respective returning value details
        ///* chartList - List of Chart Models to use to render charts
        ///* auditDateLimitApplied - Final Audit Date range
        ///* defaultChartsLimited - Denotes the Default Charts limited reason (if the count limited, or the time range limited due to min/max chart count limit
        ///* hasQueryTimedOut - Denotes whether any chart query timed out</returns>
        public static object PrepareCharts(ChartRequestParams chartRequestParams, int reportId,
            string unSavedFilterId = "", string usId = "", string reportDetailsId = "",
            bool dontLimitDefaultCharts = false, int dashboardId = 0)
        {
            // Declared outside the try so the finally block can still see whether the interlock
            // call took a monitor, even when a later step throws.
            bool lockTaken = false;
            object exclusiveInstance = null;
            try
            {

                // Each of these three values comes from the request; only reportDetails may be
                // replaced below.
                ReportDetails reportDetails = chartRequestParams.reportDetails;
                CustomChartRule customChart = chartRequestParams.customChart;
                var chartPreparationDateRange = chartRequestParams.chartPreparationDateRange;

                // A non-empty reportDetailsId makes the cached ReportDetails win over the one in
                // the request, and a cache miss yields null, which the next line turns into an
                // empty ReportDetails.
                if (!reportDetailsId.IsNullOrEmpty()) {
                    reportDetails = BrowserTabCache.Get<ReportDetails>(reportDetailsId, "ReportDetails");
                }
                reportDetails = reportDetails ?? new ReportDetails();
                // The unsaved filter is applied before the interlock and the config lookup, so
                // both see the filtered details.
                reportDetails.UpdateNotSavedFilter(unSavedFilterId, usId);

                // Stays true unless both a session id and an unsaved filter id are given. With
                // both, a cached filter makes it true only when its persistentModel is non-empty
                // and AddUserDetail returns true; a missing filter leaves it true.
                bool unLockRequired = true;
                if (!usId.IsNullOrEmpty() && !unSavedFilterId.IsNullOrEmpty())
                {
                    var savedFilter = BrowserTabCache.Get<AnonymousFilterParams>(usId, unSavedFilterId);
                    unLockRequired = (savedFilter != null) ? !savedFilter.persistentModel.IsNullOrEmpty() && IntermediateViewGenerator.AddUserDetail(savedFilter.persistentModel) : true;
                }

                //Interlock
                IntermediateViewGenerator.CommonComputationPartForIntermediatePersistentModel(reportId,
                    reportDetails, out lockTaken, out exclusiveInstance, unLockRequired, dashboardId: dashboardId);

                // Resolved after the unsaved filter is applied, so the config reflects the
                // filtered report details.
                ReportConfig reportInfo = ReportConfigCache.GetByReportDetails(reportDetails, reportId);

                long profileId = AppAuthenticator.GetLoggedInUserId();

                // A null custom chart rule selects the default-chart path, which returns a map.
                // Otherwise a single chart model is returned directly.
                if (customChart == null)
                {
                    var outputMap = new Dictionary<string, object>();
                    // Starts as NotLimited and is passed by ref, so GetDefaultCharts can record
                    // why the default set was cut down.
                    var defaultChartsLimited = DefaultChartsLimitedReason.NotLimited;
                    (var chartList, var hasQueryTimedOut) = GetDefaultCharts(reportId, reportInfo, reportDetails,
                        ref chartPreparationDateRange, ref defaultChartsLimited, profileId, unSavedFilterId, usId, reportDetailsId,
                        dontLimitDefaultCharts);
                    // Key names are what callers read; chartPreparationDateRange was passed by ref
                    // and holds whatever range GetDefaultCharts finally assigned.
                    outputMap.Add("chartList", chartList);
                    outputMap.Add("auditDateLimitApplied", chartPreparationDateRange);
                    outputMap.Add("defaultChartsLimited", defaultChartsLimited);
                    outputMap.Add("hasQueryTimedOut", hasQueryTimedOut);
                    return outputMap;
                }
                else
                {
                    // Only Item1, the chart model, is returned here; the timeout flag in Item2 is
                    // not passed on to the caller of this path.
                    return GetCustomChart(reportId, reportInfo, reportDetails, customChart.attributes,
                        customChart.chartType, customChart.limit, chartPreparationDateRange).Item1;
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and swallowed, so the caller sees null from the final
                // return rather than an exception.
                Log.Exception(e, e.Message);
            }
            finally
            {
                // Runs on every exit, including the early returns above.
                if (lockTaken && exclusiveInstance != null)
                {
                    // Exit is repeated while the current thread still holds the monitor, so nested
                    // entries on the same object are all released, not just one.
                    while (System.Threading.Monitor.IsEntered(exclusiveInstance))
                        System.Threading.Monitor.Exit(exclusiveInstance);
                }
            }
            // Reached only after an exception was caught.
            return null;
        }

        /// <summary>
        /// Returns the default charts plus a timeout flag. A timeout returns an empty list with
        /// true, an exception returns (null, false), and success returns a de-duplicated list with
        /// false. chartPreparedDateRange is overwritten with the range the aggregated-data step
        /// produced, and defaultChartsLimited is filled in by that same step.
        /// </summary>
        private static (List<GeneralChartDataModel>, bool) GetDefaultCharts(int reportId, ReportConfig reportInfo,
            ReportDetails reportDetails, ref ReportRule chartPreparedDateRange, ref DefaultChartsLimitedReason defaultChartsLimited,
            long profileId, string unSavedFilterId = "", string usId = "", string reportDetailsId = "",
            bool dontLimitDefaultCharts = false)
        {
            List<GeneralChartDataModel> chartList = new List<GeneralChartDataModel>();
            // Keeps the summary charts so they can be returned if every later step leaves
            // chartList empty.
            var backUpChartList = new List<GeneralChartDataModel>();
            // Only PrepareDefaultChartsFromAggregatedData assigns this; if that helper never runs,
            // the caller's date range ends up null.
            ReportRule resultantDateRange = null;
            try
            {
                int maxChartCount = dontLimitDefaultCharts ? DEFAULT_CHARTS_MAX_COUNT_LIMIT : DEFAULT_CHARTS_MAX_BEST_COUNT;
                List<Configurations.Attributes.Attributes> summaryBasedAttributes = new List<Configurations.Attributes.Attributes>();
                List<Configurations.Attributes.Attributes> chartAttrInfoList = new List<Configurations.Attributes.Attributes>();
                List<Configurations.Attributes.Attributes> labelAttrList = new List<Configurations.Attributes.Attributes>();
                List<Configurations.Attributes.Attributes> valueAttrList = new List<Configurations.Attributes.Attributes>();
                List<string> chartFilters = new List<string>();
                Dictionary<int, string> chartAggregationDetails = AttributesCache.GetChartAggregationDetailsForPersistentModel(reportInfo.persistentModel);
                // A sub-query report needs more than one sub-query entry; a single entry is
                // treated like a plain report.
                var isGroupByReport = reportInfo.groupBy != null;
                var isSubQueryReport = reportInfo.subQuery != null && reportInfo.subQuery.Count > 1;

                // Group-by, sub-query and column-aggregation reports all go through the
                // label/value split below; plain reports skip it and go to the later block.
                if (isGroupByReport || isSubQueryReport || chartAggregationDetails != null)
                {
                    // Profile id 0 yields the report-wide column selection. The logged-in user's
                    // columns are then appended when the Exists check on "attributeId" finds no
                    // match, and the merged list is used to exclude attributes below.
                    List<Dictionary<string, object>> selectedColoumns = ProfiledReportAttributesCache.GetProfiledAttributesProcessed(0, 1, reportInfo.reportId, reportDetails, false);
                    List<Dictionary<string, object>> profileAttrList = ProfiledReportAttributesCache.GetProfiledAttributesProcessed(profileId, 1, reportInfo.reportId, reportDetails, false);

                    foreach (var temp in profileAttrList)
                    {
                        if(!selectedColoumns.Exists(x => x["attributeId"] == temp["attributeId"])) selectedColoumns.Add(temp);
                    }
                    if (isGroupByReport)
                    {
                        // Each group-by column becomes a label attribute; unknown names are logged
                        // and skipped.
                        reportInfo.groupBy.ForEach(attrName =>
                        {
                            string attrNameNew = attrName;
                            if (attrNameNew.Contains(":"))
                            {
                                // A name with a colon keeps only the part before the first colon,
                                // trimmed, so "Region : x" looks up "Region".
                                attrNameNew = attrNameNew.Split(':')[0].Trim();
                            }
                            var attr =
                                AttributesCache.GetAttributeInfo(reportInfo.persistentModel, attrNameNew, false);
                            if (attr != null)
                                labelAttrList.Add(attr.DeepCopy());
                            else
                                Log.Error($"{attrName} AttributeName is not present in the Attributes Cache!");
                        });

                        if (reportInfo.aggreagateColumns != null && reportInfo.aggreagateColumns.Any())
                        {
                            foreach (var aggrAttr in reportInfo.aggreagateColumns.Keys)
                            {
                                var attrName = aggrAttr;
                                // When the aggregate value holds a comma, its second item names
                                // the attribute, so key "total" with value "sum,Amount" looks up
                                // "Amount"; otherwise the key itself is the attribute name.
                                if (reportInfo.aggreagateColumns[attrName].Contains(','))
                                {
                                    attrName = reportInfo.aggreagateColumns[attrName].Split(',')[1];
                                }

                                var attr = AttributesCache.GetAttributeInfo(reportInfo.persistentModel, attrName, false);
                                // Geo attributes are never used as chart values; they take the
                                // same logging branch as attributes not found.
                                if (attr != null && !attr.IsGeoAttribute())
                                    valueAttrList.Add(attr);
                                else
                                    Log.Error($"{aggrAttr} AttributeName is not present in the Attributes Cache!");
                            }
                        }
                    }
                    else if (isSubQueryReport)
                    {
                        foreach (var aelement in reportInfo.subQuery)
                        {
                            var attr = AttributesCache.GetAttributeInfo(reportInfo.persistentModel, aelement.Key, false);
                            if (attr != null)
                            {
                                // The first element of each sub-query entry picks the role: empty,
                                // "groupby" or "select" makes a label, anything else makes a value
                                // unless the attribute is geo.
                                if (aelement.Value[0].ToString() == "" || aelement.Value[0].ToString() == "groupby" || aelement.Value[0].ToString() == "select")
                                {
                                    labelAttrList.Add(attr);
                                }
                                else if (!attr.IsGeoAttribute())
                                {
                                    valueAttrList.Add(attr);
                                }
                            }
                            else
                                Log.Error($"{aelement.Key} AttributeName is not present in the Attributes Cache!");
                        }
                    }
                    else
                    {
                        // Only columns that have an entry in chartAggregationDetails are used. A
                        // "groupby" type becomes a label, and so does a "select" type when the
                        // column is not a number input. Any other type becomes a value, unless the
                        // column is geo.
                        GetCombinedColoumns(reportInfo, reportDetails, profileId).ForEach(attr =>
                        {
                            int attributeId = attr.attributeId;
                            if (chartAggregationDetails.ContainsKey(attributeId))
                            {
                                var aggregationType = chartAggregationDetails[attributeId];
                                if (aggregationType == "groupby" || aggregationType == "select" && !AttributesUtil.IsNumberInputAttribute(reportId, attr))
                                    labelAttrList.Add(attr);
                                else if (!attr.IsGeoAttribute())
                                    valueAttrList.Add(attr);
                            }
                        });
                    }

                    Dictionary<int, string> geoAttributes = AttributesCache.GetGeoAttributes(reportInfo.persistentModel);
                    // A lone "ps-ds" label gets attributeDetailFlag 1, unless the geo map lists it
                    // as "Country". The Find below then also accepts a lone "ps-ds" label
                    // explicitly.
                    if (labelAttrList.Count == 1 && labelAttrList[0].inputType == "ps-ds"
                        && !(geoAttributes != null && geoAttributes.ContainsKey(labelAttrList[0].attributeId) && geoAttributes[labelAttrList[0].attributeId] == "Country"))
                    {
                        labelAttrList[0].attributeDetailFlag = 1;
                    }
                    // Both lists are filtered against the merged column selection before any chart
                    // is built.
                    labelAttrList = labelAttrList.FindAll(attr => !IsAttributeExcludedInDefaulChart(reportInfo, attr, selectedColoumns, true));
                    valueAttrList = valueAttrList.FindAll(attr => !IsAttributeExcludedInDefaulChart(reportInfo, attr, selectedColoumns, true));

                    // Charts in this block need at least one label and one value attribute.
                    if (valueAttrList.Count > 0 && labelAttrList.Count > 0)
                    {
                        // Takes the first label that is unique, uses "select" aggregation, or is
                        // the single "ps-ds" label; it becomes the first element of the summary
                        // attribute list.
                        var labelAttr = labelAttrList.Find(attr =>
                            (AttributeDetailUtil.IsUniqueAttribute(attr.attributeDetailFlag) ||
                            ChartUtil.IsSelectAggregationAttribute(reportId, chartAggregationDetails, attr))
                            || (labelAttrList.Count == 1 && attr.inputType == "ps-ds"));
                        if (labelAttr != null)
                        {
                            summaryBasedAttributes = new List<Configurations.Attributes.Attributes>();
                            summaryBasedAttributes.Add(labelAttr);
                            summaryBasedAttributes.AddRange(valueAttrList);
                            // Summary charts use the chosen label followed by every value
                            // attribute, and also produce the chartFilters passed to the
                            // aggregated-data step later.
                            var (outputChartList, hasAnyQueryTimedOut) = GetSummaryTypeCharts(reportId, reportInfo, reportDetails,
                                summaryBasedAttributes, out chartFilters);
                            if (hasAnyQueryTimedOut)
                                return (new List<GeneralChartDataModel>(), true);
                            // Both names now refer to the same list object, so charts added to
                            // chartList below are also seen through backUpChartList until
                            // chartList is reassigned.
                            chartList = backUpChartList = outputChartList;
                        }
                        // For a group-by report whose customized persistent model is present and
                        // whose licence allows the feature, extra donut charts are built from the
                        // customized columns.
                        if (isGroupByReport && LicenseManagement.CheckIsFeatureAllowed(FeatureNames.AggrReportCustomize) && reportDetails != null && !reportDetails.tempPeristentModel.IsNullOrEmpty())
                        {
                            var modifiedAttributeList = GetCombinedColoumns(reportInfo, reportDetails, profileId);

                            foreach (var groupByAttr in modifiedAttributeList)
                            {
                                // Number columns and columns already in groupBy are skipped; each
                                // remaining column is paired with every numeric value attribute.
                                if (AttributesUtil.IsNumberInputAttribute(reportId, groupByAttr) ||
                                    reportInfo.groupBy.Contains(groupByAttr.attributeName))
                                    continue;
                                foreach (var valueAttr in valueAttrList)
                                {
                                    if (!AttributesUtil.IsNumberInputAttribute(reportId, valueAttr))
                                        continue;
                                    // A value attribute is used only if some aggregate column
                                    // names it, either through the last comma item of its value
                                    // or, with no comma, through its key, compared
                                    // case-insensitively.
                                    if (reportInfo.aggreagateColumns != null && !reportInfo.aggreagateColumns
                                            .Where(dict =>
                                                dict.Value.Contains(',') ? dict.Value.Split(',').Last().Equals(valueAttr.attributeName, StringComparison.OrdinalIgnoreCase) :
                                                dict.Key.Equals(valueAttr.attributeName, StringComparison.OrdinalIgnoreCase)
                                            ).Any())
                                        continue;

                                    // Each pair becomes a donut chart grouped by the column and
                                    // summing the value, with a limit of 20.
                                    List<ChartAttribute> customchartAttributes = new List<ChartAttribute> {
                                            new ChartAttribute("groupBy", groupByAttr.attributeName),
                                            new ChartAttribute("sum", valueAttr.attributeName)
                                        };
                                    (GeneralChartDataModel chart, bool queryTimedOut) = GetCustomChart(reportId, reportInfo, reportDetails,
                                        customchartAttributes, ChartType.DonutChart, 20);
                                    if (queryTimedOut)
                                        return (new List<GeneralChartDataModel>(), true);
                                    // A chart is added only when it is non-null and
                                    // ChartUtil.IsValidChart accepts its data, and an
                                    // identical-looking chart is not already in the list.
                                    if (chartList == null && chart != null && ChartUtil.IsValidChart(chart.chartData))
                                        chartList.Add(chart);
                                    else if (chart != null && ChartUtil.IsValidChart(chart.chartData) && !IsDuplicateChart(chartList, chart))
                                        chartList.Add(chart);
                                }
                            }
                        }

                        // Aggregated-data charts are only attempted when at least one value
                        // attribute is a number input.
                        if (valueAttrList.Exists(attr => AttributesUtil.IsNumberInputAttribute(reportId, attr)))
                        {
                            // Labels for this step are those that are not unique, not bit-mask,
                            // not "select" aggregated, and not the label already used for the
                            // summary charts.
                            var addedLabelAttrList = labelAttrList.FindAll(attr => !AttributeDetailUtil.IsUniqueAttribute(attr.attributeDetailFlag)
                                        && !AttributesUtil.IsBitMaskInputType(attr.inputType)
                                        && !ChartUtil.IsSelectAggregationAttribute(reportId, chartAggregationDetails, attr)
                                        && (labelAttr == null || !(labelAttr.attributeId == attr.attributeId)));
                            if (addedLabelAttrList.Count > 0)
                            {
                                // The current chartList is handed in, and the returned list
                                // replaces it. Non-group-by reports pass true as the flag.
                                var (chartListFromAggregatedData, hasQueryTimedOut) = PrepareDefaultChartsFromAggregatedData(reportId, reportInfo, reportDetails, !isGroupByReport,
                                    addedLabelAttrList, ChartUtil.GetNumIntAttributes(reportId, valueAttrList), ref resultantDateRange,
                                    ref defaultChartsLimited, dontLimitDefaultCharts, chartPreparedDateRange, chartFilters, chartList);
                                chartList = chartListFromAggregatedData;
                                if (hasQueryTimedOut)
                                    return (new List<GeneralChartDataModel>(), true);
                            }
                        }
                    }
                    // A customized group-by report (feature licensed and temp model present) sets
                    // this to false. If the report is also not a sub-query and has no aggregation
                    // details, the plain-column block below then runs too and adds more charts.
                    isGroupByReport = !(LicenseManagement.CheckIsFeatureAllowed(FeatureNames.AggrReportCustomize) && reportDetails != null && !reportDetails.tempPeristentModel.IsNullOrEmpty());
                }
                if (!isGroupByReport && !isSubQueryReport && chartAggregationDetails == null)
                {
                    // Starts with fresh lists, so nothing sorted in the block above leaks into
                    // this plain-column path.
                    labelAttrList = new List<Configurations.Attributes.Attributes>();
                    valueAttrList = new List<Configurations.Attributes.Attributes>();
                    summaryBasedAttributes = new List<Configurations.Attributes.Attributes>();
                    chartAttrInfoList = GetCombinedColoumns(reportInfo, reportDetails, profileId);
                    if (chartAttrInfoList.Count > 0)
                    {
                        // With a date or month first column and at least one number column, number
                        // columns become values and other non-unique columns become labels. A
                        // number column becomes a value only if it is not geo and either no
                        // aggregate columns exist or one of them names it (same matching as
                        // above).
                        if (AttributesUtil.IsDateOrMonthAttribute(reportId, chartAttrInfoList[0]) &&
                           chartAttrInfoList.Exists(attr => AttributesUtil.IsNumberInputAttribute(reportId, attr)))
                        {
                            chartAttrInfoList.ForEach(attr =>
                            {
                                if (AttributesUtil.IsNumberInputAttribute(reportId, attr) && !attr.IsGeoAttribute() &&
                                    (reportInfo.aggreagateColumns == null || reportInfo.aggreagateColumns
                                        .Where(dict =>
                                            dict.Value.Contains(',') ? dict.Value.Split(',').Last().Equals(attr.attributeName, StringComparison.OrdinalIgnoreCase) :
                                            dict.Key.Equals(attr.attributeName, StringComparison.OrdinalIgnoreCase)
                                        ).Any()
                                    ))
                                {
                                    valueAttrList.Add(attr);
                                }
                                else if (!AttributeDetailUtil.IsUniqueAttribute(attr.attributeDetailFlag))
                                {
                                    labelAttrList.Add(attr);
                                }
                            });
                        }
                        else
                        {
                            // In the other layout, values are left null and number columns go only
                            // to the summary list; every non-unique column is still a label.
                            valueAttrList = null;
                            chartAttrInfoList.ForEach(attr =>
                            {
                                if (attr != null)
                                {
                                    if (AttributesUtil.IsNumberInputAttribute(reportId, attr))
                                        summaryBasedAttributes.Add(attr);
                                    if (!AttributeDetailUtil.IsUniqueAttribute(attr.attributeDetailFlag))
                                        labelAttrList.Add(attr);
                                }
                            });
                        }
                        // A unique first column plus at least one number column gives summary
                        // charts, with that first column inserted in front as the label.
                        if (AttributeDetailUtil.IsUniqueAttribute(chartAttrInfoList[0].attributeDetailFlag) && summaryBasedAttributes.Count >= 1)
                        {
                            summaryBasedAttributes.Insert(0, chartAttrInfoList[0]);
                            var (outputChartList, hasAnyQueryTimedOut) = GetSummaryTypeCharts(reportId, reportInfo, reportDetails, summaryBasedAttributes, out chartFilters);
                            if (hasAnyQueryTimedOut)
                                return (new List<GeneralChartDataModel>(), true);
                            chartList.AddRange(outputChartList);
                            backUpChartList.AddRange(chartList);
                        }
                    }
                    // Aggregated-data charts from the plain columns; only those that
                    // IsDuplicateChart does not match are appended to chartList.
                    var (chartListFromAggregatedData, hasQueryTimedOut) = PrepareDefaultChartsFromAggregatedData(reportId, reportInfo, reportDetails, false,
                        labelAttrList, valueAttrList, ref resultantDateRange, ref defaultChartsLimited, dontLimitDefaultCharts, chartPreparedDateRange, chartFilters, chartList);
                    if (hasQueryTimedOut)
                        return (new List<GeneralChartDataModel>(), true);
                    if (chartListFromAggregatedData.Count != 0)
                    {
                        chartListFromAggregatedData.ForEach(tempChart =>
                        {
                            if (!IsDuplicateChart(chartList, tempChart))
                            {
                                chartList.Add(tempChart);
                            }
                        });
                    }
                }
                // With fewer than three charts and at least one chart having no data, each empty
                // chart whose first attribute is a date-time label is queried again. The new query
                // uses a custom-days date rule on that attribute and a limit of -1, and the new
                // chart replaces the old one in place.
                if (chartList.Count < 3 && chartList.Exists(item => !item.isDataAvailable))
                {
                    for (int i = 0; i < chartList.Count; i++)
                    {
                        var chart = chartList[i];
                        if (!chart.isDataAvailable)
                        {
                            // The match is by the chart's first attribute name against the label
                            // list of whichever path ran last.
                            var attribute = labelAttrList.Find(item => item.attributeName == chart.attributes.First().attributeName);
                            if (attribute != null && attribute.inputType.EqualsAnyOf(AttributesUtil.DateTimeInputTypeNames))
                            {
                                ReportRule dateRange = ReportRule.CreateReportRule(attribute.attributeId, (int)PersistentModelColumnInfo.InputType.CustomTimeInterval, Convert.ToString((int)DatesInAndQuery.DateDuration.CustomDays));
                                (GeneralChartDataModel updatedChart, bool hasQueryTimedOut) = GetCustomChart(reportId, reportInfo, reportDetails,
                                    chart.attributes, chart.chartType, -1, dateRange);
                                if (hasQueryTimedOut)
                                    return (new List<GeneralChartDataModel>(), true);
                                chartList[i] = updatedChart;
                            }
                        }
                    }
                }

                // An empty result falls back to the summary charts kept earlier.
                if (chartList.Count == 0)
                {
                    chartList = backUpChartList;
                }
                // Overwrites the caller's range; null when the aggregated-data step never ran.
                chartPreparedDateRange = resultantDateRange;
                // A final pass keeps the first of any charts that IsDuplicateChart considers
                // equal, preserving their order.
                var ouputList = new List<GeneralChartDataModel>();
                chartList.ForEach(chart =>
                {
                    if (!IsDuplicateChart(ouputList, chart))
                    {
                        ouputList.Add(chart);
                    }
                });
                return (ouputList, false);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null);
            }
            return (null, false);
        }
        /// <summary>
        /// A chart counts as a duplicate of a listed chart when both have the same chart type and
        /// the same number of data entries. Every attribute of the listed chart must also match one
        /// in the candidate by name and aggregation type. The check runs one way, so a candidate
        /// with extra attributes still matches; for example, two donut charts each with 5 entries
        /// and groupBy Region / sum Amount match.
        /// </summary>
        private static bool IsDuplicateChart(List<GeneralChartDataModel> chartList, GeneralChartDataModel tempChart)
        {
            return chartList.Exists(chart =>
            {
                // Comparing type and data count first avoids the attribute scan for charts that
                // cannot match.
                if (chart.chartType != tempChart.chartType || chart.chartData.Count != tempChart.chartData.Count)
                {
                    return false;
                }
                // Name and aggregation type are compared with ordinal, case-sensitive Equals.
                foreach (var chartAttr in chart.attributes)
                {
                    if (!tempChart.attributes.Exists(attr => attr.attributeName.Equals(chartAttr.attributeName) &&
                          attr.aggregationType.Equals(chartAttr.aggregationType)))
                    {
                        return false;
                    }
                }
                return true;
            });
        }
    }
}
