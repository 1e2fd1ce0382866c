/*
 * Not flags; the values 1, 4, 16 and 32 equal the matching RecipientTypeDetails bits.
 */
namespace Zalmevan.Office365.Mgmt.Functions.Data
{
    public enum MailboxResource: long
    {
        Regular = 1,
        Shared = 4,
        Room = 16,
        Equipment = 32
    }
}
