/*
 * Eight single-bit rights combined with OR; all of them set gives 255, and no member names 0, the
 * default value.
 */
using System;

namespace Zalmevan.Office365.Exchange.Data
{
    [Flags]
    public enum MailboxRights
    {
        DeleteItem = 1,
        ReadPermission = 2,
        ChangePermission = 4,
        ChangeOwner = 8,
        FullAccess = 16,
        ExternalAccount = 32,
        SendAs = 64,
        SendOnBehalf = 128
    }
}
