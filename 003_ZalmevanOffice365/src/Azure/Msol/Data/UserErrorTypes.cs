/*
 * User error kind flags; None is 0, and errors can be ORed together.
 */
using System;

namespace Zalmevan.Office365.Azure.Msol.Data
{
    [Flags]
    public enum UserErrorTypes
    {
        None = 0,
        DirSyncProvisioningError = 1,
        IndirectLicenseError = 2,
        ValidationError = 4
    }
}
