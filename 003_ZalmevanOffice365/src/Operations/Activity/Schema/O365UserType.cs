namespace Zalmevan.Office365.Operations.Activity.Schema
{
    /// <summary>
    /// The product's own classification of the user of an audit record (AuditRecord.GetUserType),
    /// stored in the UserType column beside the values of UserType that the audit source supplies.
    /// Admin, guest and admin-guest share the numbers of UserType.Admin, UserType.Guest and
    /// UserType.AdminAndGuest, so the UserType transformer shows them by name.
    /// </summary>
    public enum O365UserType
    {
        StandardUser = (int)UserType.Regular,
        AdminUser = (int)UserType.Admin,
        GuestUser = (int)UserType.Guest,
        AdminGuestUser = (int)UserType.AdminAndGuest
    }

    /// <summary>
    /// UserType values of a record whose user could not be resolved from the user cache.
    /// </summary>
    public enum RecordUserType
    {
        NotFound = -1
    }
}
