namespace Zalmevan.ProductCore.Essentials.ReportChart
{
    /// <summary>
    /// The kind of chart drawn for a report.
    /// </summary>
    public enum ChartType
    {
        PieStat,
        DonutChart,
        DonutWithStackedBar,
        DroidBarChart,
        GeoMap,
        CategoryHeatMap,
        CalenderHeatMap
    }
}
