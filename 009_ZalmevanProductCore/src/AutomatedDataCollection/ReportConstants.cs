namespace Zalmevan.ProductCore.AutomatedDataCollection
{
    public static class ReportConstants
    {
        /// <summary>
        /// Values of a report rule's condition that combine other rules rather than compare a value.
        /// </summary>
        public enum LogicalCondition
        {
            /// <summary>
            /// A scope whose filter is an advanced filter (a tree of rules) rather than a single rule.
            /// </summary>
            AdvancedFilter = 11
        }
    }
}
