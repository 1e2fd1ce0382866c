/*
 * Mobile device access state, numbered 0-4, with Unknown as the default 0.
 */
namespace Zalmevan.Office365.Exchange.Data
{
    public enum DeviceAccessState
    {
        Unknown,
        Allowed,
        Blocked,
        Quarantined,
        DeviceDiscovery
    }
}
