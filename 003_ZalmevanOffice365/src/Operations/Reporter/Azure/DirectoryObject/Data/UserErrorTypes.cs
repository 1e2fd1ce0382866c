/*
 * Error kinds are bits 1, 2 and 4; 3 means on-premises provisioning plus license errors.
 */
using System;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    [Flags]
    public enum UserErrorTypes
    {
        None,
        onPremisesProvisioningErrors,
        IndirectLicenseError,
        serviceProvisioningErrors = 4
    }
}
