/*
 * Token binding state; UnknownFutureValue here is plain 3, not int.MaxValue.
 */
namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public enum TokenProtectionStatus
    {
        None,
        Bound,
        Unbound,
        UnknownFutureValue
    }
}
