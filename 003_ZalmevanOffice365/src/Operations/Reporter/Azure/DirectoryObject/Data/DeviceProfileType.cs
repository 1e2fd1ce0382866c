/*
 * Device profile kinds; None is 0, so unset values read as None.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    public enum DeviceProfileType
    {
        None,
        RegisteredDevice,
        SecureVM,
        Printer,
        IoT
    }
}
