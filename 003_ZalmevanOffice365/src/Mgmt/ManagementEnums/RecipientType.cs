/*
 * To = 0 is the default, then Cc = 1 and Bcc = 2.
 */
namespace Zalmevan.Office365.Mgmt.ManagementEnums
{
    public enum RecipientType
    {
        To = 0,
        Cc,
        Bcc
    }
}
