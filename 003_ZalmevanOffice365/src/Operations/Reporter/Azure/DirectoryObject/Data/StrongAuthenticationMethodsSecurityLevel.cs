/*
 * Security levels are Robust 1, Moderate 2 and Vulnerable 3; 0 is unnamed.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    public enum StrongAuthenticationMethodsSecurityLevel
    {
        Robust=1,
        Moderate,
        Vulnerable
    }
}
