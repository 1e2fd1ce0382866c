/*
 * Maps SpodUserStats onto a table named like SiteCollection's, from "spod_analytics" plus the type
 * name. The five identity fields form a composite key. The counters and the derived id string are
 * stored as columns.
 */
using System.Reflection.Emit;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.DataCollectionManager.SpodStatCruncher;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;

public class SpodUserStatsMap : ClassMapping<SpodUserStats>
{
    public static string tableName = $"spod_analytics{typeof(SpodUserStats).Name}".CamelCaseToUnderscroreCase();

    public SpodUserStatsMap()
    {
        Table(tableName);


        // NHibernate identifies composite-key entities by Equals and GetHashCode. These five
        // properties must stay in step with the fields those methods compare.
        ComposedId(map =>
        {
                map.Property(x => x.tenantId);
                map.Property(x => x.siteType);
                map.Property(x => x.siteId);
                map.Property(x => x.driveId);
                map.Property(x => x.userId);


        });
        Property(x => x.sharepointIdsSiteId);
        Property(x => x.sharepointIdsWebId);
        Property(x => x.fileUploadCount);
        Property(x => x.folderUploadCount);
        Property(x => x.storage);
        Property(x => x.liveFileCount);
        Property(x => x.liveFolderCount);
        Property(x => x.liveStorage);
        Property(x => x.filesWithAccess);
        Property(x => x.folderWithAccess);
        Property(x => x.filesWithReadPermision);
        Property(x => x.filesWithWritePermission);
        Property(x => x.filesWithFullControlPermission);
        // Persisted from the computed getter. On load the empty setter ignores the stored value.
        // The inherited-access, unique-permission and isNewData properties have no mapping here,
        // so they are not stored.
        Property(x => x.id);

    }
}
