namespace Zalmevan.ProductCore.Essentials.Dashboard
{
    /// <summary>
    /// contains the value aggregation method names
    /// </summary>
    public static class ValueAggregations
    {
        /// <summary>
        /// Names are lower case strings, so lookups must match them exactly.
        /// </summary>
        public const string Count = "count";

        public const string GroupByCount = "groupByCount";

        public const string Min = "min";

        public const string Max = "max";

        public const string Avg = "avg";

        public const string Sum = "sum";

        public const string First = "first";

        public const string Last = "last";
    }
}
