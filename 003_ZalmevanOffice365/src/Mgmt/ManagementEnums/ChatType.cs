/*
 * Implicit values 0 to 2; None is the default.
 */
namespace Zalmevan.Office365.Mgmt.ManagementEnums
{
    public enum ChatType
    {
        None,
        OneOnOne,
        Group
    }
}
