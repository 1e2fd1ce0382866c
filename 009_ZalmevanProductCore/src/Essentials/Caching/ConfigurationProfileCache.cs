/*
 * Loads configuration-profile definitions from an Excel workbook into static lookups keyed by
 * class type and by profile type, and builds the delegation controls and reports each profile
 * needs. Load clears the role-tab and filter lists and reads every profile row. For each row it
 * fills both dictionaries and then calls CreateDelegation, CreateDynamicReport and
 * CreateReportGroup, in that order, because the group step reads the report config that the
 * dynamic-report step stores. After all rows are read, the collected tabs and filters are passed
 * to TemplateLoader in one call. A second sheet then stores intra-source roles, skipping any whose
 * database copy is not older.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Zalmevan.Common;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.QueryBuilder;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.ProductCore.Essentials.Caching;

public class ConfigurationProfileCache
{
    /// <summary>
    /// Maps a class-type name (resolved later with Type.GetType) to its profile row. Load creates
    /// it lazily and never clears it, so a later row with the same class type replaces the earlier
    /// one. It is null until the first row loads.
    /// </summary>
    public static Dictionary<string, ConfigurationProfileBaseInfo> cacheByClassType { get; set; }
    /// <summary>
    /// Rebuilt empty on every Load, filled by CreateDelegation, then handed to TemplateLoader after
    /// the profile sheet is read.
    /// </summary>
    public static List<DelegationFilterCategory> delegationDefaultFilters { get; set; }
    /// <summary>
    /// Same lifecycle as delegationDefaultFilters. Its current contents also decide the
    /// per-category tab numbers that CreateDelegation assigns.
    /// </summary>
    public static List<RoleTemplateCategory.Tab> delegationTabs { get; set; }
    
    /// <summary>
    /// Secondary index from profileType to the class-type key of cacheByClassType, so a lookup by
    /// profile type takes two dictionary reads.
    /// </summary>
    public static Dictionary<int,string> cacheByProfileType { get; set; }
    public static void Load(string path, bool updateToDatabase)
    {
        
        // The lists are reset here, but the dictionaries are not, so a repeated Load accumulates
        // tabs afresh while keeping old profile entries.
        delegationTabs = [];
        delegationDefaultFilters = [];
        ExcelLoader.LoadExcelSheet1<ConfigurationProfileBaseInfo>(path, "ConfigurationProfileBaseInfo", configProfileRow =>
        {
            try
            {
                cacheByClassType ??= [];
                if (!cacheByClassType.ContainsKey(configProfileRow.classType))
                    cacheByClassType[configProfileRow.classType] = new();
                cacheByProfileType ??= [];
                // The delegation name is the trimmed cpiName with a "Droid." prefix, for example "
                // Foo " becomes "Droid.Foo". CreateDelegation and its missing-cache lookup depend
                // on this exact value.
                configProfileRow.delegationName = "Droid." + configProfileRow.cpiName.Trim();
                cacheByClassType[configProfileRow.classType] = configProfileRow;
                cacheByProfileType[configProfileRow.profileType] = configProfileRow.classType;
                // Order matters: CreateDynamicReport stores the report config under reportId, and
                // CreateReportGroup then reads that config's classType.
                CreateDelegation(configProfileRow);
                CreateDynamicReport(configProfileRow);
                CreateReportGroup(configProfileRow);
                return true;

            }
            catch (Exception e)
            {
                // Any row failure is logged with the whole class-type cache as context, and the
                // callback returns false instead of letting the exception escape. This includes a
                // class type that Type.GetType cannot resolve inside CreateDelegation.
                Log.Exception(e, cacheByClassType?.ToJsonString() ?? "");
                return false;
            }
        });
        // The tabs and filters for every row are pushed only once, after the whole sheet has been
        // processed.
        TemplateLoader.UpdateDynamicDelegationTab(TemplateType.Roles, delegationTabs);
        TemplateLoader.UpdateDynamicDelegationFilters(TemplateType.Roles, delegationDefaultFilters);
        DelegationMapping.clearDelegationControlMissingCache();
        ExcelLoader.LoadExcelSheet1<IntraSourceRole>(path, "IntraSourceRole", intraSourceRole =>
        {
            try
            {
                intraSourceRole.sourceRoleFilters = new List<ManagementProfileDetail>();
                intraSourceRole.isDefault = true;
                // A role from the sheet is preserved only when there is no stored copy or the
                // stored version is strictly lower. With a stored version of 3, a sheet version of
                // 3 is skipped and a sheet version of 4 is written.
                var intraSourceRoleFromDb = ConfigurationProfileInfo.Get<IntraSourceRole>(intraSourceRole.profileId, false, 0);
                if (intraSourceRoleFromDb is not null &&
                    !(intraSourceRoleFromDb.version < intraSourceRole.version))
                    return true;
            
                ConfigurationProfileInfo.PreserveObject(intraSourceRole);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, intraSourceRole?.ToJsonString() ?? "");
                return false;
            }
        });
    }
    
    /// <summary>
    /// Registers one report column for an attribute of objectType under reportId. It prepares the
    /// column with a "reportId" dynamic segment and appends it to the raw report-attribute store
    /// under key 10. Only the inner list per report id is created here; the outer entry must
    /// already exist.
    /// </summary>
    private static void CreateReportAttribute(string objectType, string attributeName, int reportId, int prior = 0)
    {
        var attInfo = AttributesCache.GetAttributeInfo(objectType, attributeName);
        var profiledReportAttributes = new ProfiledReportAttributes
            { profileId = 0, moduleId = 1, configType = 10, attributeId = attInfo.attributeId,configTypeId = reportId, priority = prior, width = 250, sortBy = 0 };
        var reporttAttribute = new ReportsAttributes
        {
            attributeId = attInfo.attributeId, configTypeId = reportId, sortby = 0, width = 250,
            clientTransformer = null,priority = prior, attributes = attInfo
        };
        var dynamicSegments = new Dictionary<string, object>();
        dynamicSegments["reportId"] = reportId;
        ReportsAttributesCache.PrepareFromOutside(reporttAttribute, dynamicSegments);
        if(ReportsAttributesCache.reportsAttributesRaw[10].NotContainsKey(reporttAttribute.configTypeId))
            ReportsAttributesCache.reportsAttributesRaw[10][reporttAttribute.configTypeId] = [];
        ReportsAttributesCache.reportsAttributesRaw[10][reporttAttribute.configTypeId].Add(reporttAttribute);
    }
    /// <summary>
    /// Ensures a report config exists for reportId and attaches it as tab tabId of group groupId.
    /// Each filter entry is a three-item list of operator, value and value mask. For example,
    /// "createdBy" with [AreNotEqual, null, "AccountId"] becomes a rule with that condition, a null
    /// value and the mask "AccountId". An existing cached config is reused unchanged. Its rules and
    /// columns are built only the first time, but the tab and group mapping are registered on every
    /// call.
    /// </summary>
    private static void CreateReportConfig(int groupId,int reportId, int tabId, Dictionary<string, List<object>> filters, Type classType,
        string reportName)
    {
        var reportConfig = new ReportConfig();
        
        if(ReportConfigCache.Get(reportId, 0) is not null )
        {
            reportConfig = ReportConfigCache.Get(reportId, 0);
        }
        else
        {
            reportConfig.reportId = reportId;
            reportConfig.persistentModel = classType.FullName;
            reportConfig.reportName = reportName;
            reportConfig.sortBy =  new()
            {
                {"creationTime", 0},
            };
            reportConfig.searchColumns = [ "name", "description" ];
            var rulesList = new List<ReportRule>();
            
            // These three defaults are added with Dictionary.Add into the caller's dictionary, so
            // a caller key named isLatestVersion, isDraft or isDefault would throw.
            filters.Add("isLatestVersion", [ComparisonOperator.AreEqual, true, null]);
            filters.Add("isDraft", [ComparisonOperator.AreEqual, false, null]);
            filters.Add("isDefault", [ComparisonOperator.AreEqual, false, null]);
            foreach (var filter in filters)
            {
                var colAttribFr = AttributesCache.GetAttributeInfo(classType.FullName,
                    filter.Key);
                var filterRule = new ReportRule();
                filterRule.id = colAttribFr.attributeId;
                filterRule.propertyName = filter.Key;
                filterRule.condition = (int)filter.Value[0];
                filterRule.value = filter.Value[1]?.ToString();
                filterRule.valueMask = filter.Value[2]?.ToString();
                rulesList.Add(filterRule);
            }

            // Every report built here also carries an equality rule on the delegation's id column,
            // masked with "AccountId". All rules are combined with AND.
            var columnProfileId =
                AttributesCache.GetAttributeInfo(typeof(ConfigurationProfileDelegation).FullName,
                    "id");
            var queryRuleClmnProfileId = new ReportRule();
                queryRuleClmnProfileId.id = columnProfileId.attributeId;
            queryRuleClmnProfileId.propertyName = columnProfileId.attributeName;
            queryRuleClmnProfileId.condition = (int)ComparisonOperator.AreEqual;
            queryRuleClmnProfileId.valueMask = "AccountId";
            rulesList.Add(queryRuleClmnProfileId);
            
            reportConfig.queryRuleDefaultFilters = QueryGenerator.CreateQueryRuleFromReportRulesList(rulesList, CriteriaType.AND);
            
            ReportConfigCache.Put(reportConfig);
            // Columns are added with priorities 1 to 4 in the order name, profileId, createdBy,
            // description. This happens only when the config is new, so columns are not appended
            // twice for a cached report.
            CreateReportAttribute(classType.FullName, "name", reportId, 1);
            CreateReportAttribute(classType.FullName, "profileId", reportId, 2);
            CreateReportAttribute(classType.FullName, "createdBy", reportId, 3);
            CreateReportAttribute(classType.FullName, "description", reportId, 4);
        }
        
        var reportGroupItem = new ReportConfigCache.ReportGroupTab()
        {
            id = tabId,
            name = reportName,
            configType = 10,
            configTypeId = reportConfig.reportId
        };
        ReportConfigCache.AddReportGroupItemsCache(groupId,reportGroupItem);
        var reportGroupMapping = new ReportConfigCache.ReportGroupMappings()
        {
            groupId = groupId,
            reportLevelItems = tabId,
        };
        ReportConfigCache.PrepareGroupConfigCache(reportGroupMapping);
    }

    /// <summary>
    /// Builds group 2000 only for profiles with a nonzero createByYou report id. The group holds
    /// three tabs, 1200, 1201 and 1202, created in the order listed in reportLevelOrder. They are
    /// all objects, objects created by the current account, and objects created by other accounts,
    /// each differing only in its createdBy rule. The class type comes from the config stored under
    /// the profile's reportId, so a missing config there makes this step throw inside the row's
    /// catch.
    /// </summary>
    private static void CreateReportGroup(ConfigurationProfileBaseInfo profileBaseInfo)
    {
        if (profileBaseInfo.createByYou != 0)
        {
            var groupId = 2000;
            var reportConfigById = ReportConfigCache.Get(profileBaseInfo.reportId);
            var groupConfig = new ReportConfigCache.GroupConfig()
            {
                groupId = groupId,
                reportLevelOrder = [1200, 1201, 1202],
            };
            ReportConfigCache.AddReportGroupInfo(groupId, groupConfig);
            CreateParentReportId(groupId, profileBaseInfo);
            // An empty filter dictionary leaves only the three default flags and the
            // account-masked id rule.
            CreateReportConfig(groupId, profileBaseInfo.allObjectReport, 1200, [], reportConfigById.classType, "All Custom " + profileBaseInfo.displayName);
            CreateReportConfig(groupId, profileBaseInfo.createByYou, 1201, new ()
            {
                {
                    "createdBy", [ComparisonOperator.AreEqual, null ,"AccountId" ]
                }
            } , reportConfigById.classType, "Created By You");
            CreateReportConfig(groupId,profileBaseInfo.createByOther, 1202, new ()
            {
                {
                    "createdBy", [ComparisonOperator.AreNotEqual, null ,"AccountId" ]
                }
            }, reportConfigById.classType, "Shared To You");
        }
    }
    
   
    /// <summary>
    /// Stores a single report config under a fixed id, pointing at the group through its groupId
    /// dynamic segment. Once it exists, later profiles reuse it, so its name keeps the display name
    /// of the first profile that created it. Failures are logged and swallowed.
    /// </summary>
    private static void CreateParentReportId(int groupId, ConfigurationProfileBaseInfo profileBaseInfo)
    {
        try
        {
            var reportId = 11111111;
            var reportConfig = new ReportConfig();
            if(ReportConfigCache.Get(reportId, 0) is not null )
            {
                reportConfig = ReportConfigCache.Get(reportId, 0);
            }
            else
            {
                reportConfig.reportId = reportId;
                reportConfig.reportName =  profileBaseInfo.displayName + " parentReportId";
                reportConfig.reportType = ProfiledAttributesConfigTypes.ReportGroup;
                reportConfig.dynamicSegments = new()
                {
                    {"groupId", groupId},
                };
                reportConfig.persistentModel = "";
                ReportConfigCache.Put(reportConfig);
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
       
    }

    /// <summary>
    /// Builds or refreshes the report under the profile's reportId so it reads from a merged view
    /// of the profile class joined to ConfigurationProfileDelegation on profileId and profileType.
    /// Nothing happens when reportId is 0 or when the cached config's persistentModel already
    /// contains "Dynamic". A cached config with a null persistentModel throws at Contains, and that
    /// exception is logged by the catch below.
    /// </summary>
    private static void CreateDynamicReport(ConfigurationProfileBaseInfo profileBaseInfo)
    {
        try
        {
            var reportId = profileBaseInfo.reportId;
            if(reportId == 0)
                return;
            
            
            var reportConfig = ReportConfigCache.Get(reportId);
            
            if (reportConfig is not null && reportConfig.persistentModel.Contains("Dynamic"))
            {
                return;
            }
            
            if (reportConfig is null)
            {
                reportConfig = new ();
                reportConfig.reportId = reportId;
            }
            
            var constraints = new Dictionary<string, Dictionary<string, string>>();
            constraints.Add(typeof(ConfigurationProfileDelegation).FullName, new()
                {
                    {"profileId", "profileId"},
                    {"profileType", "profileType"},
                });
            
            // For example, cpiName "Foo" gives the model name "CpiDelegationFoo".
            var persistentModel = "CpiDelegation" + profileBaseInfo.cpiName;

            var needsToBePersistedIntoCache = false;
            
                var viewInfo = new DynamicTableInfo(profileBaseInfo.classType, constraints
                , persistentModel
                , true);
                
                // If the model type is already registered and the view definition is unchanged,
                // the caches are still re-persisted. Otherwise the type and view are rebuilt, and
                // persisting depends on whether that rebuild succeeds.
                if (ReportConfigCache.GetPersistentModelType(persistentModel) is not null && !viewInfo.viewInfo.hasDpmChanged())
                {
                    needsToBePersistedIntoCache = true;
                }else
                    needsToBePersistedIntoCache = DynamicPersistentModelHelper.CreateTypeAndView(viewInfo.viewInfo);
                if(needsToBePersistedIntoCache)
                {
                    var allLatest2Versions = new List<string>();
                    allLatest2Versions.Add(profileBaseInfo.classType);
                    allLatest2Versions.Add(typeof(ConfigurationProfileDelegation).FullName);

                    DynamicPersistentModelHelper.PersistDynamicPersistentModelCaches(allLatest2Versions, viewInfo.viewInfo,
                        new()
                        {
                            primaryParent = profileBaseInfo.classType, constraints = constraints,
                            persistentModel = viewInfo.viewInfo.persistentModelName
                        }, null, false, DynamicPersistentModelCategory.MergedView, true);
                }

           
            // The view's model name is assigned even when persisting was skipped.
            reportConfig.persistentModel = viewInfo.viewInfo.persistentModelName;
            
            var rulesList = new List<ReportRule>();
            var columnProfileId =
                AttributesCache.GetAttributeInfo(typeof(ConfigurationProfileDelegation).FullName,
                    "id");
            var queryRuleClmnProfileId = new ReportRule();
            queryRuleClmnProfileId.id = columnProfileId.attributeId;
            queryRuleClmnProfileId.propertyName = columnProfileId.attributeName;
            queryRuleClmnProfileId.condition = (int)ComparisonOperator.AreEqual;
            queryRuleClmnProfileId.valueMask = "AccountId";
            rulesList.Add(queryRuleClmnProfileId);
            
            var columnIsdefault =
                AttributesCache.GetAttributeInfo(profileBaseInfo.classType,
                    "isDefault");
            var queryRuleClmnIsdefault = new ReportRule();
            queryRuleClmnIsdefault.id = columnIsdefault.attributeId;
            queryRuleClmnIsdefault.propertyName = columnIsdefault.attributeName;
            queryRuleClmnIsdefault.condition = (int)ComparisonOperator.AreEqual;
            queryRuleClmnIsdefault.value = "false";
            
            reportConfig.queryRuleDefaultFilters = QueryGenerator.CreateQueryRuleFromReportRulesList(rulesList, CriteriaType.AND);
            ReportConfigCache.Put(reportConfig);
            
        }
        catch(Exception ex)
        {
            Log.Exception(ex, profileBaseInfo?.ToJsonString() ?? "");
        }
    }

    /// <summary>
    /// Registers a delegation control whose id and name come from the profile row and whose data
    /// source is the resolved class type. When the class has global identifiers on profileId, those
    /// identifiers and the profileType ones become delegation keys. The profileId key depends on
    /// the profileType key, and both map to ConfigurationProfileDelegation's columns. An
    /// unresolvable class type makes Type.GetType return null, and the FullName access below then
    /// throws to the caller.
    /// </summary>
    public static void CreateDelegation(ConfigurationProfileBaseInfo profileBaseInfo)
    {
    
        var delegation = new DelegationControl();
        delegation.id = profileBaseInfo.id;
        delegation.name = profileBaseInfo.delegationName;
        delegation.dataSource = Type.GetType(profileBaseInfo.classType);
        delegation.hasGrouping = false;
        var attr_profileId = AttributesCache.GetAttributeInfo(delegation.dataSource.FullName, "profileId");
        var attr_profiletype = AttributesCache.GetAttributeInfo(delegation.dataSource.FullName, "profileType");
        
        var profileIdDel =
            AttributesCache.GetAttributeInfo(typeof(ConfigurationProfileDelegation).FullName, "profileId");
        var profileTypeDel =
            AttributesCache.GetAttributeInfo(typeof(ConfigurationProfileDelegation).FullName, "profileType");
        delegation.delegationPropIds ??= [];
        List<string> rowAffected = [];
        
        if (attr_profileId?.globalIdentifier is not null)
        {
            var delegationPropIds =
                ImmutableHashSet.ToImmutableHashSet(attr_profileId.globalIdentifier);
            // The immutable set removes duplicate identifiers before they become the property id
            // list.
            delegation.delegationPropIds = [..delegationPropIds];
            rowAffected.AddRange(attr_profileId.globalIdentifier);
            rowAffected.AddRange(attr_profiletype.globalIdentifier);
            DelegationManager.RegisterDependentKeys(attr_profileId.globalIdentifier.First(),
                [attr_profiletype.globalIdentifier.First()]);
            GlobalAttributeReference.Add(typeof(ConfigurationProfileDelegation), attr_profileId.globalIdentifier.First(), profileIdDel.attributeId);
            GlobalAttributeReference.Add(typeof(ConfigurationProfileDelegation), attr_profiletype.globalIdentifier.First(), profileTypeDel.attributeId);
        }

        DelegationManager.RegisterDelegationControl(delegation, Zalmevan.Configurations.Enums.ModulesEnum.ProductCore);
        foreach (string key in rowAffected)
        {
            DelegationMapping.Add(delegation.dataSource, key);
        }
        
        // Mappings recorded earlier for this delegation name, in lowercase, are replayed now that
        // the control exists.
        foreach (var (type, properties) in DelegationMapping.DelegationControlMissingCache[
                     profileBaseInfo.delegationName.ToLower()])
        {
            foreach (var prop in properties)
            {
                DelegationMapping.Add(type, prop);
            }
        }
        
        // Adds one tab and one picker filter per module category, 4 and 40.
        if (profileBaseInfo.isRoleCreationTab)
        {
            List<int> moduleCategories = [4,40];
            foreach (var moduleCategory in moduleCategories)
            {
                var tab = new RoleTemplateCategory.Tab
                {
                    moduleCategoryId = moduleCategory,
                    tabId = delegationTabs.Where(x => x.moduleCategoryId == moduleCategory).Count() + 1,
                    name = profileBaseInfo.displayName.Trim(),
                    delegationId = delegation.id,
                    description = "Delegate access to " + profileBaseInfo.displayName.Trim(),
                    imageClass = "custom-icon-bot-node-semi-medium",
                    hiddenRuleModes = new()
                    {
                        RuleModes.AdvancedCR,
                        RuleModes.Default,
                    },
                    reportId = profileBaseInfo.delegationReportId
                };

                var filter = new DelegationFilterCategory
                {
                    moduleCategoryId = tab.moduleCategoryId,

                    tabId = tab.tabId,
                    delegationId = tab.delegationId,
                    templateId = tab.delegationId + tab.delegationId,
                    filterPersistentModel = Type.GetType(profileBaseInfo.classType).FullName,
                    reportId = tab.reportId,
                    filterName = "By " + profileBaseInfo.displayName.Trim() + " Name",
                    defaultColumn = "name",
                    isPickerMode = true
                };
                tab.filterCategories ??= [];
                delegationTabs.Add(tab);
                delegationDefaultFilters.Add(filter);
            }
        }
       
    }
    
    /// <summary>
    /// Returns null when the class type is absent. It also returns null after logging when Load has
    /// not run (a null dictionary) or when classType is null.
    /// </summary>
    public static ConfigurationProfileBaseInfo GetConfigByClassType(string classType)
    {
        try
        {
            if (cacheByClassType.ContainsKey(classType))
                return cacheByClassType[classType];
            return null;
        }
        catch(Exception e)
        {
            Log.Exception(e);
            return null;
        }
    }
    
    /// <summary>
    /// Resolves the profile type to its class type, then to the row. A missing key at either step
    /// throws KeyNotFoundException, which is logged and turned into null.
    /// </summary>
    public static ConfigurationProfileBaseInfo GetConfigByProfileType(int profileType)
    {
        try
        {
            return cacheByClassType[cacheByProfileType[profileType]];
        }
        catch(Exception e)
        {
            Log.Exception(e);
            return null;
        }
    }
}
