/*
 * Numbers group-member object kinds from 1 to 7; with no zero member, default(GroupMembersType)
 * has no name.
 */
namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    public enum GroupMembersType
    {
        user = 1,
        group = 2,
        computer = 3,
        contact = 4,
        foreignSecurityPrincipal = 5,
        msDS_ManagedServiceAccount = 6,
        msDS_GroupManagedServiceAccount = 7
    }
}
