/*
 * Maps EntityTrackingProfileInfo to its table with NHibernate's by-code ClassMapping. The key is a
 * composite of config id and scope, and the other fields are plain columns. Config,
 * CostableEntityModel and MonitoringEntityType get no columns and are rebuilt from
 * monitoringEntityConfigId after load.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Entity.Monitoring;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Entity.Tracking
{
    public class EntityTrackingProfileInfoMap : ClassMapping<EntityTrackingProfileInfo>
    {
        /// <summary>
        /// Public and static, so other code can use the same table name; it is built once, from the
        /// class name, when this type initializes.
        /// </summary>
        public static string tableName = "productcore_delegation_" + typeof(EntityTrackingProfileInfo).Name.CamelCaseToUnderscroreCase();

        public EntityTrackingProfileInfoMap()
        {
            Table(tableName);
            // Embedded composite id
            ComposedId(map =>
            {
                // NHibernate compares composite ids through the entity's Equals and GetHashCode,
                // which use these same three fields.
                map.Property(x => x.monitoringEntityConfigId);
                map.Property(x => x.ScopeType);
                map.Property(x => x.ScopeId);
            });

            // Fields
            Property(x => x.profileId);
            // Stored as is, whatever profile type was passed to PrepareNew.
            Property(x => x.profileType);
            Property(x => x.HasTokenConsumptionLimit);
            Property(x => x.TokenConsumptionLimit);
            Property(x => x.name);
            Property(x => x.description);            
            Property(x => x.version);            
            Property(x => x.isDefault);
            Property(x => x.isInternal);
            Property(x => x.createdBy);
            Property(x => x.creationTime);
            Property(x => x.updateTime);            
            // Mapped so that MarkAsDeleted's update keeps the flag in the row.
            Property(x => x.IsDeleted);
        }

     
    }
}
