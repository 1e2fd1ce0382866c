/*
 * Keeps a static registry that pairs each monitoring entity class with the entity class it
 * monitors, along with the reflected property mappings between the two. The static constructor
 * scans every subclass of MonitoringEntity<> and registers it against its generic argument.
 * Register records the pair, caches the id properties, and sorts each MapFromEntity property into
 * either the id map or the non-id map. Most lookups index these dictionaries directly, so they
 * throw for types that were never registered. HavingProperDBMappings then checks that each type's
 * NHibernate mapping persists the properties these maps and interfaces depend on.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Entity.Sync;
using Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Mgmt;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System.Reflection;


namespace Zalmevan.ProductCore.Entity.Monitoring
{
    public static class MonitoringEntityManager
    {
        /// <summary>
        ///  stores monitoring entity class as key ,monitored entity class as value
        /// </summary>
        static Dictionary<Type, Type> EntityByMonitoringEntity = new Dictionary<Type, Type>();

        /// <summary>
        ///  key monitoring entity type, value : a dictionary of monitoring entity id property &
        ///  monitored entity id property
        /// </summary>
        static Dictionary<Type, Dictionary<PropertyInfo, PropertyInfo>> MappedIds = new Dictionary<Type, Dictionary<PropertyInfo, PropertyInfo>>();

        /// <summary>
        ///  key monitoring entity type, value : a dictionary of monitoring entity id name &
        ///  monitoring entity id property
        /// </summary>
        static Dictionary<Type, Dictionary<string, PropertyInfo>> IdProperties;

        /// <summary>
        ///  key monitoring entity type, value : a dictionary of monitoring entity non
        ///  id properties & monitored entity non id properties
        /// </summary>
        static Dictionary<Type, Dictionary<PropertyInfo, PropertyInfo>> MappedProperties;

        /// <summary>
        /// Cleared at the start of a run and set again only when the whole scan finishes without an
        /// exception.
        /// </summary>
        static bool isInitialized = false;

        /// <summary>
        /// Register writes into IdProperties and MappedProperties, so both must exist before
        /// Initialize runs. The other two dictionaries come from field initializers, which run
        /// before this body.
        /// </summary>
        static MonitoringEntityManager()
        {
            IdProperties = new Dictionary<Type, Dictionary<string, PropertyInfo>>();
            MappedProperties = new Dictionary<Type, Dictionary<PropertyInfo, PropertyInfo>>();

            Initialize();
        }

        public static void RegisterType<M, E>()
            where M : IMonitoringEntity
            where E : global::Zalmevan.Configurations.Entities.IEntity
        {
            RegisterType(typeof(M), typeof(E));
        }

        public static void RegisterType<M>(Type entityType) where M : IMonitoringEntity
        {
            RegisterType(typeof(M), entityType);
        }

        /// <summary>
        /// Accepts only a concrete class implementing IMonitoringEntity paired with a type
        /// implementing IEntity; any other pair returns false. An already registered type keeps its
        /// first pairing and existing maps, and the call still returns true.
        /// </summary>
        public static bool RegisterType(Type monitoringEntityType, Type entityType)
        {
            if (monitoringEntityType.IsClass && monitoringEntityType.IsAbstract == false && typeof(IMonitoringEntity).IsAssignableFrom(monitoringEntityType) &&
                typeof(Zalmevan.Configurations.Entities.IEntity).IsAssignableFrom(entityType))
            {
                if (EntityByMonitoringEntity.ContainsKey(monitoringEntityType) == false)
                {
                    EntityByMonitoringEntity.Add(monitoringEntityType, entityType);
                    MonitoringEntity.Types.Add(monitoringEntityType.FullName, monitoringEntityType);

                    IdProperties[monitoringEntityType] = new Dictionary<string, PropertyInfo>();
                    // Id names come from EntityExtension; a name with no matching public property
                    // is cached with a null PropertyInfo.
                    foreach (var item in EntityExtension.GetIdProperties(monitoringEntityType))
                        IdProperties[monitoringEntityType][item] = monitoringEntityType.GetProperty(item);

                    // Empty maps are created up front so RegisterMappedProperty can write to them
                    // without extra checks.
                    MappedIds[monitoringEntityType] = new Dictionary<PropertyInfo, PropertyInfo>();
                    MappedProperties[monitoringEntityType] = new Dictionary<PropertyInfo, PropertyInfo>();
                }
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Resolves both names by reflection, on the monitoring type and on its registered entity
        /// type. An unknown name becomes null, and the overload below logs it.
        /// </summary>
        public static void RegisterMappedProperty(Type monitoringEntityType, string monitoringEntityPropertyName, string entityPropertyName)
        {
            if (monitoringEntityType != null && EntityByMonitoringEntity.ContainsKey(monitoringEntityType))
                RegisterMappedProperty(monitoringEntityType, monitoringEntityType.GetProperty(monitoringEntityPropertyName), EntityByMonitoringEntity[monitoringEntityType].GetProperty(entityPropertyName));
            else
            {
                Log.Error(monitoringEntityType == null ? "Monitoring entity type is null." : monitoringEntityType.Name + " is not registered.");
            }
        }

        public static void RegisterMappedProperty<M>(PropertyInfo monitoringEntityProperty, PropertyInfo entityProperty) where M : IMonitoringEntity
        {
            RegisterMappedProperty(typeof(M), monitoringEntityProperty, entityProperty);
        }
        /// <summary>
        /// Unwraps Nullable&lt;T&gt; to T and leaves any other type unchanged, so an int? property
        /// and an int property pass the equality check below.
        /// </summary>
        private static Type GetUnderlyingTypeIfNullable(Type type)
        {
            try
            {
                Type underlyingType = Nullable.GetUnderlyingType(type);
                if (underlyingType != null)
                {
                    return underlyingType;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return type;
        }

        /// <summary>
        /// Checks run in order: the type is registered, both properties are non-null, and the types
        /// are equal after unwrapping nullables. A monitoring property whose name is a cached id
        /// name goes to MappedIds and any other property goes to MappedProperties. Mapping the same
        /// monitoring property again replaces its entity property.
        /// </summary>
        public static void RegisterMappedProperty(Type monitoringEntityType, PropertyInfo monitoringEntityProperty, PropertyInfo entityProperty)
        {

            if (EntityByMonitoringEntity.ContainsKey(monitoringEntityType))
            {
                if (monitoringEntityProperty != null && entityProperty != null)
                {
                    Type monitoringEntityPropertyType = GetUnderlyingTypeIfNullable(monitoringEntityProperty.PropertyType);
                    Type entityPropertyType = GetUnderlyingTypeIfNullable(entityProperty.PropertyType);

                    if (monitoringEntityPropertyType == entityPropertyType)
                    {
                        if (IdProperties[monitoringEntityType].ContainsKey(monitoringEntityProperty.Name))
                            MappedIds[monitoringEntityType][monitoringEntityProperty] = entityProperty;
                        else
                            MappedProperties[monitoringEntityType][monitoringEntityProperty] = entityProperty;

                    }
                    else
                        Log.Error($"type of mapped entity property & monitoring entity property must be same. ({entityProperty.PropertyType}) {entityProperty.ReflectedType.Name}.{entityProperty.Name} != ({monitoringEntityProperty.PropertyType}) {monitoringEntityType.Name}.{monitoringEntityProperty.Name}");
                }
                else
                {
                    Log.Error(monitoringEntityProperty == null ? (entityProperty != null ? "Monitoring entity property is null" : "Monitoring entity property is null and entity property is null") : "Entity property is null");
                }
            }
            else
                Log.Error(monitoringEntityType.Name + " is not registered.");
        }


        /// <summary>
        /// Forwards to CostableEntityManager only for a registered type with a config; otherwise it
        /// logs and does nothing. costablePropertyInfo is passed on without a null check here.
        /// </summary>
        public static void RegisterCostablePropertyConfig(Type monitoringEntityType, PropertyInfo costablePropertyInfo, CostablePropertyConfig costablePropertyConfig)
        {
            if (monitoringEntityType != null && EntityByMonitoringEntity.ContainsKey(monitoringEntityType) && costablePropertyConfig != null)
                CostableEntityManager.RegisterCostablePropertyConfig(monitoringEntityType, costablePropertyInfo, costablePropertyConfig);
            else
            {
                Log.Error(
                monitoringEntityType == null ? "MonitoringEntity is null." : (!EntityByMonitoringEntity.ContainsKey(monitoringEntityType) ? "MonitoringEntity:" + monitoringEntityType.Name + " is not registered." : monitoringEntityType == null ? "MonitoringEntityProperty is null." : "Null expression to compute required token."));
            }
        }



        /// <summary>
        /// Stops when registration is rejected. For each property carrying MapFromEntity, the
        /// attribute's EntityPropertyName is looked up on the entity type. A missing name is logged
        /// and skipped while the remaining properties still get mapped.
        /// </summary>
        public static void Register(Type monitoringEntityType, Type entityType)
        {
            if (RegisterType(monitoringEntityType, entityType) == false)
                return;

            foreach (var property in monitoringEntityType.GetProperties().Where(p => p.GetCustomAttributes<MapFromEntity>().Any()))
            {
                MapFromEntity attribute = property.GetCustomAttribute<MapFromEntity>();

                PropertyInfo property1 = entityType.GetProperty(attribute.EntityPropertyName);
                if (property1 == null)
                {
                    Log.Error($"property:{attribute.EntityPropertyName} not found in {entityType.Name} that you mapped for {monitoringEntityType.Name}.{property.Name}");
                    continue;
                }
                RegisterMappedProperty(monitoringEntityType, property, property1);
            }
        }

        /// <summary>
        /// Does its work once unless forced. An exception during the scan is logged and leaves
        /// isInitialized false, so the return value tells whether the scan completed.
        /// </summary>
        private static bool Initialize(bool forceInitialize = false)
        {
            try
            {
                if (isInitialized == false || forceInitialize)
                {
                    isInitialized = false;

                    // Each subclass is registered against its base type's first generic argument;
                    // for example, a class declared as Foo : MonitoringEntity<Bar> pairs Foo with
                    // Bar.
                    Log.Info("Initializing Entity Tracker...");

                    // Register Monitoring Entites & their entities
                    foreach (var monitoringEntityType in ClassUtil.GetInheritedClasses(typeof(MonitoringEntity<>), null))
                        Register(monitoringEntityType, monitoringEntityType.BaseType.GetGenericArguments()[0]);

                    isInitialized = true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return isInitialized;
        }

        /// <summary>
        /// Logs and returns false at the first problem. Returns true only when every type in
        /// MonitoringEntity.Types passes three checks. First, its NHibernate id count matches the
        /// cached id count and every cached id is persisted as a key. Second, every property of
        /// each listed interface it implements is persisted. Third, every costable property is
        /// persisted.
        /// </summary>
        public static bool HavingProperDBMappings()
        {
            // Hence these interface should contain at least implementer should not have less properties than these interface
            var interfaceTypes = new HashSet<Type> { typeof(IMonitoringEntity), typeof(ICostableEntity), typeof(ISyncQueueEntity) };

            // Cache interface properties to avoid repeated reflection
            var interfaceTypePropertyNames = new Dictionary<Type, string[]>();
            // Interface property names are read once here and reused for every entity type checked
            // below.
            foreach (var interfaceType in interfaceTypes)
                interfaceTypePropertyNames.Add(interfaceType, interfaceType.GetProperties().Select(p => p.Name).ToArray());

            // Types are taken from MonitoringEntity.Types; GetIdProperties indexes IdProperties,
            // which throws KeyNotFoundException for a type not added through RegisterType.
            foreach (var monitoringEntity in MonitoringEntity.Types.Values)
            {
                var idPropertyNames = PersistentManager.NHibernatePersistentManager.GetIdProperties(monitoringEntity);
                var propertyNames = PersistentManager.NHibernatePersistentManager.GetProperties(monitoringEntity);

                // Assert: id properties count
                if (idPropertyNames.Count() != GetIdProperties(monitoringEntity).Count())
                {
                    Log.Error($"There is a composed id mismatch in {monitoringEntity}");
                    return false;
                }
                foreach (var item in GetIdProperties(monitoringEntity))
                    if (idPropertyNames.Contains(item.Name) == false)
                    {
                        Log.Error($"'{monitoringEntity.Name}.{item.Name}' property must be persisted as primary key.");
                        return false;
                    }


                //Assert: interface properties
                foreach (var interfaceType in interfaceTypes)
                    if (interfaceType.IsAssignableFrom(monitoringEntity))
                        foreach (var item in interfaceTypePropertyNames[interfaceType])
                            if (propertyNames.Contains(item) == false)
                            {
                                Log.Error($"'{monitoringEntity.Name}.{item}' property must be persisted.");
                                return false;
                            }

                //Assert: Costable monitored entity
                foreach (var item in Costing.CostableEntityManager.GetCostableProperties(monitoringEntity).Select(p => p.Name))
                    if (propertyNames.Contains(item) == false)
                    {
                        Log.Error($"'{monitoringEntity.Name}.{item}' property must be persisted.");
                        return false;
                    }

            }

            return true;
        }

        /// <summary>
        /// Returns a lazy projection over the live registry, yielding monitoring-to-monitored type
        /// pairs only when enumerated.
        /// </summary>
        public static IEnumerable<KeyValuePair<Type, Type>> GetEnumerator()
        {
            return EntityByMonitoringEntity.Select(kvp => kvp);
        }

        public static IEnumerable<Type> GetMonitoringEntities()
        {
            return EntityByMonitoringEntity.Select(kvp => kvp.Key);
        }

        public static bool IsMonitoringEntity<M>() where M : IMonitoringEntity
        {
            return IsMonitoringEntity(typeof(M));
        }

        public static bool IsMonitoringEntity(Type mEntityType)
        {
            return EntityByMonitoringEntity.ContainsKey(mEntityType);
        }

        public static Type GetMonitoredEntityTypeOf<M>() where M : IMonitoringEntity
        {
            return GetMonitoredEntityTypeOf(typeof(M));
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unregistered type; IsMonitoringEntity can be checked
        /// first.
        /// </summary>
        public static Type GetMonitoredEntityTypeOf(Type mEntityType)
        {
            return EntityByMonitoringEntity[mEntityType];
        }

        public static Dictionary<PropertyInfo, PropertyInfo> GetMappedIdProperties<M>() where M : IMonitoringEntity
        {
            return GetMappedIdProperties(typeof(M));
        }

        /// <summary>
        /// Returns the live cached map rather than a copy, so changes made by a caller affect every
        /// later lookup.
        /// </summary>
        public static Dictionary<PropertyInfo, PropertyInfo> GetMappedIdProperties(Type mEntityType)
        {
            return MappedIds[mEntityType];
        }

        public static Dictionary<PropertyInfo, PropertyInfo> GetMappedProperties<M>() where M : IMonitoringEntity
        {
            return GetMappedProperties(typeof(M));
        }

        public static Dictionary<PropertyInfo, PropertyInfo> GetMappedProperties(Type mEntityType)
        {
            return MappedProperties[mEntityType];
        }

        /// <summary>
        /// Merges the id and non-id mappings into a new dictionary. If EntityManager reports a name
        /// property on the monitored type, IEntity.Name is also mapped to that property.
        /// </summary>
        public static Dictionary<PropertyInfo, PropertyInfo> GetAllMappedProperties<M>() where M : IMonitoringEntity
        {
            var mappedProperties = new Dictionary<PropertyInfo, PropertyInfo>();
            mappedProperties.Add(GetMappedIdProperties<M>());
            mappedProperties.Add(GetMappedProperties<M>());

            // Exceptional property mapping
            PropertyInfo entityPropertyName = EntityManager.GetNamePropertyInfo(GetMonitoredEntityTypeOf(typeof(M)));
            if (entityPropertyName != null)
                mappedProperties.Add(typeof(Zalmevan.Configurations.Entities.IEntity).GetProperty("Name"), entityPropertyName);

            return mappedProperties;
        }

        public static IEnumerable<PropertyInfo> GetIdProperties(Type mEntityType)
        {
            // Returns the live Values of the cached map, including null entries for id names that
            // had no public property.
            return IdProperties[mEntityType].Values;
        }

        public static Dictionary<string, PropertyInfo> GetIdPropertiesDictionary(Type mEntityType)
        {
            return IdProperties[mEntityType];
        }
    }
}
