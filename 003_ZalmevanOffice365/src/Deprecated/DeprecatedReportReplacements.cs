/*
 * Replacement outcome for a deprecated report, on the powers of two 1, 2 and 4.
 */
namespace Zalmevan.Office365.Deprecated
{
    public enum DeprecatedReportReplacements
    {
        Replaced = 1,
        NotReplaced_noEquivalentReport = 2,
        NotReplaced_hasFilter =4
    }
}
