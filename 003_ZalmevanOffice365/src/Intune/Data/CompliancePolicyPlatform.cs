/*
 * Explicit values 0 to 8, so unknown is the default and linux = 8 is the highest.
 */
namespace Zalmevan.Office365.Intune.Data
{
    public enum CompliancePolicyPlatform
    {
        unknown = 0,
        windows10 = 1,
        windows81 = 2,
        macOS = 3,
        iOS = 4,
        androidDeviceAdministrator = 5,
        androidEnterprise = 6,
        androidAOSP = 7,
        linux = 8
    }
}
