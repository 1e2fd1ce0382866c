/*
 * Maps YammerGroupsActivityDetail to an NHibernate table named UsageReport.tablePrefix plus the
 * class name converted from camel case to underscores. The key is composite: tenant, report
 * refresh date, group id and group display name. A group reported on a different refresh date
 * therefore gets its own row. The other fields are plain columns.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject;

public class YammerGroupsActivityDetailMap : ClassMapping<YammerGroupsActivityDetail>
{
    public static string tableName = UsageReport.tablePrefix
                                     + StringUtil.CamelCaseToUnderscroreCase(typeof(YammerGroupsActivityDetail).Name);
        

    public YammerGroupsActivityDetailMap()
    {
        Table(tableName);

        ComposedId(map =>
        {
            map.Property(x => x.tenantId);

            map.Property(x => x.reportRefreshDate);

            map.Property(x => x.groupId);

            map.Property(x => x.groupDisplayName);
        });

        Property(x => x.isDeleted);
        Property(x => x.ownerPrincipalName);
        Property(x => x.lastActivityDate);
        Property(x => x.groupType);
        Property(x => x.office365Connected);
        Property(x => x.memberCount);
        Property(x => x.postedCount);
        Property(x => x.readCount);
        Property(x => x.likedCount);
        Property(x => x.ownerId);
    }
}
