/*
 * Update severity runs from Normal 0 to Critical 2, plus UnknownFutureValue.
 */
namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public enum ServiceUpdateSeverity
    {
        Normal,
        High,
        Critical,
        UnknownFutureValue = int.MaxValue
    }
}
