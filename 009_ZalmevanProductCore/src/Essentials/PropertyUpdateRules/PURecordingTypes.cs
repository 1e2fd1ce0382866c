namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    /// <summary>
    /// Values count up from zero and are not bit flags, even though they are written in hex.
    /// </summary>
    public enum PURecordingTypes
    {
        Aggregation = 0x0000,

        Trend = 0x0001,

        Publish = 0x0002,

        History = 0x0003,

        ChangeTrack = 0x0004,

        UniqueAggregation = 0x0005,

        //For Audit Purpose
        AdvanceDroidAudit = 0x0006,
        AggregateStats = 7,
        Realtime = 8,
        Summary = 9,
        UniqueCount = 10,
        ALERT_INCIDENT_RECORDING = 11,
        GROUPING_RECORDING = 12,
        OFFICE_TREND_RECORDING = 13,
        PersistentModelUpdate = 14,
        TREND_RECORDING = 15,
        period_cumulative_pu_records = 16,
    }
}
