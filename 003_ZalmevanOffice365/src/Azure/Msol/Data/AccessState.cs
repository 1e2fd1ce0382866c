/*
 * Granted or blocked state; Blocked is implicitly 2, and no member equals 0.
 */
namespace Zalmevan.Office365.Azure.Msol.Data
{
    public enum AccessState
    {
        Granted = 1,
        Blocked
    }
}
