/*
 * Flags 1, 2 and 4; unlike the management AttachmentType, file is 1, not 0.
 */
using System;

namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    [Flags]

    public enum AttachmentType
    {
        file = 1,
        item = 2,
        reference = 4
    }
}
