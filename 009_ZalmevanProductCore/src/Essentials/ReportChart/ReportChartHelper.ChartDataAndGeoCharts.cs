/*
 * Turns aggregated report query results into chart rows and geographic map data. GetChartData and
 * GetGeoChartData follow the same path: they build projections with GetCustomChartProjection and
 * run them through GetAggregatedRawData. They then reshape each result row into a dictionary with
 * "Key", optional "SubKey" and "Value" entries and pass it to TransformAggregatedRawData or
 * GetMapData. GetGeoCharts works on rows that are already aggregated and can emit a second map
 * that is split by an enum-typed attribute. AddNextLevelMarkerData attaches a deeper geographic
 * level to the rows of the current one under "markerData". Exceptions in the three builders are
 * logged rather than thrown.
 */
using System.Text.RegularExpressions;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ReportChart.Util;
using Microsoft.Web.Administration;
using Zalmevan.Common.Utils;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Util;
using static Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes;
using static Zalmevan.ProductCore.Essentials.ReportChart.Util.AttributesUtil;
using Action = System.Action;

namespace Zalmevan.ProductCore.Essentials.ReportChart
{
    public partial class ReportChartHelper
    {
        // Retrieves data from att1, att2 att3 and att4
        private static (List<Dictionary<string, object>>, bool) GetChartData(int reportId, ReportConfig reportInfo,
            ReportDetails reportDetails, List<ChartAttribute> attributes,
            out List<Attributes> customAttributes, out Dictionary<string, Dictionary<string, object>> rawAggregatedData,
            out string valueUnit, out bool interLink, int limit = -1, ReportRule chartPreparationDateRange = null)
         {
            // rowData collects the intermediate Key/SubKey/Value rows, and sortedData is what gets
            // returned. sortedData is only assigned once a branch finishes, so an exception
            // partway through leaves it empty.
            var rowData = new List<Dictionary<string, object>>();
            var sortedData = new List<Dictionary<string, object>>();
            // Every out parameter is given a value before the try block, so the caller receives
            // defined outputs even when the method fails early.
            rawAggregatedData = new Dictionary<string, Dictionary<string, object>>();
            customAttributes = new List<Attributes>();
            valueUnit = "";
            // Used to identify and return if any stiched report attribute is used in the chart
            interLink = false;

            try
            {
                // The first chart attribute decides the whole path. If the list is empty, this
                // index throws, the catch block logs it, and the method returns an empty list with
                // false.
                var firstAttribute = attributes[0];

                // Transform the result for datetime and array
                if (firstAttribute.aggregationType == AttributeAggregation.select.ToString())
                {
                    var tempAttributes = new List<ChartAttribute>();
                    // The last attribute is looked up only to see whether its attribute info
                    // carries interLinks, which sets the interLink out flag.
                    var lastAttribute = attributes[^1];
                    var lastAttributeInfo = AttributesCache.GetAttributeInfo(reportInfo.persistentModel,
                        lastAttribute.attributeName, false);

                    if (lastAttributeInfo.interLinks != null) interLink = true;
                    // GetCustomChartProjection also fills customAttributes. The loops below read
                    // customAttributes[i] as the attribute of column i in each raw row, so the two
                    // must stay in the same order.
                    var projections = GetCustomChartProjection(reportId, reportInfo, attributes.Concat(tempAttributes).ToList(), out customAttributes, out var outTemp);
                    var (aggregatedRawData, isDataCleansed)  = GetAggregatedRawData(projections, reportInfo, reportDetails,
                        outTemp, 0, limit, chartPreparationDateRange);
                    // When GetAggregatedRawData reports cleansed data, the method returns an empty
                    // list with true and skips all reshaping.
                    if (isDataCleansed) return (new List<Dictionary<string, object>>(), true);
                    var atributesCount = attributes.Count;

                    // With more than two attributes, each raw row is unpivoted: column 0 becomes
                    // the Key, and every later column becomes its own row whose SubKey is that
                    // column's display name. For example, row [A, 5, 7] for attributes X, Y, Z
                    // gives {A, Y, 5} and {A, Z, 7}.
                    if (atributesCount > 2)
                    {
                        foreach (var data in aggregatedRawData)
                        {
                            for (int i = 1; i < data.Length; i++)
                            {
                                var perfromanceMetrics = new Dictionary<string, object>
                                {
                                    {"Key", data[0] },
                                    {"SubKey", AttributesCache.GetAttributeDisplayName(customAttributes[i].attributeId, reportId)},
                                    {"Value", data[i]}
                                };
                                rowData.Add(perfromanceMetrics);
                            }
                        }
                        // Unpivoted rows are returned as built, without passing through
                        // TransformAggregatedRawData.
                        sortedData = rowData;
                    }
                    else if (atributesCount == 2)
                    {
                        var keycustomAttribute = customAttributes[0];
                        var valuecustomAttribute = customAttributes[1];
                        var attribute = attributes[1];
                        // For exactly two attributes, the rows go through
                        // PrepareSummaryDataWithInterLink and are then formatted with the first
                        // custom attribute as the key and the second as the value. With a single
                        // select attribute, neither branch runs and the result is empty.
                        rowData = PrepareSummaryDataWithInterLink(aggregatedRawData, new List<Attributes>(), 0);
                        sortedData = TransformAggregatedRawData(reportId, rowData, out rawAggregatedData, ref valueUnit,
                          keycustomAttribute, null, valuecustomAttribute, attribute, null, null, reportDetails);
                    }

                }
                else
                {
                    // Non-select path: the first attribute is the grouping key, and the remaining
                    // attributes decide the shape of the rows.
                    var projections = GetCustomChartProjection(reportId, reportInfo, attributes,
                        out customAttributes, out var tempDict);
                    var (aggregatedRawData, isDataCleansed) = GetAggregatedRawData(projections, reportInfo, reportDetails, tempDict,
                        0, limit, chartPreparationDateRange);
                    if (isDataCleansed) return (new List<Dictionary<string, object>>(), true);
                    // The first custom attribute describes column 0 of every raw row and is used
                    // for key formatting in every branch below.
                    var firstAttributeInfo = customAttributes[0];
                    if (attributes.Count > 2)
                    {
                        var secondAttribute = attributes[1];
                        var thirdAttribute = attributes[2];
                        var secondAttributeInfo = customAttributes[1];
                        var thirdAttributeInfo = customAttributes[2];

                        // In the three-attribute case the second attribute must be a plain groupBy
                        // or a "groupBy:" variant, because it becomes the SubKey. Any other
                        // aggregation is logged and produces no rows.
                        if (secondAttribute.aggregationType == AttributeAggregation.@groupBy.ToString() ||
                            secondAttribute.aggregationType.StartsWith($"{AttributeAggregation.@groupBy.ToString()}:"))
                        {
                            // groupByCount is computed here rather than in the query. Each
                            // distinct third value is collected per (Key, SubKey) pair and then
                            // counted.
                            if (thirdAttribute.aggregationType == AttributeAggregation.groupByCount.ToString())
                            {
                                // For a distinct count, the value unit shown on the chart is the
                                // counted attribute's display name.
                                valueUnit = thirdAttributeInfo.attributeDisplayName;

                                var isFirstAttrDateTime =
                                    AttributesUtil.IsDateTimeInputType(firstAttributeInfo.inputType);
                                var isSecondAttrDateTime =
                                    AttributesUtil.IsDateTimeInputType(secondAttributeInfo.inputType);

                                // transformedData maps first value to second value to the list of
                                // distinct third values, and that list's Count becomes the chart
                                // value.
                                var transformedData =
                                    new Dictionary<object, Dictionary<object, List<object>>>();
                                // Multi-value attributes hold several entries in one cell.
                                // TransformMultiValue splits the cell, and each returned pair's
                                // Key is counted separately, so one raw row can add more than one
                                // distinct value.
                                if (IsMultiValueTransformer(reportId, thirdAttributeInfo))
                                {
                                    foreach (var data in aggregatedRawData)
                                    {
                                        var firstAttrValue = data[0];
                                        var secondAttrValue = data[1];
                                        var thirdAttrValue = data[2];
                                        var transformedThirdAttrValue =
                                            ChartValueTransformer.TransformMultiValue(reportId, thirdAttrValue,
                                                thirdAttributeInfo, reportDetails);

                                        // Dictionary keys cannot be null, so a missing key is
                                        // replaced with DEFAULT_DATE_STR for date-time attributes
                                        // and with "-" otherwise.
                                        var keyFirstAttr = firstAttrValue ?? (isFirstAttrDateTime ? DEFAULT_DATE_STR : "-");
                                        var keySecondAttr = secondAttrValue ?? (isSecondAttrDateTime ? DEFAULT_DATE_STR : "-");

                                        // The first row for a new Key or SubKey creates an empty
                                        // bucket, so the distinct-add loop below always finds a
                                        // list to add to.
                                        if (!transformedData.ContainsKey(keyFirstAttr))
                                        {
                                            transformedData.Add(keyFirstAttr,
                                                new Dictionary<object, List<object>> { { keySecondAttr, new List<object>() } });
                                        }
                                        else if (!transformedData[keyFirstAttr].ContainsKey(keySecondAttr))
                                        {
                                            transformedData[keyFirstAttr].Add(keySecondAttr, new List<object>());
                                        }
                                        foreach (var transformedValue in transformedThirdAttrValue)
                                        {
                                            // Values are added only if not already present, which
                                            // keeps each bucket a set of distinct entries.
                                            if (!transformedData[keyFirstAttr][keySecondAttr].Contains(transformedValue.Key))
                                            {
                                                transformedData[keyFirstAttr][keySecondAttr].Add(transformedValue.Key);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    foreach (var data in aggregatedRawData)
                                    {
                                        var firstAttrValue = data[0];
                                        var secondAttrValue = data[1];
                                        var thirdAttrValue = data[2];

                                        // The same null-key substitution as in the multi-value
                                        // branch applies here. The first row of a new bucket seeds
                                        // it with its own third value.
                                        var keyFirstAttr = firstAttrValue ?? (isFirstAttrDateTime ? DEFAULT_DATE_STR : "-");
                                        var keySecondAttr = secondAttrValue ?? (isSecondAttrDateTime ? DEFAULT_DATE_STR : "-");
                                        if (!transformedData.ContainsKey(keyFirstAttr))
                                        {
                                            transformedData.Add(keyFirstAttr,
                                                new Dictionary<object, List<object>> { { keySecondAttr, new List<object> { thirdAttrValue } } });
                                        }
                                        else if (!transformedData[keyFirstAttr].ContainsKey(keySecondAttr))
                                        {
                                            transformedData[keyFirstAttr].Add(keySecondAttr, new List<object> { thirdAttrValue });
                                        }
                                        else if (!transformedData[keyFirstAttr][keySecondAttr].Contains(thirdAttrValue))
                                        {
                                            transformedData[keyFirstAttr][keySecondAttr].Add(thirdAttrValue);
                                        }
                                    }
                                }

                                // Buckets are flattened into one row per (Key, SubKey). For
                                // example, raw rows [US, Web, a], [US, Web, b] and [US, Web, a]
                                // give {US, Web, 2}.
                                foreach (var firstAttr in transformedData)
                                {
                                    foreach (var secondAttr in firstAttr.Value)
                                    {
                                        var transformData = new Dictionary<string, object>
                                        {
                                            {"Key", firstAttr.Key},
                                            {"SubKey", secondAttr.Key},
                                            {"Value", secondAttr.Value.Count}
                                        };
                                        rowData.Add(transformData);
                                    }
                                }
                            }
                            else
                            {
                                // For any other third aggregation, the database has already
                                // computed the value, so each raw row is copied as Key, SubKey,
                                // Value without merging.
                                foreach (var perfromanceData in aggregatedRawData)
                                {
                                    var keyData = perfromanceData[0];
                                    var subKeyData = perfromanceData[1];
                                    var data = perfromanceData[2];

                                    var perfromanceMetrics = new Dictionary<string, object>
                                    {
                                        {"Key", keyData }, {"SubKey", subKeyData}, {"Value", data }
                                    };
                                    rowData.Add(perfromanceMetrics);
                                }
                            }

                            var isNotCountAggregation = !thirdAttribute.aggregationType.Equals(AttributeAggregation.count);
                            // The third attribute's info and aggregation are passed only when
                            // isNotCountAggregation holds. Otherwise TransformAggregatedRawData
                            // receives null for them.
                            sortedData = TransformAggregatedRawData(reportId, rowData, out rawAggregatedData, ref valueUnit,
                                firstAttributeInfo,
                                secondAttributeInfo,
                                isNotCountAggregation ? thirdAttributeInfo : null,
                                isNotCountAggregation ? thirdAttribute : null,
                                firstAttribute,
                                secondAttribute,
                                reportDetails);
                        }
                        else
                        {
                            Log.Error(
                                $"Unexpected SubKey aggregation type '{attributes[1].aggregationType}' is present in report: '{reportId}'");
                        }
                    }
                    else
                    {
                        // Two-attribute case: the second attribute is the value, and the first is
                        // the key.
                        var secondAttribute = attributes[1];
                        var secondAttributeInfo = customAttributes[1];
                        if (secondAttribute.aggregationType == AttributeAggregation.groupByCount.ToString())
                        {
                            // As in the three-attribute case, a distinct count is labelled with
                            // the counted attribute's display name.
                            valueUnit = secondAttributeInfo.attributeDisplayName;

                            var isFirstAttrDateTime = AttributesUtil.IsDateTimeInputType(secondAttributeInfo.inputType);

                            // transformedData maps each key to the list of distinct second values
                            // seen with it.
                            var transformedData = new Dictionary<object, List<object>>();
                            if (IsMultiValueTransformer(reportId, secondAttributeInfo))
                            {
                                foreach (var data in aggregatedRawData)
                                {
                                    var firstAttrValue = data[0];
                                    var secondAttrValue = data[1];
                                    var transformedSecondAttrValue =
                                        ChartValueTransformer.TransformMultiValue(reportId, secondAttrValue,
                                            secondAttributeInfo, reportDetails);

                                    // A key that is null or converts to an empty string becomes
                                    // DEFAULT_DATE_STR when isFirstAttrDateTime is set, and
                                    // "Null-Null" otherwise. The "Null-Null" marker is turned back
                                    // into a null Key when rows are built below.
                                    var keyFirstAttr = !string.IsNullOrEmpty(Convert.ToString(firstAttrValue))
                                        ? firstAttrValue
                                        : (isFirstAttrDateTime ? DEFAULT_DATE_STR : "Null-Null");
                                    if (!transformedData.ContainsKey(keyFirstAttr))
                                    {
                                        transformedData.Add(keyFirstAttr, new List<object>());
                                    }
                                    // Each split entry of the multi-value cell counts as its own
                                    // distinct value for this key.
                                    foreach (var transformedValue in transformedSecondAttrValue)
                                    {
                                        if (!transformedData[keyFirstAttr].Contains(transformedValue.Key))
                                        {
                                            transformedData[keyFirstAttr].Add(transformedValue.Key);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                foreach (var data in aggregatedRawData)
                                {
                                    var firstAttrValue = data[0];
                                    var secondAttrValue = data[1];

                                    // In this branch a key's first row seeds its list with its
                                    // second value. Later rows add only values not yet in the
                                    // list.
                                    var keyFirstAttr = !string.IsNullOrEmpty(Convert.ToString(firstAttrValue))
                                        ? firstAttrValue
                                        : (isFirstAttrDateTime ? DEFAULT_DATE_STR : "Null-Null");
                                    if (!transformedData.ContainsKey(keyFirstAttr))
                                    {
                                        transformedData.Add(keyFirstAttr, new List<object> { secondAttrValue, });
                                    }
                                    else if (!transformedData[keyFirstAttr].Contains(secondAttrValue))
                                    {
                                        transformedData[keyFirstAttr].Add(secondAttrValue);
                                    }
                                }
                            }

                            // When the key attribute is itself multi-value, each key is split
                            // again, and the rows are merged by the display value of every split
                            // entry. For example, keys K1 with {x, y} and K2 with {y, z} that both
                            // map to label L give L a distinct count of 3.
                            if (IsMultiValueTransformer(reportId, firstAttributeInfo))
                            {
                                var attrDataDict = new Dictionary<string, Dictionary<string, object>>();
                                foreach (var data in transformedData)
                                {
                                    foreach (var transformedValue in ChartValueTransformer.TransformMultiValue(reportId, data.Key, firstAttributeInfo, reportDetails))
                                    {
                                        // A label already seen merges the new key's distinct
                                        // values into its set, so values shared across raw keys
                                        // are counted once.
                                        if (attrDataDict.ContainsKey(transformedValue.Value))
                                        {
                                            var attrData = attrDataDict[transformedValue.Value];
                                            // The cast is valid because "Value" holds a
                                            // List<object> until the loop below replaces it with a
                                            // count.
                                            var valueSet = (List<object>)attrData["Value"];
                                            foreach (var secondAttrValue in data.Value)
                                            {
                                                if (!valueSet.Contains(secondAttrValue))
                                                {
                                                    valueSet.Add(secondAttrValue);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Each row keeps the display label as Key and the raw
                                            // entry as RawKey. The value list is copied so later
                                            // merges do not change the list stored in
                                            // transformedData.
                                            var transformData = new Dictionary<string, object>
                                            {
                                                { "Key", transformedValue.Value },
                                                { "RawKey", transformedValue.Key },
                                                { "Value", new List<object>(data.Value) }
                                            };
                                            attrDataDict.Add(transformedValue.Value, transformData);
                                        }
                                    }
                                }

                                // Sets are replaced by their sizes only after every key has been
                                // merged, because merging needs the lists to still exist.
                                foreach (var val in attrDataDict)
                                {
                                    var valueList = (List<object>)val.Value["Value"];
                                    val.Value["Value"] = valueList.Count;
                                }
                                rowData = attrDataDict.Values.ToList();
                                // No key attribute info is passed here, only firstAttribute,
                                // because the keys are already display labels.
                                sortedData = TransformAggregatedRawData(reportId, rowData, out rawAggregatedData, ref valueUnit, null,
                                    null, null, null, firstAttribute, null, reportDetails);
                            }
                            else
                            {
                                foreach (var data in transformedData)
                                {
                                    // One row per key, with Value set to the number of distinct
                                    // second values.
                                    var transformData = new Dictionary<string, object>
                                    {
                                        { "Key", Convert.ToString(data.Key) == "Null-Null" ? null : data.Key },
                                        { "Value", data.Value.Count }
                                    };
                                    rowData.Add(transformData);
                                }
                                sortedData = TransformAggregatedRawData(reportId, rowData, out rawAggregatedData, ref valueUnit, firstAttributeInfo,
                                    null, null, null, firstAttribute, null, reportDetails);
                            }
                        }
                        else if (secondAttribute.aggregationType == AttributeAggregation.avg.ToString())
                        {
                            // Averages are rounded up to whole numbers, so 2.3 becomes 3. A null
                            // average converts to 0 through Convert.ToDecimal.
                            foreach (var perfromanceData in aggregatedRawData)
                            {
                                var keyData = perfromanceData[0];
                                var data = perfromanceData[1];

                                var perfromanceMetrics = new Dictionary<string, object>
                                {
                                    {"Key", keyData }, {"Value", Math.Ceiling(Convert.ToDecimal(data))}
                                };
                                rowData.Add(perfromanceMetrics);
                            }
                            // The second attribute's info and aggregation are passed so
                            // TransformAggregatedRawData can format the value.
                            sortedData = TransformAggregatedRawData(reportId, rowData, out rawAggregatedData, ref valueUnit, firstAttributeInfo,
                                null, secondAttributeInfo, secondAttribute, firstAttribute, null, reportDetails);
                        }
                        else
                        {
                            // These two flags decide how rows whose key is empty are merged: added
                            // together as integers, or replaced.
                            bool isNumberInputAttr = IsNumberInputAttribute(reportId, secondAttributeInfo);
                            bool isCountAggregation = secondAttribute.aggregationType == AttributeAggregation.count.ToString();

                            // Rows with a non-empty key are added as they come. Every row whose
                            // key is null or converts to an empty string is folded into the first
                            // such row already in rowData.
                            foreach (var perfromanceData in aggregatedRawData)
                            {
                                var transformData = new Dictionary<string, object>();
                                var keyData = perfromanceData[0];
                                var value = perfromanceData[1];
                                bool isKeyNotPresent = true;

                                if (string.IsNullOrEmpty(Convert.ToString(keyData)))
                                {
                                    // The scan runs over all rows built so far. For a count,
                                    // [null, 3] followed by ["", 4] leaves a single row whose Key
                                    // is null and whose Value is 7.
                                    rowData.ForEach(delegate (Dictionary<string, object> data)
                                    {
                                        if (string.IsNullOrEmpty(Convert.ToString(data["Key"])))
                                        {
                                            isKeyNotPresent = false;
                                            // Count or numeric values are summed as Int32. For any
                                            // other value type, the later value replaces the
                                            // earlier one.
                                            if (isCountAggregation | isNumberInputAttr) { data["Value"] = Convert.ToInt32(data["Value"]) + Convert.ToInt32(value); }
                                            else { data["Value"] = value; }
                                        }
                                    });
                                }
                                // This is true when the key is non-empty, or when no empty-key row
                                // existed yet, in which case this row becomes the one that later
                                // ones merge into.
                                if (isKeyNotPresent)
                                {
                                    transformData.Add("Key", keyData);
                                    transformData.Add("Value", value);

                                    rowData.Add(transformData);
                                }
                            }
                            sortedData = TransformAggregatedRawData(reportId, rowData, out rawAggregatedData, ref valueUnit, firstAttributeInfo,
                                null, secondAttributeInfo, secondAttribute, firstAttribute, null, reportDetails);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged, and the method returns the data last assigned to
                // sortedData with the cleansed flag false.
                Log.Exception(ex);
            }
            // The false flag means the data was not cleansed, even when the list is empty because
            // of an error or an unsupported attribute combination.
            return (sortedData, false);
        }

        // Retrieves data from geo attributes
        private static List<GeneralChartDataModel> GetGeoCharts(ReportConfig reportInfo, ReportDetails reportDetails,
            IList<object[]> aggregatedRawData, List<Attributes> attributeList,
            out List<int> usedGeoAttributes, Attributes valueAttribute = null,
            int valueIndex = -1, string valueAggregation = "count", ReportRule auditChartPreparedFilter = null)
        {
            // subKeyAttributeIndex stays -1 on the first pass. After the first chart it can point
            // at an enum-typed attribute, which causes a second pass that splits the map by that
            // attribute.
            int reportId = reportInfo.reportId;
            int subKeyAttributeIndex = -1;
            // The geo lookup maps attribute ids to geographic level names such as "Country".
            // Without it, no charts are built and null is returned.
            var geoAttributesList = AttributesCache.GetGeoAttributes(reportInfo.persistentModel);
            List<GeneralChartDataModel> resultInfo = null;
            usedGeoAttributes = new List<int>();
            bool first = true;

            if (geoAttributesList != null)
            {
                try
                {
                    resultInfo = new List<GeneralChartDataModel>();
                    // The loop runs at most twice. The first pass builds the plain country map,
                    // the second builds the SubKey-split map, and then the else branch below
                    // breaks out.
                    do
                    {
                        var availableGeoAttributes = new Dictionary<string, int>();
                        // Level names are dictionary keys here, so two attributes with the same
                        // level name make Add throw. The catch block then logs it and returns the
                        // charts built so far.
                        for (int i = 0; i < attributeList.Count; i++)
                        {
                            int attributeId = attributeList[i].attributeId;
                            if (geoAttributesList.ContainsKey(attributeId))
                                availableGeoAttributes.Add(geoAttributesList[attributeId], i);
                        }

                        Attributes subKeyAttr = null;
                        // On the second pass the SubKey attribute's column is registered under
                        // "SubKey", so GetMapData adds it to each map row.
                        if (subKeyAttributeIndex != -1)
                        {
                            availableGeoAttributes.Add("SubKey", subKeyAttributeIndex);
                            subKeyAttr = attributeList[subKeyAttributeIndex];
                        }

                        var geoAttrKeyList = availableGeoAttributes.Keys.ToList();
                        // A Country attribute is required. Without one, nothing is added, and the
                        // loop ends because the SubKey index is still -1.
                        if (geoAttrKeyList.Count > 0 && availableGeoAttributes.ContainsKey("Country"))
                        {
                            var countryAttr = attributeList[availableGeoAttributes["Country"]];
                            var customAttributesList = new List<Attributes> { countryAttr };
                            var chartAttributesList = new List<ChartAttribute>
                                        { new ChartAttribute(AttributeAggregation.groupBy, countryAttr.attributeName, SortOrder.NA) };
                            if (subKeyAttr != null)
                            {
                                customAttributesList.Add(subKeyAttr);
                                chartAttributesList.Add(new ChartAttribute(AttributeAggregation.groupBy, subKeyAttr.attributeName));
                            }
                            // The value comes from the explicit valueAttribute if one is given,
                            // otherwise the SubKey attribute, otherwise the country attribute
                            // itself.
                            Attributes valueCustomAttr;
                            if (valueAttribute != null) valueCustomAttr = valueAttribute;
                            else if (subKeyAttr != null) valueCustomAttr = subKeyAttr;
                            else valueCustomAttr = countryAttr;
                            customAttributesList.Add(valueCustomAttr);
                            // The chart attribute list mirrors customAttributesList (country,
                            // optional SubKey, value) and is stored with the chart model.
                            chartAttributesList.Add(new ChartAttribute(valueAggregation, valueCustomAttr.attributeName));

                            // Country-level map rows are built from the caller's aggregated rows.
                            // No new query is run.
                            var mapData = GetMapData(reportId, reportInfo, aggregatedRawData, availableGeoAttributes,
                                valueCustomAttr,  out var rawAggregatedData, out var valueUnit,
                                valueAggregation, MapLevel.Country, subKeyAttr, valueIndex, reportDetails);

                            // A map whose row values sum to less than 2 is not charted. Breaking
                            // here also skips any SubKey pass.
                            if (ChartUtil.GetSumOfRows(mapData) < 2d)
                            {
                                break;
                            }

                            // The distinct countries decide whether state-level detail is
                            // attached.
                            var uniqueMarkerList = mapData.Select(dict => dict["Country"]).Distinct().ToList();

                            // Reuse geo attribute to reduce load
                            if (uniqueMarkerList.Count < MIN_MARKER_COUNT)
                            {
                                // State data comes from the same aggregated rows. Its raw data and
                                // unit are discarded, so the chart keeps the country-level ones.
                                var stateData = GetMapData(reportId, reportInfo, aggregatedRawData,
                                    availableGeoAttributes, valueCustomAttr, out _, out _, valueAggregation,
                                    MapLevel.State, subKeyAttr, valueIndex, reportDetails);
                                // Group state data based on attribute id and add as loookup object in country data 
                                var groupedData = GetGroupedGeoData(stateData, MapLevel.State);
                                // Each distinct country's grouped state rows are attached to one
                                // of its country rows as "markerData". This call also empties
                                // uniqueMarkerList.
                                AddNextLevelMarkerData(mapData, uniqueMarkerList, "Country", groupedData);
                            }

                            // Every geo attribute id of the model is reported as used, not only
                            // the ones in attributeList. A SubKey attribute id is added when one
                            // is present.
                            usedGeoAttributes = geoAttributesList.Keys.ToList();
                            if (subKeyAttributeIndex != -1) usedGeoAttributes.Add(subKeyAttr.attributeId);

                            // Both passes give their chart the country attribute's id.
                            resultInfo.Add(new GeneralChartDataModel(reportId, ChartType.GeoMap, chartAttributesList,
                                mapData, rawAggregatedData, customAttributesList, valueUnit,
                                reportInfo, reportDetails, auditChartPreparedFilter) { id = countryAttr.attributeId });
                                
                            // After the first chart, a SubKey pass is set up only for the
                            // valueAggregation matching count, using the first attribute with
                            // psenums input type. If there is none, the index is -1 and the loop
                            // ends. A second completed pass breaks out.
                            if (first) { first = false; if (valueAggregation == AttributeAggregation.count) subKeyAttributeIndex = attributeList.FindIndex(item => item.inputType == AttributeInputType.psenums); }
                            else { break; }
                        }
                    }
                    while (subKeyAttributeIndex != -1);
                }
                catch (Exception ex)
                {
                    // Errors are logged, and the charts collected so far are returned.
                    Log.Exception(ex);
                }
            }
            return resultInfo;
        }

        /// <summary>
        /// Queries grouped data for the geographic levels up to mapLevel plus the metric. When too
        /// few distinct locations come back and a deeper level exists, it runs a second query one
        /// level deeper and nests that result under the first-level rows.
        /// </summary>
        private static (List<Dictionary<string, object>>, bool) GetGeoChartData(ReportConfig reportInfo, Dictionary<int, string> geoAttributesList,
                MapLevel mapLevel, ReportDetails reportDetails, IList<ChartAttribute> attributes,
                out Dictionary<string, Dictionary<string, object>> rawAggregatedDataDict,
                out string valueUnit, int limit = -1, ReportRule chartPreparationDateRange = null)
        {
            // The array index is the level position used for grouping: Country 0, State 1,
            // Latitude 2, Longitude 3, City 4.
            string[] mapLevelAttributeNames = { "Country", "State", "Latitude", "Longitude", "City" };
            var mapData = new List<Dictionary<string, object>>();
            var tempDict = new Dictionary<string, int>();
            var projectionDict = new Dictionary<string, int>();
            var reportId = reportInfo.reportId;
            var isKeyAttrChanged = false;
            rawAggregatedDataDict = new Dictionary<string, Dictionary<string, object>>();
            valueUnit = "";

            try
            {
                projectionDict = new Dictionary<string, int>();
                var locationList = new List<object>();
                // The key name is taken before mapLevel can be incremented below. That lets the
                // second pass attach deeper data to rows keyed by the original level.
                string initialLevelKey = Enum.GetName(typeof(MapLevel), mapLevel);

                // The loop runs at most twice. The first pass builds mapData, and if it set
                // isKeyAttrChanged, the second pass queries the deeper level and clears the flag.
                do
                {
                    var customAttributes = new List<Attributes>();
                    tempDict = new Dictionary<string, int>();
                    var chartAttributesList = new List<ChartAttribute>();
                    // City uses index 4, so every level from Country to City is grouped. Any other
                    // level uses its numeric value as the last index into mapLevelAttributeNames.
                    var lastLevel = mapLevel == MapLevel.City ? 4 : (int)mapLevel;
                    int level;
                    for (level = 0; level <= lastLevel; level++)
                    {
                        foreach (var item in geoAttributesList)
                        {
                            // Only the first geo attribute whose level name matches is used for
                            // each level. Levels with no matching attribute are skipped.
                            if (item.Value == mapLevelAttributeNames[level])
                            {
                                chartAttributesList.Add(new ChartAttribute(AttributeAggregation.groupBy,
                                    AttributesCache.GetAttributeInfo(reportInfo.persistentModel, item.Key).attributeName,
                                    SortOrder.NA));
                                // tempDict records each level name with its level index, and
                                // GetMapData uses it to find the level's column.
                                tempDict.Add(item.Value, level);
                                break;
                            }
                        }
                    }

                    Attributes subkeyAttribute = null;
                    // The first groupBy chart attribute that is not already one of the geo
                    // group-bys becomes the SubKey.
                    var addnalGroupByAttr = attributes.ToList().Find(attr => !chartAttributesList.Exists(item => attr.attributeName == item.attributeName) && attr.aggregationType == AttributeAggregation.groupBy);
                    // For a goebased report there will be only two attribute in chart prepared attribute.Index one is always the metric attribute.
                    int metricAttrIndex = 1;
                    // With a SubKey, the metric is the third chart attribute instead of the
                    // second, and the SubKey is mapped to level, which equals lastLevel + 1 after
                    // the loop.
                    if(addnalGroupByAttr != null)
                    {
                        subkeyAttribute = AttributesCache.GetAttributeInfo(reportId, addnalGroupByAttr.attributeName, false);
                        chartAttributesList.Add(addnalGroupByAttr);
                        tempDict.Add("SubKey", level);
                        metricAttrIndex = 2;
                    }
                    // The metric projection is always added last, after the geo group-bys and the
                    // optional SubKey.
                    chartAttributesList.Add(new ChartAttribute(attributes[metricAttrIndex].aggregationType, attributes[metricAttrIndex].attributeName, SortOrder.NA));
                    var projections = GetCustomChartProjection(reportId, reportInfo, chartAttributesList,
                        out customAttributes, out projectionDict);

                    var (aggregatedRawData, isDataCleansed) = GetAggregatedRawData(projections, reportInfo, reportDetails,
                        projectionDict, 0, limit, chartPreparationDateRange);
                    // Cleansed data on either pass returns an empty list with true.
                    if (isDataCleansed) return (new List<Dictionary<string, object>>(), true);
                    //save all location(country,state) the forst locationIfoArray is Country level other are State and City
                    if (isKeyAttrChanged)
                    {
                        // Second pass: the deeper-level rows are grouped by the new mapLevel and
                        // attached to the first pass's rows. rawAggregatedDataDict and valueUnit
                        // keep the first pass's values.
                        var groupedData = GetGroupedGeoData(GetMapData(reportId, reportInfo,
                            aggregatedRawData, tempDict, customAttributes.Last(), out _, out _, attributes[metricAttrIndex].aggregationType, mapLevel, subkeyAttribute,
                            -1, reportDetails), mapLevel);
                        // This call also empties locationList.
                        AddNextLevelMarkerData(mapData, locationList, initialLevelKey, groupedData);
                        isKeyAttrChanged = false;
                    }
                    else
                    {
                        // The first pass sets every output: mapData, rawAggregatedDataDict and
                        // valueUnit.
                        mapData = GetMapData(reportId, reportInfo, aggregatedRawData, tempDict, customAttributes.Last(),
                            out rawAggregatedDataDict, out valueUnit, attributes[metricAttrIndex].aggregationType, mapLevel, subkeyAttribute, -1, reportDetails);
                        // The distinct values at the starting level are the locations that can
                        // receive nested data.
                        locationList = mapData.Select(dict => dict[initialLevelKey]).Distinct().ToList();

                        // Check locationList is less than minimum marker count
                        // save all locationNames
                        if (locationList.Count < MIN_MARKER_COUNT && geoAttributesList.ContainsValue(Enum.GetName(typeof(MapLevel), ++mapLevel)))
                        {
                            // mapLevel was already incremented in the condition, so the next pass
                            // groups one level deeper. When the location count is not below
                            // MIN_MARKER_COUNT, the increment does not run and the loop ends.
                            isKeyAttrChanged = true;
                        }
                    }
                }
                while (isKeyAttrChanged);
            }
            catch (Exception ex)
            {
                // Errors are logged, and mapData is returned as far as it was built, with false.
                Log.Exception(ex);
            }
            return (mapData, false);
        }

        /// <summary>
        /// Add next level child data as lookup object in current level data
        /// </summary>
        /// <param name="markerData"> Current level data</param>
        /// <param name="uniqueLocationList">List of unique locations in current level</param>
        /// <param name="currentLevelKey">Level key = State / City</param>
        /// <param name="nextLevelMarkerData">Data to lookup</param>
        private static void AddNextLevelMarkerData(List<Dictionary<string, object>> markerData, 
            List<object> uniqueLocationList, string currentLevelKey, Dictionary<string, List<Dictionary<string, object>>> nextLevelMarkerData)
        {
            // Rows are matched against the location list by their value under currentLevelKey.
            // Only the first row for each location receives the lookup.
            foreach(var dict in markerData)
            {
                var key = dict[currentLevelKey];
                if(uniqueLocationList.Contains(key))
                {
                    // Add marker data as lookup object in markerData
                    dict.Add("markerData", nextLevelMarkerData[Convert.ToString(key)]);
                    // Removing the key means later rows with the same location get no "markerData"
                    // entry. It also empties the caller's list as a side effect. A location
                    // missing from nextLevelMarkerData makes the indexer throw.
                    uniqueLocationList.Remove(key);
                }
            }
        }
    }
}
