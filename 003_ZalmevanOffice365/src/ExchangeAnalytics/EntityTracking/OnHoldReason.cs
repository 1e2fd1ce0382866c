/*
 * Implicitly numbered 0 to 4, so None is the default value.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.EntityTracking
{
    public enum OnHoldReason
    {
        None,
        TrialExpiry,
        LicenseExpiry,
        LicenseUnavailable,
        CreateOrModifyAfterExpiry,
    }
}
