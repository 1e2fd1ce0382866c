/*
 * Turns a column-level description of an aggregation (date column, period column, projected
 * properties, scope columns, key and period types) into a PersistentPeriodicCacheHelper. It then
 * passes that config to PersistentPeriodicCacheHelper.AlterMapping, closed over the caller's types
 * through reflection. Add registers one type that is both source and target; AddWithFT registers
 * the source type T and the target type F under the same column names. Every map in the config is
 * keyed by the simple type name. Both methods log and swallow any exception, so a caller gets no
 * failure signal.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;

namespace Zalmevan.ProductCore.Essentials.PeriodicAggregator
{
    public class PeriodicAggregatorApi
    {
        /// <summary>
        /// Handles to the open generic methods, so code holding only runtime Type objects can close
        /// them with MakeGenericMethod and invoke them.
        /// </summary>
        public static readonly MethodInfo AddMethodInfo = typeof(PeriodicAggregatorApi).GetMethod("Add", BindingFlags.Public | BindingFlags.Static);
        public static readonly MethodInfo AddMethodInfoWithFT = typeof(PeriodicAggregatorApi).GetMethod("AddWithFT", BindingFlags.Public | BindingFlags.Static);
        public static void Add<T>(string dateColumn, string periodColumn, Dictionary<string, ProjectionType> projectionProperties, List<string> scopeColumn = null, string keyName = null, List<PeriodType> periodTypes = null)
        {
            try
            {
                string toTypeName = typeof(T).Name;

                PersistentPeriodicCacheHelper config = new PersistentPeriodicCacheHelper();

                // Without keyName the key stays null, and AlterMapping uses it both as the
                // persisted record's Id and as the cache dictionary key.
                if (keyName != null) config.key = keyName;

                config.TypeNameWithDatePropertyName = new Dictionary<string, string>();
                config.TypeNameWithDatePropertyName.Add(toTypeName, dateColumn);

                config.TypeNameWithPeriodPropertyName = new Dictionary<string, string>();
                config.TypeNameWithPeriodPropertyName.Add(toTypeName, periodColumn);

                config.TypeNameWithProjectionAndPropertyName = new Dictionary<string, List<PersistentPeriodicCacheHelper.ProjectionPropertyMap>>();
                config.TypeNameWithProjectionAndPropertyName.Add(toTypeName, new List<PersistentPeriodicCacheHelper.ProjectionPropertyMap>());

                foreach (var projectionProperty in projectionProperties)
                {
                    config.TypeNameWithProjectionAndPropertyName[toTypeName].Add(new PersistentPeriodicCacheHelper.ProjectionPropertyMap(projectionProperty.Key, projectionProperty.Value));
                }

                config.scopePropertyInfo = new Dictionary<string, List<string>>();
                // With no scope columns the map is left empty rather than null, so it serializes
                // as an empty JSON object.
                if(scopeColumn != null) config.scopePropertyInfo[toTypeName] = scopeColumn;


                // An empty list is treated like null: both fall back to Year and Month.
                if (periodTypes != null && periodTypes.Count > 0) config.PeriodTypes = periodTypes;
                else config.PeriodTypes = new List<PeriodType> { PeriodType.Year, PeriodType.Month };


                // T fills both generic slots of AlterMapping, and the static method is invoked
                // with a null target.
                MethodInfo methodInfo = PersistentPeriodicCacheHelper.PeriodicDataCruncherAlterMapping.MakeGenericMethod(typeof(T), typeof(T));
                object[] args = new object[] { config };

                methodInfo.Invoke(null, args);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Note the order: T is the source and F the target, and AlterMapping is closed as &lt;F,
        /// T&gt;. If both types have the same simple name, the second Add on each dictionary
        /// throws, the exception is logged and nothing is registered.
        /// </summary>
        public static void AddWithFT<F, T>(string dateColumn, string periodColumn, Dictionary<string, ProjectionType> projectionProperties, List<string> scopeColumn = null, string keyName = null, List<PeriodType> periodTypes = null)
        {
            try
            {
                string fromTypeName = typeof(T).Name; /// Important: Same as decorated class, its being used to get property Info.
                string toTypeName = typeof(F).Name;


                PersistentPeriodicCacheHelper config = new PersistentPeriodicCacheHelper();

                if (keyName != null) config.key = keyName;

                config.TypeNameWithDatePropertyName = new Dictionary<string, string>();
                config.TypeNameWithDatePropertyName.Add(fromTypeName, dateColumn);
                config.TypeNameWithDatePropertyName.Add(toTypeName, dateColumn);

                config.TypeNameWithPeriodPropertyName = new Dictionary<string, string>();
                config.TypeNameWithPeriodPropertyName.Add(fromTypeName, periodColumn);
                config.TypeNameWithPeriodPropertyName.Add(toTypeName, periodColumn);

                config.TypeNameWithProjectionAndPropertyName = new Dictionary<string, List<PersistentPeriodicCacheHelper.ProjectionPropertyMap>>();
                config.TypeNameWithProjectionAndPropertyName.Add(fromTypeName, new List<PersistentPeriodicCacheHelper.ProjectionPropertyMap>());
                config.TypeNameWithProjectionAndPropertyName.Add(toTypeName, new List<PersistentPeriodicCacheHelper.ProjectionPropertyMap>());

                foreach (var projectionProperty in projectionProperties)
                {
                    config.TypeNameWithProjectionAndPropertyName[fromTypeName].Add(new PersistentPeriodicCacheHelper.ProjectionPropertyMap(projectionProperty.Key, projectionProperty.Value));
                } 
                
                // The target list drops the scope-combinations column and maps each remaining
                // property to a target property of the same name. For example, projections
                // {Amount, that column} give the source two entries and the target one, Amount to
                // Amount.
                foreach (var projectionProperty in projectionProperties)
                {
                    if (!projectionProperty.Key.Equals(PuRuleTableCreator.SCOPE_COMBINATIONS_COLUMN_NAME))
                        config.TypeNameWithProjectionAndPropertyName[toTypeName].Add(new PersistentPeriodicCacheHelper.ProjectionPropertyMap(projectionProperty.Key, projectionProperty.Value, projectionProperty.Key));
                }

                config.scopePropertyInfo = new Dictionary<string, List<string>>();
                // Both type names share the same list instance.
                if(scopeColumn != null)
                {
                    config.scopePropertyInfo[fromTypeName] = scopeColumn;
                    config.scopePropertyInfo[toTypeName] = scopeColumn;
                } 

                if (periodTypes != null && periodTypes.Count > 0) config.PeriodTypes = periodTypes;
                else config.PeriodTypes = new List<PeriodType> { PeriodType.Year, PeriodType.Month };


                MethodInfo methodInfo = PersistentPeriodicCacheHelper.PeriodicDataCruncherAlterMapping.MakeGenericMethod(typeof(F), typeof(T));
                object[] args = new object[] { config };

                methodInfo.Invoke(null, args);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }
}
