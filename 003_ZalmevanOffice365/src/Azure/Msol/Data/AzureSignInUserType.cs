/*
 * Sign-in user kind; Unknown is first, so it is the default value 0.
 */
namespace Zalmevan.Office365.Azure.Msol.Data
{
    public enum AzureSignInUserType
    {
        Unknown,
        Member,
        Guest
    }
}
