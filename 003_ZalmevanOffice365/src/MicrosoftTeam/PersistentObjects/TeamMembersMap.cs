/*
 * Maps TeamMembers to its reports table, whose name is the reports prefix plus the type name
 * passed through CamelCaseToUnderscroreCase. Rows are keyed by tenant, partition, team and member
 * id, which matches TeamMembers.Equals. The roles list is not mapped itself; only its T_roles text
 * and the roleFlags value derived from it are stored.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.MicrosoftTeam.PersistentObjects
{
public class TeamMembersMap : ClassMapping<TeamMembers>
    {
        public static string tableName = ReportsAPI.tablePrefix + typeof(TeamMembers).Name.CamelCaseToUnderscroreCase();

        public TeamMembersMap()
        {
            Table(tableName);
            this.ComposedId((map) =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.partitionId);
                map.Property(x => x.TeamId);

                map.Property(x => x.id, mapping => mapping.Length(4001));

            });

            Property(x => x.tenantGuid);

            Property(x => x.displayName);
            Property(x => x.userId);
            Property(x => x.email);
            Property(x => x.T_roles, mapping => mapping.Length(4001));
            Property(x => x.roleFlags);
            Property(x => x.visibleHistoryStartDateTime);
            Property(x => x.isExternalMember);
            Property(x => x.extDomain);   
        }
    }
}
