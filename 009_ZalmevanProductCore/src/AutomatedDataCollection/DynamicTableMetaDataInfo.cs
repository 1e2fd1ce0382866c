/*
 * Keeps a persisted metadata record per dynamic persistent model, keyed by the model name, plus a
 * process-wide cache of which models are ready to use. The NHibernate mapping stores the model's
 * input, view, old view and usage data as JSON columns. The static readiness methods all share one
 * named lock, so writes by the add and remove methods are seen in order by the query filter and
 * the readiness check. A model absent from the cache counts as ready.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.AutomatedDataCollection
{
    public class DynamicTableMetaDataInfo
    {
        public virtual DateTime createdTime { get; set; }
        public virtual string persistentModel { get; set; } // Unique key
        public virtual DynamicTableInputInfo inputInfo { get; set; } // DPM input attributes and report type
        public virtual ViewInfo viewInfo { get; set; } // DPM view info
        public virtual Dictionary<string, List<string>> usageInfo { get; set; } // Usages of DPM
        public virtual ViewInfo oldViewInfo { get; set; } // Its used to store the old view info if user want to revert the changes
        public virtual DynamicPersistentModelCategory dynamicPersistentModelCategory { get; set; } // DPM category, Standard or Merged.
        public virtual bool showSourceSeparation { get; set; }

        public DynamicTableMetaDataInfo() { }
        /// <summary>
        /// The key comes from viewInfo.persistentModelName, so viewInfo must not be null. inputInfo
        /// and oldViewInfo stay null and showSourceSeparation stays false until set.
        /// </summary>
        public DynamicTableMetaDataInfo(ViewInfo viewInfo, Dictionary<string, List<string>> usageInfo, DynamicPersistentModelCategory dynamicPersistentModelCategory)
        {
            this.viewInfo = viewInfo;
            // Stamped in UTC, not local time.
            this.createdTime = DateTime.UtcNow;
            this.persistentModel = viewInfo.persistentModelName;
            this.usageInfo = usageInfo;
            this.dynamicPersistentModelCategory = dynamicPersistentModelCategory;
        }


        #region Ready To Use

        /// <summary>
        /// Maps a model name to its readiness. A missing key means ready. The static methods take
        /// the "DpmReadyToUse" lock before reading or writing it.
        /// </summary>
        public static Dictionary<string, bool> dpmReadyToUseCache = new Dictionary<string, bool>();


        /// <summary>
        /// Cache to maintain DPM readiness info on server
        /// </summary>
        public static void AddDpmReadyToUseCache(string persistentModelName, bool readyToUse)
        {
            lock (Common.Utils.LockUtil.GetLockObject("DpmReadyToUse"))
            {
                // When the key already exists, a true value returns here and the stored value
                // stays as it was. For example, if "M" is stored as false, adding "M" as true
                // leaves it false. A false value is always written.
                if (readyToUse && dpmReadyToUseCache.ContainsKey(persistentModelName))
                    return;


                // Null or empty names are not stored.
                if (!persistentModelName.IsNullOrEmpty())
                {
                    if (dpmReadyToUseCache.ContainsKey(persistentModelName))
                        dpmReadyToUseCache[persistentModelName] = readyToUse;
                    else
                        dpmReadyToUseCache.Add(persistentModelName, readyToUse);
                }
            }
        }

        /// <summary>
        /// Cache to maintain DPM readiness info on server
        /// </summary>
        public static void RemoveReadyToUseCache(string persistentModelName)
        {
            lock (Common.Utils.LockUtil.GetLockObject("DpmReadyToUse"))
            {
                dpmReadyToUseCache.Remove(persistentModelName);
            }
        }

        /// <summary>
        /// Makes the query return no rows when its root entity is cached as not ready. The SQL
        /// condition 1=0 is always false. The match only works when the cached name equals the root
        /// entity type's full name. Unknown or unresolved entities leave the criteria unchanged.
        /// </summary>
        public static void UpdateCriteriaByReadinessOfDPM(ICriteria criteria)
        {
            lock (Common.Utils.LockUtil.GetLockObject("DpmReadyToUse"))
            {
                var entityName = criteria.GetRootEntityTypeIfAvailable()?.FullName;
                if (!entityName.IsNullOrEmpty() && dpmReadyToUseCache.ContainsKey(entityName) && !dpmReadyToUseCache[entityName])
                {
                    criteria.Add(Expression.Sql(@"1=0"));
                }
            }
        }

        /// <summary>
        /// Returns the cached value when one exists. Otherwise, including for a null or empty name,
        /// it returns true.
        /// </summary>
        public static bool CheckReadinessofDPM(string persistentModelName)
        {
            lock (Common.Utils.LockUtil.GetLockObject("DpmReadyToUse"))
            {
                if (!persistentModelName.IsNullOrEmpty() && dpmReadyToUseCache.ContainsKey(persistentModelName))
                {
                    return dpmReadyToUseCache[persistentModelName];

                }

                return true;
            }
        }

        #endregion

        /// <summary>
        /// Replaces any existing usage data with a single placeholder category that has one
        /// dependent.
        /// </summary>
        public virtual void AddDummyUsageInfo()
        {
            this.usageInfo = new Dictionary<string, List<string>>
            {
                {
                    "AnyCategoryDpm",
                    new List<string>
                    {
                        "Some dependents",
                    }
                },
            };
        }
    }

    /// <summary>
    /// Uses persistentModel as the primary key. Each complex property is serialized through
    /// JsonType into a column declared with the json SQL type.
    /// </summary>
    public class DynamicTableMetaDataInfoMap : ClassMapping<DynamicTableMetaDataInfo>
    {
        public DynamicTableMetaDataInfoMap()
        {
            Id(x => x.persistentModel); // one to one with Dynamic Table Info
            Property(x => x.createdTime);
            Property(x => x.inputInfo, map =>
            {
                map.Type<JsonType<DynamicTableInputInfo>>();
                map.Column(col => col.SqlType("json"));
            });

            Property(x => x.viewInfo, map =>
            {
                map.Type<JsonType<ViewInfo>>();
                map.Column(col => col.SqlType("json"));
            });

            Property(x => x.usageInfo, map =>
            {
                map.Type<JsonType<Dictionary<string, List<string>>>>();
                map.Column(col => col.SqlType("json"));
            });

            Property(x => x.oldViewInfo, map =>
            {
                map.Type<JsonType<ViewInfo>>();
                map.Column(col => col.SqlType("json"));
            });

            Property(x => x.dynamicPersistentModelCategory);
            Property(x => x.showSourceSeparation);
        }
    }
}
