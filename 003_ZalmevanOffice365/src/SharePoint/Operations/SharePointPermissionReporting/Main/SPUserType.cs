/*
 * User kinds; Internal is 0, so unset values read as Internal.
 */
namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

public enum SPUserType
{
    Internal,
    System,
    External,
    Anonymous,
    Unknown
}
