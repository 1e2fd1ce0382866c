/*
 * Group membership kind; Assigned is 0, so unset values read as Assigned.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    public enum MembershipType
    {
        Assigned,
        Dynamic,
        Unknown
    }
}
