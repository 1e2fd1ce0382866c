/*
 * Wraps the resource-specific permissions that a TeamsApp carries as its consented set.
 */
namespace Zalmevan.Office365.Mgmt.ManagementObjects
{
    public class ConsentedPermissionSet
    {
        public ResourceSpecificPermission[] ResourceSpecificPermissions { get; set; }
    }
}
