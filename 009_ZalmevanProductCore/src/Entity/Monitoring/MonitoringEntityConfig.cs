/*
 * Loads monitoring-entity configuration rows from an Excel workbook and keeps them in static
 * lookups by config id, by monitoring type full name and by monitoring type. Load must run first:
 * it reads the MonitoringEntityConfig sheet, whose rows register themselves and build the
 * dependent-model and filter-relation indexes, and only then the MappedProperty and
 * CostablePropertyConfig sheets, whose rows look up configs by id. Delegation code later asks, for
 * a persistent model or a list of config ids, which configs depend on a delegation id and turns
 * each into a ManagementProfileDetail filter, skipping some while a matching report runs.
 * Instances also turn ExpiryOrder into NHibernate sort orders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using NPOI.SS.UserModel;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.Common.Extensions;
using NHibernate.Criterion;
using Zalmevan.ProductCore.AppEnvironment;
using Order = NHibernate.Criterion.Order;
using ComparisonOperator = Zalmevan.Common.Constants.ComparisonOperator;
using Zalmevan.ProductCore.Essentials.License;

namespace Zalmevan.ProductCore.Entity.Monitoring
{
    public class MonitoringEntityConfig
    {
        /// <summary>
        /// Registry keyed by config Id; Items.Add throws ArgumentException on a repeated Id, so ids
        /// in the sheet must be unique.
        /// </summary>
        private static Dictionary<int, MonitoringEntityConfig> Items= new Dictionary<int, MonitoringEntityConfig>();
        /// <summary>
        /// Keyed by MonitoringEntityType.FullName rather than the raw MonitoringEntity text from
        /// the sheet, so Get(string) needs the resolved full type name.
        /// </summary>
        private static Dictionary<string, MonitoringEntityConfig> ItemsByName= new Dictionary<string, MonitoringEntityConfig>();
        /// <summary>
        /// Keyed by the resolved monitoring entity type; a second config for the same type throws
        /// in Add.
        /// </summary>
        private static Dictionary<Type, MonitoringEntityConfig> ItemsByType = new Dictionary<Type, MonitoringEntityConfig>();
        /// <summary>
        /// Maps a dependent persistent model's full name to the ids of every config listing it, in
        /// registration order; filled by ComputeDelegationRelatedData.
        /// </summary>
        private static Dictionary<string , List<int>> DependentPersistentModelsWithConfigIds = new Dictionary<string, List<int>>();

        public ModulesEnum Module { get; set; }
        public virtual int? scopeType { get; set; }
        public int Id { get; set; }
        public string MonitoringEntity { get; set; }

        public Type MonitoringEntityType { get; set; }
        /// <summary>
        /// Only valid after Add has resolved MonitoringEntityType; reading it while that type is
        /// null throws NullReferenceException.
        /// </summary>
        public string MonitoringEntityModel
        {
            get
            {
                return MonitoringEntityType.FullName;
            }
        }

        public string Entity { get; set; }
        public Type EntityType { get; set; }

        /// <summary>
        /// Same rule as MonitoringEntityModel, applied to EntityType.
        /// </summary>
        public string EntityModel
        {
            get
            {
                return EntityType.FullName;
            }
            
        }

        public bool IsScopeDisabled { get; set; }

        public string AddOnDisplayName { get; set; }
        public string AddOnPackName { get; set; }

        public float TokenConsumptionPerEntity { get; set; }
        public int FreeLimit { get; set; }
        public bool HasUnlimitedTrialUnits { get; set; }

        public int TrialLimit { get; set; }

        public string Title { get; set; }
        public string Description { get; set; }
        public string DisplayName { get; set; }
        public string EntityScope { get; set; }

        public int MonitoringEntityReport { get; set; }
        public int EntityReport { get; set; }
        public int ScopeReport { get; set; }
        public string ItemNameSingular { get; set; }
        public string ItemNamePlural { get; set; }
        public string Theme { get; set; }
        public string IconClass { get; set; }
        public string IconClassDetailed { get; set; }
        public bool HasRevertibleTokens { get; set; }
        public bool CanConsumeTokensOnDefault { get; set; }
        public bool InvalidateFreeOnExceed { get; set; }
        public bool StartTrialOnFreeExceed { get; set; }
        public bool isRuleValidationNeeded { get; set; }
        public List<ExploreLinks> ExploreLinks { get; set; }
        /// <summary>
        /// Sort spec read by the Enumerate...Order methods: key is a property name, value "asc" in
        /// any letter case means ascending, anything else descending.
        /// </summary>
        public Dictionary<string, string> ExpiryOrder { get; set; }
        public bool IsEntityLevelSync { get; set; }
        public List<string> DependentPersistentModels { get; set; }
        public List<int> DependencyDelegationIds { get; set; }
        /// <summary>
        /// Report class types that let CanSkipEntityDelegation return true while the current
        /// feature context is a report of one of these types.
        /// </summary>
        public List<Type> IndirectEntityDelegations { get; set; }
        public bool IncludeTypeDelegation { get; set; }

        public List<string> relatedPersistentModelsForFilter { get; set; }

        /// <summary>
        /// Maps each related persistent model type to the set of monitoring entity types that named
        /// it; the HashSet drops repeats of the same monitoring type.
        /// </summary>
        private static Dictionary<Type,HashSet<Type>> relatedPersistentModelsForFilterRelation = new Dictionary<Type,HashSet<Type>>();

        /**
         * Persistent model = (M1) are dependent persistent models, if M (sample entity) would be deleted after the deletion of M1 (sample entity),
         * DependentPersistentModel name should be unique for a monitoring Entity 
         * Used to delegate entities during delegation edit and to run sync process after entities of dependent persistent models are deleted
         */
        private void ComputeDelegationRelatedData()
        {
                // Configs without dependent models add nothing to the shared index.
                if (DependentPersistentModels != null && DependentPersistentModels.Count > 0)
                {
                    /**
                     * Dictionary key = fullName of persistent models for which can be referenced
                     * in tblMonitoringEntityConfig as DependentPersistentModel
                     * Dictionary value = Id column values of tblMonitoringEntityConfig 
                     * (Id column values are configIds used to retrieve the MonitoringEntityConfig object
                     * for which the dependent persistent model is configured)
                     * Multiple monitoring entities can have the same dependent persistent model
                     */


                    foreach (string dependentPersistentModel in DependentPersistentModels)
                    {
                        // Example: configs 3 and then 7 both list the same model name, giving that
                        // key the list [3, 7]; a name repeated inside one config would add its Id
                        // twice.
                        if (!DependentPersistentModelsWithConfigIds.ContainsKey(dependentPersistentModel))
                        {
                            /*
                            * 1st element in this list = this.Id i.e. configId of the monitoring entityconfig being registered;
                            */
                            DependentPersistentModelsWithConfigIds[dependentPersistentModel] = new List<int> { this.Id };
                        }
                        else
                        {
                            DependentPersistentModelsWithConfigIds[dependentPersistentModel].Add(this.Id);
                        }
                    }
                    // Only logs in dev mode; registration still succeeds, but both
                    // GetManagementProfileDetails overloads match on DependencyDelegationIds, so
                    // such a config never yields a filter.
                    if(AppConfig.IsDevMode && (DependencyDelegationIds == null || DependencyDelegationIds.Count == 0))
                        Log.Error("Hey Dev! DependentPersistentModels without DependencyDelegationIds won't filter any report with DependentPersistentModel!!!");
                }
        }

        private void RegisterRelatedPersistentModelForFilter()
        {
            if(relatedPersistentModelsForFilter != null)
            foreach(string modelName in relatedPersistentModelsForFilter)
            {
                // Type.GetType returns null when the name cannot be resolved.
                Type modelType = Type.GetType(modelName);
                if(relatedPersistentModelsForFilterRelation.NotContainsKey(modelType))
                {
                    // The first config naming a model creates its set; later configs add their
                    // monitoring type to it.
                    relatedPersistentModelsForFilterRelation[modelType] = new HashSet<Type> { MonitoringEntityType };
                }
                    else
                    {
                        relatedPersistentModelsForFilterRelation[modelType].Add(MonitoringEntityType);
                    }
            }
        }

        /// <summary>
        /// Resolves both type names, registers the pair with MonitoringEntityManager when needed,
        /// then indexes the config; when either type is unresolved it logs and returns false
        /// without indexing anything.
        /// </summary>
        private Boolean Add()
        {
            this.MonitoringEntityType = Type.GetType(MonitoringEntity);
            
            // Type.GetType returns null for a name it cannot resolve, which sends the lookup to
            // the report configuration's persistent model fallback below.
            EntityType = Type.GetType(Entity);

            if (EntityType == null)  // Allows coding dev to directly use class names in config 
            {
              EntityType = ReportConfigCache.GetPersistentModelType(Entity);
            }

            if (this.MonitoringEntityType != null && this.EntityType != null)
            {
                // Registers only when the monitoring type is unknown to the manager or currently
                // maps to a different entity type, so the same pair is not registered twice.
                if (!MonitoringEntityManager.IsMonitoringEntity(this.MonitoringEntityType)
                    || MonitoringEntityManager.GetMonitoredEntityTypeOf(this.MonitoringEntityType) != this.EntityType)
                    MonitoringEntityManager.Register(this.MonitoringEntityType, this.EntityType);

                // These three Add calls throw on a duplicate key rather than overwriting an
                // existing entry.
                Items.Add(this.Id, this);
                ItemsByName.Add(this.MonitoringEntityModel, this);
                ItemsByType.Add(this.MonitoringEntityType, this);
                // Index building runs after the config is reachable by Id, since the
                // dependent-model index stores this Id for later Items lookups.
                ComputeDelegationRelatedData();
                RegisterRelatedPersistentModelForFilter(); 
                return true;
            }
            else
            {
                Log.Error($"Incorrect MonitoringEntityType or EntityType");
                return false;
            }            
        }

        private static bool RegisterMappedProperty(MappedProperty mappedProperty)
        {
            // mappedProperty.Id is a config Id; Items throws KeyNotFoundException if that config
            // was not registered by the first sheet, for example because its types failed to
            // resolve.
            MonitoringEntityManager.RegisterMappedProperty(Items[mappedProperty.Id].MonitoringEntityType, mappedProperty.MonitoringEntityPropertyName, mappedProperty.EntityPropertyName);

            return true;
        }

        private static bool RegisterCostablePropertyConfig (CostablePropertyConfig costablePropertyConfig)
        {
            // Rule.propertyName is looked up as a public property of the monitoring entity type;
            // when none exists nothing is registered and false is returned.
            PropertyInfo propertyInfo = Items[costablePropertyConfig.CostableEntityConfigId].MonitoringEntityType.GetProperty(costablePropertyConfig.Rule.propertyName);

            if(propertyInfo != null)
            {
                MonitoringEntityManager.RegisterCostablePropertyConfig(Items[costablePropertyConfig.CostableEntityConfigId].MonitoringEntityType, propertyInfo, costablePropertyConfig);
                return true;
            }
            return false;
        }

        public static void Load(String path)
        {
            // Sheet order matters: the two later sheets resolve their rows through Items, which
            // only this first sheet fills. Each sheet load has its own ExceptionUtil.Try wrapper.
            ExceptionUtil.Try(() =>
                ExcelLoader.LoadExcelSheet1<MonitoringEntityConfig>(path, nameof(MonitoringEntityConfig), monitoringEntityConfig => monitoringEntityConfig.Add())
            );

            ExceptionUtil.Try(() =>
                ExcelLoader.LoadExcelSheet1<MappedProperty>(path, nameof(MappedProperty), mappedProperty => RegisterMappedProperty(mappedProperty))
            );

            ExceptionUtil.Try(() => 
                ExcelLoader.LoadExcelSheet1<CostablePropertyConfig>(path, nameof(CostablePropertyConfig), costablePropertyConfig => RegisterCostablePropertyConfig(costablePropertyConfig))
            );
        }

        public static bool IsScopeEnabled<M>() where M : class, IMonitoringEntity
        {
            return IsScopeEnabled(typeof(M));
        }

        public static bool IsScopeEnabled (Type type)
        {
            // Throws KeyNotFoundException for a type with no registered config.
            return !ItemsByType[type].IsScopeDisabled;
        }
     

        public static Dictionary<int, MonitoringEntityConfig> GetAll ()
        {
            // Returns the live registry, not a copy; changes made by a caller alter lookups
            // everywhere.
            return Items;
        }

        public static MonitoringEntityConfig Get (int id)
        {
            return Items[id];
        }

        public static MonitoringEntityConfig Get (String mEntity)
        {
            return ItemsByName[mEntity];
        }

        public static MonitoringEntityConfig Get (Type mEntityType)
        {
            return ItemsByType[mEntityType];
        }

        public static MonitoringEntityConfig Get<M>() where M : IMonitoringEntity
        {
            return ItemsByType[typeof(M)];
        }

        public static bool IsDependentPersistentModel (Type persistentModel)
        {
            // Matches on FullName, the same key ComputeDelegationRelatedData stores.
            return DependentPersistentModelsWithConfigIds.ContainsKey(persistentModel.FullName);
        }

        /// <summary>
        /// Lazy: nothing is read until enumeration, and a model that is not dependent yields an
        /// empty sequence.
        /// </summary>
        public static IEnumerable <MonitoringEntityConfig> GetConfigs(Type persistentModel)
        {
            if (IsDependentPersistentModel(persistentModel))
            {
                foreach (int configId in DependentPersistentModelsWithConfigIds[persistentModel.FullName])
                {
                    yield return Items[configId];
                }
            }
        }

        /// <summary>
        /// Builds one delegation filter for a config's monitoring entity type with a single rule
        /// chosen by whether the type is costable. Example: a costable type gets CostingStatus !=
        /// COSTING_REMOVED with toInclude false; a non-costable one gets IsUnderTracking == false.
        /// </summary>
        private static ManagementProfileDetail GetManagementProfileDetail (MonitoringEntityConfig config, int delegationId)
        {
            Type tEntity = config.MonitoringEntityType;

            List<ReportRule> filterObj = new List<ReportRule> { typeof(ICostableEntity).IsAssignableFrom(tEntity) ?
                ReportRule.CreateWithType(tEntity, nameof(ICostableEntity.CostingStatus), ComparisonOperator.NotEqual, (int)CostingStatus.COSTING_REMOVED)
                : ReportRule.CreateWithType(tEntity, nameof(IMonitoringEntity.IsUnderTracking), ComparisonOperator.Equal, false)};

            /**
             * Why that addition condition ReportRule with ComparisonOperator.Equal and isToInlcude = true ?
             * When there is a type delegation, we need fetch all those not due for costing as ReportRule above restricts
             * When there is a type delegation for motherEntity, type delegation for dependentEntity is also implicit.
             **/
            if (config.IncludeTypeDelegation)
            {
                // With IncludeTypeDelegation both comparisons flip: costable types match
                // CostingStatus == COSTING_REMOVED, others IsUnderTracking == true, and toInclude
                // becomes true.
                filterObj = new List<ReportRule> { typeof(ICostableEntity).IsAssignableFrom(tEntity) ?
                ReportRule.CreateWithType(tEntity, nameof(ICostableEntity.CostingStatus), ComparisonOperator.Equal, (int)CostingStatus.COSTING_REMOVED)
                : ReportRule.CreateWithType(tEntity, nameof(IMonitoringEntity.IsUnderTracking), ComparisonOperator.Equal, true)};
            }

            ManagementProfileDetail managementProfileDetail = new ManagementProfileDetail
            {
                delegationId = delegationId,
                _filterClassType = tEntity,
                toInclude = config.IncludeTypeDelegation,
                filterPersistentModel = tEntity.FullName,
                _filterObj = filterObj
            };

            return managementProfileDetail;
        }

        /// <summary>
        /// Example: configs 3 and 7 list the model and only config 7 has delegation 12 in
        /// DependencyDelegationIds; a call with 12 yields config 7's filter unless its
        /// CanSkipEntityDelegation returns true.
        /// </summary>
        public static IEnumerable<ManagementProfileDetail> GetManagementProfileDetails(Type persistentModel, int delegationId)
        {
            foreach (MonitoringEntityConfig config in GetConfigs(persistentModel))
            {
                if (config.DependencyDelegationIds != null && config.DependencyDelegationIds.Contains(delegationId))
                {
                    if(!config.CanSkipEntityDelegation())
                        yield return GetManagementProfileDetail(config, delegationId);
                }
            }
        }

        /**
         * Whether we can skip the entity delegation when theres a an report requested.
         * This is used when the entity being updated when in a state that should not affect the fetching process
         * such that we don't also cascade filter that entity as well
         */
        public virtual bool CanSkipEntityDelegation() 
        {
            // Returns true only when IndirectEntityDelegations is non-empty, the current feature
            // context is set, is a report with a nonzero item id, and that report's configured
            // class type is in the list; any exception is logged and treated as false.
            try
            {
                if (IndirectEntityDelegations == null || IndirectEntityDelegations.Count == 0)
                { 
                    return false;
                }

                // DelegationContext.App is held only for the context and report lookups and
                // disposed on leaving the block.
                using (var _ = Zalmevan.ProductCore.Essentials.Delegation.DelegationContext.App)
                {
                    var context = Zalmevan.ProductCore.Essentials.CallContext.FeatureContext.GetCurrentContext();

                    if (context.IsSet && context.featureType == FeatureType.Report && context.itemId != 0)
                    {
                        var classType = Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportConfigCache.Get(context.itemId).classType;

                        if ( IndirectEntityDelegations.Any(x => x == classType ))
                        {
                            return true;
                        }
                    }
                }
            } catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }

        /// <summary>
        /// Unlike the Type overload, this one does not consult CanSkipEntityDelegation, and config
        /// ids missing from Items are skipped instead of throwing.
        /// </summary>
        public static IEnumerable<ManagementProfileDetail> GetManagementProfileDetails(List<int> configIds, int delegationId)
        {
            if(delegationId != 0) // 0 is for OU with full control (Organization, default OU id is 0)
            {
                if(configIds != null && configIds.Count >0)
                {
                    foreach (int configId in configIds)
                    {
                        
                            if (Items.ContainsKey(configId) && Items[configId].DependencyDelegationIds != null && Items[configId].DependencyDelegationIds.Contains(delegationId))
                            {
                                yield return GetManagementProfileDetail(Items[configId], delegationId);
                            }
                        
                    }
                }
            }
        }


        public static Dictionary<string, List<int>> GetDependentPersistentModelsWithConfigIds()
        {
            // Returns the live shared index, not a copy.
            return DependentPersistentModelsWithConfigIds;
        }

        public static HashSet<Type> GetRelatedEntityModelForFilter(Type persistentModel)
        {
            // A found set is the shared one, so adding to it changes the registry; a miss returns
            // a fresh empty set.
            if(relatedPersistentModelsForFilterRelation.ContainsKey(persistentModel))
            return relatedPersistentModelsForFilterRelation[persistentModel];
            return new HashSet<Type>();
        }

        public IEnumerable<Order> EnumerateExpiryOrder()
        {
            if(!ExpiryOrder.IsNullOrEmpty())
            {
                foreach (var orderDetail in ExpiryOrder)
                {
                    // Example: {"ExpiryTime": "ASC"} yields Order("ExpiryTime", ascending true);
                    // "desc" or any other text yields descending. Orders come out in the
                    // dictionary's enumeration order.
                    yield return new Order(orderDetail.Key, orderDetail.Value.ToLower() == "asc");
                }
            }
        }

        /**
         * Enumerate so that premium-free (isFree interchanged)
         */
        public IEnumerable<Order> EnumerateOrderToConvertPremiumToFree()
        {
            if (!ExpiryOrder.IsNullOrEmpty())
            {
                foreach (var orderDetail in ExpiryOrder)
                {
                    // Same keys with the direction inverted: the "ASC" entry from the example
                    // above becomes descending here.
                    yield return new Order(orderDetail.Key, orderDetail.Value.ToLower() != "asc");
                }
            }
        }

        public String AdditionalData { get; set; }

        public int FilterId { get; set; }

        public Dictionary<string, object> customConfig { get; set; }

        public List<List<ReportRule>> packRule { get; set; }

        public bool isLicensedByDefault { get; set; }

        public string MailIntimationIdentifier { get; set; }

        public int IntimationMailReport { get; set; }

        public int AdvancedRuleSupportedEdition { get; set; }

        public bool UISetupNeeded { get; set; }

        public Dictionary<string, Dictionary<string, object>> EnvironmentVariables { get; set; }

        public List<FreeEntityRestriction> FreeEntityRestrictions { get; set; }
    }

    /// <summary>
    /// One row of the MappedProperty sheet; Id is the Id of the config whose monitoring type owns
    /// MonitoringEntityPropertyName.
    /// </summary>
    class MappedProperty
    {
        public int Id { get; set; }
        public string MonitoringEntityPropertyName { get; set; }
        public string EntityPropertyName { get; set; }
    }
}
