/*
 * Remote wipe progress of a device, numbered 0-3; DeviceOk is the default.
 */
namespace Zalmevan.Office365.Exchange.Data
{
    public enum DeviceRemoteWipeStatus
    {
        DeviceOk,
        DeviceBlocked,
        DeviceWipePending,
        DeviceWipeSucceeded
    }
}
