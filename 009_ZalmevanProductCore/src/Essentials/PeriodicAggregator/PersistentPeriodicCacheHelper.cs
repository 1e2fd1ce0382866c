/*
 * Keeps periodic aggregation settings in memory: date, period, projection and scope properties per
 * type name, period types, the next aggregation start per period, and detected source-to-target
 * column pairs. It converts these to and from two persisted record types by JSON serialization.
 * Initialize, guarded by IsInitialized, loads every PersistentPeriodicDataCruncherCache row into
 * partialCache and every PeriodicDataCrucherConfigs row into that class's static cache.
 * AlterMapping, reached through a reflection handle, saves a config record, makes sure
 * initialization has run, then puts the record into the static cache under its key. StoreMapping
 * and Persist work on one instance: StoreMapping records detected column pairs and raises a flag,
 * and Persist writes the instance out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using System.Collections.Concurrent;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.PeriodicAggregator
{
    public class PersistentPeriodicCacheHelper
    {
        /// <summary>
        /// Open generic handle to AlterMapping for callers that know the types only at runtime,
        /// such as PeriodicAggregatorApi.
        /// </summary>
        public static readonly MethodInfo PeriodicDataCruncherAlterMapping = typeof(PersistentPeriodicCacheHelper).GetMethod("AlterMapping", BindingFlags.Public | BindingFlags.Static);
        public class ProjectionPropertyMap
        {
            public string property;
            public ProjectionType projectionType;
            /// <summary>
            /// Left null by PeriodicAggregatorApi for source entries and set to the property's own
            /// name for target entries.
            /// </summary>
            public string totableProperty;
            public ProjectionPropertyMap(string property, ProjectionType projectionType, string totableProperty = null)
            {
                this.property = property;
                this.projectionType = projectionType;
                this.totableProperty = totableProperty;
            }
        }
        public Dictionary<string, string> TypeNameWithDatePropertyName;
        public Dictionary<string, string> TypeNameWithPeriodPropertyName;
        public Dictionary<string, List<ProjectionPropertyMap>> TypeNameWithProjectionAndPropertyName;
        public List<PeriodType> PeriodTypes;
        public Dictionary<string, List<string>> scopePropertyInfo;
        /// <summary>
        /// Keyed by period type; it is carried only through the persistent cache row, not the
        /// config record.
        /// </summary>
        public Dictionary<PeriodType, DateTime> nextAggregationStartTime;
         
        /// <summary>
        /// Rebuilt from scratch by every run of Initialize; null until the first run.
        /// </summary>
        public static Dictionary<string, PersistentPeriodicCacheHelper> partialCache;
        public static bool IsInitialized = false;
        internal bool IsWorkingSuccessfully = true;
        internal bool isFromDecorations = false;
        public string key;
        /// <summary>
        /// Maps a source column name to the target columns detected for it, and is filled by
        /// StoreMapping.
        /// </summary>
        public Dictionary<string, List<string>> fromTableColumnToTableColumnDetectedMappingProperties;

        public static void Initialize(bool forceInitialize = false)
        {
            try
            {
                // A non-forced call after a successful run only logs and returns.
                if (!forceInitialize  && IsInitialized)
                {
                    Log.Info("Already Initialized"); //no need to spam again and again
                    return;
                }

                if(forceInitialize)
                {
                    Log.Info("Warning: Reinitializing PersistentPeriodicDataCruncherCache Manager...");
                }
                else
                {
                    Log.Info("Initializing PersistentPeriodicDataCruncherCache Manager...");
                }
                // The dictionary is replaced before loading, so a failing query leaves it empty
                // and IsInitialized false, and the next call tries again.
                partialCache = new Dictionary<string, PersistentPeriodicCacheHelper>();

                IList<PersistentPeriodicDataCruncherCache> cacheItems = null;
                using (var session = DBService.GetSession())
                using (var transaction = session.BeginTransaction())
                {
                    cacheItems = session.CreateCriteria<PersistentPeriodicDataCruncherCache>().List<PersistentPeriodicDataCruncherCache>();
                    transaction.Commit();
                }


                // Add would throw on a repeated Key, but Key is the mapped identifier, so rows are
                // unique.
                foreach (var cache in cacheItems)
                    partialCache.Add(cache.Key, Transform(cache));



                //////////////////////////////////
                //Loading PeriodicDataCruncherCache Cache
                //////////////////////////////////

                var periodicDataCruncherCacheConfigs = DBService.FetchDatabaseItems<PeriodicDataCrucherConfigs>().ToList();

                // The indexer overwrites existing entries instead of clearing the cache, so a
                // forced run keeps entries whose rows no longer exist.
                foreach (var cache in periodicDataCruncherCacheConfigs)
                    PeriodicDataCrucherConfigs.periodicCruncherConficCache[cache.Key] = PeriodicDataCrucherConfigs.Transform(cache);


                // Set only after both loads succeed.
                IsInitialized = true;
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
            }
        }




        internal void Persist<F, T>()
        where F : class
        where T : class
        {
            // F and T only satisfy the constraints of Transform; the row is built from this
            // instance alone and saved under its key.
            DBService.TryInsertOrUpdate(Transform<F, T>(this));
        }

        /// <summary>
        /// Assumes the detected-mapping dictionary exists. updateNeeded is only ever set to true,
        /// so one flag can gather changes over many calls. On an empty map, (A, B) adds A with [B]
        /// and sets the flag; repeating (A, B) changes nothing; (A, null) registers A alone.
        /// </summary>
        internal void StoreMapping(string fromProperty, string toProperty, ref bool updateNeeded)
        {
            try
            {
                //If not found , first update/generate from key 
                if (fromTableColumnToTableColumnDetectedMappingProperties.NotContainsKey(fromProperty))
                {
                    fromTableColumnToTableColumnDetectedMappingProperties[fromProperty] = new List<string>();
                    updateNeeded = true;
                }

                if (toProperty != null)
                {
                    if (!fromTableColumnToTableColumnDetectedMappingProperties[fromProperty].Contains(toProperty))
                    {
                        fromTableColumnToTableColumnDetectedMappingProperties[fromProperty].Add(toProperty);
                        updateNeeded = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public static string getKey<F, T>()
        {
            // Joins the fixed prefix and the simple names of F and T with hyphens: F = Foo and T =
            // Bar give the prefix followed by Foo-Bar.
            return "O365-" + typeof(F).Name + "-" + typeof(T).Name;
        }

        /// <summary>
        /// key is not copied, so the result is identified only by the dictionary key it is stored
        /// under. scopePropertyInfo and the detected mappings are guarded against null columns.
        /// </summary>
        public static PersistentPeriodicCacheHelper Transform(PersistentPeriodicDataCruncherCache cache)
        {
            return new PersistentPeriodicCacheHelper
            {
                TypeNameWithDatePropertyName = (Dictionary<string, string>)JsonConvert.DeserializeObject(cache.TypeNameWithDatePropertyName, typeof(Dictionary<string, string>)),
                TypeNameWithPeriodPropertyName = (Dictionary<string, string>)JsonConvert.DeserializeObject(cache.TypeNameWithPeriodPropertyName, typeof(Dictionary<string, string>)),
                TypeNameWithProjectionAndPropertyName = (Dictionary<string, List<ProjectionPropertyMap>>)JsonConvert.DeserializeObject(cache.TypeNameWithProjectionAndPropertyName, typeof(Dictionary<string, List<ProjectionPropertyMap>>)),
                PeriodTypes = (List<PeriodType>)JsonConvert.DeserializeObject(cache.PeriodTypes, typeof(List<PeriodType>)),
                scopePropertyInfo = cache.scopePropertyInfo == null ? null : (Dictionary<string, List<string>>)JsonConvert.DeserializeObject(cache.scopePropertyInfo, typeof(Dictionary<string, List<string>>)),
                nextAggregationStartTime = (Dictionary<PeriodType, DateTime>)JsonConvert.DeserializeObject(cache.nextAggregationStartTime, typeof(Dictionary<PeriodType, DateTime>)),
                isFromDecorations = cache.isFromDecorations,
                fromTableColumnToTableColumnDetectedMappingProperties = cache.fromTableColumnToTableColumnDetectedMappingProperties == null ? null : (Dictionary<string, List<string>>)JsonConvert.DeserializeObject(cache.fromTableColumnToTableColumnDetectedMappingProperties, typeof(Dictionary<string, List<string>>))
            };
        }

        private static Type GetFieldType(string fieldName)
        {
            // GetField returns null for an unknown name, so the FieldType access then throws.
            return typeof(PersistentPeriodicCacheHelper).GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).FieldType;
        }
        /// <summary>
        /// Null fields are written as the JSON text null, which reads back as null.
        /// </summary>
        public static PersistentPeriodicDataCruncherCache Transform<F, T>(PersistentPeriodicCacheHelper config)
        where F : class
        where T : class
        {
            return new PersistentPeriodicDataCruncherCache
            {
                TypeNameWithDatePropertyName = JsonConvert.SerializeObject(config.TypeNameWithDatePropertyName),
                TypeNameWithPeriodPropertyName = JsonConvert.SerializeObject(config.TypeNameWithPeriodPropertyName),
                TypeNameWithProjectionAndPropertyName = JsonConvert.SerializeObject(config.TypeNameWithProjectionAndPropertyName),
                PeriodTypes = JsonConvert.SerializeObject(config.PeriodTypes),
                scopePropertyInfo = JsonConvert.SerializeObject(config.scopePropertyInfo),
                nextAggregationStartTime = JsonConvert.SerializeObject(config.nextAggregationStartTime),
                isFromDecorations = config.isFromDecorations,
                Key = config.key,
                fromTableColumnToTableColumnDetectedMappingProperties = JsonConvert.SerializeObject(config.fromTableColumnToTableColumnDetectedMappingProperties)
            };
        }

        /// <summary>
        /// The record written here lacks nextAggregationStartTime, isFromDecorations and the
        /// detected mappings. The save comes first, so a forced Initialize in the next step already
        /// loads the new row.
        /// </summary>
        public static void AlterMapping<F, T>(PersistentPeriodicCacheHelper config)
        where F : class
        where T : class
        {
            try
            {
                PeriodicDataCrucherConfigs _config = new PeriodicDataCrucherConfigs();
                _config.TypeNameWithDatePropertyName = JsonConvert.SerializeObject(config.TypeNameWithDatePropertyName);
                _config.TypeNameWithPeriodPropertyName = JsonConvert.SerializeObject(config.TypeNameWithPeriodPropertyName);
                _config.TypeNameWithProjectionAndPropertyName = JsonConvert.SerializeObject(config.TypeNameWithProjectionAndPropertyName);
                _config.PeriodTypes = JsonConvert.SerializeObject(config.PeriodTypes);
                _config.scopePropertyInfo = JsonConvert.SerializeObject(config.scopePropertyInfo);
                _config.Key = config.key;

                DBService.TryInsertOrUpdate(_config);

                //if not initialized then will not affect previous , patch this part
                if (!IsInitialized) Initialize(true);

                // Remove followed by Add amounts to overwriting the entry, so the latest
                // successful call for a key wins.
                if (PeriodicDataCrucherConfigs.periodicCruncherConficCache.NotContainsKey(_config.Key))
                    PeriodicDataCrucherConfigs.periodicCruncherConficCache.Add(_config.Key, PeriodicDataCrucherConfigs.Transform(_config));
                else
                {
                    PeriodicDataCrucherConfigs.periodicCruncherConficCache.Remove(_config.Key);
                    PeriodicDataCrucherConfigs.periodicCruncherConficCache.Add(_config.Key, PeriodicDataCrucherConfigs.Transform(_config));
                }
            }
            catch (Exception ex)
            {
                // Failures are logged, not rethrown, so a caller that invoked this through
                // reflection sees no exception.
                Log.Error("PersistentPeriodicCacheHelper Preparation failed " + ex.ToJsonString());
            }
        }
    }
}
