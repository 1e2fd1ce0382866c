/*
 * Builds database views and matching compiled persistent-model classes from spreadsheet rows, and
 * loads side tables of attribute overrides, column selections, model metadata and view parents.
 * Initialize or LoadViews feeds one sheet to the private constructor. Prepare folds that sheet's
 * rows into one config per view. The constructor then sorts the views by whether they depend on
 * other views in the same sheet and hands them to CreateExcelBasedViewDpmsInBatches. That method
 * writes each view's SQL through CreateView, compiles the generated classes into one assembly and
 * registers it. The static Inititalize should run before sheets are loaded, because the batch step
 * reads the static column-selection and metadata queues it fills.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Persistence;

using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.OnDemandAction;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.AutomatedDataCollection
{
    public  class DynamicPersistentModelConfigs : IOnDemandInitializer, IMicroserviceEnabledOnDemandInitializer
    {
        /// <summary>
        /// Assigned nowhere in this class.
        /// </summary>
        public string currentSheetName;
        /// <summary>
        /// Per-instance map from persistentModel to its aggregated config, holding only the sheet
        /// that this constructor call is processing.
        /// </summary>
        public Dictionary<string, ProcessedViewCreationConfig> currentModuleInputs;

        /// <summary>
        /// Three-level override map: persistentModel, then attributeId, then property name (for
        /// example "attributeName" or "attributeInfo"), then the raw text value from the
        /// AttributeAliasNameConfig sheet.
        /// </summary>
        public static Dictionary<string, Dictionary<long, Dictionary<string, string>>> propertyToChangeAndValue = new Dictionary<string, Dictionary<long, Dictionary<string, string>>>();
        /// <summary>
        /// Static map of the configs from every view sheet loaded so far, keyed by persistentModel.
        /// The batch step, RecreateViewDefinedInexcel and AvoidSourceSeperationOfAttributes look
        /// views up here.
        /// </summary>
        public static Dictionary<string, ProcessedViewCreationConfig> allExcelBasedDpmInputs = new Dictionary<string, ProcessedViewCreationConfig>();
        /// <summary>
        /// Maps a view's persistentModelName to the parent model names listed for it in the
        /// ViewsInCode sheet; one view can have several rows and so several parents.
        /// </summary>
        public static Dictionary<string, List<string>> viewsInCode_To_Parents = new Dictionary<string, List<string>>();
        /// <summary>
        /// Holds rows from the Meta sheet, keyed by the namespaced class name, until the batch that
        /// builds that model moves each one into PersistentModelInfo and removes it.
        /// </summary>
        public static Dictionary<string, PersistentModelInfo> persistentModelInfoQue = new Dictionary<string, PersistentModelInfo>();
        /// <summary>
        /// Rows whose attributeId is "*", kept per view model so they can be expanded into concrete
        /// attribute ids when the view is built, after the source model's attributes are known.
        /// </summary>
        public static Dictionary<string, List<SelectiveColumnViewConfig>> lazyLoadSelectiveColumnViewConfig = new Dictionary<string, List<SelectiveColumnViewConfig>>();
        /// <summary>
        /// Cache of parsed attributeInfo overrides keyed by "model|attributeId". Each value pairs
        /// the trimmed source text with its parse result, so a changed override text is parsed
        /// again instead of being read from the cache.
        /// </summary>
        public static ConcurrentDictionary<string, KeyValuePair<string, AttributesCache.ParsedAttributeInfo>> parsedAttributeInfoOverrides = new ConcurrentDictionary<string, KeyValuePair<string, AttributesCache.ParsedAttributeInfo>>();

        public DynamicPersistentModelConfigs()
        {
        }

        /// <summary>
        /// Rebuilds one view from its stored DynamicTableMetaDataInfo. It returns false when no
        /// metadata row matches the persistentModel. The where condition comes from
        /// allExcelBasedDpmInputs, so the model must have been loaded from a sheet, or the indexer
        /// throws.
        /// </summary>
        public static bool RecreateViewDefinedInexcel(string viewPersistentModel)
        {
            DynamicTableMetaDataInfo dtmd = DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(Restrictions.Eq("persistentModel", viewPersistentModel));
            if (dtmd == null) return false;
            ViewQueryGenerator viewQueryGenerator = new ViewQueryGenerator(dtmd.viewInfo, allExcelBasedDpmInputs[viewPersistentModel].whereCondition);

            return CreateView(viewQueryGenerator.ConstructSQLQuery(), dtmd.viewInfo.tableName, dtmd.viewInfo.persistentModelName);
        }

        /// <summary>
        /// One spreadsheet row, describing a single join between a view's primary model and one
        /// secondary model. A view with several secondaries takes several rows that share
        /// persistentModel. constraints uses the form "a:b,c:d", and joinType is cast to
        /// SqlJoinsEnum.
        /// </summary>
        public class ViewCreationConfig
        {
            public string persistentModel { get; set; }
            public string primaryPersistentModel { get; set; }
            public string secondaryPersistentModel { get; set; }
            public string constraints { get; set; }
            public int joinType { get; set; }
            public bool isColumnMergeIntellegenceNeeded { get; set; }
            public string whereCondition { get; set; }
            public string viewNamePrefix { get; set; }
        }

        /// <summary>
        /// The aggregate of all rows for one view: join type per secondary model, the
        /// DynamicTableInputInfo holding the primary parent and per-secondary constraints, plus the
        /// settings taken from the first row seen.
        /// </summary>
        public class ProcessedViewCreationConfig
        {
            public string persistentModel;

            public DynamicTableInputInfo DynamicTableInputInfo;
            public Dictionary<string, SqlJoinsEnum> joinTypes;
            public bool isColumnMergeIntellegenceNeeded { get; set; }
            public string whereCondition { get; set; }
            public string viewNamePrefix { get; set; }
        }
        /// <summary>
        /// A row of the AttributeAliasNameConfig sheet; PrepareAliasNameCache stores value under
        /// persistentModel, attributeId and propertyName.
        /// </summary>
        public class AttributeAliasNameConfig
        {
            public string persistentModel { get; set; }
            public long attributeId { get; set; }
            public string propertyName { get; set; }
            public string value { get; set; }
        }
        /// <summary>
        /// A row of the SelectiveColumnViewConfig sheet. attributeId is text so that it can hold
        /// either a number or "*", which means every attribute of sourcePersistentModel.
        /// </summary>
        public class SelectiveColumnViewConfig
        {
            public string persistentModelName { get; set; }
            public string sourcePersistentModel { get; set; }
            public string attributeId { get; set; }
        }
        /// <summary>
        /// A row of the ViewsInCode sheet naming one parent for a view.
        /// </summary>
        public class ViewIncode
        {
            public string persistentModelName { get; set; }
            public string parentPersistentModelName { get; set; }
        }
        public void StaticInitializer()
        {
        }

        /// <summary>
        /// context.data must be a string array with the file path at index 0 and the sheet name at
        /// index 1; any other type makes the cast throw.
        /// </summary>
        public void Initialize(OnDemandInitializerContextProfile context)
        {
            string[] input = (string[])context.data;
            LoadViews(input[0], input[1]);
        }
        /// <summary>
        /// All the work happens in the private constructor; the instance it creates is not kept.
        /// </summary>
        public void LoadViews(string filePath, string sheetName)
        {
            DynamicPersistentModelConfigs dynamicPersistentModelConfigs = new DynamicPersistentModelConfigs(filePath, sheetName);
        }
        private DynamicPersistentModelConfigs(string filePath, string sheetName)
        {
            
            // Each call starts an empty per-sheet map, so views from earlier sheets are reached
            // only through the static allExcelBasedDpmInputs.
            currentModuleInputs = new Dictionary<string, ProcessedViewCreationConfig>();
            // Prepare runs once per row and merges rows that share a persistentModel into one
            // ProcessedViewCreationConfig.
            ExcelLoader.LoadExcelSheet1<ViewCreationConfig>(filePath, sheetName, Prepare);
            Log.Info("all input gathered from dynamicPersistentModelConfigs.xls");
            // Publishes this sheet's configs to the shared static map before any view is built,
            // because the batch step reads viewNamePrefix from there.
            allExcelBasedDpmInputs.Add(currentModuleInputs);
            List<DynamicTableInputInfo> nextLevelPrepareQue = new List<DynamicTableInputInfo>();
            List<DynamicTableInputInfo> currentLevelPrepareQue = new List<DynamicTableInputInfo>();
            // Sorts views by dependency. A view whose primary parent or any constraint key is
            // another view in this same sheet goes to currentLevelPrepareQue. Every other view
            // goes to nextLevelPrepareQue. For example, if sheet S defines A over tables only and
            // B over A, then A is in nextLevelPrepareQue and B is in currentLevelPrepareQue.
            foreach(var viewConfigKeyvalue in currentModuleInputs)
            {
                if (currentModuleInputs.ContainsKey(viewConfigKeyvalue.Value.DynamicTableInputInfo.primaryParent) || (currentModuleInputs.Keys.Intersect(viewConfigKeyvalue.Value.DynamicTableInputInfo.constraints.Keys)).Any())
                {
                    currentLevelPrepareQue.Add(viewConfigKeyvalue.Value.DynamicTableInputInfo);
                }
                else
                {
                    nextLevelPrepareQue.Add(viewConfigKeyvalue.Value.DynamicTableInputInfo);
                }
            }
            // The views with no same-sheet dependency are built first, together, into one assembly
            // named after the sheet, so their database views and classes exist before the
            // dependent views below refer to them.
            CreateExcelBasedViewDpmsInBatches(nextLevelPrepareQue, "dynamicclassesfromexcel_" + sheetName + "_Lvl1");

            // Dependent views are built one per assembly, in dictionary enumeration order. A view
            // that depends on another dependent view therefore needs that view to come earlier in
            // this order.
            foreach(var viewConfig in currentLevelPrepareQue)
            {
                CreateExcelBasedViewDpmsInBatches(new List<DynamicTableInputInfo> { viewConfig }, "dynamicclassesfromexcel" + viewConfig.persistentModel);

            }          
        }
        /// <summary>
        /// Loads the four side sheets from one workbook into static caches. It needs to run before
        /// LoadViews, since column selections, lazy "*" entries and Meta rows are read while views
        /// are built.
        /// </summary>
        public static void Inititalize(string filePath)
        {
            ExcelLoader.LoadExcelSheet1<AttributeAliasNameConfig>(filePath, "AttributeAliasNameConfig", PrepareAliasNameCache);
            ExcelLoader.LoadExcelSheet1<SelectiveColumnViewConfig>(filePath, "SelectiveColumnViewConfig", PrepareSelectiveColumnViewConfig);
            ExcelLoader.LoadExcelSheet1<PersistentModelInfo>(filePath, "Meta", persistentModelInfo =>
            {
                // The key gets the dynamic-classes namespace prefix so that it matches the
                // persistentModel strings the batch step looks up. A repeated name makes
                // Dictionary.Add throw.
                persistentModelInfoQue.Add(Constants.DynamicClassesNamespace + "." + persistentModelInfo.name, persistentModelInfo);
                return true;
            });
            ExcelLoader.LoadExcelSheet1<ViewIncode>(filePath, "ViewsInCode", config =>
            {
                // Collects every parent row for a view into a list, rather than keeping only the
                // last one.
                if (!viewsInCode_To_Parents.ContainsKey(config.persistentModelName))
                {
                    viewsInCode_To_Parents[config.persistentModelName] = new List<string>();
                }
                viewsInCode_To_Parents[config.persistentModelName].Add(config.parentPersistentModelName);
                return true;
            });
        }

        /// <summary>
        /// Builds every view in viewConfigs, gathers the generated class source, and compiles it
        /// all once as assemblyName. A failure on one view is logged and marks that model as not
        /// ready, and the loop continues with the rest. Metadata is saved only after the assembly
        /// compiles and loads.
        /// </summary>
        private void CreateExcelBasedViewDpmsInBatches(List<DynamicTableInputInfo> viewConfigs, string assemblyName)
        {
            // Kept false for every view in this method; the same value goes into DynamicTableInfo,
            // the relation cache and the saved metadata.
            bool showSourceSeparation = false;
            // Starts the combined source with the using header once; each view below appends its
            // class without a header.
            string sourceCode = Constants.GetUsingHeaderString();
            var dynamicTableMetaDataList = new List<DynamicTableMetaDataInfo>();
            foreach (var viewConfig in viewConfigs)
            {
                try
                {
                    //Lazy Loads the fields for *.
                    if(AttributesCache.columnSelection.ContainsKey(viewConfig.persistentModel) && lazyLoadSelectiveColumnViewConfig.ContainsKey(viewConfig.persistentModel))
                    {
                        // Expands each "*" row deferred by PrepareSelectiveColumnViewConfig into
                        // every attribute id that AttributesCache now holds for the source model.
                        // Each id is cast from long to int to fit the selection list.
                        foreach(SelectiveColumnViewConfig selectiveColumnViewConfig in lazyLoadSelectiveColumnViewConfig[viewConfig.persistentModel])
                        {
                            string sourcePersistentModel = selectiveColumnViewConfig.sourcePersistentModel;
                            foreach(long id in AttributesCache.GetAttributesesByIdMap(sourcePersistentModel).Keys)
                            {
                                int id1 = (int)id;
                                AttributesCache.columnSelection[viewConfig.persistentModel][sourcePersistentModel].Add(id1);
                            }

                        }
                    }


                    // When the view has no column selection at all, columnAttributes is null, and
                    // the flag tells DynamicTableInfo to take columns without a selection list.
                    bool noColumnSelectionInThisQuery = !AttributesCache.columnSelection.ContainsKey(viewConfig.persistentModel);
                    Dictionary<string, List<int>> columnAttributes = noColumnSelectionInThisQuery ? null : AttributesCache.columnSelection[viewConfig.persistentModel];
                    bool filterColumns = false;

                    // filterColumns is set only for these four fixed model names; every other view
                    // passes false.
                    if (viewConfig.persistentModel.Equals("DynamicallyCreatedClasses.SharepointFileOperationSpodAnalyticsView") || viewConfig.persistentModel.Equals("DynamicallyCreatedClasses.SharepointSharingOperationSpodAnalyticsView") ||
                        viewConfig.persistentModel.Equals("DynamicallyCreatedClasses.MailSecurityGroupsView") || viewConfig.persistentModel.Equals("DynamicallyCreatedClasses.DistributionListsView"))
                    {
                        filterColumns = true;
                    }

                    DynamicTableInfo dynamicTableInfo = new DynamicTableInfo(viewConfig.primaryParent, viewConfig.constraints, viewConfig.persistentModel,
                        filterColumns, currentModuleInputs[viewConfig.persistentModel].isColumnMergeIntellegenceNeeded,
                        noColumnSelectionInThisQuery, columnAttributes, showSourceSeparation, currentModuleInputs[viewConfig.persistentModel].joinTypes, SqlJoinsEnum.leftOuterJoin, currentModuleInputs[viewConfig.persistentModel].whereCondition);
                    LocalUtil.dynamicPersistentModelsFromExcels.Add(dynamicTableInfo.viewInfo.persistentModelName);
                    PersistentModelRelationCache.AddShowSourceSeparationForPersistentModel(dynamicTableInfo.viewInfo.persistentModelName, dynamicTableInfo.viewInfo.showSourceSeparation);

                    // The database object name is the sheet's prefix followed by the class part of
                    // the model name converted from camel case to underscore case.
                    dynamicTableInfo.viewInfo.tableName = allExcelBasedDpmInputs[viewConfig.persistentModel].viewNamePrefix + StringUtil.CamelCaseToUnderscroreCase(PersistentModelInfo.GetClassNameFromPersistentModelFullName(dynamicTableInfo.viewInfo.persistentModelName));

                    // A view whose definition has not changed is skipped entirely: no relations,
                    // no SQL, no source. It stays out of this batch's compiled assembly and saved
                    // metadata, but it still reaches the cache step after the loop.
                    if(!dynamicTableInfo.viewInfo.hasDpmChanged())
                    {
                        continue;
                    }

                    // Relations are replaced before the SQL runs, so the relation cache matches
                    // the new definition even if view creation then fails.
                    AddPersistentModelRelation(dynamicTableInfo);
                    DynamicTableMetaDataInfo dynamicTableMetaDataInfo = new DynamicTableMetaDataInfo(dynamicTableInfo.viewInfo, new Dictionary<string, List<string>> { { "ExcelBasedView", new List<string> { "Some dependents" } } }, DynamicPersistentModelCategory.ExcelBasedView);
                    dynamicTableMetaDataInfo.inputInfo = viewConfig;
                    dynamicTableMetaDataInfo.showSourceSeparation = showSourceSeparation;
                    ViewQueryGenerator viewQueryGenerator = new ViewQueryGenerator(dynamicTableInfo.viewInfo, currentModuleInputs[viewConfig.persistentModel].whereCondition);

                    // If the SQL view cannot be created, the model is marked not ready and its
                    // class is left out of the assembly, so no class is compiled without a
                    // database view behind it.
                    if (!CreateView(viewQueryGenerator.ConstructSQLQuery(), dynamicTableInfo.viewInfo.tableName, dynamicTableInfo.viewInfo.persistentModelName))
                    {
                        DynamicTableMetaDataInfo.AddDpmReadyToUseCache(viewConfig.persistentModel, false);
                        continue;
                    }
                    PersistentModelSourceGenerator sourceGen = new PersistentModelSourceGenerator(dynamicTableInfo.viewInfo);

                    sourceCode += sourceGen.GenerateCurrentSourceCodeWithoutHeader();
                    dynamicTableMetaDataList.Add(dynamicTableMetaDataInfo);



                }
                catch (Exception e)
                {
                    Log.Exception(e, "error while creating excel based View DPM " + viewConfig.persistentModel);
                    DynamicTableMetaDataInfo.AddDpmReadyToUseCache(viewConfig.persistentModel, false);
                }
            }

            // Compiles only when at least one view succeeded. The assembly is added to the loaded
            // plugins and the NHibernate mappings are updated before the metadata rows are
            // bulk-saved. If compiling returns null, none of them are saved.
            if (dynamicTableMetaDataList.Count != 0)
            {
                CompilerHelper compiler = new CompilerHelper();
                var generatedAssembly = compiler.CompileAll(sourceCode, assemblyName);
                if (generatedAssembly != null)
                {
                    PluginManager.LoadedAssemblies.Add(generatedAssembly);
                    PersistentManager.NHibernatePersistentManager.Update(generatedAssembly);
                    DBService.BulkSaveOrUpdate(dynamicTableMetaDataList);

                }
            }
            // Runs for every requested view, including skipped and failed ones.
            var persistentModelList = viewConfigs.Select(x => x.persistentModel).ToList();

            //add view persistentmodels to cache
            persistentModelList.ForEach(persistetModel =>
            {
                // Moves a queued Meta row into PersistentModelInfo only on its first build. Its
                // type is resolved through ReportConfigCache, and the row is removed so it is not
                // added twice.
                if (persistentModelInfoQue.ContainsKey(persistetModel))
                {
                    PersistentModelInfo persistentModelInfo = persistentModelInfoQue[persistetModel];
                    persistentModelInfo.PersistentTypeAsType = ReportConfigCache.GetPersistentModelType(persistetModel);
                    persistentModelInfo.name = persistetModel;
                    PersistentModelInfo.Add(persistentModelInfo);
                    persistentModelInfoQue.Remove(persistetModel);
                }

            });

            LocalUtil.AddToPersistentModelTypes(persistentModelList);
        }


        /// <summary>
        /// True only when an override row for this attribute sets the "attributeName" property;
        /// other overridden properties do not count.
        /// </summary>
        public static bool isAliasNameConfigAvailable(string persistentModel, long attributeId)
        {
            if (propertyToChangeAndValue.ContainsKey(persistentModel) && propertyToChangeAndValue[persistentModel].ContainsKey(attributeId))
            {
                return propertyToChangeAndValue[persistentModel][attributeId].ContainsKey("attributeName");
            }
            else
                return false;
        }

        /// <summary>
        /// Looks up an "attributeInfo" override and parses it, using parsedAttributeInfoOverrides
        /// to avoid parsing the same text twice. It returns false, with parsedAttributeInfo null,
        /// when there is no override or the text fails to parse.
        /// </summary>
        public static bool TryGetAttributeInfoOverride(string persistentModel, long attributeId, out AttributesCache.ParsedAttributeInfo parsedAttributeInfo)
        {
            parsedAttributeInfo = null;

            // Exits false when any step of the lookup fails: no map, no entry for the model, no
            // entry for the attribute, or no "attributeInfo" property.
            if (!(propertyToChangeAndValue != null
                && propertyToChangeAndValue.TryGetValue(persistentModel, out var propertiesByAttribute)
                && propertiesByAttribute.TryGetValue(attributeId, out var propertyValues))
                || !propertyValues.TryGetValue("attributeInfo", out var attributeInfoOverride))
                return false;

            string attributeInfoText = attributeInfoOverride?.Trim() ?? string.Empty;
            // For example, model "M" with attribute 12 gives the cache key "M|12".
            string cacheKey = persistentModel + "|" + attributeId;

            // A cache hit counts only when the stored text equals the current trimmed text, so an
            // edited override is parsed again.
            if (parsedAttributeInfoOverrides.TryGetValue(cacheKey, out var cachedInfo)
                && cachedInfo.Key == attributeInfoText)
            {
                parsedAttributeInfo = cachedInfo.Value;
                return true;
            }

            try
            {
                parsedAttributeInfo = AttributesCache.ParseAttributeInfo(
                    attributeInfoText,
                    $"{attributeId} of {persistentModel}");
            }
            catch (Exception e)
            {
                // The parse error is logged and false is returned without caching anything, so a
                // bad text is parsed and logged again on each call.
                Log.Exception(e, $"Invalid attributeInfo override '{attributeInfoText}' for attribute {attributeId} of {persistentModel}. The parent's attributeInfo is used.");
                return false;
            }

            parsedAttributeInfoOverrides[cacheKey] = new KeyValuePair<string, AttributesCache.ParsedAttributeInfo>(attributeInfoText, parsedAttributeInfo);
            return true;
        }

        public static bool IsPropertyToChangeValueConfigAvailable(String persistentModel, long attributeId)
        {
            return propertyToChangeAndValue.ContainsKey(persistentModel) && propertyToChangeAndValue[persistentModel].ContainsKey(attributeId);
        }
        /// <summary>
        /// Replaces any table or view named viewName with the view that query defines, and returns
        /// true on success. Any exception is logged without its details and returns false.
        /// </summary>
        public static bool CreateView(string query, string viewName, string viewPeristentModelName)
        {
            try
            {
                Log.Info(viewName + ":: exists " + DBService.CheckTableExists(viewName));
                // A table of that name is dropped first. Only when there is no table is an
                // existing view dropped.
                if (DBService.CheckTableExists(viewName))
                    DBService.DropTable(viewName);
                else
                    if (DBService.CheckViewExists(viewName))
                    DBService.DropView(viewName);
                // If an object of that name still exists after the drop, creation goes through
                // RebuildViewsOnTable with the view's own class type when it can be resolved. The
                // callback repeats the drop and then runs the query.
                if(DBService.CheckTableExists(viewName) || DBService.CheckViewExists(viewName))
                {
                    List<Type> perModelType = new List<Type>();
                    Type viewAsPerModelType = ReportConfigCache.GetPersistentModelTypeForFullName(viewPeristentModelName);
                    if(viewAsPerModelType != null)
                    {
                        perModelType.Add(viewAsPerModelType);
                    }
                    DBService.RebuildViewsOnTable(perModelType, () =>
                    {
                        if (DBService.CheckTableExists(viewName))
                        {
                            DBService.DropTable(viewName);
                        }
                        else
                        {
                            if (DBService.CheckViewExists(viewName))
                            {
                                DBService.DropView(viewName);
                            }
                        }
                        if (Constants.LogSourceCreatedByADC)
                        {
                            Log.Info("current view query " + query);
                        }

                        DBService.GetSession().CreateSQLQuery(query).ExecuteUpdate();
                    });
                }
                else
                {
                    if (Constants.LogSourceCreatedByADC)
                    {
                        Log.Info("current view query " + query);
                    }

                    // The usual path: the name is free, so the create query runs on the current
                    // session.
                    DBService.GetSession().CreateSQLQuery(query).ExecuteUpdate();
                }
                return true;
            }
            catch (Exception)
            {
                Log.Info("Creating View '" + viewName + "'...");
                Log.Error("error while executing view creation query for " + viewName);
                return false;
            }
        }


        /// <summary>
        /// Row callback for the view sheet. The first row for a persistentModel creates its config
        /// from that row's primary model, where condition, prefix and merge flag; later rows for
        /// the same view add only a join type and constraints. It returns false after logging any
        /// exception, and in that case the row's constraints are not added.
        /// </summary>
        private bool Prepare(ViewCreationConfig row)
        {
            try
            {
                if (!currentModuleInputs.ContainsKey(row.persistentModel))
                {
                    var viewCreationConfig = new ProcessedViewCreationConfig();
                    viewCreationConfig.persistentModel = row.persistentModel;
                    viewCreationConfig.joinTypes = new Dictionary<string, SqlJoinsEnum>();
                    viewCreationConfig.DynamicTableInputInfo = new DynamicTableInputInfo { persistentModel = row.persistentModel, primaryParent = row.primaryPersistentModel };
                    viewCreationConfig.whereCondition = row.whereCondition;
                    viewCreationConfig.viewNamePrefix = row.viewNamePrefix;
                    viewCreationConfig.isColumnMergeIntellegenceNeeded = row.isColumnMergeIntellegenceNeeded;
                    currentModuleInputs.Add(row.persistentModel, viewCreationConfig);
                }

                // A repeated secondary model overwrites its join type here, but the constraints
                // Add below then throws, so that row is logged and rejected.
                currentModuleInputs[row.persistentModel].joinTypes[row.secondaryPersistentModel] = (SqlJoinsEnum)row.joinType;
                Dictionary<string, string> constriants = new Dictionary<string, string>();
                // Parses "k1:v1,k2:v2" into {k1: v1, k2: v2}. A part without a colon makes
                // keyValue[1] throw, and a repeated key keeps the last value.
                foreach (var constraint in row.constraints.Split(',')) {

                    var keyValue = constraint.Split(':');

                    constriants[keyValue[0]] = keyValue[1];

                }
                currentModuleInputs[row.persistentModel].DynamicTableInputInfo.constraints.Add(row.secondaryPersistentModel, constriants);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }

        }
        /// <summary>
        /// Fills the three-level propertyToChangeAndValue map and creates missing levels as needed.
        /// A later row with the same model, attribute and property replaces the earlier value. It
        /// always returns true.
        /// </summary>
        private static bool PrepareAliasNameCache(AttributeAliasNameConfig aliasNameConfig)
        {
            if(propertyToChangeAndValue == null)
            {
                propertyToChangeAndValue = new Dictionary<string, Dictionary<long, Dictionary<string, string>>>();
            }    
            if(!propertyToChangeAndValue.ContainsKey(aliasNameConfig.persistentModel))
            {
                propertyToChangeAndValue[aliasNameConfig.persistentModel] = new Dictionary<long, Dictionary<string, string>>();
            }
            if (!propertyToChangeAndValue[aliasNameConfig.persistentModel].ContainsKey(aliasNameConfig.attributeId))
            {
                propertyToChangeAndValue[aliasNameConfig.persistentModel][aliasNameConfig.attributeId] = new Dictionary<string, string>();
            }
            propertyToChangeAndValue[aliasNameConfig.persistentModel][aliasNameConfig.attributeId][aliasNameConfig.propertyName] = aliasNameConfig.value;
            return true;
        }
        /// <summary>
        /// Replaces the whole column selection of the model rather than merging with it.
        /// </summary>
        public static void PopulateSelectiveColumnViewConfig(string persistentModel, Dictionary<string, List<int>> selectiveColumnViewConfig)
        {
            AttributesCache.columnSelection[persistentModel] = selectiveColumnViewConfig;
        }
        /// <summary>
        /// Adds one selection row to AttributesCache.columnSelection, creating the model and source
        /// entries if they are missing. A "*" row is only queued in
        /// lazyLoadSelectiveColumnViewConfig, because the source attributes may not be loaded yet.
        /// Any other value is parsed with int.TryParse, and text that does not parse adds 0.
        /// </summary>
        public static bool PrepareSelectiveColumnViewConfig(SelectiveColumnViewConfig selectiveColumnViewConfig)
        {
            if (!AttributesCache.columnSelection.ContainsKey(selectiveColumnViewConfig.persistentModelName))
            {
                AttributesCache.columnSelection[selectiveColumnViewConfig.persistentModelName] = new Dictionary<string, List<int>>();
            }
            string sourcePersistentModel = selectiveColumnViewConfig.sourcePersistentModel;
            if (!AttributesCache.columnSelection[selectiveColumnViewConfig.persistentModelName].ContainsKey(sourcePersistentModel))
            {
                AttributesCache.columnSelection[selectiveColumnViewConfig.persistentModelName][sourcePersistentModel] = new List<int>();
            }
            string attributeIdStr = selectiveColumnViewConfig.attributeId;
            if (attributeIdStr == "*")
            {
                if (lazyLoadSelectiveColumnViewConfig.ContainsKey(selectiveColumnViewConfig.persistentModelName))
                {
                    lazyLoadSelectiveColumnViewConfig[selectiveColumnViewConfig.persistentModelName].Add(selectiveColumnViewConfig);
                }
                else
                {
                    lazyLoadSelectiveColumnViewConfig[selectiveColumnViewConfig.persistentModelName] = new List<SelectiveColumnViewConfig> { selectiveColumnViewConfig };
                }
            }
            else
            {
                int attributeId = 0;
                int.TryParse(attributeIdStr, out attributeId);              
                AttributesCache.columnSelection[selectiveColumnViewConfig.persistentModelName][sourcePersistentModel].Add(attributeId);              
            }
            return true;
        }
        /// <summary>
        /// Works like PrepareSelectiveColumnViewConfig, except that "*" is expanded at once into
        /// the source model's current attribute ids. It therefore needs AttributesCache to hold
        /// that model's attributes at call time.
        /// </summary>
        public static bool PopularepareSelectiveColumnViewConfig(SelectiveColumnViewConfig selectiveColumnViewConfig)
        {
            if (!AttributesCache.columnSelection.ContainsKey(selectiveColumnViewConfig.persistentModelName))
            {
                AttributesCache.columnSelection[selectiveColumnViewConfig.persistentModelName] = new Dictionary<string, List<int>>();
            }
            string sourcePersistentModel = selectiveColumnViewConfig.sourcePersistentModel;
            if (!AttributesCache.columnSelection[selectiveColumnViewConfig.persistentModelName].ContainsKey(sourcePersistentModel))
            {
                AttributesCache.columnSelection[selectiveColumnViewConfig.persistentModelName][sourcePersistentModel] = new List<int>();
            }
            string attributeIdStr = selectiveColumnViewConfig.attributeId;
            if (selectiveColumnViewConfig.attributeId == "*")
            {
                foreach (long attributeId in AttributesCache.GetAttributesesByIdMap(sourcePersistentModel).Keys)
                {
                    int id = (int)attributeId;
                    AttributesCache.columnSelection[selectiveColumnViewConfig.persistentModelName][sourcePersistentModel].Add(id);
                }
            }
            else
            {
                int attributeId = 0;
                int.TryParse(attributeIdStr, out attributeId);
                AttributesCache.columnSelection[selectiveColumnViewConfig.persistentModelName][sourcePersistentModel].Add(attributeId);

            }
                return true;
        }
        /// <summary>
        /// True for any view loaded from a view sheet, whatever its settings.
        /// </summary>
        public static bool AvoidSourceSeperationOfAttributes(String persistentModel)
        {
            return allExcelBasedDpmInputs.ContainsKey(persistentModel);
      
           
        }

        /// <summary>
        /// Replaces the view's cached relations: existing entries for the model are removed, then
        /// the primary table's model and each secondary table's model are inserted, in that order.
        /// </summary>
        public static void AddPersistentModelRelation(DynamicTableInfo dynamicTableInfo)
        {
            string persistentModel = dynamicTableInfo.viewInfo.persistentModelName;
            PersistentModelRelationCache.Remove(new Dictionary<string, int> { { persistentModel, -1 } });
            List<string> persistentModels = new List<string>();
            persistentModels.Add(dynamicTableInfo.primaryTableInfo.persistentModelName);
            foreach(var tableInfo in dynamicTableInfo.secondaryTableInfos)
                persistentModels.Add(tableInfo.persistentModelName);
            PersistentModelRelationCache.InsertAll(persistentModel, persistentModels, true);
        }
    }
}
