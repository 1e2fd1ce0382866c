/*
 * Bit flags where the unnumbered None is 0; FirstReply | ReplySent gives 17.
 */
using System;

namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    [Flags]
    public enum ReplyEmailType
    {
        None,
        ReplySent = 1,
        ReplyReceived = 2,
        ExternalReply = 4,
        InternalReply = 8,
        FirstReply = 16,
        FastestReply = 32,
        slowestReply = 64
    }
}
