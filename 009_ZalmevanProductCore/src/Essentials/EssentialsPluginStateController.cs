/*
 * Runs the Essentials plugin's lifecycle: a long, ordered startup that loads caches, config
 * sheets, license data, schedulers, views and version patches, followed by daily jobs and a pause
 * switch for tasks. A normal start and first-time setup both go through intialize, which does the
 * groundwork, and AfterApplicationStart then builds on the file locations, caches and patch state
 * it left behind. PostApplicationStart adds dev-mode rebuilding of intermediate and merged models.
 * The only state kept across calls is isPatch, which OnPatch sets and the later phases read, so
 * OnPatch must run before them for its effect to be seen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.Configurations.Hooks;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.DataBase.Pgsql.Backup;
using Zalmevan.ProductCore.DataBase.Pgsql.Maintenance;
using Zalmevan.ProductCore.DataBase.Retention;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.AutomatedDataCollection.DataCollection;
using Zalmevan.ProductCore.AutomatedDataCollection.JoinedSubClassMapping;
using Zalmevan.ProductCore.Entity;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Essentials.AddonInfoCards;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Alerting.Delegation;
using Zalmevan.ProductCore.Essentials.Approval;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CommonSettings;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.CustomAttributeValues;
using Zalmevan.ProductCore.Essentials.Dashboard;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.EmailHandler.Notify;
using Zalmevan.ProductCore.Essentials.EnumSpecificConfig;
using Zalmevan.ProductCore.Essentials.FeatureAnalytics.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Followups;
using Zalmevan.ProductCore.Essentials.HowTo;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.MailTemplates;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management.FileHandler;
using Zalmevan.ProductCore.Essentials.Maintenance;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.PersistentModels;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Config;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyNotifications;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating.Views;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.ProductAutoUpdate;
using Zalmevan.ProductCore.Essentials.QuickCard.Configuration;
using Zalmevan.ProductCore.Essentials.Queue;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.ReportBoard.ReportBoardTypes;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.ResilienceTaskManagement;
using Zalmevan.ProductCore.Essentials.ReportChart;
using Zalmevan.ProductCore.Essentials.Settings;
using Zalmevan.ProductCore.Essentials.Settings.Config;
using Zalmevan.ProductCore.Essentials.TableSync;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Helpers.Patch;
using Zalmevan.ProductCore.Helpers.Patch.Hotfix;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Utils;
using Zalmevan.ProductCore.Configurations;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials;

/// <summary>
/// Each override below is a hook inherited from PluginStateController. The order of calls inside
/// each one is the dependency order between the caches and loaders it touches.
/// </summary>
public class EssentialsPluginStateController : PluginStateController
{
    /// <summary>
    /// Set to true only by OnPatch, and never reset in this class. It widens
    /// ConfigurationProfileCache loading, rebuilds of views and boards, and role expansion in
    /// intialize and AfterApplicationStart.
    /// </summary>
    private bool isPatch;

    /// <summary>
    /// A normal start passes false, so version and hotfix pre-patches and main patches run and
    /// ProfiledReportAttributesCache is initialized.
    /// </summary>
    public override void OnApplicationStart()
    {
        intialize();
    }

    /// <summary>
    /// With isFirstTimeSetupLocal set to true, NoPatch replaces the pre-load patches, and both the
    /// profiled report cache and the main patch step are skipped. Everything runs inside one try,
    /// so an exception ends the remaining steps and is only logged; the caller still returns
    /// normally. The early returns for a DB error, a missing id column, bad mappings and a schema
    /// update error also end the method without any signal to the caller.
    /// </summary>
    public void intialize(bool isFirstTimeSetupLocal = false)
    {
        Log.Info("Invoke");
        // Called first, ahead of the token setup and all network-facing initialization that
        // follows.
        DotNetUtil.UseStrongCrypto();

        try
        {
            // Has its own catch, so a missing or unreadable token file never stops startup here.
            InitializeCloudFareToken();
            // If the database service is already flagged as failed, nothing further is
            // initialized, and no message is logged at this point.
            if (DBService.isOnError) return;

            // Each ITableCache implementation must expose an "id" either among its id properties
            // or among its plain properties. Example: id properties ["userId"] and properties
            // ["name"] fail, and startup stops. If either list is null, that type is not checked.
            foreach (var type in InterfaceUtil.GetImplementedClasses(typeof(ITableCache)))
            {
                var idProperties = PersistentManager.NHibernatePersistentManager.GetIdProperties(type);
                var hasId = idProperties != null && idProperties.Contains("id");
                var properties = PersistentManager.NHibernatePersistentManager.GetProperties(type);
                var hasIdInProps = properties != null && properties.Contains("id");
                // Both lists must be non-null and both must lack "id" for the stop to happen.
                if (idProperties != null && properties != null && (!hasId && !hasIdInProps))
                {
                    Log.Error($"ERROR ERROR ID column must be used if you are using Itablecache, but it is not preserved in this SQL table. {type}");
                    Log.Error("OnApplicationStart was not completed, so product wont run. FIX this Error");
                    return;
                }
            }

            // Returns before any account callbacks are registered if the monitoring mappings are
            // wrong. The braces after it only group the registrations, which run when the check
            // passes.
            if (!MonitoringEntityManager.HavingProperDBMappings()) return;
            {
                // Account add and remove events keep ProductUser's account ids in step from here
                // on.
                Account.RegisterOnAddCallback(ProductUser.UpdateAccountId);
                Account.RegisterOnRemoveCallback(ProductUser.RemoveAccountId);

                // Accounts pass through ProfileManagement's exclusion check whenever EntityTracker
                // validates them.
                EntityTracker.RegisterValidator<Account>(ProfileManagement.ValidateAccountsToBeExcluded);
            }
            LocalUtil.StartUpInit();
            PersistentModelRelationCache.Intialize();
            CacheManager.Initialize();
            // The stored proxy setting (its bypass list is a cache entry) before the first outbound call.
            Proxy.Initialize();

            // The hotfix handler is set up only when a hotfix is deployed, yet its PrePatch, Patch
            // and PostPatch calls later run in every case.
            if (ProductBase.IsHotfixDeployed) HotfixPatchHandler.Initialize();

            PersistentModelInfo.LoadFromDb();
            EssentialsDelegationControl.Initialize();
            string settingsObjPath = Plugin.Essentials.configDirectory + "/settingsObjects.xls";
            // Settings objects are read from the "coreSettingsObjs" section and resolved against
            // this class's own assembly.
            AttributesCache.Load(settingsObjPath, "coreSettingsObjs", GetType().Assembly);

            ExceptionUtil.JustTry(() => { CommonService.Initialize(); });

            // First-time setup only records that no patch applies. Later starts run the version
            // pre-load patches and hotfix pre-patches before any schema-dependent loading.
            if (isFirstTimeSetupLocal)
            {
                VersionPatchHandler.NoPatch(Plugin.Essentials.name);
            }
            else
            {
                VersionPatchHandler.DoPreLoadPatch(Plugin.Essentials.name);
                HotfixPatchHandler.PrePatch(Plugin.Essentials.name);
            }
            
            // A failed schema update stops here, after the pre-patches but before dynamic tables
            // and the caches that read them are touched.
            if (PersistentManager.updateSchemaIsOnError)
            {
                return;
            }

            ExceptionUtil.Try(() =>
            {
                // Stored dynamic table metadata is fetched without restriction or ordering and
                // prepared under the "dynamicclasses" name. Failures are handed to
                // ExceptionUtil.Try instead of the outer catch.
                LocalUtil.CombinedDPMPreparation(DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(null,
                    null, 1000), "dynamicclasses");
            });

            MicroserviceConfigCache.Persist();
            MicroserviceManager.TryEnableDefaultInstallationProductIds();

            ProductConfig.Initialize();
            ProfileSettingsManager.Initialize();
            UpdateChecker.Initialize();

            ProductSettings.Initialize();

            VersionManagerCache.Initialize();
            // Accounts, alert policies and notifier templates are cached before the alert engine
            // and mail templates that use them start.
            TableCache.Initialize<Account>();
            TableCache.Initialize<AlertPolicy>();
            TableCache.Initialize<NotifierTemplate>();
            AlertEngine.Initialize();
            MailTemplateLoader.Initialize(Plugin.Essentials.configDirectory + "/MailTemplates");
            MailTemplates.MailTemplates.Initialize();
            // License details are initialized, product info is loaded, and then trial license
            // components are defined on top of both.
            ComputedLicenseDetails.Initialize();
            GlobalProductItems.GetProductInfo();
            ComputedLicenseDetails.DefineProductTrialLCs();

            ProductLicenseComponents.DefineLicenseComponent();

            OnlineSettings.Initialize();

            ProductSearch.ProductSearch.LoadSynonyms();

            MaintenanceJob.Initialize();
            MorningJob.Initialize();
            SettingConfig.Initialize();
            ScheduleReportOrganizer.Initialize();

            //Cronjob Pgsql
            PgsqlBackupJob.Initialize();
            PgsqlMaintenanceJob.Initialize();

            DataDiscoveryHandler.RegisterDataDiscoveryHandler(new DataDiscovery());

            // The report board table cache is reloaded only when a related sheet has changed.
            if (SidebarLinks.hasAnyReportBoardRelatedXlsModified())
                ReportBoard.ReportBoard.LoadTableValueInCache(true);

            // Runs before JobScheduler.IntializeSchedules below.
            TaskDetail.MarkUncompletedTasks();

            EmailTemplateHandler.Initialize("/MailTemplates/Management/DefaultTemplates.xls",
                Plugin.Essentials.configDirectory);
            EmailTemplateFileHandler.AddConfig(FileUploaderEnum.Local,
                new TemplateLocalFileUploader(AppHostedEnvironment.HostEnvironment.ContentRootPath));

            AttributesCache.LoadGlobalAttributesConfigFromDb();

            // Default filters are deleted and then saved again from reportsFilter.xls, so every
            // start rebuilds them from the file.
            CustomFilterFormatFromJson.DeleteDefaultFilters();
            string reportsFilterPath = Plugin.Essentials.configDirectory + "/reportsFilter.xls";
            CustomFilterFormatFromJson.SaveDefaultFiltersFromPlugins(reportsFilterPath);

            string enumConfigPath = Plugin.Essentials.configDirectory + "/enumStyleConfig.xls";
            EnumSpecificConfiguration.InitializeStyles(enumConfigPath);

            var commonEnumsPath = Plugin.Essentials.configDirectory + "/commonEnums.xls";
            CommonEnums.Load(commonEnumsPath);
            
            JobScheduler.IntializeSchedules();

            //Create BatchPLus view after generating Persistnet Model
            BatchPlusExecutedInfoMap.CreateView();
            BatchPlusTimerInfoMap.CreateView();

            ValueTransformer.ValueTransformer.PreInitializer();

            DefaultNotificationLoader.LoadAllowedReports();

            // load DPM configs
            AttributesCache.Load(Plugin.Essentials.configDirectory + "/management/databaseManagement.xls",
                "Zalmevan.ProductCore.AutomatedDataCollection", typeof(DatabaseRecord));

            //Email unit management
            AttributesCache.Load(Plugin.Essentials.configDirectory + "/management/emailUnitManagement.xls",
                "Zalmevan.Configurations.Entities", typeof(SimpleEmailInfo));

            //Ai unit management
            AttributesCache.Load(Plugin.Essentials.configDirectory + "/management/aiNodeManagement.xls",
                "Zalmevan.Configurations.Entities", typeof(AiNodeInfo));

            var globalAttributesConfigPath = Plugin.Essentials.configDirectory + "/globalAttributesConfig.xls";
            AttributesCache.LoadGlobalAttributeConfigCache(globalAttributesConfigPath);

            FunctionManager.Load(Zalmevan.Configurations.Enums.ModulesEnum.Common, 0,
                Plugin.Essentials.configDirectory + "/management/managementFunctions.xls", isFirstTimeSetup, 0);
            
            var reportAttributesConstraintPath = Plugin.Essentials.configDirectory + "/reportAttributesConstraint.xls";
            // Only the accountAudit, Alerts and product sections are read here. The Notification
            // section of the same file is loaded later in AfterApplicationStart.
            ReportAttributesConstraintCache.Load(reportAttributesConstraintPath, "accountAudit");
            ReportAttributesConstraintCache.Load(reportAttributesConstraintPath, "Alerts");
            ReportAttributesConstraintCache.Load(reportAttributesConstraintPath, "product");

            var reportConfigPath = Plugin.Essentials.configDirectory + "/reportConfig.xls";
            // Each call pairs a section name with the entity type it reports on. The Custom
            // section passes null where the others pass the product name.
            ReportConfigCache.Load(Zalmevan.Configurations.Enums.ModulesEnum.Common, 0,
                reportConfigPath, "accountAudit", new List<Type>() { typeof(AccountAudit) },
                InstallationConfig.ProductNameOffice365, null, true, -1);

            ReportConfigCache.Load(Zalmevan.Configurations.Enums.ModulesEnum.Common, 0,
                reportConfigPath, "Alerts", new List<Type>() { typeof(Alerts) },
                InstallationConfig.ProductNameOffice365, null, true, -1);

            ReportConfigCache.Load(Zalmevan.Configurations.Enums.ModulesEnum.Common, 0,
                reportConfigPath, "product", new List<Type>() { typeof(TaskDetail) },
                InstallationConfig.ProductNameOffice365, null, true, -1);

            ReportConfigCache.Load(Zalmevan.Configurations.Enums.ModulesEnum.Common, 0,
                reportConfigPath, "Custom", new List<Type>() { typeof(CustomPsEnumValues) },
                null, null, true, -1);

            // The same variable is reused for the grouped report sheet, so the report config path
            // above is not read again after this line.
            reportConfigPath = Plugin.Essentials.configDirectory + "/reportGroup.xls";
            ReportConfigCache.LoadGroupedReportConfig(reportConfigPath);

            var reportAttributesConfigPath = Plugin.Essentials.configDirectory + "/reportAttributesConfig.xls";
            // Skipped on first-time setup. ReportsAttributesCache below loads either way.
            if (!isFirstTimeSetupLocal) ProfiledReportAttributesCache.Initialize();

            ReportsAttributesCache.Load(reportAttributesConfigPath, "accountAudit");
            ReportsAttributesCache.Load(reportAttributesConfigPath, "Alerts");
            ReportsAttributesCache.Load(reportAttributesConfigPath, "product");

            TemplateLoader.Load(Plugin.Essentials.configDirectory + "/entityTrackingTemplates.xls",
                TemplateType.EntityTracking);

            MonitoringEntityConfig.Load(Plugin.Essentials.configDirectory + "/monitoringEntityConfig.xls");

            EssentialsLicenseModule.Initialize();
            EssentialsLicenseComponents.DefineLicenseRequirement();

            // The report info view is created here only in dev mode. OnFirstTimeSetup creates it
            // in every case.
            if (AppConfig.IsDevMode)
                ReportInfoMap.CreateView();

            MicroserviceConfigCache.InsertDefaultRolesMap();

            NotificationDetailedViewMap.CreateView();

            BoardItemAccessChecker.Initialize();

            var productTipsConfigPath = Plugin.Essentials.configDirectory + "\\HowTo/productTips.xls";
            // Each HowTo sheet, including the per-version ones, feeds WhatsNewCache with 0 as its
            // second argument. The main sheet follows through InitializeMainData.
            WhatsNewCache.Initialize(productTipsConfigPath, 0);

            var scheduleFeaturesConfigPath = Plugin.Essentials.configDirectory + "\\HowTo/scheduleFeatures.xls";
            WhatsNewCache.Initialize(scheduleFeaturesConfigPath, 0);
            var reportsFeaturesConfigPath = Plugin.Essentials.configDirectory + "\\HowTo/reportsFeatures.xls";
            WhatsNewCache.Initialize(reportsFeaturesConfigPath, 0);
            var adminManagementFeaturesConfigPath = Plugin.Essentials.configDirectory + "\\HowTo/adminManagement.xls";
            WhatsNewCache.Initialize(adminManagementFeaturesConfigPath, 0);
            var tenantManagementFeaturesConfigPath =
                Plugin.Essentials.configDirectory + "\\HowTo/tenantManagement.xls";
            WhatsNewCache.Initialize(tenantManagementFeaturesConfigPath, 0);
            var reportBoardFeaturesConfigPath = Plugin.Essentials.configDirectory + "\\HowTo/reportBoard.xls";
            WhatsNewCache.Initialize(reportBoardFeaturesConfigPath, 0);
            var roleDelegationFeaturesConfigPath =
                Plugin.Essentials.configDirectory + "\\HowTo/roleDelegation.xls";
            WhatsNewCache.Initialize(roleDelegationFeaturesConfigPath, 0);
            var virtualTenantFeaturesConfigPath =
                Plugin.Essentials.configDirectory + "\\HowTo/virtualTenant.xls";
            WhatsNewCache.Initialize(virtualTenantFeaturesConfigPath, 0);
            var alertsFeaturesConfigPath = Plugin.Essentials.configDirectory + "\\HowTo/alertsFeatures.xls";
            WhatsNewCache.Initialize(alertsFeaturesConfigPath, 0);
            var version5100ConfigPath = Plugin.Essentials.configDirectory + "\\HowTo/version5100.xls";
            WhatsNewCache.Initialize(version5100ConfigPath, 0);
            var version5110ConfigPath = Plugin.Essentials.configDirectory + "\\HowTo/version5110.xls";
            WhatsNewCache.Initialize(version5110ConfigPath, 0);
            var version5120ConfigPath = Plugin.Essentials.configDirectory + "\\HowTo/version5120.xls";
            WhatsNewCache.Initialize(version5120ConfigPath, 0);
            var version5130ConfigPath = Plugin.Essentials.configDirectory + "\\HowTo/version5130.xls";
            WhatsNewCache.Initialize(version5130ConfigPath, 0);
            var version6000ConfigPath = Plugin.Essentials.configDirectory + "\\HowTo/version6000.xls";
            WhatsNewCache.Initialize(version6000ConfigPath, 0);

            var mainConfigPath = Plugin.Essentials.configDirectory + "\\HowTo/mainSheet.xls";
            WhatsNewCache.InitializeMainData(mainConfigPath, 0);

            LocationHelper.Load(Plugin.Essentials.configDirectory + "/Charts/StateCodes.xls");

            var quickViewCardPath = Plugin.Essentials.configDirectory + "/quickViewCardConfiguration.xls";
            QuickCardConfigCache.Initialize(quickViewCardPath);

            FeedbackQuery.init();

            ObjectPickerConfig.Load(Plugin.Essentials.configDirectory + "/objectPickerConfig.xls");

            EntityManager.Initialize(true, typeof(EssentialsPluginStateController));
            
            IPUtil.Load(Plugin.Essentials.configDirectory + "/country.mmdb");
            

            // This cache is initialized again near the end of AfterApplicationStart, after roles
            // are expanded.
            Delegation.DelegationsCache.DelegationCacheByRoles.Initialize();
            // The second argument is true on a patch start or in dev mode. isPatch is true only if
            // OnPatch ran earlier.
            ExceptionUtil.Try(() =>
                ConfigurationProfileCache.Load(Plugin.Essentials.configDirectory + "/ConfigurationProfileInfo.xls",
                    isPatch || AppConfig.IsDevMode));

            // The main version and hotfix patches run once all caches above are loaded. They are
            // skipped on first-time setup.
            if (!isFirstTimeSetupLocal)
            {
                VersionPatchHandler.DoPatch(Plugin.Essentials.name);
                HotfixPatchHandler.Patch(Plugin.Essentials.name);
            }

            PuRuleTableCreator.Initialize();
            PuRule.InitializeCommon();

            SidebarLinks.PrepareO365Links(0, 0, Plugin.Essentials.configDirectory, isFirstTimeSetup);

            // Only file locations are registered here. GlobalEditionPacks.Initialize and
            // FeatureConfig.Initialize read them in AfterApplicationStart.
            var productItemPath = Plugin.Essentials.configDirectory + "/licenseEditionPacks.xls";
            GlobalEditionPacks.RegisterDefaultEditionPackFileLocations(productItemPath);

            var featureItemPath = Plugin.Essentials.configDirectory + "/FeatureConfig.xls";
            FeatureConfig.RegisterFeatureConfigFileLocation(featureItemPath, 0);
        }
        catch (Exception ex)
        {
            // Dev mode adds an extra error line. In every case the message and the exception are
            // logged and not rethrown, so OnFirstTimeSetup goes on with its remaining steps.
            if (AppConfig.IsDevMode)
                Log.Error(
                    "ERROR ERROR Fix the below Exception in EPSController !!!");

            Log.Error(
                "Unhandled Exception occurred in EPSController file, Need to solve this error, otherwise it will create Product Not Loading in UI issue.");
            Log.Exception(ex);
        }
    }

    /// <summary>
    /// Has no catch of its own. An unwrapped step that throws ends this method, while steps passed
    /// to ExceptionUtil.Try or JustTry are handled there.
    /// </summary>
    public override void AfterApplicationStart()
    {
        Log.Info("Start");
        ConfigurationProfileServiceIdMap.InitializeCache();
        PluginStateController.UpdateLoadProgress("Loading Essentials...");
        // The cookie lifetime is changed only when a timeout setting is found in the cache.
        if (PortalSetting.TimeOutSettingsFromCache(out var cookieExpTimeSpan))
            FormsAuthenticationHooks.UpdateCookieExpirationTime(cookieExpTimeSpan);

        // Runs ahead of the scope, workflow and delegation-based steps that follow.
        DelegationRuleManager.InitializeInternalRole();
        
        DashboardStatsCache.Initialize();
        ScheduleReportOrganizer.Initialize();
        AlertScheduler.Initialize();
        TaskInfo.Initialize();

        UserScopeCache.Initialize();
        ExceptionUtil.Try(() =>
        {
            string dynamicPersistentModelConfigPath = Plugin.Essentials.configDirectory +
                                                      "/dynamicPersistentModelConfigs.xls";
            DynamicPersistentModelConfigs.Inititalize(dynamicPersistentModelConfigPath);
        });
        
        AddonInfoCardsConfig.Load(Plugin.Essentials.configDirectory);

        // Stale board ids are deleted before the local board cache is refreshed, so the refresh
        // sees the pruned set.
        ReportBoard.ReportBoard.DeleteBoardIdsForTable();
        ReportBoard.ReportBoard.UpdateReportBoardLocalCache();
        ExceptionUtil.Try(() => ObjectUsageMonitorConfig.Initialize(ModulesEnum.Common,
                Plugin.Essentials.configDirectory, true));
        // Reminder column configs and the dynamic assembly build are skipped on initial setup.
        if (!ProductBase.IsInitialSetup())
        {
            ExceptionUtil.JustTry(() => { NotificationViewsManager.LoadColumnConfigsForReminders(); });

            ExceptionUtil.JustTry(() => { LocalUtil.DynamicAssemblyInitWithoutDLLApproach(); });
        }

        // Dev mode drops the pack_info column and reloads packs before the forced initialization
        // below.
        if (AppConfig.IsDevMode)
        {
            DbPatchHelper.DropColumn(typeof(EditionPacks), "pack_info");
            GlobalEditionPacks.ClearAndReloadPacks(false);
        }

        // Forced initialization reads the edition pack file registered at the end of intialize.
        // The license, item and feature pack steps, and then FetchAndCompute, depend on it.
        GlobalEditionPacks.Initialize(forcefulInit: true);
        FeatureConfig.Initialize();
        LicenseManagement.StoreAvailableItemsByPack();
        GlobalProductItems.Initialize();
        GlobalModelItems.Initialize();
        GlobalFeaturePacks.Initialize();

        ComputedLicenseDetails.FetchAndCompute();
        DefaultAlertPolicyLoader.PostInitialize();

        WorkflowManager.Initialize();
        ApprovalEngine.Initialize();
        ResilienceTaskManager.Initialize();
        PersistentQueue.Initialize();

        AlertScheduler.Initialize();
        TableSyncJob.Initialize();
        DbRetentionScheduler.Initialize();
        RetentionExecutionMonitor.ReTriggerInterruptedRetention();

        PortalSetting.UpdatePortalSettings();
        // The Account sync runs inside the app delegation context, which the using statement
        // disposes after this single call.
        using (DelegationContext.App)
            EntityTracker.SyncFor<Account>();

        // Board dependent items are rebuilt only on initial setup, in dev mode, or on a patch
        // start.
        if (ProductBase.IsInitialSetup() || AppConfig.IsDevMode || isPatch)
        {
            Delegation.DelegationDependentItems.BoardItemsWithDependentItems.AfterReportBoardInitialization();
        }
        
        // All three loaders read the same notificationRules.xls from the Office365 plugin's config
        // directory. Only the notifier template loader is not wrapped.
        ExceptionUtil.Try(() => DefaultFollowupLoader.Initialize(Plugin.Office365.configDirectory + "/notificationRules.xls"));
        ExceptionUtil.Try(() => DefaultNotificationLoader.Initialize(Plugin.Office365.configDirectory + "/notificationRules.xls"));
        DefaultNotifierTemplateLoader.Initialize(Plugin.Office365.configDirectory + "/notificationRules.xls");
        ExceptionUtil.Try(() => NTemplateHandler.CleanIdMappingTableForSampleNotification());
        ExceptionUtil.Try(() => NotificationViewsManager.InitializeDefaultReports());
        NotificationService.DailyDateTimeNotificationCheck();
        FollowupHandler.DailyFollowupCheck();

        // Adds the Notification section to the accountAudit, Alerts and product sections loaded in
        // intialize.
        ReportAttributesConstraintCache.Load(Plugin.Essentials.configDirectory + "/reportAttributesConstraint.xls",
            "Notification");
        ReportConfigCache.Load(Zalmevan.Configurations.Enums.ModulesEnum.Common, 0,
            Plugin.Essentials.configDirectory + "/reportConfig.xls", "Notification",
            new List<Type>() { typeof(NotificationInfo) }, InstallationConfig.ProductNameOffice365, null, true, -1);

        ReportsAttributesCache.Load(Plugin.Essentials.configDirectory + "/reportAttributesConfig.xls",
            "Notification");

        ExceptionUtil.Try(() => AlertPolicyLabelViewMap.CreateView());

        // Management functions are persisted only on initial setup, in dev mode, or on a patch
        // start.
        ManagementFunctionInfo.Persist(persist: ProductBase.IsInitialSetup() || AppConfig.IsDevMode ||
                                                       isPatch);

        ExceptionUtil.Try(() => ReportBoard.ReportBoard.PrepareBoardData());
        // All views are rebuilt only on initial setup or a patch start.
        if (ProductBase.IsInitialSetup() || isPatch)
            new ViewHelper().CreateAllViews();

        // Both branches use the same two step names under the "IntermediateView" tracker. On
        // initial setup the generator runs directly and each step body just returns true. On later
        // starts the steps wrap the real work, and the second step returns false after logging
        // when bulk generation throws.
        var b = new BatchExecutionTracker("IntermediateView");
        if (ProductBase.IsInitialSetup())
        {
            IntermediateViewGenerator.IntermediateViewFirstTimeSetup();
            b.Execute("Patch-IntermediateViewFirstTimeSetup", () =>
            {
                return true;
            });
            ExceptionUtil.Try(() => IntermediateViewGenerator.BulkGenerationofAggregatePersistentModel(
                DashboardHelper.GetAllAggregatedDashboardReportIds()));

            b.Execute("Patch-IntermediateViewFirstTimeSetup-secondary-persistentmodel-creation", () =>
            {
                return true;
            });
        }
        else {
            b.Execute("Patch-IntermediateViewFirstTimeSetup", () =>
            {
                return IntermediateViewGenerator.IntermediateViewFirstTimeSetup();
            });
            b.Execute("Patch-IntermediateViewFirstTimeSetup-secondary-persistentmodel-creation", () =>
            {
                try
                {
                    IntermediateViewGenerator.BulkGenerationofAggregatePersistentModel(
                        DashboardHelper.GetAllAggregatedDashboardReportIds());
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    return false;
                }
                
            });
        }

        // Called once after either branch has run both named steps.
        b.Done();

        // Outside dev mode, batch reports are created here on restart. In dev mode
        // PostApplicationStart does this after rebuilding models.
        if (!AppConfig.IsDevMode && !ProductBase.IsInitialSetup())
        {
            DataCollectionManager.BatchReportCreationOnRestart();
        }

        // The 6000-to-6001 rule conversions and the management profile update run only when an
        // existing install is patched.
        if (isPatch && !ProductBase.IsInitialSetup())
        {
            Essentials_Version_6000_to_6001.UpdateVirtualScopeTenantRuleToSimpleFilterRule();
            Essentials_Version_6000_to_6001.UpdateWorkFlowDelegationAdvancedRuleToSimpleRule();
            Log.Info("Management Profile Rule Update : started");
            SidebarLinks.UpdateMangementProfileDetailFor6k();  
            Log.Info("Management Profile Rule Update : Completed");  
        }

        // The delegation cache is rebuilt first, then default roles are expanded on a patch or
        // initial setup, and custom roles on a patch only.
        Delegation.DelegationsCache.DelegationCacheByRoles.Initialize();
        if (isPatch || ProductBase.IsInitialSetup()) ManagementProfileInfo.ExpandDefaultRoles();
        
        if (isPatch) ManagementProfileInfo.ExpandCustomRoles();

        ExceptionUtil.JustTry(() => DiskWatcher.StartInstalledDiskMonitorAndUpdateSyncStatus());
        
        // Gated by ProductBase.IsPatch(), not by the isPatch field.
        if (ProductBase.IsPatch())
        {
            AlertPolicyPermissionManager.Recompute(0, null);
            ScheduleReportPermissionManager.Recompute(0, null);
        }

        // Post-patch hooks run last, after every cache and view above exists.
        VersionPatchHandler.DoPostPatch(Plugin.Essentials.name);
        HotfixPatchHandler.PostPatch(Plugin.Essentials.name);
    }

    public override void PostApplicationStart()
    {
        # region product not loading after restart
        // Runs only in dev mode on a non-initial start. Any failure is logged with a message and
        // does not stop the application.
        if (AppConfig.IsDevMode && !ProductBase.IsInitialSetup())
        {
            try
            {
                IntermediateViewGenerator.GenerateIntermediatePersistentModelForDefaultAggregateReport(false);
                // The disjunction selects rows whose category is either IntermediateView or
                // MergedView.
                var dynamicPersistentModels =
                    DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(Restrictions.Disjunction()
                            .Add(Restrictions.Eq("dynamicPersistentModelCategory",
                                DynamicPersistentModelCategory.IntermediateView))
                            .Add(Restrictions.Eq("dynamicPersistentModelCategory",
                                DynamicPersistentModelCategory.MergedView)), null,
                        1000);
                List<string> exceptcreationOfDpm = new List<string>();
                // Models that LocalUtil.SkipDpm accepts are collected into the exclusion list for
                // the bulk assembly build.
                foreach (DynamicTableMetaDataInfo dpm in dynamicPersistentModels)
                {
                    if (LocalUtil.SkipDpm(dpm))
                        exceptcreationOfDpm.Add(dpm.persistentModel);
                }

                // The assembly name is "mergeClasses" followed by the next sequence id; for
                // example, if GetNext returns 42 the name is "mergeClasses42".
                LocalUtil.DynamicAssemblyForBulkCreation(exceptcreationOfDpm,
                    "mergeClasses" + SequenceIdGenerator.GetNext<PersistentModelRelation>().ToString());
                                            
                IntermediateViewGenerator.GenerateMergedPersistentModelForDefaultAggregateReport();
                DataCollectionManager.BatchReportCreationOnRestart();
            }
            catch (Exception ex)
            {
                Log.Exception(ex,"Error occurred while setting up the intermediate and dpm for aggregate report");
            }
        }
        # endregion
    }

    /// <summary>
    /// Runs intialize in first-time mode. Because intialize catches its own errors, the portal,
    /// disk and view setup here still runs after a failure there.
    /// </summary>
    public override void OnFirstTimeSetup()
    {
        intialize(true);
        PortalSetting.Initialize();
        // Stores the setup time in UTC under the "Setup" key.
        CacheManager.Put("Setup", DateTime.UtcNow, true);
        Plugin.Essentials.CreateInitFile();
        DiskWatcher.InsertEmptyProductSubscriptionInfo();
        DiskWatcher.VerifyFreeSpace();
        // Unlike intialize, this creates the report info view outside dev mode too.
        ReportInfoMap.CreateView();
        new JoinedSubClassMappingSqlGenerator().CreateViewsForAllJoinedSubClasses();
        
        // Pgsql
        PgsqlBackupConfig.CreateDefaultBackups();
        PgsqlMaintenanceConfig.CreateDefaultConfig();
    }

    /// <summary>
    /// No step is wrapped, so an exception in one cleanup skips the ones after it.
    /// </summary>
    public override void DailyMaintenance()
    {
        AlertPolicyHandler.CleanUpTempTrigger();
        BrowserTabCache.CleanUp();
        NTemplateHandler.CleanSampleTemplateNotifications();
        CancelQueryDictionary.CleanUp();
        SidebarLinks.ClearSiderbarImpersonatedCache();
    }

    public override void DailyMorningJob()
    {
        Log.Info("essentials executed");
        // The notification and followup checks also run once in AfterApplicationStart.
        SendTemplateMail.TriggerSummaryForLimitExceededPolicies();
        NotificationService.DailyDateTimeNotificationCheck();
        FollowupHandler.DailyFollowupCheck();

        // Update the Manager for created new Managers after last sync.
        ExceptionUtil.JustTry(() => { Account.UpdateManagerIdsForAllAdmins(); });
    }

    public override void OnPatch(string oldVersion, string currentVersion)
    {
        // Both comparisons are exact string equality. Any other version pair leaves isPatch as it
        // was.
        if (oldVersion == InstallationConfig.patchSupported && currentVersion == InstallationConfig.productVersion)
            isPatch = true;
    }

    public override bool HasRunningJob()
    {
        return TaskManager.CanRestart(true);
    }

    public override void PauseJobs(string reason = "")
    {
        // Pausing with the default argument stores an empty reason.
        TaskSettings.pauseAll = true;
        TaskSettings.pauseAllReason = reason;
    }

    public override void ResumeJobs()
    {
        TaskSettings.pauseAll = false;
        // Clears the reason to an empty string together with the flag.
        TaskSettings.pauseAllReason = "";
    }

    public override void OnLicenseExpiry(bool isTrial = true)
    {
    }

    public override void OnActivateLicense(bool isRenewal = false)
    {
    }

    /// <summary>
    /// Reads CloudfareToken.adj from the Essentials config directory into a string dictionary and
    /// hands it to HttpWebRequestExtension. A null result is turned into an exception so it is
    /// logged the same way as a read failure. On any failure no keys are assigned and startup
    /// continues.
    /// </summary>
    private static void InitializeCloudFareToken()
    {
        try
        {
            string file = "CloudfareToken.adj";
            string path = Path.Combine(Plugin.Essentials.configDirectory, file);
            Dictionary<string, string> keys = ConfigHelper.Load<Dictionary<string, string>>(path) ??
                                              throw new Exception("error in reading cloud-fare token from the config");
            HttpWebRequestExtension.AssignCloudFareKeys(keys);
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
    }
}
