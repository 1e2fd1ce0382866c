/*
 * File classes; Other is 0, so unset values read as Other.
 */
namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

public enum FileTypes
{
    Other,
    Folder,
    OneNote
}
