/*
 * Outcome codes start at Success 1, so the default 0 is unnamed.
 */
namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public enum SignInSucceedStatus
    {
        Success = 1,
        Failure,
        Interrupted,
        Unknown = int.MaxValue
    }
}
