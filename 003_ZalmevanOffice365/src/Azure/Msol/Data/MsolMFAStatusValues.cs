/*
 * MFA status 0-2, with three separate unknown markers numbered 100, 101 and 102.
 */
namespace Zalmevan.Office365.Azure.Msol.Data
{ 
    public enum MsolMFAStatusValues
    {
        Disabled = 0,
        Enabled = 1,
        Enforced = 2,
        Unknown = 100,
        UNKNOWN = 101,
        UNKNOWN_FUTURE_VALUE = 102,
    }
}
