/*
 * Always = 2 does not contain the Internal bit, so HasFlag(Internal) is false for Always.
 */
using System;

namespace Zalmevan.Office365.Exchange.Data
{
    [Flags]
    public enum TransportModerationNotificationFlags
    {
        Never = 0,
        Internal = 1,
        Always = 2
    }
}
