/*
 * Builds and serves an in-memory catalogue of attribute (column) metadata for persistent models,
 * read from Excel workbooks and the database. Loading runs in this order: Load creates a cache and
 * calls Initialize, which reads each row of a workbook's Meta sheet. Prepare then runs, and when a
 * model's version changed or loadAllAttributes is set it replaces the stored attribute rows with
 * the sheet's rows, each one normalized by prepareAttributesCacheProps. Last, LoadAttributeFromDb
 * fills the shared static maps from the stored rows. Attribute info strings become group,
 * selection, primary key, chart, geo, association and replication entries, and a global
 * configuration keyed by global identifier is merged into rows. For dynamically created and
 * intermediate models, lookups merge parent models' attributes on request; all caches are static
 * dictionaries shared across instances.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AI;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Constants;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.OnDemandAction;
using Zalmevan.ProductCore.Essentials.PropertyNotifications;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ReportChart.Util;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Zalmevan.ProductCore.Essentials.Configurations.Attributes
{
    /// <summary>
    /// Each instance carries the state of one workbook load (file, assembly, resolved model type,
    /// pending rows); the shared caches are the static fields, which every instance and static
    /// method reads and writes.
    /// </summary>
    public class AttributesCache : IOnDemandInitializer, IMicroserviceEnabledOnDemandInitializer
    {
        /// <summary>
        /// Holds the Meta row currently being processed by Initialize; after a multi-row Meta sheet
        /// it is left pointing at the last row read.
        /// </summary>
        public PersistentModelInfo attributesMeta = null;
        private Type baseType;
        /// <summary>
        /// Type backing the model being loaded; prepareAttributesCacheProps uses its properties to
        /// infer data types and nullability, and LoadAttributeFromDb keeps only attributes matching
        /// one of its properties.
        /// </summary>
        private Type loadingClassType;
        private Assembly loadingAssembly;
        private String loadingNamespace;
        private String fileLocation;
        private String _objectTypeName;
        /// <summary>
        /// Property descriptors of loadingClassType, or null when the type could not be resolved,
        /// in which case no data type is inferred from properties.
        /// </summary>
        private PropertyDescriptorCollection loadingClassPropertiesInfo;
        /// <summary>
        /// Set once a Meta row's model is deferred; from then on this instance skips the database
        /// load in Prepare and the PersistentModelInfo registration in Initialize.
        /// </summary>
        private bool lazyLoad = false;

        /// <summary>
        /// Model name to attribute id to attribute. For static models it is filled from the
        /// database; for dynamic models ComputeMergedAttributesesForFirstTime stores only the
        /// changed copies here, and the merged lookups combine them with parent attributes.
        /// </summary>
        private static readonly Dictionary<String, Dictionary<long, Attributes>> attributeInfoById;
        /// <summary>
        /// Name-keyed twin of attributeInfoById; the same Attributes objects are stored under their
        /// attributeName.
        /// </summary>
        private static readonly Dictionary<String, Dictionary<string, Attributes>> attributeInfoByName;
        /// <summary>
        /// Flat attribute id map across all models. The first object stored for an id stays,
        /// because every writer checks for the key before adding.
        /// </summary>
        private static readonly Dictionary<long, Attributes> attributes;
        /// <summary>
        /// Dynamic model name to parent model name to the attribute ids selected from that parent.
        /// When a model has an entry, the merge takes only these ids from each listed parent and
        /// skips parents that are not listed; this class only reads it.
        /// </summary>
        public static Dictionary<String, Dictionary<String, List<int>>> columnSelection;
        /// <summary>
        /// Per model, attributes keyed by their non-zero intelligentFilterColumnPriority; the
        /// sorted list keeps them in ascending priority order.
        /// </summary>
        private static readonly Dictionary<String, SortedList<int, Attributes>> intelligentFilterColumnPrioritySortedList;
        /// <summary>
        /// Per model, primary key position to attribute id; being a SortedList, its Values come out
        /// in ascending position order.
        /// </summary>
        private static readonly Dictionary<String, SortedList<int, int>> primaryKeyList;
        /// <summary>
        /// Group type to model to group name to member attribute ids, without duplicate ids in a
        /// group.
        /// </summary>
        public static readonly Dictionary<GroupClassificationType, Dictionary<String, Dictionary<String, List<int>>>> attributesGroupMappingList;
        /// <summary>
        /// Group type to model to group name to selection type to the one attribute id chosen for
        /// it.
        /// </summary>
        public static readonly Dictionary<GroupClassificationType, Dictionary<String, Dictionary<String, Dictionary<String, int>>>> attributesGroupSelection;
        private static readonly Dictionary<string, Dictionary<int, string>> chartAggregationForAttribues;
        /// <summary>
        /// Group type to group name to settings; in this class only PersistentGroup entries are
        /// written, such as a reportId taken from the attribute info string.
        /// </summary>
        private static readonly Dictionary<GroupClassificationType, Dictionary<string, Dictionary<string, object>>> attributeGroupSettings;
        /// <summary>
        /// Model to association type to association name to attribute id to the detail dictionary
        /// built by GetAssociationObject.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<long, Dictionary<string, object>>>>> attributesPropAssociation;
        private static readonly Dictionary<String, List<int>> excludedAttributesInDefaultChartPreparation;
        public static readonly Dictionary<string, Dictionary<int, string>> geoAttributeDetails;
        /// <summary>
        /// Per model, names of the attributes flagged isMsGraphAttribute.
        /// </summary>
        private static readonly Dictionary<string, List<string>> objectVsAttributeList;
        public static Dictionary<int, Dictionary<int, Attributes>> puRuleIdByAttributes;
        private static readonly Dictionary<string, Dictionary<string, Attributes>> nonReplicatedAttributeList;
        private static readonly Dictionary<string, Dictionary<string, Attributes>> nonReplicatedDateTimeAttributeList;
        /// <summary>
        /// Workbook path to the names of the models listed in its Meta sheet, as written there
        /// after trimming.
        /// </summary>
        public static Dictionary<string, List<string>> dataReference = new Dictionary<string, List<string>>();
        /// <summary>
        /// Short persistent type name to the model name written in the Meta sheet, recorded when
        /// the Meta row resolves to a type.
        /// </summary>
        public static Dictionary<string, string> sheetAlias = new Dictionary<string, string>();
        /// <summary>
        /// Rows accepted by prepareAttributesCacheProps, waiting for Persist to bulk insert them.
        /// </summary>
        private List<Attributes> toBePersisted;
        /// <summary>
        /// Enum config rows derived from Enum or Flag transformers, also flushed by Persist.
        /// </summary>
        private List<AIEnumConfig> toBePersistedEnum;

        /// <summary>
        /// Management global identifiers of attributes that have a management function.
        /// LoadAttributeFromDb treats later attributes sharing any of these identifiers as
        /// writable, so the result depends on the order in which rows are read.
        /// </summary>
        private static List<string> globalReferenceAttributeContainsMngFunc;
        /// <summary>
        /// Models deferred during Initialize, keyed by full name, whose attributes are loaded later
        /// by PrepareCacheForLazyLoadedClasses.
        /// </summary>
        private static Dictionary<string, PersistentModelInfo> lazyLoadClassesList;

        /// <summary>
        /// Global attribute configuration keyed by source global identifier, filled from workbooks
        /// or from the database.
        /// </summary>
        private static readonly Dictionary<string, GlobalAttributes> globalAttributeConfig;
        /// <summary>
        /// Global configuration rows accepted during the current workbook read that still need to
        /// be written to the table.
        /// </summary>
        private static Dictionary<string, GlobalAttributes> globalAttributesToInsertOrUpdate;
        /// <summary>
        /// When true, Initialize marks every model as modified and Prepare reloads attribute rows
        /// from the workbook even if the version did not change.
        /// </summary>
        public static bool loadAllAttributes = false;

        /// <summary>
        /// Creates every shared map once. Each per-group-type map gets an inner dictionary for
        /// every GroupClassificationType value, so later code indexes map[classificationType]
        /// without checking for the key.
        /// </summary>
        static AttributesCache()
        {
            try
            {
                attributeInfoById = new Dictionary<String, Dictionary<long, Attributes>>();
                attributeInfoByName = new Dictionary<String, Dictionary<string, Attributes>>();
                attributes = new Dictionary<long, Attributes>();
                intelligentFilterColumnPrioritySortedList = new Dictionary<string, SortedList<int, Attributes>>();
                primaryKeyList = new Dictionary<string, SortedList<int, int>>();
                attributesGroupMappingList = new Dictionary<GroupClassificationType, Dictionary<string, Dictionary<string, List<int>>>>();
                attributesGroupSelection = new Dictionary<GroupClassificationType, Dictionary<string, Dictionary<string, Dictionary<string, int>>>>();
                chartAggregationForAttribues = new Dictionary<string, Dictionary<int, string>>();
                excludedAttributesInDefaultChartPreparation = new Dictionary<string, List<int>>();
                attributesPropAssociation = new Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<long, Dictionary<string, object>>>>>();
                geoAttributeDetails = new Dictionary<string, Dictionary<int, string>>();
                objectVsAttributeList = new Dictionary<string, List<string>>();
                columnSelection = new Dictionary<string, Dictionary<string, List<int>>>();
                puRuleIdByAttributes = new Dictionary<int, Dictionary<int, Attributes>>();
                nonReplicatedAttributeList = new Dictionary<String, Dictionary<string, Attributes>>();
                nonReplicatedDateTimeAttributeList = new Dictionary<String, Dictionary<string, Attributes>>();
                globalReferenceAttributeContainsMngFunc = new List<String>();
                lazyLoadClassesList = new Dictionary<string, PersistentModelInfo>();
                globalAttributeConfig = new Dictionary<string, GlobalAttributes>();
                globalAttributesToInsertOrUpdate = new Dictionary<string, GlobalAttributes>();
                attributeGroupSettings = new Dictionary<GroupClassificationType, Dictionary<string, Dictionary<string, object>>>();
                foreach (GroupClassificationType classificationType in Enum.GetValues(typeof(GroupClassificationType)))
                {
                    attributesGroupMappingList.Add(classificationType, new Dictionary<string, Dictionary<string, List<int>>>());
                    attributesGroupSelection.Add(classificationType, new Dictionary<string, Dictionary<string, Dictionary<string, int>>>());
                    attributeGroupSettings.Add(classificationType, new Dictionary<string, Dictionary<string, object>>());
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Creates only the attribute row buffer; the load paths use the constructors that also set
        /// the file and the enum buffer.
        /// </summary>
        public AttributesCache()
        {
            toBePersisted = new List<Attributes>();
        }

        /// <summary>
        /// Loads one workbook synchronously, taking the assembly and namespace from baseType.
        /// </summary>
        public static void Load(string reportsFileName, string objectCategoryName, Type baseType)
        {
            var cache = new AttributesCache(reportsFileName, objectCategoryName, baseType);
            cache.Initialize();
        }

        /// <summary>
        /// Same as the Type overload, but the namespace stays null because only the assembly is
        /// known.
        /// </summary>
        public static void Load(string reportsFileName, string objectCategoryName, Assembly assembly)
        {
            var cache = new AttributesCache(reportsFileName, objectCategoryName, assembly);
            cache.Initialize();
        }

        /// <summary>
        /// Creates a cache for a model that has no workbook, such as a compiled dynamic model, so
        /// that its prepareAttributesCacheProps can normalize override rows with the right model
        /// name and property set. It resets the model's id, name, filter priority and attribute
        /// name lists, discarding any entries already there.
        /// </summary>
        public static AttributesCache Load(Type baseType, string persistentModel)
        {
            AttributesCache cache = new AttributesCache(null, "", baseType);
            cache._objectTypeName = persistentModel;
            cache.loadingClassType = baseType;
            cache.loadingClassPropertiesInfo = TypeDescriptor.GetProperties(baseType);
            attributeInfoById[persistentModel] = new Dictionary<long, Attributes>();
            attributeInfoByName[persistentModel] = new Dictionary<string, Attributes>();
            intelligentFilterColumnPrioritySortedList[persistentModel] = new SortedList<int, Attributes>();
            objectVsAttributeList[persistentModel] = new List<string>();
            return cache;
        }

        /// <summary>
        /// Reads every sheet of a global configuration workbook. A row is taken when its identifier
        /// is non-empty and either new or of a higher version than the cached one; accepted rows
        /// replace the cache entry, then are written to the table, and the persistent model records
        /// whose attributes use those identifiers are deleted.
        /// </summary>
        public static void LoadGlobalAttributeConfigCache(string fileLocation)
        {
            try
            {
                foreach (string sheetName in ExcelLoader.ListSheetNames(fileLocation))
                {
                    ExcelLoader.LoadExcelSheet1(fileLocation, sheetName, (GlobalAttributes attributeConfig) =>
                    {
                        try
                        {
                            // A null or empty identifier becomes "", which leaves shouldUpdate
                            // false so the row is skipped.
                            string sourceGlobalIdentifer = (attributeConfig.sourceGlobalIdentifer != null && !attributeConfig.sourceGlobalIdentifer.IsNullOrEmpty()) ? attributeConfig.sourceGlobalIdentifer : "";
                            bool shouldUpdate = !sourceGlobalIdentifer.IsNullOrEmpty();
                            if (!sourceGlobalIdentifer.IsNullOrEmpty())
                            {
                                if (globalAttributeConfig.ContainsKey(sourceGlobalIdentifer))
                                {
                                    // Example: cached version 3, row version 4 gives true and the
                                    // row replaces the entry; a row of version 3 or less is
                                    // ignored.
                                    shouldUpdate = attributeConfig.version > globalAttributeConfig[sourceGlobalIdentifer].version;
                                }
                            }
                            if (shouldUpdate)
                            {
                                // Add on the pending batch throws for an identifier already
                                // accepted in the same read; the catch below logs it and returns
                                // false for that row.
                                globalAttributesToInsertOrUpdate.Add(sourceGlobalIdentifer, attributeConfig);
                                globalAttributeConfig[sourceGlobalIdentifer] = attributeConfig;
                            }
                            return true;
                        }
                        catch (Exception exception)
                        {
                            Log.Exception(exception, "Error while loading attribute config for global identifier " + attributeConfig.sourceGlobalIdentifer.ToJsonString());
                            return false;
                        }
                    });
                }
                // The table write and the model deletion run only when at least one row was
                // accepted.
                if (globalAttributesToInsertOrUpdate.Count > 0)
                {
                    UpdateGlobalAttributesToTable();
                    RemovePersisitentModelsToUpdate();
                }

            }
            catch (Exception exception)
            {
                Log.Exception(exception, "Error while loading global attribute config");
            }
        }

        /// <summary>
        /// Fills the global configuration from the database only while the cache is empty; for
        /// duplicate identifiers the first row returned is kept.
        /// </summary>
        public static void LoadGlobalAttributesConfigFromDb()
        {
            try
            {
                if (globalAttributeConfig == null || globalAttributeConfig.Count == 0)
                {
                    IList<GlobalAttributes> resultList = DBService.FetchDatabaseItems<GlobalAttributes>(null).ToList();
                    foreach (GlobalAttributes attributeConfig in resultList)
                    {
                        if (globalAttributeConfig != null && globalAttributeConfig.NotContainsKey(attributeConfig.sourceGlobalIdentifer))
                        {
                            globalAttributeConfig.Add(attributeConfig.sourceGlobalIdentifer, attributeConfig);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
        }

        /// <summary>
        /// Writes all pending global configuration rows in one bulk insert-or-update; the pending
        /// batch is not cleared here.
        /// </summary>
        public static void UpdateGlobalAttributesToTable()
        {
            try
            {
                if (globalAttributesToInsertOrUpdate != null && globalAttributesToInsertOrUpdate.Count > 0)
                {
                    List<GlobalAttributes> globalAttributesListToSave = globalAttributesToInsertOrUpdate.Values.ToList();
                    DBService.BulkForceInsertOrUpdate(globalAttributesListToSave);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Returns the live group name to id list map for a model, or null with a log line when the
        /// model has no groups of that type; the name is used as given, not expanded to a full
        /// name.
        /// </summary>
        public static Dictionary<String, List<int>> GetPropGroupListforPersistentModel(GroupClassificationType classificationType, String objectTypeName)
        {
            try
            {
                if (attributesGroupMappingList.ContainsKey(classificationType) && attributesGroupMappingList[classificationType].ContainsKey(objectTypeName))
                {
                    return attributesGroupMappingList[classificationType][objectTypeName];
                }
                else
                {
                    Log.Enabled($"The Type '{objectTypeName}' is not available in the Prop Group List");
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, $"something went wrong when Getting the Prop Group '{objectTypeName}' from the Prop Group List!");
            }
            return null;
        }
        
        /// <summary>
        /// Finds the models whose stored attribute rows reference any pending global identifier and
        /// deletes their PersistentModelInfo records.
        /// </summary>
        public static void RemovePersisitentModelsToUpdate()
        {
            String persistentAttributeName = $"productcore_{StringUtil.CamelCaseToUnderscroreCase(typeof(Attributes).Name)}";
            List<string> idsToFind = globalAttributesToInsertOrUpdate.Keys.ToList();
            List<string> persistentModelList = new List<String>();
            try
            {
                using (var session = DBService.GetSession(false))
                {
                    // PostgreSQL form: the LATERAL json_array_elements_text join expands each
                    // row's global_identifier JSON array into one row per element, so a model
                    // matches when any element is in the parameter list.
                    string sqlQuery = @"
                                        SELECT t.persistent_model 
                                        FROM productcore_attributes t,
                                        LATERAL json_array_elements_text(t.global_identifier) elem
                                        WHERE elem IN (:globalIdentifiers)";
                    
                    var query = session.CreateSQLQuery(sqlQuery);
                    query.SetParameterList("globalIdentifiers", idsToFind);
                    persistentModelList = query.List<String>().ToList();
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            // A failed query leaves the list empty, in which case nothing is deleted.
            if(persistentModelList.Count > 0)
            {
                DBService.DeleteDatabaseItems<PersistentModelInfo>(Restrictions.In("name", persistentModelList));
            }
        }

        /// <summary>
        /// Part of the on-demand initializer contract; nothing needs to run before Initialize here.
        /// </summary>
        public void StaticInitializer()
        {
        }

        /// <summary>
        /// On-demand entry point: the context carries the prepared AttributesCache in data, and its
        /// private Initialize does the work.
        /// </summary>
        public void Initialize(OnDemandInitializerContextProfile context)
        {
            try
            {
                AttributesCache cache = (AttributesCache)context.data;
                cache.Initialize();
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
        }

        /// <summary>
        /// Reads the Meta sheet of fileLocation; each row describes one model and triggers Prepare
        /// for the sheet named in that row. Errors in a row are logged per row, and the model is
        /// still registered afterwards unless lazy loading is on.
        /// </summary>
        private void Initialize()
        {
            try
            {
                var sheetList = new List<string>();
                var excelUtil = new ExcelUtil(fileLocation);
                HSSFWorkbook workbook = excelUtil.getExcelWorkBook();
                // The callback returns true for every row so that a failing row does not stop the
                // rest of the Meta sheet.
                ExcelLoader.LoadExcelSheet1<PersistentModelInfo>(fileLocation, "Meta", (attributeMetaInfo) =>
                {
                    try
                    {
                        attributesMeta = attributeMetaInfo;
                        // Keeps the trimmed Excel name; it is replaced below by the full type name
                        // when the row resolves to a type, but the attribute sheet is still read
                        // by the Excel name.
                        _objectTypeName = attributeMetaInfo.name.Trim();
                        var originalNameFromExcel = attributeMetaInfo.name.Trim();
                        // Relies on loadingAssembly being set; both constructors used by Load set
                        // it.
                        attributeMetaInfo.AssemblyName = loadingAssembly.GetName().Name;
                        attributeMetaInfo.Source = Path.GetFileNameWithoutExtension(fileLocation);
                        sheetList.Add(_objectTypeName);
                        // When the row resolves to a type, the model is keyed by the type's full
                        // name, and sheetAlias records the short type name so that the Excel name
                        // can be recovered.
                        if (attributesMeta.PersistentTypeAsType != null)
                        {
                            loadingClassType = attributesMeta.PersistentTypeAsType;
                            _objectTypeName = loadingClassType.FullName;
                            attributeMetaInfo.name = loadingClassType.FullName;
                            sheetAlias[attributeMetaInfo.PersistentTypeAsType.Name] = originalNameFromExcel;
                        }
                        // Models with a management type get empty entries in both
                        // ManagementObjectManager maps, which LoadManagementObjectCache later
                        // fills per attribute.
                        var managementType = attributesMeta.ManagementType;
                        if (managementType != null)
                        {
                            if (Zalmevan.ProductCore.Essentials.Mgmt.Configuration.ManagementObjectManager.Items.NotContainsKey(managementType.FullName)) Zalmevan.ProductCore.Essentials.Mgmt.Configuration.ManagementObjectManager.Items.Add(managementType.FullName, new Dictionary<string, Attributes>());
                            if (Zalmevan.ProductCore.Essentials.Mgmt.Configuration.ManagementObjectManager.ItemsByAttributeName.NotContainsKey(managementType.FullName)) Zalmevan.ProductCore.Essentials.Mgmt.Configuration.ManagementObjectManager.ItemsByAttributeName.Add(managementType.FullName, new Dictionary<string, Attributes>());
                        }
                        // Falls back to the model types known to ReportConfigCache when the Meta
                        // row named no resolvable type.
                        if (loadingClassType == null && Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportConfigCache.persistentModelTypes.ContainsKey(_objectTypeName)) loadingClassType = Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportConfigCache.persistentModelTypes[_objectTypeName];
                        if (loadingClassType == null)
                        {
                            Log.Error($"Error while getting instance for {_objectTypeName} while reading adi {fileLocation} and sheetName:{originalNameFromExcel}");
                            loadingClassPropertiesInfo = null;
                        }
                        else
                        {
                            loadingClassPropertiesInfo = TypeDescriptor.GetProperties(loadingClassType);
                            // For one specific assembly name the model is deferred: it goes into
                            // lazyLoadClassesList and neither the database load nor the
                            // registration happens now.
                            if (loadingAssembly.GetName().Name == "Zalmevan.Office365")
                            {
                                lazyLoadClassesList.Add(_objectTypeName, attributeMetaInfo);
                                lazyLoad = true;
                            }
                        }
                        // Computes IsVersionChanged, which decides below whether the workbook rows
                        // replace the stored ones.
                        attributeMetaInfo.UpdateVersionInfo();
                        // Resets the model's per-model maps before Prepare refills them, so a
                        // repeated load does not keep stale entries.
                        attributeInfoById[_objectTypeName] = new Dictionary<long, Attributes>();
                        attributeInfoByName[_objectTypeName] = new Dictionary<string, Attributes>();
                        intelligentFilterColumnPrioritySortedList[_objectTypeName] = new SortedList<int, Attributes>();
                        objectVsAttributeList[_objectTypeName] = new List<string>();
                        // Models whose version changed, or all models when loadAllAttributes is
                        // set, are recorded in ModifiedItems, which LoadAttributeFromDb consults
                        // first for the model's info.
                        if (attributeMetaInfo.IsVersionChanged || loadAllAttributes)
                        {
                            PersistentModelInfo.ModifiedItems[attributeMetaInfo.name] = attributeMetaInfo;
                        }
                        // Passes the Excel sheet name, not the type name, because the attribute
                        // rows live on a sheet named as in the Meta row.
                        Prepare(fileLocation, originalNameFromExcel, loadingNamespace, attributeMetaInfo.IsVersionChanged, excelUtil);
                    }
                    catch (Exception exception)
                    {
                        Log.Exception(exception, fileLocation);
                    }
                    // Runs even when the row failed above, so the model is registered unless it
                    // was deferred.
                    if (!lazyLoad) PersistentModelInfo.Add(attributeMetaInfo, true);
                    return true;
                });
                // Add throws when the same workbook path is loaded a second time; the outer catch
                // logs it.
                dataReference.Add(fileLocation, sheetList);

            }
            catch (Exception exception)
            {
                Log.Exception(exception, fileLocation);
            }
        }

        /// <summary>
        /// objectCategoryName is not used; with a null baseType the assembly and namespace stay
        /// null.
        /// </summary>
        public AttributesCache(string file, string objectCategoryName, Type baseType)
        {
            if (baseType != null)
            {
                this.loadingAssembly = baseType.Assembly;
                this.loadingNamespace = baseType.Namespace;
            }
            this.fileLocation = file;
            toBePersisted = new List<Attributes>();
            toBePersistedEnum = new List<AIEnumConfig>();
        }

        public AttributesCache(string file, string objectCategoryName, Assembly assembly)
        {
            this.loadingAssembly = assembly;
            this.fileLocation = file;
            toBePersisted = new List<Attributes>();
            toBePersistedEnum = new List<AIEnumConfig>();
        }

        /// <summary>
        /// Row callback for the attribute sheet: metaProps holds the raw cell values by column
        /// header, and the attribute is already bound from the columns matching its properties. The
        /// row is completed, defaults and types are derived, notification types are chosen, and the
        /// row is queued in toBePersisted. Returns true to continue, or false after an error, which
        /// is logged.
        /// </summary>
        public bool prepareAttributesCacheProps<T>(T attribute, Dictionary<string, object> metaProps) where T : Attributes
        {
            try
            {
                // When a marker file exists in the config root, every row is accepted without
                // processing or queuing.
                if (File.Exists(ProductFolder.configRoot + "\\skipattribute.txt"))
                {
                    return true;
                }

                // Rows are ignored when the model name is the literal "Meta".
                if (_objectTypeName == "Meta")
                {
                    return true;
                }

                // The column keys here and below must match the sheet headers exactly as spelled,
                // including their extra letters.
                if (metaProps.ContainsKey("atttributeId") && metaProps["atttributeId"] != null)
                {
                    attribute.attributeId = int.Parse(metaProps["atttributeId"].ToString());
                }

                attribute.attributeName = attribute.attributeName.Trim();

                if (metaProps.ContainsKey("dataTranformationType") && metaProps["dataTranformationType"] != null)
                {
                    // Values already bound to the attribute win; the raw column only fills a null.
                    attribute.dataTransformationTypeString = attribute.dataTransformationTypeString ?? metaProps["dataTranformationType"].ToString();
                }

                if(metaProps.ContainsKey("attributeSettingsJson") && metaProps["attributeSettingsJson"] != null)
                {
                    // Invalid JSON in the settings column is swallowed by ExceptionUtil.Try and
                    // leaves attributeSettings as bound.
                    ExceptionUtil.Try(()=> attribute.attributeSettings = metaProps["attributeSettingsJson"].ToString().DeserializeFromJson<Dictionary<String, object>>(true));
                }

                // Defaults to 1, so a row without this column is flagged isMsGraphAttribute; only
                // a cell that parses to 0 leaves the flag as bound. Example: "0" keeps the flag, a
                // missing cell or "1" sets it.
                var isMSGraphAttrib = 1;
                try
                {
                    if (metaProps.ContainsKey("isMSGraphAttrib") && metaProps["isMSGraphAttrib"] != null)
                    {
                        isMSGraphAttrib = int.Parse(metaProps["isMSGraphAttrib"].ToString());
                    }
                }
                catch (Exception ee)
                {
                    Log.Exception(ee, $"attribid: {attribute.attributeId}, objectType: {_objectTypeName}");
                }

                if (metaProps.ContainsKey("displayName") && metaProps["displayName"] != null && !metaProps["displayName"].ToString().IsNullOrEmpty())
                {
                    attribute.attributeDisplayName = metaProps["displayName"].ToString().Trim();
                }

                if (metaProps.ContainsKey("globalReferenceId") && metaProps["globalReferenceId"] != null && !metaProps["globalReferenceId"].ToString().IsNullOrEmpty())
                {
                    // Comma-separated identifiers become a list; they are lowercased and trimmed
                    // later in this method.
                    attribute.globalIdentifier = metaProps["globalReferenceId"].ToString().Split(',').ToList();
                }

                if (metaProps.ContainsKey("clientTransformation") && metaProps["clientTransformation"] != null && !metaProps["clientTransformation"].ToString().IsNullOrEmpty())
                {
                    attribute.clientTransformer = attribute.clientTransformer ?? metaProps["clientTransformation"].ToString().Trim();
                }

                if (metaProps.ContainsKey("sampleValue") && metaProps["sampleValue"] != null)
                {
                    string sampleValue = metaProps["sampleValue"].ToString();
                    attribute.sampleInputValueAsString = sampleValue;
                }

                if (metaProps.ContainsKey("managementIsPropertyGettable") && metaProps["managementIsPropertyGettable"] != null)
                {
                    attribute.managementIsPropertyGettable = int.Parse(metaProps["managementIsPropertyGettable"].ToString()) == 1 ? true : false;
                }

                // Merges the global configuration into the row now, before the identifiers are
                // normalized below and before defaults are filled, so config values can fill
                // fields the row left empty.
                UpdateAttributeWithGlobalConfig(attribute, metaProps);

                // A missing transformation type becomes "default" before parsing, so
                // DataTransformationType.Parse always gets a value.
                attribute.dataTransformationTypeString ??= "default";
                attribute.dataTransformationTypeString = attribute.dataTransformationTypeString.Trim();

                DataTransformationType dataTransformationType = DataTransformationType.Parse(attribute.dataTransformationTypeString);
                attribute.dataTransformationType = dataTransformationType;
                // Rows without operators get -1, and showOrder below defaults to 1.
                attribute.operators = attribute.operators ?? -1;
                attribute.persistentModel = _objectTypeName;
                // A blank detailed view type is stored as null so that later null checks cover
                // both cases.
                attribute.detailedViewType = attribute.detailedViewType.IsNullOrEmpty() ? null : attribute.detailedViewType.Trim();
                // Dynamic columns have no client transformer derived here and are marked
                // unsortable; for other rows a transformation type such as
                // "Client.DateTransformer" yields the client transformer "DateTransformer" when
                // none was given.
                if (dataTransformationType != DataTransformationType.DynamicColumn)
                {
                    if (!attribute.clientTransformer.IsNullOrEmpty())
                    {
                        attribute.clientTransformer = attribute.clientTransformer.Trim();
                    }
                    else if (attribute.dataTransformationTypeString.StartsWith("Client."))
                    {
                        attribute.clientTransformer = attribute.dataTransformationTypeString.TrimStart("Client.");
                    }
                }
                else
                {
                    attribute.isSortingDisabled = true;
                }
                
                // A missing display name is derived from the attribute name by splitting its camel
                // case into words.
                attribute.attributeDisplayName = attribute.attributeDisplayName.IsNullOrEmpty() ? StringUtil.CamelCaseToSpaceSeparated(attribute.attributeName) : attribute.attributeDisplayName;
                attribute.showOrder = attribute.showOrder ?? 1;
                // Null when the model type is unknown or has no property of that name; the
                // nullability and type inference below then find nothing.
                var classProperties = loadingClassPropertiesInfo?[attribute.attributeName];
                attribute.isNullable = classProperties != null && classProperties.PropertyType.IsGenericType && classProperties.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>);
                if (attribute.globalIdentifier != null)
                {
                    // Stored identifiers are lowercase and trimmed, so lookups elsewhere compare
                    // against normalized values.
                    attribute.globalIdentifier = attribute.globalIdentifier.ConvertAll(d => d.ToLower().Trim());
                }

                // Data and input type are chosen in priority order: a boolean transformer forces a
                // bool enum input; otherwise explicit dataType and inputType cells are kept,
                // trimmed with the input type lowercased; otherwise both are inferred from the
                // property type.
                if (!attribute.clientTransformer.IsNullOrEmpty() && attribute.clientTransformer.StartsWithAnyOf(new[] { "BooleanTransformer_Type", "NullableBooleanTransformer_Type" }))
                {
                    attribute.dataType = "bool";
                    attribute.inputType = "ps-enums";
                    attribute.defaultStaticOptionsPropertyName = attribute.clientTransformer;
                }
                else if (!attribute.dataType.IsNullOrEmpty() && !attribute.inputType.IsNullOrEmpty())
                {
                    attribute.dataType = attribute.dataType?.Trim() ?? "string";
                    attribute.inputType = attribute.inputType?.Trim().ToLower() ?? "text-input";
                }
                else if (dataTransformationType != DataTransformationType.DynamicColumn && loadingClassType != null)
                {
                    // Only fills values that are still empty, except
                    // defaultStaticOptionsPropertyName, which is always replaced by the inferred
                    // value.
                    if (classProperties != null)
                    {
                        string dt = classProperties.PropertyType.ToString();
                        // Nullable properties are typed by their underlying type. Example: an int?
                        // property gives "System.Int32", which GetAttributeType maps to "int" and
                        // "number-input".
                        if (classProperties.PropertyType.IsGenericType && classProperties.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                        {
                            dt = Nullable.GetUnderlyingType(classProperties.PropertyType).ToString();
                        }
                        var val = GetAttributeType(dt, attribute.clientTransformer);
                        attribute.dataType = !attribute.dataType.IsNullOrEmpty() ? attribute.dataType?.Trim() : val["dataType"];
                        attribute.inputType = !attribute.inputType.IsNullOrEmpty() ? attribute.inputType?.Trim().ToLower() : val["inputType"];
                        attribute.defaultStaticOptionsPropertyName = val["defaultStaticOptionsPropertyName"];
                    }
                }

                // The flag is only ever set here, never cleared, so a bound true value survives a
                // 0 cell.
                if (isMSGraphAttrib != 0) attribute.isMsGraphAttribute = true;

                //topic filter logic
                try
                {
                    // Records an enum config row when either the client transformer or the
                    // transformation type string names an Enum or Flag mapping; the text after the
                    // colon becomes the enum type.
                    if (attribute.clientTransformer != null && (attribute.clientTransformer.StartsWith("Enum:") || (attribute.clientTransformer.StartsWith("Flag") && attribute.clientTransformer.Contains(":"))) || (attribute.dataTransformationTypeString != null && attribute.dataTransformationTypeString.StartsWith("Enum") || attribute.dataTransformationTypeString.StartsWith("Flag") && attribute.dataTransformationTypeString.Contains(":")))
                    {
                        AIEnumConfig aienum = new AIEnumConfig();
                        // The client transformer is used when it contains a colon, otherwise the
                        // transformation type string. Example: "Enum:Color" gives enumType
                        // "Color".
                        var transformerHandle = !string.IsNullOrEmpty(attribute.clientTransformer) && attribute.clientTransformer.Contains(":") ? attribute.clientTransformer.Split(':') : attribute.dataTransformationTypeString.Split(":");
                        aienum.propertyName = StringUtil.CamelCaseToUnderscroreCase(attribute.attributeName);
                        aienum.enumType = transformerHandle[1];
                        // isEnum is true only when the Enum mapping came from the client
                        // transformer; Flag mappings and mappings from the transformation type
                        // give false.
                        aienum.isEnum = !string.IsNullOrEmpty(attribute.clientTransformer) && attribute.clientTransformer.Contains(":") && attribute.clientTransformer.StartsWith("Enum");
                        aienum.persistentModel = attribute.persistentModel;
                        toBePersistedEnum.Add(aienum);
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e, $"Exception arise while preparing enum config");
                }

                try //forSpecificTopics
                {
                    // A tag is derived only when the row left it at None and has a client
                    // transformer; explicit tags from the sheet are kept.
                    if (attribute.clientTransformer != null && attribute.attributeTag == AttributeTag.None)
                    {
                        var kv = ValueTransformer.ValueTransformer.attributeTagDetails;
                        // Count transformers always get the Count tag.
                        if (attribute.clientTransformer.StartsWithAnyOf(new[] { "Count:" }))
                        {
                            attribute.attributeTag = AttributeTag.Count;
                        }
                        else if (kv.ContainsKey(attribute.clientTransformer))
                        {
                            // The tag table holds, per transformer, a comma list of conditions at
                            // index 0 and a comma list of tag names at index 1, paired by
                            // position.
                            var arrTags = kv[attribute.clientTransformer][1].Split(',');
                            AttributeTag tag;
                            if (arrTags.Length > 1)
                            {
                                // With several tags each condition is checked in order and every
                                // match overwrites the tag, so the last matching pair wins.
                                // Example: conditions "-,inputType:date-time" with tags
                                // "Upcoming,Expiry" give Upcoming, then Expiry if inputType equals
                                // "date-time".
                                var arrCondns = kv[attribute.clientTransformer][0].Split(',');
                                for (var i = 0; i < arrCondns.Length; i++)
                                {
                                    // "-" marks an unconditional entry.
                                    if (arrCondns[i] == "-" || arrCondns[i] == null)
                                    {
                                        if (Enum.TryParse(arrTags[i], out tag))
                                        {
                                            attribute.attributeTag = tag;
                                        }
                                    }
                                    else
                                    {
                                        // A condition "property:value" is tested by reading that
                                        // Attributes property by reflection and comparing its
                                        // ToString with the value.
                                        var arrCondn = arrCondns[i].Split(':');
                                        var key = arrCondn[0];
                                        var value = arrCondn[1];
                                        var actualVal = attribute.GetType().GetProperty(key).GetValue(attribute).ToString();
                                        if (actualVal == value)
                                        {
                                            if (Enum.TryParse(arrTags[i], out tag))
                                            {
                                                attribute.attributeTag = tag;
                                            }
                                        }
                                    }


                                }
                            }
                            else
                            {
                                if (Enum.TryParse(arrTags[0], out tag))
                                {
                                    attribute.attributeTag = tag;
                                }
                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Info("Exception arrised due to -- " + attribute.clientTransformer + "|" + attribute.inputType);
                    Log.Exception(ex);
                }

                // Value kind and allowed notification types follow from the input type; input
                // types outside this list, such as "guid-input", get neither here.
                var dateCheck = AttributesUtil.IsDateTimeInputType(attribute.inputType);
                if (attribute.inputType.EqualsAnyOf(new[] { "number-input", "ps-enums", "ps-ds", "bit-mask-long", "bit-mask", "text-input" }) || dateCheck)
                {
                    if (dateCheck)
                    {
                        attribute.valueInfo = ValueInfo.DateTime;
                        // Date attributes take notification types by tag: Expiry allows on due,
                        // before and after; Outdated only after; Upcoming before and on due; any
                        // other tag before and after.
                        if(attribute.attributeTag == AttributeTag.Expiry)
                        {
                            attribute.notificationTypes = new List<NotificationType>
                            {
                                NotificationType.Ondue,
                                NotificationType.Before,
                                NotificationType.After
                            };
                        }
                        else
                        if(attribute.attributeTag == AttributeTag.Outdated)
                        {
                            attribute.notificationTypes = new List<NotificationType> { NotificationType.After };
                        }
                        else
                        if(attribute.attributeTag == AttributeTag.Upcoming)
                        {
                            attribute.notificationTypes = new List<NotificationType>
                            {
                                NotificationType.Before,
                                NotificationType.Ondue
                            };
                        }
                        else
                        {
                            attribute.notificationTypes = new List<NotificationType>
                            {
                                NotificationType.Before,
                                NotificationType.After
                            };
                        }
                    }
                    else if (attribute.inputType == "number-input")
                    {
                        attribute.valueInfo = ValueInfo.Numeric;
                        attribute.notificationTypes = new List<NotificationType>
                        {
                            NotificationType.Criteria,
                            NotificationType.Onincrement,
                            NotificationType.Ondecrement,
                            NotificationType.Onchange
                        };
                    }
                    else if (attribute.inputType == "ps-enums")
                    {
                        attribute.valueInfo = ValueInfo.Case;
                        // Enum inputs allow info and on change, except YesOnly attributes, which
                        // only allow info.
                        attribute.notificationTypes = attribute.attributeTag != AttributeTag.YesOnly ? new List<NotificationType>
                        {
                            NotificationType.Info,
                            NotificationType.Onchange
                        } : new List<NotificationType>
                        {
                            NotificationType.Info
                        };
                    }
                    else if (attribute.inputType.EqualsAnyOf(new[] { "bit-mask-long", "bit-mask" }))
                    {
                        // Bit-mask inputs always become Multiple, overwriting any tag set above.
                        attribute.attributeTag = AttributeTag.Multiple;
                        attribute.valueInfo = ValueInfo.BitMask;
                        attribute.notificationTypes = new List<NotificationType>
                        {
                            NotificationType.Onincrement,
                            NotificationType.Ondecrement,
                            NotificationType.Onchange,
                            NotificationType.Info
                        };
                    }
                    else
                    {
                        // Keeps a value info already set on the row and only defaults an unset
                        // (zero) one to Text.
                        attribute.valueInfo = attribute.valueInfo != 0 ? attribute.valueInfo : ValueInfo.Text; // default value info
                        if (attribute.attributeTag == AttributeTag.Multiple)
                        {
                            attribute.notificationTypes = new List<NotificationType>
                            {
                                NotificationType.Onincrement,
                                NotificationType.Ondecrement,
                                NotificationType.Onchange,
                                NotificationType.Info
                            };
                        }
                        else
                        {
                            attribute.notificationTypes = new List<NotificationType>
                            {
                                NotificationType.Onchange,
                                NotificationType.Info
                            };
                        }
                    }
                }

                // Queued only; nothing reaches the database until Persist runs.
                toBePersisted.Add(attribute);
                return true;

            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
            return false;
        }

        /// <summary>
        /// Parses a comma-separated info cell into a ParsedAttributeInfo without touching any
        /// cache. Each token is trimmed and lowercased, then matched by prefix in a fixed order;
        /// unknown tokens are logged and skipped. With isOverride, primary, propassoc and
        /// nonreplicated tokens are rejected with a warning. Empty input returns an empty result.
        /// </summary>
        public static ParsedAttributeInfo ParseAttributeInfo(string attributeInfo, string attributeLabel, bool isOverride = false)
        {
            var parsed = new ParsedAttributeInfo();
            if (attributeInfo.IsNullOrEmpty()) return parsed;

            string[] parts = attributeInfo.Split(',');
            foreach (string info in parts)
            {
                string infoKey = info.Trim().ToLower();
                // Detail flags add up, so "attributedetail:x,attributedetail:y" sums both enum
                // values; a name that does not parse is logged and adds nothing.
                if (infoKey.StartsWith("attributedetail"))
                {
                    string colInfo = infoKey.Split(':')[1].Trim();
                    if (Enum.TryParse(colInfo, out AttributeDetail attributeDetail))
                        parsed.attributeDetailFlag += (int)attributeDetail;
                    else Log.Enabled($"Unexpected attribute detail Key '{colInfo}' is present in the attributeInfo column for attribute '{attributeLabel}'!");
                }
                else if (infoKey.StartsWithAnyOf("propgroup", "entitygroup", "persistentgroup"))
                {
                    // The group type comes from the token's prefix, parsed case-insensitively.
                    // Example: "propgroup:identity" records group name "identity" for PropGroup
                    // and one mapping pair; an empty name records nothing.
                    string[] grouptTypeValues = infoKey.Split(':');
                    GroupClassificationType groupType = (GroupClassificationType)Enum.Parse(typeof(GroupClassificationType), grouptTypeValues[0].Trim(), true);
                    String groupName = grouptTypeValues[1].Trim();
                    if (!groupName.IsNullOrEmpty())
                    {
                        parsed.groupName[groupType] = groupName;
                        parsed.groupMappings.Add((groupType, groupName));
                    }
                }
                else if (infoKey.StartsWith("selection"))
                {
                    // A selection token applies to every group token in the same cell, in any
                    // position. Example: "propgroup:identity,selection:display" adds the selection
                    // (PropGroup, "identity", "display").
                    string selectionType = infoKey.Split(':')[1].Trim().ToLower();
                    if (!selectionType.IsNullOrEmpty())
                    {
                        foreach (string selectionInfo in parts)
                        {
                            string selectionInfoKey = selectionInfo.Trim().ToLower();
                            if (selectionInfoKey.StartsWithAnyOf("propgroup", "entitygroup", "persistentgroup"))
                            {
                                string[] selectionGrouptTypeValues = selectionInfoKey.Split(':');
                                GroupClassificationType selectionGroupType = (GroupClassificationType)Enum.Parse(typeof(GroupClassificationType), selectionGrouptTypeValues[0].Trim(), true);
                                String selectionGroupName = selectionGrouptTypeValues[1].Trim();
                                // Within a selection an empty group name becomes "unknown" instead
                                // of being dropped.
                                if (selectionGroupName.IsNullOrEmpty())
                                    selectionGroupName = "unknown";
                                parsed.groupName[selectionGroupType] = selectionGroupName;
                                parsed.selections.Add((selectionGroupType, selectionGroupName, selectionType));
                            }
                        }
                    }
                }
                else if (isOverride && infoKey.StartsWithAnyOf("primary", "propassoc", "nonreplicated"))
                {
                    // This branch sits before the primary, propassoc and nonreplicated branches,
                    // so for overrides those tokens never reach them.
                    Log.Warn($"attributeInfo '{info.Trim()}' is not supported in AttributeAliasNameConfig override for attribute {attributeLabel}. Skipping it.");
                }
                else if (infoKey.StartsWith("primary"))
                {
                    // Example: "primary:2" gives position 2; a value that is not a number throws
                    // out of this method.
                    parsed.primaryPosition = Convert.ToInt16(infoKey.Split(':')[1].Trim());
                }
                else if (infoKey.StartsWith("chartaggregation"))
                {
                    string chartAggregationType = infoKey.Split(':')[1].Trim();
                    if (!chartAggregationType.IsNullOrEmpty())
                        parsed.chartAggregation = chartAggregationType;
                }
                else if (infoKey.Trim().Equals("excludedinchart"))
                {
                    parsed.excludedInChart = true;
                }
                else if (infoKey.Trim().StartsWith("propassoc"))
                {
                    // Takes the value from the untransformed token, so the association text keeps
                    // its original case.
                    parsed.propAssocs.Add(info.Split(':')[1].Trim());
                }
                else if (infoKey.StartsWith("geo"))
                {
                    string geoPropertyName = infoKey.Split(':')[1].Trim();
                    if (!geoPropertyName.IsNullOrEmpty())
                    {
                        // The first letter is capitalized: "geo:country" gives "Country", and a
                        // Country geo also sets the enum identifier used for country values.
                        parsed.geoProperty = char.ToUpper(geoPropertyName[0]) + geoPropertyName.Substring(1);
                        if (geoPropertyName.Equals("Country", StringComparison.OrdinalIgnoreCase))
                            parsed.psEnumIdentifier = "CountryWithCountryCode";
                    }
                }
                else if (infoKey.StartsWith("nonreplicated"))
                {
                    string isNonReplicated = infoKey.Split(':')[1].Trim();
                    // Only "yes" and "datetime" are kept; any other value leaves the attribute
                    // replicated.
                    if (isNonReplicated == "yes" || isNonReplicated == "datetime")
                        parsed.nonReplicated = isNonReplicated;
                }
                else if (infoKey.StartsWith("reportIdForPersistentGroup".ToLower()))
                {
                    // Reads the persistent-group name parsed from an earlier token, or else finds
                    // the persistentgroup token anywhere in the same cell.
                    string persistentGroupName = parsed.groupName.TryGetValue(GroupClassificationType.PersistentGroup, out var parsedGroupName) ? parsedGroupName
                        : parts.Select(p => p.Trim().ToLower()).Where(p => p.StartsWith("persistentgroup") && p.Contains(':')).Select(p => p.Split(':')[1].Trim()).FirstOrDefault();
                    if (!persistentGroupName.IsNullOrEmpty())
                    {
                        if (parsed.groupSettings.NotContainsKey(GroupClassificationType.PersistentGroup))
                        {
                            parsed.groupSettings.Add(GroupClassificationType.PersistentGroup, new Dictionary<string, Dictionary<string, object>> { { persistentGroupName, new Dictionary<string, object>() } });
                        }
                        // The report id is the number after the colon, and it is stored in the
                        // settings of the persistent group found above.
                        parsed.groupSettings[GroupClassificationType.PersistentGroup][persistentGroupName]["reportId"] = Convert.ToInt32(infoKey.Split(':')[1].Trim().ToLower());
                    }
                }
                else
                {
                    Log.Enabled($"Unexpected Info Key is present in the attributeInfo column for attribute {attributeLabel}!");
                }
            }

            return parsed;
        }

        /// <summary>
        /// Copies the parsed flag, group names and group settings onto the attribute, replacing its
        /// existing values; the enum identifier is changed only when the info string set one.
        /// </summary>
        private static void SetAttributeInfoFields(Attributes attribute, ParsedAttributeInfo parsed)
        {
            attribute.attributeDetailFlag = parsed.attributeDetailFlag;
            attribute.groupName = parsed.groupName;
            attribute.groupSettings = parsed.groupSettings;
            if (parsed.psEnumIdentifier != null)
                attribute.psEnumIdentifier = parsed.psEnumIdentifier;
        }

        /// <summary>
        /// Writes the parsed info into the shared caches for one model. The chart aggregation,
        /// chart exclusion and geo entries are added only when the attribute has none yet, so a
        /// second run for the same model and attribute does not hit the duplicate-key failures of
        /// their Add methods.
        /// </summary>
        private static void RegisterAttributeInfoCaches(Attributes attribute, string persistentName, ParsedAttributeInfo parsed)
        {
            foreach (var (groupType, groupName) in parsed.groupMappings)
            {
                AddAttributeInPropGroupList(groupType, persistentName, groupName, attribute.attributeId);
            }
            foreach (var (selectionGroupType, selectionGroupName, selectionType) in parsed.selections)
            {
                AddAttributeSelectionForPropGroup(selectionGroupType, persistentName, selectionGroupName, selectionType, attribute.attributeId);
            }
            if (parsed.primaryPosition.HasValue)
                AddAttributeIdInPrimaryKeyList(persistentName, parsed.primaryPosition.Value, attribute.attributeId);
            // TryGetValue fails for a model with no entries yet, which also allows the add.
            if (parsed.chartAggregation != null && (!chartAggregationForAttribues.TryGetValue(persistentName, out var existingAgg) || !existingAgg.ContainsKey(attribute.attributeId)))
                AddChartAggregationDetailForAttribute(persistentName, attribute.attributeId, parsed.chartAggregation);
            if (parsed.excludedInChart && (!excludedAttributesInDefaultChartPreparation.TryGetValue(persistentName, out var existingExcluded) || !existingExcluded.Contains(attribute.attributeId)))
                AddAttributeIdInChartExcluded(persistentName, attribute.attributeId);
            // Each association is registered with the full list so that comparative associations
            // can find their partner with the same name.
            foreach (string propAssoc in parsed.propAssocs)
                RegisterPropAssociation(attribute, persistentName, propAssoc, parsed.propAssocs);
            if (parsed.geoProperty != null && (!geoAttributeDetails.TryGetValue(persistentName, out var existingGeo) || !existingGeo.ContainsKey(attribute.attributeId)))
                AddGeoAttributesDetails(persistentName, attribute.attributeId, parsed.geoProperty);
            // The non-replicated maps key by attribute name; a second registration of the same
            // name fails inside the Add methods and is logged there.
            if (parsed.nonReplicated == "yes")
                AddNonReplicatedAttributedDetails(persistentName, attribute.attributeName, attribute);
            else if (parsed.nonReplicated == "datetime")
                AddNonReplicatedDateTimeAttributedDetails(persistentName, attribute.attributeName, attribute);
            // Sets the settings of each persistent group named by this attribute, so for the same
            // group name the last attribute that has any wins.
            if (parsed.groupSettings.ContainsKey(GroupClassificationType.PersistentGroup))
                foreach (var groupSetting in parsed.groupSettings[GroupClassificationType.PersistentGroup])
                    attributeGroupSettings[GroupClassificationType.PersistentGroup][groupSetting.Key] = groupSetting.Value;
        }

        /// <summary>
        /// Adds one association from an info token to the attribute and the association cache. For
        /// a ComparativeProps token, another token with the same name supplies its type as subType
        /// together with its order and separators. Example: "ComparativeProps.Size-Used" with
        /// "Percent.Size-Used.asc" gives subType "Percent" and order "asc".
        /// </summary>
        private static void RegisterPropAssociation(Attributes attribute, string persistentName, string assocValue, List<string> allAssocValues)
        {
            // The dictionary registered here is the same object updated below, so the update also
            // changes the stored entry.
            Dictionary<string, object> association = GetAssociationObject(assocValue);
            attribute.propAssoc.Add(assocValue);
            AddAssociationProps(persistentName, (string)association["type"], (string)association["name"], attribute.attributeId, association);
            foreach (string otherAssocValue in allAssocValues)
            {
                Dictionary<string, object> otherAssociation = GetAssociationObject(otherAssocValue);
                // The comparison ignores case and surrounding spaces, so a token is never matched
                // with itself.
                if ((string)association["name"] == (string)otherAssociation["name"] && otherAssocValue.Trim().ToLower() != assocValue.Trim().ToLower() && (string)association["type"] == "ComparativeProps")
                {
                    association["subType"] = otherAssociation["type"];
                    association["order"] = otherAssociation["order"];
                    association["seperators"] = otherAssociation["seperators"];
                    UpdateAssociationProps(persistentName, (string)association["type"], (string)association["name"], attribute.attributeId, association);
                }
            }
        }

        /// <summary>
        /// Parses the attribute's own info string, registers its caches, then writes the parsed
        /// fields back onto the attribute.
        /// </summary>
        private static void ApplyAttributeInfo(Attributes attribute, string persistentName)
        {
            var parsed = ParseAttributeInfo(attribute.attributeInfo, attribute.attributeName);
            RegisterAttributeInfoCaches(attribute, persistentName, parsed);
            SetAttributeInfoFields(attribute, parsed);
        }

        /// <summary>
        /// Reads every stored attribute row of a model and indexes it in the shared maps,
        /// registering global references, management caches and info string caches on the way.
        /// Dynamic columns are always indexed; other rows only when loadingClassType has a property
        /// of that name. Returns the indexed rows keyed by id.
        /// </summary>
        public static Dictionary<long, Attributes> LoadAttributeFromDb(string persistentName, Type loadingClassType)
        {
            var cachedAttributes = new Dictionary<long, Attributes>();

            PersistentModelInfo persistentModelInfo = null;
            // A model's info is taken from the modified items first, so a model reloaded in this
            // run uses its new info.
            if (PersistentModelInfo.ModifiedItems.ContainsKey(persistentName))
            {
                persistentModelInfo = PersistentModelInfo.ModifiedItems[persistentName];
            }
            else if (PersistentModelInfo.Items.ContainsKey(persistentName))
            {
                persistentModelInfo = PersistentModelInfo.Items[persistentName];
            }

            if (attributeInfoByName.NotContainsKey(persistentName)) attributeInfoByName[persistentName] = new Dictionary<string, Attributes>();
            if (attributeInfoById.NotContainsKey(persistentName)) attributeInfoById[persistentName] = new Dictionary<long, Attributes>();

            // Ensures the by-name and by-id maps exist; objectVsAttributeList and the filter
            // priority list must already exist for the model, as set up by Initialize or Load.
            using (var session = DBService.GetSession(false))
            {
                NHibernate.ICriteria attributesCriteria = session.CreateCriteria<Attributes>();
                attributesCriteria.Add(Restrictions.Eq("persistentModel", persistentName));
                var fetchedAttributes = attributesCriteria.List<Attributes>();
                foreach (var attributesInfo in fetchedAttributes)
                {
                    // An empty model name is replaced by the first row's model name.
                    if (persistentName.IsNullOrEmpty()) persistentName = attributesInfo.persistentModel;
                    var attributeTypeInfo = TypeDescriptor.GetProperties(loadingClassType);
                    var attributeClassPropInfo = attributeTypeInfo != null ? attributeTypeInfo[attributesInfo.attributeName] : null;
                    DataTransformationType dataTransformationType = DataTransformationType.Parse(attributesInfo.dataTransformationTypeString);
                    
                    // Each identifier is registered for the type. Example: with identifiers
                    // ["a","b"] and management identifier "b", "a" keeps the row's date source
                    // flag and "b" is registered with false; with a single identifier the flag is
                    // always kept.
                    if (attributesInfo.globalIdentifier != null)
                    {
                        foreach (string globalIdentifier in attributesInfo.globalIdentifier)
                        {
                            bool isGlobalDateSourceColumn = attributesInfo.isGlobalDateSourceColumn;
                            if (attributesInfo.globalIdentifier.Count() > 1 && globalIdentifier.Trim().Equals((attributesInfo.managementGlobalIdentifier?.Trim() != null ? attributesInfo.managementGlobalIdentifier?.Trim() : "")))
                                isGlobalDateSourceColumn = false;
                            GlobalAttributeReference.Add(loadingClassType, globalIdentifier.Trim(), attributesInfo.attributeId, isGlobalDateSourceColumn);
                        }
                    }
                    // Read-only means no management function of its own and no identifier shared
                    // with an attribute already seen that has one.
                    attributesInfo.isReadOnly = attributesInfo.managementFunction is null && !(attributesInfo.globalIdentifier?.Any(value => globalReferenceAttributeContainsMngFunc.Contains(value)) == true);
                    if (attributesInfo.isMsGraphAttribute)
                        objectVsAttributeList[persistentName].Add(attributesInfo.attributeName);

                    // Info caches are registered for every row, including rows that are not
                    // indexed below for lack of a matching property.
                    ApplyAttributeInfo(attributesInfo, persistentName);
                    
                    if (attributesInfo.managementGlobalIdentifier != null)
                        attributesInfo.managementGlobalIdentifier = attributesInfo.managementGlobalIdentifier.ToLower().Trim();

                    if(persistentModelInfo?.ManagementType != null){
                        ManagementObjectManager.LoadManagementObjectCache(attributesInfo, persistentModelInfo?.ManagementType);
                    }

                    // Adds the management identifier after this row's read-only check, so it
                    // affects only rows read later.
                    if (attributesInfo.managementFunction != null && attributesInfo.managementGlobalIdentifier != null)
                        globalReferenceAttributeContainsMngFunc.Add(attributesInfo.managementGlobalIdentifier);

                    if (dataTransformationType == DataTransformationType.DynamicColumn)
                    {
                        if (attributeInfoByName[persistentName].NotContainsKey(attributesInfo.attributeName)) attributeInfoByName[persistentName].Add(attributesInfo.attributeName, attributesInfo);
                        if (attributeInfoById[persistentName].NotContainsKey(attributesInfo.attributeId)) attributeInfoById[persistentName].Add(attributesInfo.attributeId, attributesInfo);
                        
                        
                        if (attributes.NotContainsKey(attributesInfo.attributeId)) attributes.Add(attributesInfo.attributeId, attributesInfo);
                        cachedAttributes.Add(attributesInfo.attributeId, attributesInfo);
                    }
                    else
                    {
                        if (attributeClassPropInfo != null)
                        {
                            if (attributeInfoByName[persistentName].NotContainsKey(attributesInfo.attributeName)) attributeInfoByName[persistentName].Add(attributesInfo.attributeName, attributesInfo);
                            if (attributeInfoById[persistentName].NotContainsKey(attributesInfo.attributeId)) attributeInfoById[persistentName].Add(attributesInfo.attributeId, attributesInfo);
                            // Priorities must be unique per model; a second attribute with the
                            // same non-zero priority is logged and left out of the sorted list.
                            int position = attributesInfo.intelligentFilterColumnPriority;
                            if (attributesInfo.intelligentFilterColumnPriority != 0)
                            {
                                if (!intelligentFilterColumnPrioritySortedList[persistentName].ContainsKey(attributesInfo.intelligentFilterColumnPriority))
                                {
                                    intelligentFilterColumnPrioritySortedList[persistentName].Add(attributesInfo.intelligentFilterColumnPriority, attributesInfo);
                                }
                                else
                                {
                                    Log.Error($"It seems that there is already intelligentFilterColumnPriority is defined {attributesInfo.intelligentFilterColumnPriority}");

                                }
                            }
                            if (attributesInfo.attributeId == 0)
                            {
                                Log.Info("Id not fond " + attributesInfo.ToJsonString(true));
                            }
                            if (attributes.NotContainsKey(attributesInfo.attributeId)) attributes.Add(attributesInfo.attributeId, attributesInfo);
                            cachedAttributes.Add(attributesInfo.attributeId, attributesInfo);
                        }
                    }
                }
                // The returned map is built with Add, so it has one entry per attribute id.
                return cachedAttributes;
            }
        }
        
        /// <summary>
        /// Fills an attribute from the global configuration when it resolves to exactly one
        /// identifier: its own single identifier, or the management identifier when it has several.
        /// Every public property of Attributes is merged by kind and written back. metaProps
        /// supplies the raw cell values used to tell an empty cell from a default value. Any
        /// failure is logged and ends the merge.
        /// </summary>
        public static void UpdateAttributeWithGlobalConfig(Attributes attribute, Dictionary<String,Object> metaProps = null)
        {
            try
            {
                if (attribute.globalIdentifier != null)
                {
                    // Example: ["x"] uses "x"; ["x","y"] with management identifier "y" uses
                    // ["y"]; ["x","y"] without one keeps two identifiers, so nothing is merged.
                    var globalReferences = (attribute.globalIdentifier.Count() <= 1 || attribute.managementGlobalIdentifier.IsNullOrEmpty()) ? attribute.globalIdentifier : new() { attribute.managementGlobalIdentifier };
                    var gbr = globalReferences;
                    if (gbr.Count == 1)
                    {
                        var value = gbr[0];
                        if (globalAttributeConfig.ContainsKey(value))
                        {
                            var attributeConfig = globalAttributeConfig[value];
                            object res = null;
                            // Properties are visited in reflection order, and each one is set on
                            // the attribute, including those left unchanged.
                            foreach (var property in typeof(Attributes).GetProperties())
                            {
                                Type propertyType = property.PropertyType;
                                // Both values are converted to the property type, so the
                                // comparisons below are made on like types. Some comparisons use !=
                                // on boxed objects, which compares references.
                                object valueFromAttribute = property.GetValue(attribute)?.ConvertToType(propertyType);
                                object valueFromConfig = property.GetValue(globalAttributeConfig[value])?.ConvertToType(propertyType);
                                // A missing attribute value takes the config value, and a missing
                                // config value keeps the attribute's.
                                if (valueFromAttribute == null)
                                {
                                    res = (valueFromConfig != valueFromAttribute) ? valueFromConfig : valueFromAttribute;
                                }
                                else if (valueFromConfig == null)
                                {
                                    res = valueFromAttribute;
                                }
                                else
                                {
                                    // Properties marked GlobalAttributeHandler are merged by a
                                    // static method named "Update_Global_" plus the property name,
                                    // such as Update_Global_attributeInfo; with no such method the
                                    // result is left as it was.
                                    if (property.IsDefined(typeof(GlobalAttributeHandler)))
                                    {
                                        MethodInfo method = typeof(AttributesCache).GetMethod("Update_Global_" + property.Name);
                                        if (method != null && valueFromAttribute != null && valueFromConfig != null)
                                        {
                                            res = method.Invoke(null, new object[] { attribute, valueFromAttribute, valueFromConfig });
                                        }
                                    }
                                    else if (propertyType.EqualsAnyOf(new[] { typeof(int), typeof(bool), typeof(bool), typeof(float), typeof(long), typeof(double) })) // if data type is value type
                                    {
                                        Dictionary<string, object> rawValues;
                                        // For the listed value types a cell that was present in
                                        // the row decides: an empty cell takes the config value, a
                                        // filled cell keeps the row's. For a column absent from
                                        // the row, a value still at its type default takes the
                                        // config value. Example: an absent bool column leaves
                                        // false, so the config's true is used.
                                        if (metaProps.ContainsKey("_rawValues") && (rawValues = metaProps["_rawValues"] as Dictionary<string, object>) != null)
                                        {
                                            if (rawValues.ContainsKey(property.Name))
                                            {
                                                res = rawValues[property.Name] == null && valueFromAttribute != valueFromConfig ? valueFromConfig : valueFromAttribute;
                                            }
                                            else
                                            {
                                                object defaultValue = propertyType.IsValueType ? Activator.CreateInstance(propertyType) : null;
                                                res = !Equals(valueFromAttribute, defaultValue) ? valueFromAttribute : valueFromConfig;
                                            }
                                        }

                                        if (res == null)
                                        {
                                            res = valueFromAttribute;
                                        }
                                    }
                                    else if (propertyType.EqualsAnyOf(new[] { typeof(string), typeof(string) })) // if data type is string
                                    {
                                        // Strings and enums keep the attribute's value unless its
                                        // text is empty and the config's is not.
                                        res = (valueFromAttribute.ToString().IsNullOrEmpty() && !valueFromConfig.ToString().IsNullOrEmpty()) ? valueFromConfig : valueFromAttribute;
                                    }
                                    else if (propertyType.IsEnum)
                                    {
                                        res = (valueFromAttribute.ToString().IsNullOrEmpty() && !valueFromConfig.ToString().IsNullOrEmpty()) ? valueFromConfig : valueFromAttribute;
                                    }
                                    else if (propertyType.IsArray)
                                    {
                                        // Arrays are the distinct union, with the attribute's
                                        // items first; lists and dictionaries are combined by the
                                        // CommonUtil merge helpers.
                                        var mergedArray = ((IEnumerable)valueFromAttribute).Cast<object>().Concat(((IEnumerable)valueFromConfig).Cast<object>()).Distinct().ToArray();
                                        var arrayInstance = Array.CreateInstance(propertyType, mergedArray.Length);
                                        mergedArray.CopyTo(arrayInstance, 0);
                                        res = mergedArray;
                                    }
                                    else if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(List<>))
                                    {
                                        if (valueFromAttribute is IList list1 && valueFromConfig is IList list2)
                                        {
                                            res = CommonUtil.MergeLists(list1, list2);
                                        }
                                    }
                                    else if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(Dictionary<,>))
                                    {
                                        if (valueFromAttribute is IDictionary dict1 && valueFromConfig is IDictionary dict2)
                                        {
                                            res = CommonUtil.MergeDictionaries(dict1, dict2);
                                        }
                                    }
                                    else
                                    {
                                        res = (valueFromAttribute == null && valueFromAttribute != valueFromConfig) ? valueFromConfig : valueFromAttribute;
                                    }
                                }
                                // The result is converted to the property's underlying type so
                                // that SetValue accepts it for nullable properties.
                                if (res != null)
                                {
                                    var underlyingType = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
                                    res = Convert.ChangeType(res, underlyingType);
                                }

                                property.SetValue(attribute, res);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception, $"Failed to update config for the attributeId {attribute.attributeId}");
            }
        }

        /// <summary>
        /// Merges an attribute's info string with the global one token by token, keyed by the text
        /// before the first colon, lowercased. The attribute's tokens come first; a global token is
        /// added only when its key is new, except attributedetail tokens, which are always added.
        /// Example: "primary:1,propgroup:a" with "propgroup:b,geo:country" gives
        /// "primary:1,propgroup:a,geo:country". Returns null after an error.
        /// </summary>
        public static object Update_Global_attributeInfo(Attributes attribute, object attributeValue, object globalAttribtueValue)
        {
            try
            {
                string[] attributeOverrideInfo = new String[] { "attributedetail" };
                string strAttributeValue = "";
                string strGlobalAttributeValue = "";
                if (attributeValue != null)
                {
                    strAttributeValue = attributeValue.ToString();
                }
                if (globalAttribtueValue != null)
                {
                    strGlobalAttributeValue = globalAttribtueValue.ToString();
                }
                // Tokens keep their original spacing and case in the output; only the comparison
                // key is trimmed and lowercased.
                List<string> attToken = strAttributeValue.Split(',').ToList();
                List<string> globalAttToken = strGlobalAttributeValue.Split(',').ToList();
                HashSet<string> keys = new HashSet<string>();
                List<string> resTokenList = new List<string>();
                if (attToken.Count() == 0)
                {
                    return globalAttToken.Count() > 0 ? string.Join(",", globalAttToken) : string.Join(",", attToken);
                }

                // Duplicate keys within the attribute's own string are also collapsed to the
                // first, apart from attributedetail.
                foreach (var part in attToken)
                {
                    var key = part.Split(':')[0].Trim().ToLower();
                    if (!keys.Contains(key) || attributeOverrideInfo.Contains(key))
                    {
                        keys.Add(key);
                        resTokenList.Add(part);
                    }
                }

                foreach (var gpart in globalAttToken)
                {
                    var key = gpart.Split(':')[0].Trim().ToLower();
                    if (!keys.Contains(key) || attributeOverrideInfo.Contains(key))
                    {
                        keys.Add(key);
                        resTokenList.Add(gpart);
                    }
                }
                return string.Join(",", resTokenList);
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
            return null;
        }

        /// <summary>
        /// Reloads the model's stored attribute rows from its sheet when needed and then indexes
        /// them from the database; returns false only when an exception escapes, which is logged.
        /// </summary>
        private bool Prepare(string path, string sheetName, string nameSpace, bool loadXls, ExcelUtil excelUtil = null)
        {
            try
            {
                String objectNameSpace = null;
                string fileName = null;
                Type objectType = null;

                if (loadingClassType == null && Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportConfigCache.persistentModelTypes.ContainsKey(_objectTypeName)) loadingClassType = Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportConfigCache.persistentModelTypes[_objectTypeName];

                if (loadingClassType == null)
                {
                    Log.Error($"Error while getting instance for {_objectTypeName}");
                    loadingClassPropertiesInfo = null;
                }
                else
                    loadingClassPropertiesInfo = TypeDescriptor.GetProperties(loadingClassType);
                var attributeClassPropInfo = TypeDescriptor.GetProperties(objectType);
                // The stored attribute and enum rows of the model are deleted before the sheet is
                // read, so the table holds exactly the rows the sheet yields;
                // prepareAttributesCacheProps normalizes each row and Persist writes them all.
                if (loadXls || loadAllAttributes)
                {
                    DBService.DeleteDatabaseItems<Attributes>(Restrictions.Eq("persistentModel", _objectTypeName));
                    DBService.DeleteDatabaseItems<AIEnumConfig>(Restrictions.Eq("persistentModel", _objectTypeName));
                    ExcelLoader.LoadExcelSheet1<Attributes>(path, sheetName, null, prepareAttributesCacheProps<Attributes>, excelUtil: excelUtil);
                    Persist();

                }
                // The caches are always built from the database, so a model whose version is
                // unchanged is served from the rows stored earlier.
                if(!lazyLoad) LoadAttributeFromDb(_objectTypeName, loadingClassType);

                return true;
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
            return false;
        }

        /// <summary>
        /// Maps a CLR type name to UI data and input types, with empty defaults for the option
        /// property. Example: "System.Boolean" gives "bool", "ps-enums" and a Yes boolean option
        /// set; unknown types give "string" and "text-input".
        /// </summary>
        public static Dictionary<string, string> GetAttributeType(string dataTypeString, string clientTransformer)
        {
            var attribute = new Dictionary<string, string>()
            {
                {"dataType", "" },
                {"inputType","" },
                {"defaultStaticOptionsPropertyName", "" }
            };

            // Integer types and Double all map to "int" with a number input.
            if (dataTypeString.Equals("System.Int64") || dataTypeString.Equals("System.Int32") || dataTypeString.Equals("System.Int16")
                || dataTypeString.Equals("System.UInt64") || dataTypeString.Equals("System.UInt32") || dataTypeString.Equals("System.UInt16") || dataTypeString.Equals("System.Double"))
            {
                attribute["dataType"] = "int";
                attribute["inputType"] = "number-input";
            }
            else if (dataTypeString.Equals("System.String"))
            {
                attribute["dataType"] = "string";
                attribute["inputType"] = "ps-ds";
            }
            else if (dataTypeString.Equals("System.DateTime"))
            {
                // The two local-time date transformers, compared without case, yield
                // "datetime-local"; all other DateTime properties yield "datetime".
                if (!clientTransformer.IsNullOrEmpty()
                    && (clientTransformer.Equals("DateTransformer_withOutTime", StringComparison.OrdinalIgnoreCase) || clientTransformer.Equals("DateTransformer_LocalTime", StringComparison.OrdinalIgnoreCase)))
                {
                    attribute["dataType"] = "datetime-local";
                }
                else
                {
                    attribute["dataType"] = "datetime";
                }
                attribute["inputType"] = "date-time";
            }
            else if (dataTypeString.Equals("System.Boolean"))
            {
                attribute["dataType"] = "bool";
                attribute["inputType"] = "ps-enums";
                attribute["defaultStaticOptionsPropertyName"] = "BooleanTransformer_Type:Yes";
            }
            else if (dataTypeString.Equals("System.Guid"))
            {
                attribute["dataType"] = "guid";
                attribute["inputType"] = "guid-input";
            }
            else
            {
                attribute["dataType"] = "string";
                attribute["inputType"] = "text-input";
            }
            return attribute;
        }
        /*  Global Methods - Start */

        public static bool HasLoadedType(string typeName)
        {
            // A model counts as loaded when its by-id map exists or a PersistentModelRelation row
            // names it, which costs a database read when the map is missing.
            return attributeInfoById.ContainsKey(typeName) || DBService.FetchDatabaseFirstItem<PersistentModelRelation>(Restrictions.Eq("persistentModel", typeName)) != null;
        }

        /// <summary>
        /// Looks up the flat id map, which holds the first attribute stored for each id; a miss is
        /// logged and returns null.
        /// </summary>
        public static Attributes GetAttributeObj(int attributeId)
        {
            Attributes attributeInfo = null;
            if (!attributes.TryGetValue(attributeId, out attributeInfo))
            {
                Log.Error(" Attribute with id-'{0}' is not found in Attributes Cache".FormatWith(attributeId));
            }
            return attributeInfo;
        }

        /// <summary>
        /// For dynamically created models the model-scoped attribute replaces the flat one, because
        /// their entries can be renamed copies.
        /// </summary>
        public static string GetAttributeseName(int attributeId, string persistentModel = "")
        {
            Attributes attributeInfo = GetAttributeObj(attributeId);
            if (PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(persistentModel)) attributeInfo = GetAttributeInfo(persistentModel, attributeId);
            return attributeInfo != null ? attributeInfo.attributeName : null;
        }

        /// <summary>
        /// A display name configured for the report wins when its first entry is non-empty;
        /// otherwise the attribute's own display name from the flat map is used. Report id 0 is
        /// looked up like any other key.
        /// </summary>
        public static string GetAttributeDisplayName(int attributeId, int reportId = 0)
        {
            if (ReportsAttributesCache.reportsAttributesDisplayNames[(int)ProfiledAttributesConfigTypes.Report].TryGetValue(reportId, out Dictionary<int, List<string>> nameList) && nameList.ContainsKey(attributeId))
            {
                if (!nameList[attributeId][0].IsNullOrEmpty())
                    return nameList[attributeId][0];
            }
            Attributes attributeInfo = GetAttributeObj(attributeId);
            return attributeInfo != null ? attributeInfo.attributeDisplayName : null;
        }

        /// <summary>
        /// Same rule as the id overload, for an attribute object and any profiled configuration
        /// type.
        /// </summary>
        public static string GetAttributeDisplayName(
            Attributes attribute,
            int configTypeId = 0,
            ProfiledAttributesConfigTypes configType = ProfiledAttributesConfigTypes.Report
        )
        {
            if (ReportsAttributesCache.reportsAttributesDisplayNames[(int)configType].TryGetValue(configTypeId, out var nameList) && nameList.ContainsKey(attribute.attributeId))
            {
                if (!nameList[attribute.attributeId][0].IsNullOrEmpty())
                    return nameList[attribute.attributeId][0];
            }
            return attribute.attributeDisplayName;
        }

        /// <summary>
        /// Resolves the report's model and returns the attribute's id, or 0 when it is missing or
        /// lookup fails.
        /// </summary>
        public static int GetAttributeId(string attributeName, int reportId)
        {
            try
            {
                string persistentModel = ReportConfigCache.GetPersistentModel(reportId);
                Attributes attribute = GetAttributeInfo(persistentModel, attributeName);
                if (attribute != null)
                    return attribute.attributeId;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return 0;
        }

        /// <summary>
        /// Returns a deep copy so that setting the report's display name does not change the cached
        /// attribute; a missing attribute or any failure ends in null.
        /// </summary>
        public static Attributes GetAttributeInfo(int reportId, string attributeName, bool isCaseInsensitive = false)
        {
            try
            {
                string persistentModel = ReportConfigCache.GetPersistentModel(reportId);
                Attributes attribute = GetAttributeInfo(persistentModel, attributeName, isCaseInsensitive).DeepCopy();
                attribute.attributeDisplayName = GetAttributeDisplayName(attribute.attributeId, reportId);
                return attribute;
            }
            catch
            {
                return null;
            }
        }

        public static Attributes GetAttributeInfo(int reportId, int attributeId)
        {
            try
            {
                string persistentModel = ReportConfigCache.GetPersistentModel(reportId);
                Attributes attribute = GetAttributeInfo(persistentModel, attributeId).DeepCopy();
                attribute.attributeDisplayName = GetAttributeDisplayName(attribute.attributeId, reportId);
                return attribute;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Used to get attributes by id with datatransformation = "none" also such as subcountgoup of group management and added by SID,DN,OU,Class count etc
        /// </summary>
        /// <returns></returns>
        public static Dictionary<long, Attributes> GetAttributesesIdMap()
        {
            try
            {
                return attributes;
            }
            catch
            {
                return new Dictionary<long, Attributes>();
            }
        }

        /// <summary>
        /// Uses the model's non-replicated attributes when any are registered; otherwise returns
        /// the full merged by-name map of the model.
        /// </summary>
        public static Dictionary<string, Attributes> GetNonReplicatedAttributedDetails(String objectTypeName)
        {
            try
            {
                objectTypeName = PersistentModelInfo.GetPersistentModelFullName(objectTypeName);
                if (nonReplicatedAttributeList.ContainsKey(objectTypeName)) return nonReplicatedAttributeList[objectTypeName];
                // The merged map serves as the fallback for static models too, through
                // GetAttributesesByIdMap.
                return ComputeMergedAttributesesByNameMap(objectTypeName);
            }
            catch
            {
                return new Dictionary<string, Attributes>();
            }
        }

        /// <summary>
        /// Unlike the plain variant, the model name is used as given, without conversion to its
        /// full name.
        /// </summary>
        public static Dictionary<string, Attributes> GetNonReplicatedDateTimeAttributedDetails(String objectTypeName)
        {
            try
            {
                if (nonReplicatedDateTimeAttributeList.ContainsKey(objectTypeName)) return nonReplicatedDateTimeAttributeList[objectTypeName];
                return ComputeMergedAttributesesByNameMap(objectTypeName);
            }
            catch
            {
                return new Dictionary<string, Attributes>();
            }
        }

        /// <summary>
        /// Returns the live shared map, so changes by the caller affect every user of the cache.
        /// </summary>
        public static Dictionary<String, Dictionary<long, Attributes>> GetAttributesesByIdMap()
        {
            try
            {
                return attributeInfoById;
            }
            catch
            {
                return new Dictionary<String, Dictionary<long, Attributes>>();
            }
        }

        /// <summary>
        /// Static models get their live map; dynamic and intermediate models get a map merged
        /// afresh on every call; unknown models get a new empty map.
        /// </summary>
        public static Dictionary<long, Attributes> GetAttributesesByIdMap(String objectTypeName)
        {
            try
            {
                objectTypeName = PersistentModelInfo.GetPersistentModelFullName(objectTypeName);
                // A dynamic model with an entry in attributeInfoById is not served from it,
                // because that entry holds only its changed copies.
                if (attributeInfoById.ContainsKey(objectTypeName) && !PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(objectTypeName)) return attributeInfoById[objectTypeName];
                if(PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(objectTypeName) || IntermediateViewTrackerCache.IsIntermediatePersistentModel(objectTypeName)) return ComputeMergedAttributesesByIdMap(objectTypeName);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return new Dictionary<long, Attributes>();
            }
            return new Dictionary<long, Attributes>();
        }

        /// <summary>
        /// A missing model or id throws at the indexer and returns null.
        /// </summary>
        public static Attributes GetAttributeInfo(String objectTypeName, int attributeId)
        {
            try
            {
                return GetAttributesesByIdMap(objectTypeName)[attributeId];
            }
            catch
            {
                return null;
            }
        }

        public static Attributes GetAttributeInfo<T>(int attributeId)
        {
            try
            {
                return GetAttributesesByIdMap(typeof(T).FullName)[attributeId];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns a new empty Attributes rather than null when the model or name is missing, so
        /// callers can read fields without a null check.
        /// </summary>
        public static Attributes GetAttributeInfoByName(String objectTypeName, string attributeName)
        {
            try
            {
                objectTypeName = PersistentModelInfo.GetPersistentModelFullName(objectTypeName);
                if (attributeInfoByName.ContainsKey(objectTypeName) && !PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(objectTypeName)) return attributeInfoByName[objectTypeName][attributeName];
                if (PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(objectTypeName) || IntermediateViewTrackerCache.IsIntermediatePersistentModel(objectTypeName)) return ComputeMergedAttributesesByNameMap(objectTypeName)[attributeName];
            }
            catch
            {
                return new Attributes();
            }
            return new Attributes();
        }

        /// <summary>
        /// Only replaces entries of static models that already have a by-name map; dynamic models
        /// are left as they are.
        /// </summary>
        public static void SetAttributeInfoByName(String typeName, string attributeName, Attributes attributes)
        {
            try
            {
                if (attributeInfoByName.ContainsKey(typeName) && !PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(typeName)) attributeInfoByName[typeName][attributeName] = attributes;
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
        }

        public static Dictionary<String, Dictionary<string, Attributes>> GetAttributesesByNameMap()
        {
            try
            {
                return attributeInfoByName;
            }
            catch
            {
                return new Dictionary<String, Dictionary<string, Attributes>>();
            }
        }

        public static Dictionary<string, Attributes> GetAttributesesByNameMap(String objectTypeName)
        {
            try
            {
                objectTypeName = PersistentModelInfo.GetPersistentModelFullName(objectTypeName);
                if (attributeInfoByName.ContainsKey(objectTypeName) && !PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(objectTypeName)) return attributeInfoByName[objectTypeName];
                if (PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(objectTypeName) || IntermediateViewTrackerCache.IsIntermediatePersistentModel(objectTypeName)) return ComputeMergedAttributesesByNameMap(objectTypeName);
            }
            catch
            {
                return new Dictionary<string, Attributes>();
            }
            return new Dictionary<string, Attributes>();
        }

        /// <summary>
        /// Case-insensitive lookup returns the first key equal to the name after lowercasing both,
        /// or null; the exact lookup returns null when the name is missing.
        /// </summary>
        public static Attributes GetAttributeInfo(String objectTypeName, string attributeName, bool isCaseInsensitive = false)
        {
            try
            {
                objectTypeName = PersistentModelInfo.GetPersistentModelFullName(objectTypeName);
                if (attributeInfoByName.ContainsKey(objectTypeName) && !PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(objectTypeName))
                {
                    if (isCaseInsensitive)
                    {
                       KeyValuePair<String, Attributes> attrInfo = attributeInfoByName[objectTypeName].FirstOrDefault(x => x.Key.ToLower() == attributeName.ToLower());
                        return attrInfo.Key.IsNullOrEmpty() ? null : attrInfo.Value;
                    }
                    return attributeInfoByName[objectTypeName][attributeName];
                }
                if (PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(objectTypeName) || IntermediateViewTrackerCache.IsIntermediatePersistentModel(objectTypeName)) return ComputeMergedAttributesesByNameMap(objectTypeName)[attributeName];
            }
            catch
            {
                return null;
            }
            return null;
        }

        public static Attributes GetAttributeInfo<T>(string attributeName)
        {
            try
            {
                return GetAttributeInfo(typeof(T).FullName, attributeName, false);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Indexed directly with the given name, so it expects the full model name and throws for a
        /// model that was never loaded.
        /// </summary>
        public static SortedList<int, Attributes> GetIntelligentFilterColumnPrioritySortedList(String objectTypeName)
        {
            return intelligentFilterColumnPrioritySortedList[objectTypeName];
        }

        /// <summary>
        /// Finds the CLR type of an attribute's property on a class, unwrapping Nullable; the
        /// attribute name comes from the flat map, and a missing name or property throws.
        /// </summary>
        public static Type GetAttributeType(int attributeId, PropertyDescriptorCollection propsOfclassType)
        {
            string attributeName = GetAttributeseName(attributeId);
            Attributes attributes = GetAttributeObj(attributeId);
            PropertyDescriptor pType = propsOfclassType[attributeName];
            return Nullable.GetUnderlyingType(pType.PropertyType) ?? pType.PropertyType; // to handle nullable and non nullable data types
        }

        /// <summary>
        /// A position already taken by the same id is left alone; a different id for a taken
        /// position is logged and the first id kept.
        /// </summary>
        public static void AddAttributeIdInPrimaryKeyList(String objectTypeName, int position, int attributeId)
        {
            try
            {
                if (primaryKeyList.ContainsKey(objectTypeName))
                {
                    if (!primaryKeyList[objectTypeName].ContainsKey(position))
                    {
                        primaryKeyList[objectTypeName].Add(position, attributeId);
                    }
                    else
                    {
                        if (primaryKeyList[objectTypeName][position] != attributeId)
                            Log.Enabled($"Different attribute '{attributeId}' for same primary key position is present in objectTypeName '{objectTypeName}.");
                    }
                }
                else
                {
                    primaryKeyList.Add(objectTypeName, new SortedList<int, int> { { position, attributeId } });
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Something went wrong when adding the Primary Key List for Type '{objectTypeName}' in the position '{position}'");
            }
        }

        /// <summary>
        /// Returns the model's key attribute ids in ascending position order. When none were
        /// registered, they are built from the NHibernate id properties of the model type at
        /// positions 1, 2, … and cached; properties without attribute info are logged and skipped.
        /// </summary>
        public static List<int> GetPrimaryKeyAttributeIds(String objectTypeName)
        {
            objectTypeName = PersistentModelInfo.GetPersistentModelFullName(objectTypeName);
            List<int> primaryKeyAttributeIds = new();
            try
            {
                // The empty list is stored before filling, so a model with no resolvable key
                // properties keeps an empty cached list and is not rebuilt.
                if (!primaryKeyList.ContainsKey(objectTypeName))
                {
                    primaryKeyList[objectTypeName] = new SortedList<int, int>();
                    int pos = 1;
                    var props = PersistentManager.NHibernatePersistentManager.GetIdProperties(ReportConfigCache.GetPersistentModelType(objectTypeName, true));
                    foreach (string prop in props)
                    {
                        Attributes attrib = GetAttributeInfo(objectTypeName, prop);
                        if (attrib == null)
                            Log.Enabled("Can't find attributeInfo for primary key column :  " + prop + "  objectType :  " + objectTypeName);
                        else
                        {
                            primaryKeyList[objectTypeName].Add(pos++, attrib.attributeId);
                        }
                    }
                }
                primaryKeyAttributeIds = primaryKeyList[objectTypeName].Values.ToList();
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Something went wrong when Getting the Primary Key List for Type '{objectTypeName}'");
                return primaryKeyAttributeIds;
            }
            return primaryKeyAttributeIds;
        }

        /// <summary>
        /// Returns null when the model has no key list or no attribute at that position.
        /// </summary>
        public static Attributes GetPrimaryAttributeByPosition(String persistent, int position)
        {
            persistent = PersistentModelInfo.GetPersistentModelFullName(persistent);
            if (primaryKeyList.ContainsKey(persistent) && primaryKeyList[persistent].ContainsKey(position))
            {
                int attrId = primaryKeyList[persistent][position];
                return GetAttributeInfo(persistent, attrId);
            }
            else
                return null;
        }

        /// <summary>
        /// Ids whose attribute cannot be found add null entries to the result.
        /// </summary>
        public static List<Attributes> GetPrimaryKeyAttributeList(String objectTypeName)
        {
            List<Attributes> primaryKeyAttributeList = new List<Attributes>();
            try
            {
                List<int> attributeIdList = GetPrimaryKeyAttributeIds(objectTypeName);
                foreach (int attributeId in attributeIdList)
                {
                    primaryKeyAttributeList.Add(GetAttributeInfo(objectTypeName, attributeId));
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Something went wrong when Getting the Primary Key List for Type '{objectTypeName}'");
            }
            return primaryKeyAttributeList;
        }

        /// <summary>
        /// Example: "Count:Members" looks up "members" among the count transformers; any other
        /// transformer is looked up unchanged in the suffix table, and a miss or a null transformer
        /// returns null.
        /// </summary>
        public static List<string> GetAttributeSuffixes(string clientTransformer)
        {
            if (clientTransformer != null)
            {
                if (clientTransformer.StartsWithAnyOf(new[] { "Count:" }))
                {
                    var clientCountTransformer = clientTransformer.Split(':')[1]
                                                                  .ToLower();
                    return ValueTransformer.ValueTransformer.countTransformers[clientCountTransformer];
                }
                var transform = ValueTransformer.ValueTransformer.transformerSuffixes;
                if (transform.ContainsKey(clientTransformer))return transform[clientTransformer];
            }
            return null;
        }

        /// <summary>
        /// Adds an attribute id to a named group, creating the model and group entries as needed;
        /// an id already in the group is not added twice.
        /// </summary>
        public static void AddAttributeInPropGroupList(GroupClassificationType classificationType, String objectTypeName, String groupName, int attributeId)
        {
            try
            {
                if (attributesGroupMappingList[classificationType].ContainsKey(objectTypeName))
                {
                    List<int> attributeIdList;
                    if (attributesGroupMappingList[classificationType][objectTypeName].TryGetValue(groupName, out attributeIdList))
                    {
                        if (!attributeIdList.Contains(attributeId))
                            attributesGroupMappingList[classificationType][objectTypeName][groupName].Add(attributeId);
                    }
                    else
                    {
                        attributeIdList = new List<int> { attributeId };
                        attributesGroupMappingList[classificationType][objectTypeName].Add(groupName, attributeIdList);
                    }
                }
                else
                {
                    Dictionary<String, List<int>> propsGroup = new Dictionary<String, List<int>>
                        {
                            { groupName, new List<int> { attributeId } }
                        };

                    attributesGroupMappingList[classificationType].Add(objectTypeName, propsGroup);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, $"something went wrong when Adding the Prop Group '{groupName}' in the Prop Group List for Type '{objectTypeName}' attributeId '{attributeId}' !");
            }
        }

        /// <summary>
        /// Returns the live id list of a group, or an empty list when the model or group is
        /// missing.
        /// </summary>
        public static List<int> GetPropGroupAttributeIdList(GroupClassificationType classificationType, String objectTypeName, String groupName)
        {
            objectTypeName = PersistentModelInfo.GetPersistentModelFullName(objectTypeName);
            List<int> attributeIdList = new List<int>();
            try
            {
                if (attributesGroupMappingList[classificationType].ContainsKey(objectTypeName))
                {
                    if (!attributesGroupMappingList[classificationType][objectTypeName].TryGetValue(groupName, out attributeIdList))
                    {
                        Log.Enabled($"The group name '{groupName}' is not available in the Prop Group List for type '{objectTypeName}'");
                    }
                }
                else
                {
                    Log.Enabled($"The Type '{objectTypeName}' is not available in the Prop Group List");
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, $"something went wrong when Getting the Prop Group '{groupName}' from the Prop Group List for Type '{objectTypeName}' !");
            }
            return attributeIdList;
        }

        /// <summary>
        /// Ids without a resolvable attribute are skipped, so the result can be shorter than the id
        /// list.
        /// </summary>
        public static List<Attributes> GetPropGroupAttributesList(GroupClassificationType classificationType, String objectTypeName, String groupName)
        {
            List<Attributes> attributeObjList = new List<Attributes>();
            try
            {
                List<int> attributeIdList = GetPropGroupAttributeIdList(classificationType, objectTypeName, groupName);
                foreach (int attributeId in attributeIdList)
                {
                    Attributes attributeObj = GetAttributeInfo(objectTypeName, attributeId);
                    if (attributeObj != null)
                    {
                        attributeObjList.Add(attributeObj);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Something went wrong when Getting the Prop Group List for Type '{objectTypeName}' and group name '{groupName}'");
            }
            return attributeObjList;
        }

        /// <summary>
        /// Records the attribute for a selection type of a group; when the selection type is
        /// already set, the first attribute keeps it.
        /// </summary>
        public static void AddAttributeSelectionForPropGroup(GroupClassificationType classificationType, String objectTypeName, String groupName, String selectionType, int attributeId)
        {
            try
            {
                if (attributesGroupSelection[classificationType].ContainsKey(objectTypeName))
                {
                    if (attributesGroupSelection[classificationType][objectTypeName].ContainsKey(groupName))
                    {
                        if (!attributesGroupSelection[classificationType][objectTypeName][groupName].ContainsKey(selectionType))
                        {
                            attributesGroupSelection[classificationType][objectTypeName][groupName].Add(selectionType, attributeId);
                        }
                    }
                    else
                    {
                        attributesGroupSelection[classificationType][objectTypeName].Add(groupName, new Dictionary<String, int> { { selectionType, attributeId } });
                    }
                }
                else
                {
                    Dictionary<String, Dictionary<String, int>> propsGroupSelection = new Dictionary<string, Dictionary<string, int>>
                        {
                            { groupName, new Dictionary<string, int> { { selectionType, attributeId } } }
                        };
                    attributesGroupSelection[classificationType].Add(objectTypeName, propsGroupSelection);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Something went wrong when Adding the selection type '{selectionType}' for the Prop Group '{groupName}' for Type '{objectTypeName}' attributeId '{attributeId}'");
            }
        }

        /// <summary>
        /// Returns the attribute id for a selection, falling back when the exact type is missing:
        /// "chart" uses "display", then "groupby"; "display" uses "groupby". Returns -1 when
        /// nothing fits.
        /// </summary>
        public static int GetAttributeIdOfSelectionForPropGroup(GroupClassificationType classificationType, String objectTypeName, String groupName, String selectionType)
        {
            try
            {
                objectTypeName = PersistentModelInfo.GetPersistentModelFullName(objectTypeName);
                if (attributesGroupSelection[classificationType].ContainsKey(objectTypeName))
                {
                    if (attributesGroupSelection[classificationType][objectTypeName].ContainsKey(groupName))
                    {
                        if (attributesGroupSelection[classificationType][objectTypeName][groupName].ContainsKey(selectionType))
                        {
                            return attributesGroupSelection[classificationType][objectTypeName][groupName][selectionType];
                        }
                        else if (selectionType == "chart" && attributesGroupSelection[classificationType][objectTypeName][groupName].ContainsKey("display"))
                        {
                            return attributesGroupSelection[classificationType][objectTypeName][groupName]["display"];
                        }
                        else if (selectionType == "chart" && attributesGroupSelection[classificationType][objectTypeName][groupName].ContainsKey("groupby"))
                        {
                            return attributesGroupSelection[classificationType][objectTypeName][groupName]["groupby"];
                        }
                        else if (selectionType == "display" && attributesGroupSelection[classificationType][objectTypeName][groupName].ContainsKey("groupby"))
                        {
                            return attributesGroupSelection[classificationType][objectTypeName][groupName]["groupby"];
                        }
                        else
                        {
                            Log.Enabled($"The Selection Type '{selectionType}' for the group Name '{groupName}' is not available in the objectTypeName '{objectTypeName}' of the Prop Group List");
                        }
                    }
                    else
                    {
                        Log.Enabled($"The group Name '{groupName}' is not available in the Type '{objectTypeName}' of the Prop Group List");
                    }
                }
                else
                {
                    Log.Enabled($"The Type '{objectTypeName}' is not available in the Prop Group Selection List");
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Something went wrong when Adding the selection type '{selectionType}' for the Prop Group '{groupName}' for Type '{objectTypeName}'");
            }
            return -1;
        }

        /// <summary>
        /// Returns a new empty Attributes when no selection is found, but null when an id is found
        /// and the attribute lookup fails.
        /// </summary>
        public static Attributes GetAttributeOfSelectionForPropGroup(GroupClassificationType classificationType, String objectTypeName, String groupName, String selectionType)
        {
            Attributes selectionAttribute = new Attributes();
            try
            {
                int selectionAttributeId = GetAttributeIdOfSelectionForPropGroup(classificationType, objectTypeName, groupName, selectionType);
                if (selectionAttributeId != -1)
                    return GetAttributeInfo(objectTypeName, selectionAttributeId);
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Something went wrong when Adding the selection type '{selectionType}' for the Prop Group '{groupName}' for Type '{objectTypeName}'");
            }
            return selectionAttribute;
        }

        /// <summary>
        /// Add throws for an id already present for the model; the catch logs it, so the first
        /// aggregation stays.
        /// </summary>
        public static void AddChartAggregationDetailForAttribute(String objectTypeName, int attributeId, String aggregationType)
        {
            try
            {
                if (chartAggregationForAttribues.ContainsKey(objectTypeName))
                {
                    chartAggregationForAttribues[objectTypeName].Add(attributeId, aggregationType);
                }
                else
                {
                    chartAggregationForAttribues.Add(objectTypeName, new Dictionary<int, string> { { attributeId, aggregationType } });
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Returns the live map or null when the model has none.
        /// </summary>
        public static Dictionary<int, string> GetChartAggregationDetailsForPersistentModel(String objectTypeName)
        {
            try
            {
                objectTypeName = PersistentModelInfo.GetPersistentModelFullName(objectTypeName);
                if (chartAggregationForAttribues.ContainsKey(objectTypeName))
                {
                    return chartAggregationForAttribues[objectTypeName];
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        public static String GetChartAggregationDetailForAttributeId(String objectTypeName, int attributeId)
        {
            try
            {
                objectTypeName = PersistentModelInfo.GetPersistentModelFullName(objectTypeName);
                if (chartAggregationForAttribues.ContainsKey(objectTypeName) &&
                    chartAggregationForAttribues[objectTypeName].ContainsKey(attributeId))
                {
                    return chartAggregationForAttribues[objectTypeName][attributeId];
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        public static void AddAttributeIdInChartExcluded(String objectTypeName, int attributeId)
        {
            try
            {
                if (excludedAttributesInDefaultChartPreparation.ContainsKey(objectTypeName))
                {
                    excludedAttributesInDefaultChartPreparation[objectTypeName].Add(attributeId);
                }
                else
                {
                    excludedAttributesInDefaultChartPreparation.Add(objectTypeName, new List<int> { attributeId });
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public static List<int> GetChartExcludedAttributeIdList(String objectTypeName)
        {
            try
            {
                objectTypeName = PersistentModelInfo.GetPersistentModelFullName(objectTypeName);
                if (excludedAttributesInDefaultChartPreparation.ContainsKey(objectTypeName))
                {
                    return excludedAttributesInDefaultChartPreparation[objectTypeName];
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }

        /// <summary>
        /// A missing id throws at the indexer, is logged, and returns null.
        /// </summary>
        public static Attributes GetAttributeByAttributeId(long attributeId)
        {
            try
            {
                return attributes[attributeId];
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Attribute id {attributeId} in attributes cache!");
                return null;
            }
        }

        /// <summary>
        /// Returns attribute by Id map by merging attributes from main view and its intermediate views (for dynamically created persistent models)
        /// </summary>
        /// <param name="objectTypeName"></param>
        /// <returns></returns>
        public static Dictionary<long, Attributes> ComputeMergedAttributesesByIdMap(String objectTypeName)
        {
            // A dynamic model without an entry first gets its changed copies computed and stored,
            // so this method and later ones see them.
            if (attributeInfoById.NotContainsKey(objectTypeName) && PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(objectTypeName)) ComputeMergedAttributesesForFirstTime(objectTypeName);
            // Dynamic models merge all their parents; an intermediate model uses its single
            // parent.
            List<String> localObjectTypeNameList = PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(objectTypeName) ? PersistentModelRelationCache.GetParentPersistentModels(objectTypeName) : new List<String>();
            if (localObjectTypeNameList.Count == 0 && IntermediateViewTrackerCache.IsIntermediatePersistentModel(objectTypeName)) localObjectTypeNameList.Add(IntermediateViewTrackerCache.GetIntermediatePersistentModelInfo(objectTypeName).parentPersistentModel);
            Dictionary<long, Attributes> mergedMap = new Dictionary<long, Attributes>();
            HashSet<String> alreadyAddedAttributeNames = new HashSet<string>();
            String globalReference;
            bool doDeepCopy = true;

            // With a column selection for the model, only the selected ids of listed parents are
            // taken; without it every attribute of every parent is.
            if (!columnSelection.ContainsKey(objectTypeName))
            {
                doDeepCopy = false;
            }

            foreach (var localObjectTypeName in localObjectTypeNameList)
            {
                Dictionary<long, Attributes> map = new Dictionary<long, Attributes>();
                // A parent's attributes are limited to the names NHibernate maps as properties or
                // ids on its type, since only those exist as columns.
                HashSet<string> allAttributes = new HashSet<string>(PersistentManager.NHibernatePersistentManager.GetProperties(ReportConfigCache.GetPersistentModelType(localObjectTypeName, true)));
                foreach (var idAttribute in PersistentManager.NHibernatePersistentManager.GetIdProperties(ReportConfigCache.GetPersistentModelType(localObjectTypeName, true))) //in for eg xls persistent class there is no id property. so no attributeInfo available for that
                {
                    allAttributes.Add(idAttribute);
                }

                if (doDeepCopy)
                {
                    if (!columnSelection[objectTypeName].ContainsKey(localObjectTypeName))
                    {
                        continue;
                    }
                    List<int> result = columnSelection[objectTypeName][localObjectTypeName];
                    foreach (int entry in result)
                    {
                        map.Add(entry, GetAttributeInfo(localObjectTypeName, entry));
                    }
                }
                else
                {
                    map = GetAttributesesByIdMap(localObjectTypeName);
                }
                foreach (long attributeId in map.Keys)
                {
                    // The property filter is waived for intermediate parent models.
                    if (!allAttributes.Contains(map[attributeId].attributeName) && !IntermediateViewTrackerCache.IsIntermediatePersistentModel(localObjectTypeName)) continue;
                    globalReference = LocalUtil.GetFirstGlobalReference(map[attributeId], localObjectTypeName);
                    // An attribute enters once per id and once per first global reference, so the
                    // first parent wins. Example: parents A then B with ids 10 and 20 sharing
                    // reference "g" keep only 10. The model's own changed copy replaces the
                    // parent's object. For aggregate models, a later parent's attribute with the
                    // same id replaces an earlier one when the intermediate model type lacks that
                    // property.
                    if (mergedMap.NotContainsKey(attributeId) && !alreadyAddedAttributeNames.Contains(globalReference)) // if one attribute is not added already.
                    {
                        if (attributeInfoById.ContainsKey(objectTypeName) && attributeInfoById[objectTypeName].ContainsKey(attributeId))
                            mergedMap.Add(attributeId, attributeInfoById[objectTypeName][attributeId]);
                        else
                            mergedMap.Add(attributeId, map[attributeId]);
                        // Attributes without a global reference are deduplicated by id only.
                        if (globalReference != null) alreadyAddedAttributeNames.Add(globalReference);

                    }
                    else if (mergedMap.ContainsKey(attributeId) &&
                        (
                            (mergedMap[attributeId].persistentModel != map[attributeId].persistentModel)
                            && (IntermediateViewTrackerCache.IsAggregatePersistentModel(objectTypeName))
                        )
                    )
                    {
                        //Support right entity attribute override
                        if (PropertyDescriptorCollectionCache.Get(ReportConfigCache.GetPersistentModelType(IntermediateViewTrackerCache.GetIntermediatePersistentModelWithKnownPersistentModel(objectTypeName), true)) [map[attributeId].attributeName] == null)
                            mergedMap[attributeId] = map[attributeId];
                    }
                }
            }

            return mergedMap;
        }

        /// <summary>
        /// Returns attribute by Name map by merging attributes from main view and its intermediate views (for dynamically created persistent models)
        /// </summary>
        /// <param name="objectTypeName"></param>
        /// <returns></returns>
        public static Dictionary<string, Attributes> ComputeMergedAttributesesByNameMap(String objectTypeName)
        {
            // Builds a name-keyed view of the merged id map; the order of the id map decides which
            // attribute gets the plain name.
            Dictionary<long, Attributes> map = GetAttributesesByIdMap(objectTypeName);
            Dictionary<string, Attributes> mergedMap = new Dictionary<string, Attributes>();
            String overiddenAttribName;
            foreach (Attributes attribute in map.Values)
            {
                // Names are compared ignoring case; a later clash is stored under its name with
                // the id appended. Example: two "Name" attributes with ids 5 and 9 give "Name" and
                // "Name9", the second key depending on iteration order.
                if (!mergedMap.Keys.Contains(attribute.attributeName, StringComparer.OrdinalIgnoreCase)) mergedMap.Add(attribute.attributeName, attribute);
                else
                {
                    overiddenAttribName = attribute.attributeName + attribute.attributeId.ToString();
                    if (!mergedMap.ContainsKey(overiddenAttribName)) mergedMap.Add(overiddenAttribName, attribute);
                }

            }
            return mergedMap;
        }

        public static void ComputeMergedAttributesesForFirstTime(String objectTypeName)
        {
            // Builds, for a dynamic model, only the attributes that differ from their parents:
            // deep copies with overrides applied, renamed, moved to the dynamic model, or with a
            // detail flag cleared. These are stored as the model's by-id entry and later preferred
            // over the parents' objects by ComputeMergedAttributesesByIdMap.
            Dictionary<long, Attributes> mergedMap = new Dictionary<long, Attributes>();
            List<String> localObjectTypeNameList = PersistentModelRelationCache.GetParentPersistentModels(objectTypeName);
            HashSet<int> encounteredAttributes = new HashSet<int>();
            HashSet<String> encounteredAttributeNames = new HashSet<string>();
            bool changeInAttributes = false;
            Dictionary<string, string> intelligentComparissionConstraint = new Dictionary<string, string>();
            HashSet<String> uniqueGlobalReferences = new HashSet<string>();
            String globalReference;
            Type objType = AutomatedDataCollection.CompilerHelper.GetBaseClassType(objectTypeName);
            // Load resets the model's maps and gives a cache whose prepareAttributesCacheProps
            // stamps overridden rows with this model's name and property set.
            var compiledClass = AttributesCache.Load(objType, objectTypeName);
            bool doDeepCopy = true;

            if (!columnSelection.ContainsKey(objectTypeName))
            {
                doDeepCopy = false;
            }

            foreach (var localObjectTypeName in localObjectTypeNameList)
            {
                // The join constraint for each parent comes from the model's workbook-based
                // configuration when one exists for that parent, and is otherwise predicted
                // against the first parent.
                if (DynamicPersistentModelConfigs.allExcelBasedDpmInputs != null && DynamicPersistentModelConfigs.allExcelBasedDpmInputs.TryGetValue(objectTypeName, out var currentDynamicInputConfig) &&
                    currentDynamicInputConfig.DynamicTableInputInfo.constraints.TryGetValue(localObjectTypeName, out var ruleIdBasedDynamicConstarint))
                {
                    intelligentComparissionConstraint = ruleIdBasedDynamicConstarint;
                }
                else
                {
                    intelligentComparissionConstraint = LocalUtil.PredictIntelligentComparissionConstraint(localObjectTypeNameList[0], localObjectTypeName, null);
                }

                Dictionary<long, Attributes> map = new Dictionary<long, Attributes>();
                // Only attributes whose names NHibernate maps as properties or ids on the parent
                // type are taken, as in the merged id lookup.
                HashSet<string> allAttributes = new HashSet<string>(PersistentManager.NHibernatePersistentManager.GetProperties(ReportConfigCache.GetPersistentModelType(localObjectTypeName, true)));
                foreach (var idAttribute in PersistentManager.NHibernatePersistentManager.GetIdProperties(ReportConfigCache.GetPersistentModelType(localObjectTypeName, true))) //in for eg xls persistent class there is no id property. so no attributeInfo available for that
                {
                    allAttributes.Add(idAttribute);
                }

                if (doDeepCopy)
                {
                    if (!columnSelection[objectTypeName].ContainsKey(localObjectTypeName))
                    {
                        continue;
                    }
                    List<int> result = columnSelection[objectTypeName][localObjectTypeName];
                    foreach (int entry in result)
                    {
                        map.Add(entry, GetAttributeInfo(localObjectTypeName, entry));
                    }
                }
                else
                {
                    map = GetAttributesesByIdMap(localObjectTypeName);
                }

                foreach (var attribute in map.Values)
                {
                    // Here the property filter is waived when the dynamic model itself is
                    // intermediate.
                    if (!allAttributes.Contains(attribute.attributeName) && !IntermediateViewTrackerCache.IsIntermediatePersistentModel(objectTypeName)) continue;
                    // The change flag is reset per attribute; only attributes flagged as changed
                    // are stored at the end.
                    changeInAttributes = false;
                    // As in the merge, the first parent wins for each id and for each first global
                    // reference.
                    if (encounteredAttributes.Contains(attribute.attributeId)) continue;
                    Attributes processedAttribute = attribute;
                    globalReference = LocalUtil.GetFirstGlobalReference(processedAttribute, localObjectTypeName);
                    if (globalReference != null && uniqueGlobalReferences.Contains(globalReference))
                    {
                        continue;
                    }
                    //apply dynamic persistemmodel attribute level overrides
                    bool overrideColumnname = false;
                    ParsedAttributeInfo attributeInfoOverride = null;
                    // Configured property overrides are applied to a deep copy so that the
                    // parent's cached object stays unchanged.
                    if (DynamicPersistentModelConfigs.IsPropertyToChangeValueConfigAvailable(objectTypeName, attribute.attributeId))
                    {
                        overrideColumnname = false;
                        if (!changeInAttributes)
                        {
                            processedAttribute = processedAttribute.DeepCopy();
                            changeInAttributes = true;
                        }
                        Dictionary<string, object> metaProps = new();
                        // Override values are strings converted to each property's type; names
                        // that are not Attributes properties go into metaProps for
                        // prepareAttributesCacheProps.
                        foreach (string propertyName in DynamicPersistentModelConfigs.propertyToChangeAndValue[objectTypeName][attribute.attributeId].Keys)
                        {
                            // Overriding attributeName turns off the rename for clashing names
                            // further down.
                            if (propertyName == "attributeName")
                                overrideColumnname = true;
                            PropertyInfo attributePropertyInfo = typeof(Attributes).GetProperty(propertyName);
                            String providedValue = DynamicPersistentModelConfigs.propertyToChangeAndValue[objectTypeName][attribute.attributeId][propertyName];
                            if (attributePropertyInfo == null) // setting for the attribute allowedGroupMappingNames and allowedSelectionNames
                            {
                                metaProps.Add(propertyName, providedValue);
                                continue;
                            }
                            string val = providedValue?.ToString().Trim();
                            Type propType = attributePropertyInfo.PropertyType;

                            // An empty or null value clears int? properties; strings are trimmed,
                            // bools default to false, and Type, Guid and enum values are parsed
                            // from the text.
                            if ((providedValue == null || providedValue.Equals(string.Empty)) && propType == typeof(int?))
                            {
                                attributePropertyInfo.SetValue(processedAttribute, null);
                            }
                            else if (propType == typeof(String))
                            {
                                attributePropertyInfo.SetValue(processedAttribute, Convert.ChangeType(val, propType));
                            }
                            else if (propType == typeof(bool))
                            {
                                attributePropertyInfo.SetValue(processedAttribute, bool.Parse(val ?? "false"), null);
                            }
                            else if (propType == typeof(Type))
                            {
                                attributePropertyInfo.SetValue(processedAttribute, Type.GetType(val), null);
                            }
                            else if (propType == typeof(Guid))
                            {
                                attributePropertyInfo.SetValue(processedAttribute, Guid.Parse(val), null);
                            }
                            else if (propType.IsEnum && !val.IsNullOrEmpty())
                            {
                                attributePropertyInfo.SetValue(processedAttribute, Enum.Parse(propType, val));
                            }
                            else if (propType.IsArray || propType == typeof(List<String>) || propType == typeof(List<int>))
                            {
                                // Lists and arrays try the list parser first; otherwise the text
                                // is split on commas, trimmed and converted through JSON. Example:
                                // "a, b" becomes ["a","b"].
                                var listValue = ExcelLoader.TryParseListValue(val, propType);
                                if (listValue is null)
                                {
                                    String[] tempSplitter = val?.Split(',');
                                    if (tempSplitter != null)
                                    {
                                        for (int i = 0; i < tempSplitter.Length; i++)
                                            tempSplitter[i] = tempSplitter[i].Trim();
                                    }
                                    attributePropertyInfo.SetValue(processedAttribute, tempSplitter.ToJsonString().DeserializeFromJsonUsingType(propType));
                                }
                                else
                                {
                                    attributePropertyInfo.SetValue(processedAttribute, listValue);
                                }
                            }
                            else
                            {
                                attributePropertyInfo.SetValue(processedAttribute, providedValue != null ? providedValue.ToString().DeserializeFromJsonUsingType(propType) : null);
                            }
                        }
                        // Runs the full row normalization on the copy, which also rederives
                        // defaults and notification types and applies the global configuration.
                        compiledClass.prepareAttributesCacheProps(processedAttribute, metaProps);
                        // A configured info string override replaces the attribute's group and
                        // detail fields and also skips the automatic detail demotion below.
                        if (DynamicPersistentModelConfigs.TryGetAttributeInfoOverride(objectTypeName, attribute.attributeId, out attributeInfoOverride))
                            SetAttributeInfoFields(processedAttribute, attributeInfoOverride);
                    }

                    // A name already used by an earlier attribute, compared without case, is made
                    // unique by appending the id, matching the by-name merge.
                    if (!overrideColumnname && encounteredAttributeNames.Contains(attribute.attributeName, StringComparer.OrdinalIgnoreCase))
                    {
                        if (!changeInAttributes)
                        {
                            processedAttribute = processedAttribute.DeepCopy();
                            changeInAttributes = true;
                        }
                        processedAttribute.attributeName = attribute.attributeName + attribute.attributeId.ToString();
                    }

                    // Without source separation the copies are moved to the dynamic model, so they
                    // report it as their persistentModel.
                    if (!PersistentModelRelationCache.GetShowSourceSeparationForPersistentModel(objectTypeName))
                    {
                        if (!changeInAttributes)
                        {
                            processedAttribute = processedAttribute.DeepCopy();
                            changeInAttributes = true;
                        }
                        processedAttribute.persistentModel = objectTypeName;
                    }


                    // For every parent after the first, detail flags are cleared where the join
                    // constraint pairs a first-parent column without detail flags with a column of
                    // this parent that has them.
                    if (attributeInfoOverride == null && !localObjectTypeName.Equals(localObjectTypeNameList[0])) //If The Attribute Override Is Provided, Then Automatic Assignment Will Not Be Applied
                    {
                        foreach (KeyValuePair<string, string> kv in intelligentComparissionConstraint)
                        {
                            Attributes leftAttribInfo = GetAttributeInfoByName(localObjectTypeNameList[0], kv.Key);
                            Attributes rightAttribInfo = GetAttributeInfoByName(localObjectTypeName, kv.Value);
                            // GetAttributeInfoByName returns an empty Attributes for missing
                            // names, whose flag is 0, so missing columns do not match this test.
                            if (leftAttribInfo.attributeDetailFlag == 0 && rightAttribInfo.attributeDetailFlag != 0)
                            {
                                // The joined column itself loses its detail flag when the flag is
                                // exactly 1, and so does any attribute in the same PropGroup as
                                // the joined column, compared without case.
                                if (kv.Value.Equals(attribute.attributeName) && attribute.attributeDetailFlag == 1)
                                {
                                    if (!changeInAttributes)
                                    {
                                        processedAttribute = processedAttribute.DeepCopy();
                                        changeInAttributes = true;
                                    }
                                    processedAttribute.attributeDetailFlag = 0;
                                    break;
                                }
                                if (rightAttribInfo.groupName.ContainsKey(GroupClassificationType.PropGroup) && attribute.groupName.ContainsKey(GroupClassificationType.PropGroup) &&
                                    rightAttribInfo.groupName[GroupClassificationType.PropGroup].Equals(attribute.groupName[GroupClassificationType.PropGroup], StringComparison.OrdinalIgnoreCase))
                                {
                                    if (!changeInAttributes)
                                    {
                                        processedAttribute = processedAttribute.DeepCopy();
                                        changeInAttributes = true;
                                    }
                                    processedAttribute.attributeDetailFlag = 0;
                                    break;
                                }
                            }
                        }
                    }

                    // The reference, id and name are recorded even for unchanged attributes, so
                    // later parents are deduplicated against them.
                    if (globalReference != null) uniqueGlobalReferences.Add(globalReference);
                    encounteredAttributes.Add(processedAttribute.attributeId);
                    encounteredAttributeNames.Add(processedAttribute.attributeName);

                    if (changeInAttributes)
                    {
                        mergedMap.Add(processedAttribute.attributeId, processedAttribute);
                    }
                }
            }
            // Replaces the model's by-id entry with the changed copies only; the by-name map is
            // left empty.
            attributeInfoById[objectTypeName] = mergedMap;
        }

        public static void AddAttribute(String persistentModelName, Attributes attribute)
        {
            // Adds an attribute to a model's maps and the flat map, keeping existing entries for
            // the same id or name; a duplicate in the flat map is logged.
            try
            {
                if (attributeInfoByName.NotContainsKey(persistentModelName))
                {
                    attributeInfoByName[persistentModelName] = new Dictionary<string, Attributes>();
                }
                if (attributeInfoById.NotContainsKey(persistentModelName))
                {
                    attributeInfoById[persistentModelName] = new Dictionary<long, Attributes>();
                }
                if (attributeInfoById[persistentModelName].NotContainsKey(attribute.attributeId))
                {
                    attributeInfoById[persistentModelName].Add(attribute.attributeId, attribute);
                }
                if (!attributeInfoByName[persistentModelName].ContainsKey(attribute.attributeName))
                {
                    attributeInfoByName[persistentModelName].Add(attribute.attributeName, attribute);
                }
                if (attributes.NotContainsKey(attribute.attributeId))
                {
                    attributes.Add(attribute.attributeId, attribute);
                }
                else
                {
                    Log.PuruleDev($"Attribute already exists for persistentModelName {persistentModelName} and attribute {attribute.attributeId} and name {attribute.attributeName}");
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, $"PersistentModelName:{persistentModelName} and attribute:{attribute.ToJsonString()} caused exception while adding to attributesCache");
            }
        }

        public static string GetNameProperty(string persistentModel)
        {
            // The Items indexer throws when the model has no registered info.
            persistentModel = PersistentModelInfo.GetPersistentModelFullName(persistentModel);
            return PersistentModelInfo.Items[persistentModel].mainColumnForDisplay;
        }

        public static Attributes GetNamePropertyInfo(string persistentModel)
        {
            persistentModel = PersistentModelInfo.GetPersistentModelFullName(persistentModel);
            return GetAttributeInfoByName(persistentModel, PersistentModelInfo.Items[persistentModel].mainColumnForDisplay);
        }

        public static string GetMailProperty(string persistentModel)
        {
            persistentModel = PersistentModelInfo.GetPersistentModelFullName(persistentModel);
            return PersistentModelInfo.Items[persistentModel].objectMailColumn;
        }

        public static void AddGeoAttributesDetails(String objectTypeName, int attributeId, String geoPropertyName)
        {
            // A second geo entry for the same model and id fails at Add and is logged; the first
            // entry stays.
            try
            {
                if (geoAttributeDetails.ContainsKey(objectTypeName))
                {
                    geoAttributeDetails[objectTypeName].Add(attributeId, geoPropertyName);
                }
                else
                {
                    geoAttributeDetails.Add(objectTypeName, new Dictionary<int, string> { { attributeId, geoPropertyName } });
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public static void AddNonReplicatedAttributedDetails(String objectTypeName, String attributeName, Attributes attriList)
        {
            // Keys by attribute name; a repeated name fails at Add, is logged, and the first entry
            // stays.
            try
            {
                if (nonReplicatedAttributeList.ContainsKey(objectTypeName))
                {
                    nonReplicatedAttributeList[objectTypeName].Add(attributeName, attriList);
                }
                else
                {
                    nonReplicatedAttributeList.Add(objectTypeName, new Dictionary<string, Attributes> { { attributeName, attriList } });
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public static void AddNonReplicatedDateTimeAttributedDetails(String objectTypeName, String attributeName, Attributes attriList)
        {
            try
            {
                if (nonReplicatedDateTimeAttributeList.ContainsKey(objectTypeName))
                {
                    nonReplicatedDateTimeAttributeList[objectTypeName].Add(attributeName, attriList);
                }
                else
                {
                    nonReplicatedDateTimeAttributeList.Add(objectTypeName, new Dictionary<string, Attributes> { { attributeName, attriList } });
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        // Geo Location
        public static String GetGeoPropertyNameForAttribute(String objectTypeName, int attributeId)
        {
            try
            {
                objectTypeName = PersistentModelInfo.GetPersistentModelFullName(objectTypeName);
                if (geoAttributeDetails.ContainsKey(objectTypeName) && geoAttributeDetails[objectTypeName].ContainsKey(attributeId))
                {
                    return geoAttributeDetails[objectTypeName][attributeId];
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        public static Dictionary<int, String> GetGeoAttributes(String objectTypeName)
        {
            try
            {
                objectTypeName = PersistentModelInfo.GetPersistentModelFullName(objectTypeName);
                if (geoAttributeDetails.ContainsKey(objectTypeName))
                {
                    return geoAttributeDetails[objectTypeName];
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }

        public static bool ChangeAssociationToComparativeType(string objectClass, string associationName, string associationType)
        {
            try
            {
                // True when the association name is already registered as ComparativeProps for the
                // model and the given type is a different one.
                if (attributesPropAssociation.ContainsKey(objectClass) && attributesPropAssociation[objectClass].ContainsKey("ComparativeProps")
                    && attributesPropAssociation[objectClass]["ComparativeProps"].ContainsKey(associationName) && associationType != "ComparativeProps")
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return false;
        }

        public static void UpdateAssociationProps(string objectType, string assocationType, string associationName, int attributeId, Dictionary<string, object> associationObj)
        {
            try
            {
                // Replaces the detail of an existing association entry; when any level is missing
                // the indexer throws and the error is logged.
                attributesPropAssociation[objectType][assocationType][associationName][attributeId] = associationObj;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public static void AddAssociationProps(string objectType, string associationType, string associationName, int attributeId, Dictionary<string, object> associationObj)
        {
            // Creates any missing levels; an attribute id already registered under the same
            // association fails at Add and is logged.
            try
            {
                if (attributesPropAssociation.ContainsKey(objectType))
                {
                    if (attributesPropAssociation[objectType].ContainsKey(associationType))
                    {
                        if (attributesPropAssociation[objectType][associationType].ContainsKey(associationName))
                        {
                            attributesPropAssociation[objectType][associationType][associationName].Add(attributeId, associationObj);
                        }
                        else
                        {
                            attributesPropAssociation[objectType][associationType].Add(associationName, new Dictionary<long, Dictionary<string, object>>{
                                {attributeId, associationObj}
                            });
                        }

                    }
                    else
                    {
                        attributesPropAssociation[objectType].Add(associationType, new Dictionary<string, Dictionary<long, Dictionary<string, object>>>{
                            {associationName, new Dictionary<long, Dictionary<string, object>>{
                                {attributeId, associationObj}
                            } }
                        });
                    }
                }
                else
                {
                    attributesPropAssociation.Add(objectType, new Dictionary<string, Dictionary<string, Dictionary<long, Dictionary<string, object>>>>
                    { {
                        associationType, new Dictionary<string, Dictionary<long, Dictionary<string, object>>>{
                            {
                                associationName,new Dictionary<long, Dictionary<string, object>>{ {
                                    attributeId, associationObj
                                } }
                            }
                        }
                    } });
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, ex.Message);
            }
        }

        public static List<long> GetAssociationAttributeIds(String objectType, String associationType, String associationName)
        {
            try
            {
                objectType = PersistentModelInfo.GetPersistentModelFullName(objectType);
                // Returns the attribute ids of one association, or an empty list when any level is
                // missing.
                Dictionary<long, Dictionary<string, object>> associationDetails = attributesPropAssociation[objectType][associationType][associationName];
                return associationDetails.Keys.ToList();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return new List<long>();
        }
        /// <summary>
        /// Groups the association's attributes by title, following sortedAttributeIds. Example: ids
        /// [3,1], both titled "Used", give data["Used"] with the group for 3 then the one for 1.
        /// The subtype is taken from the first entry that has a non-empty one. The model name is
        /// used as given, without conversion to its full name.
        /// </summary>
        public static AssociationObj ArrangeAssociationObject(String objectType, String associationType, String associationName, List<long> sortedAttributeIds)
        {
            AssociationObj associationObj = new AssociationObj();
            try
            {
                associationObj.type = associationType;
                associationObj.name = associationName;
                Dictionary<long, Dictionary<string, object>> associationDetails = attributesPropAssociation[objectType][associationType][associationName];
                // An id without association detail throws and ends the loop, which returns what
                // was gathered so far.
                foreach (int key in sortedAttributeIds)
                {
                    int attributeId = key;
                    Dictionary<string, object> attributeDetails = associationDetails[attributeId];
                    if (!associationObj.data.ContainsKey((string)attributeDetails["title"]))
                    {
                        associationObj.data.Add((string)attributeDetails["title"], new List<AssociationGroupObj>());
                    }
                    AssociationGroupObj associationGroup = new AssociationGroupObj();
                    associationGroup.title = (string)attributeDetails["title"];
                    associationGroup.position = Convert.ToInt32(attributeDetails["position"]);
                    associationGroup.separators = (List<string>)attributeDetails["seperators"];
                    Log.Enabled("Casting seperators...." + associationGroup.separators.ToJsonString());
                    associationGroup.order = (string)attributeDetails["order"];
                    associationGroup.attributeObj = GetAttributeInfo(objectType, attributeId);
                    if (associationObj.subType.IsNullOrEmpty())
                    {
                        associationObj.subType = (string)attributeDetails["subType"];
                    }
                    associationObj.data[associationGroup.title].Add(associationGroup);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return associationObj;
        }
        /// <summary>
        /// Returns the live attribute id to detail map of one association, or an empty map with a
        /// log line naming the first missing level.
        /// </summary>
        public static Dictionary<long, Dictionary<string, object>> GetAssociationAttributesObject(String objectType, String associationType, String associationName)
        {
            try
            {
                objectType = PersistentModelInfo.GetPersistentModelFullName(objectType);
                Dictionary<String, List<int>> propGrouplistOfClass = new Dictionary<string, List<int>>();
                if (attributesPropAssociation.ContainsKey(objectType))
                {
                    if (attributesPropAssociation[objectType].ContainsKey(associationType))
                    {
                        if (attributesPropAssociation[objectType][associationType].ContainsKey(associationName))
                        {
                            return attributesPropAssociation[objectType][associationType][associationName];
                        }
                        else
                        {
                            Log.Enabled(string.Format("Given association name {0} is not found in the Prop Associations list", associationName));
                        }
                    }
                    else
                    {
                        Log.Enabled(string.Format("Given association type {0} is not found in the Prop Associations list", associationType));
                    }
                }
                else
                {
                    Log.Enabled(string.Format("Given object type {0} is not found in the Prop Associations list", objectType));
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return new Dictionary<long, Dictionary<string, object>>();
        }
        public static Dictionary<string, object> GetAssociationObject(string assocValue)
        {
            try
            {
                string subtype = "";
                long position = -1;
                string[] tokens = assocValue.Split('.');
                string type = tokens[0];
                string name = tokens[1].Trim();
                string title = "";
                // Without a hyphen the name doubles as the title and the position stays -1.
                if (tokens[1].Contains('-'))
                {
                    name = tokens[1].Split('-')[0].Trim();
                    title = tokens[1].Split('-')[1].Trim();
                    if (tokens[1].Split('-').Count() > 2)
                    {
                        position = Convert.ToInt64(tokens[1].Split('-')[2]);
                    }
                }
                else
                {
                    title = tokens[1].Trim();
                }

                char symbol = '*';
                string order = "";
                List<String> seperators = new List<string>();
                // The order part may carry separators after '*'; a missing second separator is
                // stored as "".
                if (tokens.Count() > 2)
                    if (tokens[2].Contains(symbol))
                    {
                        var formats = tokens[2].Split(symbol);
                        order = formats[0];
                        seperators = new List<string>() { (string)formats[1], formats.Length > 2 ? (string)formats[2] : "" };
                    }
                    else
                    {
                        order = tokens[2];
                    }

                return new Dictionary<string, object>
                {
                    {"type", type},
                    {"name" , name},
                    {"title", title},
                    {"order", order},
                    {"seperators", seperators},
                    {"position", position},
                    {"subType",subtype }
                };
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return new Dictionary<string, object>();
        }

        public static bool IsAttributeExcluededInChart(string persistentModel, int attributeId)
        {
            // False for unknown models and for ids that are not excluded.
            try
            {
                if (excludedAttributesInDefaultChartPreparation.ContainsKey(persistentModel) && excludedAttributesInDefaultChartPreparation[persistentModel].Contains(attributeId))
                    return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return false;
        }

        public static void RemoveCachesForDynamicPersistentModel(String persistentModel)
        {
            // Removes a model's entries from the global references and the per-model caches before
            // it is rebuilt. The flat id map, the non-replicated maps, the associations and the
            // group settings are not cleared here.
            try
            {
                GlobalAttributeReference.Remove(persistentModel);
                if (attributeInfoById.ContainsKey(persistentModel)) attributeInfoById.Remove(persistentModel);
                if (attributeInfoByName.ContainsKey(persistentModel)) attributeInfoByName.Remove(persistentModel);
                foreach (GroupClassificationType classificationType in Enum.GetValues(typeof(GroupClassificationType)))
                {
                    if (attributesGroupSelection[classificationType].ContainsKey(persistentModel)) attributesGroupSelection[classificationType].Remove(persistentModel);
                    if (attributesGroupMappingList[classificationType].ContainsKey(persistentModel)) attributesGroupMappingList[classificationType].Remove(persistentModel);
                }
                if (primaryKeyList.ContainsKey(persistentModel)) primaryKeyList.Remove(persistentModel);
                if (chartAggregationForAttribues.ContainsKey(persistentModel)) chartAggregationForAttribues.Remove(persistentModel);
                if (excludedAttributesInDefaultChartPreparation.ContainsKey(persistentModel)) excludedAttributesInDefaultChartPreparation.Remove(persistentModel);
                if (geoAttributeDetails.ContainsKey(persistentModel)) geoAttributeDetails.Remove(persistentModel);
                if (intelligentFilterColumnPrioritySortedList.ContainsKey(persistentModel)) intelligentFilterColumnPrioritySortedList.Remove(persistentModel);
                if (objectVsAttributeList.ContainsKey(persistentModel)) objectVsAttributeList.Remove(persistentModel);

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public static void RemoveAttributesCacheAlone(String persistentModel)//only used for validate
        {
            // Drops only the model's by-id entry, so the next merged lookup for a dynamic model
            // recomputes its changed copies.
            try
            {
                if (attributeInfoById.ContainsKey(persistentModel)) attributeInfoById.Remove(persistentModel);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Carries the parents' per-model caches over to a dynamic or intermediate model after its
        /// attributes are merged. Group mappings and selections are copied when their attribute is
        /// in the merged map, directly or through its global reference. Primary keys are rebuilt
        /// from id properties, and chart exclusions, aggregations and geo entries are collected.
        /// Attributes with an info string override are skipped, and their own caches are registered
        /// last.
        /// </summary>
        public static void UpdateOtherCachesForDynamicPersistentModel(String persistentModel, String parent)
        {
            try
            {

                bool changeInattributesCache = false;
                Type persistentType = ReportConfigCache.GetPersistentModelType(persistentModel, true);
                // A model that is not dynamically created is treated as intermediate, with its
                // single parent.
                List<String> localObjectTypeNameList = PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(persistentModel) ? PersistentModelRelationCache.GetParentPersistentModels(persistentModel) : new List<String>();
                if (localObjectTypeNameList.Count == 0) localObjectTypeNameList.Add(IntermediateViewTrackerCache.GetIntermediatePersistentModelInfo(persistentModel).parentPersistentModel);
                // The local map shadows the static flat map for the rest of this method; it holds
                // the merged attributes of this model.
                Dictionary<long, Attributes> attributes = GetAttributesesByIdMap(persistentModel);

                // Override lookups apply only to dynamically created models; for others the map
                // stays empty and nothing is skipped.
                Dictionary<long, ParsedAttributeInfo> attributeInfoOverrides = new();
                if (PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(persistentModel))
                {
                    foreach (long attributeId in attributes.Keys)
                    {
                        ParsedAttributeInfo attributeInfoOverride;
                        if (DynamicPersistentModelConfigs.TryGetAttributeInfoOverride(persistentModel, attributeId, out attributeInfoOverride))
                            attributeInfoOverrides[attributeId] = attributeInfoOverride;
                    }
                }

                foreach (GroupClassificationType classificationType in Enum.GetValues(typeof(GroupClassificationType)))
                {
                    // Creates an empty selection map for the model so that the lookups below can
                    // index it directly.
                    if (attributesGroupSelection[classificationType].NotContainsKey(persistentModel))
                        attributesGroupSelection[classificationType].Add(persistentModel, new Dictionary<string, Dictionary<string, int>>()); // to eliminate nullpointerexception
                    foreach (string localObjectTypeName in localObjectTypeNameList)
                    {
                        Dictionary<String, String> intelligentComparissionConstraint = LocalUtil.PredictIntelligentComparissionConstraint(parent, localObjectTypeName, null);
                        if (attributesGroupSelection[classificationType].ContainsKey(localObjectTypeName))
                        {
                            foreach (string groupName in attributesGroupSelection[classificationType][localObjectTypeName].Keys)
                            {
                                foreach (String selectionName in attributesGroupSelection[classificationType][localObjectTypeName][groupName].Keys)
                                {
                                    // Selections pointing at attributes that cannot be found in
                                    // the parent are logged and skipped.
                                    Attributes selectionAttribute = GetAttributeInfo(localObjectTypeName, attributesGroupSelection[classificationType][localObjectTypeName][groupName][selectionName]);
                                    if (selectionAttribute == null)
                                    {
                                        Log.Error($"Group Selection attribute {attributesGroupSelection[classificationType][localObjectTypeName][groupName][selectionName]} not found in persistent model: {localObjectTypeName}");
                                        continue;
                                    }

                                    // An attribute qualifies when its id is in the merged map;
                                    // otherwise its first global reference is resolved on the
                                    // dynamic type, and the resolved attribute is used when that
                                    // one is merged.
                                    if (attributes.ContainsKey(attributesGroupSelection[classificationType][localObjectTypeName][groupName][selectionName]))
                                    {
                                        changeInattributesCache = true;
                                    }
                                    else
                                    {
                                        var globalRef = LocalUtil.GetFirstGlobalReference(selectionAttribute, localObjectTypeName);
                                        if (!globalRef.IsNullOrEmpty())
                                        {
                                            Attributes attrbFromMergedList = GlobalAttributeReference.Get(persistentType, globalRef);
                                            if (attrbFromMergedList != null && attributes.ContainsKey(attrbFromMergedList.attributeId))
                                            {
                                                changeInattributesCache = true;
                                                selectionAttribute = attrbFromMergedList;
                                            }
                                        }
                                    }

                                    // Skip overriding group/selection if attribute has been overridden by AttributeAliasNameConfigCache
                                    if (changeInattributesCache && attributeInfoOverrides.ContainsKey(selectionAttribute.attributeId))
                                        changeInattributesCache = false;

                                    // The first attribute to claim a selection of a group keeps
                                    // it; the flag is reset for the next selection.
                                    if (changeInattributesCache)
                                    {
                                        if (attributesGroupSelection[classificationType][persistentModel].NotContainsKey(groupName))
                                        {
                                            attributesGroupSelection[classificationType][persistentModel].Add(groupName, new Dictionary<String, int> { { selectionName, selectionAttribute.attributeId } });
                                        }
                                        else if (attributesGroupSelection[classificationType][persistentModel].ContainsKey(groupName))
                                        {
                                            if (attributesGroupSelection[classificationType][persistentModel][groupName].NotContainsKey(selectionName))
                                                attributesGroupSelection[classificationType][persistentModel][groupName].Add(selectionName, selectionAttribute.attributeId);
                                        }
                                        changeInattributesCache = false;
                                    }
                                }
                            }
                        }

                        // Group members are carried over by the same rules, without duplicate ids
                        // in a group.
                        if (attributesGroupMappingList[classificationType].ContainsKey(localObjectTypeName))
                        {
                            if (attributesGroupMappingList[classificationType].NotContainsKey(persistentModel)) // if not contains key, create new obj and fill it
                                attributesGroupMappingList[classificationType][persistentModel] = new Dictionary<string, List<int>>();
                            foreach (var groupName in attributesGroupMappingList[classificationType][localObjectTypeName].Keys)
                            {
                                foreach (var groupAttrId in attributesGroupMappingList[classificationType][localObjectTypeName][groupName])
                                {
                                    Attributes groupAttribute = GetAttributeInfo(localObjectTypeName, groupAttrId);
                                    if (groupAttribute == null)
                                    {
                                        Log.Error($"Group Mapping attribute {groupAttrId} not found in persistent model: {localObjectTypeName}");
                                        continue;
                                    }
                                    if (attributes.ContainsKey(groupAttribute.attributeId))
                                        changeInattributesCache = true;
                                    else
                                    {
                                        var globalRef = LocalUtil.GetFirstGlobalReference(groupAttribute, localObjectTypeName);
                                        if (!globalRef.IsNullOrEmpty())
                                        {
                                            Attributes attrbFromMergedList = GlobalAttributeReference.Get(persistentType, globalRef);
                                            if (attrbFromMergedList != null && attributes.ContainsKey(attrbFromMergedList.attributeId))
                                            {
                                                changeInattributesCache = true;
                                                groupAttribute = attrbFromMergedList;
                                            }
                                        }
                                    }

                                    // Skip overriding group/selection if attribute has been overridden by AttributeAliasNameConfigCache
                                    if (changeInattributesCache && attributeInfoOverrides.ContainsKey(groupAttribute.attributeId))
                                        changeInattributesCache = false;

                                    if (changeInattributesCache)
                                    {
                                        if (attributesGroupMappingList[classificationType][persistentModel].NotContainsKey(groupName))
                                            attributesGroupMappingList[classificationType][persistentModel].Add(groupName, new List<int> { groupAttribute.attributeId });
                                        else if (!attributesGroupMappingList[classificationType][persistentModel][groupName].Contains(groupAttribute.attributeId))
                                            attributesGroupMappingList[classificationType][persistentModel][groupName].Add(groupAttribute.attributeId);
                                        changeInattributesCache = false;
                                    }
                                }
                            }
                        }

                    }

                }

                // This local shadows the static key map; the static one is written below through
                // the class name.
                SortedList<int, int> primaryKeyList = new();
                int position = 0;
                var attributesByName = GetAttributesesByNameMap(persistentModel);

                // Positions start at 0 here, and the key list is replaced whole; id properties
                // without attribute info are logged and skipped.
                foreach (var idProperty in PersistentManager.NHibernatePersistentManager.GetIdProperties(ReportConfigCache.persistentModelTypes[persistentModel]))
                {
                    if (attributesByName != null && attributesByName.ContainsKey(idProperty))
                    {
                        primaryKeyList.Add(position++, attributesByName[idProperty].attributeId);
                    }
                    else
                        Log.Info("no attributeinfo present for id " + idProperty);
                }
                AttributesCache.primaryKeyList[persistentModel] = primaryKeyList;
                // Candidates are collected across all parents, keeping the first value seen per id
                // and only ids in the merged map that have no override.
                List<int> excludedAttribIds = new();
                Dictionary<int, string> chartAggAttribs = new();
                Dictionary<int, string> geoMap = new();
                foreach (String localObjectTypeName in localObjectTypeNameList)
                {
                    Type modelType = ReportConfigCache.GetPersistentModelType(localObjectTypeName, true);
                    HashSet<string> persistentModelProps = new HashSet<string>(PersistentManager.NHibernatePersistentManager.GetProperties(modelType));
                    foreach (var prop in PersistentManager.NHibernatePersistentManager.GetIdProperties(modelType))
                    {
                        persistentModelProps.Add(prop);
                    }
                    Dictionary<long, Attributes> localAttributes = GetAttributesesByIdMap(localObjectTypeName);
                    if (excludedAttributesInDefaultChartPreparation.ContainsKey(localObjectTypeName))
                    {
                        foreach (int id in excludedAttributesInDefaultChartPreparation[localObjectTypeName])
                        {
                            if (!excludedAttribIds.Contains(id) && attributes.ContainsKey(id) && !attributeInfoOverrides.ContainsKey(id)) excludedAttribIds.Add(id);
                        }
                    }

                    if (chartAggregationForAttribues.ContainsKey(localObjectTypeName))
                    {
                        foreach (int attribId in chartAggregationForAttribues[localObjectTypeName].Keys)
                        {
                            if (!chartAggAttribs.ContainsKey(attribId) && attributes.ContainsKey(attribId) && !attributeInfoOverrides.ContainsKey(attribId))
                                chartAggAttribs.Add(attribId, chartAggregationForAttribues[localObjectTypeName][attribId]);
                        }
                    }
                    // A parent's geo entry is taken only when the merged model's type maps its
                    // column, and only when no other entry already has the same geo name, compared
                    // without case. Example: two parents both marking "Country" keep only the
                    // first.
                    if (geoAttributeDetails.ContainsKey(localObjectTypeName))
                    {
                        foreach (var parentGeoAttrbs in geoAttributeDetails[localObjectTypeName])
                        {
                            if (!geoMap.ContainsKey(parentGeoAttrbs.Key) && attributes.ContainsKey(parentGeoAttrbs.Key) && !attributeInfoOverrides.ContainsKey(parentGeoAttrbs.Key))
                            {
                                // The column name comes from the parent's own map when present,
                                // since the merged copy may have been renamed.
                                String attrName = localAttributes != null && localAttributes.TryGetValue(parentGeoAttrbs.Key, out Attributes attr) ? attr.attributeName : attributes[parentGeoAttrbs.Key].attributeName;
                                if (persistentModelProps.Contains(attrName))
                                {
                                    bool isExistingValue = geoMap.Values.Any(v => v.Equals(parentGeoAttrbs.Value, StringComparison.OrdinalIgnoreCase));
                                    if (!isExistingValue) geoMap[parentGeoAttrbs.Key] = parentGeoAttrbs.Value;
                                }
                            }
                        }
                    }
                }

                // Chart aggregations are added only when the model has none yet, while geo entries
                // below replace any existing map.
                if (chartAggAttribs.Count > 0 && !chartAggregationForAttribues.ContainsKey(persistentModel)) chartAggregationForAttribues.Add(persistentModel, chartAggAttribs);
                if (excludedAttributesInDefaultChartPreparation.Count > 0 && !excludedAttributesInDefaultChartPreparation.ContainsKey(persistentModel)) excludedAttributesInDefaultChartPreparation.Add(persistentModel, excludedAttribIds);
                if (geoMap.Count > 0) geoAttributeDetails[persistentModel] = geoMap;

                // Re-register attributeInfo override-sourced caches (overrides survive cache rebuild)
                foreach (var attributeInfoOverride in attributeInfoOverrides)
                {
                    // Overrides are registered after the parent data, so their groups, selections
                    // and other entries are added on top.
                    RegisterAttributeInfoCaches(attributes[attributeInfoOverride.Key], persistentModel, attributeInfoOverride.Value);
                    Log.Info($"attributeInfo override applied for attribute {attributeInfoOverride.Key} of {persistentModel}");
                }
            }
            catch (Exception e)
            {
                Log.Error("error in UpdateOtherCachesForDynamicPersistentModel() ");
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Returns the live name list, or null when the model has none.
        /// </summary>
        public static List<String> GetMsGraphAttributesForObject(String objectType)
        {
            try
            {
                objectType = PersistentModelInfo.GetPersistentModelFullName(objectType);
                if (objectVsAttributeList.ContainsKey(objectType))
                {
                    return objectVsAttributeList[objectType];
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }
        /// <summary>
        /// Plain lookup by exact model and attribute name, without name conversion or merging; null
        /// when absent.
        /// </summary>
        public static Attributes Exists(string persistentModelName, string attributeName)
        {
            if (attributeInfoByName.ContainsKey(persistentModelName) && attributeInfoByName[persistentModelName].ContainsKey(attributeName))
            {
                return attributeInfoByName[persistentModelName][attributeName];
            }
            return null;
        }

        public static void AddAttributesForIntermediateView(String objectTypeName)
        {
            // Builds the maps of an intermediate model from its parent's by-name map: a default
            // attribute found by a fixed global reference, then every column a report of the view
            // groups by, aggregates or filters on. It adds the model with Add, so the model must
            // not have maps yet, and a column missing from the parent throws.
            IntermediateViewTracker intermediateView = IntermediateViewTrackerCache.GetIntermediatePersistentModelInfo(objectTypeName);
            Dictionary<string, Attributes> attributesByName = attributeInfoByName[intermediateView.parentPersistentModel];
            Type persistentType = ReportConfigCache.GetPersistentModelTypeForFullName(intermediateView.parentPersistentModel);
            String defaultAttr = GlobalAttributeReference.Get(persistentType, "o365.tenant:id")?.attributeName;
            attributeInfoById.Add(objectTypeName, new Dictionary<long, Attributes>());
            attributeInfoByName.Add(objectTypeName, new Dictionary<string, Attributes>());
            if (!defaultAttr.IsNullOrEmpty())
            {
                attributeInfoById[objectTypeName].Add(attributesByName[defaultAttr].attributeId, attributesByName[defaultAttr]);
                attributeInfoByName[objectTypeName].Add(defaultAttr, attributesByName[defaultAttr]);
            }
            foreach (int reportId in intermediateView.reports)
            {
                ReportConfig rc = ReportConfigCache.Get(reportId);
                foreach (String selectedAtb in rc.groupBy)
                {
                    // A group-by entry "X:Y" uses the column "X"; an entry without a colon is used
                    // whole.
                    defaultAttr = selectedAtb.Contains(":") ? selectedAtb.Split(':')[0] : selectedAtb;
                    if (!attributeInfoById[objectTypeName].ContainsKey(attributesByName[defaultAttr].attributeId))
                    {
                        attributeInfoById[objectTypeName].Add(attributesByName[defaultAttr].attributeId, attributesByName[defaultAttr]);
                        attributeInfoByName[objectTypeName].Add(defaultAttr, attributesByName[defaultAttr]);
                    }
                }
                foreach (var superSelectedAtb in rc.aggreagateColumns)
                {
                    // An aggregate value "A,B" uses the column "B"; a value without a comma uses
                    // the key as the column.
                    defaultAttr = superSelectedAtb.Value.Contains(",") ? superSelectedAtb.Value.Split(',')[1] : null;
                    if (defaultAttr == null) defaultAttr = superSelectedAtb.Key;
                    if (!attributeInfoById[objectTypeName].ContainsKey(attributesByName[defaultAttr].attributeId))
                    {
                        attributeInfoById[objectTypeName].Add(attributesByName[defaultAttr].attributeId, attributesByName[defaultAttr]);
                        attributeInfoByName[objectTypeName].Add(defaultAttr, attributesByName[defaultAttr]);
                    }
                }
                if (rc.easyFilterConfigIds != null && rc.easyFilterConfigIds.Count > 0)
                {
                    foreach(String easyFilterId in rc.easyFilterConfigIds)
                    {
                        defaultAttr = easyFilterId;
                        if (!attributeInfoById[objectTypeName].ContainsKey(attributesByName[defaultAttr].attributeId))
                        {
                            attributeInfoById[objectTypeName].Add(attributesByName[defaultAttr].attributeId, attributesByName[defaultAttr]);
                            attributeInfoByName[objectTypeName].Add(defaultAttr, attributesByName[defaultAttr]);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// With a model name the whole model's maps are dropped and the id is not used; without one
        /// only the flat entry for the id is removed.
        /// </summary>
        public static void RemoveAttributesFromCache(int attributeId, string persistentModel = null)
        {
            if (!String.IsNullOrEmpty(persistentModel))
            {
                if (attributeInfoById.ContainsKey(persistentModel)) attributeInfoById.Remove(persistentModel);
                if (attributeInfoByName.ContainsKey(persistentModel)) attributeInfoByName.Remove(persistentModel);
            }
            else
            {
                attributes.Remove(attributeId);
            }
        }

        public static void PrepareCacheForLazyLoadedClasses()
        {
            // Loads each deferred model; ExceptionUtil.Try keeps a failing load from stopping the
            // loop, and the model info is registered either way.
            foreach(var item in lazyLoadClassesList)
            {
                ExceptionUtil.Try(() => {
                    LoadAttributeFromDb(item.Key, item.Value.PersistentTypeAsType);
                });
                PersistentModelInfo.Add(item.Value, true);
            }
        }

        /// <summary>
        /// Writes the queued attribute rows and then the enum rows in bulk, clearing each buffer
        /// after its insert.
        /// </summary>
        public void Persist()
        {
            DBService.BulkInsert(toBePersisted, true);
            toBePersisted.Clear();
            DBService.BulkInsert(toBePersistedEnum, true);
            toBePersistedEnum.Clear();
        }

        /// <summary>
        /// An attribute is premium when the active license pack does not allow its column; a null
        /// attribute or report id 0 is never premium.
        /// </summary>
        public static bool IsPremiumAttribute(Attributes attributeObj, int reportId)
        {
            if(attributeObj == null || reportId == 0)
            {
                return false;
            }
            return !LicenseManagement.CheckIsItemAllowedByRuleInActivePack("column", attributeObj.persistentModel, attributeObj.attributeId);
        }

        /// <summary>
        /// Id 0 or report 0 is never premium; otherwise the attribute comes from the flat id map.
        /// </summary>
        public static bool IsPremiumAttribute(int attributeId, int reportId)
        {
            if(attributeId == 0 || reportId == 0)
            {
                return false;
            }
            else
            {
                Attributes attributeObj = GetAttributeObj(attributeId);
                return IsPremiumAttribute(attributeObj, reportId);
            }
        }

        /// <summary>
        /// Returns the live settings of a group, or null when none were registered.
        /// </summary>
        public static Dictionary<string, object> GetAttributeGroupSettings(GroupClassificationType groupType, string groupName)
        {
            try
            {
                if (attributeGroupSettings.ContainsKey(groupType) && attributeGroupSettings[groupType].ContainsKey(groupName))
                {
                    return attributeGroupSettings[groupType][groupName];
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }
        

        /// <summary>
        /// The order of the identifiers sets priority: the first identifier matched by any
        /// attribute decides. The match is exact and case-sensitive, while stored identifiers are
        /// lowercased at load.
        /// </summary>
        public static Attributes GetMatchingAttributeForEntityUsingGlobalIdentifier(List<string> globalIdentifiers, string persistentModel)
        {
            Dictionary<string, Attributes>.ValueCollection entityFields = AttributesCache.GetAttributesesByNameMap(persistentModel).Values;
            foreach (string globalIdentifier in globalIdentifiers)
            {
                foreach (Attributes entityField in entityFields)
                {
                    if (entityField.globalIdentifier != null && entityField.globalIdentifier.Contains(globalIdentifier))
                    {
                        return entityField;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the filter configuration type id and the last filter id in the report's list
        /// that has configured display names, or 0 when none has. Example: filters [4,7,9] with
        /// names for 4 and 7 return 7.
        /// </summary>
        public static List<int> GetValidViewIdAndTypeForDisplayName(ReportDetails reportDetails)
        {
            int reportId = (int)ProfiledAttributesConfigTypes.Filter;
            int profileId = 0;
            try
            {
                if (!reportDetails.filterIdList.IsNullOrEmpty() && reportDetails.filterIdList.FirstOrDefault() != null)
                {
                    // The filter ids are converted to integers through a JSON round trip and
                    // reversed, so the last listed filter is checked first.
                    List<int> filterIdList = reportDetails.filterIdList.ToJsonString().DeserializeFromJson<List<int>>();
                    if (!filterIdList.IsNullOrEmpty())
                    {
                        filterIdList.Reverse();
                        foreach (int filterId in filterIdList)
                        {
                            if (ReportsAttributesCache.reportsAttributesDisplayNames.ContainsKey(reportId) && ReportsAttributesCache.reportsAttributesDisplayNames[reportId].ContainsKey(filterId))
                            {
                                profileId = filterId;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return new List<int> { reportId, profileId };
        }


        /// <summary>
        /// Parsed form of an attribute info string, kept apart from any attribute so that it can be
        /// applied to the caches and to attribute fields separately, and also stored as an
        /// override.
        /// </summary>
        public class ParsedAttributeInfo
        {
            public int attributeDetailFlag;
            public string psEnumIdentifier;
            public string chartAggregation;
            public bool excludedInChart;
            public string geoProperty;
            /// <summary>
            /// Null when the string has no primary token, which keeps the attribute out of the key
            /// list.
            /// </summary>
            public short? primaryPosition;
            /// <summary>
            /// Holds "yes", "datetime" or null.
            /// </summary>
            public string nonReplicated;
            public Dictionary<GroupClassificationType, string> groupName = new();
            public Dictionary<GroupClassificationType, Dictionary<string, Dictionary<string, object>>> groupSettings = new();
            /// <summary>
            /// Each (group type, group name) pair becomes a group mapping entry.
            /// </summary>
            public List<(GroupClassificationType, string)> groupMappings = new();
            /// <summary>
            /// Each (group type, group name, selection type) triple becomes a selection entry.
            /// </summary>
            public List<(GroupClassificationType, string, string)> selections = new();
            public List<string> propAssocs = new();
        }
    }
}
