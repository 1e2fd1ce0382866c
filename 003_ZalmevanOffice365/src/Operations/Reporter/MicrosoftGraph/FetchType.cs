using static Microsoft.Graph.CoreConstants;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph
{
    public enum FetchType
    {
        Unknown,
        Daily,
        Latest,
        /// <summary>
        /// AppendLatest uses the latest stored period as the starting date of the next fetch.
        /// </summary>
        AppendLatest, //uses latest period as filter_fromDate
        Aggregate, //uses microsoft graphs dateRange as period
        Top   //uses the TOP keword in query to fetch records
    }
}
