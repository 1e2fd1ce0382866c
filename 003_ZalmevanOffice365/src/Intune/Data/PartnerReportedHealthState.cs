/*
 * Explicit values 0 to 9; unknown = 0 is the default and misconfigured = 9 the highest.
 */
namespace Zalmevan.Office365.Intune.Data
{
    public enum PartnerReportedHealthState
    {
        unknown = 0,
        activated = 1,
        deactivated = 2,
        secured = 3,
        lowSeverity = 4,
        mediumSeverity = 5,
        highSeverity = 6,
        unresponsive = 7,
        compromised = 8,
        misconfigured = 9
    }
}
