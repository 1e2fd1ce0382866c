/*
 * Bit flags without a zero member; all four clients together give 15.
 */
using System;

namespace Zalmevan.Office365.Exchange.Data
{
    [Flags]
    public enum MobileClientType
    {
        EAS = 1,
        MOWA = 2,
        Outlook = 4,
        REST = 8
    }
}
