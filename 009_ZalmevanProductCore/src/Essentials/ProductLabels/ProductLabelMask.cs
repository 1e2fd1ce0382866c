using System;

namespace Zalmevan.ProductCore.Essentials.ProductLabels
{
    /// <summary>
    /// Flags, so one label can mark several kinds.
    /// </summary>
    [Flags]
    public enum ProductLabelMask
    {
        Alert = 0x1,
        Notification = 0x2,
        Workflow = 0x4
    }
}
