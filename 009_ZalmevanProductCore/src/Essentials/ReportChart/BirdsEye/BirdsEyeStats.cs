/*
 * Computes the highest, lowest, zero-valued and empty-label groups of a chart's rows. Each row is
 * a dictionary with "Key", "RawKey" or "SubKey" and "Value" entries, and the results go into
 * header, details and totalValue for a summary card. Subclass constructors store the chart model
 * and report context and call _InitConfig. Their PrepareAndSetStats then calls _InitProps,
 * _GetChartData, _GetStatsDetail and _SetStats in that order, and each step reads what the one
 * before produced.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.ReportChart.BirdsEye
{
    internal class BirdsEyeStats
    {
        /// <summary>
        /// These are client transformer names whose values count as doubles. _IsValueDouble checks
        /// against them, and the result is passed to StatsDetail.TranformValues.
        /// </summary>
        static protected string[] DOUBLE_VALUE_TRANSFORMER_NAMES = new string[] { "MemoryUnitTransformer_fromByteToKbMbGb", "DoubleTransformer_toPercentage", "DoubleTransformer_to2digitPrecision" };
        /// <summary>
        /// Rows of these chart types carry a second grouping level in "SubKey", which shifts the
        /// key and value attribute positions by one.
        /// </summary>
        static protected ChartType[] MULTI_LEVEL_CHART_TYPES = new ChartType[] { ChartType.CategoryHeatMap, ChartType.DonutWithStackedBar };
        protected GeneralChartDataModel _chartDataModel;
        protected List<Attributes> _attributes;
        protected int _reportId;
        protected ReportConfig _reportInfo;
        protected ReportDetails _reportDetails;
        protected ReportRule _auditChartFilter;
        public HeadrConfig header { get; set; }
        public string label { get; set; }
        public string valueUnit { get; set; }
        public string aggregationType { get; set; }
        public BirdsEyeClassificationType classificationType { get; set; }
        public BirdsEyeLabelType labelType { get; set; }
        /// <summary>
        /// _SetStats fills this with up to three entries: "max", then "min", then either
        /// "nullLabel" or "zeroValue". Each entry is a dictionary holding a value and/or labels.
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> details { get; set; }
        public double totalValue { get; set; }
        protected bool _isMultiLevelAggregation = false;
        /// <summary>
        /// When true, labels are taken from "RawKey" as dates, and the dates are sorted newest
        /// first and formatted before they are published.
        /// </summary>
        protected bool _isKeyColumnDateType = false;
        /// <summary>
        /// When true, the "min" entry is published even when it equals the maximum.
        /// </summary>
        protected bool _isDateKeyColumnLastActivityBased = false;
        /// <summary>
        /// Defaults for single-level charts; _InitConfig moves them to 1 and 2 for multi-level
        /// charts.
        /// </summary>
        protected int _keyAttributeIndex = 0;
        protected int _valueAttributeIndex = 1;
        public BirdsEyeStats()
        {
            this.details = new Dictionary<string, Dictionary<string, object>>();
            this.header = new HeadrConfig();
        }

        /// <summary>
        /// Callers holding a BirdsEyeStats-typed reference get this version, because the card
        /// classes hide it with new rather than override it.
        /// </summary>
        public bool PrepareAndSetStats()
        {
            return false;
        }
        protected void _InitConfig()
        {
            this._SetMultiLevelAggregationFlag();
            if (this._isMultiLevelAggregation)
            {
                this._keyAttributeIndex = 1;
                this._valueAttributeIndex = 2;
            }
        }
        protected void _SetMultiLevelAggregationFlag()
        {
            // For example, a GeoMap with three attributes counts as multi-level, while a GeoMap
            // with two does not.
            this._isMultiLevelAggregation = this._chartDataModel.chartType.EqualsAnyOf(MULTI_LEVEL_CHART_TYPES) || (this._chartDataModel.chartType == ChartType.GeoMap && this._chartDataModel.attributes.Count > 2);
        }

        /// <summary>
        /// The aggregation type comes from the chart model's own attribute list at the value index,
        /// not from _attributes, so _InitConfig must already have set the index.
        /// </summary>
        protected void _InitProps()
        {
            //Initializing common properties
            this.aggregationType = this._chartDataModel.attributes[this._valueAttributeIndex].aggregationType;
        }
        protected List<Dictionary<string, object>> _GetChartData()
        {
            List<Dictionary<string, object>> chartData = this._chartDataModel.chartData;
            if (this._isMultiLevelAggregation)
            {
                // Collapses rows onto their sub-key and sums the values. For example, (A, X, 2),
                // (B, X, 3) and (A, Y, 1) become Key X with Value 5 and Key Y with Value 1. The
                // new rows hold only "Key" and "Value".
                return chartData.GroupBy(dataObj => dataObj["SubKey"]).Select(chartDataGroup =>
                    new Dictionary<string, object>
                    {
                        ["Key"] = chartDataGroup.Key,
                        ["Value"] = chartDataGroup.Sum(x => Convert.ToDouble(x["Value"]))
                    }).ToList();
            }
            return chartData;
        }

        /// <summary>
        /// The labels are split four ways. A null, empty or "-" label adds its value to
        /// sumOfnullLabel, and a value of zero or below goes to zeroValueLabels. Positive values
        /// update min and max, and ties append to the label list. For example, A=5, B=2, C=5, D=0
        /// gives max 5 [A, C], min 2 [B] and zero [D].
        /// </summary>
        protected StatsDetail _GetStatsDetail(List<Dictionary<string, object>> chartData)
        {
            StatsDetail statsDetail = new StatsDetail();
            string keyField = "Key";
            foreach (var data in chartData)
            {
                double value = Convert.ToDouble(data["Value"]);
                // For date keys, a RawKey equal to the transformer's default date counts as a
                // missing label, and any other RawKey is kept raw so it can later be sorted as a
                // date. Other key types use the display "Key".
                object label = (this._isKeyColumnDateType ? Convert.ToDateTime(data["RawKey"]) == ValueTransformer.ValueTransformer.DefaultDate ? null : data["RawKey"] : data[keyField]);
                string labelAsString = Convert.ToString(label);
                if (!labelAsString.IsNullOrEmpty() && labelAsString != "-")
                {
                    if (value > 0)
                    {
                        // A null max list means no positive row has been seen yet, so the first
                        // one seeds both the minimum and the maximum.
                        if (statsDetail.maxValueLabels == null)
                        {
                            statsDetail.minValue = value;
                            statsDetail.minValueLabels = new List<object>() { label };
                            statsDetail.maxValue = value;
                            statsDetail.maxValueLabels = new List<object>() { label };
                        }
                        else
                        {
                            // These are two separate checks rather than else-if, so one row can
                            // join both lists. When every positive value is equal, min and max
                            // hold the same labels.
                            if (value <= statsDetail.minValue)
                            {
                                if (value < statsDetail.minValue)
                                {
                                    statsDetail.minValue = value;
                                    statsDetail.minValueLabels = new List<object>() { label };
                                }
                                else statsDetail.minValueLabels.Add(label);
                            }
                            if (value >= statsDetail.maxValue)
                            {
                                if (value > statsDetail.maxValue)
                                {
                                    statsDetail.maxValue = value;
                                    statsDetail.maxValueLabels = new List<object>() { label };
                                }
                                else statsDetail.maxValueLabels.Add(label);
                            }
                        }
                    }
                    else statsDetail.zeroValueLabels.Add(label);
                }
                else statsDetail.sumOfnullLabel += value;
            }
            statsDetail.TranformValues(this._IsValueDouble());
            return statsDetail;
        }

        /// <summary>
        /// totalValue adds up every row, including rows with empty labels and rows with zero
        /// values.
        /// </summary>
        protected void _SetStats(StatsDetail statsDetail, List<Dictionary<string, object>> chartData)
        {
            this.totalValue = chartData.Sum(item => Convert.ToDouble(item["Value"]));
            this.header = statsDetail.GetHeaderConfig();
            if (statsDetail.IsMaxStatPresent())
            {
                var stat = new Dictionary<string, object>()
                {
                    {"value",statsDetail.transformedMaxValue }
                };
                // Date labels are sorted newest first and then formatted. Other keys publish their
                // display labels together with their raw counterparts.
                if (this._isKeyColumnDateType)
                    stat.Add("labels", this.GetDateFormatedList(statsDetail.maxValueLabels.OrderByDescending(x => Convert.ToDateTime(x)).ToList(), this._attributes[this._keyAttributeIndex]));
                else
                {
                    stat.Add("labels", statsDetail.maxValueLabels);
                    stat.Add("rawLabels", statsDetail.rawMaxValueLabels);
                }
                this.details.Add("max", stat);
            }
            // If max and min are both 5, "min" is left out unless the key column is last-activity
            // based.
            if (statsDetail.IsMinStatPresent() && (this._isDateKeyColumnLastActivityBased || statsDetail.maxValue > statsDetail.minValue))
            {
                var stat = new Dictionary<string, object>()
                {
                    {"value",statsDetail.transformedMinValue },
                };
                if (this._isKeyColumnDateType)
                    stat.Add("labels", this.GetDateFormatedList(statsDetail.minValueLabels.OrderByDescending(x => Convert.ToDateTime(x)).ToList(), this._attributes[this._keyAttributeIndex]));
                else
                {
                    stat.Add("labels", statsDetail.minValueLabels);
                    stat.Add("rawLabels", statsDetail.rawMinValueLabels);
                }

                this.details.Add("min", stat);
            }
            string nullFilterDisplayLabel = "";
            // nullFilterDisplayLabel is assigned only in the date-key branch: it is the key
            // transformer's output for a null value, and a "-" result blocks the null entry. For
            // other keys, the null entry is blocked when the aggregation type is "select". When
            // the null entry is blocked, the code falls through to the zero-value entry.
            if (statsDetail.IsNullStatPresent() && ((!this._isKeyColumnDateType && this.aggregationType != "select") || (this._isKeyColumnDateType && (nullFilterDisplayLabel = Convert.ToString(ValueTransformer.ValueTransformer.Transform(this._reportId, this._attributes[this._keyAttributeIndex].attributeId, null, null, this._reportDetails.filterId))) != "-")))
            {
                var stat = new Dictionary<string, object>()
                {
                    {"value",statsDetail.transformedNullValue },
                    {"filterValue",statsDetail.nullFilterRawValue },
                    {"displayValue",statsDetail.nullFilterDisplayLabel },
                };
                if (this._isKeyColumnDateType)
                    stat.Add("labels", new List<object>() { nullFilterDisplayLabel, this._GetValueUnitFromReportConfig() });
                this.details.Add("nullLabel", stat);
            }
            else if (statsDetail.IsZeroStatPresent())
            {
                //Label if Key column is Date type then formatting keys else let the transformation done already
                object otherCategoryLabel;
                if (this._isKeyColumnDateType) otherCategoryLabel = this.GetDateFormatedList(statsDetail.zeroValueLabels.OrderByDescending(x => Convert.ToDateTime(x)).ToList(), this._attributes[this._keyAttributeIndex]);
                else otherCategoryLabel = statsDetail.zeroValueLabels;

                this.details.Add("zeroValue", new Dictionary<string, object>()
                {
                    { "labels", otherCategoryLabel },
                });
            }
        }

        /// <summary>
        /// Function to check if the value column is a double type value by comparing the value transformer
        /// </summary>
        protected bool _IsValueDouble()
        {
            //Checking if the transformer is of type double
            if (ValueTransformer.ValueTransformer.GetClientTransformerNameForAttribute(this._reportId, this._attributes[this._valueAttributeIndex], this._reportDetails).EqualsAnyOf(DOUBLE_VALUE_TRANSFORMER_NAMES)) return true;
            // This uses the overload that also takes the report details, unlike the date-format
            // lookup below.
            return false;
        }
        /// <summary>
        /// Builds a "singular:plural" unit, for example "User" and "Users" give "User:Users". If
        /// only one name is present, that name is used alone. If neither is present, the result is
        /// "row:rows".
        /// </summary>
        protected string _GetValueUnitFromReportConfig()
        {
            string valueUnit = null;
            if (!this._reportInfo.displayPersistentModelNameSingular.IsNullOrEmpty()) valueUnit = this._reportInfo.displayPersistentModelNameSingular;
            if (!this._reportInfo.displayPersistentModelName.IsNullOrEmpty()) { if (!valueUnit.IsNullOrEmpty()) { valueUnit += ":"; valueUnit += this._reportInfo.displayPersistentModelName; } else valueUnit = this._reportInfo.displayPersistentModelName; }
            if (valueUnit.IsNullOrEmpty()) valueUnit = "row:rows";
            return valueUnit;
        }

        /// <summary>
        /// Format the dates as "MMM yyyy" when the transformer is "DateTransformer_MonthYear", otherwise as "dd MMM yyyy"
        /// </summary>
        /// <param name="rawList">Date list</param>
        /// <param name="formatingValueAttr">Attribute whose transformer decides the format</param>
        private List<string> GetDateFormatedList(List<object> rawList, Attributes formatingValueAttr)
        {
            // Any conversion failure logs the error and returns an empty list, throwing away the
            // dates already formatted. Month names follow the current culture.
            try
            {
                var formatedList = new List<string>();
                string format = (ValueTransformer.ValueTransformer.GetClientTransformerNameForAttribute(this._reportId, formatingValueAttr) == "DateTransformer_MonthYear" ? "MMM yyyy" : "dd MMM yyyy");
                foreach (var rawObj in rawList) formatedList.Add(Convert.ToDateTime(rawObj).ToString(format));
                return formatedList;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return new List<string>();
        }
    }
}
