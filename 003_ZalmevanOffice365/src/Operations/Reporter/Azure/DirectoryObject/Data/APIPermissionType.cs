/*
 * Permission kind of an API grant: Role 0, the default, or Scope 1.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    public enum APIPermissionType
    {
        Role,
        Scope
    }
}
