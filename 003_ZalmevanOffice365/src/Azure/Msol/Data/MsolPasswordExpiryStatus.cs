/*
 * Password expiry answer: Yes 1, No 0, or NeverExpires as -1.
 */
namespace Zalmevan.Office365.Azure.Msol.Data
{
    public enum MsolPasswordExpiryStatus
    {
        NeverExpires = -1,
        No = 0,
        Yes = 1
    }
}
