using System;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Template
{
    /// <summary>
    /// Flags, so one template can be for both creation and modification; None is zero.
    /// </summary>
    [Flags]
    enum ManagementObjectTemplateCategory
    {
        None=0,
        Creation = 1,
        Modification = 2
    }
}
