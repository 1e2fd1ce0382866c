/*
 * Teal = 1 through Red = 7; the default 0 is unnamed.
 */
namespace Zalmevan.Office365.Mgmt.ManagementEnums
{
    public enum GroupThemeList
    {
        Teal = 1,
        Purple,
        Green,
        Blue,
        Pink,
        Orange,
        Red
    }
}
