/*
 * Bit flags without a zero member; all three ORed together give 7.
 */
using System;

namespace Zalmevan.Office365.Exchange.Data
{
    [Flags]
    public enum MailboxForwardingVia
    {
        ForwardingAddress = 1,
        ForwardingSMTPAddress = 2,
        InboxRuleForwarding = 4
    }
}
