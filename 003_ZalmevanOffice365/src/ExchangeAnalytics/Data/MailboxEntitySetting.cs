/*
 * Five bit flags with no zero member; all of them enabled together give 31.
 */
using System;

namespace Zalmevan.Office365.ExchangeAnalytics.Data
{
    [Flags]
    public enum MailboxEntitySetting
    {
        TrackFolderActivity = 1,
        TrackEmailActivity = 2,
        CollectEmailBody = 4,
        ProcessOutgoingLinks = 8,
        ProcessIncomingLinks = 16
    }
}
