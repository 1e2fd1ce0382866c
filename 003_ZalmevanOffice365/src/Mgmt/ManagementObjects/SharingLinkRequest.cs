/*
 * Request body for creating a sharing link: a createLink flag plus SharingLinkSettings, whose
 * camel-case names serialize as written.
 */
namespace Zalmevan.Office365.Mgmt.ManagementObjects
{
    public class SharingLinkRequest
    {
        public bool createLink { get; set; }
        public SharingLinkSettings settings { get; set; }
    }
    public class SharingLinkSettings 
    {
        public bool allowAnonymousAccess { get; set; }
        public int linkKind { get; set; }
        /// <summary>
        /// Typed as object, so any JSON value, including null, can be sent for expiration.
        /// </summary>
        public object expiration { get; set; }
        public bool restrictShareMembership { get; set; }
        public bool updatePassword { get; set; }
        public string password { get; set; }
        public string description { get; set; }
        public int role { get; set; }
        public bool applicationLink { get; set; }
        public bool limitUseToApplication { get; set; }
    }
}
