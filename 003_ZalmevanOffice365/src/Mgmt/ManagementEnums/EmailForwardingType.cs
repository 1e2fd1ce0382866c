/*
 * Implicit values 0 to 2, so None is the default.
 */
namespace Zalmevan.Office365.Mgmt.ManagementEnums
{
    public enum EmailForwardingType
    {
        None,
        Internal,
        External
    }
}
