using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;

namespace Zalmevan.Office365.ExchangeAnalytics.StatsCollection
{
    /// <summary>
    /// The DIR values of X-Forefront-Antispam-Report (stored in header_dir) under the names ComputeFolderStat uses; none is a header without a DIR value.
    /// </summary>
    public enum Direction
    {
        none = 0,
        Inbound = DIR.INB
    }
}
