/*
 * Archive status flags where 0 means None and bit 0 means Active.
 */
using System;


namespace Zalmevan.Office365.Exchange.Data
{
    [Flags]
    public enum ArchiveStatusFlags
    {
        None = 0x0000,
        Active = 0x0001
    }
}
