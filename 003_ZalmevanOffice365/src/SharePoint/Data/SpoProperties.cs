using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

namespace Zalmevan.Office365.SharePoint.Data
{
    /// <summary>
    /// The user kinds and site roles that the site user, member and permission records read. The
    /// user kinds are the SPUserType values that SpodUtil.ClassifyUser returns.
    /// </summary>
    public static class SpoProperties
    {
        public enum UserType
        {
            INTERNAL = SPUserType.Internal,
            SYSTEM = SPUserType.System,
            EXTERNAL = SPUserType.External,
            ANONYMOUS = SPUserType.Anonymous,
            UNKNOWN = SPUserType.Unknown
        }

        public enum classification
        {
            INTERNAL_USER = SPUserType.Internal,
            SYSTEM_USER = SPUserType.System,
            EXTERNAL_USER = SPUserType.External,
            ANONYMOUS_USER = SPUserType.Anonymous,
            UNKNOWN_USER = SPUserType.Unknown
        }

        /// <summary>
        /// A user's roles in a site, ORed together in userRoleType: one user can be site admin and
        /// in the owners' group at once.
        /// </summary>
        [System.Flags]
        public enum UserRoleType
        {
            SiteAdmin = 1,
            SiteOwner = 2,
            SiteMember = 4,
            SiteVisitor = 8
        }

    }
}
