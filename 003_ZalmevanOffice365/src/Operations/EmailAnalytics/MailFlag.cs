/*
 * Mail direction bits combine by OR; isNone 0 means no bit is set.
 */
using System;

namespace Zalmevan.Office365.Operations.EmailAnalytics
{
    [Flags]
    public enum MailFlag
    {
        isNone = 0,
        isSent = 1,
        isReceived = 2,
        isExternalSent = 4,
        isExternalReceived = 8,
        isInternalSent = 0x10,
        isInternalReceived = 0x20,
        /// <summary>
        /// This is its own bit 64, distinct from isSent OR isReceived, which gives 3.
        /// </summary>
        isSelf = 0x40    // isSent && isReceived
    }
}
