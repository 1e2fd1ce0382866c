/*
 * Drives the Active Directory plugin through the host's lifecycle hooks. On a normal start,
 * OnApplicationStart runs Initialize, which loads delegation control, licensing, attributes,
 * reports, dashboards, how-to content, roles and alert policies, mostly from .xls workbooks under
 * the plugin's config directory. Initialize runs the pre-load version and hotfix patch steps
 * before those loads and the main patch steps after them. AfterApplicationStart then builds
 * sidebar links, dashboards, the explorer and workflows, and runs the post-patch steps.
 * OnFirstTimeSetup prepares retention schedules, a view, the init file, indexes and default
 * labels, then calls Initialize in first-time mode, which skips patching. CreateTableIndexes is
 * shared by both start paths, and OnPatch sets the isPatch flag that role loading reads later.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.Helpers;
using Zalmevan.ActiveDirectory.Operations.Activity;
using Zalmevan.ActiveDirectory.Operations.Activity.Configurations;
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
using Zalmevan.ActiveDirectory.Operations.Activity.Schema;
using Zalmevan.ActiveDirectory.Operations.Delegation;
using Zalmevan.ActiveDirectory.Operations.Helper;
using Zalmevan.ActiveDirectory.SyncJob;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using Zalmevan.ActiveDirectory.ActiveDirectoryMicroservices.Data;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.Explorer;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Mgmt.Template;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;
using Zalmevan.ProductCore.Essentials.SlidingBanners;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.DataBase.Pgsql;
using Zalmevan.ProductCore.Entity;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Dashboard;
using Zalmevan.ProductCore.Essentials.DynamicTable;
using Zalmevan.ProductCore.Essentials.HowTo;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;
using Zalmevan.ProductCore.Essentials.OnDemandAction;
using Zalmevan.ProductCore.Essentials.ProductLabels;
using Zalmevan.ProductCore.Essentials.ProductSearch;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Helpers.Patch;
using Zalmevan.ProductCore.Helpers.Patch.Hotfix;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.ExcelSource;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.MicroserviceManagement.InstallationLevel;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using ActiveDirectory.Operations.Delegation;
using DynamicPersistentModelConfigs = Zalmevan.ProductCore.AutomatedDataCollection.DynamicPersistentModelConfigs;
using System.Collections.Generic;
using System.Threading;
using System;

namespace Zalmevan.ActiveDirectory
{
    /// <summary>
    /// Hooks with empty bodies (PostApplicationStart, DailyMorningJob, OnActivateLicense,
    /// OnLicenseExpiry, PauseJobs, ResumeJobs) give the plugin no work for those events.
    /// </summary>
    public class ActiveDirectoryPluginStateController: PluginStateController
    {
        /// <summary>
        /// Starts false and only OnPatch sets it true; nothing here resets it. DefaultRolesLoader
        /// reads it inside Initialize, so it affects role loading only if OnPatch ran before
        /// Initialize reached that step.
        /// </summary>
        bool isPatch = false;

        public override void OnApplicationStart()
        {
            Log.Info("Invoke");
            // Calls Initialize with firstTimeSetup false, so a normal start takes the patching
            // path and starts index creation on a background thread.
            Initialize();
        }

        public override void AfterApplicationStart()
        {
            // The tenant id from ActiveDirectoryDelegationControl scopes these sidebar links, and
            // the explorer and management functions elsewhere in this class, to this module.
            SidebarLinks.PrepareO365Links(ModulesEnum.ActiveDirectory, ActiveDirectoryDelegationControl.Tenant.id,
            Plugin.ActiveDirectory.configDirectory, isFirstTimeSetup);

            var dashboardFolders = new List<string>
            {
                "/CustomDashboards"
            };
            // The microservice id passed here is the WellKnownADMicroservice.ActiveDirectory enum
            // value cast to int.
            DashboardHelper.Initialize(Plugin.ActiveDirectory.configDirectory, dashboardFolders, Plugin.ActiveDirectory, (int)WellKnownADMicroservice.ActiveDirectory);

            Explorer.LoadExplorer(ModulesEnum.ActiveDirectory, ActiveDirectoryDelegationControl.Tenant.id, Plugin.ActiveDirectory.configDirectory);

            WorkflowLoader.LoadWorkflows(Plugin.ActiveDirectory.configDirectory + "/management/WorkflowJson");

            // Post-patch steps run on every start, including the first-time path where Initialize
            // called NoPatch instead of the pre-load and main steps. Version handling precedes
            // hotfix handling, the same order Initialize uses.
            VersionPatchHandler.DoPostPatch(Plugin.ActiveDirectory.name);
            HotfixPatchHandler.PostPatch(Plugin.ActiveDirectory.name);

        }

        public override void PostApplicationStart()
        {

        }

        /// <summary>
        /// Loads plugin configuration in a fixed order. With firstTimeSetup true,
        /// VersionPatchHandler.NoPatch replaces patching, and both the background index build and
        /// the main patch step are skipped; OnFirstTimeSetup has already built indexes before
        /// calling this. An exception not caught by an inner handler skips every remaining step and
        /// is only logged, so an early failure leaves later caches, sync jobs and roles unloaded.
        /// </summary>
        void Initialize(bool firstTimeSetup = false)
        {
            try
            {
                Log.Info("invokeActiveDirectory");

                try
                {
                    // A failure here is logged and loading continues, even though many later steps
                    // read ActiveDirectoryDelegationControl.Tenant.id.
                    ActiveDirectoryDelegationControl.Initialize();
                }
                catch(Exception e)
                {
                    Log.Exception(e, "ActiveDiretoryDelegationContoll initialize Exception");
                }

                MonitoringEntityConfig.Load(Plugin.ActiveDirectory.configDirectory + "/monitoringEntityConfig.xls");

                // Pre-load patches run before any cache below is filled. The main patch runs near
                // the end, after the scope caches, and the post patch runs in
                // AfterApplicationStart.
                if (firstTimeSetup)
                {
                    VersionPatchHandler.NoPatch(Plugin.ActiveDirectory.name);
                }
                else
                {
                    VersionPatchHandler.DoPreLoadPatch(Plugin.ActiveDirectory.name);
                    HotfixPatchHandler.PrePatch(Plugin.ActiveDirectory.name);
                    // The index build runs on its own thread so startup does not wait for it. Its
                    // boolean result is discarded; the batch tracker inside CreateTableIndexes
                    // keeps whether work is still pending.
                    new Thread(()=> CreateTableIndexes()).Start();
                }

                InitializeADSettings.Initialize();

                Configurations.ADLicenseModule.Initialize();

                ExceptionUtil.Try(() => Configurations.ADLicenseComponents.DefineLicenseRequirement());

                CostableEntityLicenser.Initialize(true);

                EntityTrackingLicensing.Initialize(true);

                // The full type name of AdTenantInfo is the key under which
                // AdTenantManagement.AfterTenantsExpiry is registered.
                AddOn.RegisterAfterExpiryAction((typeof(Operations.Setup.Tenant.AdTenantInfo).FullName),
                    AdTenantManagement.AfterTenantsExpiry);

                ActiveDirectoryClientTransform.PreInitializer();

                ActiveDirectoryAuditValueTransformer.PreInitializer();

                ManagementObjectManager.AddGeneralDefinition(
                    "ActiveDirectory.Tenant:Id",
                    typeof(int));

                var reportsFilterPath = Plugin.ActiveDirectory.configDirectory + "/reportsFilter.xls";
                CustomFilterFormatFromJson.SaveDefaultFiltersFromPlugins(reportsFilterPath);

                var ADEnumsPath = Plugin.ActiveDirectory.configDirectory + "/activeDirectoryEnums.xls";
                ReportEnums.Load(ADEnumsPath);

                //Management Link Mapping
                ManagementClassAndPersistentLink.Load(
                    Plugin.ActiveDirectory.configDirectory + "/management/templateInfo.xls"
                );

                // The same productId is used below for the app name lookup, the product search
                // configuration and the feature config registration.
                var productId = MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId();

                ProductSearchSettings.AddConfiguration("TopProductLinks", ProductSearchSettings.ProductLinksUsage,
                        AppSettingsConfig.AppsettingsConfigData[productId].AppName, default, 100, true, false);

                // The plugin's own assembly is passed to the monitoring entity attribute load and
                // to the general report config profile.
                var assemblyRef = GetType().Assembly;

                //Don't Rearrange the below line
                var globalAttributesConfigPath = Plugin.ActiveDirectory.configDirectory + "/globalAttributesConfig.xls";
                AttributesCache.LoadGlobalAttributeConfigCache(globalAttributesConfigPath);

                var directoryObjectPath = Plugin.ActiveDirectory.configDirectory + "/directoryObjects.xls";
                // Each Load pairs a workbook with a cache key and either one persistent type or,
                // for monitoring entities, the whole plugin assembly.
                AttributesCache.Load(directoryObjectPath, "AduserObject", typeof(ADDirectoryObject));

                var activeDirectoryAuditPath = Plugin.ActiveDirectory.configDirectory + "/auditRecord.xls";
                AttributesCache.Load(activeDirectoryAuditPath, "ActiveDirectoryAudit", typeof(ActiveDirectoryAuditRecord));

                var settingsObjectPath = Plugin.ActiveDirectory.configDirectory + "/settingsObjects.xls";
                AttributesCache.Load(settingsObjectPath, "adSettingsObjs", typeof(AdTenantInfo));

                var monitoringEntityPath = Plugin.ActiveDirectory.configDirectory + "/monitoringEntityObjects.xls";
                AttributesCache.Load(monitoringEntityPath, "monitoringEntity", assemblyRef);

                StatsInfo.Initialize(Plugin.ActiveDirectory.configDirectory+ "/statObjects.xls", ProductNameConstants.ProductNameAD);

                ChangeTrackPersistent.Initialize(Plugin.ActiveDirectory.configDirectory+"/ChangeMangement/ChangeTrackPersistent.xls", AuditDataModule.AD);

                // Runs after both StatsInfo.Initialize and ChangeTrackPersistent.Initialize, so
                // the stat attributes are added only once the stat workbook has been read.
                StatsInfo.AddAttributesToCache();

                // Both mapper providers read the same BaseToAggregationConfig.xls workbook.
                ExcelSourceMapperProvider.intialize(Plugin.ActiveDirectory.configDirectory + "\\BaseToAggregationConfig.xls");
                CrunchedStatSourceMapperProvider.intialize(Plugin.ActiveDirectory.configDirectory + "\\BaseToAggregationConfig.xls");

                FunctionManager.Load(ModulesEnum.ActiveDirectory, ActiveDirectoryDelegationControl.Tenant.id, Plugin.ActiveDirectory.configDirectory + "/management/managementFunctions.xls", isFirstTimeSetup);

                var configFilePath = Plugin.ActiveDirectory.configDirectory + "/reportAttributesConstraint.xls";

                // Each profile pairs a unique key with the file and sheet to read. The three
                // profiles here read the CommonReport, ActiveDirectory and ActiveDirectoryAudit
                // sheets of reportAttributesConstraint.xls.
                OnDemandInitializer.Load<ReportAttributesConstraintCache>(
                    new OnDemandInitializerContextProfile(
                        "ad_reportAttributesConstraint_CommonReport",
                        new ReportAttributesConstraintCache {
                            filePath = configFilePath,
                            sheetName = "CommonReport"
                        }
                    )
                );

                OnDemandInitializer.Load<ReportAttributesConstraintCache>(
                    new OnDemandInitializerContextProfile(
                        "ad_reportAttributesConstraint_ActiveDirectory",
                        new ReportAttributesConstraintCache {
                            filePath = configFilePath,
                            sheetName = "ActiveDirectory"
                        }
                    )
                );

                OnDemandInitializer.Load<ReportAttributesConstraintCache>(
                    new OnDemandInitializerContextProfile(
                        "ad_reportAttributesConstraint_ActiveDirectoryAudit",
                        new ReportAttributesConstraintCache {
                            filePath = configFilePath,
                            sheetName = "ActiveDirectoryAudit"
                        }
                    )
                );

                // configFilePath is reassigned, so this profile reads the
                // reportAttributesConstraint sheet of generalReportConfig.xls rather than the
                // earlier workbook.
                configFilePath = Plugin.ActiveDirectory.configDirectory + "/generalReportConfig.xls";
                OnDemandInitializer.Load<ReportAttributesConstraintCache>(
                    new OnDemandInitializerContextProfile(
                        "ad_reportAttributesConstraint_general",
                        new ReportAttributesConstraintCache {
                            filePath = configFilePath,
                            sheetName = "reportAttributesConstraint"
                        }
                    )
                );

                // dynamic persistent model configs

                ExceptionUtil.Try(() =>
                {
                    var filePathDPM = Plugin.ActiveDirectory.configDirectory + "/dynamicPersistentModelConfigs.xls";
                    // The workbook is first initialized directly. Then two profiles are registered
                    // for its HybridView and ActiveDirectoryAudit sheets, each with a string array
                    // of path and sheet as context.
                    DynamicPersistentModelConfigs.Inititalize(filePathDPM);
                    OnDemandInitializer.Load<DynamicPersistentModelConfigs>(
                        new OnDemandInitializerContextProfile(
                            "activedirectory_dynamicPersistentModelConfigs_hybridview",
                            new string[] { filePathDPM, "HybridView" }
                        ));
                    OnDemandInitializer.Load<DynamicPersistentModelConfigs>(
                        new OnDemandInitializerContextProfile(
                            "activedirectory_dynamicPersistentModelConfigs_ActiveDirectoryAudit",
                            new string[] { filePathDPM, "ActiveDirectoryAudit" }
                        ));
                });

                MgmtActionBoardItem.LoadBacklinkingFunctions();

                SyncSourceConfig.ReadMeta(Plugin.ActiveDirectory.configDirectory + "/syncSource.xls");

                var reportConfigPath = Plugin.ActiveDirectory.configDirectory + "/reportConfig.xls";
                // reportConfig.xls is loaded twice: the ActiveDirectory sheet is bound to
                // ADDirectoryObject and the ActiveDirectoryAudit sheet to
                // ActiveDirectoryAuditRecord.
                ReportConfigCache.Load(ModulesEnum.ActiveDirectory, ActiveDirectoryDelegationControl.Tenant.id, reportConfigPath, "ActiveDirectory", new List<Type> { typeof(ADDirectoryObject) }, ProductNameConstants.ProductNameActiveDirectory);
                ReportConfigCache.Load(ModulesEnum.ActiveDirectory, ActiveDirectoryDelegationControl.Tenant.id, reportConfigPath, "ActiveDirectoryAudit", new List<Type> { typeof(ActiveDirectoryAuditRecord) }, ProductNameConstants.ProductNameActiveDirectory);

                reportConfigPath = Plugin.ActiveDirectory.configDirectory + "/generalReportConfig.xls";
                // reportConfigPath now points at generalReportConfig.xls. Its reportConfig sheet
                // is registered as a profile whose LoadParameters also carry the plugin assembly
                // and a trailing value of 50.
                OnDemandInitializer.Load<ReportConfigCache>(
                    new OnDemandInitializerContextProfile(
                        "ad_reportConfig_general",
                        new ReportConfigCache.LoadParameters(ModulesEnum.ActiveDirectory, ActiveDirectoryDelegationControl.Tenant.id, reportConfigPath, "reportConfig", new List<Type> { typeof(ADDirectoryObject) }, ProductNameConstants.ProductNameActiveDirectory, assemblyRef, 50)
                    )
                );
                TableCache.Initialize<ADDomains>();

                var slidingBannerConfigPath = Plugin.ActiveDirectory.configDirectory + "/slidingBannerConfig.xls";
                SlidesCache.Initialize(slidingBannerConfigPath, 101);

                var reportsAttributes = Plugin.ActiveDirectory.configDirectory + "/reportAttributeConfig.xls";
                // Two sheets of one workbook are loaded directly. After that, the
                // reportAttributesConfig sheet of generalReportConfig.xls gets a profile whose
                // context is an object array of path and sheet.
                ReportsAttributesCache.Load(reportsAttributes, "ActiveDirectory");
                ReportsAttributesCache.Load(reportsAttributes, "ActiveDirectoryAudit");

                configFilePath = Plugin.ActiveDirectory.configDirectory + "/generalReportConfig.xls";
                OnDemandInitializer.Load<ReportsAttributesCache>(
                    new OnDemandInitializerContextProfile(
                        "ad_reportAttributesConfig_general",
                        new object[] { configFilePath, "reportAttributesConfig" }
                    )
                );

                DashboardConfigCache.Initialize(ModulesEnum.ActiveDirectory,
                    ActiveDirectoryDelegationControl.Tenant.id,
                    Plugin.ActiveDirectory.configDirectory + "/dashboardConfig.xls", ProductNameConstants.ProductNameActiveDirectory, 101);

                // How to config [what's new in product]
                reportsAttributes = Plugin.ActiveDirectory.configDirectory + "\\HowTo/adminManagement.xls";
                // reportsAttributes is reused for the HowTo workbooks, and each is passed to
                // WhatsNewCache in turn. InitializeMainData reads mainSheet.xls only after all six
                // are registered.
                WhatsNewCache.Initialize(reportsAttributes, 101);

                reportsAttributes = Plugin.ActiveDirectory.configDirectory + "\\HowTo/version6000.xls";
                WhatsNewCache.Initialize(reportsAttributes, 101);

                reportsAttributes = Plugin.ActiveDirectory.configDirectory + "\\HowTo/version5100.xls";
                WhatsNewCache.Initialize(reportsAttributes, 101);

                reportsAttributes = Plugin.ActiveDirectory.configDirectory + "\\HowTo/virtualTenant.xls";
                WhatsNewCache.Initialize(reportsAttributes, 101);

                reportsAttributes = Plugin.ActiveDirectory.configDirectory + "\\HowTo/reportsFeatures.xls";
                WhatsNewCache.Initialize(reportsAttributes, 101);

                reportsAttributes = Plugin.ActiveDirectory.configDirectory + "\\HowTo/productTips.xls";
                WhatsNewCache.Initialize(reportsAttributes, 101);

                WhatsNewCache.InitializeMainData(Plugin.ActiveDirectory.configDirectory + "\\HowTo/mainSheet.xls", 101);

                // Scope info for AdTenantInfo and the dynamic scope manager are set up before the
                // main patch step below.
                ScopeInfoCache<AdTenantInfo>.Initialize();
                ActiveDirectoryDynamicScopeManager.Initialize();

                if (!firstTimeSetup)
                {
                    // Main version and hotfix patches run only on a normal start, after every
                    // cache above has been loaded.
                    VersionPatchHandler.DoPatch(Plugin.ActiveDirectory.name);
                    HotfixPatchHandler.Patch(Plugin.ActiveDirectory.name);
                }

                // Sync info, both sync jobs and the audit record type cache are initialized only
                // after the patch step.
                ADAuditBackgroundSyncInfo.Initialize();
                ActiveDirectorySyncJob.Initialize();
                ActiveDirectoryAuditSyncJob.Initialize();
                ActiveDirectoryAuditLogRecordTypeCache.Initialize();

                ADComputers.Initialize();
                // UpdateMachineId is called only after ADComputers.Initialize.
                ADComputers.UpdateMachineId();

                ADAdvancedReportingInfo.Initialize();

                if (ActiveDirectoryPluginStateControllerOnly)
                {
                    // Label enums load only when ActiveDirectoryPluginStateControllerOnly is true;
                    // the field starts false.
                    Label.LoadLabelEnums();
                }

                ExceptionUtil.JustTry(() =>
                {
                    // The two DefaultRolesLoader calls receive isPatch as OnPatch left it. These
                    // role, template and delegation profile loads are grouped in one
                    // ExceptionUtil.JustTry block.
                    DefaultRolesLoader.Initialize(Plugin.ActiveDirectory.configDirectory + "/delegationProfiles.xls", isPatch);
                    DefaultRolesLoader.Initialize(Plugin.ActiveDirectory.configDirectory + "/virtualScope.xls", isPatch);
                    TemplateLoader.Load(Plugin.ActiveDirectory.configDirectory + "/delegationTemplates.xls", TemplateType.Roles);
                    TemplateLoader.Load(Plugin.ActiveDirectory.configDirectory + "/entityTrackingTemplates.xls", TemplateType.EntityTracking);
                    DelegationProfileManager.Initialize();
                });

                DefaultAlertPolicyLoader.Initialize(Plugin.ActiveDirectory.configDirectory + "/alertPolicies.xls", 101);

                EntityManager.Initialize(true, typeof(ActiveDirectoryPluginStateController));

                ActiveDirectoryAuditValueTransformer.Initialize();

                ObjectPickerConfig.Load(Plugin.ActiveDirectory.configDirectory + "/objectPickerConfig.xls");

                // In dev mode only: when service 101 is enabled and the database yields no
                // AdTenantInfo item, an uninstall request is sent for that same service id.
                if (AppConfig.IsDevMode)
                {
                    if (ServiceStatus.IsEnabled(101))
                    {
                        if (DBService.FetchDatabaseFirstItem<AdTenantInfo>(null, null) == null)
                        {
                            MicroserviceManager.ServicesUnInstallRequest(new List<int> { 101 });
                        }
                    }
                }

                var reportGroups = Plugin.ActiveDirectory.configDirectory + "/reportGroup.xls";
                ReportConfigCache.LoadGroupedReportConfig(reportGroups);

                // Unlike the .xls files, the product search config is read through the plugin's
                // ReadConfigFile as a string-keyed dictionary, then stored under productId.
                var productSearch = Plugin.ActiveDirectory.ReadConfigFile<Dictionary<string, ProductSearchConfig>>("productSearchConfig.adj");
                ProductSearch.LoadProductSearchConfig(productId, productSearch);

                var licenseEditionPacksPath = Plugin.ActiveDirectory.configDirectory + "/licenseEditionPacks.xls";
                GlobalEditionPacks.RegisterDefaultEditionPackFileLocations(licenseEditionPacksPath);

                var featureConfig = Plugin.ActiveDirectory.configDirectory + "/FeatureConfig.xls";
                // The feature config location is tied to productId, the same id used for product
                // search above.
                FeatureConfig.RegisterFeatureConfigFileLocation(featureConfig, productId);
            }
            catch (Exception e)
            {
                // The exception is logged, not rethrown, so the host continues with whatever steps
                // finished before the failure. The extra error line appears only in dev mode.
                if (AppConfig.IsDevMode)
                {
                    Log.Error("ERROR ERROR Fix the below Exception in ADPluginStateController !!!");
                }
                Log.Error("Unhandled Exception occurred in ADPluginStateController file, Need to solve this otherwise it will create Product Not Loading in UI issue.");
                Log.Exception(e);
            }
        }

        public override void DailyMaintenance()
        {
            // Daily maintenance does nothing but tenant cleanup.
            AdTenantManagement.Cleanup();
        }

        public override void DailyMorningJob()
        {
        }

        public override bool HasRunningJob()
        {
            // Always reports no running job, even while the background index build started by
            // Initialize may still be in progress.
            return false;
        }

        public override void OnActivateLicense(bool isRenewal = false)
        {
        }

        /// <summary>
        /// Public and initially false. Initialize checks it before loading label enums.
        /// </summary>
        public bool ActiveDirectoryPluginStateControllerOnly = false;

        /// <summary>
        /// Builds database indexes for the nine map classes inside as one tracked batch task.
        /// Returns true at once when the tracker has no pending task, so a call after a finished
        /// batch does no work. Otherwise it returns whether no task remains pending after Done.
        /// </summary>
        public static bool CreateTableIndexes()
        {
            var batchOperation = new BatchExecutionTracker("ADDatabaseIndexCreationBatch");
            if (!batchOperation.HasAnyPendingTask()) return true;
            batchOperation.Execute("AllDBIndexCreation", () =>
            {
                // Below 20 percent free space, for example 15, the task records a LowSpaceAlert
                // event and returns false without creating any index. At 20 or more it proceeds.
                if (PgSqlMonitor.GetFreeSpacePercent() < 20)
                {
                    Tracker.UpdateAppEvent("LowSpaceAlert", "Insufficient space to create Index");
                    Log.Info("LowSpaceAlert: Insufficient space to create Index.");
                    return false;
                }

                Tracker.UpdateAppEvent("AD-DBIndexCreation-Started", $"{DateTime.UtcNow}");
                Log.Info("AD-DBIndexCreation-Started - " + DateTime.UtcNow);
                // The &= operator evaluates every CreateIndexes call even after one returns false,
                // so a failure on the first map still lets the other eight run. result ends true
                // only if all nine return true; for example, true then false then seven trues
                // gives false.
                var result = ActiveDirectoryAuditRecordMap.CreateIndexes();
                result &= LogonMap.CreateIndexes();
                result &= UserAccountManagementMap.CreateIndexes();
                result &= ActiveDirectoryUserMap.CreateIndexes();

                result &= ADComputerMap.CreateIndexes();
                result &= ADContactMapping.CreateIndexes();
                result &= ADGroupMapping.CreateIndexes();
                result &= ActiveDirectoryOUListMap.CreateIndexes();
                result &= ADOuGpoLinksMap.CreateIndexes();

                Tracker.UpdateAppEvent("AD-DBIndexCreation-Finished", $"{DateTime.UtcNow}");
                Log.Info("AD-DBIndexCreation-Finished - " + result + " - " + DateTime.UtcNow);
                // Success or Failure in the notification follows the combined result of all nine
                // index calls.
                Tracker.Notify("AD-DBIndexCreation", result ? "Success" : "Failure");
                return result;
            });
            batchOperation.Done(false, false);
            // The return value comes from the tracker's pending state after Done, not directly
            // from the task's result.
            return !batchOperation.HasAnyPendingTask();
        }

        /// <summary>
        /// Indexes are built synchronously before Initialize(true), which then skips the background
        /// build and the patch steps. Default labels are saved for the SUPER_ADMIN_ID profile
        /// before configuration loading begins.
        /// </summary>
        public override void OnFirstTimeSetup()
        {
            Log.Info("On First time setup hook called");
            UpdateLoadProgress("Setting up Active Directory...");
            ADRetentionConfig.CreateADDefaultRetentionSchedules(true);
            ADGroupMembersNestedViewMap.CreateView();
            Plugin.ActiveDirectory.CreateInitFile();
            CreateTableIndexes();
            Label.SaveDefaultLabels(ProfileManagement.SUPER_ADMIN_ID);
            Initialize(true);
        }

        public override void OnLicenseExpiry(bool isTrial = true)
        {
        }

        public override void OnPatch(string oldVersion, String currentVersion)
        {
            // isPatch becomes true only when oldVersion equals InstallationConfig.patchSupported
            // and currentVersion equals InstallationConfig.productVersion, compared by string
            // content. A mismatch leaves its previous value unchanged.
            if (oldVersion == InstallationConfig.patchSupported && currentVersion == InstallationConfig.productVersion)
                isPatch = true;
        }

        public override void PauseJobs(string reason = "")
        {
        }

        public override void ResumeJobs()
        {
        }
    }
}
