/*
 * Device ownership: Unknown 0 is the default, then Personal 1 and Company 2.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    public enum DeviceOwnershipType
    {
        Unknown,
        Personal,
        Company
    }
}
