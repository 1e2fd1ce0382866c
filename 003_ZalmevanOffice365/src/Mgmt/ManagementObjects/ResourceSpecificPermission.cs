/*
 * Holds one entry of a ConsentedPermissionSet, with its value and type kept as strings.
 */
namespace Zalmevan.Office365.Mgmt.ManagementObjects
{
    public class ResourceSpecificPermission
    {
        public string PermissionValue { get;set;}
        public string PermissonType { get; set; }
    }
}
