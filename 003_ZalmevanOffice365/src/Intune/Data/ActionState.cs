/*
 * Explicit values 0 to 6; none is the default.
 */
namespace Zalmevan.Office365.Intune.Data
{
    public enum ActionState
    {
        none = 0,
        pending = 1,
        canceled = 2,
        active = 3,
        done = 4,
        failed = 5,
        notSupported = 6
    }
}
