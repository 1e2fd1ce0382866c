/*
 * Explicit values with no gaps from unknown = 0 to androidEnterpriseCorporateWorkProfile = 16, so
 * the default is unknown and any number above 16 cast to this type has no name and prints as
 * digits.
 */
namespace Zalmevan.Office365.Intune.Data
{
    public enum DeviceEnrollmentType
    {
        unknown = 0,
        userEnrollment = 1,
        deviceEnrollmentManager = 2,
        appleBulkWithUser = 3,
        appleBulkWithoutUser = 4,
        windowsAzureADJoin = 5,
        windowsBulkUserless = 6,
        windowsAutoEnrollment = 7,
        windowsBulkAzureDomainJoin = 8,
        windowsCoManagement = 9,
        windowsAzureADJoinUsingDeviceAuth = 10,
        appleUserEnrollment = 11,
        appleUserEnrollmentWithServiceAccount = 12,
        azureAdJoinUsingAzureVmExtension = 13,
        androidEnterpriseDedicatedDevice = 14,
        androidEnterpriseFullyManaged = 15,
        androidEnterpriseCorporateWorkProfile = 16
    }
}
