/*
 * Device enrollment kinds are numbered 0 to 18 in declaration order, with unknown as the default
 * 0.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    /// <summary>
    /// The values are implicit, so inserting a member shifts every later number; parsing by name
    /// needs the exact case unless ignoreCase is set.
    /// </summary>
    public enum AADDeviceEnrollmentType
    {
        unknown,
        UserEnrollment,
        AutoEnrollment,
        AzureDomainJoined,
        deviceEnrollmentManager,
        appleBulkWithUser,
        appleBulkWithoutUser,
        windowsBulkUserless,
        windowsBulkAzureDomainJoin,
        windowsCoManagement,
        windowsAzureADJoinUsingDeviceAuth,
        appleUserEnrollment,
        appleUserEnrollmentWithServiceAccount,
        azureAdJoinUsingAzureVmExtension,
        androidEnterpriseDedicatedDevice,
        androidEnterpriseFullyManaged,
        androidEnterpriseCorporateWorkProfile,
        OnPremiseCoManaged,
        UserEnrollmentWithServiceAccount
    }
}
