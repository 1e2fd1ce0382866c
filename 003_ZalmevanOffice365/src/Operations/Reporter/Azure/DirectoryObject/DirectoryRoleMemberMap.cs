/*
 * Maps DirectoryRoleMember to the table named by DirectoryObject.GetTableName. Tenant, role and
 * member together form the key, so there is one row per member per role per tenant, plus a
 * deletion flag.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class DirectoryRoleMemberMap : ClassMapping<DirectoryRoleMember>
    {
        public static string tableName = DirectoryObject.GetTableName(typeof(DirectoryRoleMember));
        public DirectoryRoleMemberMap()
        {
            Table(tableName);

            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.roleId);
                map.Property(x => x.memberId);
            });

            Property(x => x.isDeleted);
        }
    }
}
