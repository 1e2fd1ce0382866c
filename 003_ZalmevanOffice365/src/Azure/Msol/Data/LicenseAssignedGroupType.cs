using System;

namespace Zalmevan.Office365.Azure.Msol.Data
{
    /// <summary>
    /// MsolUser.isGroupLicensing: 1 when a licence is assigned through a group.
    /// </summary>
    [Flags]
    public enum LicenseAssignedGroupType
    {
        None = 0,
        HasGroupMembership = 1
    }
}
