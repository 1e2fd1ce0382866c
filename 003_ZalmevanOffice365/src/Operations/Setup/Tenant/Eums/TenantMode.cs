/*
 * Mode bits: ReportMode 1, ManagementMode 2, and 3 for both; 0 is unnamed.
 */
using System;

namespace Zalmevan.Office365.Operations.Setup.Tenant.Eums
{
    [Flags]
    public enum TenantMode
    {
        ReportMode = 1, ManagementMode = 2
    }
}
