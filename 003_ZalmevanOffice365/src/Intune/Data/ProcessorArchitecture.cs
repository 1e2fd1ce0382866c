/*
 * Explicit values 0 to 4; unknown is the default.
 */
namespace Zalmevan.Office365.Intune.Data
{
    public enum ProcessorArchitecture
    {
        unknown = 0,
        x86 = 1,
        x64 = 2,
        arm = 3,
        arM64 = 4
    }
}
