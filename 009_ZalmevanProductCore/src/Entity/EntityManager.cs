/*
 * Builds and serves a process-wide registry of entity types that implement IEntity. Initialize
 * scans for those classes, optionally limited to one plugin's assembly prefix and namespace, and
 * reads each type's PersistentModelInfo entry to cache its display-name property, scope property
 * and main report id. The lookup methods and the counting methods read these static caches, so
 * Initialize must have run before they return meaningful results. Counting builds an NHibernate
 * row-count criteria query per entity type, filtered by scope value, partition and the main
 * report's filters.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using NHibernate;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using System.Data;

namespace Zalmevan.ProductCore.Entity
{
    /// <summary>
    /// Manages and holds all entity types those are implemented from 'Zalmevan.Configurations.Entities.IEntity'. <br></br>
    /// Note: Other assemblies extending the main product may also have entity type implementations.
    /// </summary>
    public static class EntityManager
    {
        /// <summary>
        /// Registered entity types in discovery order; IsEntity checks membership here.
        /// </summary>
        private static readonly List<Type> Entities = new();
        /// <summary>
        /// Main report id per entity type; only nonzero ids are stored, so presence of a key means
        /// a report is configured.
        /// </summary>
        private static readonly Dictionary<Type, int> MainReportId = new();
        /// <summary>
        /// Display-name property per entity type; a null value means the type has no usable string
        /// name property.
        /// </summary>
        private static readonly Dictionary<Type, PropertyInfo> nameColumnInfo = new();
        /// <summary>
        /// Scope property per entity type, present only for types whose model info names a scope
        /// column.
        /// </summary>
        private static readonly Dictionary<Type, PropertyInfo> ScopePropertyInfo = new();
        private static bool isInitialized;


        /// <summary>
        /// Program initialization
        /// </summary>
        public static bool Initialize(bool forceInitialize = false, Type pluginStateController = null)
        {
            if (isInitialized == false || forceInitialize)
            {
                // The flag stays false while the scan runs and becomes true only after the loop,
                // so a forced rerun re-analyzes the types and overwrites their dictionary entries.
                isInitialized = false;
                Log.Info($"Initializing Entity Manager...for {pluginStateController?.Assembly}");

                string entityAssemblyNamePrefix = null;
                string entityTypeNamespace = null;
                if (pluginStateController != null)
                {
                    // For a plugin namespace such as "A.B.C" the prefix is "A" and the namespace
                    // filter is "A.B.C".
                    entityAssemblyNamePrefix = pluginStateController.Namespace.Split('.')[0];
                    entityTypeNamespace = pluginStateController.Namespace;
                }

                foreach (Type entityType in 
                    InterfaceUtil.GetImplementedClasses(typeof(IEntity), entityAssemblyNamePrefix, 
                                                        entityTypeNamespace))
                {
                    try
                    {
                        // The type is registered before analysis, so it remains an entity even if
                        // reading its model info below throws and is caught.
                        Entities.Add(entityType);

                        Log.Info($"Analyzing {entityType}");

                        var mainColumnForDisplay
                            = PersistentModelInfo.Items[entityType.FullName].mainColumnForDisplay;
                        // An empty or null display column gives null; GetProperty also gives null
                        // when no property has that name.
                        nameColumnInfo[entityType] = mainColumnForDisplay.IsNullOrEmpty() ? 
                            null : entityType.GetProperty(mainColumnForDisplay);

                        // Only string properties are kept, so GetEntityName can return the value's
                        // ToString without type checks.
                        if (nameColumnInfo[entityType] != null
                            && (nameColumnInfo[entityType].PropertyType != typeof(string)))
                        {
                            //returning null means name property unavailable.
                            Log.Info($"Name property must be string type {entityType}.{nameColumnInfo[entityType].Name}");
                            nameColumnInfo[entityType] = null;
                        }

                        if (PersistentModelInfo.Items.ContainsKey(entityType.FullName)
                            && PersistentModelInfo.Items[entityType.FullName] != null)
                        {
                            if (PersistentModelInfo.Items[entityType.FullName].scopeColumn != null)
                                ScopePropertyInfo[entityType] =
                                    entityType.GetProperty(PersistentModelInfo.Items[entityType.FullName].scopeColumn);

                            //assign entity main report
                            if (PersistentModelInfo.Items[entityType.FullName].mainReport != 0)
                                MainReportId[entityType] = PersistentModelInfo.Items[entityType.FullName].mainReport;
                        }
                    }
                    catch (Exception exception)
                    {
                        // A failure for one type is logged and the scan moves on to the next type.
                        Log.Exception(exception, "Exception occured while processing entity: " + entityType.Name);
                    }
                }

                isInitialized = true;
            }

            // Returns true once a scan has completed, even if individual types failed.
            return isInitialized;
        }

        public static bool IsEntity<T>()
        {
            return IsEntity(typeof(T));
        }

        public static bool IsEntity(Type type)
        {
            return Entities.Contains(type);
        }

        internal static int GetScopeId<E>(E obj)
            where E : IEntity
        {
            // Throws KeyNotFoundException when E has no scope entry; a null entry (scope column
            // not found on the type) yields 0 instead of a scope id.
            return ScopePropertyInfo[typeof(E)] != null
                       ? (int)ScopePropertyInfo[typeof(E)].GetValue(obj)
                       : 0;
        }

        internal static PropertyInfo GetScopePropertyInfo<E>() where E : IEntity
        {
            return ScopePropertyInfo[typeof(E)];
        }

        public static List<Type> GetEntityTypes()
        {
            // Returns the live registry list itself, so changes made by a caller change the
            // registry.
            return Entities;
        }

        public static PropertyInfo GetNamePropertyInfo<E>()
        {
            //returns null if entity type is invalid or primary key name property is unavailable.
            return GetNamePropertyInfo(typeof(E));
        }

        public static PropertyInfo GetNamePropertyInfo(Type type)
        {
            // The ContainsKey check covers entity types whose analysis threw before their name
            // entry was written.
            return IsEntity(type) && nameColumnInfo.ContainsKey(type)
                       ? nameColumnInfo[type] //returning null means name property unavailable.
                       : null;
        }


        public static string GetEntityName<T>(T obj)
        {
            // Null is returned for non-entities, for types without a name property and when the
            // property value is null.
            return IsEntity<T>() ? nameColumnInfo[typeof(T)]?.GetValue(obj)?.ToString() : null;
        }

        /// <summary>
        /// The open generic GetEntityCount&lt;E&gt; definition, looked up once so
        /// GetEntityCountForType can close it over a runtime Type.
        /// </summary>
        private static readonly MethodInfo GetEntityCountMethodInfo = typeof(EntityManager).GetMethod("GetEntityCount",
                                                                                                      BindingFlags.Public |
                                                                                                      BindingFlags.Static);

        public static void ApplyEntityCriteria<E>(ICriteria criteria) where E : IEntity
        {
            // Only types with a configured main report get its filters added to the query.
            if (MainReportId.ContainsKey(typeof(E)) && MainReportId[typeof(E)] != 0)
            {
                var reportConfig = ReportConfigCache.Get(MainReportId[typeof(E)]);
                // A report without filters leaves the criteria unchanged; otherwise the filters
                // are built into a new Conjunction and added as a single criterion.
                if (reportConfig.filters != null)
                    criteria.Add(ReportHelper.GetFilterCriteria(reportConfig, new Conjunction(), reportConfig.filters));
            }
        }

        public static int GetEntityCountForType(Type type, int scopeValue)
        {
            // Invokes GetEntityCount<type>(scopeValue) by reflection with no target instance
            // because the method is static; its result is unboxed as an int.
            var instanceName = GenericUtil.InvokeGenericMethod(GetEntityCountMethodInfo, type, null,
                                                          scopeValue);
            return (int)instanceName!;
        }

        public static int GetEntityCount<E>(int scopeValue )where E : IEntity
        {
            try
            {
                using (ISession session = DBService.GetSession(false))
                {
                    // The RowCount projection makes the query return a single count row instead of
                    // entities.
                    ICriteria criteria = session.CreateCriteria(typeof(E)).SetProjection(Projections.RowCount());
                    // The scope property's name is used as the criteria property path; a type
                    // without a scope entry throws KeyNotFoundException here.
                    criteria.Add(Restrictions.Eq(ScopePropertyInfo[typeof(E)].Name, scopeValue));
                    // Partition records are counted only within the partition id returned for E.
                    if (typeof(IPartitionRecord).IsAssignableFrom(typeof(E)))
                        criteria.Add(Restrictions.Eq("partitionId", PartitionRecordManager.GetUpdatedPartitionId<E>()));
                    ApplyEntityCriteria<E>(criteria);
                    // The single projected row holds the count.
                    return criteria.List<int>()[0];
                }
            }
            catch (KeyNotFoundException)
            {
                Log.Error("ScopePropertyInfo not found for Entity " + typeof(E).Name);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            // Any failure yields 0, the same value as an empty result.
            return 0;
        }
    }
}
