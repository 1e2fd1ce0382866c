using System;

namespace Zalmevan.ProductCore.Essentials.Reporting.Dashboard
{
    /// <summary>
    /// A crunched (pre-aggregated) dashboard stat row, kept per scope type, scope id and profile in
    /// DashboardStatsCache; CrunchedStat is the base implementation.
    /// </summary>
    public interface ICrunchedStat
    {
        int scopeType { get; set; }
        int scopeId { get; set; }
        string scopeName { get; set; }
        long profileId { get; set; }
        long filterId { get; set; }
        DateTime syncDataUpdateTime { get; set; }

        void Persist();
        void Persist(bool transform, bool isUpdating = false);
        Object GetSubId();
    }
}
