using System;

namespace Zalmevan.Office365.Exchange.Data
{
    /// <summary>
    /// Bits of Mailbox.ForwardingSet: the mailbox forwards inside the organisation, outside it, or
    /// both. ForwardingTypeExt shares the field, so the two use different bits.
    /// </summary>
    [Flags]
    public enum ForwardingType
    {
        Internal = 1,
        External = 2
    }

    /// <summary>
    /// Bits of Mailbox.ForwardingSet next to ForwardingType: Owner marks forwarding to an outside
    /// address set on the mailbox itself, Other any other forwarding.
    /// </summary>
    [Flags]
    public enum ForwardingTypeExt
    {
        Owner = 4,
        Other = 8
    }
}
