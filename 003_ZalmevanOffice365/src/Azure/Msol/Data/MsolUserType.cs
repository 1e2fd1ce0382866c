/*
 * Directory user kinds numbered 0-3, with Other as the default 0.
 */
namespace Zalmevan.Office365.Azure.Msol.Data
{
    public enum MsolUserType
    {
        Other = 0,
        Member = 1,
        Guest = 2,
        Viral = 3
    }
}
