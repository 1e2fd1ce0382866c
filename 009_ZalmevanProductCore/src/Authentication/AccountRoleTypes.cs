namespace Zalmevan.ProductCore.Authentication
{
    /// <summary>
    /// Account.AdminType: the kind of administrator the account's delegation makes it (1 is the
    /// super admin, as ProfileManagement sets it).
    /// </summary>
    public enum AdminTypes
    {
        SuperAdmin = 1,
        FullAdmin,
        FilteredAdmin,
        RoleAdmin
    }

    /// <summary>
    /// Account.UserRoleType (2, Admin, is the default ProfileManagement resets it to).
    /// </summary>
    public enum UserRoleTypes
    {
        InternalUser = 1,
        Admin = 2,
        SelfService,
        EndUser
    }

    /// <summary>
    /// Role ids with a fixed meaning in a roles container: 0 is the user's internal role
    /// (ProductDelegationData.HasGranularRole).
    /// </summary>
    public enum DefaultRoles
    {
        Internal = 0
    }
}
