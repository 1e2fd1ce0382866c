/*
 * Flags SA = 1 and SL = 2; both together give 3.
 */
using System;

namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    [Flags]

    public enum MessageATP
    {
        SA = 1,
        SL = 2,
    }
}
