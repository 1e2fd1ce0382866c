/*
 * Builds summary cards for a report chart. Each card class first checks whether the chart's key
 * and value attributes suit it. It then fills a StatsDetail with highest and lowest values (or
 * most recent and oldest dates), their labels, zero-value labels and a sum for rows with no key.
 * PrepareAndSetStats in each concrete card runs a fixed order: match check, _InitProps,
 * _GetChartData, _GetStatsDetail, _UpdateStatsDetail, _SetStats. Later steps read fields such as
 * label, valueUnit, _isMonthlyType and aggregationType that earlier steps set. The step methods
 * hide rather than override, so calls made from a card class bind to the nearest declaration
 * visible from that class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;

namespace Zalmevan.ProductCore.Essentials.ReportChart.BirdsEye
{
    /// <summary>
    /// Date-keyed base card: counts active days or months, or reports an average or total when the
    /// value is a separate attribute.
    /// </summary>
    class DateTypeCard : BirdsEyeStats
    {
        /// <summary>
        /// True when the key attribute's input type is date-time, unless the chart groups that key
        /// by hour.
        /// </summary>
        public bool IsCardTypeMatched()
        {
            return Util.AttributesUtil.IsDateTimeInputType(_attributes[_keyAttributeIndex].inputType)
            && ( _chartDataModel.attributes[_keyAttributeIndex].aggregationType != "groupBy:hour");
        }

        /// <summary>
        /// Calls the shared setup first, then marks the key column as a date and sets
        /// _isMonthlyType from the key attribute's client transformer; subclasses read
        /// _isMonthlyType after calling this.
        /// </summary>
        protected void _InitProps()
        {
            base._InitProps();
            _isKeyColumnDateType=true;
            var transformer= Essentials.ValueTransformer.ValueTransformer.GetClientTransformerNameForAttribute(_reportId,_attributes[_keyAttributeIndex],_reportDetails);
            _isMonthlyType = transformer.EqualsAnyOf(MONTH_TYPE_CLIENT_TRANSFORMER_NAMES);
        }

        protected void _UpdateStatsDetail( StatsDetail statsDetail, List<Dictionary<string, object>> chartData)
        {
            var chartAttributes = _chartDataModel.attributes;
            // When key and value are different attributes, this replaces the value unit and
            // classification set by a subclass's _InitProps, because it runs after _InitProps; for
            // example, a GeneralDateTypeCard's HighestLowest becomes MaxMin.
            if (chartAttributes[_keyAttributeIndex].attributeName != chartAttributes[_valueAttributeIndex].attributeName)
            {
                valueUnit = AttributesCache.GetAttributeDisplayName(_attributes[_valueAttributeIndex].attributeId, _reportId);
                if(aggregationType== "groupByCount")
                {
                    valueUnit = valueUnit + " count";
                }
                classificationType = BirdsEyeClassificationType.MaxMin;
            }
            var transName = Essentials.ValueTransformer.ValueTransformer.GetClientTransformerNameForAttribute(_reportId,_attributes[_valueAttributeIndex],_reportDetails);

            // Takes the average/total branch when the value attribute's detail flag asks for an
            // average. It also does so when a distinct, non-count value attribute uses one of the
            // three byte-based memory transformers; otherwise the card counts active periods.
            if (Util.AttributeDetailUtil.IsAvgNeededInsteadOfTotalInStats(_attributes[_valueAttributeIndex].attributeDetailFlag)||
                 (
                    (
                        chartAttributes[_keyAttributeIndex].attributeName != chartAttributes[_valueAttributeIndex].attributeName && aggregationType!="groupByCount"
                    ) && 
                     (transName == "MemoryUnitTransformer_fromByteToKbMbGb" || transName == "MemoryUnitTransformer_fromByteToMB"|| transName=="MemoryUnitTransformer_fromByteToGB")
                )
            )
            {
                labelType = BirdsEyeLabelType.DateMemoryValue;
                var unit = _chartDataModel.valueUnit;
                double val;
                if (Util.AttributeDetailUtil.IsAvgNeededInsteadOfTotalInStats(_attributes[_valueAttributeIndex].attributeDetailFlag))
                {
                    // Enumerable.Average throws on an empty sequence, while Sum returns 0; both
                    // read each row's "Value" as a double.
                    val = chartData.Average(x => Convert.ToDouble(x["Value"]));
                    label = "Average";
                }
                else
                {
                    val = chartData.Sum(x => Convert.ToDouble(x["Value"]));
                    label = "Total";
                }
                // Value, max and min all go through the chart value transformer with the chart's
                // unit, so the header and the max/min stats show the same unit.
                statsDetail.value = ChartValueTransformer.TransformValue(val, _reportId, _reportDetails, _attributes[_valueAttributeIndex], unit);
                statsDetail.transformedMaxValue = ChartValueTransformer.TransformValue(statsDetail.maxValue, _reportId, _reportDetails, _attributes[_valueAttributeIndex], unit);
                statsDetail.transformedMinValue = ChartValueTransformer.TransformValue(statsDetail.minValue, _reportId, _reportDetails, _attributes[_valueAttributeIndex], unit);
            }
            else
            {
                labelType = BirdsEyeLabelType.Date;
                statsDetail.isPercentageChartNeeded=true;
                // Counts rows with a positive Value, which gives the number of active days or
                // months; for example, values 0, 3, 0, 1 give 2.
                statsDetail.value = chartData.FindAll(x => Convert.ToDouble(x["Value"]) > 0).Count;
                // totalValue is the number of periods in the filter range and sits beside value
                // for the percentage chart. It stays unset here when there is no filter, or when
                // the filter value is neither a defined DatePeriod nor a comma pair.
                if(_auditChartFilter!=null)
                {
                    var value=_auditChartFilter.value;
                    // "-1" is skipped explicitly; any other integer must name a DatePeriod member
                    // before the computed duration table is indexed with it.
                    if(value!="-1"&&int.TryParse(value,out int val)&&Enum.IsDefined(typeof(DatePeriod),val))
                    {
                        DateRangeUtil dateRangeUtil = DateRangeUtil.Compute(DateTime.Now, default(DateTime));
                        // Day span between the two entries stored for that period; its sign does
                        // not matter, because Math.Abs is applied after the division.
                        var durationDiff=dateRangeUtil.duration[(DatePeriod)val][0]-dateRangeUtil.duration[(DatePeriod)val][1];
                        // Integer division truncates. A 29-day span gives 29+1 = 30 days, or in
                        // monthly mode 29/30 = 0, plus 1, so 1 month. A span of -89 days gives
                        // |-89/30| + 1 = |-2| + 1 = 3 months.
                        statsDetail.totalValue =Math.Abs(_isMonthlyType? durationDiff.Days/30 : durationDiff.Days)+1;
                    }
                    else if(value.Contains(','))
                    {
                        // Custom ranges arrive as two dates separated by a comma. RoundtripKind
                        // keeps any UTC marker or offset in the text, and the day or month count
                        // then follows the same formula.
                        var durationDiff= DateTime.Parse(value.Split(',')[0], null, DateTimeStyles.RoundtripKind)-
                                        DateTime.Parse(value.Split(',')[1], null, DateTimeStyles.RoundtripKind);
                        statsDetail.totalValue =Math.Abs(_isMonthlyType? durationDiff.Days/30: durationDiff.Days)+1;
                    }
                }
            }
        }

        /// <summary>
        /// Client transformer names that switch the date card to month buckets.
        /// </summary>
        protected static string[] MONTH_TYPE_CLIENT_TRANSFORMER_NAMES = new string[] { "DateTransformer_MonthYear" };
        protected bool _isMonthlyType = false;
    }

    /// <summary>
    /// Card for a date key that counts the days or months on which the value was positive, using
    /// HighestLowest classification.
    /// </summary>
    class GeneralDateTypeCard : DateTypeCard, IBirdsEyeStats
    {
        /// <summary>
        /// Each concrete card stores the same inputs and calls _InitConfig before IsCardTypeMatched
        /// or any stats step can run.
        /// </summary>
        public GeneralDateTypeCard(GeneralChartDataModel chartDataModel, List<Configurations.Attributes.Attributes>  attributes, Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportConfig reportInfo,Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportDetails reportDetails, Reporting.Configuration.ReportRule auditChartFilter)
        {
            _chartDataModel = chartDataModel;
            _attributes = attributes;
            _reportId = reportInfo.reportId;
            _reportInfo=reportInfo;
            _reportDetails= reportDetails;
            _auditChartFilter=auditChartFilter;
            _InitConfig();
        }

        public new bool IsCardTypeMatched()
        {
            return base.IsCardTypeMatched();
        }
        /// <summary>
        /// Returns false and computes nothing if the card does not match; the step order matters
        /// because each step reads fields the previous ones set.
        /// </summary>
        public bool PrepareAndSetStats()
        {
            if (!IsCardTypeMatched())
                return false;
            _InitProps();
            var chartData = _GetChartData();
            var statsDetail = _GetStatsDetail(chartData);
            _UpdateStatsDetail(statsDetail, chartData);
            _SetStats(statsDetail, chartData);
            return true;
        }

        /// <summary>
        /// Runs DateTypeCard's setup first so _isMonthlyType is known before the label is built;
        /// for example, a key named "Created Date" becomes "Created" and the label "Created active
        /// days".
        /// </summary>
        protected new void _InitProps()
        {
            base._InitProps();
            classificationType = BirdsEyeClassificationType.HighestLowest;
            // Replace is case-sensitive and removes every occurrence of "Time" and "Date" anywhere
            // in the name, not only at the end.
            var attributeName=Zalmevan.ProductCore.Essentials.Configurations.Attributes.AttributesCache.GetAttributeDisplayName(_attributes[_keyAttributeIndex].attributeId, _reportId).Replace("Time", "").Replace("Date", "").Trim();
            label = attributeName + " active " + ((_isMonthlyType) ? "months" : "days");
            valueUnit=attributeName;
        }
    }

    /// <summary>
    /// Base card for non-date keys, reporting max/min values with the General label type.
    /// </summary>
    class GeneralTypeCard : BirdsEyeStats
    {
        protected bool _isBoolType = false;

        /// <summary>
        /// Relies on _isKeyColumnDateType, which only DateTypeCard._InitProps sets to true in this
        /// code.
        /// </summary>
        public bool IsCardTypeMatched()
        {
            return !_isKeyColumnDateType;
        }

        /// <summary>
        /// The label type and classification are set before the base setup runs, so any values the
        /// base assigns to them take precedence.
        /// </summary>
        protected void _InitProps()
        {
            labelType = BirdsEyeLabelType.General;
            classificationType = BirdsEyeClassificationType.MaxMin;
            base._InitProps();
        }

        protected void _UpdateStatsDetail(StatsDetail statsDetail, List<Dictionary<string, object>> chartData)
        {
            var chartAttributes = _chartDataModel.attributes;
            var keyAttributeLabel = AttributesCache.GetAttributeDisplayName(_attributes[_keyAttributeIndex].attributeId, _reportId);
            // When key and value are the same attribute, the chart counts key values, so the key's
            // display name becomes the label and the unit comes from report configuration.
            if (chartAttributes[_keyAttributeIndex].attributeName == chartAttributes[_valueAttributeIndex].attributeName)
            {
                label = keyAttributeLabel;
                valueUnit = _GetValueUnitFromReportConfig();
            }   
            else
            {
                // Grouped aggregations keep the raw max/min; all others get max/min transformed
                // into the chart's unit, overwriting any transformed values set earlier.
                if (!aggregationType.EqualsAnyOf(new string[] { "groupBy", "groupByCount" }))
                {
                    var unit = _chartDataModel.valueUnit;
                    statsDetail.transformedMaxValue = ChartValueTransformer.TransformValue(statsDetail.maxValue, _reportId, _reportDetails, _attributes[_valueAttributeIndex], unit);
                    statsDetail.transformedMinValue = ChartValueTransformer.TransformValue(statsDetail.minValue, _reportId, _reportDetails, _attributes[_valueAttributeIndex], unit);
                }
                // A "select" aggregation shows a summary card, named after the report's persistent
                // model name when one is set.
                if(aggregationType == "select")
                {
                    labelType = BirdsEyeLabelType.Summary;
                    if (!_reportInfo.displayPersistentModelName.IsNullOrEmpty())
                        label = _reportInfo.displayPersistentModelName;
                    else
                        label = keyAttributeLabel;
                }
                else
                    label = keyAttributeLabel;
                // Value units come from the value attribute's display name. With "sum", "Total
                // Mailbox Count" becomes "Mailbox"; with "groupByCount", "Mailbox Count" becomes
                // "Mailbox count". With "select", both "Total" and " Count" are stripped, and
                // "groupBy" takes the unit from report configuration.
                if (aggregationType == "sum")
                    valueUnit = AttributesCache.GetAttributeDisplayName(_attributes[_valueAttributeIndex].attributeId, _reportId).Replace("Total", "").Replace(" Count", "").Trim();
                else if (aggregationType != "groupBy") // simple case
                {
                    valueUnit = AttributesCache.GetAttributeDisplayName(_attributes[_valueAttributeIndex].attributeId, _reportId).Replace(" Count", "").Trim();
                    if(aggregationType == "select")
                        valueUnit = valueUnit.Replace("Total", "").Trim();
                    else if(aggregationType=="groupByCount")
                    {
                        valueUnit += " count";
                    }
                }
                else
                    valueUnit = _GetValueUnitFromReportConfig();
            }
            // In every branch, the header value is the number of rows with a positive Value.
            statsDetail.value = chartData.Count(x => Convert.ToDouble(x["Value"]) > 0);
        }
    }

    /// <summary>
    /// Header data for a card: value, total, and whether a percentage chart is drawn;
    /// StatsDetail.GetHeaderConfig builds one.
    /// </summary>
    public class HeadrConfig
    {
        public HeadrConfig(){}
        public HeadrConfig(double totalValue_,object value_,bool isPercentageChartNeeded_)
        {
            totalValue=totalValue_;
            value=value_;
            isPercentageChartNeeded=isPercentageChartNeeded_;
        }
        public double totalValue{get;set;}
        public object value{get;set;}
        public bool isPercentageChartNeeded{get;set;}
    }
    /// <summary>
    /// Date card for keys whose display name contains "Last", reporting the most recent and oldest
    /// dates with positive values instead of the highest and lowest values.
    /// </summary>
    class LastActivityDateTypeCard : DateTypeCard, IBirdsEyeStats
    {
        public LastActivityDateTypeCard(GeneralChartDataModel chartDataModel, List<Configurations.Attributes.Attributes> attributes, Reporting.Configuration.ReportConfig reportInfo,Reporting.Configuration.ReportDetails reportDetails, Reporting.Configuration.ReportRule auditChartFilter)
        {
            _chartDataModel = chartDataModel;
            _attributes = attributes;
            _reportId = reportInfo.reportId;
            _reportInfo=reportInfo;
            _reportDetails= reportDetails;
            _auditChartFilter=auditChartFilter;
            _InitConfig();
        }

        public new bool IsCardTypeMatched()
        {
            // The name check is case-sensitive and applies only after the date-type match passes.
            return base.IsCardTypeMatched() && AttributesCache.GetAttributeDisplayName(_attributes[_keyAttributeIndex].attributeId, _reportId).Contains("Last");
        }
        public bool PrepareAndSetStats()
        {
            if (!IsCardTypeMatched())
                return false;
            _InitProps();
            var chartData = _GetChartData();
            var statsDetail = _GetStatsDetail(chartData);
            _UpdateStatsDetail(statsDetail, chartData);
            _SetStats(statsDetail, chartData);
            return true;
        }

        /// <summary>
        /// Marks the key column as last-activity based and uses RecentOld classification; "Last
        /// Logon Time" gives the label "Last Logon Days", or "Months" in month mode.
        /// </summary>
        protected new void _InitProps()
        {
            base._InitProps();
            _isDateKeyColumnLastActivityBased=true;
            classificationType = BirdsEyeClassificationType.RecentOld;
            var attributeName = AttributesCache.GetAttributeDisplayName(_attributes[_keyAttributeIndex].attributeId, _reportId)
            .Replace("Time", "").Replace("Date", "").Trim();
            label= attributeName + " " + ((_isMonthlyType == true) ? "Months" : "Days");
            valueUnit=attributeName;
        }

        /// <summary>
        /// Hides the base _GetStatsDetail, so PrepareAndSetStats here uses this date scan; "max"
        /// means the most recent date and "min" the oldest, each with its value.
        /// </summary>
        protected StatsDetail _GetStatsDetail(List<Dictionary<string, object>> chartData)
        {
            var statsDetail= new StatsDetail();
            DateTime recentMaxDate= DateTime.MinValue;
            DateTime recentMinDate= DateTime.MinValue;
            double recentMaxValue= 0;
            double recentMinValue = 0;
            foreach (var data in chartData)
            {
                DateTime key = Convert.ToDateTime(data["RawKey"]);
                double value = Convert.ToDouble(data["Value"]);
                // Rows with no date or with a non-positive Value add their Value to
                // sumOfnullLabel, so zero rows add nothing; the first valid row seeds both ends.
                if (key!=DateTime.MinValue && value>0)
                {
                    if(recentMaxDate!=DateTime.MinValue)
                    {
                        // Strict comparisons keep the first row seen for a repeated date. For
                        // example, rows (d1,5), (d3,2), (d2,7) with d1<d2<d3 give max 2 at d3 and
                        // min 5 at d1.
                        if (recentMaxDate<key)
                        {
                            recentMaxDate = key;
                            recentMaxValue=value;
                        }
                        if (recentMinDate > key)
                        {
                            recentMinDate = key;
                            recentMinValue = value;
                        }
                    }
                    else
                    {
                        recentMinDate = recentMaxDate = key;
                        recentMinValue = recentMaxValue = value;
                    }
                }
                else
                statsDetail.sumOfnullLabel += value;
            }
            // With only one distinct date, the recent and oldest dates are equal, so only the max
            // stat is filled and the min labels stay null.
            if (recentMaxDate!=DateTime.MinValue)
            {
                statsDetail.maxValue = recentMaxValue;
                statsDetail.maxValueLabels = new List<object>(){recentMaxDate};
                if(recentMaxDate>recentMinDate)
                {
                    statsDetail.minValue = recentMinValue;
                    statsDetail.minValueLabels =new List<object>(){recentMinDate};
                }
            }
            // Rounds to 2 decimals or converts to whole numbers, depending on _IsValueDouble.
            statsDetail.TranformValues(_IsValueDouble(),2);
            return statsDetail;
        }
    }

    /// <summary>
    /// Geo-map card that reports the countries with the highest and lowest positive values.
    /// </summary>
    class LocationTypeCard : GeneralTypeCard, IBirdsEyeStats
    {
        public LocationTypeCard(GeneralChartDataModel chartDataModel, List<Configurations.Attributes.Attributes> attributes, Reporting.Configuration.ReportConfig reportInfo,Reporting.Configuration.ReportDetails reportDetails, Reporting.Configuration.ReportRule auditChartFilter)
        {
            _chartDataModel = chartDataModel;
            _attributes = attributes;
            _reportId = reportInfo.reportId;
            _reportInfo=reportInfo;
            _reportDetails= reportDetails;
            _auditChartFilter= auditChartFilter;
            _InitConfig();
        }

        public new bool IsCardTypeMatched()
        {
            // Needs a non-date key, a GeoMap chart and exactly two chart attributes.
            return base.IsCardTypeMatched() && _chartDataModel.chartType==ChartType.GeoMap && _chartDataModel.attributes.Count==2;
        }
        public bool PrepareAndSetStats()
        {
            if (!IsCardTypeMatched())
                return false;
            _InitProps();
            var chartData = _GetChartData();
            var statsDetail = _GetStatsDetail(chartData);
            _UpdateStatsDetail(statsDetail, chartData);
            _SetStats(statsDetail, chartData);
            return true;
        }

        /// <summary>
        /// Reads the display name from "Country" and the raw value from "RawCountry"; each row must
        /// contain both keys, or the dictionary indexer throws.
        /// </summary>
        protected StatsDetail _GetStatsDetail(List<Dictionary<string, object>> chartData)
        {
            var statsDetail= new StatsDetail();
            var cardKeyName = "Country";
            foreach (var data in chartData)
            {
                double value = Convert.ToDouble(data["Value"]);
                var cardKeyValue = data[cardKeyName];
                var cardKeyValueStr = Convert.ToString(cardKeyValue);
                // Rows whose country is empty or "-" add their value to the null sum.
                if(!cardKeyValueStr.IsNullOrEmpty() && cardKeyValueStr!="-")
                {
                    if (value > 0)
                    {
                        // The StatsDetail constructor does not create maxValueLabels, so it stays
                        // null until the first positive row, and this null check marks that
                        // seeding row.
                        if (statsDetail.maxValueLabels == null)
                        {
                            statsDetail.minValue= value;
                            statsDetail.minValueLabels = new List<object>(){cardKeyValue};
                            statsDetail.maxValue= value;
                            statsDetail.maxValueLabels = new List<object>(){cardKeyValue};
                            statsDetail.rawMinValueLabels = new List<object>(){data["RawCountry"]};
                            statsDetail.rawMaxValueLabels = new List<object>(){data["RawCountry"]};
                        }
                        else
                        {
                            // A tie appends the country to the existing list, and a strictly
                            // better value replaces the list. For example, A=4, B=4, C=9 gives min
                            // 4 with [A, B] and max 9 with [C]; a single positive row is both min
                            // and max.
                            if (value <= statsDetail.minValue)
                            {
                                if(value < statsDetail.minValue)
                                {
                                    statsDetail.minValue = value;
                                    statsDetail.minValueLabels = new List<object>(){cardKeyValue};
                                    statsDetail.rawMinValueLabels = new List<object>(){data["RawCountry"]};
                                }   
                                else
                                {
                                    statsDetail.minValueLabels.Add(cardKeyValue);
                                    statsDetail.rawMinValueLabels.Add(data["RawCountry"]);
                                }
                            }
                            if (value >= statsDetail.maxValue)
                            {
                                if(value > statsDetail.maxValue)
                                {
                                    statsDetail.maxValue = value;
                                    statsDetail.maxValueLabels = new List<object>(){cardKeyValue};
                                    statsDetail.rawMaxValueLabels = new List<object>(){data["RawCountry"]};
                                }
                                else
                                {
                                    statsDetail.maxValueLabels.Add(cardKeyValue);
                                    statsDetail.rawMaxValueLabels.Add(data["RawCountry"]);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Countries with a zero or negative value go into zeroValueLabels instead
                        // of the min stat.
                        statsDetail.zeroValueLabels.Add(cardKeyValue);
                    }
                }
                else
                    statsDetail.sumOfnullLabel += value;
            }
            statsDetail.TranformValues(_IsValueDouble(),2);
            return statsDetail;
        }
    }

    /// <summary>
    /// Card for non-date, non-boolean keys, using GeneralTypeCard's setup and labelling with the
    /// base statistics scan.
    /// </summary>
    class SimpleTypeCard : GeneralTypeCard, IBirdsEyeStats
    {
        public SimpleTypeCard(GeneralChartDataModel chartDataModel, List<Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes> attributes, Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportConfig reportInfo,Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportDetails reportDetails, Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportRule auditChartFilter)
        {
            _chartDataModel = chartDataModel;
            _attributes = attributes;
            _reportId = reportInfo.reportId;
            _reportInfo=reportInfo;
            _reportDetails= reportDetails;
            _auditChartFilter=auditChartFilter;
            _InitConfig();
        }

        public new bool IsCardTypeMatched()
        {
            // dataType is compared to "bool" exactly.
            return base.IsCardTypeMatched() && _attributes[_keyAttributeIndex].dataType != "bool";
        }
        public bool PrepareAndSetStats()
        {
            if (!IsCardTypeMatched())
                return false;
            _InitProps();
            var chartData = _GetChartData();
            var statsDetail = _GetStatsDetail(chartData);
            _UpdateStatsDetail(statsDetail, chartData);
            _SetStats(statsDetail, chartData);
            return true;
        }
    }

    /// <summary>
    /// Carries a card's computed stats. The min and max label lists start null while
    /// zeroValueLabels starts empty, and the presence checks treat null and empty alike.
    /// </summary>
    public class StatsDetail
    {
        public  List<object> minValueLabels{get;set;}
        public  List<object> maxValueLabels{get;set;}
        public  List<object> rawMinValueLabels{get;set;}
        public  List<object> rawMaxValueLabels{get;set;}
        public  List<object> zeroValueLabels{get;set;}
        public  double minValue{get;set;}
        public  double maxValue{get;set;}
        public double sumOfnullLabel{get;set;}
        public object transformedMinValue{get;set;}
        public object transformedMaxValue{get;set;}
        public object transformedNullValue{get;set;}
        public double totalValue{get;set;}
        public object value{get;set;}
        public bool isPercentageChartNeeded{get;set;}
        public object nullFilterRawValue{get;set;}

        public object nullFilterDisplayLabel{get;set;}

        public StatsDetail()
        {
            // A dash is the default raw value and display label for the no-key filter.
            nullFilterRawValue = "-";
            nullFilterDisplayLabel = "-";
            zeroValueLabels = new List<object>();
        }

        /// <summary>
        /// Math.Round and Convert.ToInt64 both round halves to the nearest even value, so on the
        /// integer path 2.5 becomes 2 and 3.5 becomes 4. Both paths also fill transformedNullValue
        /// from sumOfnullLabel.
        /// </summary>
        public void TranformValues(bool toDouble=true,int precision=2)
        {
            if(toDouble)
            {
                transformedMaxValue=Math.Round(maxValue,precision);
                transformedMinValue=Math.Round(minValue,precision);
                transformedNullValue=Math.Round(sumOfnullLabel,precision);
            }
            else
            {
                transformedMaxValue=Convert.ToInt64(maxValue);
                transformedMinValue=Convert.ToInt64(minValue);
                transformedNullValue=Convert.ToInt64(sumOfnullLabel);
            }
        }

        /// <summary>
        /// Creates a new HeadrConfig from the current totalValue, value and
        /// isPercentageChartNeeded.
        /// </summary>
        public HeadrConfig GetHeaderConfig()
        {
            return new HeadrConfig(totalValue,value,isPercentageChartNeeded);
        }

        public bool IsMaxStatPresent()
        {
            return IsStatLabelsPresent(maxValueLabels);
        }

        public bool IsMinStatPresent()
        {
            return IsStatLabelsPresent(minValueLabels);
        }

        public bool IsZeroStatPresent()
        {
            return IsStatLabelsPresent(zeroValueLabels);
        }

        /// <summary>
        /// Only a positive sum counts, so no-key rows whose values total zero produce no null stat.
        /// </summary>
        public bool IsNullStatPresent()
        {
            return sumOfnullLabel>0;
        }

        private bool IsStatLabelsPresent(List<object> statLabels)
        {
            if (statLabels != null && statLabels.Count>0)
                return true;
            return false;
        }
    }
}
