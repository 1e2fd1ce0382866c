namespace Zalmevan.ProductCore.Essentials.Alerting
{
    /// <summary>
    /// Supported comparison operators for the Threshold alert type.
    /// </summary>
    public enum AlertSettingsComparisonOperator
    {
        /// <summary>
        /// Unset.
        /// </summary>
        None,
        /// <summary>
        /// Indicates that the alert should be created when the specified threshold is greater than the threshold. In the UI, this is denoted by the ">" operator.
        /// </summary>
        GreaterThan,
        /// <summary>
        /// Indicates that the alert should be created when the specified threshold is less than the threshold. In the UI, this is denoted by the "<" operator.
        /// </summary>
        LessThan,
        EqualTo,
    }
}
