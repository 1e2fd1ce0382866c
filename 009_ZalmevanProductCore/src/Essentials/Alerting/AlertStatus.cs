namespace Zalmevan.ProductCore.Essentials.Alerting
{
    /// <summary>
    /// Current state of an alert.
    /// </summary>
    public enum AlertStatus
    {
        /// <summary>
        /// Open is 0, which makes it the default.
        /// </summary>
        Open,
        Investigating,
        Close
    }
}
