/*
 * Builds the bird's-eye summary card for charts whose key attribute is boolean. It uses the shared
 * stats flow, but its own grouping and summary steps keep each raw key next to its display label.
 * For rows without a key, it also records the raw and display values that _SetStats publishes as
 * the null entry's filter and display values. The constructor fixes the attribute indices, and
 * PrepareAndSetStats runs matching, props, data, summary, update and publishing in that order.
 */
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.ReportChart.BirdsEye
{
    internal class BoolTypeCard : GeneralTypeCard, IBirdsEyeStats
    {
        public BoolTypeCard(GeneralChartDataModel chartDataModel, List<Attributes> attributes, ReportConfig reportInfo, ReportDetails reportDetails, ReportRule auditChartFilter)
        {
            this._chartDataModel = chartDataModel;
            this._attributes = attributes;
            this._reportId = reportInfo.reportId;
            this._reportInfo = reportInfo;
            this._reportDetails = reportDetails;
            this._auditChartFilter = auditChartFilter;
            this._InitConfig();
        }
        public bool IsCardTypeMatched()
        {
            // This depends on _InitConfig having set _keyAttributeIndex, so multi-level charts
            // test the sub-key attribute.
            return base.IsCardTypeMatched() && this._attributes[this._keyAttributeIndex].dataType == "bool";
        }
        /// <summary>
        /// This version hides the inherited one with new. Because the methods are not virtual, the
        /// _GetChartData and _GetStatsDetail calls below bind to this class's versions.
        /// </summary>
        public new bool PrepareAndSetStats()
        {
            if (!this.IsCardTypeMatched())
                return false;
            this._InitProps();
            List<Dictionary<string, object>> chartData = this._GetChartData();
            var statsDetail = this._GetStatsDetail(chartData);
            this._UpdateStatsDetail(statsDetail, chartData);
            this._SetStats(statsDetail, chartData);
            return true;
        }
        protected List<Dictionary<string, object>> _GetChartData()
        {
            List<Dictionary<string, object>> chartData = this._chartDataModel.chartData;
            if (this._isMultiLevelAggregation)
            {
                // Groups on the raw sub-key, takes the display key from the group's first row and
                // sums the values. For example, rows with raw sub-key true valued 2 and 3 become a
                // single row with Value 5.
                return chartData.GroupBy(dataObj => dataObj["RawSubKey"]).Select(chartDataGroup =>
                    new Dictionary<string, object>
                    {
                            ["Key"] = chartDataGroup.ElementAt(0)["SubKey"],
                            ["RawKey"] = chartDataGroup.Key,
                            ["Value"] = chartDataGroup.Sum(x => Convert.ToDouble(x["Value"]))
                    }).ToList();
            }
            return chartData;
        }

        protected StatsDetail _GetStatsDetail(List<Dictionary<string, object>> chartData)
        {
            StatsDetail statsDetail = new StatsDetail();
            foreach (var data in chartData)
            {
                double value = Convert.ToDouble(data["Value"]);
                object rawLabel = data["RawKey"];
                object label = data["Key"];
                // A raw key that is null or the string "-1" sends the row into the null bucket
                // rather than the min/max tracking.
                if (rawLabel != null && Convert.ToString(rawLabel) != "-1")
                {
                    if (value > 0)
                    {
                        if (statsDetail.maxValueLabels == null)
                        {
                            statsDetail.minValue = value;
                            statsDetail.maxValue = value;
                            statsDetail.minValueLabels = new List<object>() { label };
                            statsDetail.maxValueLabels = new List<object>() { label };
                            // The raw lists are seeded and updated in step with the display lists,
                            // so both stay the same length and order.
                            statsDetail.rawMinValueLabels = new List<object>() { rawLabel };
                            statsDetail.rawMaxValueLabels = new List<object>() { rawLabel };
                        }
                        else
                        {
                            if (value <= statsDetail.minValue)
                            {
                                if (value < statsDetail.minValue)
                                {
                                    statsDetail.minValue = value;
                                    statsDetail.minValueLabels = new List<object>() { label };
                                    statsDetail.rawMinValueLabels = new List<object>() { rawLabel };
                                }
                                else
                                {
                                    statsDetail.minValueLabels.Add(label);
                                    statsDetail.rawMinValueLabels.Add(rawLabel);
                                }
                            }
                            if (value >= statsDetail.maxValue)
                            {
                                if (value > statsDetail.maxValue)
                                {
                                    statsDetail.maxValue = value;
                                    statsDetail.maxValueLabels = new List<object>() { label };
                                    statsDetail.rawMaxValueLabels = new List<object>() { rawLabel };
                                }
                                else
                                {
                                    statsDetail.maxValueLabels.Add(label);
                                    statsDetail.rawMaxValueLabels.Add(rawLabel);
                                }
                            }
                        }
                    }
                    else statsDetail.zeroValueLabels.Add(label);
                }
                else
                {
                    statsDetail.sumOfnullLabel += value;
                    // The values are summed, but the raw and display labels are overwritten, so
                    // only the last null-bucket row's labels are kept.
                    statsDetail.nullFilterRawValue = rawLabel;
                    statsDetail.nullFilterDisplayLabel = label;
                }
            }
            statsDetail.TranformValues(this._IsValueDouble());
            return statsDetail;
        }
    }
}
