/*
 * Defines the usage record handed to the application, together with the column sets for the tables
 * that store usage. ConvertRecordsToObjectUsageMonitoringInfos copies stored rows into these
 * records by property name and stamps each with the source object's ids. The static column
 * builders return name-to-PropertyDetails maps for the record, summary and id-mapper tables. The
 * summary and id-mapper builders also register property infos in dictionaries on the
 * ObjectUsageMonitorConfig they receive. GetIdMapperTableSourceIdProperties must run for a config
 * before GetIdMapperTableUsedOnIdProperties, which reads the set registered under the source
 * type's lowercased full name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Data;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema;
using Zalmevan.ProductCore.AutomatedDataCollection;

namespace Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Config
{
    public class ObjectUsageMonitoringInfo
    {
        /// <summary>
        /// Category for usages with no other category; summary columns for this category carry no
        /// suffix.
        /// </summary>
        public const string DefaultCategory = "General";
        /// <summary>
        /// Name of the summary column added after all the used-on columns.
        /// </summary>
        public const string SummaryTableTotalAggregatedColumnName = "TotalAggregatedCount";

        public virtual string Category { get; set; } = string.Empty;
        /// <summary>
        /// Not among the record-table columns built below;
        /// ConvertRecordsToObjectUsageMonitoringInfos fills it from the source object.
        /// </summary>
        public virtual string IdsString { get; set; } = string.Empty;
        /// <summary>
        /// Contains object Id Property Information
        /// </summary>
        public virtual HashSet<ObjectIdInfo> Ids { get; set; } = new();
        public virtual string DisplayName { get; set; } = string.Empty;
        public virtual string DisplayId { get; set; } = string.Empty;
        public virtual string UsedOnObjectType { get; set; } = string.Empty;
        /// <summary>
        /// Text form of the used-on object's ids; it is part of the record-table key, while
        /// UsedOnObjectIds is stored as an ordinary column.
        /// </summary>
        public virtual string UsedOnObjectIdsString { get; set; } = string.Empty;
        /// <summary>
        /// Contains UsedBy Object Id Property Information
        /// </summary>
        public virtual HashSet<ObjectIdInfo> UsedOnObjectIds { get; set; } = new();
        public virtual string UsedOnObjectDisplayName { get; set; } = string.Empty;
        public virtual string UsedOnObjectDisplayId { get; set; } = string.Empty;
        public virtual long AuthorId { get; set; }
        public virtual string Author { get; set; } = string.Empty;
        public virtual string Source { get; set; } = string.Empty;
        public virtual string SourceLink { get; set; } = string.Empty;
        /// <summary>
        /// Stored with milliseconds, as set in GetRecordTableNormalProperties.
        /// </summary>
        public virtual DateTime MonitoredTime { get; set; }

        /// <summary>
        /// This constructor used to create query value obj to fetch and save in DB
        /// </summary>
        public ObjectUsageMonitoringInfo(string idsString, HashSet<ObjectIdInfo> ids)
        {
            IdsString = idsString;
            Ids = ids;
        }

        // this is default constructor for persistence to work properly.
        public ObjectUsageMonitoringInfo()
        {

        }

        /// <summary>
        /// Converts saved DB Query results to ObjectUsageMonitoringInfo which includes more properties for app consumption
        /// </summary>
        public static List<ObjectUsageMonitoringInfo> ConvertRecordsToObjectUsageMonitoringInfos(List<object> objectUsageMonitoringRecords, object sourceObject)
        {
            // The source object's ids are computed once and passed to every result.
            ObjectInfo sourceObjectInfo = new ObjectInfo(sourceObject);
            List<ObjectUsageMonitoringInfo> objectsInfo = new();
            foreach (object objectUsageMonitoringRecord in objectUsageMonitoringRecords)
            {
                // Each result starts with the source ids; Convert then overwrites any property
                // that the record also has with a non-null value.
                ObjectUsageMonitoringInfo objectUsageMonitoringInfo = new(sourceObjectInfo.IdsString, sourceObjectInfo.Ids);
                Convert(objectUsageMonitoringRecord, objectUsageMonitoringInfo);
                objectsInfo.Add(objectUsageMonitoringInfo);
            }
            return objectsInfo;
        }

        /// <summary>
        /// Copies values by property name, ignoring case. Null source values and record properties
        /// with no counterpart are skipped, so the target keeps its earlier value. Values are
        /// assigned as they are, so a property with a matching name needs an assignable type.
        /// </summary>
        private static void Convert(object objectUsageMonitoringRecord, ObjectUsageMonitoringInfo objectUsageMonitoringInfo)
        {
            PropertyDescriptorCollection attr1 = PropertyDescriptorCollectionCache.Get(objectUsageMonitoringRecord.GetType());
            PropertyDescriptorCollection attr2 = PropertyDescriptorCollectionCache.Get(objectUsageMonitoringInfo.GetType());
            foreach (PropertyDescriptor sourceProperty in attr1)
            {
                var sourceValue = sourceProperty.GetValue(objectUsageMonitoringRecord);
                if (sourceValue != null)
                {
                    var destinationProperty = attr2.Find(sourceProperty.Name, true);
                    if (destinationProperty != null)
                    {
                        destinationProperty.SetValue(objectUsageMonitoringInfo, sourceValue);
                    }
                }
            }
        }

        /// <summary>
        /// Record-table key: the summary key columns (the type's id properties) plus Category,
        /// UsedOnObjectType and UsedOnObjectIdsString, so there is one row per source object,
        /// category and used-on object. An id property named like one of these three makes Add
        /// throw.
        /// </summary>
        public static Dictionary<string, PropertyDetails> GetRecordTableIdProperties(Type type)
        {
            Dictionary<string, PropertyDetails> recordTableIdStatColumns = GetSummaryTableIdProperties(type);
            recordTableIdStatColumns.Add("Category", new PropertyDetails("Category", typeof(string)));
            recordTableIdStatColumns.Add("UsedOnObjectType", new PropertyDetails("UsedOnObjectType", typeof(string)));
            recordTableIdStatColumns.Add("UsedOnObjectIdsString", new PropertyDetails("UsedOnObjectIdsString", typeof(string)));
            return recordTableIdStatColumns;
        }

        /// <summary>
        /// Non-key record columns; a new dictionary is built on each call, so a caller's changes do
        /// not affect later calls.
        /// </summary>
        public static Dictionary<string, PropertyDetails> GetRecordTableNormalProperties()
        {
            Dictionary<string, PropertyDetails> normalPropObjDetails = new()
            {
                { "DisplayName",new PropertyDetails("DisplayName",typeof(String))},
                { "DisplayId",new PropertyDetails("DisplayId",typeof(String))},
                { "UsedOnObjectIds", new PropertyDetails("UsedOnObjectIds", typeof(HashSet<ObjectIdInfo>))},
                { "UsedOnObjectDisplayName", new PropertyDetails("UsedOnObjectDisplayName", typeof(string))},
                { "UsedOnObjectDisplayId", new PropertyDetails("UsedOnObjectDisplayId", typeof(string))},
                { "AuthorId", new PropertyDetails("AuthorId", typeof(long))},
                { "Author",new PropertyDetails("Author",typeof(String))},
                { "Source",new PropertyDetails("Source",typeof(string))},
                { "SourceLink", new PropertyDetails("SourceLink",typeof(string))},
                { "MonitoredTime",new PropertyDetails("MonitoredTime",typeof(DateTime)){StoreDateTimeWithMS=true}},
            };
            return normalPropObjDetails;
        }

        /// <summary>
        /// Summary-table key: one column per id property of the type, typed like the property and
        /// tagged with its global identifiers, giving one summary row per source object.
        /// </summary>
        public static Dictionary<string, PropertyDetails> GetSummaryTableIdProperties(Type type)
        {
            Dictionary<string, PropertyDetails> summaryTableIdColumns = new();
            HashSet<Schema.PropertyInfo>? objIdPropInfos = ObjectInfoProvider.GetObjectIdsPropertyInfo(type);

            foreach (var propInfo in objIdPropInfos)
            {
                List<string> globalIdentifier = GetGlobalIdentifierOfAttributes(type.FullName, propInfo.PropertyName);
                summaryTableIdColumns.Add(propInfo.PropertyName, new PropertyDetails(propInfo.PropertyName, propInfo.Type, globalIdentifier));
            }
            return summaryTableIdColumns;
        }

        /// <summary>
        /// Builds the summary counters: an int column for each used-on type and category, then the
        /// total column. It also records in config.SummaryTablePropertiesInfo which column each
        /// lowercased "name|category" key maps to. Keys already present are left alone, so repeated
        /// calls do not throw there. With includeDisplayProps false the DisplayName and DisplayId
        /// columns are left out.
        /// </summary>
        public static Dictionary<string, PropertyDetails> GetSummaryTableNormalProperties(ObjectUsageMonitorConfig config, bool includeDisplayProps = true)
        {
            HashSet<string> usedOnObjectTypes = config.UsedOn;
            var usedOnObjectTypetoUsedOnObjectInfo = UsedOnObjectConfiguration.GetUsedOnObjectsInfo(config.Type, false);
            var normalProperties = new Dictionary<string, PropertyDetails>();
            if (includeDisplayProps)
            {
                normalProperties.Add("DisplayName", new PropertyDetails("DisplayName", typeof(string)));
                normalProperties.Add("DisplayId", new PropertyDetails("DisplayId", typeof(string)));
            }

            foreach (var typeFullName in usedOnObjectTypes)
            {
                string typeName = string.Empty;
                string propertyNName = string.Empty;
                Dictionary<string, UsedOnObjectInfo>? categoryCaptionDictionary;
                // Types with category captions get one column per category. A type with none, or
                // a name with no persistent type, gets a single column under the default category.
                if (PersistentModelInfo.Get(typeFullName).PersistentTypeAsType is Type usedOnType && usedOnObjectTypetoUsedOnObjectInfo.TryGetValue(usedOnType.FullName, out categoryCaptionDictionary))
                {
                    foreach (string categoryDisplayName in categoryCaptionDictionary.Keys)
                    {
                        // Example: for a used-on type whose class name is Policy, with captions
                        // General and Renewal, the columns are Policy and Policy_Renewal.
                        typeName = categoryDisplayName != DefaultCategory ? $"{PersistentModelInfo.GetClassNameFromPersistentModelFullName(typeFullName)}_{categoryDisplayName}" : $"{PersistentModelInfo.GetClassNameFromPersistentModelFullName(typeFullName)}";
                        // The key uses the persistent model's name, not the class name used for
                        // the column, and is lowercased, so any lookup must use the same
                        // lowercased form.
                        propertyNName = $"{PersistentModelInfo.Get(typeFullName).name}|{categoryDisplayName}".ToLower();
                        if (!config.SummaryTablePropertiesInfo.ContainsKey(propertyNName))
                            config.SummaryTablePropertiesInfo.Add(propertyNName, new Schema.PropertyInfo(typeName, typeof(int)));
                        // Column names must be unique across used-on types and categories, since
                        // Add throws on a repeated name.
                        normalProperties.Add(typeName, new PropertyDetails(typeName, typeof(int)));
                    }
                }
                else
                {
                    typeName = PersistentModelInfo.GetClassNameFromPersistentModelFullName(typeFullName);
                    propertyNName = $"{PersistentModelInfo.Get(typeFullName).name}|{DefaultCategory}".ToLower();
                    if (!config.SummaryTablePropertiesInfo.ContainsKey(propertyNName))
                        config.SummaryTablePropertiesInfo.Add(propertyNName, new Schema.PropertyInfo(typeName, typeof(int)));
                    normalProperties.Add(typeName, new PropertyDetails(typeName, typeof(int)));
                }
            }

            // Added last, after every per-type column.
            normalProperties.Add(SummaryTableTotalAggregatedColumnName, new PropertyDetails(SummaryTableTotalAggregatedColumnName, typeof(int)));
            return normalProperties;
        }

        /// <summary>
        /// Builds the id-mapper columns for the source type, one per id property. It also registers
        /// those property infos in config.IdMapperTablesPropertiesInfo under the source type's
        /// lowercased full name, creating the set if needed. GetIdMapperTableUsedOnIdProperties
        /// compares against that set.
        /// </summary>
        public static Dictionary<string, PropertyDetails> GetIdMapperTableSourceIdProperties(ObjectUsageMonitorConfig config)
        {
            Type type = config.Type;
            string dataTypeName = config.TypeFullName.ToLower();
            if (!config.IdMapperTablesPropertiesInfo.ContainsKey(dataTypeName))
            {
                config.IdMapperTablesPropertiesInfo.Add(dataTypeName, new HashSet<Schema.PropertyInfo>());
            }

            Dictionary<string, PropertyDetails> idMapperIdColumns = new();
            HashSet<Schema.PropertyInfo>? objIdPropInfos = ObjectInfoProvider.GetObjectIdsPropertyInfo(type);

            foreach (Schema.PropertyInfo objIdPropInfo in objIdPropInfos)
            {
                List<string> globalIdentifier = GetGlobalIdentifierOfAttributes(config.TypeFullName, objIdPropInfo.PropertyName);
                idMapperIdColumns.Add(objIdPropInfo.PropertyName, new PropertyDetails() { propertyName = objIdPropInfo.PropertyName, propertyType = objIdPropInfo.TypeFullName, globalIdentifier = globalIdentifier });
                config.IdMapperTablesPropertiesInfo[dataTypeName].Add(objIdPropInfo);
            }

            return idMapperIdColumns;
        }

        /// <summary>
        /// Builds the id-mapper columns for one used-on type, plus a Category column, and registers
        /// them under that type's key. It indexes the source type's set directly, so it throws
        /// KeyNotFoundException unless GetIdMapperTableSourceIdProperties has already run for this
        /// config.
        /// </summary>
        public static Dictionary<string, PropertyDetails> GetIdMapperTableUsedOnIdProperties(ObjectUsageMonitorConfig config, Type usedOnType)
        {
            string dataTypeName = string.Empty;
            // When an object is used on its own type, the key gains a "|usedon" suffix, so these
            // entries stay apart from the source type's set under the plain name.
            if (config.Type.Equals(usedOnType))
                dataTypeName = $"{usedOnType.FullName}|{ObjectType.UsedOn}".ToLower();
            else
                dataTypeName = usedOnType.FullName.ToLower();
            if (!config.IdMapperTablesPropertiesInfo.ContainsKey(dataTypeName))
            {
                config.IdMapperTablesPropertiesInfo.Add(dataTypeName, new HashSet<Schema.PropertyInfo>());
            }

            Dictionary<string, PropertyDetails> idMapperIdColumns = new();
            HashSet<Schema.PropertyInfo>? objIdPropInfos = ObjectInfoProvider.GetObjectIdsPropertyInfo(usedOnType);
            foreach (Schema.PropertyInfo objIdPropInfo in objIdPropInfos)
            {
                List<string> globalIdentifier = GetGlobalIdentifierOfAttributes(usedOnType.FullName, objIdPropInfo.PropertyName);
                // A used-on id property that is also a source id property is prefixed with the
                // used-on type's short name, so source and used-on columns can share one table.
                // Example: source Plan with id Code and used-on Policy with id Code gives a
                // Policy_Code column, while an id found only on Policy keeps its own name.
                if (config.IdMapperTablesPropertiesInfo[config.TypeFullName.ToLower()].Contains(objIdPropInfo))
                {
                    idMapperIdColumns.Add($"{usedOnType.Name}_{objIdPropInfo.PropertyName}", new PropertyDetails($"{usedOnType.Name}_{objIdPropInfo.PropertyName}", objIdPropInfo.Type, globalIdentifier));
                    // The registered info carries the prefixed name, so it matches the column.
                    config.IdMapperTablesPropertiesInfo[dataTypeName].Add(new Schema.PropertyInfo($"{usedOnType.Name}_{objIdPropInfo.PropertyName}", objIdPropInfo.Type));
                }
                else
                {
                    idMapperIdColumns.Add(objIdPropInfo.PropertyName, new PropertyDetails(objIdPropInfo.PropertyName, objIdPropInfo.Type, globalIdentifier));
                    config.IdMapperTablesPropertiesInfo[dataTypeName].Add(objIdPropInfo);
                }
            }

            // Category is added after the id columns for every used-on type.
            idMapperIdColumns.Add("Category", new PropertyDetails("Category", typeof(string)));
            return idMapperIdColumns;
        }

        /// <summary>
        /// Returns the global identifiers that the attributes cache holds for the type and
        /// property, or an empty list when the cache has no entry.
        /// </summary>
        private static List<string> GetGlobalIdentifierOfAttributes(string attributesTypeFullName, string propertyName)
        {
            List<string> globalIdentifier = new();
            Attributes? attributeInfoByName = AttributesCache.GetAttributeInfoByName(attributesTypeFullName, propertyName);
            if (attributeInfoByName != null)
                globalIdentifier = attributeInfoByName.globalIdentifier;
            return globalIdentifier;
        }

    }
}
