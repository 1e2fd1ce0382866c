/*
 * Platforms start at 1, so the default value 0 has no name.
 */
namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public enum SignInDeviceOperatingSystem
    {
        Windows = 1,
        Android = 2,
        iOS,
        MacOs = 4,
        Linux = 5,
        WindowsDot = 6,
        Unknown = int.MaxValue
    }
}
