/*
 * Maps the SecureScoreControlProfiles entity to a table with NHibernate's by-code mapping. The
 * table name is the shared report prefix followed by the entity's type name as converted by
 * StringUtil.
 */
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class SecureScoreControlProfilesMap : ClassMapping<SecureScoreControlProfiles>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(SecureScoreControlProfiles).Name);

        public SecureScoreControlProfilesMap()
        {
            Table(tableName);

            // A row is identified by TenantId, partitionId and id together, and maxScore is the
            // only non-key column.
            this.ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.partitionId);
                map.Property(x => x.id);
            });

            this.Property(x => x.maxScore);
        }
    }

}
