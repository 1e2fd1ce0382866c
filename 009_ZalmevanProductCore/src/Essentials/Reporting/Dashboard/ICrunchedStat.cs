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

        /// <summary>
        /// True when the other stat is of the same type and holds the same data; the time of the
        /// last sync update is left out of the comparison.
        /// </summary>
        bool IsEqual(ICrunchedStat other)
        {
            if (other == null || other.GetType() != GetType())
                return false;
            var mine = Newtonsoft.Json.Linq.JObject.FromObject(this);
            var theirs = Newtonsoft.Json.Linq.JObject.FromObject(other);
            mine.Remove(nameof(syncDataUpdateTime));
            theirs.Remove(nameof(syncDataUpdateTime));
            return Newtonsoft.Json.Linq.JToken.DeepEquals(mine, theirs);
        }
    }
}
