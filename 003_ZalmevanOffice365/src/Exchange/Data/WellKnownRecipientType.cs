/*
 * Bit flags; AllRecipients = -1 sets every bit, so HasFlag returns true for each member.
 */
using System;

namespace Zalmevan.Office365.Exchange.Data
{
    [Flags]
    public enum WellKnownRecipientType
    {
        None = 0,
        MailboxUsers = 1,
        Resources = 2,
        MailContacts = 4,
        MailGroups = 8,
        MailUsers = 16,
        AllRecipients = -1
    }
}
