namespace Zalmevan.ProductCore.Essentials.Alerting
{
    /// <summary>
    /// Supported alert settings types.
    /// </summary>
    public enum AlertSettingsType
    {
        /// <summary>
        /// Alert whenever a new tracked event is detected in the product (e.g. when pre-defined audit events occurred).
        /// </summary>
        NewEvents,
        /// <summary>
        /// <para>Alert based on a database query or a minimum number of events which match some criteria occurring within a time window.</para>
        /// <para>For example, generating an alert when at least X number of events closed  in a given time span.</para>
        /// </summary>
        Threshold,
        /// <summary>
        /// <para>Comparing one time period to a previous one. This is typically used to detect anomalies.</para>
        /// <para>For example, triggering an alert when the Y closed events in given time span are greater than X events closed in another time span.</para>
        /// </summary>
        Compare,
        /// <summary>
        /// Notification type.
        /// </summary>
        Notification,
        Default,
        Simple,
        FetchedData,
        Licensing,
    }
}
