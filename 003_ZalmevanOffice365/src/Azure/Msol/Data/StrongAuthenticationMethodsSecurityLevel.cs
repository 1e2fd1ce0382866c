/*
 * Three-level security rating numbered from 1; the default 0 has no member.
 */
namespace Zalmevan.Office365.Azure.Msol.Data
{
    public enum StrongAuthenticationMethodsSecurityLevel
    {
        Robust = 1,
        Moderate = 2,
        Vulnerable = 3
    }
}
