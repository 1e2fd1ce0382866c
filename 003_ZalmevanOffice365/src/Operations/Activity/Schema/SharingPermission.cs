/*
 * Sharing levels are numbered 1 to 9 explicitly, and Unknown is 0, which is also the default
 * value.
 */
namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public enum SharingPermission
    {
        Unknown,
        RestrictedView = 1,
        Edit = 2,
        FullControl = 3,
        Review = 4,
        LimitedAccess = 5,
        Contribute = 6,
        Read = 7,
        SystemLimitdView = 8,
        SystemLimitedEdit = 9
    }
}
