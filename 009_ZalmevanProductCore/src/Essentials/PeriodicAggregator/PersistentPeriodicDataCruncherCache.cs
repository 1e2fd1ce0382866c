/*
 * NHibernate entity holding one aggregation configuration per Key, with each dictionary or list
 * kept as a JSON string, plus its by-code mapping. PersistentPeriodicCacheHelper.Transform
 * converts between this row and the in-memory helper in both directions.
 */
using System.Transactions;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Constants;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Configurations;
using Zalmevan.Common.Extensions;

namespace Zalmevan.ProductCore.Essentials.PeriodicAggregator
{
    /// <summary>
    /// Members are virtual so NHibernate can build proxies for the entity.
    /// </summary>
    public class PersistentPeriodicDataCruncherCache
    {
        public virtual string Key { get; set; }
        public virtual string TypeNameWithDatePropertyName { get; set; }
        public virtual string TypeNameWithPeriodPropertyName { get; set; }
        public virtual string TypeNameWithProjectionAndPropertyName { get; set; }
        public virtual string PeriodTypes { get; set; }
        public virtual string nextAggregationStartTime { get; set; }
        public virtual string scopePropertyInfo { get; set; }
        public virtual bool isFromDecorations { get; set; }
        public virtual string fromTableColumnToTableColumnDetectedMappingProperties { get; set; }

    }


    public class PersistentPeriodicDataCruncherCacheMap : ClassMapping<PersistentPeriodicDataCruncherCache>
    {
        public PersistentPeriodicDataCruncherCacheMap()
        {
            // Key is the identifier, so a key maps to at most one row.
            Id(x => x.Key);
            Property(x => x.TypeNameWithDatePropertyName, p=> { p.Length(4001); });
            Property(x => x.TypeNameWithPeriodPropertyName, p=> { p.Length(4001); });
            Property(x => x.TypeNameWithProjectionAndPropertyName, p=> { p.Length(4001); });
            // PeriodTypes, nextAggregationStartTime and isFromDecorations use default column
            // settings, unlike the length-4001 JSON columns.
            Property(x => x.PeriodTypes);
            Property(x => x.scopePropertyInfo, p=> { p.Length(4001); });
            Property(x => x.nextAggregationStartTime);
            Property(x => x.isFromDecorations);
            Property(x => x.fromTableColumnToTableColumnDetectedMappingProperties, p=> { p.Length(4001); });
        }
    }
}
