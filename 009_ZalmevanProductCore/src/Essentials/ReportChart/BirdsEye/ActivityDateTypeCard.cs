/*
 * Builds the bird's-eye summary card for date-keyed activity charts, and applies only when the
 * report's first easy-filter config id equals the key attribute's name. The constructor stores the
 * chart model and report context, then fixes which attribute positions hold the key and the value.
 * PrepareAndSetStats checks the match, then sets the card's labels. It then reads the chart rows,
 * computes their high and low stats and publishes the result through the inherited members.
 */
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.ReportChart.BirdsEye
{
    internal class ActivityDateTypeCard : DateTypeCard, IBirdsEyeStats
    {
        public ActivityDateTypeCard(GeneralChartDataModel chartDataModel, List<Attributes> attributes, ReportConfig reportInfo, ReportDetails reportDetails, ReportRule auditChartFilter)
        {
            this._chartDataModel = chartDataModel;
            this._attributes = attributes;
            this._reportId = reportInfo.reportId;
            this._reportInfo = reportInfo;
            this._reportDetails = reportDetails;
            this._auditChartFilter = auditChartFilter;
            // This must run last in the constructor, because it reads the chart model stored above
            // to pick the key and value indices that later steps use.
            this._InitConfig();
        }
        public bool IsCardTypeMatched()
        {
            // FirstOrDefault gives null when no easy-filter ids are configured, so the card then
            // matches only if the key attribute's name is also null.
            return base.IsCardTypeMatched() && this._reportInfo.easyFilterConfigIds.FirstOrDefault() == this._attributes[this._keyAttributeIndex].attributeName; ///Report Configuration * Report Name-based * Easy Filter Attribute Ids
        }
        /// <summary>
        /// The steps run in a fixed order. Props and chart data come first, the stats summary is
        /// built from those rows, and publishing reads the finished summary.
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
        protected void _InitProps()
        {
            base._InitProps();
            this.classificationType = BirdsEyeClassificationType.HighLow;
            this.label = this._isMonthlyType ? "Active Months" : "Active Days";
            // This uses the same singular:plural shape that _GetValueUnitFromReportConfig builds,
            // such as "row:rows".
            this.valueUnit = "Activity:Activities";
        }
    }
}
