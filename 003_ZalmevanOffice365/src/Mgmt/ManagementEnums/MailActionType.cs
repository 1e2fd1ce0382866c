/*
 * Implicit values 0 to 3; New is the default.
 */
namespace Zalmevan.Office365.Mgmt.ManagementEnums
{
    public enum MailActionType
    {
        New,
        Reply,
        ReplyAll,
        Forward
    }
}
