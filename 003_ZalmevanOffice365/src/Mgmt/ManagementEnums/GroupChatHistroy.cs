/*
 * Implicit values 0 to 3; None is the default.
 */
namespace Zalmevan.Office365.Mgmt.ManagementEnums
{
    public enum GroupChatHistroy
    {
        None,
        ExcludeHistory,
        IncludeNDaysHistory,
        IncludeAllHistory
    }
}
