using System;

namespace Zalmevan.Office365.Azure.Msol.Data
{
    /// <summary>
    /// MsolUser.ErrorTypes bits, the same as UserErrorTypes.
    /// </summary>
    [Flags]
    public enum UserError
    {
        None = UserErrorTypes.None,
        DirSyncProvisioningError = UserErrorTypes.DirSyncProvisioningError,
        IndirectLicenseError = UserErrorTypes.IndirectLicenseError,
        Error = UserErrorTypes.ValidationError
    }
}
