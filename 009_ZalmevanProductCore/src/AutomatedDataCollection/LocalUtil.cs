/*
 * Static helpers for persistent models that are generated at run time from
 * DynamicTableMetaDataInfo rows. The code maps model properties to database column names through
 * NHibernate metadata, registers a fixed list of CLR types as jsonb types with Npgsql, compiles
 * generated model source into an assembly, and hands that assembly to the plugin manager and
 * NHibernate. It then fills shared caches for each dynamic model: global attribute references,
 * readiness flags and workflow report settings. It also predicts which properties join two
 * persistent models through the global references they share, and tracks file write times in
 * CacheManager. Start-up order matters: StartUpInit registers the JSON types, DynamicAssemblyInit
 * or a bulk compile makes the types exist, and AddToPersistentModelTypes can only fill the caches
 * after that, because it resolves each model's Type by name.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.AutomatedDataCollection.DataCollection;
using Zalmevan.ProductCore.DataBase.Pgsql.Backup;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Entity.Sync;
using Zalmevan.ProductCore.Essentials.Approval.Config;
using Zalmevan.ProductCore.Essentials.Approval.Logs;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Constants;
using Zalmevan.ProductCore.Essentials.Dashboard;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Followups;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyNotifications;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.QueryBuilder;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Messenger;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Persister.Entity;
using NHibernate.SqlTypes;
using NHibernate.Tool.hbm2ddl;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Zalmevan.ProductCore.AutomatedDataCollection
{
    public class LocalUtil
    {
        /// <summary>
        /// Cached result of GetJsonTypesInDPMFormat. It stays null until the first call, which
        /// builds it once from GetTypeArray; later calls return the same set.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> _jsonTypesInDPMFormat = null;

        /// <summary>
        /// Finds the global reference key of a property. A zero attributeId is resolved from
        /// AttributesCache; the model's global reference map is then scanned for the first key
        /// whose id matches. Returns null when the model has no map or no key points to that id. If
        /// several keys share one id, the key returned depends on dictionary enumeration order.
        /// </summary>
        public static string GetGlobalRefrenceName(string persistentModel, string propertyName, long attributeId = 0)
        {
            // Zero means the caller gave no id. For example, GetGlobalRefrenceName(model, "prop")
            // looks the id up, while passing 57 skips the cache lookup and searches for 57
            // directly.
            attributeId = attributeId != 0 ? attributeId : AttributesCache.GetAttributeInfo(persistentModel, propertyName).attributeId;

            // TryGetValue leaves this null for a model that has no global references, which the
            // next check turns into a null result.
            Dictionary<string, int> fieldRefrences = null;
            GlobalAttributeReference.persistentModelToGlobalId.TryGetValue(persistentModel, out fieldRefrences);

            if (fieldRefrences == null)
                return null;

            foreach (KeyValuePair<string, int> item in fieldRefrences)
            {
                if (item.Value == attributeId)
                    return item.Key;
            }
            return null;
        }

        /// <summary>
        /// Same reverse lookup as GetGlobalRefrenceName, but the attribute id comes from the given
        /// Attributes object, so AttributesCache is not consulted. Returns null when the model has
        /// no references or none match.
        /// </summary>
        public static string GetFirstGlobalReference(Attributes attributes, string persistentModel)
        {
            Dictionary<string, int> fieldRefrences;
            GlobalAttributeReference.persistentModelToGlobalId.TryGetValue(persistentModel, out fieldRefrences);

            if (fieldRefrences == null)
                return null;

            foreach (KeyValuePair<string, int> item in fieldRefrences)
            {
                if (item.Value == attributes.attributeId)
                    return item.Key;
            }

            return null;
        }

        /// <summary>
        /// Resolves the database column for a property in three steps. A single id property returns
        /// the persister's first key column. A mapped property returns its first mapped column.
        /// Anything else falls back to StringUtil's underscore conversion of the property name. The
        /// model type is resolved with raiseException, so an unknown model name throws instead of
        /// falling through.
        /// </summary>
        public static string GetColumnName(string persistentModelName, string propertyName)
        {
            Type persistentModel = ReportConfigCache.GetPersistentModelTypeForFullName(persistentModelName, raiseException: true);
            String[] idProperties = PersistentManager.NHibernatePersistentManager.GetIdProperties(persistentModel);
            // Only a single-property id takes this shortcut. A property that is part of a
            // composite id goes on to the metadata lookup below.
            if (idProperties.Length == 1 && idProperties[0] == propertyName)
            {
                return GetIdColumns(persistentModel)[0];
            }
            var sf = PersistentManager.NHibernatePersistentManager.GetSessionFactory();
            // A missing session factory, or metadata that is not an AbstractEntityPersister,
            // leaves meta null and forces the name-based fallback.
            var meta = persistentModel != null && sf != null ? sf.GetClassMetadata(persistentModel) as AbstractEntityPersister : null;
            if (meta != null && Array.IndexOf(meta.PropertyNames, propertyName) >= 0)
            {
                var cols = meta.GetPropertyColumnNames(propertyName);
                if (cols != null && cols.Length > 0)
                {
                    // A property mapped to several columns, such as a component, still yields one
                    // name. The first column is used and the mismatch is logged as a warning.
                    if (cols.Length != 1)
                        Log.Warn($"{persistentModelName}.{propertyName} is mapped to {cols.Length} columns; using '{cols[0]}'");
                    return cols[0];
                }
                else
                {
                    // The property is known to the persister but reports no columns, so the name
                    // conversion is used as if it were a plain property.
                    return StringUtil.CamelCaseToUnderscroreCase(propertyName);
                }
            }
            return StringUtil.CamelCaseToUnderscroreCase(propertyName);
        }

        /// <summary>
        /// Like GetColumnName, but it never reads the persister's property columns. The result is
        /// the key column for a single id, a lower-cased name for id properties of joined-subclass
        /// models registered in the view-name cache, and the underscore conversion otherwise.
        /// </summary>
        public static string GetActualColumnName(string persistentModelName, string propertyName)
        {
            Type persistentModel = ReportConfigCache.GetPersistentModelTypeForFullName(persistentModelName, raiseException: true);
            String[] idProperties = PersistentManager.NHibernatePersistentManager.GetIdProperties(persistentModel);
            if (idProperties.Length == 1 && idProperties[0] == propertyName)
            {
                return GetIdColumns(persistentModel)[0];
            }
            else if (idProperties.Contains(propertyName) && CacheManager.Get<Dictionary<string, string>>("JoinedSubClassPersistentNameToViewName").ContainsKey(persistentModelName))
            {
                /***
                 * when there is key attribute in mapping, which corresponds to primary key in the database
                 * ex:<key column="combination" />
                 * in such cases use the below code to get column name 
                 */
                return propertyName.ToLower();
            }
            else
            {
                // Any other property, including id parts of models not found in the view map, is
                // assumed to follow the underscore naming.
                return StringUtil.CamelCaseToUnderscroreCase(propertyName); // in case of <property>
            }
        }

        /// <summary>
        /// Builds, on first use, the set of type strings that TableInfo.GetPropertyType produces
        /// for each JSON type, with notNullable set. Types that map to the same string collapse
        /// into one entry. The set is cached in _jsonTypesInDPMFormat, so changes to GetTypeArray
        /// after the first call are not reflected.
        /// </summary>
        public static HashSet<string> GetJsonTypesInDPMFormat()
        {
            if (_jsonTypesInDPMFormat == null)
            {
                HashSet<string> _hashSet = new HashSet<string>();
                foreach (Type type in GetTypeArray())
                {
                    _hashSet.Add(TableInfo.GetPropertyType(null, type, notNullable: true));
                }
                _jsonTypesInDPMFormat = _hashSet;
            }
            return _jsonTypesInDPMFormat;
        }

        /// <summary>
        /// Returns a new list of the CLR types stored as JSON on each call. StartUpInit passes the
        /// same list to Npgsql as jsonb CLR types, and GetJsonTypesInDPMFormat uses it for its set,
        /// so a type added here affects both. List order has no effect on either use.
        /// </summary>
        public static List<System.Type> GetTypeArray()
        {
            List<System.Type> typeArr = new List<Type>();
            typeArr.Add(typeof(Dictionary<string, List<object>>));
            typeArr.Add(typeof(List<PrimaryKeyCombinationTableConfig>));
            typeArr.Add(typeof(Dictionary<string, List<string>>));
            typeArr.Add(typeof(List<string>));
            typeArr.Add(typeof(List<int>));
            typeArr.Add(typeof(List<int?>));
            typeArr.Add(typeof(List<Guid>));
            typeArr.Add(typeof(Dictionary<int, string>));
            typeArr.Add(typeof(Dictionary<string, int>));
            typeArr.Add(typeof(Dictionary<string, long>));
            typeArr.Add(typeof(Dictionary<string, string>));
            typeArr.Add(typeof(Dictionary<string, object>));
            typeArr.Add(typeof(ViewInfo));
            typeArr.Add(typeof(HashSet<string>));
            typeArr.Add(typeof(HashSet<int>));
            typeArr.Add(typeof(object));
            typeArr.Add(typeof(HashSet<System.Guid>));
            typeArr.Add(typeof(List<ApprovalStageConfig>));
            typeArr.Add(typeof(List<ApproverInfo>));
            typeArr.Add(typeof(Dictionary<Guid, Dictionary<Guid, Zalmevan.ProductCore.Essentials.Approval.Logs.ApprovalLog>>));
            typeArr.Add(typeof(ApprovalStageConfig));
            typeArr.Add(typeof(ApproverInfo));
            typeArr.Add(typeof(ApprovalConfig));
            typeArr.Add(typeof(Zalmevan.ProductCore.Essentials.Delegation.DelegationContext));
            typeArr.Add(typeof(TaskInfo));
            typeArr.Add(typeof(DynamicTableInputInfo));
            typeArr.Add(typeof(JArray));
            typeArr.Add(typeof(ReportDetails));
            typeArr.Add(typeof(Dictionary<int, Dictionary<int, List<Zalmevan.ProductCore.Essentials.PropertyNotifications.NotificationTrigger>>>));
            typeArr.Add(typeof(List<FollowupInfo>));
            typeArr.Add(typeof(List<Zalmevan.ProductCore.Essentials.PropertyUpdateRules.PURecordingTypes>));
            typeArr.Add(typeof(QueryRule));
            typeArr.Add(typeof(List<QueryRule>));
            typeArr.Add(typeof(List<PuRuleTransposerConfig>));
            typeArr.Add(typeof(List<UpdatePropertyConfig>));
            typeArr.Add(typeof(DurationConfig));
            typeArr.Add(typeof(List<DurationConfig>));
            typeArr.Add(typeof(SharingLinkInfo));
            typeArr.Add(typeof(Dictionary<string, Dictionary<string, object>>));
            typeArr.Add(typeof(MailTemplateSettings));
            typeArr.Add(typeof(Dictionary<int, MailTemplateSettings>));
            typeArr.Add(typeof(Dictionary<int, int>));
            typeArr.Add(typeof(Dictionary<long, int>));
            typeArr.Add(typeof(List<DateTime>));
            typeArr.Add(typeof(Dictionary<int, List<string>>));
            typeArr.Add(typeof(HashSet<TeamsRecipientsInfo>));
            typeArr.Add(typeof(List<WidgetModel>));
            typeArr.Add(typeof(Dictionary<string, SyncErrorDetail>));
            typeArr.Add(typeof(HashSet<NotifyType>));
            typeArr.Add(typeof(Dictionary<NotifyType, object>));
            typeArr.Add(typeof(List<FilterInfo>));
            typeArr.Add(typeof(FilterInfo));
            typeArr.Add(typeof(List<Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportRule>));
            typeArr.Add(typeof(List<Dictionary<string, object>>));
            typeArr.Add(typeof(Dictionary<NotifyType, List<object>>));
            typeArr.Add(typeof(Dictionary<Zalmevan.Configurations.Enums.SubModulesEnum, HashSet<int>>));
            typeArr.Add(typeof(Zalmevan.ProductCore.Essentials.Constants.DataTransformationType));
            typeArr.Add(typeof(SqlType));
            typeArr.Add(typeof(List<NotificationType>));
            typeArr.Add(typeof(Dictionary<GroupClassificationType, string>));
            typeArr.Add(typeof(HashSet<ObjectIdInfo>));
            typeArr.Add(typeof(EncryptionInfo));
            typeArr.Add(typeof(Dictionary<int, List<int>>));
            typeArr.Add(typeof(Dictionary<string, Dictionary<int, string>>));
            typeArr.Add(typeof(Dictionary<string, Dictionary<int, Dictionary<int, string>>>));
            typeArr.Add(typeof(List<PeriodType>));
            typeArr.Add(typeof(Dictionary<string, ProjectionType>));
            typeArr.Add(typeof(List<FeatureDetail>));
            typeArr.Add(typeof(Dictionary<string, PurchaseUnits>));
            typeArr.Add(typeof(LicensePurchaseSelection));
            typeArr.Add(typeof(Dictionary<int, Dictionary<int, Boolean>>));
            typeArr.Add(typeof(Dictionary<long, List<int>>));
            typeArr.Add(typeof(Dictionary<String, DateTime>));
            typeArr.Add(typeof(String[]));
            typeArr.Add(typeof(Dictionary<Guid, int>));
            typeArr.Add(typeof(Dictionary<string, Dictionary<string, long?>>));
            return typeArr;
        }

        /// <summary>
        /// Enables the Json.NET plugin on Npgsql's global type mapper for every type in
        /// GetTypeArray, so values of these types are written to and read from jsonb through
        /// Json.NET. Connections created before this call do not get the mapping, so it belongs
        /// early in start-up.
        /// </summary>
        public static void StartUpInit()
        {
            Log.Info("Custom JSON Type init");
            NpgsqlConnection.GlobalTypeMapper.UseJsonNet(jsonbClrTypes: GetTypeArray().ToArray());
        }


        /// <summary>
        /// Loads the compiled dynamic-model assembly at start-up. A pending temporary DLL first
        /// replaces the current one. The assembly is loaded, added to
        /// PluginManager.LoadedAssemblies, NHibernate is reinitialised with all loaded assemblies
        /// and the schema updated, and then every entity type found through its mapping classes is
        /// registered in ReportConfigCache. The elapsed time is logged at the end.
        /// </summary>
        public static void DynamicAssemblyInit()
        {
            Stopwatch timer = new Stopwatch();
            timer.Start();
            // The temporary DLL is the newer build. The old file is deleted first because
            // File.Move without an overwrite flag throws when the destination exists.
            if (File.Exists(Constants.TmpDllFilePAth))
            {
                Log.Info("DynamicClassesTmpVersion.dll exsists. Hence deleting DynamicClasses.dll and rename " +
                    "DynamicClassesTmpVersion.dll => DynamicClasses.dll");
                if (File.Exists(Constants.DllFilePath))
                    File.Delete(Constants.DllFilePath);
                File.Move(Constants.TmpDllFilePAth, Constants.DllFilePath);
            }
            Assembly dynamicAssembly = null;
            // With no DLL on disk, nothing is loaded and only the timing is logged.
            if (File.Exists(Constants.DllFilePath))
            {
                dynamicAssembly = Assembly.LoadFile(Constants.DllFilePath);
                if (dynamicAssembly != null)
                {
                    PluginManager.LoadedAssemblies.Add(dynamicAssembly);
                    // Initialize must run before UpdateSchema so that the schema update sees the
                    // mappings from the newly added assembly.
                    PersistentManager.NHibernatePersistentManager.Initialize(PluginManager.LoadedAssemblies);
                    PersistentManager.NHibernatePersistentManager.UpdateSchema();
                    foreach (var type in dynamicAssembly.GetTypes())
                    {
                        // Interfaces have no base type, so skipping them keeps the BaseType.Name
                        // check below from dereferencing null.
                        if (type.IsInterface)
                        {
                            continue;
                        }
                        // Mapping classes derive from ClassMapping<T> or JoinedSubclassMapping<T>;
                        // the reflected name carries the "`1" arity suffix. The mapped entity T is
                        // registered under its short Name.
                        if ((type.BaseType.Name == "ClassMapping`1" || type.BaseType.Name == "JoinedSubclassMapping`1") && type.BaseType.IsGenericType)
                            ReportConfigCache.AddPersitentModelType(type.BaseType.GenericTypeArguments[0].Name, type.BaseType.GenericTypeArguments[0]);
                    }
                }
            }

            timer.Stop();
            Log.Info("dynamic asseemblyinit time taken:: " + PrintTimeSpan(timer.Elapsed));
        }

        /// <summary>
        /// Builds one source text for many models: the using header once, then each model's
        /// generated source without its header. The text is compiled under assemblyName, and the
        /// result is added to the loaded assemblies and NHibernate. In dev mode, intermediate and
        /// merged views are left out. If no source was generated, the method returns before
        /// compiling and before rebuilding the session factory.
        /// </summary>
        public static void CombinedDPMPreparation(IEnumerable<DynamicTableMetaDataInfo> toBeCreatedDpms, string assemblyName)
        {
            Assembly dynamicAssembly = null;
            StringBuilder allDynamicSourcesBuilder = new StringBuilder();
            // Counts the models whose source was appended; zero means there is nothing to compile.
            int dilligent = 0;
            allDynamicSourcesBuilder.Append(Constants.GetUsingHeaderString());

            foreach (DynamicTableMetaDataInfo toBeCreatedDpm in toBeCreatedDpms)
            {
                if (AppConfig.IsDevMode && SkipDpm(toBeCreatedDpm))
                {
                    continue;
                }
                ViewInfo viewInfo = toBeCreatedDpm.viewInfo;
                PersistentModelSourceGenerator sourceGenerator = new PersistentModelSourceGenerator(viewInfo);
                allDynamicSourcesBuilder.Append(sourceGenerator.GenerateCurrentSourceCodeWithoutHeader());
                dilligent += 1;
            }

            if (dilligent == 0)
            {
                return;
            }

            // CompileAll may return null, in which case nothing is registered, but the session
            // factory is still reinitialised below.
            CompilerHelper compilerHelper = new CompilerHelper();
            dynamicAssembly = compilerHelper.CompileAll(allDynamicSourcesBuilder.ToString(), assemblyName);

            if (dynamicAssembly != null)
            {
                PluginManager.LoadedAssemblies.Add(dynamicAssembly);
                PersistentManager.NHibernatePersistentManager.Update(dynamicAssembly);
            }

            // Runs after Update so the new session factory includes mappings from the assembly
            // just added.
            PersistentManager.NHibernatePersistentManager.InitializeSessionFactory();
        }

        /// <summary>
        /// Fills the per-model caches for all stored dynamic models without loading or compiling
        /// any DLL. It relies on the model types already being resolvable by name.
        /// </summary>
        public static void DynamicAssemblyInitWithoutDLLApproach()
        {
            AddToPersistentModelTypes();
        }

        /// <summary>
        /// True only for the IntermediateView and MergedView categories. The callers shown use it
        /// only in dev mode, to leave these views out of loading.
        /// </summary>
        public static bool SkipDpm(DynamicTableMetaDataInfo dynamicTableMetaDataInfo)
        {
            if (dynamicTableMetaDataInfo.dynamicPersistentModelCategory.Equals(DynamicPersistentModelCategory.IntermediateView) ||
                    dynamicTableMetaDataInfo.dynamicPersistentModelCategory.Equals(DynamicPersistentModelCategory.MergedView))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True for the WorkflowBased and WorkflowOutputParamsBased categories; every other
        /// category returns false.
        /// </summary>
        public static bool IsWorkflow(DynamicTableMetaDataInfo dynamicTableMetaDataInfo)
        {
            if (dynamicTableMetaDataInfo.dynamicPersistentModelCategory.EqualsAnyOf(DynamicPersistentModelCategory.WorkflowBased, DynamicPersistentModelCategory.WorkflowOutputParamsBased))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Formats a TimeSpan as hours:minutes:seconds.hundredths. For example, 1 min 2.345 s gives
        /// "00:01:02.34" because 345 ms / 10 is 34 in integer division. Days are not shown, so 25
        /// hours prints as "01".
        /// </summary>
        public static String PrintTimeSpan(TimeSpan elapsed)
        {
            string elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                            elapsed.Hours, elapsed.Minutes, elapsed.Seconds,
                            elapsed.Milliseconds / 10);
            return elapsedTime;
        }

        /// <summary>
        /// Returns the key column names from the NHibernate persister of the type. The explicit
        /// cast throws InvalidCastException if the metadata is not an AbstractEntityPersister.
        /// </summary>
        public static string[] GetIdColumns(Type type)
        {
            var meta = PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(type);
            AbstractEntityPersister meta2 = (AbstractEntityPersister)meta;
            return meta2.KeyColumnNames;
        }

        /// <summary>
        /// Converts the rows to their persistentModel names and delegates to the other overload.
        /// That overload reloads the rows from the database, so the viewInfo of the objects passed
        /// in is not used.
        /// </summary>
        public static void DynamicAssemblyForBulkCreation(IEnumerable<DynamicTableMetaDataInfo> toBeCreatedDpms, string assemblyName)
        {
            DynamicAssemblyForBulkCreation(toBeCreatedDpms.ToList().Select(x => x.persistentModel).ToList(), assemblyName);
        }

        #region Dynamic code creation
        /// <summary>
        /// Compiles generated source for the named models, or for every DynamicTableMetaDataInfo
        /// row when the list is null. Rows are fetched with page size 1000. Unlike
        /// CombinedDPMPreparation, no dev-mode skip is applied. On a successful compile, the
        /// assembly is registered with PluginManager and NHibernate, and the caches for the same
        /// models are filled through AddToPersistentModelTypes.
        /// </summary>
        public static void DynamicAssemblyForBulkCreation(List<string>? persistentModels = null, string assemblyName = "")
        {
            Assembly dynamicAssembly;

            Stopwatch timer2 = new Stopwatch();
            timer2.Start();
            StringBuilder allDynamicSourcesBuilder = new StringBuilder();
            int dilligent = 0;
            allDynamicSourcesBuilder.Append(Constants.GetUsingHeaderString());
            // A null criterion means no filter, so every stored model is compiled.
            AbstractCriterion criterion = persistentModels != null ? Restrictions.In(nameof(DynamicTableMetaDataInfo.persistentModel), persistentModels) : null;
            var toBeCreatedDpms = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(criterion: criterion, pageSize: 1000).ToList();
            foreach (DynamicTableMetaDataInfo toBeCreatedDpm in toBeCreatedDpms)
            {
                ViewInfo viewInfo = toBeCreatedDpm.viewInfo;

                PersistentModelSourceGenerator sourceGenerator = new PersistentModelSourceGenerator(viewInfo);
                allDynamicSourcesBuilder.Append(sourceGenerator.GenerateCurrentSourceCodeWithoutHeader());
                dilligent += 1;
            }
            // No matching rows leads to an early return, so the timing log below is not written
            // either.
            if (dilligent == 0)
            {
                return;
            }

            // Compiling and registering run while holding the lock object LockUtil returns for
            // this key, so other code locking the same key does not interleave with it.
            lock (LockUtil.GetLockObject("columnMergingCorePartLockKey"))
            {
                CompilerHelper compilerHelper = new CompilerHelper();

                // An empty or null assemblyName falls back to the assembly name "dynamicclasses".
                dynamicAssembly = assemblyName.IsNullOrEmpty() ?
                    compilerHelper.CompileAll(allDynamicSourcesBuilder.ToString(), "dynamicclasses") :
                    compilerHelper.CompileAll(allDynamicSourcesBuilder.ToString(), assemblyName);

                if (dynamicAssembly != null)
                {
                    PluginManager.LoadedAssemblies.Add(dynamicAssembly);
                    PersistentManager.NHibernatePersistentManager.Update(dynamicAssembly);

                    timer2.Stop();

                    // Runs inside the lock and only after NHibernate knows the new types, because
                    // the cache fill resolves each model's Type by name.
                    AddToPersistentModelTypes(persistentModels);
                }
            }

            timer2.Stop();
            Log.Info("dynamic assembly bulk creation time taken2:: " + PrintTimeSpan(timer2.Elapsed));
        }

        /// <summary>
        /// GetProxyTableName: for dynamic models the view name registered in
        /// JoinedSubClassPersistentNameToViewName is returned, otherwise the mapped table name.
        /// </summary>
        public static string GetProxyTableName(Type type)
        {
            // The lookup uses the type's FullName. A missing cache entry or a name not in the map
            // falls through to NHibernate's mapped table name.
            var dyncmiPersistentModelNameToView = CacheManager.Get<Dictionary<string, string>>("JoinedSubClassPersistentNameToViewName");
            if (dyncmiPersistentModelNameToView != null && dyncmiPersistentModelNameToView.ContainsKey(type.FullName))
            {
                return dyncmiPersistentModelNameToView[type.FullName];
            }
            return PersistentManager.NHibernatePersistentManager.GetTableName(type);
        }

        /// <summary>
        /// Copies global attribute references from a dynamic model's parents onto the model itself.
        /// For each parent, every reference whose attribute id also appears in this model's
        /// attribute map is added for the model's type. The first parent that supplies a key wins,
        /// because globalIds records the keys already added. For example, if the parent maps "a:id"
        /// to 12 and attribute 12 exists here, "a:id" to 12 is added. A parent that is not yet
        /// ready marks this model as not ready.
        /// </summary>
        public static void AddGlobalAttributeReferenceForDynamicPersistentModels(string persistentModel)
        {
            List<string> globalIds = new List<string>();

            // The type stays null when the model is not in persistentModelTypes. The readiness
            // call below then receives a null name through type?.FullName.
            Type type = null;
            if (ReportConfigCache.persistentModelTypes.ContainsKey(persistentModel))
                type = ReportConfigCache.persistentModelTypes[persistentModel];
            Dictionary<long, Attributes> attributes = AttributesCache.GetAttributesesByIdMap(persistentModel);
            List<string> parentPersistentModels = PersistentModelRelationCache.GetParentPersistentModels(persistentModel);

            foreach (var parentPersistentModel in parentPersistentModels)
            {
                if (!DynamicTableMetaDataInfo.CheckReadinessofDPM(parentPersistentModel))
                    DynamicTableMetaDataInfo.AddDpmReadyToUseCache(persistentModel, false);
                // A parent with no global references contributes nothing, but its readiness has
                // already been checked above.
                if (!GlobalAttributeReference.persistentModelToGlobalId.ContainsKey(parentPersistentModel))
                {
                    continue;
                }
                foreach (var item in GlobalAttributeReference.persistentModelToGlobalId[parentPersistentModel])
                {
                    if (!globalIds.Contains(item.Key) && attributes.ContainsKey(item.Value))
                    {
                        globalIds.Add(item.Key);
                        bool readyToUse = GlobalAttributeReference.Add(type, item.Key, item.Value, false);
                        DynamicTableMetaDataInfo.AddDpmReadyToUseCache(type?.FullName, readyToUse);
                    }
                }
            }
        }

        /// <summary>
        /// Fills the caches for dynamic models, either all of them or the named ones, ordered by
        /// category so that rows of one category are handled before the next. Each row records its
        /// show-source-separation flag, resolves its Type, does category-specific cache work, and
        /// is marked ready. Any exception marks just that model not ready and the loop continues.
        /// Workflow report caches are prepared in a second pass, after every model has been
        /// handled.
        /// </summary>
        public static void AddToPersistentModelTypes(List<string>? persistentModels = null)
        {
            AbstractCriterion criterion = persistentModels != null ? Restrictions.In(nameof(DynamicTableMetaDataInfo.persistentModel), persistentModels) : null;
            List<Order> order = new List<Order>() { Order.Asc(nameof(DynamicTableMetaDataInfo.dynamicPersistentModelCategory)) };
            var toBeCreatedDpms = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(criterion, order, 1000).ToList();
            var worflowIdsUsedInDPMs = new HashSet<int>();

            foreach (DynamicTableMetaDataInfo toBeCreatedDpm in toBeCreatedDpms)
            {
                // The dev-mode skip applies only when loading everything. A caller that names
                // models gets them all, including intermediate and merged views.
                if (persistentModels == null && AppConfig.IsDevMode && SkipDpm(toBeCreatedDpm))
                {
                    continue;
                }
                string persistentModel = toBeCreatedDpm.persistentModel;
                var viewInfo = toBeCreatedDpm.viewInfo;
                var showSourceSeparation = toBeCreatedDpm.showSourceSeparation;
                PersistentModelRelationCache.AddShowSourceSeparationForPersistentModel(persistentModel, toBeCreatedDpm.showSourceSeparation);
                try
                {
                    String primaryParentPersistentModel = String.Empty;
                    // raiseException makes an unknown model name throw here, so the catch below
                    // marks the model not ready.
                    var type = ReportConfigCache.GetPersistentModelTypeForFullName(persistentModel, raiseException: true);

                    // Column-based and Excel-based views take their global references from their
                    // parents. The primary parent is then used to update the remaining attribute
                    // caches.
                    if (toBeCreatedDpm.dynamicPersistentModelCategory == DynamicPersistentModelCategory.ColumnsBased
                        || toBeCreatedDpm.dynamicPersistentModelCategory == DynamicPersistentModelCategory.ExcelBasedView)
                    {
                        AddGlobalAttributeReferenceForDynamicPersistentModels(persistentModel);
                        primaryParentPersistentModel = PersistentModelRelationCache.GetPrimaryParent(persistentModel);
                        AttributesCache.UpdateOtherCachesForDynamicPersistentModel(persistentModel, primaryParentPersistentModel);
                    }
                    else if (toBeCreatedDpm.dynamicPersistentModelCategory == DynamicPersistentModelCategory.IntermediateView)
                    {
                        // For an intermediate view, the parent comes from the
                        // IntermediateViewTracker row with the same persistentModel. The view's
                        // global references are derived from that parent's references by
                        // IntermediateViewGenerator.
                        primaryParentPersistentModel = DBService.FetchDatabaseFirstItem<IntermediateViewTracker>(Restrictions.Eq(nameof(DynamicTableMetaDataInfo.persistentModel), persistentModel)).parentPersistentModel;
                        var parentModelgGlobalReferences = GlobalAttributeReference.GetAll(primaryParentPersistentModel);
                        var globalReferenceForIntermediateView = IntermediateViewGenerator.GetGlobalReferenceForIntermediateView(primaryParentPersistentModel, parentModelgGlobalReferences, persistentModel);
                        foreach (var globalRefrence in globalReferenceForIntermediateView)
                        {
                            bool readyToUse = GlobalAttributeReference.Add(type, globalRefrence.Key, globalRefrence.Value, false);
                            DynamicTableMetaDataInfo.AddDpmReadyToUseCache(type?.FullName, readyToUse);
                        }
                        AttributesCache.UpdateOtherCachesForDynamicPersistentModel(persistentModel, primaryParentPersistentModel);
                    }
                    else if (toBeCreatedDpm.dynamicPersistentModelCategory == DynamicPersistentModelCategory.WorkflowBased)
                    {
                        var attributes = AttributesCache.LoadAttributeFromDb(persistentModel, type);
                        // The workflow id is the first entry under "workflow" in usageInfo. A
                        // value that int.Parse cannot read throws FormatException, which the catch
                        // below turns into a not-ready model.
                        var wfId = int.Parse(toBeCreatedDpm.usageInfo["workflow"][0]);
                        // Ids are collected in a set, so a workflow used by several models is
                        // prepared only once in the second pass.
                        worflowIdsUsedInDPMs.Add(wfId);
                    }
                    else if (toBeCreatedDpm.dynamicPersistentModelCategory == DynamicPersistentModelCategory.WorkflowOutputParamsBased)
                    {
                        // Output-parameter workflow models only need their attributes loaded; they
                        // add no workflow id.
                        var attributes = AttributesCache.LoadAttributeFromDb(persistentModel, type);
                    }
                    // Reached only when no step above threw.
                    DynamicTableMetaDataInfo.AddDpmReadyToUseCache(persistentModel, readyToUse: true);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "dpm cache init failed for " + persistentModel);
                    DynamicTableMetaDataInfo.AddDpmReadyToUseCache(persistentModel, readyToUse: false);
                }
            }

            /*
             * Doing this as a seperate step since,
             * this caches utilizes dpms caches
            */
            ExceptionUtil.Try(() =>
            {
                // Each workflow gets its own try, so one failing profile is logged and the rest
                // are still prepared. Report configuration is set up only for profiles whose
                // inputReportId is non-zero.
                foreach (var wfId in worflowIdsUsedInDPMs)
                {
                    try
                    {
                        var workflowProfile = WorkflowProfile.Get(wfId);
                        DataCollectionManager dataCollectionManager = new DataCollectionManager(workflowProfile);
                        if (workflowProfile.inputReportId != 0)
                        {
                            dataCollectionManager.ReportConfigPreparing();
                            dataCollectionManager.populateShowOrderForUnwantedColumns();
                        }
                    }
                    catch (Exception wfEx)
                    {
                        Log.Exception(wfEx, $"error while initing cache for workflow with profileId {wfId}");
                    }
                }
            });
        }

        /// <summary>
        /// True only when the property's declared type is exactly string. Type.GetProperty returns
        /// null for an unknown property name, so that case throws NullReferenceException.
        /// </summary>
        public static bool IsString(string persistentModelName, string propertyName)
        {
            var persistentModel = ReportConfigCache.GetPersistentModelTypeForFullName(persistentModelName, raiseException: true);
            return persistentModel.GetProperty(propertyName).PropertyType == typeof(string);
        }

        /// <summary>
        /// Logs the schema-update statements NHibernate would generate for the given configuration,
        /// without running them. The dialect comes from the configuration properties, and the live
        /// schema is read through a connection from DBService. The statement count is logged first,
        /// then each statement as a JSON string.
        /// </summary>
        public static void PrintUpdateSchemaGeneratedQueries(NHibernate.Cfg.Configuration cfg)
        {
            var sm = cfg.Properties;
            var dialect = NHibernate.Dialect.Dialect.GetDialect(sm);
            var _session = DBService.GetSession();
            var meta = new NHibernate.Tool.hbm2ddl.DatabaseMetadata(_session.Connection, dialect);
            var updateScript2 = cfg.GenerateSchemaUpdateScript(dialect, meta);
            Log.Info("imp queries logging by PrintUpdateSchemaGeneratedQueries");
            Log.Info("count:" + updateScript2.Length);
            Log.Info("update queries : ");
            foreach (string h in updateScript2)
                Log.Info(h.ToJsonString(false));
        }

        /// <summary>
        /// Lists the parents whose columns a dynamic model fully merges. A model that was not
        /// created dynamically gets an empty set. With no column selection recorded, every parent
        /// counts. With a selection, only parents named as sourcePersistentModel in the model's
        /// lazy-load selective column view configs count. For example, parents A and B with only A
        /// in the configs give {A}.
        /// </summary>
        public static HashSet<string> GetFullyMergedParentPersistentModels(string primaryPersistentModel)
        {
            HashSet<string> parentPersistentModels = new HashSet<string>();
            if (!PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(primaryPersistentModel))
                return parentPersistentModels;
            var allParents = PersistentModelRelationCache.GetParentPersistentModels(primaryPersistentModel);
            Dictionary<string, List<int>> selectedParentcolumIds;
            bool specificColumnMerge = AttributesCache.columnSelection.TryGetValue(primaryPersistentModel, out selectedParentcolumIds);
            foreach (var parent in allParents)
            {
                if (!specificColumnMerge)
                {
                    parentPersistentModels.Add(parent);
                }
                else
                {
                    // The config lookup does not depend on the parent, so it returns the same list
                    // on every iteration.
                    bool lazyLoad = DynamicPersistentModelConfigs.lazyLoadSelectiveColumnViewConfig.TryGetValue(primaryPersistentModel, out var selectiveColumnViewConfigList);
                    bool filterConfigExistForThisParent = lazyLoad && selectiveColumnViewConfigList.Any(config => config.sourcePersistentModel == parent);
                    if (filterConfigExistForThisParent)
                    {
                        parentPersistentModels.Add(parent);
                    }
                }
            }
            return parentPersistentModels;
        }

        /*
         * This method is maintained to support DataLoad.jsp, so in usage persistent model is set as PersistentModelName.
        */
        public static Dictionary<string, string> PredictIntelligentComparissionConstraint(string primaryPersistentModel, string secondaryPersistentModel, string? currentContextPersistentModel = null, bool isPatch = false)
        {
            var allowedParentsForComparasionConstraint = new List<string>();
            if (!currentContextPersistentModel.IsNullOrEmpty() && PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(currentContextPersistentModel))
            {
                /*
                 * Now consider case where user is in a refelection report and then
                 * say he try to do some comparasion constraint, so in such scenario
                 * it should be allowed to use one of the current parent as comparasion constraint
                */
                allowedParentsForComparasionConstraint = PersistentModelRelationCache.GetParentPersistentModels(currentContextPersistentModel);
            }
            Dictionary<string, string> results = new Dictionary<string, string>();
            // Rule 1: get common super type id prop name will be primaryAggKey
            Dictionary<string, int> inputAttGrfMap = GlobalAttributeReference.GetAll(primaryPersistentModel);
            Dictionary<string, int> outpAttGrfMap = GlobalAttributeReference.GetAll(secondaryPersistentModel);
            // Shared keys are global reference names present in both models' maps. For example, if
            // both models contain "a:id", that key is shared even though the attribute ids differ
            // per model.
            IEnumerable<string> common = inputAttGrfMap.Keys.Intersect(outpAttGrfMap.Keys);
            if(common.Count() == 0)
                return new Dictionary<string, string>();
            var initPattrIds = new List<int>();
            Dictionary<string, Attributes> attNameWiseAtts = AttributesCache.GetAttributesesByNameMap(secondaryPersistentModel);
            // Prefers the Type recorded in PersistentModelInfo and falls back to
            // ReportConfigCache. The fallback throws for an unknown name.
            Type type = PersistentModelInfo.Items.ContainsKey(secondaryPersistentModel) && PersistentModelInfo.Items[secondaryPersistentModel].PersistentTypeAsType != null
                ? PersistentModelInfo.Items[secondaryPersistentModel].PersistentTypeAsType
                : ReportConfigCache.GetPersistentModelTypeForFullName(secondaryPersistentModel, raiseException: true);
            Type primaryType = PersistentModelInfo.Items.ContainsKey(primaryPersistentModel) && PersistentModelInfo.Items[primaryPersistentModel].PersistentTypeAsType != null
                ? PersistentModelInfo.Items[primaryPersistentModel].PersistentTypeAsType
                : ReportConfigCache.GetPersistentModelTypeForFullName(primaryPersistentModel, raiseException: true);
            
            if (type == null || primaryType == null)
            {
                Log.Error("Persistent model " + secondaryPersistentModel + " type is null or " + primaryPersistentModel +  " type is null");
                return new Dictionary<string, string>();
            }
            // Monitoring, costing and sync-queue entities, and listed model names, are never
            // joined this way.
            if(!IsValidForColumnMerge(primaryType, type))
            {
                return new Dictionary<string, string>();
            }
            // Only id properties are matched. partitionId is skipped, and an id property without a
            // matching attribute in the secondary model ends the whole prediction with an empty
            // result.
            string[] idProperties = PersistentManager.NHibernatePersistentManager.GetIdProperties(type);

            if (idProperties != null)
            {
                foreach (string idProp in idProperties)
                {
                    if (idProp != "partitionId")
                    {
                        if (attNameWiseAtts.ContainsKey(idProp))
                            initPattrIds.Add(attNameWiseAtts[idProp].attributeId);
                        else
                        {
                            return new Dictionary<string, string>();
                        }
                    }
                }
            }
            // Groups the shared keys by the secondary attribute id they point to. For example,
            // keys "a:id" and "a:guid" both pointing to 40 give 40 -> ["a:id","a:guid"]. Only the
            // first key of each list is used later.
            var attrIdMap = new Dictionary<int, List<string>>();
            foreach (string prop in common)
            {
                if (attrIdMap.ContainsKey(outpAttGrfMap[prop]))
                    attrIdMap[outpAttGrfMap[prop]].Add(prop);
                else
                {
                    var temp = new List<string>();
                    temp.Add(prop);
                    attrIdMap.Add(outpAttGrfMap[prop], temp);
                }
            }
            var cmpr = true;
            var addedProps = new HashSet<string>();
            foreach (var key in initPattrIds)
            {
                if (attrIdMap.ContainsKey(key))
                {
                    // A direct match maps the primary attribute behind the shared key to the
                    // secondary attribute behind the same key.
                    var prop = attrIdMap[key][0];
                    try
                    {
                        // Any exception from the name lookups, or from Add on a primary name
                        // already in results, makes the whole prediction empty.
                        results.Add(AttributesCache.GetAttributeseName(inputAttGrfMap[prop], primaryPersistentModel), AttributesCache.GetAttributeseName(outpAttGrfMap[prop], secondaryPersistentModel));
                        cmpr = true;
                    }
                    catch (Exception)
                    {
                        return new Dictionary<string, string>();
                    }

                }
                else
                {
                    //special case
                    if (!secondaryPersistentModel.IsNullOrEmpty() && secondaryPersistentModel.Trim().Equals("Zalmevan.Office365.Exchange.PersistentObjects.MailboxMessageConfiguration".Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        return new Dictionary<string, string>();
                    }
                    cmpr = false;
                    var attr = AttributesCache.GetAttributeByAttributeId(key);
                    var mostAppropraiateKey = new KeyValuePair<int, int>(0, 0);
                    var weightMap = new Dictionary<int, int>();
                    var keysNumAlias = new List<int>();
                    // Fallback path. The id attribute's first global identifier selects an alias
                    // family, and the secondary attribute ids behind any of those aliases become
                    // candidates. Only candidates that are also shared keys get weighted: integers
                    // 1, Guid 2, string 3, anything else 4.
                    var pptyNames = GetPossibleGlobalReferences(attr);
                    keysNumAlias = GetAllAttributeIdsContainsThePossibleGlobalReferences(pptyNames, outpAttGrfMap);
                    foreach (var key2 in keysNumAlias)
                    {
                        if (attrIdMap.ContainsKey(key2))
                        {
                            // For example, with candidate 40 typed Guid and candidate 41 typed
                            // string, the weights are 40:2 and 41:3, so 40 is chosen below.
                            Type t = type.GetProperty(AttributesCache.GetAttributeseName(key2, secondaryPersistentModel)).PropertyType;
                            if (IsInteger(t))
                            {
                                weightMap.Add(key2, 1);
                            }
                            else if (t.Equals(typeof(Guid)) || t.Equals(typeof(Guid?)))
                            {
                                weightMap.Add(key2, 2);
                            }
                            else if (t.Equals(typeof(string)))
                            {
                                weightMap.Add(key2, 3);
                            }
                            else
                            {
                                weightMap.Add(key2, 4);
                            }
                        }
                    }
                    foreach (var pair in weightMap)
                    {
                        // A Value of 0 means no candidate has been chosen yet. A lower weight
                        // replaces the current choice, and on equal weights the first one
                        // enumerated stays.
                        if (pair.Value < mostAppropraiateKey.Value || mostAppropraiateKey.Value == 0)
                            mostAppropraiateKey = pair;
                    }
                    // Key 0 means no candidate was weighted, so cmpr stays false and the loop
                    // stops below.
                    if (mostAppropraiateKey.Key > 0)
                    {
                        // The join uses the shared key found for the chosen candidate, so the
                        // primary side is the attribute behind that alias key, not behind the id's
                        // own identifier.
                        var propa = attrIdMap[mostAppropraiateKey.Key][0];
                        try
                        {
                            results.Add(AttributesCache.GetAttributeseName(inputAttGrfMap[propa], primaryPersistentModel), AttributesCache.GetAttributeseName(outpAttGrfMap[propa], secondaryPersistentModel));
                            cmpr = true;
                        }
                        catch (Exception)
                        {
                            return new Dictionary<string, string>();

                        }
                    }

                    // One unmatched id attribute stops the loop, and the result below becomes
                    // empty.
                    if (!cmpr)
                    {
                        break;
                    }
                }
            }
            if (cmpr)
                return results;
            return new Dictionary<string, string>();
        }
    
        /// <summary>
        /// Decides whether two model types may be joined by prediction. The pair is rejected when
        /// the primary type implements IMonitoringEntity, ICostableEntity or ISyncQueueEntity, or
        /// its full name is in the first set. It is also rejected when the secondary type
        /// implements one of those interfaces or its full name is in the second set. Both checks
        /// run only when the secondary type is non-null. Names are compared case-insensitively, and
        /// the sets are rebuilt on every call.
        /// </summary>
        private static bool IsValidForColumnMerge(Type PrimaryPersistentModelType, Type secondaryPersistentModelType)
        {
            //for subscription and inactive subscription phases
            HashSet<string> SpecialCaseColumnMergingToExcludePhase1 = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Zalmevan.Office365.MicrosoftTeam.PersistentObjects.TeamsApp",
                "Zalmevan.Office365.MicrosoftTeam.PersistentObjects.TeamsTab",
                "DynamicallyCreatedClasses.OneDriveUserEntityView"
            };
            
            //for license compliance and entity dependency analysis and shared files phases
            HashSet<string> SpecialCaseColumnMergingToExcludePhase2 = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { 
                "DynamicallyCreatedClasses.TeamsChannelMembersView",
                "DynamicallyCreatedClasses.TeamsChannelOwnerView",
                "DynamicallyCreatedClasses.TeamsMembersView",
                "DynamicallyCreatedClasses.TeamsOwnerView",
                "Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.GroupMembersView",
                "Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.GroupOwnersView",
                "Zalmevan.Office365.MicrosoftTeam.PersistentObjects.TeamsApp",
                "Zalmevan.Office365.MicrosoftTeam.PersistentObjects.TeamsTab",
                "DynamicallyCreatedClasses.OneDriveUserEntityView"
            };
            
            // IsAssignableFrom makes any type implementing one of these interfaces match, not only
            // the interfaces themselves.
            Type[] IgnoreTypes = new Type[] { typeof(IMonitoringEntity), typeof(ICostableEntity), typeof(ISyncQueueEntity) };
            if (secondaryPersistentModelType != null && 
                (IgnoreTypes.Any(i => i.IsAssignableFrom(PrimaryPersistentModelType)) ||
                 SpecialCaseColumnMergingToExcludePhase1.Contains(PrimaryPersistentModelType.FullName)))
            {
                return false;
            }
            if(secondaryPersistentModelType != null && 
                (IgnoreTypes.Any(i => i.IsAssignableFrom(secondaryPersistentModelType)) ||
                 SpecialCaseColumnMergingToExcludePhase2.Contains(secondaryPersistentModelType.FullName)))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Chooses an alias family from the attribute's first global identifier only. If that
        /// identifier is in the user set or the mailbox set, the whole set is returned; otherwise,
        /// or for a null attribute or no identifiers, the result is empty. For example, a first
        /// identifier of "o365.mailbox:userupn" returns all four mailbox keys.
        /// </summary>
        private static HashSet<string> GetPossibleGlobalReferences(Attributes attributeObj)
        {
            var groupUserPotentialGlobalReferences = new HashSet<string>()
            {
                "o365.user:id",
                "o365.user:upn"
            };
            var MailboxInfoPotentialGlobalReferences = new HashSet<string>()
            {
                "o365.mailbox:guid",
                "o365.mailbox:id",
                "o365.mailbox:userid",
                "o365.mailbox:userupn"
            };
            if (attributeObj != null && attributeObj.globalIdentifier.NotNullAndHasAny())
            {
                var ignoreAfterFirst = attributeObj.globalIdentifier[0];
                if (groupUserPotentialGlobalReferences.Contains(ignoreAfterFirst))
                {
                    return groupUserPotentialGlobalReferences;
                }
                else if (MailboxInfoPotentialGlobalReferences.Contains(ignoreAfterFirst))
                {
                    return MailboxInfoPotentialGlobalReferences;
                }
                else
                {
                    return new HashSet<string>();
                }
            }
            else
            {
                return new HashSet<string>();
            }
        }

        /// <summary>
        /// Returns the attribute id for each possible key found in the model's global reference
        /// map, skipping keys the model lacks. The order follows the hash set's enumeration, and an
        /// id can appear twice when two keys point to the same attribute.
        /// </summary>
        private static List<int> GetAllAttributeIdsContainsThePossibleGlobalReferences(HashSet<string> possibleGlobalProps, Dictionary<string, int> globalReferencesOfPersistentModel)
        {
            var attributeIdList = new List<int>();
            if (possibleGlobalProps.NotNullAndHasAny())
            {
                foreach (var prop in possibleGlobalProps)
                {
                    // The -1 is overwritten by TryGetValue and is only added when the key exists.
                    var attributeId = -1;
                    if (globalReferencesOfPersistentModel.TryGetValue(prop, out attributeId))
                        attributeIdList.Add(attributeId);
                }
            }
            return attributeIdList;
        }
        /// <summary>
        /// True for int, long and short and their nullable forms only. Other integral types such as
        /// byte or uint return false, so they get a weight above Guid in the alias ranking.
        /// </summary>
        public static bool IsInteger(Type T)
        {
            if (T.Equals(typeof(int)) || T.Equals(typeof(int?)) || T.Equals(typeof(long)) || T.Equals(typeof(long?)) || T.Equals(typeof(Int16)) || T.Equals(typeof(Int16?)))
                return true;
            return false;
        }

        /*
        * PersistentModels are as following
        * Zalmevan.Office365.MicrosoftTeam.PersistentObjects.TeamsMember
        * Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.GroupUser
        * Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.GroupOwner
        * DynamicallyCreatedClasses.AllTeamsAndMembersReportView
        * DynamicallyCreatedClasses.TeamsOwnerView
        * */
        public static Dictionary<string, string> PredictIntelligentComparissionConstraintV1(string primaryPersistentModel, string secondaryPersistentModel)
        {
            // Earlier prediction rule. It needs at least two shared global keys, maps every shared
            // key's primary attribute name to the secondary attribute name, and keeps the mapping
            // only if every primary key attribute id of the secondary model is among the shared
            // ones. For example, with shared keys pointing to secondary ids {40, 41} and primary
            // keys {40}, all pairs are returned; with primary keys {40, 42}, the result is empty.
            Dictionary<string, string> results = new Dictionary<string, string>();
            // Rule 1: get common super type id prop name will be primaryAggKey
            Dictionary<string, int> inputAttGrfMap = GlobalAttributeReference.GetAll(primaryPersistentModel);
            Dictionary<string, int> outpAttGrfMap = GlobalAttributeReference.GetAll(secondaryPersistentModel);
            IEnumerable<string> common = inputAttGrfMap.Keys.Intersect(outpAttGrfMap.Keys);
            // One or no shared key is not enough for this rule.
            if (common.Count() <= 1)
            {
                return new Dictionary<string, string>();
            }
            var pperttrids = AttributesCache.GetPrimaryKeyAttributeIds(secondaryPersistentModel);
            var commonPAttrids = new HashSet<int>();
            foreach (string prop in common)
            {
                // Records the secondary attribute ids reached by shared keys, for the primary key
                // check below.
                commonPAttrids.Add(outpAttGrfMap[prop]);
                results.Add(AttributesCache.GetAttributeByAttributeId(inputAttGrfMap[prop]).attributeName, AttributesCache.GetAttributeByAttributeId(outpAttGrfMap[prop]).attributeName);
            }

            var cmpr = true;
            // Any primary key attribute not reached by a shared key makes the result empty.
            foreach (var key in pperttrids)
            {
                if (commonPAttrids.Contains(key))
                {
                }
                else
                {
                    cmpr = false;
                    break;
                }
            }
            if (!cmpr)
                return new Dictionary<string, string>();
            return results;
        }

        /// <summary>
        /// Reports whether a file's last write time differs from the one recorded by
        /// updateFileModifiedTime. A path never recorded, or a missing cache map, counts as
        /// changed. Nothing is stored here.
        /// </summary>
        public static bool hasFileChanged(string fullPathToFile)
        {
            var m = CacheManager.Get<Dictionary<string, DateTime>>(LastModifiedTimeForFilesKey);
            if(m == null)
            {
                m = new Dictionary<string, DateTime> ();
            }
            DateTime lastWriteTime = ExcelLoader.FileGetLastWriteTime(fullPathToFile);
            return !m.ContainsKey(fullPathToFile) || !m[fullPathToFile].Equals(lastWriteTime);
        }

        /// <summary>
        /// Records the file's current last write time in the cached map and puts the map back, so
        /// hasFileChanged returns false until the file is written again.
        /// </summary>
        public static void updateFileModifiedTime(string fullPathToFile)
        {
            var m = CacheManager.Get<Dictionary<string, DateTime>>(LastModifiedTimeForFilesKey);
            if (m == null)
            {
                m = new Dictionary<string, DateTime>();
            }
            m[fullPathToFile] = ExcelLoader.FileGetLastWriteTime(fullPathToFile);
            CacheManager.Put(LastModifiedTimeForFilesKey, m, true);
        }

        /// <summary>
        /// Stores DateTime.MinValue for the path, so the next hasFileChanged sees a mismatch for
        /// any file whose write time is not DateTime.MinValue, and the file is treated as changed
        /// once.
        /// </summary>
        public static void HardResetFileModifiedTime(string fullPathToFile)
        {
            var m = CacheManager.Get<Dictionary<string, DateTime>>(LastModifiedTimeForFilesKey);
            if (m == null)
            {
                m = new Dictionary<string, DateTime>();
            }
            m[fullPathToFile] = DateTime.MinValue;
            CacheManager.Put(LastModifiedTimeForFilesKey, m, true);
        }


        #endregion
        public static int counter = 0;
        public static HashSet<string> dynamicPersistentModelsFromExcels = new HashSet<string>();
        /// <summary>
        /// Cache key for the path-to-write-time map shared by hasFileChanged,
        /// updateFileModifiedTime and HardResetFileModifiedTime.
        /// </summary>
        static readonly public string LastModifiedTimeForFilesKey = "LastModifiedTimeForFiles"; 

    }

}
