/*
 * File = 0 is the default and Folder is implicitly 1.
 */
namespace Zalmevan.Office365.Mgmt.Functions.SharePoint.Helper
{
    public enum ItemType
    {
        File=0,
        Folder
    }
}
