/*
 * Shared limits for chart building, and helpers that turn aggregated query rows into map-chart
 * entries and build NHibernate projections for chart queries. GetMapData groups rows by a
 * comma-joined location key and picks one representative row per group for display fields. It gets
 * each group's Value from AggregateValue, which hands distinct counting to
 * groupByCountAggregation. GetCustomChartProjection turns chart attribute specs such as
 * "groupBy:hourly" or "sum" into a projection list plus sort options, and ConvertBitArray wraps
 * projected columns whose model property is a BitArrayDynamic type. Most methods catch and log
 * exceptions, then return what they built so far or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Configurations;
using JsonArray = System.Text.Json.JsonElement;
using JsonDocument = System.Text.Json.JsonDocument;
using JsonValueKind = System.Text.Json.JsonValueKind;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Type;
using Npgsql;
using System.Reflection;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ReportChart;
using Zalmevan.Common.Extensions;
using System.Globalization;
using Zalmevan.ProductCore.Essentials.ReportChart.Util;
using Zalmevan.ProductCore.DataBase.Pgsql;

namespace Zalmevan.ProductCore.Essentials.ReportChart
{
    /// <summary>
    /// Contains general helper functions that can be used across multiple reports charts.
    /// </summary>
    public partial class ReportChartHelper
    {
        public static int PIE_OFFSET = 3;
        public static int BAR_MAX_LIMIT = 10000;
        public static int MAX_DATE_DIFF_FOR_BAR_CHART = 61;
        public static int MIN_DATE_DIFF_FOR_CALENDAR_MAP = 31;
        public static int NUMBER_OF_ROWS_FOR_AUDIT_CHART_PREPARATION = 5000;
        public static int MIN_MARKER_COUNT = 3;

        // # of charts that can be shown before pagination count matches.
        public static int DEFAULT_CHARTS_MAX_COUNT_LIMIT = 60;
        // # of charts shown to user in a chart pagination.
        public static int DEFAULT_CHARTS_MAX_BEST_COUNT = 40;
        /// <summary>
        /// Derived from the audit row count declared above, so that field must stay declared first
        /// or this reads it as 0: 5000 - 5000/10 = 4500.
        /// </summary>
        public static int MINIMUM_NUMBER_OF_ROWS_FOR_AUDIT_CHART_PREPARATION = NUMBER_OF_ROWS_FOR_AUDIT_CHART_PREPARATION - (NUMBER_OF_ROWS_FOR_AUDIT_CHART_PREPARATION / 10);
        /// <summary>
        /// 5000 + 500 = 5500, closing a ±10% band around the audit row count.
        /// </summary>
        public static int MAXIMUM_NUMBER_OF_ROWS_FOR_AUDIT_CHART_PREPARATION = NUMBER_OF_ROWS_FOR_AUDIT_CHART_PREPARATION + (NUMBER_OF_ROWS_FOR_AUDIT_CHART_PREPARATION / 10);
        public static int NUMBER_OF_ROWS_FOR_AGGREGATION_REPORT_CHART_PREPARATION = 60;
        /// <summary>
        /// Same ±10% rule as the audit band: 60 - 6 = 54 here and 60 + 6 = 66 below; static
        /// initializers run in textual order, so the base count must come before both.
        /// </summary>
        public static int MINIMUM_NUMBER_OF_ROWS_FOR_AGGREGATION_REPORT_CHART_PREPARATION = NUMBER_OF_ROWS_FOR_AGGREGATION_REPORT_CHART_PREPARATION - (NUMBER_OF_ROWS_FOR_AGGREGATION_REPORT_CHART_PREPARATION / 10);
        public static int MAXIMUM_NUMBER_OF_ROWS_FOR_AGGREGATION_REPORT_CHART_PREPARATION = NUMBER_OF_ROWS_FOR_AGGREGATION_REPORT_CHART_PREPARATION + (NUMBER_OF_ROWS_FOR_AGGREGATION_REPORT_CHART_PREPARATION / 10);
        public static int[] DaysCountDateRangeIdIndex = new int[] { 7, 30, 60, 90, 120, 180 };

        // If date column has one of the following value then that DATE column has past date data
        public static string[] PastDateTimeFilterValue = new string[] { "6", "7", "12", "13", "14", "15", "-1" };
        // If date column has one of the following value then that DATE column has future date data
        public static string[] FutureDateTimeFilterValue = new string[] { "9", "10", "16", "17", "18", "19", "-1" };

        public static long MAX_QUERY_EXECUTION_TIME_LIMIT = 5000;

        /// <summary>
        /// Resolved once by reflection when the type initializes; GetMethod finds
        /// GetAggregatedRawDataHelper only while it stays public and static, otherwise this field
        /// is null, and an overload of that name would make the lookup throw.
        /// </summary>
        public static readonly MethodInfo GetAggregatedRawDataMethodInfo = typeof(ReportChartHelper).GetMethod(nameof(ReportChartHelper.GetAggregatedRawDataHelper), BindingFlags.Public | BindingFlags.Static);

        /// <summary>
        /// Convert.ToDateTime(null) yields DateTime.MinValue, so this is "0001-01-01T00:00:00"
        /// under the invariant culture.
        /// </summary>
        public static string DEFAULT_DATE_STR = Convert.ToDateTime(null).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

        /// <summary>
        /// Gets grouped geo data list.
        /// </summary>
        public static Dictionary<string, List<Dictionary<string, object>>> GetGroupedGeoData(List<Dictionary<string, object>> geoDataList, MapLevel mapLevel)
        {
            // Returned even when grouping fails part way, holding the groups built before the
            // exception.
            var groupedGeoDataDict = new Dictionary<string, List<Dictionary<string, object>>>();


            try
            {
                // The grouping column is the name of the MapLevel member whose value is one below
                // mapLevel; if no member has that value, GetName returns null, the row lookup
                // throws, and the exception is caught and logged.
                var groupedKey = Enum.GetName(typeof(MapLevel), mapLevel - 1);
                foreach (var geoData in geoDataList)
                {
                    // A missing column throws KeyNotFoundException, which is caught below; a null
                    // cell becomes "" through Convert.ToString, so all such rows share one group.
                    var key = Convert.ToString(geoData[groupedKey]);
                    if (groupedGeoDataDict.ContainsKey(key))
                    {
                        groupedGeoDataDict[key].Add(geoData);
                        continue;
                    }

                    groupedGeoDataDict.Add(key, new List<Dictionary<string, object>> { geoData });

                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return groupedGeoDataDict;

        }

        /// <summary>
        /// Builds one map entry per location group. The group key is the country code (or raw
        /// country text), then the remaining geo columns for the map level, then SubKey. Each entry
        /// carries Name, location fields, Raw* fields listing original texts and an aggregated
        /// Value. The out dictionary is filled only by TransformAggregatedRawData when a sub-key is
        /// used, and valueUnit falls back to the report's display model name.
        /// </summary>
        private static List<Dictionary<string, object>> GetMapData(int reportId, ReportConfig reportInfo, IList<object[]> aggregatedRawData, Dictionary<string, int> geoPropertyNameIndex, Attributes valueAttribute, out Dictionary<string, Dictionary<string, object>> rawAggregatedDataDict, out string valueUnit, string valueAggregation = "count",
                                                                MapLevel mapLevel = MapLevel.Country, Attributes subKeyAttribute = null, int valueIndex = -1, ReportDetails reportDetails = null)
        {
            rawAggregatedDataDict = new Dictionary<string, Dictionary<string, object>>();
            valueUnit = "";
            List<Dictionary<string, object>> mapChartData = new List<Dictionary<string, object>>();
            try
            {
                // Without an explicit index, the value is taken as the last column of the first
                // row; with no rows the loops below never run, so 0 does no harm.
                if (valueIndex == -1)
                    valueIndex = aggregatedRawData.Count > 0 ? aggregatedRawData.First().Length - 1 : 0;

                // Sub-key transformation needs both a SubKey column and its attribute; a SubKey
                // column alone still splits groups but skips the transformation.
                var isSubKeyExists = geoPropertyNameIndex.ContainsKey("SubKey") && subKeyAttribute != null;
                var groupOfList = new Dictionary<string, List<object[]>>();
                // Works on a copy so the caller's index map is not changed. Latitude and longitude
                // never join the grouping key, and country is removed here because it is always
                // placed first, after its code lookup.
                var tempGeoPropIndex = new Dictionary<string, int>(geoPropertyNameIndex);
                tempGeoPropIndex.Remove("Latitude");
                tempGeoPropIndex.Remove("Longitude");
                // Throws KeyNotFoundException when no Country column is mapped; the catch then
                // returns an empty list.
                var countryIndex = tempGeoPropIndex["Country"];
                tempGeoPropIndex.Remove("Country");
                string geoName;
                // State level drops City from the key, Country level drops State and City, and any
                // other level keeps both, with City used as the display name.
                if (mapLevel == MapLevel.State)
                {
                    // Remove City
                    tempGeoPropIndex.Remove("City");
                    geoName = "State";
                }
                else if (mapLevel == MapLevel.Country)
                {
                    // Remove State and City
                    tempGeoPropIndex.Remove("State");
                    tempGeoPropIndex.Remove("City");
                    geoName = "Country";
                }
                else
                    geoName = "City";

                foreach (var singleRow in aggregatedRawData)
                {
                    var completeGrpKey = Convert.ToString(singleRow[countryIndex]);
                    string countryCode = "";
                    // A country that yields a code is replaced by that code, so rows whose names
                    // give the same code fall into one group; otherwise the raw text is used.
                    countryCode = LocationHelper.GetCountryCode(completeGrpKey);

                    if (countryCode != null)
                        completeGrpKey = countryCode;
                    completeGrpKey += ",";

                    foreach (var item in tempGeoPropIndex)
                    {
                        var value = Convert.ToString(singleRow[item.Value]);
                        // State names are converted to codes only when a country code was found,
                        // because the lookup takes the country code.
                        if (item.Key == "State" && !countryCode.IsNullOrEmpty())
                        {
                            var stateCode = LocationHelper.GetStateCode(value, countryCode);
                            if (stateCode != null)
                                value = stateCode;
                        }
                        completeGrpKey += value + ",";

                    }

                    // Drops the trailing comma. Example at City level with no codes found:
                    // "India,Kerala,Kochi," becomes "India,Kerala,Kochi".
                    completeGrpKey = completeGrpKey.Substring(0, completeGrpKey.LastIndexOf(","));
                    if (groupOfList.ContainsKey(completeGrpKey))
                        groupOfList[completeGrpKey].Add(singleRow);
                    else
                        groupOfList.Add(completeGrpKey, new List<object[]> { singleRow });
                }

                // keys records the same order used to build the group key, starting with Country,
                // so keys.IndexOf gives a field's position in the split key below.
                var keys = new List<string> { "Country" };
                keys.AddRange(tempGeoPropIndex.Keys.ToList());
                // Country is added back so the entry loop emits it, while its position in keys
                // stays 0 whatever the dictionary order.
                tempGeoPropIndex.Add("Country", countryIndex);
                foreach (var item in groupOfList)
                {
                    object[] temp;

                    // Date info type
                    if (valueAttribute.inputType.IsDateTimeInputType() && (valueAggregation == "min" || valueAggregation == "max"))
                        temp = item.Value.OrderBy(objArr => Convert.ToDateTime(objArr[valueIndex])).FirstOrDefault();

                    else if (valueAggregation == "groupByCount")
                        temp = item.Value.First();
                    else
                        temp = item.Value.OrderByDescending(objArr => Convert.ToDouble(objArr[valueIndex])).FirstOrDefault();


                    var mapEntry = new Dictionary<string, object>();
                    var geoLocationArr = item.Key.Split(new char[] { ',' });
                    foreach (var keyValue in tempGeoPropIndex)
                    {
                        switch (keyValue.Key)
                        {
                            case "City":
                                // City fields come from the representative row rather than from
                                // the key; a null or empty city shows as "-", while CityRawValue
                                // keeps the original.
                                var cityRawValue = temp[geoPropertyNameIndex["City"]];
                                mapEntry.Add("CityRawValue", cityRawValue);
                                var cityValue = cityRawValue != null && !string.IsNullOrEmpty(Convert.ToString(cityRawValue)) ? cityRawValue : "-";
                                mapEntry.Add("Longitude", temp[geoPropertyNameIndex["Longitude"]]);
                                mapEntry.Add("Latitude", temp[geoPropertyNameIndex["Latitude"]]);
                                mapEntry.Add("City", cityValue);
                                if (geoName == "City")
                                    mapEntry["Name"] = cityValue;
                                break;
                            case "SubKey":
                                mapEntry.Add("SubKey", temp[geoPropertyNameIndex["SubKey"]]);
                                break;

                            default:
                                // For Country and State, Raw<Key> lists each distinct original
                                // text in the group comma-joined, e.g. "India,INDIA" when both
                                // give one code, while the shown value is the possibly coded part
                                // of the group key.
                                var rawValueHashSet = new HashSet<String>();

                                foreach (var geoDataRow in item.Value)
                                {
                                    string rawValue = Convert.ToString(geoDataRow[geoPropertyNameIndex[keyValue.Key]]);
                                    rawValueHashSet.Add(rawValue);
                                }
                                mapEntry.Add("Raw" + keyValue.Key, string.Join(",", rawValueHashSet));
                                var keyRawValue = geoLocationArr[keys.IndexOf(keyValue.Key)];
                                if (keyValue.Key == geoName)
                                    mapEntry["Name"] = keyRawValue;
                                mapEntry.Add(keyValue.Key, keyRawValue);
                                break;
                        }
                    }

                    // The value aggregates every row in the group, not just the representative
                    // row.
                    mapEntry.Add("Value", AggregateValue(reportId, item.Value, valueIndex, valueAttribute, valueAggregation, reportDetails));

                    mapChartData.Add(mapEntry);
                }

                // Reshapes the entries by sub-key and fills rawAggregatedDataDict and valueUnit
                // through TransformAggregatedRawData.
                if (isSubKeyExists)
                    mapChartData = TransformAggregatedRawData(reportId, mapChartData, out rawAggregatedDataDict, ref valueUnit, keyAttributeInfo: subKeyAttribute, valueAttributeInfo: valueAttribute, valueAttribute: new ChartAttribute(valueAggregation, valueAttribute.attributeName), reportDetails: reportDetails);

                if (valueUnit.IsNullOrEmpty())
                    valueUnit = reportInfo.displayPersistentModelName;

                return mapChartData;
            }
            catch (Exception ex)
            {
                // On failure, the entries built so far are returned, and the out values keep what
                // they held when the exception was thrown.
                Log.Exception(ex);
            }
            return mapChartData;
        }

        /// <summary>
        /// Gets value for map chart using groupBy and aggregation.
        /// </summary>
        public static object AggregateValue(int reportId, List<object[]> dataGroup, int valueIndex, Attributes valueAttribute, string aggregationType, ReportDetails reportDetails = null)
        {
            try
            {
                // For date attributes, "max" gives the latest date and every other aggregation
                // name gives the earliest.
                if (valueAttribute.inputType.IsDateTimeInputType())
                {
                    if (aggregationType.Equals("max"))
                        return dataGroup.Max(_ => Convert.ToDateTime(_[valueIndex]));
                    else
                        return dataGroup.Min(_ => Convert.ToDateTime(_[valueIndex]));
                }
                else
                {
                    // For numbers, unrecognised names, including "count", fall through to a sum of
                    // the value column. An empty group makes Max, Min or Average throw, so the
                    // method returns null, while Sum gives 0.
                    if (aggregationType.Equals("max"))
                        return dataGroup.Max(_ => Convert.ToDouble(_[valueIndex]));

                    if (aggregationType.Equals("min"))
                        return dataGroup.Min(_ => Convert.ToDouble(_[valueIndex]));

                    // Rounded to two decimals, e.g. values 1, 2 and 2 average to 1.67.
                    if (aggregationType.Equals("avg"))
                        return Math.Round(dataGroup.Average(_ => Convert.ToDouble(_[valueIndex])), 2);

                    if (aggregationType.Equals("groupByCount"))
                        return groupByCountAggregation(reportId, dataGroup, valueIndex, valueAttribute, reportDetails);

                    return dataGroup.Sum(_ => Convert.ToDouble(_[valueIndex]));
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            // Null also results when a cell cannot be converted to a date or number.
            return null;
        }

        /// <summary>
        /// Counts distinct values in a group as strings, e.g. cells "a", "b", "a" give 2, and a
        /// null cell counts as "". Returns the count boxed as int, or null on failure.
        /// </summary>
        public static object groupByCountAggregation(int reportId, List<object[]> dataGroup, int valueIndex, Attributes valueAttribute, ReportDetails reportDetails = null)
        {
            List<string> tempRes = new List<string>();
            try
            {
                if (AttributesUtil.IsMultiValueTransformer(reportId, valueAttribute))
                {
                    // Each cell can expand to several transformed pairs, and the distinct Value
                    // strings across all rows are counted, so one cell whose transform yields two
                    // pairs can add 2.
                    return dataGroup.Aggregate(tempRes, (outArr, objArr) =>
                    {
                        List<KeyValuePair<object, string>> tempResult = ChartValueTransformer.TransformMultiValue(reportId, objArr[valueIndex], valueAttribute, reportDetails);
                        foreach (KeyValuePair<object, string> res in tempResult)
                        {
                            string val = res.Value;
                            if (!outArr.Contains(val))
                                outArr.Add(val);
                        }
                        return outArr;
                    }).Count;
                }

                return dataGroup.Aggregate(tempRes, (outArr, objArr) =>
                {
                    string val = Convert.ToString(objArr[valueIndex]);
                    if (!outArr.Contains(val))
                        outArr.Add(val);
                    return outArr;
                }).Count;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }

        // Gets projection list for any chart
        public static ProjectionList GetCustomChartProjection(int reportId, ReportConfig reportInfo, List<ChartAttribute> chartAttributes, out List<Attributes> attributes, out Dictionary<string, int> sortOptions)
        {
            // Projection columns follow chartAttributes order; attributes skips "rowsCount"
            // entries, so its indices can differ from those of chartAttributes.
            ProjectionList projection = Projections.ProjectionList();
            attributes = new List<Attributes>();
            sortOptions = new Dictionary<string, int>();

            try
            {
                for (int i = 0; i < chartAttributes.Count; i++)
                {
                    // The row count entry has no attribute info, so it is not added to the attribute list.
                    Attributes attr = null;
                    if (chartAttributes[i].attributeName != "rowsCount")
                    {
                        attr = AttributesCache.GetAttributeInfo(reportInfo.persistentModel, chartAttributes[i].attributeName);
                        attributes.Add(attr);
                    }

                    // "groupBy:hourly" splits into aggregation "groupBy" and date type "hourly";
                    // with no colon, dateType stays null.
                    string[] splittedAggrValue = chartAttributes[i].aggregationType.Split(':');
                    string aggrVal = splittedAggrValue[0];
                    string dateType = null;
                    if (splittedAggrValue.Length > 1)
                        dateType = splittedAggrValue[1];

                    // Non-aggregate attributes are sorted by attribute name, once each, while
                    // aggregates register their sort under their alias ("_count", "_sum" and so
                    // on) in their own case below. A second aggregate of one kind with a sort
                    // makes Dictionary.Add throw; this is caught and leaves the columns added so
                    // far.
                    if (chartAttributes[i].sortValue != SortOrder.NA && !sortOptions.ContainsKey(chartAttributes[i].attributeName) && !aggrVal.EqualsAnyOf("sum", "avg", "min", "max", "count"))
                        sortOptions.Add(chartAttributes[i].attributeName, (int)chartAttributes[i].sortValue);

                    switch (aggrVal)
                    {
                        case "groupBy":
                            IProjection groupByProperty;
                            if (attr.inputType.IsDateTimeInputType())
                            {
                                IProjection propertyProjection;
                                // UTC attributes pass through CustomProjections.UtcToLocalDateTime
                                // before bucketing; other attributes are grouped on the stored
                                // value.
                                if (!AttributesUtil.IsUtcDateTimeAttribute(reportId: reportId, attribute: attr))
                                {
                                    IProjection prop = Projections.Property(attr.attributeName);
                                    propertyProjection = prop;
                                }

                                else
                                    propertyProjection = CustomProjections.UtcToLocalDateTime(Projections.Property(attr.attributeName));

                                // "hourly" truncates to the hour, "hour" takes the SQL hour() of
                                // the value, and anything else, including no date type, truncates
                                // to the day.
                                if (dateType == "hourly")
                                    groupByProperty = Projections.GroupProperty(Projections.SqlFunction("date_trunc", NHibernateUtil.Date, Projections.Constant("hour"), propertyProjection));
                                else if (dateType == "hour")
                                    groupByProperty = Projections.GroupProperty(Projections.SqlFunction("hour", NHibernateUtil.Date, propertyProjection));
                                else
                                    groupByProperty = Projections.GroupProperty(Projections.SqlFunction("date_trunc", NHibernateUtil.Date, Projections.Constant("day"), propertyProjection));
                            }

                            else
                                groupByProperty = Projections.GroupProperty(Projections.Property(chartAttributes[i].attributeName));

                            projection.Add(groupByProperty, chartAttributes[i].attributeName);
                            break;

                        // For GroupBy Count
                        case "groupByCount":
                            // Added without an alias, unlike the other cases.
                            projection.Add(Projections.GroupProperty(Projections.Property(chartAttributes[i].attributeName)));
                            break;
                        case "select":
                            // Uses GetProjection's expression for the attribute when it returns
                            // one, else the plain property.
                            IProjection property = GetProjection(reportInfo, attr, out string aliasForAttr, false);
                            if (property != null)
                                projection.Add(property);
                            else
                                projection.Add(Projections.Property(chartAttributes[i].attributeName));
                            break;

                        case "count":
                            projection.Add(Projections.RowCount(), "_count");
                            if (chartAttributes[i].sortValue != SortOrder.NA)
                                sortOptions.Add("_count", (int)chartAttributes[i].sortValue);
                            break;

                        case "min":
                            projection.Add(Projections.Min(Projections.Property(chartAttributes[i].attributeName)), "_min");
                            if (chartAttributes[i].sortValue != SortOrder.NA)
                                sortOptions.Add("_min", (int)chartAttributes[i].sortValue);
                            break;

                        case "max":
                            projection.Add(Projections.Max(Projections.Property(chartAttributes[i].attributeName)), "_max");
                            if (chartAttributes[i].sortValue != SortOrder.NA)
                                sortOptions.Add("_max", (int)chartAttributes[i].sortValue);
                            break;

                        case "avg":
                            projection.Add(Projections.Avg(Projections.Property(chartAttributes[i].attributeName)), "_avg");
                            if (chartAttributes[i].sortValue != SortOrder.NA)
                                sortOptions.Add("_avg", (int)chartAttributes[i].sortValue);
                            break;

                        case "sum":
                            // For sum value use the report's own projection for groupBy queries.
                            if (reportInfo.groupBy != null && reportInfo.aggreagateColumns != null)
                            {
                                IProjection sumProperty = GetProjection(reportInfo, attr, out string aliaForAttr, false);
                                if (sumProperty != null)
                                {
                                    projection.Add(sumProperty, "_sum");
                                    if (chartAttributes[i].sortValue != SortOrder.NA)
                                        sortOptions.Add("_sum", (int)chartAttributes[i].sortValue);
                                    break;
                                }
                            }
                            projection.Add(Projections.Sum(Projections.Property(chartAttributes[i].attributeName)), "_sum");
                            if (chartAttributes[i].sortValue != SortOrder.NA)
                                sortOptions.Add("_sum", (int)chartAttributes[i].sortValue);
                            break;

                        default:
                            // No column is added for an unknown aggregation, so each later column
                            // sits one position earlier in the result rows.
                            Log.Error("This{ " + aggrVal + " } type of aggregation was not defined in the query generator!!!");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return projection;
        }

        /// <summary>
        /// Merges an existing and a new value. groupByCount keeps the larger number, max keeps the
        /// later date or larger number, and min keeps the earlier date or smaller number, each
        /// returning one input unchanged. Anything else, including a null valueAttribute, returns
        /// the sum as a double, e.g. 3 and 5 give 8.0.
        /// </summary>
        public static object GetValueByComparison(object oldValue, object newValue, Attributes secondaryKeyAttributeInfo = null, ChartAttribute valueAttribute = null)
        {
            var aggregationType = valueAttribute?.aggregationType;
            if (aggregationType == "groupByCount")
                return (Convert.ToDouble(oldValue) < Convert.ToDouble(newValue)) ? newValue : oldValue;

            if (aggregationType == "max")
            {
                // Dates are compared only when the secondary key attribute is a date type;
                // otherwise values are compared as numbers. On a tie, date max returns newValue
                // while numeric max returns oldValue.
                if (secondaryKeyAttributeInfo?.inputType.IsDateTimeInputType() == true)
                    return DateTime.Compare(Convert.ToDateTime(oldValue), Convert.ToDateTime(newValue)) > 0 ? oldValue : newValue;
                else
                    return (Convert.ToDouble(oldValue) < Convert.ToDouble(newValue)) ? newValue : oldValue;
            }
            else if (aggregationType == "min")
            {
                if (secondaryKeyAttributeInfo?.inputType.IsDateTimeInputType() == true)
                    return DateTime.Compare(Convert.ToDateTime(oldValue), Convert.ToDateTime(newValue)) < 0 ? oldValue : newValue;
                else
                    return (Convert.ToDouble(oldValue) > Convert.ToDouble(newValue)) ? newValue : oldValue;
            }
            else
                return Convert.ToDouble(oldValue) + Convert.ToDouble(newValue);
        }

        // Convert BitArray (C#) to BitArrayDynamic which is an enhanced version of C# BitArray.
        private static IList<object[]> ConvertBitArray(Type type, IList<object[]> aggregatedRawData, ProjectionList projection)
        {
            // Maps a result column index to the BitArrayDynamic property type of the model
            // property that column projects.
            var bitArrayTypeInfo = new Dictionary<int, Type>();

            if (projection is ProjectionList projectionList)
            {
                for (int i = 0; i < projectionList.Length; i++)
                {
                    // Only non-aggregate projections are matched against the model type's public
                    // instance properties.
                    if (!projectionList[i].IsAggregate)
                    {
                        var propertyName = ICriteriaTransFormer.getProjectionDetails(projectionList[i], typeof(NPOI.SS.Formula.Functions.T))[0].propertyName;
                        var property = type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
                        if (property != null)
                        {
                            var propertyType = property.PropertyType;
                            // Matched by type name, so any type whose name contains
                            // "BitArrayDynamic" qualifies.
                            if (propertyType.Name.Contains("BitArrayDynamic"))
                            {
                                bitArrayTypeInfo.Add(i, propertyType);
                            }
                        }
                    }
                }
            }

            // With no such column, the same list is returned untouched.
            if (bitArrayTypeInfo.Count == 0)
                return aggregatedRawData;

            foreach (var row in aggregatedRawData)
            {
                foreach (var key in bitArrayTypeInfo.Keys)
                {
                    // Rows are changed in place: each cell is replaced by a new instance built
                    // through a constructor that takes the raw cell value, and a missing matching
                    // constructor throws out of this method because nothing here catches it.
                    row[key] = Activator.CreateInstance(bitArrayTypeInfo[key], row[key]);
                }
            }

            return aggregatedRawData;
        }

    }
}
