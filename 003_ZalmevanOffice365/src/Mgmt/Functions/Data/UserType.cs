/*
 * Member = 1, Guest = 2; the default 0 is unnamed.
 */
namespace Zalmevan.Office365.Mgmt.Functions.Data
{
    public enum UserType
    {
        Member = 1,
        Guest
    }
}
