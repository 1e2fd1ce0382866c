/*
 * Implicit values 0 to 4; None is the default.
 */
namespace Zalmevan.Office365.Mgmt.ManagementEnums
{
    public enum ScopeType
    {
        None = 0,
        Anonymous,
        Organization,
        Users,
        ExistingAccess
       
    }
}
