/*
 * Bit flags combined with bitwise OR; value 1 has no member, so Internal = 2 is the lowest bit,
 * and External | ExternalSMTPForwarding gives 20.
 */
using System;

namespace Zalmevan.Office365.Exchange.Data
{
    [Flags]
    public enum MailboxForwardingConfiguration
    {
        None = 0,
        Internal = 2,
        External = 4,
        InternalSMTPForwarding = 8,
        ExternalSMTPForwarding = 16,
        InternalForwardingFilter = 32,
        ExternalForwardingFilter = 64,
        InternalForwardAsAttachmentFilter = 128,
        ExternalForwardAsAttachmentFilter = 256,
        InternalMessageRedirection = 512,
        ExternalMessageRedirection = 1024
    }
}
