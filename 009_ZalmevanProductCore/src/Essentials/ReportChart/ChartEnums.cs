namespace Zalmevan.ProductCore.Essentials.ReportChart
{
    /// <summary>
    /// Chart kinds that the report charts are drawn as.
    /// </summary>
    public enum ChartType
    {
        DonutChart,
        PieStat,
        DonutWithStackedBar,
        DroidBarChart,
        CalenderHeatMap,
        CategoryHeatMap,
        GeoMap
    }

    /// <summary>
    /// Sort order of a chart or data view attribute; None and NA both leave it unsorted.
    /// </summary>
    public enum SortOrder
    {
        None,
        Asc,
        Desc,
        NA = None
    }

    /// <summary>
    /// Aggregations a chart attribute is computed with; ChartAttribute.aggregationType holds the name,
    /// so callers compare and pass these as strings.
    /// </summary>
    public static class AttributeAggregation
    {
        public const string select = "select";
        public const string count = "count";
        public const string avg = "avg";
        public const string groupBy = "groupBy";
        public const string groupByCount = "groupByCount";
    }

    /// <summary>
    /// Input types of an attribute (Attributes.inputType) that the charts look for.
    /// </summary>
    public static class AttributeInputType
    {
        public const string psenums = "ps-enums";
    }

    /// <summary>
    /// Levels of a geo map chart, from the widest; a level's parent is the one before it.
    /// </summary>
    public enum MapLevel
    {
        Country,
        State,
        City
    }
}

namespace Zalmevan.ProductCore.Essentials.ReportChart.Util
{
    /// <summary>
    /// Why fewer default charts were prepared for a report.
    /// </summary>
    public enum DefaultChartsLimitedReason
    {
        NotLimited,
        MoreCharts,
        Performance
    }
}
