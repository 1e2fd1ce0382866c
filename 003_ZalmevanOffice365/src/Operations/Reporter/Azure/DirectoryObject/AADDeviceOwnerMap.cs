/*
 * Maps AADDeviceOwner with NHibernate's by-code ClassMapping onto the table that
 * DirectoryObject.GetTableName derives from that type.
 */
using Zalmevan.Common;
using NHibernate;
using static Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject;
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class AADDeviceOwnerMap : NHibernate.Mapping.ByCode.Conformist.ClassMapping<AADDeviceOwner>

    {
        public static string tableName = DirectoryObject.GetTableName(typeof(AADDeviceOwner)) ;
        public AADDeviceOwnerMap() {
            base.Table(tableName);
            // TenantId, id and deviceId together form the key, so the same id may recur under
            // other devices or tenants.
            ComposedId(map => {
                map.Property(x => x.TenantId);
                map.Property(x => x.id);
                map.Property(x => x.deviceId);
            });
            Property(x => x.deviceObjectId);
            Property(x => x.reason);
            Property(x => x.isDeletedOwner);
        }
    }
}
