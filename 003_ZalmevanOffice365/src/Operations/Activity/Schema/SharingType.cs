/*
 * Sharing kind: Unknown 0 is the default, then View 1 and Edit 2.
 */
namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public enum SharingType
    {
        Unknown,
        View,
        Edit
    }
}
