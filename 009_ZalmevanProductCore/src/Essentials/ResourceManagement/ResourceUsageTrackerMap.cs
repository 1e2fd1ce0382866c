/*
 * NHibernate by-code mapping that stores ResourceUsageTracker in a table named from the prefix
 * productcore_resource_ plus the class name converted by StringUtil.
 */
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.ResourceManagement;

using System;

using NHibernate.Criterion;

using Zalmevan.ProductCore;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;

using Array = System.Array;
using StringUtil = Zalmevan.Common.Utils.StringUtil;

public class ResourceUsageTrackerMap : ClassMapping<ResourceUsageTracker>
{
    public static string  tableName  = "productcore_resource_" + StringUtil.CamelCaseToUnderscroreCase(typeof(ResourceUsageTracker).Name);

    public ResourceUsageTrackerMap()
    {
        Table(tableName);
        // The five key columns together identify a row, so there is one tracker per combination of
        // source type, service, source, resource profile and resource type.
        ComposedId(map =>
        {
            map.Property(x => x.sourceType);
            map.Property(x => x.serviceId);
            map.Property(x => x.sourceId);
            map.Property(x => x.resourceProfileId);
            map.Property(x => x.resourceType);
        });
        Property(x => x.assignedBy);
        Property(x => x.limitUsage);
        Property(x => x.usageCount);
        Property(x => x.totalUsageCount);
        Property(x => x.delegatedCount);
        Property(x => x.creationTime);
        Property(x => x.updateTime);
    }
}
