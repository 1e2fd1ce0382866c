using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management;
using Zalmevan.Office365.Azure.Msol.PersistentObjects;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Controllers;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.EmailAnalytics;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Reporter.MicrosoftGraph;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.AutomatedDataCollection.JoinedSubClassMapping;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.ProductLabels;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;


namespace Zalmevan.Office365.Helpers.Patch
{
    public partial class Version_4002_to_5000
    {
        static Version_4002_to_5000()
        {

        }
        /// <summary>
        /// Static field initializers in one file run in textual order, so this must stay above the
        /// tracker field; moved below it, the tracker would be built with a null id.
        /// </summary>
        static string patchId = "Patch-5.0.0.0";
         /// <summary>
         /// The one tracker shared by both entry points, NoPatch and the final status event in
         /// DoPatch.
         /// </summary>
         private static BatchExecutionTracker _batchExecutionTracker = new BatchExecutionTracker(patchId);

        public static void NoPatch() => _batchExecutionTracker.NoPatch();
        /// <summary>
        /// Runs the smaller task list: report attribute cache cleanup, schedule column defaults,
        /// mail app settings, report board and alert policy loading, and joined-subclass views.
        /// </summary>
        public static void DoPreLoadPatch()
        {
            // When the tracker reports no pending task, nothing here runs, not even the log line.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");

                    // The key passed to Execute is the name with the number appended, for example
                    // "UpdateReportColumns6", so changing the number hands the tracker a different
                    // key.
                    _batchExecutionTracker.Execute("UpdateReportColumns" + 6, UpdateReportColumns);
                    _batchExecutionTracker.Execute("ScheduleOnHoldColumnUpdate" + 1, ScheduleOnHoldColumnUpdate);
                    _batchExecutionTracker.Execute("PatchMailAppSettings", PatchMailAppSettings);
                    _batchExecutionTracker.Execute("UpdateReportBoardAlertPolicies", UpdateReportBoardAlertPolicies);
                    _batchExecutionTracker.Execute("CreateViewsForAllJoinedSubClasses" + 16, CreateViewsForAllJoinedSubClasses);
                }
                catch (Exception e)
                {
                    // Errors are only logged; unlike DoPatch, this path never calls Done and
                    // records no status event.
                    Log.Exception(e, " ");
                }

            }
        }

        /// <summary>
        /// Runs the main task list in a fixed order and always finishes by marking the tracker done
        /// and recording its serialized state.
        /// </summary>
        public static void DoPatch()
        {
            // The same gate as the pre-load path, checked on the shared tracker.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("Patching...");

                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);

                    _batchExecutionTracker.Execute("TestPatch" + 8, TestPatch);
                    _batchExecutionTracker.Execute(nameof(ForceToStartProductTrialDuringInitialSetup),
                        ForceToStartProductTrialDuringInitialSetup);
                    _batchExecutionTracker.Execute("CheckProUpgradeEligibility" + 15,
                        CheckProUpgradeEligibility);
                    _batchExecutionTracker.Execute("UpdateInboxRuleColumnType" + 1, UpdateInboxRuleColumnType);
                    _batchExecutionTracker.Execute("UpdateSharePointFileOperationsColumnType" + 4, UpdateSharePointFileOperationsColumnType);
                    _batchExecutionTracker.Execute("UpdateSecurityComplianceCenterEOPCmdletColumnType" + 3, UpdateSecurityComplianceCenterEOPCmdletColumnType);
                    _batchExecutionTracker.Execute("UpdateExchangeItemColumnType" + 1, UpdateExchangeItemColumnType);
                    _batchExecutionTracker.Execute("UpdateTeamsAppDefinition" , UpdateTeamsAppDefinition);
                    _batchExecutionTracker.Execute("UpdateSharePointReportRecordColumns" , UpdateSharePointReportRecordColumns);
                    _batchExecutionTracker.Execute("UpdateViews" + 20 , UpdateViews);
                    _batchExecutionTracker.Execute("UpdateExchangeUserView" + 43 , UpdateExchangeUserView);
                    _batchExecutionTracker.Execute("UpdateTeamsColumnType"+5, UpdateTeamsColumnType);
                    _batchExecutionTracker.Execute("CreateReportInfoView"+5, CreateReportInfoView);
                    _batchExecutionTracker.Execute("DelegationPatch" + 4, DelegationPatch);
                    _batchExecutionTracker.Execute("QuickDelegationPatch" + 5, QuickDelegationPatch);
                    _batchExecutionTracker.Execute("PatchConfigurationProfileSequenceId" + 9, PatchConfigurationProfileSequenceId);
                    // These two tasks keep plain names and pass repeatFactor to Execute instead of
                    // putting a number in the key.
                    _batchExecutionTracker.Execute("UpdateServiceAppKeys", UpdateServiceAppKeys, repeatFactor: 15);
                    _batchExecutionTracker.Execute("UpdateServiceAppPermission", UpdateServiceAppPermission, repeatFactor: 15);

                    _batchExecutionTracker.Execute("TriggerExchangeSync" + 4, TriggerExchangeSync);
                    _batchExecutionTracker.Execute(nameof(UpdateMaxScoreTenantSecureScoresControlScores) + 5,
                        UpdateMaxScoreTenantSecureScoresControlScores);
                    _batchExecutionTracker.Execute("EmailAnalyticsPatch"+16,EmailAnalyticsPatch);
                    _batchExecutionTracker.Execute("UpdateSignInView", UpdateSignInView);
                    _batchExecutionTracker.Execute("PatchDelegatedItemAccessCount" + 3, PatchDelegatedItemAccessCount);
                    _batchExecutionTracker.Execute("ScheduleReportPermissionHandling" + 3, ScheduleReportPermissionHandling);
                    // Methods of other classes are passed as task delegates in the same way as
                    // this class's own methods.
                    _batchExecutionTracker.Execute("UseStrongCrypto", DotNetUtil.UseStrongCrypto);
                    _batchExecutionTracker.Execute("TriggerSyncJob" + 11, TriggerSyncJob);
                    _batchExecutionTracker.Execute("SaveDefaultFilters" , CustomFilterFormatFromJson.SaveDefaultFilters);
                    _batchExecutionTracker.Execute("ScheduleReportUniqueHandling", ScheduleReportUniqueHandling);
                    _batchExecutionTracker.Execute("EnableProductTipsToAllAdmins", EnableProductTipsToAllAdmins);
                    _batchExecutionTracker.Execute("UpdateIISLogSettings", Version_3630_to_4001.UpdateIISLogSettings);
                    _batchExecutionTracker.Execute("UsageReportingFullSync" + 1, UsageReportingFullSync);
                }
                catch (Exception ex)
                {
                    // An exception here skips the remaining tasks, but the finally block below
                    // still runs.
                    Log.Exception(ex);
                }
                finally
                {
                    // Done is called whether the list finished or an exception cut it short.
                    _batchExecutionTracker.Done();
                    // The event key is built from the installed product version, for example
                    // "<version>-UpdateStatus-Batch", and the value is the tracker serialized with
                    // Json.NET.
                    Zalmevan.ProductCore.Essentials.Tracking.Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }

        /// <summary>
        /// Starts a full usage-report collection and reports success without checking any result.
        /// </summary>
        static bool UsageReportingFullSync()
        {
            UsageReportingDataCollector.FullSync();
            return true;
        }
       /// <summary>
       /// Clears each user's "do not show" choice for the O365 ProductTips UI tips, so the tips
       /// appear again.
       /// </summary>
       private static bool EnableProductTipsToAllAdmins()
        {
            string module = "O365";
            string uiName = "ProductTips";

            Zalmevan.ProductCore.Essentials.Settings.UiTipsSettingsManager.ResetDonotShowForUiTips(module,uiName);

            Log.Info($"ProductTips is Resetted..");

            return true;

        }  
        /// <summary>
        /// Widens three ExchangeItem columns to text; any failure is logged and turned into false.
        /// </summary>
        public static bool UpdateExchangeItemColumnType()
        {
            try
            {
                DbPatchHelper.UpdateColumnType(typeof(ExchangeItem), "ItemAttachments", "text", false);
                DbPatchHelper.UpdateColumnType(typeof(ExchangeItem), "ItemParentFolderPath", "text", false);
                 DbPatchHelper.UpdateColumnType(typeof(ExchangeItem), "T_ModifiedProperties", "text", false);

                Log.Info(
                    "Updated the columns ExchangeItem ItemAttachments, ItemParentFolderPath, T_ModifiedProperties to Text");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Writes one shared [start, end] list under both pro pack keys. Both keys point to the
        /// same list instance, so changing one entry's list later changes the other.
        /// </summary>
        private static void UpdateStartAndEndTimeForProTrial(DateTime start, DateTime end,
            Dictionary<string, List<DateTime>> productTrialInfo)
        {
            var trial = new List<DateTime>()
                {start, end};
            // An existing entry under either key is overwritten, not merged.
            productTrialInfo[O365LicenseModule.ReportPackProName] = trial;
            productTrialInfo[O365LicenseModule.AuditPackProName] = trial;
        }

        /// <summary>
        /// The standard-trial counterpart of the method above, writing one shared [start, end] list
        /// under the product trial key and both standard pack keys.
        /// </summary>
        private static void UpdateStartAndEndTimeForTrial(DateTime start, DateTime end,
            Dictionary<string, List<DateTime>> productTrialInfo)
        {
            var trial = new List<DateTime>()
                {start, end};
            productTrialInfo[ProductLicenseComponents.ProductTrialPackName] = trial;
            productTrialInfo[O365LicenseModule.ReportPackName] = trial;
            productTrialInfo[O365LicenseModule.AuditPackName] = trial;
        }

        /// <summary>
        /// Rebuilds the stored trial map so that pro pack trials start, and usually end, before
        /// now. The map goes from pack name to a two-element list of start and end, in that order.
        /// It then saves the map, sets the forced expiry flag and refreshes the computed licence.
        /// </summary>
        public static bool ForceToStartProductTrialDuringInitialSetup()
        {
            try
            {
                var productSettings = ProductSettings.Get();
                Log.Info("productSettings before  " + productSettings.ToJsonString(false));

                // The custom property goes through a JSON round trip to become a typed map; when
                // the property is missing, the null-conditional yields null.
                var productTrialInfo =
                    ProductSettings.GetCustomProperty("trialInfo")?.ToJsonString().DeserializeFromJson<
                        Dictionary<string, List<DateTime>>>();
                // With no stored trial info the method starts from an empty map. It still saves
                // the map and refreshes the licence, even if no branch below adds anything.
                if (productTrialInfo == null)
                    productTrialInfo = new Dictionary<string, List<DateTime>>();

                // The audit pro entry marks this rewrite as already applied, so a second run
                // returns before saving or refreshing anything.
                if (productTrialInfo.ContainsKey(O365LicenseModule.AuditPackProName))
                {
                    Log.Info(
                        "Already there is entry for PRO pack trial that means we have already done pro trial modification");
                    return true;
                }

                // Index 0 is the start and index 1 the end of the existing product trial window.
                if (productTrialInfo.ContainsKey("ProductTrial"))
                {
                    var trialEnd = productTrialInfo["ProductTrial"][1];
                    var trialStart = productTrialInfo["ProductTrial"][0];
                    // The trial has already ended, so the pro packs get exactly the same expired
                    // window.
                    if (trialEnd < DateTime.UtcNow)
                    {
                        UpdateStartAndEndTimeForProTrial(
                            productTrialInfo["ProductTrial"][0],
                            productTrialInfo["ProductTrial"][1], productTrialInfo);
                    }
                    else
                    {
                        // The trial is still running, so the pro window is cut to end five minutes
                        // ago. For example, a trial running from day 0 to day 15, seen on day 10,
                        // gives pro [day 0, day 10 minus 5 minutes].
                        var newEnd = DateTime.UtcNow.AddMinutes(-5);
                        UpdateStartAndEndTimeForProTrial(trialStart, newEnd, productTrialInfo);
                    }
                }
                else
                {
                    // DateTime.MinValue stands for "no usable setup time"; it stays that way when
                    // the key is missing or the value cannot be cast to DateTime.
                    var setupTime = DateTime.MinValue;
                    // Without a stored setup time, no trial entries are added on this branch.
                    if (productSettings.customConfig.ContainsKey("SetupTime-O365"))
                        setupTime = ExceptionUtil.JustTry(
                            () => (DateTime) productSettings.customConfig["SetupTime-O365"]);

                    if (setupTime != DateTime.MinValue)
                    {
                        var trialStart = setupTime;
                        // Trial windows here are 15 days from setup. For example, setup 20 days
                        // ago gives both the standard and the pro trial [setup, setup + 15 days],
                        // both already ended.
                        if (setupTime.AddDays(15) < DateTime.UtcNow)
                        {
                            var trialEnd = setupTime.AddDays(15);
                            UpdateStartAndEndTimeForTrial(trialStart, trialEnd, productTrialInfo);
                            UpdateStartAndEndTimeForProTrial(trialStart, trialEnd, productTrialInfo);
                        }
                        else
                        {
                            // Setup less than 15 days ago keeps the full 15-day standard window
                            // but ends the pro window five minutes before now. For example, setup
                            // 4 days ago gives standard [setup, setup + 15 days] and pro [setup,
                            // now minus 5 minutes].
                            var newEnd = DateTime.UtcNow.AddMinutes(-5);
                            UpdateStartAndEndTimeForTrial(trialStart, setupTime.AddDays(15), productTrialInfo);
                            UpdateStartAndEndTimeForProTrial(trialStart, newEnd, productTrialInfo);
                        }
                    }
                }

                // The whole map is written back, including any entries that were read and left
                // alone.
                ProductSettings.SetCustomProperty("trialInfo", productTrialInfo);
                // The flag is set before the forced refresh, so the recomputed licence can see it.
                ComputedLicenseDetails.SetForcedTrialToExpireFlag();
                ComputedLicenseDetails.Refresh(true);
                Log.Info("Completed");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        

        /// <summary>
        /// Sorts the installation into purchased or free/trial and caches the outcome under
        /// "v5000-Free-Pro-Upgrade-Time". Purchasers holding both audit and report packs get a
        /// licence update request and the current time. Everyone else gets DateTime.MinValue, and
        /// free installs that are new enough also get a pro-trial eligibility date.
        /// </summary>
        private static bool CheckProUpgradeEligibility()
        {
            try
            {
                var licenseInfo = ComputedLicenseDetails.Get();
                var productSettings = ProductSettings.Get();

                // Non-null licence details are what separate a purchased installation from a free
                // or trial one.
                if (licenseInfo.details != null)
                {
                    Log.Info(
                        "Purchased user. Checking for free pro upgrade possibility");
                    var components =
                        licenseInfo.details.licenseComponents.DeserializeFromJson<LicenseComponents>();

                    // Both packs need a count above zero; a purchaser with just one of them falls
                    // to the partial-pack log below.
                    if (components != null && components.auditPack > 0 && components.reportPack > 0)
                    {
                        // The installation id is posted as the form field "id"; the response is
                        // only logged and does not decide the return value.
                        var serviceUrl = WebSiteLink.licenseUrl + "/v1/4002-to-5000/updateLicense";
                        var response = HttpUtil.Post(serviceUrl,
                            new Dictionary<string, string>
                            {
                                {"id", productSettings.installationId},
                            });

                        Log.Info("License updated for Licensed customer: " + response);
                        Tracker.UpdateAppEvent("FreProUpgrade:Yes", components.ToJsonString());
                        // The current UTC time is cached as the upgrade time, and nothing else in
                        // this method overwrites it on this path.
                        CacheManager.Put("v5000-Free-Pro-Upgrade-Time", DateTime.UtcNow, true);
                    }
                    else
                    {
                        Log.Info("Purchased user has partial pack. " + components?.ToJsonString());
                    }
                }
                else
                {
                    Log.Info(
                        "Free/Trial user. Checking for pro trial possibility");
                    // installationDate is subtracted as stored, with no time zone conversion here.
                    var installedDate = productSettings.installationDate;
                    Log.Info($"Installed Date: {installedDate}");
                    // Whole days between today's UTC date and the installation date. For example,
                    // an installation dated 40 days before today gives 40.
                    var daysAfterTrialStart = (int) DateTime.UtcNow.Date.Subtract(installedDate)
                        .Days; //trial start notification used UtcNow only. So not updating this to node timezone
                    Log.Info($"Days after trial start: {daysAfterTrialStart}");
                    // Up to 90 days after installation the install qualifies: an install 40 days
                    // old gets an eligibility date 30 days after today's UTC date.
                    if (daysAfterTrialStart <= 90)
                    {
                        var eligibleUntil = DateTime.UtcNow.Date.AddDays(30);
                        Log.Info($"Pro trial can be activated until: {eligibleUntil}");
                        CacheManager.Put("v5000-Free-Pro-TrialEligibility-Time", eligibleUntil, true);
                    }

                    // Reached on every free/trial path, eligible or not; the pro-trial eligibility
                    // is held only in the separate cache key above.
                    Log.Info("Free Upgrade is not possible");
                    Tracker.UpdateAppEvent("FreProUpgrade:No", daysAfterTrialStart.ToString());
                    // DateTime.MinValue marks "no free upgrade"; the catch block below writes the
                    // same value.
                    CacheManager.Put("v5000-Free-Pro-Upgrade-Time", DateTime.MinValue, true);
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                Tracker.UpdateAppEvent("FreProUpgrade:Error", ex.Message);
                // An error leaves the same "no upgrade" marker as the free path, so the cached
                // value is always written once this method is entered.
                CacheManager.Put("v5000-Free-Pro-Upgrade-Time", DateTime.MinValue, true);
                return false;
            }
        }

        /// <summary>
        /// Queues a fresh sign-in sync task for every tenant marked for sync, then starts the
        /// conditional access policy and usage sync jobs.
        /// </summary>
        private static bool TriggerSyncJob()
        {
            try
            {
                // With no tenants to sync, the loop does nothing and the two global jobs below
                // still start.
                foreach (var tenantInfo in TenantInfo.GetTenantsForSync())
                {
                    Log.Info($"Tenant : {tenantInfo.ToJsonString(true)} : {tenantInfo.TenantId}");
                    var taskInfo = TaskInfo.Get<SignInSyncJob>(tenantInfo.TenantId)
                        .PrepareNew();
                    taskInfo.Queue();
                }
                
                // The two jobs start after the per-tenant loop, and only if every tenant was
                // queued without an exception.
                TaskManager.Run<ConditionalAccessPolicySyncJob>(0, 0);
                TaskManager.Run<O365UsageSyncJob>(0, 0);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Loads the report board and the default alert policies from spreadsheets in the Office
        /// 365 plugin's config directory, then saves the default labels.
        /// </summary>
        static bool UpdateReportBoardAlertPolicies()
        {
            try
            {
                // The report board is set up for the tenant currently held by
                // Office365DelegationControl.
                var fileLocation = Plugin.Office365.configDirectory + "/reportBoard.xls";
                ReportBoard.Initialize(ModulesEnum.Office365, Office365DelegationControl.Tenant.id, fileLocation);
                DefaultAlertPolicyLoader.Initialize(Plugin.Office365.configDirectory + "/alertPolicies.xls");
                // Default labels are saved under the super admin profile id.
                Label.SaveDefaultLabels(ProfileManagement.SUPER_ADMIN_ID);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the user-by-subscriptions view on its own, logging and returning false on
        /// failure.
        /// </summary>
        private static bool UpdateUserBySubscriptionView()
        {
            try
            {
                UserBySubscriptionsViewMap.CreateView();
                Log.Info($"User By Subscriptions View is Updated..");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Drops the mailbox permission view and every form of the Exchange user view, widens two
        /// Mailbox retention columns to text, then rebuilds the dropped views. The views come down
        /// before the type change and are created again after it.
        /// </summary>
        private static bool UpdateExchangeUserView()
        {
            try
            {
                // The mailbox permission view is dropped first and recreated last.
                if (DBService.CheckViewExists(Zalmevan.Office365.Exchange.PersistentObjects.MailboxPermissionViewMap.viewName))
                    DBService.DropView(Zalmevan.Office365.Exchange.PersistentObjects.MailboxPermissionViewMap.viewName);

                // The Exchange user view may exist as either kind: the materialized drop is tried
                // first, and a false result falls back to a plain view drop.
                if (!DBService.DropMaterilaizedView(Zalmevan.Office365.Exchange.PersistentObjects.ExchangeUserViewMap.viewName))
                     DBService.DropView(Zalmevan.Office365.Exchange.PersistentObjects.ExchangeUserViewMap.viewName);

                // Any materialized view left under the "_temp" suffix is removed too.
                if(DBService.CheckMaterializedViewExists(Zalmevan.Office365.Exchange.PersistentObjects.ExchangeUserViewMap.viewName + "_temp"))
                    DBService.DropMaterilaizedView(Zalmevan.Office365.Exchange.PersistentObjects.ExchangeUserViewMap.viewName + "_temp");

                Log.Info($"Exchange User View is Dropped..");

                // Unlike most calls in this class, these use UpdateColumnType's default for its
                // fourth argument.
                DbPatchHelper.UpdateColumnType(typeof(Mailbox), "RetentionComment", "text");
                DbPatchHelper.UpdateColumnType(typeof(Mailbox), "RetentionUrl", "text");

                Log.Info("Retention Attributes data type Updated");

                // The cache flag is reset to false before the views are rebuilt.
                CacheManager.Put("exchange-materialized-view-created",false);

                // The MSOL user view is dropped and recreated here as well, before the Exchange
                // user views are created.
                DBService.DropView(MsolUserViewMap.viewName);
                MsolUserViewMap.CreateView();
                // CreateView is called once with its default argument and once with true.
                Exchange.PersistentObjects.ExchangeUserViewMap.CreateView();
                Exchange.PersistentObjects.ExchangeUserViewMap.CreateView(true);
                // Recreated after the Exchange user views, in reverse of the drop order.
                MailboxPermissionViewMap.CreateView();
                Log.Info($"Exchange User View is Updated..");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Widens the Teams app definition column to text; failures return false.
        /// </summary>
        private static bool UpdateTeamsAppDefinition()
        {
            try
            {
                DbPatchHelper.UpdateColumnType(typeof(TeamsApp), "T_teamsAppDefinition", "text", false);

                Log.Info("Successfully Updated the columns of TeamsAppDefinition to Text");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        
        private static bool TestPatch()
        {
            return true;
        }

        /// <summary>
        /// Reads mail app settings stored as JSON under the cache key "MailAppSettings" and saves
        /// them through MailAppSettings.Set.
        /// </summary>
        static bool PatchMailAppSettings()
        {
            var jsonMailAppSettings = CacheManager.Get<string>("MailAppSettings");
            // With no cached entry the method does nothing and still reports success.
            if (jsonMailAppSettings != null)
            {
                var mailAppSettings =
                    jsonMailAppSettings.DeserializeFromJson<MailAppSettings>();
                MailAppSettings.Set(mailAppSettings);
            }

            return true;
        }

        static bool PatchDelegatedItemAccessCount()
        {
            foreach (var tenantInfo in ScopeInfoCache<TenantInfo>.GetEnumerator())
            {
            }

            return true;
        }

        /// <summary>
        /// Sets a column default of 0 for the on-hold reason and the schedule version of scheduled
        /// reports.
        /// </summary>
        static bool ScheduleOnHoldColumnUpdate()
        {
            DbPatchHelper.UpdateDefaultValueForColumn(typeof(ScheduledReportInfo), "scheduleOnHoldReason", 0);
            DbPatchHelper.UpdateDefaultValueForColumn(typeof(ScheduledReportInfo), "scheduleVersion", 0);
            return true;
        }

        /// <summary>
        /// Walks the scheduled reports and gives duplicate names unique suffixes. It also
        /// recomputes hold reasons and status where the rules below call for it and initialises
        /// intelligent filter state. Each record is written back only when something changed.
        /// </summary>
        static bool ScheduleReportUniqueHandling()
        {
            // Names taken so far in fetch order, so the first report holding a name keeps it
            // unchanged.
            var nameMap = new HashSet<string>();
            var items = DBService.FetchDatabaseItems<ScheduledReportInfo>(null, null, 1000);
            foreach (var scheduledReportInfo in items)
            {
                Log.Info("scheduledReportInfo : " + scheduledReportInfo.ToJsonString());
                var updateRequired = false;
                var oldName = scheduledReportInfo.name;

                // A repeated name gets "-id" appended until it is unique. For example, a second
                // report named "Weekly" with id 9 becomes "Weekly-9", and if that is taken too,
                // "Weekly-9-9".
                while (nameMap.Contains(scheduledReportInfo.name))
                {
                    scheduledReportInfo.name = scheduledReportInfo.name + "-" + scheduledReportInfo.id;
                    updateRequired = true;
                }

                nameMap.Add(scheduledReportInfo.name);
                Log.Info("NameMap: "+nameMap.ToJsonString());
                // The returned flag alone is enough to force a save further down.
                var defaultFilterChanged = SchedulerOperation.UpdateIsDefaultFilterOnlyApplied(scheduledReportInfo); 
                
                // Reports held for missing delegation or missing user configuration always get
                // their hold reason recomputed and are saved.
                if (scheduledReportInfo.status == (int)ScheduleStatus.DelegationMissing ||
                    scheduledReportInfo.status == (int)ScheduleStatus.OnHoldMissingUserConfiguration)
                {
                    // Only the reason changes on this path; SetOnHoldStatus is not called.
                    scheduledReportInfo.scheduleOnHoldReason = SchedulerOperation.GetScheduleOnHoldReason(scheduledReportInfo);
                    updateRequired = true;
                }
                else if (!O365LicenseComponents.ProPack.isActive)
                {
                    // Without an active pro pack, a report goes on hold when it has a hold reason
                    // or its default filter handling changed.
                    var scheduleOnHoldReason = SchedulerOperation.GetScheduleOnHoldReason(scheduledReportInfo);
                    if (scheduleOnHoldReason != 0 || defaultFilterChanged)
                    {
                        scheduledReportInfo.scheduleOnHoldReason = SchedulerOperation.GetScheduleOnHoldReason(scheduledReportInfo);
                        scheduledReportInfo.SetOnHoldStatus();
                        updateRequired = true;
                    }
                }
                
                // A status of 0 means the intelligent filter was never set up. Each report detail
                // is set to None and the schedule as a whole to NotInitialized.
                if (scheduledReportInfo.intelligentFilterStatus == 0)
                {
                    foreach (var kvp in scheduledReportInfo.reportsDetailsObject)
                    {
                        kvp.Value.intelligentFilterStatus = (int)ScheduledReportInfo.ReportBasedIntelligentFilterStatus.None;
                    }
                    scheduledReportInfo.intelligentFilterStatus = (int)ScheduledReportInfo.IntelligentFilterStatus.NotInitialized;
                    updateRequired = true;
                }

                // A report with no name clash, no hold change and no filter change is left
                // unsaved.
                if (updateRequired || defaultFilterChanged)
                {
                    DBService.Update(scheduledReportInfo);
                    Log.Info($"Updated {oldName} to {scheduledReportInfo.name} with ScheduleOnHoldReason:{scheduledReportInfo.scheduleOnHoldReason} -- {scheduledReportInfo.ToJsonString()}");
                }
            }

            return true;
        }

        /// <summary>
        /// Hands the whole task to ScheduleReportPermissionManager.Initialize.
        /// </summary>
        static bool ScheduleReportPermissionHandling()
        {
            Zalmevan.ProductCore.Essentials.Reporting.Scheduler.ScheduleReportPermissionManager.Initialize();
            return true;
        }
        
        static bool QuickDelegationPatch()
        {
            var items = ProductCore.Persistence.DBService.FetchDatabaseItems<ProductCore.Authentication.Account>(null,
                null, 1000);
            foreach (var i in items)
            {
            }

            return true;
        }
        
        /// <summary>
        /// Creates the two aggregated email views, then forces an MSOL directory sync for every
        /// tenant marked for sync.
        /// </summary>
        static bool EmailAnalyticsPatch()
        {
            AggregatedEmailDataWithUserDetailMap.CreateView();
            AggregatedUserEmailDataWithGroupDetailMap.CreateView();
            foreach (var tenantInfo in TenantInfo.GetTenantsForSync())
            {
                Log.Info($"Invoking msol sync for {tenantInfo.TenantFriendlyName}|{tenantInfo.TenantId}");
                // Backdates the tenant's MSOL collection time to one hour before local now. The
                // key pads the tenant id to three digits, so tenant 7 gives
                // "007-msol-dataCollection".
                CacheManager.Put(tenantInfo.TenantId.ToString("D3")+"-msol-dataCollection",DateTime.Now.AddHours(-1));
                // This key uses the unpadded id, for example "7-HasPendingMSOLSync", and passes
                // false as the third argument, unlike most cache writes in this class.
                CacheManager.Put($"{tenantInfo.TenantId}-HasPendingMSOLSync", true, false);
                // The Azure sync job is started for each tenant after its cache entries are set.
                TaskManager.Run<AzureSyncJob>(tenantInfo.TenantId, 0);
            }
            
            return true;
        }

        /// <summary>
        /// Records a start event under the patch id and then rebuilds the sign-in access policy and
        /// risk sign-in views.
        /// </summary>
        static bool UpdateSignInView()
        {
            Log.Info("Updating SignInAccessPolicyView and RiskSignInView ...");
            Tracker.UpdateAppEvent(patchId + "-UpdateSignInView", "Start");
            SignInAccessPolicyViewMap.CreateView();
            RiskSignInViewMap.CreateView();
            return true;
        }

        /// <summary>
        /// Renews the key or secret of this product's service application for each cached tenant
        /// that has one in the local cache.
        /// </summary>
        public static bool UpdateServiceAppKeys()
        {
            foreach (var tenantInfo in ScopeInfoCache<TenantInfo>.GetEnumerator())
            {
                var serviceAppInfo = Zalmevan.Office365.Operations.LocalCache.ServiceApplicationInfoCache.Get(tenantInfo.TenantId, ServiceApplicationName.ZalmeVanServiceApplication);
                // Tenants with no cached service application are skipped.
                if (serviceAppInfo != null)
                {
                    var management = ServiceAppManagement.GetZalmevanServiceApplicationManagement(tenantInfo.TenantId);
                    // Exceptions are not caught here, so one failing tenant stops the loop and
                    // reaches Execute.
                    management.UpdateKeyOrSecret(true, true);
                }   
            }    
            
            return true;
        }
        
        /// <summary>
        /// Widens URL columns on the SharePoint web, site group, group member, site user and list
        /// tables to text. Nothing is caught, so any failure reaches Execute.
        /// </summary>
        static bool UpdateSharePointReportRecordColumns()
        {
            DbPatchHelper.UpdateColumnType(typeof(Zalmevan.Office365.SharePoint.PersistentObjects.SpoWeb), "customMasterUrl", "text");
            DbPatchHelper.UpdateColumnType(typeof(Zalmevan.Office365.SharePoint.PersistentObjects.SpoWeb), "masterUrl", "text");
            DbPatchHelper.UpdateColumnType(typeof(Zalmevan.Office365.SharePoint.PersistentObjects.SpoWeb), "serverRelativeUrl", "text");
            DbPatchHelper.UpdateColumnType(typeof(Zalmevan.Office365.SharePoint.PersistentObjects.SpoWeb), "url", "text");
            DbPatchHelper.UpdateColumnType(typeof(Zalmevan.Office365.SharePoint.PersistentObjects.SpoWeb), "parentUrl", "text");
            DbPatchHelper.UpdateColumnType(typeof(Zalmevan.Office365.SharePoint.PersistentObjects.SpoSiteGroup), "webUrl", "text");
            DbPatchHelper.UpdateColumnType(typeof(Zalmevan.Office365.SharePoint.PersistentObjects.SpoSiteGroupMember), "webUrl", "text");
            DbPatchHelper.UpdateColumnType(typeof(Zalmevan.Office365.SharePoint.PersistentObjects.SpoSiteUser), "webUrl", "text");
            DbPatchHelper.UpdateColumnType(typeof(Zalmevan.Office365.SharePoint.PersistentObjects.SpoList), "webUrl", "text");
            DbPatchHelper.UpdateColumnType(typeof(Zalmevan.Office365.SharePoint.PersistentObjects.SpoList), "defaultDisplayFormUrl", "text");
            DbPatchHelper.UpdateColumnType(typeof(Zalmevan.Office365.SharePoint.PersistentObjects.SpoList), "defaultEditFormUrl", "text");
            DbPatchHelper.UpdateColumnType(typeof(Zalmevan.Office365.SharePoint.PersistentObjects.SpoList), "defaultNewFormUrl", "text");
            DbPatchHelper.UpdateColumnType(typeof(Zalmevan.Office365.SharePoint.PersistentObjects.SpoList), "defaultViewUrl", "text");
            DbPatchHelper.UpdateColumnType(typeof(Zalmevan.Office365.SharePoint.PersistentObjects.SpoList), "documentTemplateUrl", "text");
            DbPatchHelper.UpdateColumnType(typeof(Zalmevan.Office365.SharePoint.PersistentObjects.SpoList), "parentWebUrl", "text");
            
            return true;
        }

        /// <summary>
        /// Clears the cached embedded attribute configuration for a fixed set of report ids and
        /// returns false only if a clear throws.
        /// </summary>
        static bool UpdateReportColumns()
        {
            try
            {
                Log.Info("Cleaning up updated reports...");
                // Each call clears only the listed report ids, and only their EMBEDED_ATTRIBUTES
                // entries.
                ProfiledReportAttributesCache.Clear(new List<int> { 22021 }, ProfiledAttributesConfigTypes.EMBEDED_ATTRIBUTES);
                ProfiledReportAttributesCache.Clear(new List<int> { 81001 }, ProfiledAttributesConfigTypes.EMBEDED_ATTRIBUTES);
                ProfiledReportAttributesCache.Clear(new List<int> 
                { 
                    29905, 29906, 29907, 29908, 29909, 29910
                }, ProfiledAttributesConfigTypes.EMBEDED_ATTRIBUTES);
                ProfiledReportAttributesCache.Clear(new List<int> { 29915 }, ProfiledAttributesConfigTypes.EMBEDED_ATTRIBUTES);
                ProfiledReportAttributesCache.Clear(new List<int> 
                {
                    10624, 10004, 10207, 10661, 10662, 10663, 10625, 20010, 29809, 22001,
                    60057, 60073, 60041, 60052, 60053, 10208, 22081, 24001, 29821
                }, ProfiledAttributesConfigTypes.EMBEDED_ATTRIBUTES);
                ProfiledReportAttributesCache.Clear(new List<int> 
                {
                    27225, 27224, 27221, 27223, 27220, 27233, 27219, 27218, 27217, 27231,
                    27215, 27214, 27230, 27213, 27212, 27229, 27211, 27228, 27210, 27209,
                    27227, 27208, 27226, 27207, 27206, 27216, 27232, 27222
                }, ProfiledAttributesConfigTypes.EMBEDED_ATTRIBUTES);
                ProfiledReportAttributesCache.Clear(new List<int> { 24002, 24003, 24101, 24102, 24103, 24104, 22024, 22023, 22022 },
                    ProfiledAttributesConfigTypes.EMBEDED_ATTRIBUTES);
                ProfiledReportAttributesCache.Clear(new List<int> { 50043, 50044, 50045, 50046, 50062, 50063, 50064, 50065, 50066, 50067 },
                    ProfiledAttributesConfigTypes.EMBEDED_ATTRIBUTES);
                ProfiledReportAttributesCache.Clear(new List<int> { 60067, 60058, 60072, 60079 }, ProfiledAttributesConfigTypes.EMBEDED_ATTRIBUTES);
                ProfiledReportAttributesCache.Clear(new List<int> { 25003, 25004, 25005, 25006, 25009 }, ProfiledAttributesConfigTypes.EMBEDED_ATTRIBUTES);
                ProfiledReportAttributesCache.Clear(new List<int> { 20170 }, ProfiledAttributesConfigTypes.EMBEDED_ATTRIBUTES);
                ProfiledReportAttributesCache.Clear(new List<int> { 21013 }, ProfiledAttributesConfigTypes.EMBEDED_ATTRIBUTES);
                ProfiledReportAttributesCache.Clear(new List<int> { 10301, 10302, 10303, 10304, 10305 }, ProfiledAttributesConfigTypes.EMBEDED_ATTRIBUTES);
                ProfiledReportAttributesCache.Clear(new List<int> { 162, 163 }, ProfiledAttributesConfigTypes.EMBEDED_ATTRIBUTES);
                ProfiledReportAttributesCache.Clear(new List<int> { 10609 }, ProfiledAttributesConfigTypes.EMBEDED_ATTRIBUTES);
                ProfiledReportAttributesCache.Clear(new List<int> { 10681 }, ProfiledAttributesConfigTypes.EMBEDED_ATTRIBUTES);
                ProfiledReportAttributesCache.Clear(new List<int> { 1, 21, 1006, 1011 }, ProfiledAttributesConfigTypes.EMBEDED_ATTRIBUTES);
        
            }
            catch (Exception ex)
            {
                // The error message is also recorded as an app event keyed by the patch id.
                Tracker.UpdateAppEvent(patchId + "-UpdateReportColumns-Err", ex.Message);
                Log.Exception(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Changes maxScore of the secure score control records to float through the overload that
        /// takes a column-to-type map and returns a status string.
        /// </summary>
        static bool UpdateMaxScoreTenantSecureScoresControlScores()
        {
            Zalmevan.Common.Utils.Log.Info("Updating MaxScore TenantSecureScoresControlScores DataType from int to double");
            Zalmevan.ProductCore.Essentials.Tracking.Tracker.UpdateAppEvent(patchId + "-UpdateMaxScoreTenantSecureScoresControlScores", "Start");
            // The returned status string, not an exception, signals failure here.
            string response = DbPatchHelper.UpdateColumnType(typeof(Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject.TenantSecureScoresControlScores), new System.Collections.Generic.Dictionary<string, string>{{"maxScore", "float"}});
            
            // Any status other than "OK" is recorded as an app event, yet the method still returns
            // true.
            if (response != "OK")
                Tracker.UpdateAppEvent("SQLPatch-" + InstallationConfig.productVersion + "-TenantSecureScoresControlScores", response);
            Log.Info(" Finished alter column of TenantSecureScoresControlScores ");
            return true;
        }

        /// <summary>
        /// Starts a full Exchange sync through a newly constructed TestController.
        /// </summary>
        static bool TriggerExchangeSync()
        {
            TestController testController = new TestController();
            testController.ExchangeFullSync();
            return true;
        }
        
        /// <summary>
        /// Creates the report info view without dropping an existing one first.
        /// </summary>
        static bool CreateReportInfoView()
        {
            ReportInfoMap.CreateView();
            return true;
        }

        /// <summary>
        /// The task's outcome is whatever the all-tenants permission update returns.
        /// </summary>
        static bool UpdateServiceAppPermission()
        {
            return  ServiceAppManagement.UpdateServiceAppPermissionForAllTenants(ServiceApplicationType.ZalmevanServiceApplication);
        }
        
        /// <summary>
        /// Copies profileid into profile_id on every row of the delegation management profile
        /// table, rebuilds the primary key on (profile_id, item_id), then drops the old profileid
        /// column.
        /// </summary>
        static bool DelegationPatch()
        {
            using (var session = DBService.GetSession())
            {
                // No WHERE clause, so every row is copied; this must run before the column drop
                // below or the values would be lost.
                var sql = "update productcore_delegation_management_profile set profile_id = profileid;";
                var rows = session.CreateSQLQuery(sql).ExecuteUpdate();
                Log.Info($"DeletedRows:{rows}");
            }
            
            // The new key is built on profile_id and item_id, so it relies on the copy above
            // having filled profile_id.
            DbPatchHelper.UpdatePrimaryKey("productcore_delegation_management_profile",new List<string>{"profile_id","item_id"});
            // The old profileid column is dropped last, once the copy and key change are done.
            DbPatchHelper.DropColumn(typeof(ProductCore.Essentials.Delegation.Persistence.Persistence.ManagementProfileInfo), "profileid");

            
            return true;
        }

        /// <summary>
        /// Moves non-default configuration profiles with ids below CustomProfileIdStartRange up by
        /// that range. Their management details and delegation settings are moved with them. The
        /// old rows are then deleted in bulk and the delegation rules reinitialised.
        /// </summary>
        static bool PatchConfigurationProfileSequenceId()
        {
            // Removes the sequence behind the lowercased profileid column before any profile ids
            // are rewritten.
            DBService.DeleteSequence("productcore_configuration_profile_info","profileId".ToLower());
            foreach (var profileInfo in
                     DBService.FetchDatabaseItems<ConfigurationProfileInfo>(null, null, 1000))
            {
                // Default profiles and profiles already at or above the range are left as they
                // are.
                if (profileInfo.isDefault == false && profileInfo.profileId < ConfigurationProfileInfo.CustomProfileIdStartRange)
                {
                    var profileId = profileInfo.profileId;
                    Log.Info($"Updating configuration profileId for {profileInfo.name}:{profileInfo.profileId}");
                    // For example, profile 12 becomes 12 + CustomProfileIdStartRange; the old id
                    // is kept to find the related rows.
                    profileInfo.profileId += ConfigurationProfileInfo.CustomProfileIdStartRange;
                    profileInfo.isInternal = true;
                    // Inserted as a new row; the old row stays until the bulk delete further down.
                    DBService.Insert(profileInfo);

                    // Management details still pointing at the old profile id are moved one by
                    // one.
                    foreach (var management in DBService
                                 .FetchDatabaseItems<ManagementProfileDetail>(Restrictions.Eq("profileId", profileId)))
                    {
                        if (management.profileId < ConfigurationProfileInfo.CustomProfileIdStartRange)
                        {
                            Log.Info("Deleting: " + management.ToJsonString());
                            // The row is deleted under its old key, then the same object is
                            // changed and inserted under the new one.
                            DBService.Delete(management);
                            Log.Info($"Creating new management record for {management.profileId}:{management.itemId}");
                            management.profileId += ConfigurationProfileInfo.CustomProfileIdStartRange;
                            management.toInclude = true;
                            management.filterId = 0;
                            // For delegation 1 the item id becomes -1 as well; every moved detail
                            // also gets toInclude true and filter 0.
                            if (management.delegationId == 1)
                                management.itemId = -1;
                            DBService.Insert(management);
                            // Each pass moves the first settings row still on the old id, so later
                            // passes find the next such row or null.
                            var userDelegationSettings = DBService.FetchDatabaseFirstItem<UserDelegationSettings>(Restrictions.Eq("profileId", profileId));
                            if (userDelegationSettings != null)
                            {
                                userDelegationSettings.profileId = management.profileId;
                                DBService.Update(userDelegationSettings);
                            }
                        }
                    }
                }
            }
            
            using (var session = DBService.GetSession())
            {
                // Removes every non-default profile row still below the range, which are the
                // originals left behind by the inserts above.
                var sql = $"delete from productcore_configuration_profile_info where is_default=false and profileid<{ConfigurationProfileInfo.CustomProfileIdStartRange}";
                var rows = session.CreateSQLQuery(sql).ExecuteUpdate();
                Log.Info($"DeletedRows:{rows}");
            }
            
            // The rules are reinitialised only after all profile and management rows have moved.
            DelegationRuleManager.Initialize(true);

            return true;
        }

        /// <summary>
        /// Drops and recreates a set of directory, audit and workload views. Any exception stops
        /// the rest of the sequence and returns false.
        /// </summary>
        static bool UpdateViews()
        {
            try
            {
                DBService.DropView(UserBySubscriptionsViewMap.viewName);
                UserBySubscriptionsViewMap.CreateView();

                DBService.DropView(DirectoryRoleMemberViewMap.viewName);
                DirectoryRoleMemberViewMap.CreateView();
                
                DBService.DropView(GroupOwnersViewMap.viewName);
                GroupOwnersViewMap.CreateView();
                
                DBService.DropView(UserManagerRelationshipViewMap.viewName);
                UserManagerRelationshipViewMap.CreateView();
                
                MailboxStatViewMap.CreateView();
                
                #region WithMaterializedView
                // The group members view is dropped as a materialized view, not a plain one.
                DBService.DropMaterilaizedView(GroupMembersViewMap.viewName);
                GroupMembersViewMap.CreateView();
                #endregion
                // The audit-with-user-detail view is dropped here and recreated on the next call.
                DBService.DropView(AuditRecordWithUserDetailMap.viewName);

                AuditRecordWithUserDetailMap.CreateView();

                DBService.DropView(AggregatedAuditOperationWithUserDetailMap.viewName);
                AggregatedAuditOperationWithUserDetailMap.CreateView();

                // The views from here to the end are created without a drop first.
                AzureActiveDirectoryStsLogonwithUserDetailViewMap.CreateView();

                AlertPolicyLabelViewMap.CreateView();

                ExchangeMailboxViewMap.CreateView();

                SharePointFileOperationUserDetailViewMap.CreateView();

                MicrosoftTeamsWithUserDetailViewMap.CreateView();

                SharePointWithUserDetailViewMap.CreateView();

                SharePointSharingOperationWithUserDetailViewMap.CreateView();

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Widens the cmdlet parameter columns to text; failures return false.
        /// </summary>
        static bool UpdateSecurityComplianceCenterEOPCmdletColumnType()
        {
            try
            {
                DbPatchHelper.UpdateColumnType(typeof(SecurityComplianceCenterEOPCmdlet), "Parameters", "text",false);
                DbPatchHelper.UpdateColumnType(typeof(SecurityComplianceCenterEOPCmdlet), "NonPiiParameters", "text",false);

                Log.Info("Successfully Updated the columns of SecurityComplianceCenterEOPCmdlet to Text");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Widens the source and destination relative URL columns of SharePoint file operations to
        /// text; failures return false.
        /// </summary>
        static bool UpdateSharePointFileOperationsColumnType()
        {
            try
            {
                DbPatchHelper.UpdateColumnType(typeof(SharePointFileOperation), "SourceRelativeUrl", "text",false);
                DbPatchHelper.UpdateColumnType(typeof(SharePointFileOperation), "DestinationRelativeUrl", "text",false);

                Log.Info("Successfully Updated the columns of SharePointFileOperations to Text");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Drops the five Teams membership and ownership views, widens the Teams and channel
        /// description and web URL columns to text, then rebuilds the five views.
        /// </summary>
        static bool UpdateTeamsColumnType()
        {
            try
            {
                // All five views are dropped before any column type changes.
                DBService.DropView(TeamsChannelMembersViewMap.viewName);
                DBService.DropView(TeamsOwnerViewMap.viewName);
                DBService.DropView(TeamsMembersViewMap.viewName);
                DBService.DropView(TeamsChannelOwnerViewMap.viewName);
                DBService.DropView(TeamsPrivateChannelMemberViewMap.viewName);

                // An exception from here on skips the recreation below, leaving the views absent,
                // and returns false.
                DbPatchHelper.UpdateColumnType(typeof(Teams), "description", "text",false);
                DbPatchHelper.UpdateColumnType(typeof(Teams), "webUrl", "text",false);
                DbPatchHelper.UpdateColumnType(typeof(TeamsChannels), "description", "text",false);
                DbPatchHelper.UpdateColumnType(typeof(TeamsChannels), "webUrl", "text",false);

                // The views are recreated in the same order they were dropped.
                TeamsChannelMembersViewMap.CreateView();
                TeamsOwnerViewMap.CreateView();
                TeamsMembersViewMap.CreateView();
                TeamsChannelOwnerViewMap.CreateView();
                TeamsPrivateChannelMemberViewMap.CreateView();
                Log.Info("Updated the description and web Url columns of Teams");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }

        }

        /// <summary>
        /// Widens five InboxRule columns to text; failures return false.
        /// </summary>
        static bool UpdateInboxRuleColumnType()
        {
            try
            {
                DbPatchHelper.UpdateColumnType(typeof(InboxRule), "Name", "text",false);
                DbPatchHelper.UpdateColumnType(typeof(InboxRule), "CopyToFolder", "text",false);
                DbPatchHelper.UpdateColumnType(typeof(InboxRule), "MoveToFolder", "text",false);
                DbPatchHelper.UpdateColumnType(typeof(InboxRule), "MailboxAlias", "text",false);
                DbPatchHelper.UpdateColumnType(typeof(InboxRule), "MailboxEmailAddresses", "text",false);

                Log.Info("Updated the columns of InboxRule to Text");
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        public static bool SamplePatchFunction()
        {
            return true;
        }

        /// <summary>
        /// Returns whatever the generator reports after creating views for all joined-subclass
        /// mappings.
        /// </summary>
        public static bool CreateViewsForAllJoinedSubClasses()
        {
            JoinedSubClassMappingSqlGenerator generator = new JoinedSubClassMappingSqlGenerator();
            return generator.CreateViewsForAllJoinedSubClasses();
        }  
    }
}
