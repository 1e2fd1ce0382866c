/*
 * Turns aggregated report rows into chart-ready data and chooses which time-based charts to offer.
 * TransformAggregatedRawData runs TransformKeys, then TransformSubKeys, then
 * ChartValueTransformer.TransformValues, and each step's returned list feeds the next. Key and
 * sub-key steps swap raw values for display values and keep the raw ones in "RawKey" and
 * "RawSubKey" columns. They also record display-to-raw maps in the shared out dictionary under
 * "Key" and "SubKey". GetTimeAxisChartsBasedOnData picks bar, calendar and category heat maps from
 * the date span and transformer type, and GetCustomChart loads data and wraps it in a
 * GeneralChartDataModel. Exceptions are logged and not rethrown, so callers get whatever was built
 * before the failure.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.ReportChart.Util;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.ReportChart
{
    public partial class ReportChartHelper
    {
        /// <summary>
        /// Picks time-axis chart types from the data's date span and the first attribute's client
        /// transformer. attributes must be non-empty, because First() runs before the try block and
        /// its exception reaches the caller. Charts appended before a failure are still returned.
        /// </summary>
        private static List<GeneralChartDataModel> GetTimeAxisChartsBasedOnData(int reportId, ReportConfig reportInfo, ReportDetails reportDetails, List<Attributes> attributes, 
            List<ChartAttribute> chartAttributes, List<Dictionary<string, object>> chartData, Dictionary<string, Dictionary<string, object>> rawAggregatedData, string valueUnit,
            ReportRule auditChartPreparedFilter, Attributes timeAttribute, DefaultChartsLimitedReason defaultChartsLimited = DefaultChartsLimitedReason.NotLimited)
        {
            List<GeneralChartDataModel> chartList = new();
            // dateDiff is the date span of the rows as ChartUtil measures it; the bar and calendar
            // thresholds below are compared against it.
            double dateDiff = ChartUtil.GetDateDifferenceInChartData(chartData);

            Attributes firstAttribute = attributes.First();
            string keyTransformer = ValueTransformer.ValueTransformer.GetClientTransformerNameForAttribute(reportId, firstAttribute);
            // A month-type transformer on the first attribute marks the report as month based,
            // which always allows the bar chart and always blocks the calendar heat map.
            bool isMonthBasedReport = keyTransformer.EqualsAnyOf(AttributesUtil.MonthTypeTransformerNames);
            try
            {
                // With a span at or below MAX_DATE_DIFF_FOR_BAR_CHART, the data is shown as a bar
                // chart. Month-based reports get the bar chart whatever their span.
                if (isMonthBasedReport || dateDiff <= MAX_DATE_DIFF_FOR_BAR_CHART)
                {
                    chartList.Add(new GeneralChartDataModel(reportId, ChartType.DroidBarChart, chartAttributes, chartData, rawAggregatedData, attributes, valueUnit, reportInfo, reportDetails, auditChartPreparedFilter, true, false, false));
                }

                // The calendar heat map needs a span above MIN_DATE_DIFF_FOR_CALENDAR_MAP. This
                // check is separate from the bar-chart one, so both charts can be added for the
                // same data.
                if (!isMonthBasedReport && dateDiff > MIN_DATE_DIFF_FOR_CALENDAR_MAP)
                {
                    chartList.Add(new GeneralChartDataModel(reportId, ChartType.CalenderHeatMap, chartAttributes, chartData, rawAggregatedData, attributes, valueUnit, reportInfo, reportDetails, auditChartPreparedFilter, true, false, false));
                }

                // The category heat map is skipped when default charts were limited for
                // performance. It is also skipped when the first attribute uses a date-type
                // transformer and no separate time attribute was passed.
                if (defaultChartsLimited != DefaultChartsLimitedReason.Performance && (!keyTransformer.EqualsAnyOf(AttributesUtil.DateTypeTransformerNames) || timeAttribute != null))
                {
                    if (timeAttribute == null)
                    {
                        // Without a dedicated time attribute, the first attribute supplies the
                        // hourly grouping, so the heat map groups that same column by hour.
                        timeAttribute = firstAttribute;
                    }

                    // The heat map has three axes: the first chart attribute, the time attribute
                    // grouped by hour in ascending order, and the last chart attribute. Its
                    // Attributes list follows the same order. Empty data and raw-data containers
                    // are passed, with false where the other charts pass true.
                    chartList.Add(new GeneralChartDataModel(reportId, ChartType.CategoryHeatMap,
                        new List<ChartAttribute>
                        {
                        chartAttributes.First(),
                        new ChartAttribute("groupBy:hour", timeAttribute.attributeName,SortOrder.Asc),
                        chartAttributes.Last()
                        },
                        new List<Dictionary<string, object>>(), new Dictionary<string, Dictionary<string, object>>(),
                    new List<Attributes>
                    {
                        firstAttribute,
                        timeAttribute,
                        attributes.Last()
                    }, valueUnit, reportInfo, reportDetails, auditChartPreparedFilter, false, false, false));
                }
            }
            catch (Exception ex)
            {
                // A failure while building one chart model is only logged, so the list keeps the
                // charts added before it.
                Log.Exception(ex);
            }

            return chartList;
        }

        /// <summary>
        /// The out dictionary is assigned first, so it is always non-null, even on the early return
        /// or after an exception. valueUnit is passed by ref so the value step can change it.
        /// </summary>
        private static List<Dictionary<string, object>> TransformAggregatedRawData(int reportId, List<Dictionary<string, object>> aggregatedResults, out Dictionary<string, Dictionary<string, object>> rawAggregatedDataDict, ref string valueUnit, Attributes keyAttributeInfo = null,
            Attributes subKeyAttributeInfo = null, Attributes valueAttributeInfo = null, ChartAttribute valueAttribute = null, ChartAttribute keyAttribute = null, ChartAttribute subKeyAttribute = null, ReportDetails reportDetails = null)
        {
            rawAggregatedDataDict = new Dictionary<string, Dictionary<string, object>>();
            try
            {
                // Null or empty input comes back unchanged, and the raw-data dictionary stays
                // empty.
                if (aggregatedResults == null || aggregatedResults.Count < 1)
                {
                    return aggregatedResults;
                }

                if (keyAttributeInfo != null)
                {
                    aggregatedResults = TransformKeys(reportId, aggregatedResults, ref rawAggregatedDataDict, keyAttributeInfo, keyAttribute, valueAttributeInfo, valueAttribute, reportDetails);
                }
                // Only the first row is checked for a "SubKey" column, which assumes every row has
                // the same columns.
                if (subKeyAttributeInfo != null && aggregatedResults[0].ContainsKey("SubKey"))
                {
                    aggregatedResults = TransformSubKeys(reportId, aggregatedResults, ref rawAggregatedDataDict, subKeyAttributeInfo, subKeyAttribute, valueAttributeInfo, valueAttribute, reportDetails);
                }

                // Values are transformed only when both the attribute info and the chart attribute
                // for the value are supplied.
                if (valueAttributeInfo != null && valueAttribute != null)
                {
                    aggregatedResults = ChartValueTransformer.TransformValues(reportId, aggregatedResults, ref valueUnit, valueAttributeInfo, valueAttribute, reportDetails);
                }
            }
            catch (Exception ex)
            {
                // After an exception, the list from the last completed step is returned. Rows
                // changed in place by a step that failed partway keep those changes.
                Log.Exception(ex, ex.Message);
            }

            return aggregatedResults;
        }

        /// <summary>
        /// Key transformation happens only when the key attribute has a client transformer name or
        /// a date-time input type. Otherwise blank keys become "-" and no "Key" map is added to
        /// rawAggregatedDataDict.
        /// </summary>
        public static List<Dictionary<string, object>> TransformKeys(int reportId, List<Dictionary<string, object>> data, ref Dictionary<string, Dictionary<string, object>> rawAggregatedDataDict, Attributes keyAttributeInfo, ChartAttribute keyChartAttribute = null, Attributes valueAttributeInfo = null,
            ChartAttribute valueChartAttribute = null, ReportDetails reportDetails = null)
        {
            try
            {
                bool isKeyDateTimeInputType = AttributesUtil.IsDateTimeInputType(keyAttributeInfo.inputType);

                if (!ValueTransformer.ValueTransformer.GetClientTransformerNameForAttribute(reportId, keyAttributeInfo).IsNullOrEmpty() || isKeyDateTimeInputType)
                {
                    Dictionary<string, object> transformedKeys = new Dictionary<string, object>();
                    var firstEntry = data.FirstOrDefault();
                    // Whether a "SubKey" column exists is read from the first row and applied to
                    // every row.
                    bool containsSubKey = firstEntry != null ? firstEntry.ContainsKey("SubKey") : false;
                    // A multi-value transformer can expand one row into several, one per
                    // transformed value. Rows are then regrouped by display key plus sub-key, so
                    // the output count can differ from the input count.
                    if (AttributesUtil.IsMultiValueTransformer(reportId, keyAttributeInfo))
                    {
                        var combinedData = new Dictionary<string, Dictionary<string, object>>();
                        for (int i = 0; i < data.Count; i++)
                        {
                            var item = data[i];
                            var multiValues = ChartValueTransformer.TransformMultiValue(reportId, item["Key"], keyAttributeInfo, reportDetails);
                            foreach (var entry in multiValues)
                            {
                                var key = entry.Value;
                                // Adding the sub-key to the grouping key keeps same-key rows with
                                // different sub-keys apart. For example, entries "A" and "B" of a
                                // row with SubKey s1 go under "A.s1" and "B.s1".
                                if (containsSubKey)
                                {
                                    key += "." + item["SubKey"]?.ToString();
                                }
                                if (combinedData.ContainsKey(key))
                                {
                                    // When another row yields the same grouping key,
                                    // GetValueByComparison merges the two Values instead of adding
                                    // a second row.
                                    object newValue = GetValueByComparison(combinedData[key]["Value"], item["Value"], valueAttributeInfo, valueChartAttribute);
                                    combinedData[key]["Value"] = newValue;
                                }
                                else
                                {
                                    // Each new combined row is a copy of the source row, so the
                                    // caller's row is not modified. It gets the display value as
                                    // Key and the raw value as RawKey.
                                    var dict = new Dictionary<string, object>(item) { ["Key"] = entry.Value };
                                    dict.Add("RawKey", entry.Key);
                                    combinedData.Add(key, dict);
                                }
                                // transformedKeys maps each display value to a raw value. When
                                // several raw values share a display value, the first one seen is
                                // kept.
                                if (!transformedKeys.ContainsKey(entry.Value))
                                {
                                    transformedKeys.Add(entry.Value, entry.Key);
                                }
                            }
                        }

                        data = combinedData.Values.ToList();
                    }
                    else
                    {
                        // The new list copies only row references, so the Key and RawKey changes
                        // below alter the caller's row dictionaries in place.
                        List<Dictionary<string, object>> transformedData = new(data);

                        for (int i = 0; i < transformedData.Count; i++)
                        {
                            var item = transformedData[i];

                            // Hyperlink tranformer
                            var strValue = ChartValueTransformer.Transform(reportId, item["Key"], keyAttributeInfo, keyChartAttribute?.aggregationType, reportDetails);
                            bool isKeyExists = transformedKeys.ContainsKey(strValue.Value);
                            // Duplicate display values are merged only for date-time keys without
                            // a sub-key column. The earlier row whose Key already holds that
                            // display value absorbs this row's Value. This row is then removed,
                            // and i-- keeps the loop from skipping the next row.
                            if (isKeyExists && !containsSubKey && isKeyDateTimeInputType)
                            {
                                int index = transformedData.FindIndex(x => Convert.ToString(x["Key"])?.Equals(strValue.Value) ?? false);
                                transformedData[index]["Value"] = GetValueByComparison(transformedData[index]["Value"], item["Value"], valueAttributeInfo, valueChartAttribute);
                                transformedData.RemoveAt(i--);
                            }
                            else
                            {
                                // The row's Key becomes the display value, and its raw value moves
                                // to the new "RawKey" column.
                                item["Key"] = strValue.Value;
                                item.Add("RawKey", strValue.Key);
                            }
                            // Only the first raw value for a display value is recorded, matching
                            // the multi-value branch.
                            if (!isKeyExists)
                            {
                                transformedKeys.Add(strValue.Value, strValue.Key);
                            }
                        }
                        data = transformedData;
                    }

                    // The "Key" map is added only when keys were transformed; untransformed keys
                    // leave no entry.
                    rawAggregatedDataDict.Add("Key", transformedKeys);
                }
                else
                {
                    // Keys are not transformed here, but null or empty keys are replaced by "-" so
                    // each row keeps a visible label.
                    for (int i = 0; i < data.Count; i++)
                    {
                        var dataItem = data[i];
                        string key = Convert.ToString(dataItem["Key"]);
                        if (string.IsNullOrEmpty(key))
                        {
                            dataItem["Key"] = "-";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            // After an exception, the list is returned in whatever state the loop left it,
            // including rows already changed in place.
            return data;
        }

        /// <summary>
        /// Applies the TransformKeys approach to the "SubKey" column, writing "RawSubKey" and a
        /// "SubKey" display-to-raw map. Unlike the key step, the single-value branch does not merge
        /// rows that share a display value.
        /// </summary>
        public static List<Dictionary<string, object>> TransformSubKeys(int reportId, List<Dictionary<string, object>> data, ref Dictionary<string, Dictionary<string, object>> rawAggregatedDataDict, Attributes attributeInfo, ChartAttribute chartAttribute = null, Attributes valueAttributeInfo = null,
            ChartAttribute valueChartAttribute = null, ReportDetails reportDetails = null)
        {
            try
            {
                if (!ValueTransformer.ValueTransformer.GetClientTransformerNameForAttribute(reportId, attributeInfo, reportDetails).IsNullOrEmpty() || AttributesUtil.IsDateTimeInputType(attributeInfo.inputType))
                {
                    Dictionary<string, object> transformedSubKeys = new Dictionary<string, object>();
                    if (AttributesUtil.IsMultiValueTransformer(reportId, attributeInfo))
                    {
                        var combinedData = new Dictionary<string, Dictionary<string, object>>();
                        // The grouping key is built from every column of the first row except
                        // SubKey and Value. For a row with Key "A" and RawKey "r", entry "X"
                        // becomes "ArX", so rows merge only when all other columns match.
                        List<string> dataKeys = data.First().Keys.ToList();
                        dataKeys.Remove("SubKey");
                        dataKeys.Remove("Value");
                        for (int i = 0; i < data.Count; i++)
                        {
                            // Copying each row keeps the caller's dictionaries unchanged in the
                            // multi-value branch.
                            var item = new Dictionary<string, object>(data[i]);
                            var multiValues = ChartValueTransformer.TransformMultiValue(reportId, item["SubKey"], attributeInfo, reportDetails);
                            foreach (var entry in multiValues)
                            {
                                var keyAsString = "";
                                foreach (var key in dataKeys)
                                    keyAsString += item[key]?.ToString();
                                keyAsString += entry.Value;
                                if (combinedData.TryGetValue(keyAsString, out Dictionary<string, object> dict))
                                {
                                    object newValue = GetValueByComparison(dict["Value"], item["Value"], valueAttributeInfo, valueChartAttribute);
                                    combinedData[keyAsString]["Value"] = newValue;
                                }
                                else
                                {
                                    dict = new Dictionary<string, object>(item) { ["SubKey"] = entry.Value };
                                    dict.Add("RawSubKey", entry.Key);
                                    combinedData.Add(keyAsString, dict);
                                }
                                // As for keys, the first raw sub-key seen for a display value is
                                // the one recorded.
                                if (!transformedSubKeys.ContainsKey(entry.Value))
                                    transformedSubKeys.Add(entry.Value, entry.Key);
                            }
                        }

                        data = combinedData.Values.ToList();
                    }
                    else
                    {
                        // Rows are updated in place one by one, and their count stays the same.
                        for (int i = 0; i < data.Count; i++)
                        {
                            var item = data[i];
                            // Hyperlink tranformer
                            var strValue = ChartValueTransformer.Transform(reportId, item["SubKey"], attributeInfo, chartAttribute?.aggregationType, reportDetails);
                            item["SubKey"] = strValue.Value;
                            item.Add("RawSubKey", strValue.Key);
                            if (!transformedSubKeys.ContainsKey(strValue.Value))
                            {
                                transformedSubKeys.Add(strValue.Value, strValue.Key);
                            }
                        }
                    }
                    rawAggregatedDataDict.Add("SubKey", transformedSubKeys);
                }
                else
                {
                    // Sub-keys are not transformed here, but null or empty sub-keys become "-".
                    for (int i = 0; i < data.Count; i++)
                    {
                        var dataItem = data[i];
                        string key = Convert.ToString(dataItem["SubKey"]);
                        if (string.IsNullOrEmpty(key))
                        {
                            dataItem["SubKey"] = "-";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return data;
        }

        /// <summary>
        /// Fetches data for a single chart type and wraps it in a GeneralChartDataModel. Every
        /// return path here gives false as the second tuple element. A null chart means the chart
        /// was rejected as invalid or its preparation threw.
        /// </summary>
        private static (GeneralChartDataModel chart, bool isChartInvalid) GetCustomChart(int reportId, ReportConfig reportInfo, ReportDetails reportDetails,
    List<ChartAttribute> attributes, ChartType chartType, int limit = -1, ReportRule chartPreparationDateRange = null, bool dontShowInvalidChart = false)
        {
            try
            {
                List<Dictionary<string, object>> chartData = new List<Dictionary<string, object>>();
                List<Attributes> attributeInfos;
                Dictionary<string, Dictionary<string, object>> chartAggregatedRawDataDict;
                string valueUnit;
                bool isChartEmpty = false, isPartialData = false;
                // Geo maps use country-level geo data instead of GetChartData, and isChartEmpty
                // stays false for them. Attribute infos are looked up from the first two chart
                // attributes, plus the third when present, so at least two attributes are
                // required.
                if (chartType == ChartType.GeoMap)
                {
                    string persistentModel = reportInfo.persistentModel;
                    var geoAttributes = AttributesCache.GetGeoAttributes(reportInfo.persistentModel);
                    (chartData, isPartialData) = GetGeoChartData(reportInfo, geoAttributes, MapLevel.Country, reportDetails, attributes, out chartAggregatedRawDataDict, out valueUnit, limit, chartPreparationDateRange);
                    attributeInfos = new List<Attributes>() { AttributesCache.GetAttributeInfo(persistentModel, attributes[0].attributeName), AttributesCache.GetAttributeInfo(persistentModel, attributes[1].attributeName) };
                    if (attributes.Count > 2)
                    {
                        attributeInfos.Add(AttributesCache.GetAttributeInfo(persistentModel, attributes[2].attributeName));
                    }
                }
                else
                {
                    (chartData, isPartialData) = GetChartData(reportId, reportInfo, reportDetails, attributes, out attributeInfos, out chartAggregatedRawDataDict, out valueUnit, out isChartEmpty, limit, chartPreparationDateRange);
                }
                // Only when the caller asks for invalid charts to be hidden is the data checked,
                // and a failing chart yields no model.
                if (dontShowInvalidChart && !ChartUtil.IsValidChart(chartData, true))
                {
                    return (null, false);
                }

                return (new GeneralChartDataModel(reportId, chartType, attributes, chartData, chartAggregatedRawDataDict, attributeInfos, valueUnit, reportInfo, reportDetails, chartPreparationDateRange, true, isChartEmpty, isPartialData), false);
            }
            catch (Exception ex)
            {
                // Any failure while loading data or building the model is logged, and the method
                // returns (null, false).
                Log.Exception(ex);
            }

            return (null, false);
        }

    }
}
