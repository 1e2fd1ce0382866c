/*
 * Loads object-usage configuration into a static three-level cache: source type name, then used-on
 * type name, then category, then a UsedOnObjectInfo holding property mappings. LoadCache reads the
 * configured mappings, resolves each name to a persistent type, and registers one info per
 * category with its source-to-mapper property pairs. GetUsedOnObjectsInfo serves lookups by source
 * type and, on a hit, records the reverse pairing from used-on type to source type.
 * GetUsedOnObjectSourceTypes reads only that reverse map, so it returns results only after
 * matching GetUsedOnObjectsInfo calls. Neither dictionary has locking, and all keys are
 * Type.FullName strings.
 */
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Common;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Config;

public static class UsedOnObjectConfiguration
{
    /// <summary>
    /// Dictionary Structure:
    /// Key -> SourceObjectType : Name of Source Type object
    ///     Value -> UsedOnObjectType : Dictionary of Where Source Type Is used
    ///         Value - Key -> Category
    ///               - Value -> UsageInfo with Source & FinalDestination Type, ObjectIdsMapperInfo(value of Object id in soure type, mapper(objectid) of UsedOn Type)
    /// </summary>
    static Dictionary<string, Dictionary<string, Dictionary<string, UsedOnObjectInfo>>> usedOnObjectsInfoCache =
        new();

    /// <summary>
    /// Maps a used-on type's full name to the source types recorded for it. This map is filled only
    /// by GetUsedOnObjectsInfo hits, never by LoadCache.
    /// </summary>
    static Dictionary<string, HashSet<Type>> usedOnObjectsWithSourceObjectType = new();

    /// <summary>
    /// Adds to whatever the cache already holds without clearing it first; loading again replaces
    /// entries whose source, used-on type and category all match.
    /// </summary>
    public static void LoadCache(string configDirectory) => Initialize(configDirectory);

    /// <summary>
    /// Clears only the info cache; the reverse map of source types is left as it is.
    /// </summary>
    public static void UnloadCache() => usedOnObjectsInfoCache.Clear();

    /// <summary>
    /// The configuration is nested as source name, used-on name, category, and then a set of mapper
    /// configs. A name whose persistent type resolves to null is skipped together with everything
    /// nested under it.
    /// </summary>
    static void Initialize(string configDirectory)
    {
        var sourceTypeToUsedOnMapping = ObjectIdMapperConfig.GetObjectIdMapperConfigs(configDirectory);

        foreach (KeyValuePair<string, Dictionary<string, Dictionary<string, HashSet<ObjectIdMapperConfig>>>> sourceObjectConfig in
                 sourceTypeToUsedOnMapping)
        {
            Dictionary<string, Dictionary<string, HashSet<ObjectIdMapperConfig>>> objectIdMapperConfigsByType = sourceObjectConfig.Value;
            Type? sourceObjectType = PersistentModelInfo.Get(sourceObjectConfig.Key).PersistentTypeAsType;
            if (sourceObjectType == null)
            {
                continue;
            }

            foreach (KeyValuePair<string, Dictionary<string, HashSet<ObjectIdMapperConfig>>> objectIdMapperConfig in
                     objectIdMapperConfigsByType)
            {
                Type? usedOnObjectType = PersistentModelInfo.Get(objectIdMapperConfig.Key).PersistentTypeAsType;
                if (usedOnObjectType == null)
                {
                    continue;
                }
                var objectIdMapperInfoByCategory = objectIdMapperConfig.Value;
                foreach (KeyValuePair<string, HashSet<ObjectIdMapperConfig>> objIdMapperConfigsByCategory in
                         objectIdMapperInfoByCategory)
                {
                    // Each source, used-on and category triple gets one info object, which is
                    // registered first and then given its mappers.
                    UsedOnObjectInfo usedOnObjectInfo = RegisterUsedOnObjectInfo(
                        sourceObjectType: sourceObjectType,
                        usedOnObjectType: usedOnObjectType,
                        category: objIdMapperConfigsByCategory.Key);

                    foreach (ObjectIdMapperConfig objectIdMapper in objIdMapperConfigsByCategory.Value)
                    {
                        usedOnObjectInfo.AddObjectIdMapper(objectIdMapper.SourceObjectId, objectIdMapper.UsedOnMapperId);
                    }
                }
            }
        }
    }

    static UsedOnObjectInfo RegisterUsedOnObjectInfo(Type sourceObjectType, Type usedOnObjectType, string category)
    {
        var usedOnObjectInfo = new UsedOnObjectInfo(sourceObjectType, usedOnObjectType, category);
        AddUsedOnObjectInfoToCache(usedOnObjectInfo);

        return usedOnObjectInfo;
    }

    /// <summary>
    /// Each mapper pairs a property of SourceObjectType named by sourceObjectId with a property of
    /// UsedOnObjectType named by usedOnObjectMapper. The same instance is returned so calls can be
    /// chained.
    /// </summary>
    static UsedOnObjectInfo AddObjectIdMapper(this UsedOnObjectInfo usedOnObjectInfo, string sourceObjectId, string usedOnObjectMapper)
    {
        usedOnObjectInfo.ObjectIdsMapperInfo.Add(new ObjectIdMapperInfo(PropertyInfo.CreatePropertyInfo(type: usedOnObjectInfo.SourceObjectType, propertyName: sourceObjectId), PropertyInfo.CreatePropertyInfo(type: usedOnObjectInfo.UsedOnObjectType, propertyName: usedOnObjectMapper)));
        return usedOnObjectInfo;
    }

    /// <summary>
    /// Creates any missing level and replaces an existing category entry. For example, on an empty
    /// cache, source "A.Order", used-on "A.Invoice" and category "Billing" create all three levels;
    /// a second call with the same triple overwrites that entry.
    /// </summary>
    static void AddUsedOnObjectInfoToCache(UsedOnObjectInfo usedObjectInfo)
    {
        if (usedOnObjectsInfoCache.ContainsKey(usedObjectInfo.SourceObjectType.FullName!))
        {
            if (usedOnObjectsInfoCache[usedObjectInfo.SourceObjectType.FullName!]
                .ContainsKey(usedObjectInfo.UsedOnObjectType.FullName!))
            {
                if (usedOnObjectsInfoCache[usedObjectInfo.SourceObjectType.FullName!]
                    [usedObjectInfo.UsedOnObjectType.FullName!].ContainsKey(
                        usedObjectInfo.Category))
                {
                    usedOnObjectsInfoCache[usedObjectInfo.SourceObjectType.FullName!]
                            [usedObjectInfo.UsedOnObjectType.FullName!]
                        [usedObjectInfo.Category] = usedObjectInfo;
                }
                else
                {
                    usedOnObjectsInfoCache[usedObjectInfo.SourceObjectType.FullName!]
                        [usedObjectInfo.UsedOnObjectType.FullName!]
                        .Add(usedObjectInfo.Category, usedObjectInfo);
                }
            }
            else
            {
                usedOnObjectsInfoCache[usedObjectInfo.SourceObjectType.FullName!]
                    .Add(usedObjectInfo.UsedOnObjectType.FullName!,
                        new Dictionary<string, UsedOnObjectInfo>
                            { { usedObjectInfo.Category, usedObjectInfo } });
            }
        }
        else
        {
            usedOnObjectsInfoCache.Add(usedObjectInfo.SourceObjectType.FullName!,
                new Dictionary<string, Dictionary<string, UsedOnObjectInfo>>
                {
                    {
                        usedObjectInfo.UsedOnObjectType.FullName!,
                        new Dictionary<string, UsedOnObjectInfo>
                            { { usedObjectInfo.Category, usedObjectInfo } }
                    }
                });
        }
    }

    private static bool IsUsedOnObjectsInfoFoundOnCache(string objectName)
    {
        if (usedOnObjectsInfoCache.ContainsKey(objectName))
        {
            return true;
        }

        return false;
    }

    private static Dictionary<string, Dictionary<string, UsedOnObjectInfo>> GetUsedOnObjectsInfoFromCache(
        string objectName)
    {
        Dictionary<string, Dictionary<string, UsedOnObjectInfo>> usedOnObjects = usedOnObjectsInfoCache[objectName];
        // Every entry under this key has this source type, so this adds the type to each used-on
        // type's set. Because these are HashSets, repeated lookups add no duplicates.
        UpdateUsedOnObjectsWithSourceObjectTypeCache(usedOnObjectsInfo: usedOnObjects.Values.SelectMany(innerDict => innerDict.Values.Select(hashSet => hashSet)).ToHashSet());
        return usedOnObjects;
    }

    private static void UpdateUsedOnObjectsWithSourceObjectTypeCache(HashSet<UsedOnObjectInfo> usedOnObjectsInfo)
    {
        foreach (var usedOnObject in usedOnObjectsInfo)
        {
            if (usedOnObjectsWithSourceObjectType.ContainsKey(usedOnObject.UsedOnObjectType.FullName!))
            {
                usedOnObjectsWithSourceObjectType[usedOnObject.UsedOnObjectType.FullName!]
                    .Add(usedOnObject.SourceObjectType);
            }
            else
            {
                usedOnObjectsWithSourceObjectType.Add(usedOnObject.UsedOnObjectType.FullName!,
                    new HashSet<Type> { usedOnObject.SourceObjectType });
            }
        }
    }

    /// <summary>
    /// On a hit it returns the stored set itself, so changes made by a caller alter the map. On a
    /// miss it logs a warning and returns a new empty set.
    /// </summary>
    public static HashSet<Type> GetUsedOnObjectSourceTypes(Type type)
    {
        if (usedOnObjectsWithSourceObjectType.ContainsKey(type.FullName!))
        {
            return usedOnObjectsWithSourceObjectType[type.FullName!];
        }
        else
        {
            Log.Warn("UsedOnObjects source types not found, UsedOnObjectType:" + type.FullName);
            return new HashSet<Type>();
        }
    }

    /// <summary>
    /// On a hit it returns the cached dictionary and updates the reverse map. On a miss it returns
    /// a new empty dictionary, and the flag only decides whether an error is logged.
    /// </summary>
    public static Dictionary<string, Dictionary<string, UsedOnObjectInfo>> GetUsedOnObjectsInfo(Type type,
        bool printErrorIFNotFound)
    {
        if (IsUsedOnObjectsInfoFoundOnCache(type.FullName!))
        {
            return GetUsedOnObjectsInfoFromCache(type.FullName!);
        }
        else
        {
            if (printErrorIFNotFound)
            {
                Log.Error($"Used on objects info not found, Make sure to done the entry on ObjectUsageMonitoring xls. SourceObjectType:{type.FullName}");
                return new Dictionary<string, Dictionary<string, UsedOnObjectInfo>>();
            }
            else
            {
                return new Dictionary<string, Dictionary<string, UsedOnObjectInfo>>();
            }
        }
    }
}
