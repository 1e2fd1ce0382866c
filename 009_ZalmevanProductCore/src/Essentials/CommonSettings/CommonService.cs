/*
 * Keeps a static registry of metadata for source types that implement ICommonTable, for types
 * listed as identical to them and for custom IObjectMapping types, keyed by full type name;
 * Initialize must run before anything else reads it. A saved or synced source object is copied
 * into a new destination object through the alias map, then merged with any stored destination row
 * that matches on a base property, with lower DataSourceType numbers taking priority. Each merge
 * records which source ids feed a destination row in its DataSourceInfo map and in a
 * ProductDataSourceMapping row. Sync walks all registered sources in identifier order,
 * bulk-loading the first one that starts and merging the rest.
 */
using System.Collections;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Utils.Runtime;
using Zalmevan.ProductCore.Essentials.CommonSettings.Impl;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Zalmevan.ProductCore.Essentials.CommonSettings.Attributes;

namespace Zalmevan.ProductCore.Essentials.CommonSettings;

public class CommonService
{
    /// <summary>
    /// Number of source rows given to each parallel ProcessBatch task during the unvalidated first
    /// sync; 12000 rows give batches of 5000, 5000 and 2000.
    /// </summary>
    public const int BacthSizeForInitialSync = 5000;
    /// <summary>
    /// List of Non persistent types registered via RegisterObjectMappingType
    /// </summary>
    public static List<Type> NonPersistentTypes = [] ;
    /// <summary>
    /// Meta data of all common tables
    /// </summary>
    private static readonly Dictionary<string, CommonTableProperties> CommonTableMetaData = [];
    /// <summary>
    /// Types identical to other common table type
    /// </summary>
    private static HashSet<string> IdenticalTypes = [];
    /// <summary>
    /// List of properties which will be exempted from value updatation
    /// </summary>
    private static Dictionary<Type, List<string>> ExternalAttributes = [];
    /// <summary>
    /// Register a Custom Type for object mapping which cannot be directly mapped to database
    /// </summary>
    /// <param name="type">Type class which implements IObjectMapping interface</param>
    public static void RegisterObjectMappingType(Type type)
    {
        // Duplicate registrations are ignored, so ComputeViaObjectMapping instantiates each type
        // once per call; it uses Activator.CreateInstance, so the type needs a public
        // parameterless constructor.
        if(!NonPersistentTypes.Contains(type))
        {
            NonPersistentTypes.Add(type);
        }
    }
    /// <summary>
    /// Search all ICommonTable implemented types , records their meta data and initializes getter and setter , also computes custom attribute values
    /// Should be called prior to any other call and before instance of sub service class gets created
    /// </summary>
    public static void Initialize(string? assemblyFilter = null)
    {
        // Any exception, including a duplicate key on CommonTableMetaData.Add, is logged by the
        // catch below and ends the loop early, leaving later types unregistered and skipping
        // ComputeViaObjectMapping.
        try
        {
            var commonTables = InterfaceUtil.GetImplementedClasses(typeof(ICommonTable),assemblyFilter);
            foreach (var commonTable in commonTables)
            {
                // Candidates are checked again, so only types really assignable to ICommonTable
                // are registered.
                if( typeof(ICommonTable).IsAssignableFrom(commonTable))
                {
                    var commonTableMetaData = new CommonTableProperties(commonTable);
                    // A type that an earlier table registered as identical gets its copied
                    // metadata replaced by its own; taking it out of IdenticalTypes also lets
                    // Start sync it.
                    if (IdenticalTypes.Remove(commonTable.FullName!))
                        CommonTableMetaData.Remove(commonTable.FullName!);
                    CommonTableMetaData.Add(commonTable.FullName!, commonTableMetaData);
                    var getter = new CompiledGetter(commonTable, commonTableMetaData.SourceProperties);
                    //records all external property attributes
                    ComputeExternalAttributes(commonTableMetaData);
                    var setter = new CompiledSetter(commonTableMetaData.TargetType, commonTableMetaData.ReflectedProperties, IsInitial: true);
                    var destinationGetter = new CompiledGetter(commonTableMetaData.TargetType, commonTableMetaData.ReflectedProperties);
                    
                    var identicalAttribute = commonTable.GetCustomAttribute<IdenticalTypesAttribute>();
                    if (identicalAttribute != null)
                    {
                        var identicalTypes = identicalAttribute.IdenticalTypes;
                        foreach (var identicalType in identicalTypes)
                        {
                            // Identical types reuse this table's metadata through GetNew only when
                            // nothing is registered under that name yet, so a real table or an
                            // earlier identical registration keeps its entry; the IdenticalTypes
                            // flag makes Start skip them.
                            if (!CommonTableMetaData.ContainsKey(identicalType.FullName!))
                            {
                                IdenticalTypes.Add(identicalType.FullName!);
                                var identicalTableMetaData = commonTableMetaData.GetNew(identicalType);
                                CommonTableMetaData.Add(identicalType.FullName!, identicalTableMetaData);

                                var identicalTypeGetter =
                                    new CompiledGetter(identicalType, identicalTableMetaData.ReflectedProperties);
                            }
                        }
                    }
                }
            }
            // Object-mapping types are registered last; a name that is already present makes Add
            // throw, and the catch logs it.
            ComputeViaObjectMapping();
        }
        catch(Exception ex)
        {
            Log.Exception(ex);
        }
    }
    private static void ComputeExternalAttributes(CommonTableProperties commonTableMetaData)
    {
        // External properties are collected once per destination type, so several source tables
        // sharing a target reuse the first list.
        if(ExternalAttributes.NotContainsKey(commonTableMetaData.TargetType))
        {
            //records all properties with attribute ExternalPropertyAttribute - has no impact if property remain same
            var externalProperties =  commonTableMetaData.TargetType.GetProperties().Where(x => x.GetCustomAttribute<ExternalPropertyAttribute>() is not null);
            // Types with no external properties get no entry, which makes UpdateExternalProperties
            // do nothing for them.
            if(externalProperties.Any())
            {
                ExternalAttributes.Add(commonTableMetaData.TargetType, []);
                foreach (var externalProperty in externalProperties)
                    ExternalAttributes[commonTableMetaData.TargetType].Add(externalProperty.Name);
                //Initializes setter - which helps in updating value to new object through runtime , immediate future compilation
                new CompiledSetter(commonTableMetaData.TargetType, ExternalAttributes[commonTableMetaData.TargetType],false);
                new CompiledGetter(commonTableMetaData.TargetType, ExternalAttributes[commonTableMetaData.TargetType], false);
            }
        } 
    }
    /// <summary>
    /// For each registered IObjectMapping type, builds metadata whose alias map keys are source
    /// property names and values destination names, and files it under the mapped source type's
    /// name so AssignProperties handles it like any common table.
    /// </summary>
    public static void ComputeViaObjectMapping()
    {
        foreach (var commonTable in NonPersistentTypes)
        {
            // Types that do not implement IObjectMapping are skipped without logging.
            if (Activator.CreateInstance(commonTable) is IObjectMapping activator)
            {
                var computedMapping = activator.GetComputedMapping();
                // Getter ignore case - will remain same for same source type
                var getter = new CompiledGetter(activator.GetMappedType(), computedMapping.Keys.ToList());
                // Setter ignore case - will remain same for same destination
                var setter = new CompiledSetter(activator.GetDestinationType(), computedMapping.Values.ToList());
                CommonTableProperties propertiesViaObjectMapping = new ()
                {
                    TargetType = activator.GetDestinationType(),
                    CommonAliasAssignableProperties = activator.GetComputedMapping(),
                    SourceType = activator.GetMappedType()
                };
                // Add throws if the mapped type is already registered, for example as an
                // ICommonTable.
                CommonTableMetaData.Add(activator.GetMappedType().FullName!, propertiesViaObjectMapping);
            }
        }
    }
    /// <summary>
    /// Entry point of companion services to stamp value from source object to destination instance  
    /// </summary>
    /// <param name="sourceData">companion instance being saved </param>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public static void ComputeIfItsCommonTable(object sourceData)
    {
        // The Synchronized attribute makes calls run one at a time, so the lookup-then-write merge
        // below cannot interleave across concurrent saves or the per-record Sync path.
        try
        {
            var assignableObjectType = sourceData.GetType();
            // Unregistered source types throw KeyNotFoundException here, which is caught and
            // ignored, so passing a non-common object does nothing.
            var metaData = GetMetaData(assignableObjectType);
            //No Property mapping found , throw error
            var assignedObject = AssignProperties(sourceData) ?? throw new ArgumentNullException();
            // Fetches at most one destination row matching any non-null base property of the
            // source; that row, or null when there is none, picks the merge case in ProcessData.
            var detachedCriteria = GetDetachedCriteriaForComparison(assignableObjectType, assignedObject.GetType(),sourceData);
            var retrievedResult = detachedCriteria.GetExecutableCriteria(DBService.GetSession()).List() ?? Enumerable.Empty<object>().ToList();
            var existingData = retrievedResult.Cast<EssentialsParams>().FirstOrDefault();

            ProcessData((EssentialsParams)assignedObject , existingData);
        }
        catch (KeyNotFoundException)
        {
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
    }
    /// <summary>
    /// Merges a freshly assigned destination object with the stored match. Example: new data from
    /// type 1 against a row from type 2 replaces the row but keeps its DroidId and source list,
    /// while new data from type 3 only adds its id to the stored row's list.
    /// </summary>
    private static void ProcessData(EssentialsParams commonData, EssentialsParams? existingData)
    {
        // No match: the new row lists only its own source, is inserted, and then gets its mapping
        // row.
        if (existingData == null)
        {
            UpdateMappedDataSources(commonData, commonData);
            DBService.ForceInsertOrUpdate(commonData);
            UpdateDataSourceMapping(commonData);
        }
        else
        {
            // Same source type: the new values overwrite the stored row, but external properties,
            // the DroidId and the accumulated source list are carried over, so the saved row keeps
            // the stored identity and other sources' ids.
            if (IsFromSameSource(commonData, existingData))
            {
                UpdateExternalProperties(existingData!, commonData);
            
                commonData.DroidId = existingData.DroidId;
                commonData.DataSourceInfo = existingData.DataSourceInfo;
                UpdateMappedDataSources(commonData, commonData);
                DBService.ForceInsertOrUpdate(commonData);
            }
            else if (commonData.DataSourceType < existingData.DataSourceType)
            {
                UpdateExternalProperties(existingData!, commonData);
            
                commonData.DroidId = existingData.DroidId;
                commonData.DataSourceInfo = existingData.DataSourceInfo;
                UpdateMappedDataSources(commonData, commonData);
                UpdateDataSourceMapping(commonData);
                DBService.ForceInsertOrUpdate(commonData);
            }
            else
            {
                // Lower-priority source: the stored row keeps its values and only its source list
                // grows; nothing is written if this type and id are already listed, for example
                // type 3 id 42 against {3:[42]}.
                var droidId = commonData.ObjectId;
                commonData.DroidId = existingData!.DroidId;
                commonData.ObjectId = existingData.ObjectId;
                var dataSourceInfo = existingData.DataSourceInfo ?? [];
                if (dataSourceInfo.ContainsKey(commonData.DataSourceType))
                {
                    var dataSourceTypeIds = dataSourceInfo[commonData.DataSourceType];
                    if (dataSourceTypeIds.Contains(commonData.DataSourceTypeId))
                        return;
                }
            
                // The stored row, not the new object, gets this source registered and is saved.
                UpdateMappedDataSources(existingData, commonData);
                DBService.ForceInsertOrUpdate(existingData);
                // ObjectId is restored before the mapping row is written, so the mapping pairs the
                // stored row's DroidId with this source's own ObjectId.
                commonData.ObjectId = droidId;
                UpdateDataSourceMapping(commonData);
            }
        }
    }
    /// <summary>
    /// Only DataSourceType is compared, so two different ids from the same source type count as the
    /// same source.
    /// </summary>
    private static bool IsFromSameSource(EssentialsParams commonData, EssentialsParams existingData)
    {
        if (existingData == null || commonData == null)
            return false;
        return commonData.DataSourceType.Equals(existingData.DataSourceType);
    }                
    /// <summary>
    /// Returns meta data
    /// </summary>
    private static CommonTableProperties? GetMetaData(Type objectType)
    {
       // The indexer throws KeyNotFoundException for unknown types instead of returning null,
       // which is how ComputeIfItsCommonTable skips them.
       return CommonTableMetaData[objectType.FullName!];
    }
    /// <summary>
    /// Copies every external property of the stored object onto the new one, so those values
    /// survive an overwrite; the list is chosen by the stored object's runtime type.
    /// </summary>
    private static void UpdateExternalProperties(object source, object target)
    {
        var type = source.GetType();
        if (ExternalAttributes.ContainsKey(type))
        {
            var getter = new CompiledGetter(type);
            var setter = new CompiledSetter(type);
            foreach (var propName in ExternalAttributes[type])
            {
                var value = getter.Get(source, propName);
                setter.Set(target, propName, value);
            }
        }
    }
    /// <summary>
    /// Adds targetInstance's source id under its source type in dataObject's map, creating the map
    /// and the list as needed and skipping duplicates. Example: an empty map plus type 2 id 7 gives
    /// {2:[7]}; adding type 2 id 7 again changes nothing, and type 2 id 9 gives {2:[7,9]}.
    /// </summary>
    internal static void UpdateMappedDataSources(EssentialsParams dataObject , EssentialsParams targetInstance)
    {
        dataObject.DataSourceInfo ??= [];
        // GetValueRefOrAddDefault returns a reference to the dictionary slot and inserts a null
        // entry for a new key, so ??= stores a new list in place with a single lookup.
        CollectionsMarshal.GetValueRefOrAddDefault(dataObject.DataSourceInfo, targetInstance.DataSourceType , out _) ??=  [];
        if(!dataObject.DataSourceInfo[targetInstance.DataSourceType].Contains(targetInstance.DataSourceTypeId))
        {
            dataObject.DataSourceInfo[targetInstance.DataSourceType].Add(targetInstance.DataSourceTypeId);
        }
    }
    
    /// <summary>
    /// Writes the row linking a destination DroidId to a source ObjectId, type and id; callers must
    /// set those fields first.
    /// </summary>
    private static void UpdateDataSourceMapping(EssentialsParams instance)
    {
        ExceptionUtil.Try(() =>
        {
            ProductDataSourceMapping dataSourceMap = new(instance.DroidId,
                instance.ObjectId,
                instance.DataSourceType,
                instance.DataSourceTypeId );
            DBService.ForceInsertOrUpdate(dataSourceMap);

        });
    }



    /// <summary>
    /// Take snapshot of all bulk operations performed
    /// </summary>
    public static void ComputeIfItsCommonTableBulk(IEnumerable<ICommonTable> data)
    {
        // Each item goes through the synchronized single-item path, so bulk calls follow the same
        // merge rules and take the lock once per item.
        foreach (var instance in data)
        {
            ComputeIfItsCommonTable(instance);
        }
    }
    /// <summary>
    /// Method to get type identifier
    /// </summary>
    public static int GetDataSourceType(Type sourceType)
    {
        // Unregistered types yield 0.
        if (CommonTableMetaData.ContainsKey(sourceType.FullName!))
            return CommonTableMetaData[sourceType.FullName!].DataSourceIdentifier;
        return default;
    }
    /// <summary>
    /// Creates detached criteria to perform update or save operation
    /// </summary>
    /// <returns>Detached criteria</returns>
    private static DetachedCriteria GetDetachedCriteriaForComparison(Type sourceType,Type targetType , object sourceInstance)
    {
       // Builds an OR of equality checks: each base property with a non-null value on the source
       // is compared under its destination name, so a row matching any one of them counts as the
       // same record, and SetMaxResults(1) keeps a single candidate.
       var detachedCriteria = DetachedCriteria.For(targetType);
       var metaData = CommonTableMetaData[sourceType.FullName!];
       var basePropertiesList = metaData.BaseProperties;
       var junction = new Disjunction();
       var getter = new CompiledGetter(sourceType, metaData.SourceProperties);
       foreach (var basePropertyName in basePropertiesList)
       {
           var propertyValue = getter.Get(sourceInstance, basePropertyName);
           if(propertyValue != null)
               junction.Add(Restrictions.Eq(metaData.CommonAliasAssignableProperties[basePropertyName] , propertyValue ));
       }
       detachedCriteria.Add(junction).SetMaxResults(1);
       return detachedCriteria;
    }
    /// <summary>
    /// Helps in saving priority data source primarily 
    /// </summary>
    /// <returns>Sorted Data sources</returns>
    private static Dictionary<string , CommonTableProperties> DataSourceWithSortedOrder() =>
         CommonTableMetaData.OrderBy(pair => pair.Value.DataSourceIdentifier).ToDictionary(pair => pair.Key, pair => pair.Value);
  

    /// <summary>
    /// Drops the DataSource and ProductUser tables and then runs the schema update, which can
    /// recreate them from the mappings; errors are only logged.
    /// </summary>
    public static void DropTables()
    {
        try
        {
            DBService.DropTable(EssentialsParams.GetTableName<DataSource>());
            DBService.DropTable(EssentialsParams.GetTableName<ProductUser>());
            PersistentManager.NHibernatePersistentManager.UpdateSchema();

        }
        catch (Exception ex) { Log.Exception(ex); }
    }

    /// <summary>
    /// Syncs sources in ascending DataSourceIdentifier order. While no source has synced yet, Start
    /// gets validate false and bulk-inserts without matching; after one succeeds, later sources
    /// pass through ComputeIfItsCommonTable and merge against it. Example: identifiers 1, 2 and 3
    /// bulk-load 1, then merge 2 and 3.
    /// </summary>
    public static void Sync()
    {
        List<string> syncedTables = [];
        foreach (var dataSources in DataSourceWithSortedOrder())
        {
            if (!syncedTables.Contains(dataSources.Key))
            {
                if (Start(dataSources.Value.SourceType , syncedTables.Any()))
                    syncedTables.Add(dataSources.Key);
            }
        }
    }
    
    /// <summary>
    /// Converts each source object in a batch without looking for existing rows: the prepared row
    /// lists itself as its only source and gets a mapping row, then the whole batch is
    /// bulk-inserted. It runs synchronously and returns a completed task so Start can wrap it in
    /// Task.Run.
    /// </summary>
    private static Task ProcessBatch(Type type, IEnumerable<object> batch)
    {
        var tableMetaData = CommonTableMetaData[type.FullName!];
        var eligibleForInsertion = new HashSet<object>();
        foreach (var sourceObject in batch)
        {
            var prepared = (ICommonDestinationTable)Prepare((ICommonTable)sourceObject)!;
            prepared.SetUserDataSource(tableMetaData.DataSourceIdentifier);
            var preparedData = (EssentialsParams)prepared;
            // Temporary carrier for the source type and id that UpdateMappedDataSources records.
            var dataSourceTarget = new EssentialsParams()
            {
                DroidId = preparedData.DroidId,
                DataSourceType = tableMetaData.DataSourceIdentifier,
                DataSourceTypeId = preparedData.DataSourceTypeId
            };
            UpdateMappedDataSources(preparedData , dataSourceTarget);
            UpdateDataSourceMapping(preparedData);
            // The HashSet drops objects that compare equal under the destination type's Equals.
            eligibleForInsertion.Add(prepared);
        }
        if (eligibleForInsertion.Any())
        {
            Log.Info($"bulk insertion starts for {type.FullName} - batch count {batch.Count()}");
            DBService.BulkInsert(eligibleForInsertion.ToList());
        }
        return Task.CompletedTask;
    }
    /// <summary>
    /// Returns true only when the type is not an identical copy and is mapped by the NHibernate
    /// session factory; only then are its rows processed and a DataSource row written.
    /// </summary>
    private static bool Start( Type type, bool validate = true)
    {
        if (IdenticalTypes.Contains(type.FullName!))
            return false;
        if (PersistentManager.NHibernatePersistentManager
                .GetSessionFactory()
                .GetClassMetadata(type) is { })
        {

            Log.Info("sync started for " + type.FullName);

            var tableMetaData = CommonTableMetaData[type.FullName!];

            // Rows are read in pages of 1000; a null result is treated as empty.
            var items = DBService.FetchDatabaseItemsForType( type,
                pageSize: 1000) ?? [];
            if (validate == false)
            {
                var tasks = new List<Task>();
                // Batches run in parallel and Start blocks until all finish; an exception in any
                // batch surfaces as an AggregateException from Wait.
                foreach (var batch in items.Batch(BacthSizeForInitialSync))
                {
                    tasks.Add(Task.Run(()=> ProcessBatch(type , batch )));
                }
                Task.WhenAll(tasks ).Wait();
            }
            else
            {
                foreach (var sourceObject in items)
                    ComputeIfItsCommonTable(sourceObject);
            }

            // Written after the rows are processed, identified by the source identifier, the
            // source type name and the target type name.
            var dataSourceInstance = new DataSource(tableMetaData.DataSourceIdentifier, type.FullName, tableMetaData.TargetType.FullName);
            DBService.ForceInsertOrUpdate(dataSourceInstance);
            return true;
        }
        return false;
    }
  
    /// <summary>
    /// Returns null for null input, otherwise a new destination object built by AssignProperties.
    /// </summary>
    public static object? Prepare<T>(T sourceObject) where T : class
    {
        return sourceObject == null ? null : AssignProperties(sourceObject);
    }
    private static object? AssignProperties<T>(T sourceObject) where T : class
    {

        // The runtime type is used rather than T, so callers can pass objects typed as
        // ICommonTable or object.
        var sourceObjType = sourceObject!.GetType();
        var metaData = GetMetaData(sourceObjType)!;
        var destinationInstance = (ICommonDestinationTable) Activator.CreateInstance(metaData.TargetType)!;
        destinationInstance.SetUserDataSource(metaData.DataSourceIdentifier);
        var compiledGetterForSource = new CompiledGetter(sourceObjType, metaData.SourceProperties);

        var compiledSetterForDestination = new CompiledSetter(metaData.TargetType, metaData.ReflectedProperties);

        // Copies each alias pair by reading the key name from the source and writing the value
        // name on the destination; null values are skipped so destination defaults remain, and
        // each write goes through ExceptionUtil.JustTry.
        foreach (var matchingProperty in metaData.CommonAliasAssignableProperties)
        {
            var destinationValue = compiledGetterForSource.Get(sourceObject, matchingProperty.Key);
            if(destinationValue == null)
                continue;

            ExceptionUtil.JustTry(delegate
            {
                compiledSetterForDestination.Set(destinationInstance, matchingProperty.Value, destinationValue);
            });
        }

        return destinationInstance;
    }
    
    /// <summary>
    /// Reverses AssignProperties for a ProductUser: reads destination-side names (map values) from
    /// the user and writes source-side names (keys) on a new T, skipping nulls; an unregistered T
    /// throws InvalidOperationException.
    /// </summary>
    public static T ConvertToSourceObject<T>(ProductUser productUser) where T : new()
    {
             var typeToConvert = typeof(T);

    if (productUser == null) throw new ArgumentNullException(nameof(productUser));

            var metaData = GetCommonTableMetaData(typeToConvert);
            if (metaData == null) throw new InvalidOperationException($"No CommonTableMetaData found for the target type {typeToConvert.Name}.");

            var sourceObject = Activator.CreateInstance(typeToConvert);

            var compiledGetter = new CompiledGetter(typeof(ProductUser), metaData.ReflectedProperties); // Extracting ProductUser properties
            var compiledSetterForDestination = new CompiledSetter(typeToConvert, metaData.SourceProperties); // Setting properties to T

            foreach (var matchingProperty in metaData.CommonAliasAssignableProperties)
            {
                var destinationValue = compiledGetter.Get(productUser, matchingProperty.Value); // Use reverse mapping
                if (destinationValue == null) continue;

                ExceptionUtil.JustTry(delegate
                {
                    compiledSetterForDestination.Set(sourceObject, matchingProperty.Key, destinationValue);
                });
            }

            return (T)sourceObject;
    }
    /// <summary>
    /// Queries the destination table of sourceType with criteria. With includeAdditionalProperties,
    /// the source table is also queried with subCriterion and an empty result throws; that result
    /// is only checked, and the target-table list is returned in both cases.
    /// </summary>
    public static object GetCommonComputedObject(Type sourceType, ICriterion criteria,
        bool includeAdditionalProperties = false, ICriterion? subCriterion = null)
    {
        var metaData = CommonTableMetaData[sourceType.FullName!];
        using var session = DBService.GetSession();
        var entity = session.CreateCriteria(metaData.TargetType).Add(criteria).List<object>();
        if (includeAdditionalProperties == false) return entity;
        //All additional property data will be from source table
        var additionalPropertyEntity = session.CreateCriteria(sourceType).Add(subCriterion).List<object>();
        if (additionalPropertyEntity is null || !additionalPropertyEntity.Any())
            throw new Exception("common data object not found please check criteria");
        return entity;
    }
    public static object GetCommonComputedObject<T>(ICriterion criteria,
        bool includeAdditionalProperties = false, ICriterion? subCriterion = null) where T : class, ICommonTable =>
        GetCommonComputedObject(typeof(T), criteria, includeAdditionalProperties, subCriterion);
    /// <summary>
    /// Unlike GetMetaData, returns null for unregistered types instead of throwing.
    /// </summary>
    public static CommonTableProperties? GetCommonTableMetaData(Type type)
    {
        if (CommonTableMetaData.ContainsKey(type.FullName!))
        {
            CommonTableProperties objectProperties = CommonTableMetaData[type.FullName!];
            return objectProperties;
        }

        return null;
    }
}
