/*
 * Include/exclude policy markers; None is -1, the other four occupy int.MaxValue-3 through
 * int.MaxValue.
 */
namespace Zalmevan.Office365.Azure.Msol.Data
{
    public enum AccessPoliciesIncludeExcludeConditions
    {
        None = -1,
        Include = int.MaxValue - 3,
        Exclude = int.MaxValue - 2,
        AllTrusted = int.MaxValue - 1,
        All = int.MaxValue 
    }
}
