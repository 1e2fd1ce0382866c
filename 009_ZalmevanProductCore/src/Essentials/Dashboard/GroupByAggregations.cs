namespace Zalmevan.ProductCore.Essentials.Dashboard
{
    /// <summary>
    /// Grouping keys; the time-based ones share the groupBy prefix followed by a colon and the
    /// unit.
    /// </summary>
    public static class GroupByAggregations
    {
        public const string GroupBy = "groupBy";

        public const string GroupByHour = "groupBy:hour";

        public const string GroupByHourly = "groupBy:hourly";

        public const string GroupByMinute = "groupBy:minute";

        public const string GroupByMonthly = "groupBy:monthly";
    }
}
