/*
 * Drives the Office 365 plugin through the host application's lifecycle: the host calls the
 * overrides for start, first-time setup, patching, daily maintenance, licensing and job
 * pause/resume. OnApplicationStart runs Initialize, which reads many spreadsheets from the
 * plugin's config directory and registers caches, value transformers, PuRules, report configs,
 * handlers and sync jobs, with version and hotfix patch steps placed before and after that
 * loading. AfterApplicationStart then loads the sidebar, templates, dashboards, workflows and
 * explorer and runs the post-patch steps. The isPatch field, set only by OnPatch, changes what
 * both start methods do, so it has effect only when OnPatch runs before them. CreateTableIndexes
 * builds database indexes once through a batch tracker: on a new thread during a normal start, and
 * on the calling thread during first-time setup.
 */
namespace Zalmevan.Office365;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Utils.nHibernate;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Azure.Msol.PersistentObjects;
using Zalmevan.Office365.ChangeManagement;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Exchange;
using Zalmevan.Office365.Exchange.Operations;
using Zalmevan.Office365.Exchange.Operations.Reporting;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;
using Zalmevan.Office365.Helpers;
using Zalmevan.Office365.Mgmt.Functions.Config;
using Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject;
using Zalmevan.Office365.MicrosoftTeam.Chat.Helpers;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Presence;
using Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Presence.TeamsPresenceSync_test;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.Operations.Activity;
using Zalmevan.Office365.Operations.Activity.Configurations;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Activity.Statistics;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.Graph.Photo;
using Zalmevan.Office365.Operations.Graph.TeamsSync;
using Zalmevan.Office365.Operations.Helper;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Mailing;
using Zalmevan.Office365.Operations.O365Handler;
using Zalmevan.Office365.Operations.Outlook;
using Zalmevan.Office365.Operations.Reporter;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Devices;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.SharePointCloudStorage.Operations;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.Office365.Operations.TeamsBot.Messenger;
using Zalmevan.Office365.Operations.TeamsBot.Setup;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Patch;
using Zalmevan.Office365.SharePoint.PersistentObjects;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.AutomatedDataCollection.JoinedSubClassMapping;
using Zalmevan.ProductCore.DataBase.Pgsql;
using Zalmevan.ProductCore.Entity;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.CustomAttributeValues;
using Zalmevan.ProductCore.Essentials.CustomAttributeValues;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;
using Zalmevan.ProductCore.Essentials.Dashboard;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.DynamicTable;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Maintenance;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Template;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;
using Zalmevan.ProductCore.Essentials.MigrationHandler;
using Zalmevan.ProductCore.Essentials.Office365Handler;
using Zalmevan.ProductCore.Essentials.OnDemandAction;
using Zalmevan.ProductCore.Essentials.ProductLabels;
using Zalmevan.ProductCore.Essentials.ProductSearch;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Audit;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Settings;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Operation;
using Zalmevan.ProductCore.Essentials.SlidingBanners;
using Zalmevan.ProductCore.Essentials.TeamsBot.Config;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Helpers.Patch;
using Zalmevan.ProductCore.Helpers.Patch.Hotfix;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.AggregationFrameWork;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.ExcelSource;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.Persistence.Utils;

/// <summary>
/// plugin state controller for Office 365
/// </summary>
public class Office365PluginStateController : PluginStateController, IMicroservicePlugin
{
    /// <summary>
    /// Set to true by OnPatch and never set back to false in this class. Initialize reads it to
    /// pick between resetting UI tips (patch) and the background user-GUID update (no patch), and
    /// passes it to both DefaultRolesLoader calls. AfterApplicationStart reads it only to log a
    /// progress message.
    /// </summary>
    bool isPatch = false;

    public override void OnApplicationStart()
    {
        // Initialize already catches and logs its own failures, so this catch only takes
        // exceptions that still escape it, and keeps them from stopping application start.
        try
        {
            Log.Info("Invoke");
            // Called with firstTimeSetup left false, so the pre-load patch, the hotfix pre-patch,
            // the index-creation thread and the later DoPatch/Patch steps all run.
            Initialize();
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
    }

    public override void AfterApplicationStart()
    {
        // Runs after Initialize has loaded the delegation control and config caches, and uses
        // Office365DelegationControl.Tenant.id and the plugin config directory as Initialize does.
        // isFirstTimeSetup is passed on unchanged.
        SidebarLinks.PrepareO365Links(ModulesEnum.Office365, Office365DelegationControl.Tenant.id, Plugin.Office365.configDirectory, isFirstTimeSetup, true);
        ManagementObjectTemplateManager.Load(ModulesEnum.Office365, Office365DelegationControl.Tenant.id, Plugin.Office365.configDirectory);
        // DynamicColumns.xls supplies two sheets, DynamicColumnsConfig and MergeColumnConfig, so
        // both caches below read the same file under the Office 365 product name.
        var dynamicColumnsFilePath = Plugin.Office365.configDirectory + @"/DynamicColumns.xls";
        DynamicColumnsCache.Load(dynamicColumnsFilePath, "DynamicColumnsConfig", ProductNameConstants.ProductNameOffice365);
        MergedHeadersCache.Load(dynamicColumnsFilePath, "MergeColumnConfig", ProductNameConstants.ProductNameOffice365);
        Mgmt.Functions.SharePointCloudSiteStatusUpdater.StartIfSpoStorageIsSetup();
        TeamsReactionsHelper.Initialize();

        // The unbraced if covers only the Log.Info call. The dashboard, workflow, explorer and
        // post-patch steps below run whether or not this start is a patch.
        if (isPatch)
            //patch progress message start
            Log.Info("Patching ReportBoard & Product LHS...");

        // Dashboard definitions come from these two management folders. The list is passed along
        // with the config directory and the plugin.
        var mgmtFilePaths = new List<string>() { "/CustomDashboards", "/management/portal" };
        DashboardHelper.Initialize(Plugin.Office365.configDirectory, mgmtFilePaths, Plugin.Office365, 1);
        WorkflowLoader.LoadWorkflows(Plugin.Office365.configDirectory + @"/management/WorkflowJson");
        ProductCore.Essentials.Explorer.Explorer.LoadExplorer(ModulesEnum.Office365, Office365DelegationControl.Tenant.id, Plugin.Office365.configDirectory);
        // Third and last stage of patching: the pre-load and pre-patch steps run early in
        // Initialize, DoPatch/Patch run near its end, and these post-patch hooks run only after
        // all UI configuration above has loaded.
        VersionPatchHandler.DoPostPatch(Plugin.Office365.name);
        HotfixPatchHandler.PostPatch(Plugin.Office365.name);
    }

    /// <summary>
    /// No work is needed after start. All loading is done in OnApplicationStart and
    /// AfterApplicationStart.
    /// </summary>
    public override void PostApplicationStart()
    {
    }

    /// <summary>
    /// Method for all one time initialisation work
    /// </summary>
    private void Initialize(bool firstTimeSetup = false)
    {

        // Every step shares this one try. The first exception that is not caught inside a step
        // skips all later steps, including the sync job setup at the end, and is only logged by
        // the catch below.
        try
        {
            Log.Info("invoke");
            // Runs before the many calls below that read Office365DelegationControl.Tenant.id
            // (function, report config and dashboard loading) and before the monitoring entity
            // config is loaded.
            Office365DelegationControl.Initialize();
            MonitoringEntityConfig.Load(Plugin.Office365.configDirectory + @"/monitoringEntityConfig.xls");

            // A normal start runs the pre-load patch, the hotfix pre-patch and the background
            // index build. First-time setup calls VersionPatchHandler.NoPatch instead, and
            // OnFirstTimeSetup has already built the indexes on its own thread before calling
            // Initialize(true).
            if (!firstTimeSetup)
            {
                // SpodPatch is applied only when the "patch" config value reads true. A false
                // value skips it.
                if (AppConfig.ReadConfig<bool>("patch"))
                    SpodPatch.Apply();

                // Pre-load patch steps run here, before any of the attribute, PuRule and report
                // config loading that follows. The matching DoPatch/Patch calls run only after all
                // of that loading.
                VersionPatchHandler.DoPreLoadPatch(Plugin.Office365.name);
                HotfixPatchHandler.PrePatch(Plugin.Office365.name);
                // A new Thread is a foreground thread by default, so it runs alongside the rest of
                // Initialize. Its bool result is discarded, and an exception thrown on it is not
                // caught by the surrounding try.
                new Thread(() => { CreateTableIndexes(); }).Start();
            }
            else
                VersionPatchHandler.NoPatch(Plugin.Office365.name);
           
            // The cache is initialized before a new ServiceApplicationInfoCache instance is
            // registered as the token provider on the next line.
            ServiceApplicationInfoCache.Initialize();
            Services.RegisterTokenProvider(new ServiceApplicationInfoCache());
            Util.ExchPsClient.SetExecutionPolicy();
            InitializeO365Settings.Initialize();
            O365LicenseModule.Initialize();
            O365LicenseComponents.DefineLicenseRequirement();
            // Both registrations are keyed to TenantInfo: one adds an action to run after add-on
            // expiry, the other adds a validator that EntityTracker calls for tenant tracking.
            AddOn.RegisterAfterExpiryAction(typeof(TenantInfo).FullName, TenantManagement.AfterTenantsExpiry);
            EntityTracker.RegisterValidator<TenantInfo>(TenantManagement.ValidateTenantsToBeExcluded);
            // Auth info caches are set up before the value transformers, attribute caches and sync
            // jobs that follow.
            AzureAppAuthInfoCache.Initialize();          
            ServiceAppAuthInfoCache.Initialize();

            //initialize Valuetransformers
            Office365ValueTransformer.PreInitializer();
            // The five value transformers are pre-initialized here, ahead of the attribute and
            // report caches. AuditValueTransformer is registered again later through
            // OnDemandInitializer.
            ExchOnlineValueTransformer.PreInitializer();
            MSGraphValueTransformer.PreInitializer();
            AuditValueTransformer.PreInitializer();
            SharePointOnlineValueTransformer.PreInitializer();

            //initialize product search
            ProductSearchSettings.AddConfiguration("TopProductLinks", ProductSearchSettings.ProductLinksUsage, InstallationConfig.ProductNameOffice365, default, 100, true, false);
            //siteManagement object
            ManagementObjectManager.AddGeneralDefinition("O365.Tenant:Id", typeof(int));
            // Both identifiers are defined with int type. "O365.Tenant:Id" is also registered as a
            // tenant-id global identifier in the aggregation setup further down.
            ManagementObjectManager.AddGeneralDefinition("Droid.Etl:id", typeof(int));

            // Initilaize Office365 Dependency Types
            Office365DependencyType.Initialize();

            //save computed filters info of o365
            var filterConfigFile = Plugin.Office365.configDirectory + @"/reportsFilter.xls";
            // Default report filters are saved from reportsFilter.xls before the report configs
            // that use filters are registered.
            CustomFilterFormatFromJson.SaveDefaultFiltersFromPlugins(filterConfigFile);

            // Maps management classes to persistent types using templateInfo.xls.
            ManagementClassAndPersistentLink.Load(Plugin.Office365.configDirectory + @"/management/templateInfo.xls");
            // This plugin's own assembly. Some attribute and report config loads below pass it in
            // place of one specific root type.
            var pagedEntityAssembly = GetType().Assembly;

            // Global attributes load at once here. Each per-area cache after it is registered
            // through OnDemandInitializer.Load under its own profile key, and is built from one
            // xls file, a category name, and either a root type or the plugin assembly.
            var attributesConfigFile = Plugin.Office365.configDirectory + @"/globalAttributesConfig.xls";
            AttributesCache.LoadGlobalAttributeConfigCache(attributesConfigFile);
            attributesConfigFile = Plugin.Office365.configDirectory + @"/directoryObjects.xls";
            // attributesConfigFile is reused for each file. Each AttributesCache gets the path
            // when it is constructed, so assigning the variable again afterwards does not change
            // caches already built.
            OnDemandInitializer.Load<AttributesCache>(new OnDemandInitializerContextProfile("o365_directoryObjects_azure", new AttributesCache(attributesConfigFile, "azure", typeof(Operations.Reporter.Azure.DirectoryObject.DirectoryObject))));
            attributesConfigFile = Plugin.Office365.configDirectory + @"/RwsReportObjects.xls";
            OnDemandInitializer.Load<AttributesCache>(new OnDemandInitializerContextProfile("o365_RwsReportObjects_exchange", new AttributesCache(attributesConfigFile, "exchange", pagedEntityAssembly)));
            attributesConfigFile = Plugin.Office365.configDirectory + @"/msolDirectoryObjects.xls";
            OnDemandInitializer.Load<AttributesCache>(new OnDemandInitializerContextProfile("o365_msolDirectoryObjects_msoldo", new AttributesCache(attributesConfigFile, "msoldo", typeof(Azure.Msol.PersistentObjects.MsolDirectoryObject))));
            attributesConfigFile = Plugin.Office365.configDirectory + @"/spoReportObjects.xls";
            OnDemandInitializer.Load<AttributesCache>(new OnDemandInitializerContextProfile("o365_spoReportObjects_spo", new AttributesCache(attributesConfigFile, "spo", typeof(SharePoint.PersistentObjects.SpoSite))));
            attributesConfigFile = Plugin.Office365.configDirectory + @"/spodPermissionReportObjects.xls";
            OnDemandInitializer.Load<AttributesCache>(new OnDemandInitializerContextProfile("o365_spodPermissionReportObjects_spodPermissionReportObjects", new AttributesCache(attributesConfigFile, "spodPermissionReportObjects", typeof(SharePoint.Operations.SharePointPermissionReporting.Collections.DriveItem))));
            attributesConfigFile = Plugin.Office365.configDirectory + @"/auditRecords.xls";
            OnDemandInitializer.Load<AttributesCache>(new OnDemandInitializerContextProfile("o365_auditRecords_audit", new AttributesCache(attributesConfigFile, "audit", typeof(AuditRecord))));
            attributesConfigFile = Plugin.Office365.configDirectory + @"/exoReportObjects.xls";
            OnDemandInitializer.Load<AttributesCache>(new OnDemandInitializerContextProfile("o365_exoReportObjects_exo", new AttributesCache(attributesConfigFile, "exo", typeof(Exchange.PersistentObjects.Mailbox))));
            attributesConfigFile = Plugin.Office365.configDirectory + @"/usageReportObjects.xls";
            OnDemandInitializer.Load<AttributesCache>(new OnDemandInitializerContextProfile("o365_usageReportObjects_usageReport", new AttributesCache(attributesConfigFile, "usageReport", typeof(Operations.Reporter.MicrosoftGraph.ReportObject.UsageReport))));
            attributesConfigFile = Plugin.Office365.configDirectory + @"/settingsObjects.xls";
            OnDemandInitializer.Load<AttributesCache>(new OnDemandInitializerContextProfile("o365_settingsObjects_o365SettingsObjs", new AttributesCache(attributesConfigFile, "o365SettingsObjs", pagedEntityAssembly)));
            attributesConfigFile = Plugin.Office365.configDirectory + @"/TeamsReportObjects.xls";
            OnDemandInitializer.Load<AttributesCache>(new OnDemandInitializerContextProfile("o365_TeamsReportObjects", new AttributesCache(attributesConfigFile, "reportsAPI", typeof(MicrosoftTeam.PersistentObjects.ReportsAPI))));
            attributesConfigFile = Plugin.Office365.configDirectory + @"/TeamsAdvancedReportObject.xls";
            OnDemandInitializer.Load<AttributesCache>(new OnDemandInitializerContextProfile("o365_TeamsAdvancedReportObject", new AttributesCache(attributesConfigFile, "chatReports", pagedEntityAssembly)));
            attributesConfigFile = Plugin.Office365.configDirectory + @"/monitoringEntityObjects.xls";
            OnDemandInitializer.Load<AttributesCache>(new OnDemandInitializerContextProfile("o365_monitoringEntityObjects_monitoringEntity", new AttributesCache(attributesConfigFile, "monitoringEntity", pagedEntityAssembly)));
            attributesConfigFile = Plugin.Office365.configDirectory + @"/emailAnalyticsReportObject.xls";
            OnDemandInitializer.Load<AttributesCache>(new OnDemandInitializerContextProfile("o365_emailAnalyticsReportObject_emailAnalyticsReport", new AttributesCache(attributesConfigFile, "emailAnalyticsReport", pagedEntityAssembly)));

            // Prepare attributes cache for lazy loaded classes
            AttributesCache.PrepareCacheForLazyLoadedClasses();

            //Load deprecated Attributes for object from xls files
            DeprecatedAttributesCache.Intialize(Plugin.Office365.configDirectory + @"/deprecatedAttributes.xls");

            //functions
            FunctionManager.Load(ModulesEnum.Office365, Office365DelegationControl.Tenant.id, Plugin.Office365.configDirectory + @"/management/managementFunctions.xls", isFirstTimeSetup, 1);

            //PuRule
            if (AppConfig.ReadConfig<bool>("dev"))
            {
                // Only in dev config: existing PuRule data is deleted with forceDeleteAll false.
                // The condition below is then also true, so the rules are synced again from
                // PuRules.xls in the same start.
                PuRule.DeleteAllPuRuleStuff(false, forceDeleteAll: false);
            }
            // The xls-to-rule sync runs only on first setup or in dev config. On any other start
            // this block is skipped, and only the LoadPuRuleAttributesFromXls calls below run. The
            // same sync can also be started through LoadAllPuRulesXls.
            if (isFirstTimeSetup || AppConfig.ReadConfig<bool>("dev"))
            {
                // The sync method is found by reflection using the name "SyncFromXlsByModule".
                // Renaming or overloading it would make GetMethod return null or throw an
                // ambiguous-match error. The three workload profiles differ only in sheet names
                // and attribute file.
                PuRule.LoadRuleAlone(Plugin.Office365.configDirectory + @"/PuRules.xls", nameof(PuRule));
                //sharepoint
                OnDemandInitializer.Load<OnDemandInitializerDefaultLoader>(new OnDemandInitializerDefaultLoaderContextProfile("o365_purule_sharepoint_config", typeof(PuRule).GetMethod("SyncFromXlsByModule"), new object[] { AuditDataModule.Office365, Plugin.Office365.configDirectory + @"/PuRules.xls", "SharePointPuRule", "SharePointSubPuRule", Plugin.Office365.configDirectory + @"/SharePointPuRuleTableAttributes.xls" }));
                //exchange
                OnDemandInitializer.Load<OnDemandInitializerDefaultLoader>(new OnDemandInitializerDefaultLoaderContextProfile("o365_purule_exchange_config", typeof(PuRule).GetMethod("SyncFromXlsByModule"), new object[] { AuditDataModule.Office365, Plugin.Office365.configDirectory + @"/PuRules.xls", "ExchangePuRule", "ExchangeSubPuRule", Plugin.Office365.configDirectory + @"/ExchangePuRuleTableAttributes.xls" }));
                //azureAD
                OnDemandInitializer.Load<OnDemandInitializerDefaultLoader>(new OnDemandInitializerDefaultLoaderContextProfile("o365_purule_azuread_config", typeof(PuRule).GetMethod("SyncFromXlsByModule"), new object[] { AuditDataModule.Office365, Plugin.Office365.configDirectory + @"/PuRules.xls", "AzureADPuRule", "AzureADSubPuRule", Plugin.Office365.configDirectory + @"/AzureADPuRuleAttributes.xls" }));
            }

            // Load complete prerequisite info for each PuRule
            PuRule.LoadPuRuleAttributesFromXls(AuditDataModule.Office365, Plugin.Office365.configDirectory + @"/PuRules.xls", "SharePointPuRule", "SharePointSubPuRule", Plugin.Office365.configDirectory + @"/SharePointPuRuleTableAttributes.xls");
            // Runs on every start. Each workload reads its rule and sub-rule sheets from
            // PuRules.xls, plus its own table-attributes file.
            PuRule.LoadPuRuleAttributesFromXls(AuditDataModule.Office365, Plugin.Office365.configDirectory + @"/PuRules.xls", "ExchangePuRule", "ExchangeSubPuRule", Plugin.Office365.configDirectory + @"/ExchangePuRuleTableAttributes.xls");
            PuRule.LoadPuRuleAttributesFromXls(AuditDataModule.Office365, Plugin.Office365.configDirectory + @"/PuRules.xls", "AzureADPuRule", "AzureADSubPuRule", Plugin.Office365.configDirectory + @"/AzureADPuRuleAttributes.xls");
            // Four profiles are saved, all pointing at PuRule.Initialize(Office365, true). Only
            // the keys differ, and license analytics has a profile here but no sync profile above.
            OnDemandInitializer.SaveConfigLoadOnActivation<OnDemandInitializerDefaultLoader>(new OnDemandInitializerDefaultLoaderContextProfile("o365_purule_sharepoint_config_purule_initialize", typeof(PuRule).GetMethod("Initialize"), new object[] { AuditDataModule.Office365, true }));
            OnDemandInitializer.SaveConfigLoadOnActivation<OnDemandInitializerDefaultLoader>(new OnDemandInitializerDefaultLoaderContextProfile("o365_purule_exchange_config_purule_initialize", typeof(PuRule).GetMethod("Initialize"), new object[] { AuditDataModule.Office365, true }));
            OnDemandInitializer.SaveConfigLoadOnActivation<OnDemandInitializerDefaultLoader>(new OnDemandInitializerDefaultLoaderContextProfile("o365_purule_license_analytics_config_purule_initialize", typeof(PuRule).GetMethod("Initialize"), new object[] { AuditDataModule.Office365, true }));
            OnDemandInitializer.SaveConfigLoadOnActivation<OnDemandInitializerDefaultLoader>(new OnDemandInitializerDefaultLoaderContextProfile("o365_purule_azuread_config_purule_initialize", typeof(PuRule).GetMethod("Initialize"), new object[] { AuditDataModule.Office365, true }));
            // HasConfig is checked first, so ReadConfig runs only when the CollectPolicy key
            // exists. Both policy loaders then read the same O365PolicyObjects.xls.
            if (AppConfig.HasConfig("CollectPolicy") && AppConfig.ReadConfig<bool>("CollectPolicy"))
            {
                CreateDPMFromXLS.Load(Plugin.Office365.configDirectory + @"/O365PolicyObjects.xls");
                CollectionSource.Initialize(Plugin.Office365.configDirectory + @"/O365PolicyObjects.xls");
            }

            //Aggregation
            StatsInfo.Initialize(Plugin.Office365.configDirectory + "/statObjects.xls", ProductNameConstants.ProductNameOffice365);
            // load assocciatedRuleAttributeMapping
            AssociatedRuleAttributeMapping.Initialize();
            // PuRule.Initialize is called directly here, after the rule attributes are loaded. The
            // next line then sets the Office 365 interlink list to a new empty list, replacing any
            // entry already under that key.
            PuRule.Initialize(AuditDataModule.Office365, false, false);
            PuRulesCache.interlinkUpdateReportConfigs[AuditDataModule.Office365] = new List<int>();
            // These run after StatsInfo.Initialize and the optional CreateDPMFromXLS.Load.
            // CreateDPMFromXLS.AddAttributesToCache runs even when CollectPolicy skipped the load.
            StatsInfo.AddAttributesToCache();
            CreateDPMFromXLS.AddAttributesToCache();
            //ChangeTrack
            SnapshotMetaInfo.Initialize(Plugin.Office365.configDirectory + @"/ChangeMangement/MetaInfoTable.xls");
            // One change-tracking profile per workload: Azure AD, Teams, SharePoint and Exchange.
            // Each binds ChangeTrackPersistent.Initialize, found by reflection, to its CM*.xls
            // file and the matching AuditDataModule. Paths must match the "ChangeMangement" folder
            // name exactly as written.
            OnDemandInitializer.Load<OnDemandInitializerDefaultLoader>(new OnDemandInitializerDefaultLoaderContextProfile("o365_changetrack_azuread_config", typeof(ChangeTrackPersistent).GetMethod("Initialize"), new object[] { Plugin.Office365.configDirectory + @"/ChangeMangement/CMAzureAD.xls", AuditDataModule.AzureAD }));
            OnDemandInitializer.Load<OnDemandInitializerDefaultLoader>(new OnDemandInitializerDefaultLoaderContextProfile("o365_changetrack_teams_config", typeof(ChangeTrackPersistent).GetMethod("Initialize"), new object[] { Plugin.Office365.configDirectory + @"/ChangeMangement/CMTeams.xls", AuditDataModule.Teams }));
            OnDemandInitializer.Load<OnDemandInitializerDefaultLoader>(new OnDemandInitializerDefaultLoaderContextProfile("o365_changetrack_sharepoint_config", typeof(ChangeTrackPersistent).GetMethod("Initialize"), new object[] { Plugin.Office365.configDirectory + @"/ChangeMangement/CMSharePoint.xls", AuditDataModule.Sharepoint }));
            OnDemandInitializer.Load<OnDemandInitializerDefaultLoader>(new OnDemandInitializerDefaultLoaderContextProfile("o365_changetrack_exchange_config", typeof(ChangeTrackPersistent).GetMethod("Initialize"), new object[] { Plugin.Office365.configDirectory + @"/ChangeMangement/CMExchange.xls", AuditDataModule.Exchange }));
            // Registers PrimaryKeyParse as the primary-key parser type for the Office 365 module.
            PrimaryKeyHandler.AddParseType(ModulesEnum.Office365, typeof(PrimaryKeyParse));
            //create index for change management tables
            O365ChangeManagementTableIndex.CreateIndexes();
            //ReportConfig
            var configFile = Plugin.Office365.configDirectory + @"/azureReportConfig.xls";
            // Eight report files (azure, exchange, audit, spo, yammer, teams, onedrive, general)
            // each register their "reportAttributesConstraint" sheet here. The same files are read
            // again below for the "reportConfig" and "reportAttributesConfig" sheets.
            OnDemandInitializer.Load<ReportAttributesConstraintCache>(new OnDemandInitializerContextProfile("o365_reportAttributesConstraint_azure", new ReportAttributesConstraintCache() { filePath = configFile, sheetName = "reportAttributesConstraint" }));
            configFile = Plugin.Office365.configDirectory + @"/exchangeReportConfig.xls";
            OnDemandInitializer.Load<ReportAttributesConstraintCache>(new OnDemandInitializerContextProfile("o365_reportAttributesConstraint_exchange", new ReportAttributesConstraintCache() { filePath = configFile, sheetName = "reportAttributesConstraint" }));
            configFile = Plugin.Office365.configDirectory + @"/auditReportConfig.xls";
            OnDemandInitializer.Load<ReportAttributesConstraintCache>(new OnDemandInitializerContextProfile("o365_reportAttributesConstraint_audit", new ReportAttributesConstraintCache() { filePath = configFile, sheetName = "reportAttributesConstraint" }));
            configFile = Plugin.Office365.configDirectory + @"/spoReportConfig.xls";
            OnDemandInitializer.Load<ReportAttributesConstraintCache>(new OnDemandInitializerContextProfile("o365_reportAttributesConstraint_spo", new ReportAttributesConstraintCache() { filePath = configFile, sheetName = "reportAttributesConstraint" }));
            configFile = Plugin.Office365.configDirectory + @"/yammerReportConfig.xls";
            OnDemandInitializer.Load<ReportAttributesConstraintCache>(new OnDemandInitializerContextProfile("o365_reportAttributesConstraint_yammer", new ReportAttributesConstraintCache() { filePath = configFile, sheetName = "reportAttributesConstraint" }));
            configFile = Plugin.Office365.configDirectory + @"/teamsReportConfig.xls";
            OnDemandInitializer.Load<ReportAttributesConstraintCache>(new OnDemandInitializerContextProfile("o365_reportAttributesConstraint_teams", new ReportAttributesConstraintCache() { filePath = configFile, sheetName = "reportAttributesConstraint" }));
            configFile = Plugin.Office365.configDirectory + @"/onedriveReportConfig.xls";
            OnDemandInitializer.Load<ReportAttributesConstraintCache>(new OnDemandInitializerContextProfile("o365_reportAttributesConstraint_onedrive", new ReportAttributesConstraintCache() { filePath = configFile, sheetName = "reportAttributesConstraint" }));
            configFile = Plugin.Office365.configDirectory + @"/generalReportConfig.xls";
            OnDemandInitializer.Load<ReportAttributesConstraintCache>(new OnDemandInitializerContextProfile("o365_reportAttributesConstraint_general", new ReportAttributesConstraintCache() { filePath = configFile, sheetName = "reportAttributesConstraint" }));

            // View creation and dynamic model setup are grouped into one ExceptionUtil.Try block,
            // apart from the outer try. Inside the lambda, an exception from an earlier view stops
            // the later calls in the block.
            ExceptionUtil.Try(() =>
            {
                UserMFADetailedViewMap.CreateView(-1, -1);
                ExchangeUserViewMap.CreateView();
                AllTenantsViewMap.CreateView();
                // Only in dev mode: views are generated for every joined-subclass mapping, which
                // the warning notes reaches across all assembly types.
                if (AppConfig.IsDevMode)
                {
                    Log.Warn("Dev purpose we are calling JoinedSubClassMapping drop. Which may not be required. Since its trying to build all the assemblies Types ");
                    new JoinedSubClassMappingSqlGenerator().CreateViewsForAllJoinedSubClasses();
                }

                var dynamicPersistentModelFile = Plugin.Office365.configDirectory + @"/dynamicPersistentModelConfigs.xls";
                // The model config file is initialized directly, then registered twice more under
                // separate keys, once for its "general" section and once for its "sharepoint"
                // section.
                DynamicPersistentModelConfigs.Inititalize(dynamicPersistentModelFile);
                OnDemandInitializer.Load<DynamicPersistentModelConfigs>(new OnDemandInitializerContextProfile("o365_dynamicPersistentModelConfigs_general", new[] { dynamicPersistentModelFile, "general" }));
                OnDemandInitializer.Load<DynamicPersistentModelConfigs>(new OnDemandInitializerContextProfile("o365_dynamicPersistentModelConfigs_sharepoint", new[] { dynamicPersistentModelFile, "sharepoint" }));
            });

            MgmtActionBoardItem.LoadBacklinkingFunctions();

            // Sync source metadata is read from syncSource.xls, ahead of the report configs and
            // the sync jobs set up at the end.
            SyncSourceConfig.ReadMeta(Plugin.Office365.configDirectory + @"/syncSource.xls");

            // Read common report configuration (not related to analytical view)
            configFile = Plugin.Office365.configDirectory + @"/azureReportConfig.xls";
            // Each ReportConfigCache load takes the module, tenant id, file, sheet "reportConfig",
            // a list of root types, the product name, an optional assembly and an integer. The
            // integers are azure 1, exchange 3, spo 4, onedrive 5, teams 7, yammer 8, general 9
            // and audit 10. Only exchange and general pass the plugin assembly; the others pass
            // null.
            OnDemandInitializer.Load<ReportConfigCache>(new OnDemandInitializerContextProfile("o365_reportConfig_azure", new ReportConfigCache.LoadParameters(ModulesEnum.Office365, Office365DelegationControl.Tenant.id, configFile, "reportConfig", new List<Type> { typeof(Operations.Reporter.Azure.DirectoryObject.DirectoryObject), typeof(Azure.Msol.PersistentObjects.MsolDirectoryObject) }, InstallationConfig.ProductNameOffice365, null, 1)));
            configFile = Plugin.Office365.configDirectory + @"/exchangeReportConfig.xls";
            OnDemandInitializer.Load<ReportConfigCache>(new OnDemandInitializerContextProfile("o365_reportConfig_exchange", new ReportConfigCache.LoadParameters(ModulesEnum.Office365, Office365DelegationControl.Tenant.id, configFile, "reportConfig", new List<Type> { typeof(BaseReportObject), typeof(Exchange.PersistentObjects.Mailbox),typeof(Operations.Reporter.MicrosoftGraph.ReportObject.UsageReport) }, InstallationConfig.ProductNameOffice365, pagedEntityAssembly, 3)));
            configFile = Plugin.Office365.configDirectory + @"/auditReportConfig.xls";
            OnDemandInitializer.Load<ReportConfigCache>(new OnDemandInitializerContextProfile("o365_reportConfig_audit", new ReportConfigCache.LoadParameters(ModulesEnum.Office365, Office365DelegationControl.Tenant.id, configFile, "reportConfig", new List<Type> { typeof(AuditRecord)}, InstallationConfig.ProductNameOffice365, null, 10)));
            configFile = Plugin.Office365.configDirectory + @"/spoReportConfig.xls";
            OnDemandInitializer.Load<ReportConfigCache>(new OnDemandInitializerContextProfile("o365_reportConfig_spo", new ReportConfigCache.LoadParameters(ModulesEnum.Office365, Office365DelegationControl.Tenant.id, configFile, "reportConfig", new List<Type> { typeof(SharePoint.PersistentObjects.SpoSite),typeof(Operations.Reporter.MicrosoftGraph.ReportObject.UsageReport) }, InstallationConfig.ProductNameOffice365, null, 4)));            
            configFile = Plugin.Office365.configDirectory + @"/yammerReportConfig.xls";
            OnDemandInitializer.Load<ReportConfigCache>(new OnDemandInitializerContextProfile("o365_reportConfig_yammer", new ReportConfigCache.LoadParameters(ModulesEnum.Office365, Office365DelegationControl.Tenant.id, configFile, "reportConfig", new List<Type> { typeof(Operations.Reporter.MicrosoftGraph.ReportObject.UsageReport) }, InstallationConfig.ProductNameOffice365, null, 8)));
            configFile = Plugin.Office365.configDirectory + @"/teamsReportConfig.xls";
            OnDemandInitializer.Load<ReportConfigCache>(new OnDemandInitializerContextProfile("o365_reportConfig_teams", new ReportConfigCache.LoadParameters(ModulesEnum.Office365, Office365DelegationControl.Tenant.id, configFile, "reportConfig", new List<Type> { typeof(Operations.Reporter.MicrosoftGraph.ReportObject.UsageReport), typeof(MicrosoftTeam.PersistentObjects.ReportsAPI), typeof(MicrosoftTeam.Chat.PersistentObjects.Messages) }, InstallationConfig.ProductNameOffice365, null, 7)));
            configFile = Plugin.Office365.configDirectory + @"/onedriveReportConfig.xls";
            OnDemandInitializer.Load<ReportConfigCache>(new OnDemandInitializerContextProfile("o365_reportConfig_onedrive", new ReportConfigCache.LoadParameters(ModulesEnum.Office365, Office365DelegationControl.Tenant.id, configFile, "reportConfig", new List<Type> { typeof(Operations.Reporter.MicrosoftGraph.ReportObject.UsageReport) }, InstallationConfig.ProductNameOffice365, null, 5)));
            configFile = Plugin.Office365.configDirectory + @"/generalReportConfig.xls";
            OnDemandInitializer.Load<ReportConfigCache>(new OnDemandInitializerContextProfile("o365_reportConfig_general", new ReportConfigCache.LoadParameters(ModulesEnum.Office365, Office365DelegationControl.Tenant.id, configFile, "reportConfig", new List<Type> { typeof(Operations.Reporter.MicrosoftGraph.ReportObject.UsageReport) }, InstallationConfig.ProductNameOffice365, pagedEntityAssembly, 9)));

            // Read sub report configuration
            configFile = Plugin.Office365.configDirectory + @"/subReportConfig.xls";
            // Sub reports come from subReportConfig.xls under the "azure" category.
            SubReportsLoader.Load(configFile, "azure", InstallationConfig.ProductNameOffice365, 5);

            // Read report group information
            configFile = Plugin.Office365.configDirectory + @"/reportGroup.xls";
            // Report groups are loaded after all eight reportConfig profiles are registered.
            ReportConfigCache.LoadGroupedReportConfig(configFile);

            CostableEntityLicenser.Initialize();
            EntityTrackingLicensing.Initialize();

            // Uses the product-wide ProductBase.IsInitialSetup check, not this method's
            // firstTimeSetup parameter. The intermediate view tracker is skipped whenever that
            // check returns true.
            if (!ProductBase.IsInitialSetup())
                IntermediateViewTrackerCache.Initialize();
            // Unused dynamic persistent models are cleaned up on every start, after the dynamic
            // model configs above are loaded.
            DynamicPersistentModelUsageTracker.cleanUnusedPersistentModels();

            ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType.BitArrayLength.Initialize();

            Persistence.DBMappings.TempAuditRecordViewMap.CreateView();

            // The aggregation framework is registered inside its own try, so a failure is logged
            // and Initialize goes on. A failure partway, for example in intializeTranformers,
            // still skips every registration after it in this block.
            try
            {
                PeriodicAggregationSourceMapperProvider.init();
                Confugirations.intializeTranformers();
                Confugirations.registerSourceMapperProvider(typeof(PuRuleSourceMapperProvider), new PuRuleSourceMapperProvider());
                Confugirations.registerSourceMapperProvider(typeof(ExcelSourceMapperProvider), new ExcelSourceMapperProvider());
                Confugirations.registerSourceMapperProvider(typeof(CrunchedStatSourceMapperProvider), new CrunchedStatSourceMapperProvider());
                Confugirations.registerSourceMapperProvider(typeof(PeriodicAggregationSourceMapperProvider), new PeriodicAggregationSourceMapperProvider());

                Confugirations.registerCriterionTransformerFunctions(typeof(MultiPropertiesSubqueryExpression), MultiPropertiesSubqueryExpression.MultiPropertiesSubquery);
                Confugirations.registerCriterionTransformerFunctions(typeof(CaseInsensitiveIn), MultiPropertiesSubqueryExpression.caseInsetiveInCriterion);
                Confugirations.registerProjectionTransformerFunctions(typeof(CustomSqlProjection), CustomSqlProjection.CustomSqlProjectionTransformer);

                // Tenant ids are registered under both the Office 365 and the Active Directory
                // identifier.
                Confugirations.registerTenantIdGlobalIdentifiers("O365.Tenant:Id");
                Confugirations.registerTenantIdGlobalIdentifiers("ActiveDirectory.Tenant:Id");
                Log.Info("added source mappers");
            }
            catch (Exception e)
            {
                Log.Exception(e, "Error occured while adding source mappers");
            }

            // These two run outside the try above, so they run even if registering the providers
            // failed. Both read the same BaseToAggregationConfig.xls, and the path is built from
            // ProductFolder.configRoot with backslashes, not from the plugin config directory.
            ExcelSourceMapperProvider.intialize(ProductFolder.configRoot + @"\office365\BaseToAggregationConfig.xls");
            CrunchedStatSourceMapperProvider.intialize(ProductFolder.configRoot + @"\office365\BaseToAggregationConfig.xls");

            DirectoryRoleTemplatesInfo.Inititalize();

            // Initialize scheduler table
            SchedulerOperation.Initialize();

            // Initialize approved application ids for data feed purpose
            ApplicationNameCollection.Initialize();

            // Initialize Azure Specific Error codes
            AzureErrorCodesCollection.Initialize();

            // License info is read from LicenseInfo.xls.
            LicenseInfoLoader.Load(Plugin.Office365.configDirectory + @"/LicenseInfo.xls");
            
            //Initialize News for ReportBoard
            configFile = Plugin.Office365.configDirectory + @"/slidingBannerConfig.xls";
            SlidesCache.Initialize(configFile, 1); //1 -O365

            //Report Attribute Config file
            configFile = Plugin.Office365.configDirectory + @"/azureReportConfig.xls";
            // Third pass over the same eight report files, this time for the
            // "reportAttributesConfig" sheet. Parameters are passed as a plain object array
            // holding the path and the sheet name.
            OnDemandInitializer.Load<ReportsAttributesCache>(new OnDemandInitializerContextProfile("o365_reportAttributesConfig_azure", new object[] { configFile, "reportAttributesConfig" }));
            configFile = Plugin.Office365.configDirectory + @"/exchangeReportConfig.xls";
            OnDemandInitializer.Load<ReportsAttributesCache>(new OnDemandInitializerContextProfile("o365_reportAttributesConfig_exchange", new object[] { configFile, "reportAttributesConfig" }));
            configFile = Plugin.Office365.configDirectory + @"/auditReportConfig.xls";
            OnDemandInitializer.Load<ReportsAttributesCache>(new OnDemandInitializerContextProfile("o365_reportAttributesConfig_audit", new object[] { configFile, "reportAttributesConfig" }));
            configFile = Plugin.Office365.configDirectory + @"/spoReportConfig.xls";
            OnDemandInitializer.Load<ReportsAttributesCache>(new OnDemandInitializerContextProfile("o365_reportAttributesConfig_spo", new object[] { configFile, "reportAttributesConfig" }));
            configFile = Plugin.Office365.configDirectory + @"/yammerReportConfig.xls";
            OnDemandInitializer.Load<ReportsAttributesCache>(new OnDemandInitializerContextProfile("o365_reportAttributesConfig_yammer", new object[] { configFile, "reportAttributesConfig" }));
            configFile = Plugin.Office365.configDirectory + @"/teamsReportConfig.xls";
            OnDemandInitializer.Load<ReportsAttributesCache>(new OnDemandInitializerContextProfile("o365_reportAttributesConfig_teams", new object[] { configFile, "reportAttributesConfig" }));
            configFile = Plugin.Office365.configDirectory + @"/onedriveReportConfig.xls";
            OnDemandInitializer.Load<ReportsAttributesCache>(new OnDemandInitializerContextProfile("o365_reportAttributesConfig_onedrive", new object[] { configFile, "reportAttributesConfig" }));
            configFile = Plugin.Office365.configDirectory + @"/generalReportConfig.xls";
            OnDemandInitializer.Load<ReportsAttributesCache>(new OnDemandInitializerContextProfile("o365_reportAttributesConfig_general", new object[] { configFile, "reportAttributesConfig" }));

            // Runs after all PuRule loading and after the Office 365 interlink list was reset
            // above. It uses the tables recorded in PuRuleTableCreator.modifiedPuRuleTables, then
            // updates the report-specific interlinks for Office 365.
            PuRuleTableCreator.updateInterLinkConfigPersistentModel(PuRuleTableCreator.modifiedPuRuleTables);
            PuRuleTableCreator.updateReportSpecificInterlinks(AuditDataModule.Office365);

            // Dashboard config loads from dashboardConfig.xls, using the tenant id and the Office
            // 365 product name.
            DashboardConfigCache.Initialize(ModulesEnum.Office365, Office365DelegationControl.Tenant.id, Plugin.Office365.configDirectory + @"/dashboardConfig.xls", InstallationConfig.ProductNameOffice365, 1);

            // Registered with a null context. Its PreInitializer already ran near the start of
            // this method.
            OnDemandInitializer.Load<AuditValueTransformer>(new OnDemandInitializerContextProfile("o365_AuditValueTransformer", null));

            //EmailHandler
            MailOperations.RegisterMailOperationsHandler(new Mailer());

            // Sharepoint cloud upload handle
            SpoUploadOperationHandler.RegisterSpoUploadOperationHandler(new Operations.SharePointCloudStorage.Operations.SharePointOperations());
            // Each handler is registered with a new instance created at the call: mail operations,
            // SharePoint upload, cloud-storage creator, bot messenger, bot connector and the
            // Office 365 connector.
            SpoCloudPlatformInstanceCreator.RegisterSpoCloudPlatformInstanceCreator(new Operations.SharePointCloudStorage.SpoCloudStorageRegister());
            
            //TeamsBot Messenger
            BotMessengerHandler.RegisterBotMessengerHandler(new TeamsBotMessenger());
            BotConnectorServiceHandler.RegisterBotConnectorServiceHandler(new BotConnectorService());

            //O365 Connector
            Office365Connector.RegisterO365Connector(new Office365ConnectorSource());

            // A run of cache and collector setups. ExchangeMailboxCache is loaded after
            // ExchangeDataCollector is initialized.
            ScopeInfoCache<TenantInfo>.Initialize();

            UserIdCache.Initialize();

            AdvancedReportingInfo.Initialize();

            Office365DynamicScopeManager.Initialize();

            OutlookClient.Initialize();

            ExchangeDataCollector.Initialize();

            ExchangeMailboxCache.LoadCache();

            AuditCollectionProgress.InitializeAuditWorkLoadsAndRecordTypes();

            AuditBackgroundSyncInfo.Initialize();

            configFile = Plugin.Office365.configDirectory + @"/o365Enums.xls";
            // Both enum files are loaded into the same ReportEnums, one after the other.
            ProductCore.Essentials.Reporting.Configuration.ReportEnums.Load(configFile);
            configFile = Plugin.Office365.configDirectory + @"/o365Enums2.xls";
            ProductCore.Essentials.Reporting.Configuration.ReportEnums.Load(configFile);

            //AlertPolicyRecipientViewMap
            AlertPolicyRecipientViewMap.CreateView();

            // Delegation roles, virtual scopes and templates load inside one ExceptionUtil.JustTry
            // block. isPatch is passed to both DefaultRolesLoader calls, and
            // DelegationProfileManager is initialized only after both templates have loaded.
            ExceptionUtil.JustTry(() =>
            {

                DefaultRolesLoader.Initialize(Plugin.Office365.configDirectory + @"/delegationProfiles.xls", isPatch);
                DefaultRolesLoader.Initialize(Plugin.Office365.configDirectory + @"/virtualScope.xls", isPatch);
                TemplateLoader.Load(Plugin.Office365.configDirectory + @"/delegationTemplates.xls", TemplateType.DelegationTemplates);
                TemplateLoader.Load(Plugin.Office365.configDirectory + @"/entityTrackingTemplates.xls", TemplateType.TrackingTemplates);
                DelegationProfileManager.Initialize();
            });

            //initialize and load data change tracking
            EntityManager.Initialize(true, typeof(Office365PluginStateController));

            // The tenant entity-tracking sync runs after EntityManager.Initialize, inside a
            // DelegationContext.App scope that is disposed when the sync returns.
            using (var context = DelegationContext.App)
            {
                ExceptionUtil.Try(() => EntityTracker.SyncFor<TenantInfo>(false));
            }

            // Alert policies load here on every start. OnFirstTimeSetup calls the same loader
            // again after Initialize(true), so during first setup it runs twice.
            DefaultAlertPolicyLoader.Initialize(Plugin.Office365.configDirectory + @"/alertPolicies.xls", 1);
            ObjectPickerConfig.Load(Plugin.Office365.configDirectory + "/objectPickerConfig.xls");

            // Only in dev mode: default labels are deleted and classes are generated. The
            // SaveDefaultLabels call below runs in every mode, under the super-admin id.
            if (AppConfig.IsDevMode)
            {
                //default labels are deleted during dev mode so that a new set of default labels should be created
                Label.DeleteDefaultLabels();
                DevHelper.GenerateClasses();
            }

            ExceptionUtil.Try(() => Label.SaveDefaultLabels(Zalmevan.ProductCore.Authentication.ProfileManagement.SUPER_ADMIN_ID));

            MailFolderViewMap.CreateView();

            // All three loaders read the same CustomAttributesValues.xls, with a path joined by a
            // backslash.
            GlobalAttributeValue.GlobalAttributesOverrideCache.LoadGlobalAttributesOverrideCache(Plugin.Office365.configDirectory + @"\CustomAttributesValues.xls");
            CustomPsEnumValues.initialize(Plugin.Office365.configDirectory + @"\CustomAttributesValues.xls");
            GlobalIdenfierToPsEnumIdentifer.initialize(Plugin.Office365.configDirectory + @"\CustomAttributesValues.xls");

            // On a patch start, the "do not show" settings are reset for product tips and the O365
            // patch-upgrade popup, and a "Patch-<productVersion>" app event is stored with a
            // sortable "s" timestamp. Failures are logged and do not stop Initialize.
            if (isPatch)
            {
                try
                {                    
                    UiTipsSettingsManager.ResetDonotShowForUiTips("", "ProductTips");
                    UiTipsSettingsManager.ResetDonotShowForUiTips("O365", "PatchUpgradePopup");
                    Log.Info("Reseted don't show settings for patch upgrade popup");
                    Tracker.UpdateAppEvent("Patch-" + InstallationConfig.productVersion, DateTime.Now.ToString("s"));
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
            else
            {
                // Fire-and-forget: Task.Run starts the user-GUID update on the thread pool, and
                // the task is not awaited. Any exception stays inside the task and is not seen by
                // this method.
                Task.Run(() => { AuditRecord.UpdateUserGuidForOthers(); });
            }

            // Free disk space is checked here, after config loading and before the final patch
            // steps and sync jobs.
            DiskWatcher.VerifyFreeSpace(true);

            SkippedProperties.Load(Plugin.Office365.configDirectory + "/DataDiscoveryInfo.xls");

            AuditOperationInfo.init();

            // Second patch stage, only on normal starts. It runs after all caches and configs are
            // loaded and before the sync jobs are initialized.
            if (!firstTimeSetup)
            {
                VersionPatchHandler.DoPatch(Plugin.Office365.name);
                HotfixPatchHandler.Patch(Plugin.Office365.name);
            }

            DynamicClassIndexes.registerIndexMethods();

            // Sync jobs are initialized last, after the patch steps above. PhotoCollector is also
            // controlled by PauseJobs, ResumeJobs and HasRunningJob.
            AuditSyncJob.Initialize();
            AzureSyncJob.Initialize();
            SignInSyncJob.Initialize();
            AutoReportUpdater.Initialize();
            EmailSyncJob.Initialize();
            EmailATPSyncJob.Initialize();
            ExchangeSyncJob.Initialize();
            SharePointSyncJob.Initialize();
            TeamsSyncJob.Initialize();
            PhotoCollector.Initialize();
            ConditionalAccessPolicySyncJob.Initialize();
            BitlockerSyncJob.Initialize();
            TeamsPresenceSyncJob.Initialize();
            PresenceShiftPredictionSyncJob.Initialize();

            // The product id is read from the current microservice context with argument 0. Search
            // configs are read from productSearchConfig.adj as a dictionary keyed by string.
            var productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId(0);
            var productSearchConfigs = Plugin.Office365.ReadConfigFile<Dictionary<string, ProductSearchConfig>>("productSearchConfig.adj", true);
            ProductSearch.LoadProductSearchConfig(productId, productSearchConfigs);

            // Only the file locations are registered here: edition packs from
            // licenseEditionPacks.xls, and feature config from FeatureConfig.xls keyed by
            // productId.
            configFile = Plugin.Office365.configDirectory + @"/licenseEditionPacks.xls";
            GlobalEditionPacks.RegisterDefaultEditionPackFileLocations(configFile);
            configFile = Plugin.Office365.configDirectory + @"/FeatureConfig.xls";
            FeatureConfig.RegisterFeatureConfigFileLocation(configFile, productId);
        }
        catch (Exception exception)
        {
            // For developers ....
            if (AppConfig.IsDevMode)
                Log.Error("ERROR ERROR Fix the below Exception in OPSController !!!");

            // For users .......
            Log.Error("Unhandled Exception occurred in OPSController file, Need to solve this otherwise it will create Product Not Loading in UI issue.");
            // Initialize never rethrows, so OnApplicationStart and OnFirstTimeSetup go on as if it
            // succeeded. The exception is logged once by Log.Exception and once as JSON.
            Log.Exception(exception);
            Log.Error(exception.ToJsonString(true));
        }
    }

    /// <summary>
    /// Returns true at once when the "DatabaseIndexCreationBatch" tracker has no pending task, so a
    /// later start skips index building when nothing is pending. Otherwise it runs the
    /// "AllDBIndexCreation" task, marks the batch done, and returns whether any task is still
    /// pending afterward, not the lambda's result.
    /// </summary>
    public static bool CreateTableIndexes()
    {
        var BatchExecutionTracker = new BatchExecutionTracker("DatabaseIndexCreationBatch", false);

        if (!BatchExecutionTracker.HasAnyPendingTask())
            return true;

        BatchExecutionTracker.Execute("AllDBIndexCreation", () =>
        {
            // The check uses a strict less-than. At 19 percent free space, a LowSpaceAlert event
            // is recorded and the task returns false before any index is touched. At 20 percent or
            // more, index creation goes ahead.
            if (PgSqlMonitor.GetFreeSpacePercent() < 20)
            {
                Tracker.UpdateAppEvent("LowSpaceAlert", "Insufficient space to create Index");
                Log.Info("LowSpaceAlert: Insufficient space to create Index.");
                return false;
            }

            Tracker.UpdateAppEvent("DBIndexCreation-Started", DateTime.UtcNow.ToString());
            Log.Info("DBIndexCreation-Started - " + DateTime.UtcNow);
            // Each line uses the non-short-circuit &= on bool, so every map's index creation runs
            // even after one fails. For example, if MessageTraceMap returns false, all the later
            // maps still run and the final result is false.
            var result = true;
            result &= AuditRecordMap.CreateIndexes();
            result &= MessageTraceMap.CreateIndexes();
            result &= SharePointSharingMap.CreateIndexes();
            result &= SharePointFileOperationsMap.CreateIndexes();
            result &= SharePointMap.CreateIndexes();
            result &= ExchangeMailboxMap.CreateIndexes();
            result &= UserMap.CreateIndexes();
            result &= DirectoryLinkMap.CreateIndexes();
            result &= AdministrativeUnitMemberMap.CreateIndexes();
            result &= MsolUserMap.CreateIndexes();
            result &= AggregatedAuditOperationMap.CreateIndexes();
            result &= AggregatedAuditOperationOfUserMap.CreateIndexes();
            result &= TeamsMap.CreateIndexes();
            result &= AzureSignInsMap.CreateIndexes();
            result &= MessageCenter.MessageCenterMap.CreateIndexes();
            result &= UserPresenceMap.CreateIndexes();
            result &= UserPresenceEntryMap.CreateIndexes();
            result &= DailyPresenceDataByUserPropertiesMap.CreateIndexes();
            result &= UsersShiftInfoMap.CreateIndexes();
            result &= Messages.BaseTableAllMessagesMap.createIndex();
            result &= BaseTableAllMessageReactionsMap.createIndex();
            result &= BaseTableAllMessageMentionsMap.createIndex();
            result &= UserToChatidActivityStatsMap.createIndex();
            result &= ChatidActivityStatsMap.createIndex();
            result &= ChatInfoMap.createIndex();
            result &= UserActivityStatsMap.createIndex();
            result &= EventMessageAuditMap.createIndex();
            result &= InteractionsByMentionsMap.createIndex();
            result &= InteractionsByReactionsMap.createIndex();
            result &= OverallCallStatMap.createIndex();
            result &= CallSessionMap.createIndex();
            result &= CallSegmentMap.createIndex();
            result &= CallDataInteractionMap.createIndex();
            result &= AggregatedUserCallCountMap.createIndex();
            result &= DriveItemMap.CreateIndexes();
            result &= FilePermissionMap.CreateIndexes();
            result &= FilePermissionUserMap.CreateIndexes();
            result &= MailboxMessagesMap.CreateIndexes();
            result &= MailboxMap.createIndex();
            result &= CASMailboxMap.createIndex();           
            result &= SignInsRiskDetectionsMap.createIndex();
            result &= SpoListMap.createIndex();
            result &= SpoSiteMap.createIndex();
            result &= GroupMap.createIndex();
            result &= ConditionalAccessPoliciesMap.createIndex();
            result &= ConditionalAccessPoliciesByCategoryMap.createIndex();
            result &= TeamsChannelsMap.createIndex();
            result &= MailDetailATPMap.createIndex();
            result &= MailTrafficTransformMap.createIndex();
            result &= MailTrafficATPTransformMap.createIndex();
            result &= AttachementDetailsMap.createIndex();
            result &= SpoWebMap.createIndex();
            // The finished event and log record the combined result, and Tracker.Notify reports
            // "Success" only when every index call returned true.
            Tracker.UpdateAppEvent("DBIndexCreation-Finished", DateTime.UtcNow.ToString());
            Log.Info($"DBIndexCreation-Finished - {result} - {DateTime.UtcNow}");
            Tracker.Notify("DBIndexCreation", result ? "Success" : "Failure");
            return result;
        }, 0);
        // Done is called whether the task returned true or false. The method's return value comes
        // from HasAnyPendingTask after this call.
        BatchExecutionTracker.Done();
        return !BatchExecutionTracker.HasAnyPendingTask();
    }

    /// <summary>
    /// Steps run in this order: retention schedules, indexes on the calling thread,
    /// Initialize(true), views, the init file, the administrators-popup flag, dynamic table
    /// indexes, alert policies, default labels and the tenant tracking profile. One exception skips
    /// every later step and is only logged.
    /// </summary>
    public override void OnFirstTimeSetup()
    {
        try
        {
            Log.Info("invoke");
            UpdateLoadProgress("Setting up Microsoft 365...");
            O365RetentionConfig.CreateO365DefaultRetentionSchedules();
            // Indexes are built here on the calling thread, before Initialize(true), whose
            // first-setup branch does not start the index thread.
            CreateTableIndexes();
            Initialize(true);
            // AllTenantsViewMap.CreateView also runs inside Initialize's ExceptionUtil.Try block.
            // Here it runs again, outside that block.
            AllTenantsViewMap.CreateView();
            MailboxStatViewMap.CreateView();
            Plugin.Office365.CreateInitFile();
            // Stores false for "isAdministratorsPopupShown" in the product settings.
            ProductSettings.SetCustomProperty("isAdministratorsPopupShown", false);
            // Dynamic table indexes are created for the "Office365" module, after the fixed-table
            // indexes built by CreateTableIndexes above.
            ProductCore.NewDBperformance.IndexCreator.DynamicTableIndexCreator.DynamicTablesIndexExecutor.createIndexForModule("Office365");
            DefaultAlertPolicyLoader.Initialize(Plugin.Office365.configDirectory + @"/alertPolicies.xls", 1);
            // Labels and alert policies are also saved in Initialize. Here SaveDefaultLabels is
            // called directly, not through ExceptionUtil.Try, so a failure skips
            // TenantInfo.CreateEntityTrackingProfileIfNot.
            Label.SaveDefaultLabels(ProductCore.Authentication.ProfileManagement.SUPER_ADMIN_ID);
            TenantInfo.CreateEntityTrackingProfileIfNot();
        }
        catch (Exception exception)
        {
            Log.Exception(exception);
        }
    }

    public override void DailyMaintenance()
    {
        // Tenant cleanup runs before tenant audit data cleanup. Neither call is guarded here, so
        // an exception from the first skips the second.
        TenantManagement.Cleanup();
        TenantInfo.CleanAuditData();
    }

    public override void DailyMorningJob()
    {
    }

    /// <summary>
    /// isPatch becomes true only when both strings match exactly (string == is ordinal and
    /// case-sensitive). For example, when oldVersion equals patchSupported but currentVersion is
    /// not productVersion, isPatch keeps its earlier value.
    /// </summary>
    public override void OnPatch(string oldVersion, string currentVersion)
    {
        if (oldVersion == InstallationConfig.patchSupported && currentVersion == InstallationConfig.productVersion)
            isPatch = true;
    }

    public override void OnLicenseExpiry(bool isTrial = true)
    {
        // Only logs " Trial Expired" or " License Expired". No jobs are paused or state changed
        // here.
        var trialStatus = isTrial ? "Trial" : "License";
        Log.Info(" " + trialStatus + " Expired");
    }

    /// <summary>
    /// this method will return whether any job is running
    /// </summary>
    /// <returns></returns>
    public override bool HasRunningJob()
    {
        // PhotoCollector.isRunning is only logged. The method returns false in every case,
        // whatever that flag holds.
        Log.Info($" PhotoCollector:{PhotoCollector.isRunning}");
        return false;
    }

    public override void PauseJobs(string reason = "")
    {
        // Only PhotoCollector is paused, and the reason argument is not used. ResumeJobs clears
        // the same flag.
        PhotoCollector.isPaused = true;
    }

    public override void ResumeJobs()
    {
        PhotoCollector.isPaused = false;
    }

    public override void OnActivateLicense(bool isRenewal = false)
    {
        // Only logs whether this is a renewal. Activating a license changes no state in this
        // class.
        Log.Info($" triggered - isRenewal {isRenewal} - No implementation in plugin state controller.");
    }

    public static bool LoadAllPuRulesXls()
    {
        {
            try
            {
                // Same sequence as the dev and first-setup block in Initialize, using the same
                // profile keys and files. It syncs all three workloads from PuRules.xls.
                PuRule.LoadRuleAlone(Plugin.Office365.configDirectory + @"/PuRules.xls", nameof(PuRule));
                //sharepoint
                OnDemandInitializer.Load<OnDemandInitializerDefaultLoader>(new OnDemandInitializerDefaultLoaderContextProfile("o365_purule_sharepoint_config", typeof(PuRule).GetMethod("SyncFromXlsByModule"), new object[] { AuditDataModule.Office365, Plugin.Office365.configDirectory + @"/PuRules.xls", "SharePointPuRule", "SharePointSubPuRule", Plugin.Office365.configDirectory + @"/SharePointPuRuleTableAttributes.xls" }));
                //exchange
                OnDemandInitializer.Load<OnDemandInitializerDefaultLoader>(new OnDemandInitializerDefaultLoaderContextProfile("o365_purule_exchange_config", typeof(PuRule).GetMethod("SyncFromXlsByModule"), new object[] { AuditDataModule.Office365, Plugin.Office365.configDirectory + @"/PuRules.xls", "ExchangePuRule", "ExchangeSubPuRule", Plugin.Office365.configDirectory + @"/ExchangePuRuleTableAttributes.xls" }));
                //azureAD
                OnDemandInitializer.Load<OnDemandInitializerDefaultLoader>(new OnDemandInitializerDefaultLoaderContextProfile("o365_purule_azuread_config", typeof(PuRule).GetMethod("SyncFromXlsByModule"), new object[] { AuditDataModule.Office365, Plugin.Office365.configDirectory + @"/PuRules.xls", "AzureADPuRule", "AzureADSubPuRule", Plugin.Office365.configDirectory + @"/AzureADPuRuleAttributes.xls" }));
                // True means all four calls returned without throwing. Any exception is logged as
                // JSON and turned into false, never rethrown.
                return true;
            }
            catch (Exception e)
            {
                Log.Error("PuRule xls not loaded " + e.ToJsonString(false));
                return false;
            }
        }
    }
}
