/*
 * Bit flags combined with OR; values 16 and 128 have no member, so Self = 32 follows
 * ReceivedExternally = 8, and SentExternally | Reply gives 4098.
 */
using System;

namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    [Flags]
    public enum EmailType
    {
        SentInternally = 1,
        SentExternally = 2,
        ReceivedInternally = 4,
        ReceivedExternally = 8,
        Self= 32,
        Rss = 64,
        AutoResponse = 256,
        ZAP = 512,
        ReportSubmissions = 1024,
        Subscribed = 2048,
        Reply = 4096,
        followOn = 8192,
        FollowOnMails = 16384,
        IsReply = 32768,
    }
}
