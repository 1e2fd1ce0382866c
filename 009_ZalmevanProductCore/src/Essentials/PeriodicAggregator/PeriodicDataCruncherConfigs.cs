/*
 * Defines a persisted aggregation configuration record whose dictionaries and lists are stored as
 * JSON strings, along with its NHibernate by-code mapping. It also holds a static in-memory cache
 * of those records, deserialized into PersistentPeriodicCacheHelper objects.
 * PersistentPeriodicCacheHelper fills the cache in Initialize and AlterMapping, and Transform
 * performs the deserialization.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Zalmevan.Common.Constants;
using NHibernate.Mapping.ByCode.Conformist;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.PeriodicAggregator
{
    //periodUnit, ColumnName
    //scope // if scope available , which column?
    //Projection_Method, Columns       
    //Key
    public class PeriodicDataCrucherConfigs
    {
        /// <summary>
        /// Keyed by the record Key; the stored helpers carry no key of their own, since Transform
        /// does not copy it.
        /// </summary>
        public static Dictionary<string, PersistentPeriodicCacheHelper> periodicCruncherConficCache = new Dictionary<string, PersistentPeriodicCacheHelper>();
        public virtual string Key { get; set; }
        public virtual string TypeNameWithDatePropertyName { get; set; }
        public virtual string TypeNameWithPeriodPropertyName { get; set; }
        public virtual string TypeNameWithProjectionAndPropertyName { get; set; }
        public virtual string PeriodTypes { get;  set; }
        public virtual string scopePropertyInfo { get; set; }

        /// <summary>
        /// Only scopePropertyInfo is guarded against a null column. nextAggregationStartTime,
        /// isFromDecorations and the detected mappings are not part of this record, so they stay at
        /// their defaults in the result.
        /// </summary>
        public static PersistentPeriodicCacheHelper Transform(PeriodicDataCrucherConfigs cache)
        {
            return new PersistentPeriodicCacheHelper
            {
                TypeNameWithDatePropertyName = (Dictionary<string, string>)JsonConvert.DeserializeObject(cache.TypeNameWithDatePropertyName, typeof(Dictionary<string, string>)),
                TypeNameWithPeriodPropertyName = (Dictionary<string, string>)JsonConvert.DeserializeObject(cache.TypeNameWithPeriodPropertyName, typeof(Dictionary<string, string>)),
                TypeNameWithProjectionAndPropertyName = (Dictionary<string, List<PersistentPeriodicCacheHelper.ProjectionPropertyMap>>)JsonConvert.DeserializeObject(cache.TypeNameWithProjectionAndPropertyName, typeof(Dictionary<string, List<PersistentPeriodicCacheHelper.ProjectionPropertyMap>>)),
                PeriodTypes = (List<PeriodType>)JsonConvert.DeserializeObject(cache.PeriodTypes, typeof(List<PeriodType>)),
                scopePropertyInfo = cache.scopePropertyInfo == null ? null : (Dictionary<string, List<string>>)JsonConvert.DeserializeObject(cache.scopePropertyInfo, typeof(Dictionary<string, List<string>>))
            };
        }
    }

    //persist non-Running object
    public class PeriodicDataCruncherConfigsMap : ClassMapping<PeriodicDataCrucherConfigs>
    {
        public PeriodicDataCruncherConfigsMap()
        {
            // Key is the identifier, so each key maps to at most one row.
            Id(x => x.Key);
            Property(x => x.TypeNameWithDatePropertyName, p=> { p.Length(4001); });
            Property(x => x.TypeNameWithPeriodPropertyName, p=> { p.Length(4001); });
            Property(x => x.TypeNameWithProjectionAndPropertyName, p=> { p.Length(4001); });
            // Every JSON column except PeriodTypes gets length 4001; PeriodTypes keeps the default
            // length.
            Property(x => x.PeriodTypes);
            Property(x => x.scopePropertyInfo, p=> { p.Length(4001); });
        }
    }
}
