/*
 * Explicit values 0 to 6; unknown = 0 is the default.
 */
namespace Zalmevan.Office365.Intune.Data
{
    public enum ComplianceState
    {
        unknown = 0,
        compliant = 1,
        noncompliant = 2,
        conflict = 3,
        error = 4,
        inGracePeriod = 5,
        configManager = 6
    }
}
