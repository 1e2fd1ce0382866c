using System;

namespace Zalmevan.ProductCore.Essentials.DynamicTable
{
    /// <summary>
    /// Powers of two, so one change can carry several kinds at once; Unknown is zero, the empty
    /// set.
    /// </summary>
    [Flags]
    public enum ChangeType
    {
        Unknown = 0x0000,

        Tracked = 0x0001,

        Created = 0x0002,

        Added = 0x0004,

        Removed = 0x0008,

        Renamed = 0x0010,

        Deleted = 0x0020,

        Updated = 0x0040,

        Changed = 0x0080,

        Moved = 0x0100
    }
}
