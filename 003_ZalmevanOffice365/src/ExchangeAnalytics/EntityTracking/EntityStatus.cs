namespace Zalmevan.Office365.ExchangeAnalytics.EntityTracking
{
    /// <summary>
    /// The state of a tracked entity, stored as an int in EntityTracking.status. Starts at 1, so a
    /// default 0 matches no state; each hold state keeps the state it goes back to.
    /// </summary>
    public enum EntityStatus
    {
        ACTIVE = 1,
        INACTIVE,
        HOLD_ACTIVE,
        HOLD_INACTIVE
    }
}
