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
    /// Aggregations a chart attribute is computed with (ChartAttribute.aggregationType holds the name).
    /// </summary>
    public enum AttributeAggregation
    {
        select,
        count,
        avg,
        groupBy,
        groupByCount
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
