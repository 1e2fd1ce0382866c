using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.ReportChart.BirdsEye
{
    /// <summary>
    /// An overview card of a chart: GeneralChartDataModel tries each card type in turn and keeps the
    /// first one whose PrepareAndSetStats applies.
    /// </summary>
    public interface IBirdsEyeStats
    {
        Dictionary<string, Dictionary<string, object>> details { get; set; }

        bool PrepareAndSetStats();
    }

    /// <summary>
    /// How a card classifies the groups of the chart data.
    /// </summary>
    public enum BirdsEyeClassificationType
    {
        MaxMin,
        HighLow,
        HighestLowest,
        RecentOld
    }

    /// <summary>
    /// How the client labels a card.
    /// </summary>
    public enum BirdsEyeLabelType
    {
        General,
        Summary,
        Date,
        DateMemoryValue
    }
}
