using Zalmevan.Office365.Operations.Activity.Schema;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

/// <summary>
/// The UserType values of an audit record that the SharePoint user type rule reads and writes:
/// unknown is the value of a record whose user was not found, admin and guest the O365UserType values.
/// </summary>
public static class AuditRecordDetail
{
    public const int UserTypeUnknown = (int)RecordUserType.NotFound;
    public const int UserTypeAdmin = (int)O365UserType.AdminUser;
    public const int UserTypeGuestUser = (int)O365UserType.GuestUser;
}
