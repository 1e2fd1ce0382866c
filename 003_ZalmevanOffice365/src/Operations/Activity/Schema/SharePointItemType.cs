/*
 * Item kinds with explicit gaps: no member has 4 or 10, so those numbers stay unnamed.
 */
namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public enum SharePointItemType
    {
        Invalid,
        File,
        List,
        User,
        Folder = 5,
        Web = 6,
        Site = 7,
        Tenant = 8,
        DocumentLibrary = 9,
        Page = 11,
        ListItem = 12
    }
}
