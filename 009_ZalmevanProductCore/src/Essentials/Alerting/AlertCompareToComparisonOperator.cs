namespace Zalmevan.ProductCore.Essentials.Alerting
{
    /// <summary>
    /// Comparision operator for the AlertCompare type.
    /// </summary>
    public enum AlertCompareToComparisonOperator
    {
        /// <summary>
        /// Unset.
        /// </summary>
        None,
        /// <summary>
        /// Creates alert when the value increased from the provided factor.
        /// </summary>
        IncreasedFrom,
        /// <summary>
        /// Creates alert when the value decreased from the provided factor.
        /// </summary>
        DecreasedFrom,
        comparedTo,
        increased,
    }
}
