/*
 * Implicitly numbered 0 to 4; Active = 0 is the default.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.EntityTracking
{
    public enum Status
    {
        Active,
        Paused,
        OnHoldActive,
        OnHoldPaused,
        OnProgress,
    }
}
