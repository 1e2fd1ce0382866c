/*
 * Implicitly numbered from MsTeamsMeeting = 1 to Indeterminate = 15; the default 0 has no name and
 * is not Indeterminate.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum LinkCategory
    {
        MsTeamsMeeting = 1,
        MsSharePoint,
        MsForms,
        MsTodo,
        MsTasks,
        MsVivaInsights,
        MSPowerBi,
        MsSway,
        MsYammer,
        MsLearning,
        MsPowerapps,
        MsLoop,
        MsPowerAutomate,
        SocialMediaLinks,
        Indeterminate
    }
}
