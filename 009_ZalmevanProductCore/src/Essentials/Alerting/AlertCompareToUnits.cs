namespace Zalmevan.ProductCore.Essentials.Alerting
{
    /// <summary>
    /// Units to represent the comparison value.
    /// </summary>
    public enum AlertCompareToUnits
    {
        /// <summary>
        /// Unset.
        /// </summary>
        None,
        /// <summary>
        /// Number of events.
        /// </summary>
        Events,
        /// <summary>
        /// Percentage.
        /// </summary>
        Percentage,
        percent,
        specificValue,
    }
}
