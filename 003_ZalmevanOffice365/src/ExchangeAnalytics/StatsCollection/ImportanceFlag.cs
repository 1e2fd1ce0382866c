using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;

namespace Zalmevan.Office365.ExchangeAnalytics.StatsCollection
{
    /// <summary>
    /// The importance codes (stored in importanceFlag) under the names ComputeFolderStat uses; each member is the Importance value of that name, so both read the same stored numbers.
    /// </summary>
    public enum ImportanceFlag
    {
        Low = Importance.low,
        Normal = Importance.normal,
        High = Importance.high
    }
}
