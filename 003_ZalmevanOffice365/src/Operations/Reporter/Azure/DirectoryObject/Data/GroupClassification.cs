/*
 * Group classes: unKnown 0 is the default, then M365 through Distribution.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    public enum GroupClassification
    {
        unKnown,
        M365,
        Security,
        MailEnabledSecurity,
        Distribution
    }
}
