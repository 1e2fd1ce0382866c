/*
 * Units for approval durations; Never is -1, which makes Minutes 0 and the default.
 */
namespace Zalmevan.ProductCore.Essentials.Approval.Const
{
    public enum ApprovalDurationUnit
    {
        Never = -1,
        Minutes,
        Hours,
        Day
    }
}
