namespace Zalmevan.ProductCore.Essentials.Alerting
{
    /// <summary>
    /// Available Alert severity, ordered from most severe to least severe.
    /// </summary>
    public enum AlertSeverity
    {
        /// <summary>
        /// Severe.
        /// </summary>
        Severe = 10,

        /// <summary>
        /// High.
        /// </summary>
        High = 20,

        /// <summary>
        /// Medium.
        /// </summary>
        Medium = 30,

        /// <summary>
        /// Low.
        /// </summary>
        Low = 40,

        /// <summary>
        /// Info.
        /// </summary>
        Info = 50
    }
}
