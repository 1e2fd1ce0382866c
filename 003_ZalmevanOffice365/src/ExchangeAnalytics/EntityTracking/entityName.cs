/*
 * Implicitly numbered 0 to 2; ExchangeMailbox is the default.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.EntityTracking
{
    public enum entityName
    {
        ExchangeMailbox,
        SharepointSite,
        MicrosoftTeams
    }
}
