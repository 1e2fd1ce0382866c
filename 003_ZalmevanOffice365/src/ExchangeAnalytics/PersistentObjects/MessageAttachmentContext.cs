/*
 * Four bit flags from 1 to 8; Inline | InLine_Embeded gives 10.
 */
using System;
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    [Flags]
    public enum MessageAttachmentContext
    {
        Independent = 1,
        Inline = 2,
        File_As_Link_or_Copy = 4,
        InLine_Embeded = 8,
    }
}
