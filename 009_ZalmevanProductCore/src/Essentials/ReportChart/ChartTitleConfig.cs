namespace Zalmevan.ProductCore.Essentials.ReportChart
{
    /// <summary>
    /// Holds the pieces of a generated title; the short title drops the key name for "Top n"
    /// charts.
    /// </summary>
    public class ChartTitleConfig
    {
        // This is the main title of the chart, contains each value based on their separate configuration
        public string chartTitle { get; set; }

        // This is the shortend version of the chart title
        public string chartShortTitle { get; set; }

        // This part could be used if the key and value part is not to be mixed with each other
        public string keyBasedTitle { get; set; }
        public string valueBasedTitle { get; set; }

        public ChartTitleConfig(string chartTitle, string chartShortTitle, string keyBasedTitle, string valueBasedTitle)
        {
            this.chartTitle = chartTitle;
            this.chartShortTitle = chartShortTitle;
            this.keyBasedTitle = keyBasedTitle;
            this.valueBasedTitle = valueBasedTitle;
        }
    }
}
