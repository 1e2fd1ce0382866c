/*
 * Builds and holds, per persistent type, the settings for tracking where objects of that type are
 * used, and creates or loads the record, summary and id mapper tables those settings call for.
 * Initialize reads meta infos for a module and makes a config for each monitored model and for
 * each type it is used on, then caches them in a static dictionary keyed by type full name. For
 * monitored types, CreateRequiredTables decides per table whether to generate a new dynamic model
 * or only load an existing one, and CreateOrUpdateTable does the model, attribute and registration
 * steps in order. The static GetConfig and IsObjectConfigExists overloads and the instance lookups
 * read that cache and the per-config dictionaries afterwards.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.AutomatedDataCollection.ReportBuildingBlocks;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Data;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using Attributes = Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes;

namespace Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Config
{
    /// <summary>
    /// One instance per persistent type; equality and hash code depend only on TypeFullName, so two
    /// configs for the same type count as equal even if their other settings differ.
    /// </summary>
    public class ObjectUsageMonitorConfig
    {
        public string TypeFullName { get; set; } = string.Empty;
        public string TypeName { get; set; } = string.Empty;
        public Type Type { get; set; } = typeof(Object);
        public string DisplayNameProperty { get; set; } = string.Empty;
        public string DisplayIdProperty { get; set; } = string.Empty;
        /// <summary>
        /// Id properties of Type as returned by ObjectInfoProvider; a type for which that call
        /// gives null never reaches the cache.
        /// </summary>
        public HashSet<PropertyInfo> IdsPropertyInfo { get; set; } = new HashSet<PropertyInfo>();
        /// <summary>
        /// Stays false for types that are cached only because a monitored type is used on them.
        /// </summary>
        public bool IsMonitoring { get; set; }

        public string DoPatchOn { get; set; } = string.Empty;
        public MonitoringType MonitoringType { get; set; }

        /// <summary>
        /// Shared by all callers and keyed by Type.FullName; Initialize adds to it without
        /// clearing, so configs from earlier calls are reused and updated, and only UnloadCache
        /// empties it.
        /// </summary>
        private static Dictionary<String, ObjectUsageMonitorConfig> objectUsageMonitorConfigCache = new Dictionary<String, ObjectUsageMonitorConfig> { };

        public Type RecordTablePersistentType { get; set; } = typeof(Object);
        public string RecordTableName { get; set; } = string.Empty;
        public Type SummaryTablePersistentType { get; set; } = typeof(Object);
        public string SummaryTableName { get; set; } = string.Empty;

        public HashSet<string> UsedOn { get; set; } = new HashSet<string>();
        public HashSet<string> BackTrackOn { get; set; } = new HashSet<string>();
        /// <summary>
        /// Outer key is the used-on type's full name, inner key is a category name;
        /// GetUsedOnObjectCategories returns the inner keys.
        /// </summary>
        public Dictionary<string, Dictionary<string, UsedOnObjectInfo>> UsedOnObjectInfoWithTypesAndCategories { get; set; } = new Dictionary<string, Dictionary<string, UsedOnObjectInfo>>();

        /// <summary>
        /// Keyed by the used-on type name exactly as listed in UsedOn, filled by the setter passed
        /// to CreateOrUpdateTable.
        /// </summary>
        public Dictionary<string, Type> IdMapperTablesPersistentType { get; set; } = new Dictionary<string, Type>();
        public Dictionary<string, string> IdMapperTablesName { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Keys are "usedon|category" in lower case, as built by GetSummaryTablePropertyInfo.
        /// </summary>
        public Dictionary<string, PropertyInfo> SummaryTablePropertiesInfo { get; set; } = new Dictionary<string, PropertyInfo>();
        /// <summary>
        /// Keys are lower case; GetIdMapperTablePropertiesInfo lowers its argument before looking
        /// up.
        /// </summary>
        public Dictionary<string, HashSet<PropertyInfo>> IdMapperTablesPropertiesInfo { get; set; } = new Dictionary<string, HashSet<PropertyInfo>>();

        public bool HasRecordTable { get; set; } = false;
        public bool HasSummaryTable { get; set; } = false;
        public bool UseCMTableForSummary { get; set; } = false;
        public bool HasIdMapperTable { get; set; } = false;
        public static void UnloadCache() => objectUsageMonitorConfigCache.Clear();

        /// <summary>
        /// True for every monitoring type except None and Manual; only then must each used-on type
        /// have an id mapper entry.
        /// </summary>
        public bool RequiredMapperConfig => MonitoringType != MonitoringType.None && MonitoringType != MonitoringType.Manual;

        public const string ConfigFileName = "ObjectUsageMonitoring.xls";

        /// <summary>
        /// The used-on configuration cache is loaded only for the duration of this call, because
        /// InitializeObjectUsageMonitoring reads it through GetUsedOnObjectsInfo and it is unloaded
        /// right after.
        /// </summary>
        public static void Initialize(ModulesEnum module, string configDirectory, bool isStartUpInitialize = false)
        {
            Log.Info($"Initializing the object configuration... isStartUpInitialize:{isStartUpInitialize}");
            UsedOnObjectConfiguration.LoadCache(configDirectory);
            InitializeObjectUsageMonitoring(module, configDirectory, isStartUpInitialize);
            UsedOnObjectConfiguration.UnloadCache();
        }

        /// <summary>
        /// Configs that keep their summary in the snapshot table get no table name or type during
        /// initialization; this fills both from the snapshot object summary table, so it only has
        /// effect after Initialize has cached those configs.
        /// </summary>
        public static void LoadSummaryTableInfoForCMUsedTypes()
        {
            foreach (var summaryTablesForCMUsed in objectUsageMonitorConfigCache.Where(x => x.Value.HasSummaryTable && x.Value.UseCMTableForSummary))
            {
                var configObj = summaryTablesForCMUsed.Value;
                configObj.SummaryTableName = SnapshotConfig.GetSnapshotTableName(configObj.TypeFullName, SnapshotTable.ObjectSummary);
                configObj.SummaryTablePersistentType = ReportConfigCache.GetPersistentModelType(configObj.SummaryTableName, true);
            }
        }

        /// <summary>
        /// Any exception is logged and ends the loop, leaving configs cached up to that point in
        /// place.
        /// </summary>
        private static void InitializeObjectUsageMonitoring(ModulesEnum module, string configDirectory, bool isStartUpInitialize)
        {
            try
            {
                var metaInfos = ObjectUsageMonitorMetaInfo.GetMetaInfos(module, configDirectory, isStartUpInitialize);
                HashSet<string> persistentModelNames = new HashSet<string>();
                // Used-on types are added to the set too, so they get a cached config with their
                // id properties even when they are not monitored themselves; the set removes
                // duplicates when a type is both.
                persistentModelNames.UnionWith(metaInfos.Values.Select(metaInfo => metaInfo.Name));
                persistentModelNames.UnionWith(metaInfos.Values.SelectMany(metaInfo => metaInfo.UsedOnObjectTypes ?? new HashSet<string>()));

                foreach (string persistentModelName in persistentModelNames)
                {
                    // Names that PersistentModelInfo does not know, or that have no persistent
                    // type, are skipped silently.
                    var modelInfo = PersistentModelInfo.Get(persistentModelName);

                    if (modelInfo != null)
                    {
                        if (modelInfo.PersistentTypeAsType == null)
                        {
                            continue;
                        }

                        var config = new ObjectUsageMonitorConfig();
                        // An existing cached config is reused and updated in place; passing false
                        // avoids logging a missing config as an error on first load.
                        if (IsObjectConfigExists(modelInfo.PersistentTypeAsType, false))
                            config = GetConfig(modelInfo.PersistentTypeAsType);
                        else
                        {
                            config = new ObjectUsageMonitorConfig
                            {
                                TypeFullName = modelInfo.PersistentTypeAsType.FullName,
                                TypeName = modelInfo.PersistentTypeAsType.Name,
                                Type = modelInfo.PersistentTypeAsType,
                                DisplayNameProperty = modelInfo.mainColumnForDisplay,
                                DisplayIdProperty = modelInfo.mainColumnForDisplayId,
                            };
                        }

                        var idsPropertyInfo = ObjectInfoProvider.GetObjectIdsPropertyInfo(config.Type);
                        if (idsPropertyInfo == null)
                        {
                            Log.Error("Unexpected error occured while getting objectIdsPropertyInfo, TypeName:" + config.Type.FullName);
                            continue;
                        }
                        config.IdsPropertyInfo = idsPropertyInfo;

                        if (metaInfos.ContainsKey(persistentModelName))
                        {
                            config.IsMonitoring = true;
                            config.MonitoringType = metaInfos[persistentModelName].MonitoringType;
                            config.UsedOn = metaInfos[persistentModelName].UsedOnObjectTypes;
                            config.BackTrackOn = metaInfos[persistentModelName].BackTrackOnObjectTypes;
                            config.HasRecordTable = metaInfos[persistentModelName].EnableRecordTable;
                            config.HasSummaryTable = metaInfos[persistentModelName].EnableSummaryTable;
                            config.HasIdMapperTable = metaInfos[persistentModelName].EnableIdMapperTable;
                            config.UseCMTableForSummary = metaInfos[persistentModelName].UseCMTableForSummary;
                            config.DoPatchOn = metaInfos[persistentModelName].DoPatchOn;

                            // Tables are created before the used-on check below, so they exist
                            // even when the config is then left out of the cache.
                            CreateRequiredTables(config, metaInfos[persistentModelName], isStartUpInitialize);
                            config.UsedOnObjectInfoWithTypesAndCategories = UsedOnObjectConfiguration.GetUsedOnObjectsInfo(modelInfo.PersistentTypeAsType, config.RequiredMapperConfig);

                            // A used-on name with no persistent type (unknown to
                            // PersistentModelInfo) has no mapper entry either, so it counts as
                            // missed.
                            var missedUsedOnObjects = config.UsedOn.Where(key => !(PersistentModelInfo.Get(key).PersistentTypeAsType is Type usedOnType && config.UsedOnObjectInfoWithTypesAndCategories.ContainsKey(usedOnType.FullName))).ToList();
                            // With mapper config required, one missing used-on entry is enough to
                            // drop the whole config from the cache; with None or Manual
                            // monitoring, missing entries are ignored.
                            if (config.RequiredMapperConfig && missedUsedOnObjects.Count > 0)
                            {
                                Log.Error($"Object id mapper config entries missed. Make sure to done the entry on ObjectUsageMonitoring xls. SourceType:{config.TypeName}, MissedUsedOnObjects:{missedUsedOnObjects.ToJsonString(false)}");
                                continue;
                            }

                            objectUsageMonitorConfigCache[config.TypeFullName] = config;
                        }
                        else
                        {
                            // A type that is only used on gets cached as built, keeping its
                            // default monitoring flags unless a reused config already had them
                            // set.
                            objectUsageMonitorConfigCache[config.TypeFullName] = config;
                        }

                    }
                }

                Log.Info($"ObjectUsageMonitorConfig loaded successfully. Module:{module}, Loaded DataCount:{objectUsageMonitorConfigCache.Count}");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Each of the three tables is handled only when its flag from the meta info is set; the
        /// flags are independent, so a type can have any combination.
        /// </summary>
        private static void CreateRequiredTables(ObjectUsageMonitorConfig config, ObjectUsageMonitorMetaInfo metaInfo, bool isStartUpInitialize)
        {
            if (config.HasRecordTable)
            {
                // For a TypeName of Asset the table name is the dynamic classes namespace plus
                // ".asset_objectusage_record"; it is created only when the meta info is new and
                // otherwise just loaded.
                CreateOrUpdateTable(AutomatedDataCollection.Constants.DynamicClassesNamespace + "." + config.TypeName.ToLower() + "_objectusage_record",
                                    (metaInfo.InfoType == ObjectUsageMonitorMetaInfo.MetaInfoType.New),
                                    () => ObjectUsageMonitoringInfo.GetRecordTableIdProperties(config.Type),
                                    () => ObjectUsageMonitoringInfo.GetRecordTableNormalProperties(),
                                    (type) => config.RecordTablePersistentType = type,
                                    (tableName) => config.RecordTableName = tableName,
                                    false,
                                    metaInfo.NeglectedIdProps.Values.SelectMany(list => list).ToList()
                                    );
            }

            if (config.HasSummaryTable)
            {
                // In this mode no separate table is built; the summary columns are turned into
                // attributes with id 0 and appended to the snapshot object's common attributes for
                // this type, adding to any list already there.
                if (config.UseCMTableForSummary)
                {
                    Dictionary<string, PropertyDetails> normalPropertiesDetails = ObjectUsageMonitoringInfo.GetSummaryTableNormalProperties(config, false);
                    List<Attributes> summaryAttributesList = new List<Attributes>();
                    foreach (var prop in normalPropertiesDetails)
                    {
                        summaryAttributesList.Add(PrepareAttributes(prop.Value));
                    }
                    if (SnapshotObject.persistentCommonAttributes.ContainsKey(config.TypeFullName))
                        SnapshotObject.persistentCommonAttributes[config.TypeFullName].AddRange(summaryAttributesList);
                    else
                        SnapshotObject.persistentCommonAttributes.Add(config.TypeFullName, summaryAttributesList);
                }
                else
                {
                    // The summary table is created for new or updated meta info and, when updated,
                    // its old attribute rows are deleted first so the column set is rebuilt.
                    CreateOrUpdateTable(AutomatedDataCollection.Constants.DynamicClassesNamespace + "." + config.TypeName.ToLower() + "_objectusage_summary",
                                    (metaInfo.InfoType == ObjectUsageMonitorMetaInfo.MetaInfoType.New || metaInfo.InfoType == ObjectUsageMonitorMetaInfo.MetaInfoType.Updated),
                                    () => ObjectUsageMonitoringInfo.GetSummaryTableIdProperties(config.Type),
                                    () => ObjectUsageMonitoringInfo.GetSummaryTableNormalProperties(config, true),
                                    (type) => config.SummaryTablePersistentType = type,
                                    (tableName) => config.SummaryTableName = tableName,
                                    (metaInfo.InfoType == ObjectUsageMonitorMetaInfo.MetaInfoType.Updated),
                                    metaInfo.NeglectedIdProps.Values.SelectMany(list => list).ToList()
                                    );
                }
            }

            if (config.HasIdMapperTable)
            {
                // The source id properties are fetched once and shared by every used-on type in
                // the loop below.
                var sourceIds = ObjectUsageMonitoringInfo.GetIdMapperTableSourceIdProperties(config);
                foreach (string usedOnObjectType in config.UsedOn)
                {
                    if (PersistentModelInfo.Get(usedOnObjectType).PersistentTypeAsType != null)
                    {
                        // For TypeName Asset and a used-on class name Location this gives
                        // "Asset_Location_objectusage_idmapper", then lowered and prefixed with
                        // the dynamic classes namespace.
                        var tableName = config.TypeName + "_" + PersistentModelInfo.GetClassNameFromPersistentModelFullName(usedOnObjectType) + "_objectusage_idmapper";
                        tableName = AutomatedDataCollection.Constants.DynamicClassesNamespace + "." + tableName.ToLower();
                        // A mapper table is created for new meta info, or for updated meta info
                        // outside start-up when this used-on type was just added; in that last
                        // case its old attributes are also deleted.
                        CreateOrUpdateTable(tableName,
                                        (metaInfo.InfoType == ObjectUsageMonitorMetaInfo.MetaInfoType.New || (metaInfo.InfoType == ObjectUsageMonitorMetaInfo.MetaInfoType.Updated && !isStartUpInitialize && metaInfo.NewlyAddedUsedOnObjectTypes.Contains(usedOnObjectType))),
                                        () => sourceIds.AddRange(ObjectUsageMonitoringInfo.GetIdMapperTableUsedOnIdProperties(config, PersistentModelInfo.Get(usedOnObjectType).PersistentTypeAsType)),
                                        () => new Dictionary<string, PropertyDetails>(),
                                        (type) => config.IdMapperTablesPersistentType[usedOnObjectType] = type,
                                        (tableName) => config.IdMapperTablesName[usedOnObjectType] = tableName,
                                        (metaInfo.InfoType == ObjectUsageMonitorMetaInfo.MetaInfoType.Updated && !isStartUpInitialize && metaInfo.NewlyAddedUsedOnObjectTypes.Contains(usedOnObjectType)),
                                        metaInfo.NeglectedIdProps.Values.SelectMany(list => list).ToList()
                                        );
                    }
                    else
                    {
                        Log.Error($"Type not present in Persistent Cache for usedOnObject " + usedOnObjectType + " of " + config.TypeName);
                    }
                }
            }
        }

        /// <summary>
        /// The table name is set on the config before any model work, so the config carries the
        /// name even if a later step throws.
        /// </summary>
        private static void CreateOrUpdateTable(
            string tableName,
            bool createTable,
            Func<Dictionary<string, PropertyDetails>> getIdProperties,
            Func<Dictionary<string, PropertyDetails>> getNormalProperties,
            Action<Type> persistentTypeSetter,
            Action<string> tableSetter,
            bool deleteOldAttributes,
            List<string> neglectedIdProps
            )
        {
            tableSetter(tableName);

            // Both property sets are fetched in either branch, though only the create branch uses
            // them.
            var idPropertiesDetails = getIdProperties();
            var normalPropertiesDetails = getNormalProperties();

            // Neglected id properties are left out of the generated model only here; the load
            // branch does not look at them.
            if (createTable)
            {
                ViewInfo viewInfo = new ViewInfo(PersistentModelInfo.GetClassNameFromPersistentModelFullName(tableName), tableName);
                foreach (var props in idPropertiesDetails)
                    if (!neglectedIdProps.Contains(props.Value.propertyName))
                        viewInfo.idPropertiesDetails.Add(props.Key, props.Value);
                foreach (var props in normalPropertiesDetails)
                    viewInfo.normalPropertiesDetails.Add(props.Key, props.Value);
                DynamicPersistentModelManager.GeneratePersistentModels(viewInfo, true, true, false);
                // Old attribute rows are deleted after the model is generated but before the
                // attributes cache is loaded, so the cache is filled from an empty set for this
                // model.
                if (deleteOldAttributes)
                {
                    DBService.DeleteDatabaseItems<Attributes>(Restrictions.Eq("persistentModel", tableName));
                }
                
                // The persistent type is read back from the report config cache after generation
                // and set on the config.
                persistentTypeSetter(ReportConfigCache.GetPersistentModelType(tableName, true));

                //Load attributes and add attributes
                var attributesCache = AttributesCache.Load(ReportConfigCache.GetPersistentModelType(tableName, true), tableName);
                // Id and normal properties go through the same path; each becomes an attribute
                // with an id from AttributeAssigner before the cache is persisted.
                FillAttributesCache(idPropertiesDetails, attributesCache, tableName);
                FillAttributesCache(normalPropertiesDetails, attributesCache, tableName);
                attributesCache.Persist();

                //Load attributes id's from DB
                AttributesCache.LoadAttributeFromDb(tableName, ReportConfigCache.GetPersistentModelType(tableName, true));
                // Registers the new table as a persistent model, with a display name made from its
                // class name split at camel-case boundaries.
                PersistentModelInfo.Add(new PersistentModelInfo { name = tableName, displayName = PersistentModelInfo.GetClassNameFromPersistentModelFullName(tableName).CamelCaseToSpaceSeparated() }, true); 
            }
            else
            {
                // Existing tables are not changed; only their type and attributes are loaded.
                persistentTypeSetter(ReportConfigCache.GetPersistentModelType(tableName, true));
                AttributesCache.Load(ReportConfigCache.GetPersistentModelType(tableName, true), tableName);
                AttributesCache.LoadAttributeFromDb(tableName, ReportConfigCache.GetPersistentModelType(tableName, true));
            }
        }

        /// <summary>
        /// The empty dictionary passed with each attribute means no extra values are supplied to
        /// the cache for it.
        /// </summary>
        private static void FillAttributesCache(Dictionary<string, PropertyDetails> propertiesDetails, AttributesCache attributesCache, string persistentModel)
        {
            foreach (var props in propertiesDetails)
            {
                var attr = PrepareAttributes(props.Value, persistentModel);
                attributesCache.prepareAttributesCacheProps(attr, new Dictionary<string, object>());
            }
        }

        /// <summary>
        /// With no persistent model, as in the snapshot summary path, the attribute id is 0;
        /// otherwise it comes from AttributeAssigner for the model and property name, and the
        /// display name is the property name unchanged.
        /// </summary>
        private static Attributes PrepareAttributes(PropertyDetails prop, string persistentModel = null) 
        {
            var attr = new Attributes();
            attr.attributeName = prop.propertyName;
            attr.attributeId = persistentModel.IsNullOrEmpty() ? 0 : (int)AttributeAssigner.getAttributeId(persistentModel, attr.attributeName);
            attr.attributeDisplayName = attr.attributeName;
            attr.globalIdentifier = prop.globalIdentifier;
            attr.dataType = prop.propertyType;
            return attr;
        }

        /// <summary>
        /// Returns null with a warning when no mapper table was set up for this used-on type, for
        /// example when its persistent type was missing at initialization.
        /// </summary>
        public Type GetIdMapperTablePersistentType(string usedOnType)
        {
            if (IdMapperTablesPersistentType.ContainsKey(usedOnType))
                return IdMapperTablesPersistentType[usedOnType];
            else
            {
                Log.Warn("Id mapper table persistent type not found, Source:" + TypeName + ", UsedOn:" + usedOnType);
                return null;
            }
        }
        /// <summary>
        /// The key is case-insensitive by lowering: usedOnType "Order" and category "Billing" look
        /// up "order|billing".
        /// </summary>
        public PropertyInfo GetSummaryTablePropertyInfo(string usedOnType, string category)
        {
            var key = (usedOnType + "|" + category).ToLower();
            if (SummaryTablePropertiesInfo.ContainsKey(key))
                return SummaryTablePropertiesInfo[key];
            else
            {
                Log.Warn($"Summary table property info not found, Source:{TypeName}, UsedOn:{usedOnType}, Category:{category}");
                return null;
            }
        }

        /// <summary>
        /// When the used-on type is this same type, the key gets a "|usedon" suffix so that, for
        /// TypeName Item and type "item", the lookup is "item|usedon" rather than the source-side
        /// key.
        /// </summary>
        public PropertyInfo GetIdMapperTablePropertyInfo(string type, string propertyName, ObjectType objectType)
        {
            try
            {
                if (objectType == ObjectType.UsedOn && type.Equals(TypeName, System.StringComparison.OrdinalIgnoreCase))
                    type = $"{type}|{ObjectType.UsedOn}".ToLower();
                else
                    type = type.ToLower();

                // First throws if no UsedOn entry matches the type ignoring case; the catch below
                // then logs it and the method returns null.
                Type typeObj = ReportConfigCache.GetPersistentModelType(UsedOn.First(x => x.Equals(type, StringComparison.OrdinalIgnoreCase)), true);
                if (IdMapperTablesPropertiesInfo.ContainsKey(type))
                {
                    // If the property is not in the set under this type's own lower-cased full
                    // name, it is matched by name alone; otherwise the match is by the used-on
                    // class name, an underscore and the property name.
                    if (!IdMapperTablesPropertiesInfo[TypeFullName.ToLower()].Contains(new PropertyInfo(propertyName)))
                    {
                        var list = IdMapperTablesPropertiesInfo[type].Where(x => x.PropertyName.Equals(propertyName, System.StringComparison.OrdinalIgnoreCase)).ToList();
                        // When the key exists but nothing matches, control falls through to the
                        // final return of null.
                        if (list.Count > 0)
                            return list.First();
                    }
                    else
                    {
                        List<PropertyInfo> list = IdMapperTablesPropertiesInfo[type].Where(x => x.PropertyName.Equals(typeObj.Name + "_" + propertyName, System.StringComparison.OrdinalIgnoreCase)).ToList();
                        if (list.Count > 0)
                            return list.First();
                    }
                }
                else
                {
                    Log.Warn($"Id mapper table property info not found, Source:{TypeName}, UsedOn:{type}, PropertyName:{propertyName}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }

        public HashSet<PropertyInfo> GetIdMapperTablePropertiesInfo(string type)
        {
            if (IdMapperTablesPropertiesInfo.ContainsKey(type.ToLower()))
            {
                return IdMapperTablesPropertiesInfo[type.ToLower()];
            }
            else
            {
                Log.Warn("Id mapper table property info not found, Source:" + TypeName + ", UsedOn:" + type);
                return null;
            }
        }

        /// <summary>
        /// Looks up by the runtime type of the object, so a subclass instance needs its own cached
        /// entry.
        /// </summary>
        public static bool IsObjectConfigExists(object obj, bool printErrorIfNotFound = true)
        {
            return IsObjectConfigExists(obj.GetType().FullName, printErrorIfNotFound);
        }

        /// <summary>
        /// Logs an error for a missing name unless told not to; the GetConfig overloads always use
        /// the logging form.
        /// </summary>
        public static bool IsObjectConfigExists(string typeName, bool printErrorIfNotFound = true)
        {
            if (objectUsageMonitorConfigCache.ContainsKey(typeName))
            {
                return true;
            }
            else
            {
                if (printErrorIfNotFound) Log.Error(typeName + " not found in objectConfigurationsCache");
                return false;
            }
        }

        public static bool IsObjectConfigExists(Type type, bool printErrorIfNotFound = true)
        {
            return IsObjectConfigExists(type.FullName, printErrorIfNotFound);
        }

        public static ObjectUsageMonitorConfig GetConfig(object obj)
        {
            return GetConfig(obj.GetType());
        }

        /// <summary>
        /// Returns null for an unknown type name after IsObjectConfigExists has logged the miss as
        /// an error.
        /// </summary>
        public static ObjectUsageMonitorConfig GetConfig(string typeFullName)
        {
            if (IsObjectConfigExists(typeFullName))
            {
                return objectUsageMonitorConfigCache[typeFullName];
            }
            else
            {
                return null;
            }
        }

        public static ObjectUsageMonitorConfig GetConfig(Type type)
        {
            return GetConfig(type.FullName);
        }

        /// <summary>
        /// Returns a copy of the cached values, so adding to or removing from the list does not
        /// change the cache.
        /// </summary>
        public static List<ObjectUsageMonitorConfig> GetConfigList()
        {
            return objectUsageMonitorConfigCache.Values.ToList();
        }

        /// <summary>
        /// Falls back to a single "General" category when the source type has no config or no
        /// categories for the used-on object's type.
        /// </summary>
        public static List<string> GetUsedOnObjectCategories(object sourceObject, object usedOnObject)
        {
            var info = GetUsedOnObjectInfoWithCategories(sourceObject, usedOnObject);
            return info.Count > 0 ? info.Keys.ToList() : new List<string> { "General" };
        }
        /// <summary>
        /// The used-on object is matched by its runtime type's full name against the outer key of
        /// the source config's map; a new empty dictionary is returned when either lookup fails.
        /// </summary>
        public static Dictionary<string, UsedOnObjectInfo> GetUsedOnObjectInfoWithCategories(object sourceObject, object usedOnObject)
        {
            if (IsObjectConfigExists(sourceObject, true))
            {
                var config = GetConfig(sourceObject);
                if (config.UsedOnObjectInfoWithTypesAndCategories.ContainsKey(usedOnObject.GetType().FullName))
                    return config.UsedOnObjectInfoWithTypesAndCategories[usedOnObject.GetType().FullName];
            }
            return new Dictionary<string, UsedOnObjectInfo>();
        }
        public override int GetHashCode()
        {
            // Joining a single value gives TypeFullName itself, so the hash is that string's hash
            // and agrees with Equals.
            return string.Join("|", new List<object> { TypeFullName }).GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Requires the exact runtime type, so an instance of a subclass never equals a base
            // instance even with the same TypeFullName.
            if (obj != null && obj.GetType() == typeof(ObjectUsageMonitorConfig))
            {
                ObjectUsageMonitorConfig config = (ObjectUsageMonitorConfig)obj;
                if (config?.TypeFullName == this.TypeFullName)
                    return true;
            }
            return false;
        }
    }
}
