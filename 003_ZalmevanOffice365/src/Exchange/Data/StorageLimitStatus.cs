/*
 * Bit flags where Undefined = 0 means no bit is set; BelowLimit starts at 1.
 */
using System;

namespace Zalmevan.Office365.Exchange.Data
{
    [Flags]
    public enum StorageLimitStatus
    {
        Undefined = 0,
        BelowLimit = 1,
        IssueWarning = 2,
        ProhibitSend = 4,
        NoChecking = 8,
        MailboxDisabled = 16
    }
}
