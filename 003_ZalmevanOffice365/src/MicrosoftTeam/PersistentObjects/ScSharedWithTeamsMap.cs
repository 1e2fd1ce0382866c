using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Wrappers;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.MicrosoftTeam.PersistentObjects
{
    /// <summary>
    /// A one-to-one map between the SCSharedWithTeams relation table object model and the corresponding persistent database table (prefixed with the reports table prefix).
    /// </summary>
    public class ScSharedWithTeamsMap : ClassMapping<ScSharedWithTeams>
    {
        /// <summary>
        /// SCSharedWithTeams table name inside the database with the reports table prefix.
        /// </summary>
        public static String tableName = ReportsAPI.tablePrefix + typeof(ScSharedWithTeams).Name.CamelCaseToUnderscroreCase();

        /// <summary>
        /// Maps the SCSharedWithTeams object to the corresponding table record.
        /// </summary>
        public ScSharedWithTeamsMap()
        {
            Table(tableName);
            // Every row is keyed by all five columns together, so one channel can hold several
            // rows, one per linked team.
            this.ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.TenantId);
                map.Property(x => x.TeamId);
                map.Property(x => x.ChannelId);
                map.Property(x => x.LinkedTeamId);
            });

            // Display name and host flag sit outside the key, so a rename updates the existing row
            // instead of adding a new one.
            Property(x => x.LinkedTeamdisplayName);
            Property(x => x.isHostTeam);
        }
    }
}
