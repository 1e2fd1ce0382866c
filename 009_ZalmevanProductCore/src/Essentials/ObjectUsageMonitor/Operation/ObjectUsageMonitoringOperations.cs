/*
 * Keeps usage-tracking data in step with how one persisted object (the source) is referenced by
 * another (the used-on object), driven by per-type monitoring configuration. Calls either start
 * from a known source and used-on pair, or from a used-on object alone, whose mapped properties
 * are turned into source id criteria to fetch each referencing source. Every path converges on the
 * private five-argument UpdateObjectUsageMonitoring. That method fills and inserts or deletes a
 * per-pair record row, adjusts per-category counters in a summary row, and writes an id-mapper
 * row, each only when the source config enables that table. AutoUpdateObjectUsageMonitoring
 * rebuilds all of this from the database, first wiping the tables unless it runs as a patch.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Config;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using NHibernate.Criterion;
using System.ComponentModel;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Data;
using DotLiquid.Util;


namespace Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Operation
{
    /// <summary>
    /// Stateless set of static operations; all shared data lives in ObjectUsageMonitorConfig, the
    /// database and the current DelegationContext.
    /// </summary>
    public class ObjectUsageMonitoringOperations
    {
        /// <summary>
        /// Resolves both objects from the database by criterion and forwards to the object-based
        /// overload with an explicit category. It has no try block of its own, so a fetch failure
        /// reaches the caller.
        /// </summary>
        public static void UpdateObjectUsageMonitoring(Type sourceType, ICriterion sourceCriterion, Type usedOnType, ICriterion usedOnCriterion, ChangeType changeType, string category)
        {
            // SingleOrDefault throws when the criterion matches more than one row, and yields null
            // when it matches none.
            object sourceObject = DBService.FetchDatabaseItemsForType(sourceType, sourceCriterion, null, 1000).SingleOrDefault();            
            object usedOnObject = DBService.FetchDatabaseItemsForType(usedOnType, usedOnCriterion, null, 1000).SingleOrDefault();

            UpdateObjectUsageMonitoring(sourceObject, usedOnObject, changeType, category);
        }

        /// <summary>
        /// Lets the config decide the category for a source and used-on pair when the caller does
        /// not give one.
        /// </summary>
        public static void UpdateObjectUsageMonitoring(object sourceObject, object usedOnObject, ChangeType changeType)
        {
            List<string> categoryList = ObjectUsageMonitorConfig.GetUsedOnObjectCategories(sourceObject, usedOnObject);

            // The update runs only when exactly one category is configured for the pair; any other
            // count is logged and the update is skipped.
            if (categoryList.Count == 1)
                UpdateObjectUsageMonitoring(sourceObject, usedOnObject, changeType, categoryList.First());
            else
                Log.Error($"UsageMonitoring updation skipped, More than one categories found for source:{sourceObject.GetType().FullName}, usedOn:{usedOnObject.GetType().FullName}, categories:{categoryList.ToJsonString(true)}");
        }

        /// <summary>
        /// Entry point for a known source and used-on pair. Nothing happens unless both objects'
        /// types have a monitoring config, and any exception is logged rather than thrown.
        /// </summary>
        public static void UpdateObjectUsageMonitoring(object sourceObject, object usedOnObject, ChangeType changeType, string category)
        {
            try
            {
                if (ObjectUsageMonitorConfig.IsObjectConfigExists(sourceObject) && ObjectUsageMonitorConfig.IsObjectConfigExists(usedOnObject))
                {
                    // With a record table, a new record is created and its primary keys are copied
                    // from the source object's own id properties before the shared update fills
                    // the rest. Without one, a null record is passed, which the shared update
                    // never touches.
                    if(ObjectUsageMonitorConfig.GetConfig(sourceObject).HasRecordTable)
                    {
                        object sourceObjectUsageRecord = CreateObjectUsageRecord(sourceObject.GetType());
                        FillObjectUsageRecordPrimaryKeys(sourceObjectUsageRecord, sourceObject);
                        UpdateObjectUsageMonitoring(changeType, sourceObjectUsageRecord, sourceObject, usedOnObject, category);
                    }
                    else
                    {
                        UpdateObjectUsageMonitoring(changeType, null, sourceObject, usedOnObject, category);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
        }

        /// <summary>
        /// Applies the same change to each object in turn. Each call handles its own exceptions
        /// only inside the shared update, so a failure earlier in the chain, such as in the config
        /// lookups, stops the loop.
        /// </summary>
        public static void BulkUpdateOnObjectUsageMonitoring(ChangeType changeType, List<IObjectUsageMonitor> usedOnObjects)
        {
            foreach (var usedOnObject in usedOnObjects)
            {
                UpdateObjectUsageMonitoring(changeType, usedOnObject);
            }
        }

        /// <summary>
        /// Update triggered from the used-on side. For every source type configured to watch this
        /// used-on type, it derives the source's ids from the used-on object's mapped properties,
        /// fetches that source, and applies the change for each configured category.
        /// </summary>
        public static void UpdateObjectUsageMonitoring(ChangeType changeType, object usedOnObject)
        {
            Type usedOnObjectType = usedOnObject.GetType();
            
            // Used-on types without a config are ignored outright.
            if(!ObjectUsageMonitorConfig.IsObjectConfigExists(usedOnObjectType))
                return;

            HashSet<Type> sourceTypes = UsedOnObjectConfiguration.GetUsedOnObjectSourceTypes(usedOnObjectType);

            foreach (Type sourceType in sourceTypes)
            {
                ObjectUsageMonitorConfig sourceConfig = ObjectUsageMonitorConfig.GetConfig(sourceType);
                // Only source configs that are monitoring and set to MonitoringType.OnObjectUpdate
                // react to used-on changes; the other monitoring types are handled by the auto or
                // patch rebuild.
                if (sourceConfig==null || !sourceConfig.IsMonitoring || sourceConfig.MonitoringType != MonitoringType.OnObjectUpdate)
                    continue;                    

                // The dictionary is keyed by category, so one used-on object can produce several
                // updates for the same source type, one per category.
                Dictionary<string, UsedOnObjectInfo> usedOnObjectInfos = ObjectInfoProvider.GetUsedOnObjectInfo(sourceType, usedOnObjectType);

                if (usedOnObjectInfos != null)
                {
                    foreach (KeyValuePair<string, UsedOnObjectInfo> category in usedOnObjectInfos)
                    {
                        UsedOnObjectInfo usedOnObjectInfo = category.Value;
                        // When the used-on object holds a single reference, one source is
                        // resolved. A collection-valued reference goes to the multi-value path,
                        // which resolves one source per element.
                        if (!usedOnObjectInfo.HasMultipleValueIds)
                        {
                            HashSet<ObjectIdInfo> objectIds = new HashSet<ObjectIdInfo>();
                            object sourceObjectUsageRecord = null;
                            // With a record table, the source ids come from the same mapping that
                            // fills the record's keys, so the record and the fetched source agree.
                            if (sourceConfig.HasRecordTable)
                            {
                                sourceObjectUsageRecord = CreateObjectUsageRecord(sourceType);
                                objectIds = FillObjectUsageRecordPrimaryKeys(sourceObjectUsageRecord, usedOnObject, usedOnObjectInfo.ObjectIdsMapperInfo);                                
                            }
                            else
                                objectIds = GetSourceObjectIds(usedOnObject, sourceType, usedOnObjectInfo.ObjectIdsMapperInfo);

                            // Returns null, and the pair is skipped, when no ids could be read or
                            // no source row matches.
                            object sourceObject = FetchObjectUsingTypeAndIds(sourceType, objectIds);
                            
                            if (sourceObject != null)
                            {
                                UpdateObjectUsageMonitoring(changeType, sourceObjectUsageRecord, sourceObject, usedOnObject, category.Key);
                            }
                        }
                        else
                        {
                            UpdateObjectUsageMonitoringForMultiValueProperty(changeType, usedOnObjectInfo, sourceType, usedOnObject, category.Key);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles a used-on object whose reference to the source is a collection property. Each
        /// element of that collection stands in for the mapped id, so an object listing three
        /// source ids yields three source lookups and three updates.
        /// </summary>
        private static void UpdateObjectUsageMonitoringForMultiValueProperty(ChangeType changeType, UsedOnObjectInfo usedOnObjectInfo, Type sourceObjectType, object usedOnObject, string category)
        {            
            // Nothing is done unless the used-on info reports a valid multi-value id.
            if (usedOnObjectInfo.HasValidMultiValueId)
            {
                string multiValueProperty = usedOnObjectInfo.MultiValueProperty;
                IEnumerable multiValuePropertyValues = usedOnObject.GetPropertyValue(multiValueProperty) as IEnumerable;
                // A property value that is null or not an IEnumerable skips the whole object.
                if (multiValuePropertyValues != null)
                {
                    foreach (var multiValuePropertyValue in multiValuePropertyValues)
                    {
                        HashSet<ObjectIdInfo> objectIds = new HashSet<ObjectIdInfo>();
                        object sourceObjectUsageRecord = null;
                        // The config lookup is repeated for each element, and a fresh record is
                        // created each time, because every element becomes its own record row.
                        if (ObjectUsageMonitorConfig.GetConfig(sourceObjectType).HasRecordTable)
                        {
                            sourceObjectUsageRecord = CreateObjectUsageRecord(sourceObjectType);
                            objectIds = FillObjectUsageRecordPrimaryKeys(sourceObjectUsageRecord, usedOnObject, usedOnObjectInfo, multiValueProperty, multiValuePropertyValue);
                        }
                        else
                            objectIds = GetSourceObjectIds(usedOnObject, usedOnObjectInfo, multiValueProperty, multiValuePropertyValue);

                        object sourceObject = FetchObjectUsingTypeAndIds(sourceObjectType, objectIds);                        
                        if (sourceObject != null)
                        {
                            UpdateObjectUsageMonitoring(changeType, sourceObjectUsageRecord, sourceObject, usedOnObject, category);
                        }
                    }                    
                }
            }            
        }

        /// <summary>
        /// Shared core of every path. When the source config lists the used-on type in BackTrackOn,
        /// the reversed pair is first updated through the category-resolving overload. It then
        /// writes the record, summary and id-mapper tables in that order, each only if configured.
        /// Any exception, including one from a record property that Find cannot locate, is logged,
        /// and the remaining tables are then skipped.
        /// </summary>
        private static void UpdateObjectUsageMonitoring(ChangeType changeType, object objectUsageRecord, object sourceObject, object usedOnObject, string category)
        {
            try
            {
                ObjectUsageMonitorConfig config = ObjectUsageMonitorConfig.GetConfig(sourceObject);
                ObjectInfo sourceObjectInfo = new ObjectInfo(sourceObject);
                ObjectInfo usedOnObjectInfo = new ObjectInfo(usedOnObject);

                // The reverse call treats the used-on object as the source, so it depends on the
                // used-on type having its own config and a single resolvable category.
                if (config.BackTrackOn.Contains(usedOnObjectInfo.ObjectTypeName))
                {
                    UpdateObjectUsageMonitoring(usedOnObject, sourceObject, changeType);
                }

                // Callers pass a non-null record exactly when this config has a record table, so
                // objectUsageRecord is only dereferenced here.
                if (config.HasRecordTable)
                {
                    PropertyDescriptorCollection properties = PropertyDescriptorCollectionCache.Get(objectUsageRecord.GetType());

                    // Find with ignoreCase true matches property names regardless of case. Here
                    // the result is used without a null check, so each of these names must exist
                    // on the record type.
                    PropertyDescriptor categoryProperty = properties.Find("Category", true);
                    categoryProperty.SetValue(objectUsageRecord, category);

                    PropertyDescriptor sourceObjectDisplayNameProperty = properties.Find("DisplayName", true);
                    sourceObjectDisplayNameProperty.SetValue(objectUsageRecord, sourceObjectInfo.DisplayName);

                    PropertyDescriptor sourceObjectDisplayIdProperty = properties.Find("DisplayId", true);
                    sourceObjectDisplayIdProperty.SetValue(objectUsageRecord, sourceObjectInfo.DisplayId);

                    PropertyDescriptor usedOnObjectTypeProperty = properties.Find("UsedOnObjectType", true);
                    usedOnObjectTypeProperty.SetValue(objectUsageRecord, usedOnObjectInfo.ObjectType);

                    PropertyDescriptor usedOnObjectIdsStringProperty = properties.Find("UsedOnObjectIdsString", true);
                    usedOnObjectIdsStringProperty.SetValue(objectUsageRecord, usedOnObjectInfo.IdsString);

                    PropertyDescriptor usedOnObjectIdsProperty = properties.Find("UsedOnObjectIds", true);
                    usedOnObjectIdsProperty.SetValue(objectUsageRecord, usedOnObjectInfo.Ids);

                    PropertyDescriptor usedOnObjectDisplayNameProperty = properties.Find("UsedOnObjectDisplayName", true);
                    usedOnObjectDisplayNameProperty.SetValue(objectUsageRecord, usedOnObjectInfo.DisplayName);

                    PropertyDescriptor usedOnObjectDisplayIdProperty = properties.Find("UsedOnObjectDisplayId", true);
                    usedOnObjectDisplayIdProperty.SetValue(objectUsageRecord, usedOnObjectInfo.DisplayId);

                    // Author fields are filled only when a delegation context with a user is
                    // present; otherwise they keep whatever the new record was created with.
                    DelegationContext delegationContext = DelegationContext.GetCurrentContext();

                    if(delegationContext != null && delegationContext.user != null)
                    {
                        Account currentUser = delegationContext.user;

                        PropertyDescriptor authorIdProperty = properties.Find("AuthorId", true);
                        authorIdProperty.SetValue(objectUsageRecord, currentUser.id);

                        PropertyDescriptor authorProperty = properties.Find("Author", true);
                        authorProperty.SetValue(objectUsageRecord, currentUser.displayName);
                    }                    

                    PropertyDescriptor monitoredTimeProperty = properties.Find("MonitoredTime", true);
                    // Timestamp is stored in UTC.
                    monitoredTimeProperty.SetValue(objectUsageRecord, DateTime.UtcNow);

                    // Added inserts the record. Removed deletes using a record rebuilt from the
                    // same keys and values, not one read back from the database.
                    if (changeType == ChangeType.Added)
                        DBService.Insert(objectUsageRecord, false);
                    else if (changeType == ChangeType.Removed)
                        DBService.Delete(objectUsageRecord);
                    else
                        Log.Error($"Unknown change type");
                }

                // UseCMTableForSummary changes both the summary lookup criterion and whether a
                // zero-count summary row is kept.
                if (config.HasSummaryTable)
                    UpdateSummaryTableData(changeType, sourceObjectInfo, usedOnObjectInfo, category, config.UseCMTableForSummary);

                if (config.HasIdMapperTable)
                    UpdateIdMapperTableData(changeType, sourceObjectInfo, usedOnObjectInfo, category);
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
        }

        /// <summary>
        /// Instantiates the config's record persistent type through Activator.CreateInstance, which
        /// needs a public parameterless constructor.
        /// </summary>
        private static object CreateObjectUsageRecord(Type sourceObjectType)
        {
            Type recordType = ObjectUsageMonitorConfig.GetConfig(sourceObjectType).RecordTablePersistentType;
            return Activator.CreateInstance(recordType);
        }

        /// <summary>
        /// Copies each of the source config's id properties from the source object into the record
        /// property of the same name. A name missing on the record type throws on Find's null
        /// result.
        /// </summary>
        private static void FillObjectUsageRecordPrimaryKeys(object sourceObjectUsageRecord, object sourceObject)
        {
            ObjectUsageMonitorConfig config = ObjectUsageMonitorConfig.GetConfig(sourceObject);
            PropertyDescriptorCollection properties = PropertyDescriptorCollectionCache.Get(sourceObjectUsageRecord.GetType());
            foreach (PropertyInfo propertyInfo in config.IdsPropertyInfo)
            {
                object value = sourceObject.GetPropertyValue(propertyInfo.PropertyName);
                properties.Find(propertyInfo.PropertyName, true).SetValue(sourceObjectUsageRecord, value);
            }
        }

        /// <summary>
        /// Copies each mapped key from the used-on object into the record and returns the same
        /// values as the source lookup ids. A null mapped value is left out of the returned ids.
        /// </summary>
        private static HashSet<ObjectIdInfo> FillObjectUsageRecordPrimaryKeys(object sourceObjectUsageRecord, object usedOnObject, HashSet<ObjectIdMapperInfo> objectIdsMapperInfo)
        {
            // A HashSet is used so identical id entries collapse into one criterion term.
            HashSet<ObjectIdInfo> sourceObjectIds = new HashSet<ObjectIdInfo>();

            PropertyDescriptorCollection properties = PropertyDescriptorCollectionCache.Get(sourceObjectUsageRecord.GetType());
            foreach (ObjectIdMapperInfo objectIdMapperInfo in objectIdsMapperInfo)
            {
                object value = usedOnObject.GetPropertyValue(objectIdMapperInfo.MapperPropertyInfo.PropertyName);
                properties.Find(objectIdMapperInfo.PropertyInfo.PropertyName, true).SetValue(sourceObjectUsageRecord, value);
                if (value != null)
                    sourceObjectIds.Add(new ObjectIdInfo(objectIdMapperInfo.PropertyInfo, value.ToString()));
            }

            return sourceObjectIds;
        }

        /// <summary>
        /// Multi-value variant. The mapped property that names the collection takes the current
        /// element's value, and every other mapped property is read from the used-on object as
        /// usual. Unlike the single-value version, record properties missing from the record type
        /// are skipped via the null-conditional call.
        /// </summary>
        private static HashSet<ObjectIdInfo> FillObjectUsageRecordPrimaryKeys(object sourceObjectUsageRecord, object usedOnObject, UsedOnObjectInfo usedOnObjectInfo, string multiValueProperty, object multiValuePropertyValue)
        {
            HashSet<ObjectIdInfo> sourceObjectIds = new HashSet<ObjectIdInfo>();

            PropertyDescriptorCollection properties = PropertyDescriptorCollectionCache.Get(sourceObjectUsageRecord.GetType());
            foreach (ObjectIdMapperInfo objectIdMapperInfo in usedOnObjectInfo.ObjectIdsMapperInfo)
            {
                if (objectIdMapperInfo.MapperPropertyInfo.PropertyName != multiValueProperty)
                {
                    object value = usedOnObject.GetPropertyValue(objectIdMapperInfo.MapperPropertyInfo.PropertyName);
                    properties.Find(objectIdMapperInfo.PropertyInfo.PropertyName, true)?.SetValue(sourceObjectUsageRecord, value);
                    if (value != null)
                        sourceObjectIds.Add(new ObjectIdInfo(objectIdMapperInfo.PropertyInfo, value.ToString()));
                }
                else
                {
                    properties.Find(objectIdMapperInfo.PropertyInfo.PropertyName, true)?.SetValue(sourceObjectUsageRecord, multiValuePropertyValue);
                    // The element itself is not null-checked, so a null element throws here, and
                    // ToString turns it into the string id used for the lookup.
                    sourceObjectIds.Add(new ObjectIdInfo(objectIdMapperInfo.PropertyInfo, multiValuePropertyValue.ToString()));
                }                
            }

            return sourceObjectIds;
        }

        /// <summary>
        /// Same id derivation as the multi-value record filler, but without writing any record, for
        /// source configs that have no record table.
        /// </summary>
        private static HashSet<ObjectIdInfo> GetSourceObjectIds(object usedOnObject, UsedOnObjectInfo usedOnObjectInfo, string multiValueProperty, object multiValuePropertyValue)
        {
            HashSet<ObjectIdInfo> sourceObjectIds = new HashSet<ObjectIdInfo>();

            foreach (ObjectIdMapperInfo objectIdMapperInfo in usedOnObjectInfo.ObjectIdsMapperInfo)
            {
                if (objectIdMapperInfo.MapperPropertyInfo.PropertyName != multiValueProperty)
                {
                    object value = usedOnObject.GetPropertyValue(objectIdMapperInfo.MapperPropertyInfo.PropertyName);                    
                    if (value != null)
                        sourceObjectIds.Add(new ObjectIdInfo(objectIdMapperInfo.PropertyInfo, value.ToString()));
                }
                else
                {
                    sourceObjectIds.Add(new ObjectIdInfo(objectIdMapperInfo.PropertyInfo, multiValuePropertyValue.ToString()));
                }
            }
            return sourceObjectIds;
        }

        /// <summary>
        /// Single-value id derivation for source configs without a record table. It reads each
        /// mapped used-on property and drops null values, so a used-on object with every mapped
        /// value null gives an empty set, and the fetch then returns null.
        /// </summary>
        private static HashSet<ObjectIdInfo> GetSourceObjectIds(object usedOnObject, Type sourceObjectType, HashSet<ObjectIdMapperInfo> objectIdsMapperInfo)
        {
            HashSet<ObjectIdInfo> sourceObjectIds = new HashSet<ObjectIdInfo>();

            foreach (ObjectIdMapperInfo objectIdMapperInfo in objectIdsMapperInfo)
            {
                object value = usedOnObject.GetPropertyValue(objectIdMapperInfo.MapperPropertyInfo.PropertyName);
                if (value != null)
                    sourceObjectIds.Add(new ObjectIdInfo(objectIdMapperInfo.PropertyInfo, value.ToString()));
            }
            return sourceObjectIds;
        }

        /// <summary>
        /// Keeps a per-source summary row with one counter per used-on type and category plus
        /// TotalAggregatedCount. For example, a category value of 2 and a total of 5 with Removed
        /// become 1 and 4 and are saved, while a total that reaches 0 deletes the row unless the CM
        /// table is used. A change type other than Added or Removed is logged, and the unchanged
        /// values are still written back.
        /// </summary>
        private static void UpdateSummaryTableData(ChangeType changeType, ObjectInfo sourceObjectInfo, ObjectInfo usedOnObjectInfo, string category, bool usedCMTable)
        {
            ObjectUsageMonitorConfig config = ObjectUsageMonitorConfig.GetConfig(sourceObjectInfo.Type);
            if (config != null)
            {
                bool isNewObject = false;

                ICriterion criterion = sourceObjectInfo.Criterion;
                // With the CM table, only the row whose isPreviousObject is false counts as the
                // current summary.
                if (usedCMTable)
                    criterion = Restrictions.And(criterion, Restrictions.Eq("isPreviousObject", false));

                // FirstOrDefault means that if several summary rows match, only the first is
                // adjusted.
                object sourceObjectSummary = DBService.FetchDatabaseItemsForType(config.SummaryTablePersistentType, criterion, null, 1000).FirstOrDefault();

                if (sourceObjectSummary == null)
                {
                    // Create new object when there is no summary object exists for source object
                    sourceObjectSummary = CreateObjectUsageSummary(sourceObjectInfo);
                    isNewObject = true;
                }

                PropertyDescriptorCollection properties = PropertyDescriptorCollectionCache.Get(sourceObjectSummary.GetType());

                // The counter column is looked up by used-on type and category. If it or the total
                // column is absent on the summary type, the update is dropped silently.
                PropertyDescriptor categoryProperty = properties.Find(config.GetSummaryTablePropertyInfo(usedOnObjectInfo.ObjectType, category).PropertyName, true);
                PropertyDescriptor totalAggregatedCountProperty = properties.Find("TotalAggregatedCount", true);

                if (categoryProperty == null || totalAggregatedCountProperty == null)
                    return;

                // Stored counts are round-tripped through ToString and int.Parse, so a null count
                // throws and the exception surfaces in the caller's catch.
                int categoryPropertyValue = int.Parse(categoryProperty.GetValue(sourceObjectSummary).ToString());
                int totalAggregatedCountPropertyValue = int.Parse(totalAggregatedCountProperty.GetValue(sourceObjectSummary).ToString());

                if (changeType == ChangeType.Added)
                {
                    ++categoryPropertyValue;
                    ++totalAggregatedCountPropertyValue;
                }
                else if (changeType == ChangeType.Removed)
                {
                    --categoryPropertyValue;
                    --totalAggregatedCountPropertyValue;
                }
                else
                    Log.Error($"Unknown change type");

                categoryProperty.SetValue(sourceObjectSummary, categoryPropertyValue);
                totalAggregatedCountProperty.SetValue(sourceObjectSummary, totalAggregatedCountPropertyValue);

                if (totalAggregatedCountPropertyValue > 0 || usedCMTable)
                    DBService.InsertOrUpdate(sourceObjectSummary, !isNewObject);
                else
                    DBService.Delete(sourceObjectSummary);
            }
        }

        /// <summary>
        /// Builds an unsaved summary row for the source, copying its display fields and id values.
        /// Each id string is converted back to the id property's declared type, and ids with no
        /// matching summary property are skipped.
        /// </summary>
        private static object CreateObjectUsageSummary(ObjectInfo sourceObjectInfo)
        {
            object sourceObjectSummary = Activator.CreateInstance(ObjectUsageMonitorConfig.GetConfig(sourceObjectInfo.Type).SummaryTablePersistentType);

            PropertyDescriptorCollection properties = PropertyDescriptorCollectionCache.Get(sourceObjectSummary.GetType());
            properties.Find("DisplayName", true).SetValue(sourceObjectSummary, sourceObjectInfo.DisplayName);
            properties.Find("DisplayId", true).SetValue(sourceObjectSummary, sourceObjectInfo.DisplayId);

            foreach (ObjectIdInfo objectIdInfo in sourceObjectInfo.Ids)
            {
                properties.Find(objectIdInfo.PropertyInfo.PropertyName, true)?.SetValue(sourceObjectSummary, ObjectUtil.ConvertToType(objectIdInfo.IdValue, objectIdInfo.PropertyInfo.Type));
            }

            return sourceObjectSummary;
        }

        /// <summary>
        /// Writes or deletes one id-mapper row for the pair. Source ids go into properties of the
        /// same name, and used-on ids go into the columns the config maps for ObjectType.UsedOn,
        /// each converted to the id property's type. The mapper type is chosen per used-on type, so
        /// each used-on type has its own table.
        /// </summary>
        public static void UpdateIdMapperTableData(ChangeType changeType, ObjectInfo sourceObjectInfo, ObjectInfo usedOnObjectInfo, string category)
        {
            ObjectUsageMonitorConfig config = ObjectUsageMonitorConfig.GetConfig(sourceObjectInfo.Type);

            object idMapperObject = Activator.CreateInstance(config.GetIdMapperTablePersistentType(usedOnObjectInfo.ObjectType));

            PropertyDescriptorCollection properties = PropertyDescriptorCollectionCache.Get(idMapperObject.GetType());

            foreach (ObjectIdInfo idInfo in sourceObjectInfo.Ids)
            {
                properties.Find(idInfo.PropertyInfo.PropertyName, true)?.SetValue(idMapperObject, ObjectUtil.ConvertToType(idInfo.IdValue, idInfo.PropertyInfo.Type));
            }

            foreach (ObjectIdInfo idInfo in usedOnObjectInfo.Ids)
            {
                properties.Find(config.GetIdMapperTablePropertyInfo(usedOnObjectInfo.ObjectType, idInfo.PropertyInfo.PropertyName, ObjectType.UsedOn).PropertyName, true)?.SetValue(idMapperObject, ObjectUtil.ConvertToType(idInfo.IdValue, idInfo.PropertyInfo.Type));
            }

            // Category is set without a null check, so every id-mapper type must expose a Category
            // property.
            properties.Find("Category", true).SetValue(idMapperObject, category);

            // As with records, a Removed change deletes using a freshly built row whose values
            // must match the stored one.
            if (changeType == ChangeType.Added)
                DBService.Insert(idMapperObject, false);
            else if (changeType == ChangeType.Removed)
                DBService.Delete(idMapperObject);
            else
                Log.Error($"Unknown change type");
        }
        
        /// <summary>
        /// Rebuilds usage data from the database. Without isPatch, every Auto and PatchAndAuto config has its tables
        /// wiped and refilled. With isPatch, only the patch-enabled configs whose DoPatchOn equals
        /// the installed product version are processed, and nothing is wiped, so existing rows are
        /// added to, not replaced.
        /// </summary>
        public static void AutoUpdateObjectUsageMonitoring(bool isPatch = false)
        {
            try
            {
                // The patch branch compares DoPatchOn with the installed version using Equals, so
                // a config runs as a patch only on that exact version string.
                foreach (ObjectUsageMonitorConfig config in isPatch? ObjectUsageMonitorConfig.GetConfigList().Where(x => (x.MonitoringType == MonitoringType.PatchAndManual || x.MonitoringType == MonitoringType.PatchAndAuto) && x.DoPatchOn.Equals(InstallationConfig.productVersion)):
                    ObjectUsageMonitorConfig.GetConfigList().Where(x => x.MonitoringType == MonitoringType.Auto || x.MonitoringType == MonitoringType.PatchAndAuto))
                {
                    // Wiping happens per config, just before that config is refilled, so a failure
                    // midway leaves earlier configs rebuilt and later ones untouched.
                    if(!isPatch)
                        CleanUpObjectUsageMonitoringData(config);

                    foreach (KeyValuePair<string, Dictionary<string, UsedOnObjectInfo>> usedOnObjectInfoCategory in config.UsedOnObjectInfoWithTypesAndCategories)
                    {
                        Dictionary<string, UsedOnObjectInfo> categorizedUsedOnObjectInfo = usedOnObjectInfoCategory.Value;
                        foreach(KeyValuePair<string, UsedOnObjectInfo> category in categorizedUsedOnObjectInfo)
                        {
                            UsedOnObjectInfo usedOnObjectInfo = category.Value;
                            // A null criterion fetches the used-on type without filtering, passing
                            // the same 1000 argument as the other fetches.
                            foreach (object usedOnObject in DBService.FetchDatabaseItemsForType(usedOnObjectInfo.UsedOnObjectType, null, null, 1000))
                            {
                                // This repeats the single-value id derivation inline; the resolved
                                // pair then goes through the public category-taking overload, so
                                // record keys here come from the source object's own id
                                // properties.
                                if (!usedOnObjectInfo.HasMultipleValueIds)
                                {
                                    HashSet<ObjectIdInfo> sourceObjectIds = new HashSet<ObjectIdInfo>();

                                    foreach (ObjectIdMapperInfo objectIdMapperInfo in usedOnObjectInfo.ObjectIdsMapperInfo)
                                    {                                        
                                        object value = usedOnObject.GetPropertyValue(objectIdMapperInfo.MapperPropertyInfo.PropertyName);
                                        if (value != null)
                                        {
                                            ObjectIdInfo objId = new ObjectIdInfo(objectIdMapperInfo.PropertyInfo, value.ToString());
                                            sourceObjectIds.Add(objId);
                                        }
                                    }

                                    object sourceObject = FetchObjectUsingTypeAndIds(usedOnObjectInfo.SourceObjectType, sourceObjectIds);

                                    if (sourceObject != null)
                                    {
                                        UpdateObjectUsageMonitoring(sourceObject, usedOnObject, ChangeType.Added, category.Key);
                                    }
                                }
                                else
                                {
                                    // The source type is taken from the config being rebuilt
                                    // rather than from the used-on info.
                                    UpdateObjectUsageMonitoringForMultiValueProperty(ChangeType.Added, usedOnObjectInfo, config.Type, usedOnObject, category.Key);
                                }
                            }
                        }                        
                    }
                }

                Log.Info("ObjectUsageMonitoring auto update completed.");
            }
            catch (Exception e)
            {
                Log.Exception(e, "Error occurred while ObjectUsageMonitoring auto update");
            }
        }

        /// <summary>
        /// Empties each table the config enables: record, summary and, for every used-on type, its
        /// id-mapper table. The count of rows deleted is logged per table.
        /// </summary>
        private static void CleanUpObjectUsageMonitoringData(ObjectUsageMonitorConfig config)
        {
            int deletedCount = 0;
            if (config.HasRecordTable)
            {
                deletedCount = DBService.DeleteTableData(config.RecordTablePersistentType);
                Log.Info($"{deletedCount} {config.RecordTableName} data deleted.");
            }
            if (config.HasSummaryTable)
            {
                deletedCount = DBService.DeleteTableData(config.SummaryTablePersistentType);
                Log.Info($"{deletedCount} {config.SummaryTableName} data deleted.");
            }
            if (config.HasIdMapperTable)
            {                
                // Each key in UsedOn must exist in both IdMapperTablesPersistentType and
                // IdMapperTablesName, since both are indexed directly.
                foreach(var usedOnObject in config.UsedOn)
                {
                    deletedCount = DBService.DeleteTableData(config.IdMapperTablesPersistentType[usedOnObject]);
                    Log.Info($"{deletedCount}  {config.IdMapperTablesName[usedOnObject]} data deleted.");
                }
            }
        }

        /// <summary>
        /// Looks up a source by the derived id set, and returns null after logging when the set is
        /// empty or nothing matches.
        /// </summary>
        private static object FetchObjectUsingTypeAndIds(Type type, HashSet<ObjectIdInfo> objectIds)
        {
            // An empty id set is refused before any query is built from it.
            if(objectIds.Count==0)
            {
                Log.Error("No source data fetched due to empty object IDs.");
                return null;
            }

            // If the ids match more than one row, the first one returned is used.
            object sourceObject = DBService.FetchDatabaseItemsForType(type, ObjectInfoProvider.CreateCriterion(objectIds), null, 1000).FirstOrDefault();

            if (sourceObject == null)
            {
                Log.Error("Source object not found. Type: " + type.FullName + ", IDs: "+objectIds.ToJsonString());
            }
            return sourceObject;
        }
    }
}
