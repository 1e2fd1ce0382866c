/*
 * Maps AdministrativeUnitRoleAssignment with NHibernate, using tenantId, administrativeUnitId,
 * principalId and roleDefinitionId as the composite id, the same four fields its Equals and
 * GetHashCode use. isDeleted is the only other mapped column.
 */
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class AdministrativeUnitRoleAssignmentMap : ClassMapping<AdministrativeUnitRoleAssignment>
    {
        public static readonly string tableName = DirectoryObject.GetTableName(typeof(AdministrativeUnitRoleAssignment));

        public AdministrativeUnitRoleAssignmentMap()
        {
            Table(tableName);

            // Implementing Composite Index 
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.administrativeUnitId);
                map.Property(x => x.principalId);
                map.Property(x => x.roleDefinitionId);
            });

            Property(x => x.isDeleted);
        }
    }
}
