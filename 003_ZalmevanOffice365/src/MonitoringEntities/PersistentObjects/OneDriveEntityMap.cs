/*
 * Maps OneDriveEntity to its own table, keyed on the site guid and web guid pair, with the url and
 * id columns given length 4001.
 */
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.MonitoringEntities.PersistentObjects;

public class OneDriveEntityMap : EntityTrackingMapping<OneDriveEntity>
{
    /// <summary>
    /// The table name is derived from the class name, so renaming OneDriveEntity changes the table
    /// it maps to.
    /// </summary>
    public static string tableName = $"spod_analytics{nameof(OneDriveEntity)}".CamelCaseToUnderscroreCase();

    public OneDriveEntityMap() : base()
    {
        Table(tableName);

        // Neither guid alone identifies a row; only the pair does.
        ComposedId(map =>
        {
            map.Property(x => x.siteGuid);
            map.Property(x => x.siteWebGuid);
        });

        Property(x => x.siteId);
        Property(x => x.siteIdString);
        Property(x => x.siteUrl, mapping => { mapping.Length(4001); });
        Property(x => x.siteName);
        Property(x => x.syncCount);
        Property(x => x.Settings);
        Property(x => x.doFullSync);
        Property(x => x.id, mapping => { mapping.Length(4001); });
    }
}
