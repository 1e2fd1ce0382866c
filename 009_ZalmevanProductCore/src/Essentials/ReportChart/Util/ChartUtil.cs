/*
 * Provides helpers that check attributes and chart rows. The row helpers read "Value" or "RawKey"
 * from each row dictionary, and any exception is logged and turned into a fallback result: 0, true
 * or false.
 */
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.ReportChart.Util
{
    public static class ChartUtil
    {
        public static bool IsGeoAttribute(this Attributes attribute)
        {
            // The "geo:" marker is matched case-insensitively anywhere in attributeInfo; a null or
            // empty attributeInfo gives false.
            return !string.IsNullOrEmpty(attribute.attributeInfo) && attribute?.attributeInfo.ToLower().IndexOf("geo:") >= 0 ? true : false;
        }
        /// <summary>
        /// Keeps the numeric attributes, as judged by IsNumberInputAttribute, that are not geo
        /// attributes.
        /// </summary>
        public static List<Attributes> GetNumIntAttributes(int reportId, List<Attributes> allAttributesArray) => allAttributesArray.FindAll(item => AttributesUtil.IsNumberInputAttribute(reportId, item) && !IsGeoAttribute(item));

        public static double GetDateDifferenceInChartData(List<Dictionary<string, object>> data)
        {
            try
            {
                // An empty list or an unparseable RawKey throws here, which is logged and gives 0.
                // For example, RawKeys three days apart give 3.
                var startingDate = data.Min(item => Convert.ToDateTime(item["RawKey"]));
                var endDate = data.Max(item => Convert.ToDateTime(item["RawKey"]));
                TimeSpan diff = endDate - startingDate;
                return diff.TotalDays;
            }
            catch(Exception ex)
            {
                Common.Utils.Log.Exception(ex);
            }
            return 0;
        }

        public static bool IsAllValuesAreSame(List<Dictionary<string, object>> chartData)
        {
            try
            {
                // With zero or one row, the values count as all the same. Values are compared as
                // strings, so 1 and 1.0 can differ.
                if (chartData.Count > 1)
                {
                    string sampleValue = Convert.ToString(chartData[0]["Value"]);
                    if (chartData.Any(x => Convert.ToString(x["Value"]) != sampleValue)) return false;
                }
            }
            catch(Exception ex)
            {
                Common.Utils.Log.Exception(ex);
            }
            return true;
        }

        public static bool IsValidChart(List<Dictionary<string, object>> chartData, bool isValueNumber = true)
        {
            try
            {
                if (chartData.Count > 1)
                {
                    if (isValueNumber)
                    {
                        // A numeric chart is valid when it has at least two rows, a non-zero sum
                        // and the rows are not all exactly 1. For example, rows 1, 1, 1 are
                        // invalid, while rows 1, 2 are valid.
                        double sumOfValues = GetSumOfRows(chartData);
                        if (sumOfValues != 0 && (sumOfValues != chartData.Count || chartData.Exists(data => Convert.ToDouble(data["Value"]) != 1))) { return true; }
                    }
                    else if (chartData.Exists(data => data["Value"] != null)) { return true; }
                }
            }
            catch(Exception ex)
            {
                Common.Utils.Log.Exception(ex);
            }
            return false;
        }

        public static double GetSumOfRows(List<Dictionary<string, object>> allRows)
        {
            try
            {
                // A failed conversion returns 0, which looks the same as a real total of zero.
                return allRows.Sum(item => Convert.ToDouble(item["Value"]));
            }
            catch (Exception ex)
            {
                Common.Utils.Log.Exception(ex);
            }
            return 0;
        }

        /// <summary>
        /// Checking whether an attribute is selected as a group attribute not. Attributes which are Date or Number type will not be selectable
        /// </summary>
        public static bool IsSelectAggregationAttribute(int reportId, Dictionary<int, string> chartAggregationDetails, Attributes attr)
        {
            // A null details map, or an attribute missing from it, gives false.
            if (chartAggregationDetails != null && chartAggregationDetails.ContainsKey(attr.attributeId) && chartAggregationDetails[attr.attributeId] == "select" && !AttributesUtil.IsDateTimeInputType(attr.inputType) && !AttributesUtil.IsNumberInputAttribute(reportId, attr)) return true;
            return false;
        }
    }
}
