/*
 * Decides whether scheduled reports use features that the license pack stored under
 * ProductNameO365 does not allow, and moves schedules into or out of the on-hold state to match.
 * GetScheduleOnHoldReason is the core: it adds one ScheduleOnHoldReason value for each unlicensed
 * feature it finds. CheckAndUpdateOnHoldStatus applies that sum to a single schedule and is
 * registered with ScheduleReportOrganizer by Initialize. OnLicenseChange runs bulk passes over the
 * current app's schedules: each loads rows through NHibernate criteria, changes status fields,
 * writes changed rows in bulk, refreshes the organizer cache and queues notifications for the
 * super admin and for each owner. The filter helpers set isDefaultFilterOnly, which the filter
 * check in GetScheduleOnHoldReason reads.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using Zalmevan.ProductCore.Essentials.EmailHandler.Notify;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Scheduler;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config;
using Zalmevan.ProductCore.Essentials.TeamsBot.Notify;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using Quartz;

namespace Zalmevan.ProductCore.Essentials.Reporting.Scheduler;

/// <summary>
/// Static entry points for the on-hold logic; it holds no state apart from the report id list.
/// </summary>
public class SchedulerOperation
{
    public static readonly int SCHEDULER_VERSION = 100;

    /// <summary>
    /// Masks over the sum that GetScheduleOnHoldReason returns: HasRestrictedFeatures covers every
    /// ScheduleOnHoldReason flag, so any premium feature found stops the process.
    /// </summary>
    [Flags]
    public enum ScheduleProcessStopReason
    {
        HasRestrictedFeatures = ~(int)ScheduleOnHoldReason.NoHolding
    }

    /// <summary>
    /// Reports in this list are skipped by the premium checks when
    /// IsPurchasedBeforeMultiTenantRelease is true, so they never cause a hold for such licenses.
    /// </summary>
    private static List<int> MovedReportIds = new()
    {
        10301, 10302, 10303, 10304, 10305,
        10401, 10402, 10403, 10404,
        10201, 10202, 10207, 10208, 10203, 10204, 10205, 10206,
        10306, 10307,
        21014
    };

    /// <summary>
    /// Must run before ScheduleReportOrganizer validates schedules; until then the organizer has no
    /// hold validator from this class.
    /// </summary>
    public static void Initialize()
    {
        ScheduleReportOrganizer.RegisterOnHoldStatusValidator(CheckAndUpdateOnHoldStatus);
    }

    /// <summary>
    /// Works in memory only; the caller persists the schedule. Any positive sum puts the schedule
    /// on hold with NoPremiumFeatures as the hold status.
    /// </summary>
    public static void CheckAndUpdateOnHoldStatus(ScheduledReportInfo schedule)
    {
        // single method to update the schedule's onHold reasons and its status

        int scheduleOnHoldReason = GetScheduleOnHoldReason(schedule);
        // A zero sum also covers the license-edition bypass and an exception inside
        // GetScheduleOnHoldReason, because both return 0 when nothing has been added yet.
        if (scheduleOnHoldReason > 0)
        {
            // The reason fields are set before SetOnHoldStatus runs, and the log that follows
            // shows the status it produced.
            schedule.scheduleOnHoldReason = scheduleOnHoldReason;
            schedule.onHoldReason = (int)ScheduleHoldStatus.NoPremiumFeatures;
            schedule.SetOnHoldStatus();
            Log.Info($"Scheduler Id:{schedule.id} Name:{schedule.name} status changed to Status:{schedule.status} for OnHoldReason:{scheduleOnHoldReason}");
        }
        else
        {
            // clear off the HoldStatus and update it
            if (schedule.scheduleOnHoldReason != (int)ScheduleOnHoldReason.NoHolding ||
                schedule.onHoldReason != 0)
            {
                // Reached only when an earlier hold is still recorded, so a schedule that is
                // already clear keeps its status untouched.
                schedule.scheduleOnHoldReason = (int)ScheduleOnHoldReason.NoHolding;
                schedule.onHoldReason = (int)ScheduleHoldStatus.NotOnHold;
                schedule.SetStatusBasedOnHoldStatus();
            }
        }
    }

    // New method added during scheduler plan/feature restrictions to verify every update
    public static int GetScheduleOnHoldReason(ScheduledReportInfo schedule, bool checkAllPremiumFeatured = true,
        bool isForSchedule = true)
    {
        // Running sum of ScheduleOnHoldReason values; every check below adds its value at most
        // once per call, so the result does not grow with the number of reports.
        var holdReason = 0;
        try
        {
            var productNameO365 = ProductNameConstants.ProductNameO365;
            // The dictionary indexer throws when no pack exists for this product; the catch below
            // then returns whatever was summed so far, here 0.
            var productLicensePack = GlobalLicenseDetails.Get().AllProductLicensePacks[productNameO365];
            var scheduleFeature = FeatureNames.ScheduleFeature;

            // Edition 3 and above skips every check and the method returns 0.
            if (productLicensePack.edition < 3)
            {
                var anyPremiumReport = false;
                var applyFilter = false;
                var intelligentFilter = false;
                var columnCustomization = false;
                var sharePointStorage = false;
                var advancedFilters = false;
                var report_grouping_dpm_function = false;
                var dynamicNDaysFilter = false;
                // The dashboard check applies only below edition 2. Example: edition 1 with
                // additionalInfo boardId "7" adds DashboardReport; boardId "0" adds nothing, and a
                // non-numeric value throws into the catch.
                if (productLicensePack.edition < 2)
                {
                    if (schedule.additionalInfo != null)
                    {
                        var dictionary = schedule.additionalInfo;
                        if (dictionary.ContainsKey("boardId") && int.Parse(dictionary["boardId"].ToString()) != 0)
                        {
                            holdReason += (int)ScheduleOnHoldReason.DashboardReport;
                        }
                    }
                }

                // A subscribed schedule is held when the Subscribe feature of the schedule pack is
                // not allowed.
                if (schedule.subscribeStatus == (int)SchedulerSubscribeStatus.Subscribed &&
                    !LicenseManagement.CheckIsFeatureAllowed(scheduleFeature, FeatureNames.Subscribe))
                    holdReason += (int)ScheduleOnHoldReason.SchedulerReportSubscribe;

                // takes care for other feaures modified in scheduled report details
                if (!checkAllPremiumFeatured && holdReason > 0)
                {
                    Log.Info($"OnHoldReason for scheduler Id::{schedule.id} Name:{schedule.name} OnHoldReason:{(ScheduleOnHoldReason)holdReason}");
                    return holdReason;
                }

                // The boolean guards keep each per-report reason from being added again when a
                // later report repeats the same feature.
                foreach (var reportsDetailsObjectPair in schedule.reportsDetailsObject)
                {
                    var reportId = reportsDetailsObjectPair.Key;
                    if (ComputedLicenseDetails.IsPurchasedBeforeMultiTenantRelease() &&
                        MovedReportIds.Contains(reportId)) continue;

                    var reportConfig = ReportConfigCache.Get(reportId);
                    // An inaccessible report adds 1, not a named enum member, and only for the
                    // first such report.
                    if (!ReportAccessVerifier.VerifyReportAccessByLicense(reportId) && !anyPremiumReport)
                    {
                        holdReason++;
                        anyPremiumReport = true;
                    }

                    // When isForSchedule is false, only the report-access check runs for each
                    // report; the filter, column, grouping and date checks are skipped.
                    if (isForSchedule)
                    {
                        // Filters count only when they are not default-only;
                        // UpdateIsDefaultFilterOnlyApplied sets that flag when a report's filter
                        // rules just repeat the config's easyFilter keys.
                        if (!applyFilter && reportsDetailsObjectPair.Value.HasAnyFilter() &&
                            !reportsDetailsObjectPair.Value.isDefaultFilterOnly &&
                            !LicenseManagement.CheckIsFeatureAllowed(scheduleFeature, FeatureNames.Filter))
                        {
                            holdReason += (int)ScheduleOnHoldReason.ApplyFilter;
                            applyFilter = true;
                        }
                        // Needs intelligent filtering switched on for both the report and the
                        // schedule, plus either explicit intelligentFilters or an intelligent
                        // filter column defined in the report config.
                        if (!intelligentFilter && reportsDetailsObjectPair.Value.intelligentFilterStatus != 0
                                               && schedule.intelligentFilterStatus != 0
                                               && (reportsDetailsObjectPair.Value.intelligentFilters != null
                                                   || !reportConfig
                                                       .GetIntelligentFilterColumn()
                                                       .IsNullOrEmpty()))
                        {
                            if (!LicenseManagement.CheckIsFeatureAllowed(scheduleFeature, FeatureNames.IntelligentFilter))
                            {
                                holdReason += (int)ScheduleOnHoldReason.IntelligentFilter;
                                intelligentFilter = true;
                            }
                        }

                        if (!columnCustomization && reportsDetailsObjectPair.Value.viewColumns != null &&
                            reportsDetailsObjectPair.Value.viewColumns.Count > 0 &&
                            !LicenseManagement.CheckIsFeatureAllowed(scheduleFeature, FeatureNames.ColumnCustomize))
                        {
                            holdReason += (int)ScheduleOnHoldReason.ColumnCustomization;
                            columnCustomization = true;
                        }

                        // This check consults no feature license: a report whose config defines
                        // groupBy and whose details use the aggregate DPM functionality always
                        // adds aggr_Report_Customize below edition 3.
                        if (!report_grouping_dpm_function && !ReportConfigCache.Get(reportsDetailsObjectPair.Value.reportId).groupBy.IsNullOrEmpty() && ReportHelper.IsAggregateDpmFunctionalityUsed(reportsDetailsObjectPair.Value))
                        {
                            holdReason += (int)ScheduleOnHoldReason.aggr_Report_Customize;
                            report_grouping_dpm_function=true;
                        }

                        // Rules that are still unsaved and rules stored in the report's view both
                        // count as advanced filters.
                        if (!advancedFilters && (reportsDetailsObjectPair.Value.unsavedQueryRules != null ||
                                                 reportsDetailsObjectPair.Value.IsQueryRulePresentInView())
                                             && !LicenseManagement.CheckIsFeatureAllowed(scheduleFeature, FeatureNames.ReportsQueryRuleFilters))
                        {
                            holdReason += (int)ScheduleOnHoldReason.AdvancedFilters;
                            advancedFilters = true;
                        }

                        // Checked against the Filters pack and its DateTimeFilters.N_DaysFilter
                        // entry rather than the schedule pack.
                        if (!dynamicNDaysFilter && reportsDetailsObjectPair.Value.IsDynamicNDaysFilterApplied() && !LicenseManagement
                                .CheckIsFeatureAllowed(FeatureNames.Filters, FeatureNames.DateTimeFilters + "." + FeatureNames.N_DaysFilter))
                        {
                            holdReason += (int)ScheduleOnHoldReason.Dynamic_N_Days_Filter;
                            dynamicNDaysFilter = true;
                        }
                    }

                    // takes care for other feaures modified in scheduled report details
                    if (!checkAllPremiumFeatured && holdReason > 0)
                    {
                        Log.Info($"OnHoldReason for scheduler Id:{schedule.id} Name:{schedule.name} OnHoldReason:{(ScheduleOnHoldReason)holdReason}");
                        return holdReason;
                    }
                }

                // point out if sharepoint is used but unlicensed
                if (schedule.storageType == StorageType.sharePoint &&
                    !LicenseManagement.CheckIsFeatureAllowed(scheduleFeature, FeatureNames.SpoStorage))
                {
                    holdReason += (int)ScheduleOnHoldReason.SharePointStorage;
                    sharePointStorage = true;
                }

                //export format pdf advanced
                if (schedule.exportFormat == 6 && !LicenseManagement.CheckIsFeatureAllowed(scheduleFeature, $"{FeatureNames.ExportFeature}.{FeatureNames.ExportAdvancePdf}"))
                {
                    holdReason += (int)ScheduleOnHoldReason.ExportAdvancedPDF;
                }

                // point out if notification is on
                if (schedule.IsNotifyEnabled)
                {
                    // point out if templates are modified
                    var emailNotifyInfo = Notify.GetNotifyInfo<EmailNotifyInfo>(schedule);
                    var teamsNotifyInfo = Notify.GetNotifyInfo<TeamsNotifyInfo>(schedule);
                    // Only advanced mail content is checked. Any template id other than 5000
                    // counts as custom and needs CustomizeTemplate; 5000 needs DefaultTemplate.
                    // Each case adds its own reason.
                    if (emailNotifyInfo != null && emailNotifyInfo.IsEnabled && emailNotifyInfo.MailContentType == MailContentType.Advanced)
                    {
                        var isCustomTemplate = emailNotifyInfo.TemplateId != 5000;
                        var featurePack = isCustomTemplate
                            ? $"{FeatureNames.MailEditor}.{FeatureNames.CustomizeTemplate}"
                            : $"{FeatureNames.MailEditor}.{FeatureNames.DefaultTemplate}";
                        var scheduleOnHoldReason =
                            isCustomTemplate ? ScheduleOnHoldReason.EmailTemplate : ScheduleOnHoldReason.BasicEmailTemplate;
                        if (!LicenseManagement.CheckIsFeatureAllowed(scheduleFeature, featurePack))
                        {
                            holdReason += (int)scheduleOnHoldReason;
                        }
                    }

                    // point out if teams notify is on
                    if (teamsNotifyInfo != null && teamsNotifyInfo.IsEnabled &&
                        !LicenseManagement.CheckIsFeatureAllowed(scheduleFeature, FeatureNames.TeamsBot))
                    {
                        holdReason += (int)ScheduleOnHoldReason.TeamsNotify;
                    }
                }

                // point out if cron shcedule type
                if ((schedule.scheduleType == (int)Zalmevan.Common.Constants.PeriodType.Cron ||
                     schedule.scheduleType == (int)Zalmevan.Common.Constants.PeriodType.CustomExpression) &&
                    !LicenseManagement.CheckIsFeatureAllowed(scheduleFeature,
                        $"{FeatureNames.Frequency}.{FeatureNames.Cron}"))
                {
                    holdReason += (int)ScheduleOnHoldReason.ScheduleTypeCron;
                }
            }
            else
            {
                Log.Info("Either PRO Plus/Trail is active, so no need to do OnHoldStatus Restriction..");
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }

        Log.Info($"OnHoldReason for scheduler Id:{schedule.id} Name{schedule.name} OnHoldReason{(ScheduleOnHoldReason)holdReason}");
        return holdReason;
    }

    /// <summary>
    /// Releases held schedules that no longer use unlicensed features. Those still using them stay
    /// on hold and are reported through notifications. The method returns true in every case that
    /// does not throw.
    /// </summary>
    public static bool OnActivateLicense()
    {
        var initialAdminVsAddedSchedulersGroupedMap = new Dictionary<long, List<ScheduledReportInfo>>();
        var premiumSchedulerList = new List<ScheduledReportInfo>();
        var currentAppId = MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId();
        {
            using var session = DBService.GetSession();

            // Excludes rows whose onHoldReason is 16, so those keep their hold in this pass.
            AbstractCriterion onHoldSchedulersCriteria = Restrictions.Not(
                    Restrictions.Eq("onHoldReason", 16) //dashboard report hold state will not be restricted on activate license
                );
            
            AbstractCriterion setStatusHoldness = Restrictions.Or(
                Restrictions.Eq("status", (int)SchedulerStatus.OnHoldActive),
                Restrictions.Eq("status", (int)SchedulerStatus.scheduledOnHoldTriggered));
            
            // The & operator on NHibernate criteria builds a conjunction. The query is:
            // onHoldReason not 16, AND status OnHoldActive or scheduledOnHoldTriggered, AND
            // addedFromPortal equal to the current app id.
            AbstractCriterion schedulesCriteria = Restrictions.And(
                onHoldSchedulersCriteria,
                setStatusHoldness & Restrictions.Eq("addedFromPortal", currentAppId));
            var onHoldSchedulersCriteriaQuery = session.CreateCriteria<ScheduledReportInfo>().Add(schedulesCriteria);

            var allOnHoldSchedulers = onHoldSchedulersCriteriaQuery.List<ScheduledReportInfo>();
            Log.Info($"allSchedulers with onhold count is {allOnHoldSchedulers.Count} and its details {allOnHoldSchedulers.ToJsonString()}");

            var nonPremiumSchedulerList = new List<ScheduledReportInfo>();
            foreach (var schedule in allOnHoldSchedulers)
            {
                var holdReasonAllReportIds = schedule.reportsDetailsObject.Keys.ToList();
                // Uses the quick mode of GetScheduleOnHoldReason, since only a yes or no answer is
                // needed.
                if (!IsContainPremiumFeatures(schedule))
                {
                    // The status is recomputed before the hold fields are cleared, the reverse of
                    // the order used in CheckAndUpdateOnHoldStatus.
                    schedule.SetStatusBasedOnHoldStatus();
                    schedule.onHoldReason = (int)ScheduleHoldStatus.NotOnHold;
                    schedule.scheduleOnHoldReason = (int)ScheduleOnHoldReason.NoHolding;
                    nonPremiumSchedulerList.Add(schedule);
                }
                else
                {
                    premiumSchedulerList.Add(schedule);
                    // Groups still-premium schedules by the addedBy owner id, so each owner gets
                    // one notification listing all of their schedules.
                    if (initialAdminVsAddedSchedulersGroupedMap.ContainsKey(schedule.addedBy))
                    {
                        initialAdminVsAddedSchedulersGroupedMap[schedule.addedBy].Add(schedule);
                    }
                    else
                    {
                        initialAdminVsAddedSchedulersGroupedMap[schedule.addedBy] =
                            new List<ScheduledReportInfo> { schedule };
                    }
                }
            }

            if (premiumSchedulerList.Count > 0)
            {
                // The super-admin entry maps a single key, nameof(ScheduledReportInfo), to the
                // names of every schedule that stays on hold; the owners are notified next.
                ExpiryNotificationManager.AddNotificationEntryForSuperAdmin(currentAppId, "PrepareMacroDataForFeaturePacks",
                    nameof(ScheduledReportInfo).ToEnumerable().ToDictionary(Key => Key,
                        _ => premiumSchedulerList.Select(s => s.name).ToList()));
                NotifySchedulersOnHoldReason(false, initialAdminVsAddedSchedulersGroupedMap, currentAppId);
                Log.Info($"Status Activated Schedulers Count : {nonPremiumSchedulerList.Count}");
            }

            if (nonPremiumSchedulerList.Count > 0)
            {
                // Only released schedules are written back; premium ones are left untouched in the
                // database.
                DBService.BulkInsertOrUpdate<ScheduledReportInfo>(nonPremiumSchedulerList);
                foreach (var schedulerReportInfo in nonPremiumSchedulerList)
                {
                    // The cache is refreshed after the bulk write, one schedule at a time.
                    ScheduleReportOrganizer.UpdatingCacheForStatusUpdate(schedulerReportInfo);
                }

                Tracker.UpdateUserEvent("Schedule-ActivateLicense",
                    $"Status updated for {allOnHoldSchedulers.Count} schedulers from OnHold to active ");
            }
        }

        return true;
    }

    /// <summary>
    /// True when any unlicensed feature is found. It stops at the first reason, so it is cheaper
    /// than a full GetScheduleOnHoldReason call.
    /// </summary>
    public static bool IsContainPremiumFeatures(ScheduledReportInfo schedule, bool isForSchedule = true)
    {
        return GetScheduleOnHoldReason(schedule, false, isForSchedule) > 0;
    }

    /// <summary>
    /// Opposite of OnActivateLicense: it holds every schedule of the current app that is not yet on
    /// hold but uses unlicensed features. isTrial chooses the recorded hold status, and
    /// notifyScheduleOwners chooses between notifying and only tracking.
    /// </summary>
    public static void UpdateOnHoldStatusForPremiumSchedulers(bool isTrial, bool notifyScheduleOwners = true)
    {
        var initialAdminVsAddedSchedulersGroupedMap = new Dictionary<long, List<ScheduledReportInfo>>();
        var premiumSchedulerList = new List<ScheduledReportInfo>();
        var currentAppId = MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId();
        using (var session = DBService.GetSession())
        {
            // Consecutive Add calls are combined with AND: status is neither hold value and
            // addedFromPortal equals the current app id.
            var criteria = session.CreateCriteria<ScheduledReportInfo>()
                .Add(Restrictions.Not(Restrictions.Eq("status", (int)SchedulerStatus.OnHoldActive)))
                .Add(Restrictions.Not(Restrictions.Eq("status", (int)SchedulerStatus.scheduledOnHoldTriggered)))
                .Add(Restrictions.Eq("addedFromPortal", currentAppId));
            
            var allSchedulers = criteria.List<ScheduledReportInfo>();
            foreach (var schedule in allSchedulers)
            {
                var holdReasonAllReportIds = schedule.reportsDetailsObject.Keys.ToList();
                // A full evaluation, so the stored scheduleOnHoldReason lists every missing
                // feature, not just the first one found.
                var scheduleOnHoldReason = GetScheduleOnHoldReason(schedule);

                var isPremium = IsContainPremiumFeatures(schedule);
                Log.Info(
                    $"Scheduler Name :{schedule.name} MakeItOnHold : {scheduleOnHoldReason != 0} reportIds: {string.Join(",", holdReasonAllReportIds)} ScheduleOnHoldReason: {scheduleOnHoldReason}");
                if (scheduleOnHoldReason != 0)
                {
                    if (initialAdminVsAddedSchedulersGroupedMap.ContainsKey(schedule.addedBy))
                    {
                        initialAdminVsAddedSchedulersGroupedMap[schedule.addedBy].Add(schedule);
                    }
                    else
                    {
                        initialAdminVsAddedSchedulersGroupedMap[schedule.addedBy] =
                            new List<ScheduledReportInfo> { schedule };
                    }

                    // The hold status is set first, then both reason fields; onHoldReason is
                    // PacKTrialExpired after a trial and NoPremiumPack otherwise.
                    schedule.SetOnHoldStatus();
                    schedule.scheduleOnHoldReason = scheduleOnHoldReason;
                    schedule.onHoldReason = isTrial
                        ? (int)ScheduleHoldStatus.PacKTrialExpired
                        : (int)ScheduleHoldStatus.NoPremiumPack;
                    premiumSchedulerList.Add(schedule);
                }
            }
        }

        // Persistence and cache refresh happen after the session block ends, and only when at
        // least one schedule was put on hold.
        if (premiumSchedulerList.Count > 0)
        {
            DBService.BulkInsertOrUpdate<ScheduledReportInfo>(premiumSchedulerList);
            Log.Info($"Disabled premium schedulers count : {premiumSchedulerList.Count}");
            foreach (var premiumScheduler in premiumSchedulerList)
            {
                ScheduleReportOrganizer.UpdatingCacheForStatusUpdate(premiumScheduler);
            }

            if (notifyScheduleOwners)
            {
                // Here the super-admin key is the full type name, whereas OnActivateLicense uses
                // the short nameof form.
                ExpiryNotificationManager.AddNotificationEntryForSuperAdmin(currentAppId, "PrepareMacroDataForFeaturePacks",
                    typeof(ScheduledReportInfo).FullName.ToEnumerable().ToDictionary(Key => Key,
                        _ => premiumSchedulerList.Select(s => s.name).ToList()));
                NotifySchedulersOnHoldReason(isTrial, initialAdminVsAddedSchedulersGroupedMap, currentAppId);
                Tracker.UpdateAppEvent("Schedule-PackExpiry",
                    $"Premium schedulers {premiumSchedulerList.Count} is changed to OnHold and notification sent");
            }
            else
            {
                // A separate tracker event name marks runs that send no notifications.
                Tracker.UpdateAppEvent("Schedule-PackExpiry-FromPatchCode",
                    $"Premium schedulers {premiumSchedulerList.Count} is changed to OnHold");
            }
        }
    }

    /// <summary>
    /// Queues one admin notification per owner id, listing only that owner's schedule names.
    /// </summary>
    public static void NotifySchedulersOnHoldReason(bool isTrial,
        Dictionary<long, List<ScheduledReportInfo>> premiumSchedulerListGroupedByOwnerDict, int currentAppId)
    {
        foreach (var dictEntry in premiumSchedulerListGroupedByOwnerDict)
        {
            ExpiryNotificationManager.AddNotificationEntryForAdmin(currentAppId, dictEntry.Key, "PrepareMacroDataForFeaturePacks",typeof(ScheduledReportInfo).FullName, dictEntry.Value.Select(p => p.name).ToList());
        }
    }

    /// <summary>
    /// A null pack means scheduling is no longer licensed, so only the hold pass runs. A pack that
    /// is allowed first releases eligible held schedules. If it is only partially allowed, the hold
    /// pass then holds those still using missing features. A pack that is present but not allowed
    /// changes nothing.
    /// </summary>
    public static void OnLicenseChange(FeaturePack schedulePack, bool isTrial)
    {
        if (schedulePack != null)
        {
            if (schedulePack.isAllowed)
            {
                // Release must come first: the hold pass ignores schedules already on hold, so
                // running it first and then releasing would miss schedules that have to be held
                // again.
                OnActivateLicense();
                if (schedulePack.isPartiallyAllowed)
                {
                    UpdateOnHoldStatusForPremiumSchedulers(isTrial);
                }
            }

            Log.Info("Executed Schedule Check Successfully.");
        }
        else
        {
            UpdateOnHoldStatusForPremiumSchedulers(isTrial);
            Log.Info("Executed Schedule to Basic Successfully.");
        }
    }

    /// <summary>
    /// Returns true when the report's filter rules go beyond the easyFilter defaults of its config.
    /// Example: the config's easyFilter has keys A and B; rules named A and B return false; rules A
    /// and C, or three rules, return true.
    /// </summary>
    public static bool CheckIsAnyFiltersAvailable(Configuration.ReportDetails reportDetails)
    {
        var reportConfig = ReportConfigCache.Get(reportDetails.reportId);

        List<ReportRule> filterRules = null;
        try
        {
            // easyFilterForServer wins when it is non-empty; unSavedFilterRules is used only as
            // the fallback.
            if (reportDetails.easyFilterForServer != null && reportDetails.easyFilterForServer.Count > 0)
                filterRules = reportDetails.easyFilterForServer;
            else if (reportDetails.unSavedFilterRules != null && reportDetails.unSavedFilterRules.Count > 0)
                filterRules = reportDetails.unSavedFilterRules;
            
            // With no rules the method ends with false; with rules but no easyFilter in the config
            // it ends with true.
            if (filterRules != null && reportConfig.queryParams != null && reportConfig.queryParams.ContainsKey("easyFilter"))
            {
                // easyFilter is round-tripped through JSON to get a string-keyed dictionary whose
                // keys can be matched against attribute names.
                var easyFilter = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string,dynamic>>(reportConfig.queryParams["easyFilter"].ToJsonString());

                // When the counts differ, the rules cannot be exactly the defaults, so the method
                // returns true without matching names.
                if(easyFilter.Count==filterRules.Count){
                    foreach (var rule in filterRules)
                        {
                            // Rules are matched by the attribute name looked up from the rule id,
                            // not by the id itself.
                            var ruleKeyName = AttributesCache.GetAttributeseName(rule.id);
                            if (!easyFilter.ContainsKey(ruleKeyName))
                            {
                                return true;
                            }
                        }

                        return false;
                }
                return true;
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
        // Also reached after an exception: any rule list found before the failure makes the result
        // true.
        return filterRules!=null;

    }

    // to make sure true default filter schedule works
    public static bool UpdateIsDefaultFilterOnlyApplied(ScheduledReportInfo schedule)
    {
        Log.Info($"Processing Scheduler : {schedule.id} : {schedule.name}");
        var isChanged = false;
        // The try sits inside the loop, so a failure on one report is logged and the remaining
        // reports are still processed.
        foreach (var reportDetailsPair in schedule.reportsDetailsObject)
            try
            {
                var rd = reportDetailsPair.Value;

                // Reports with no filter rules at all are left unchanged.
                if (!rd.easyFilterForServer.IsNullOrEmpty() || !rd.unSavedFilterRules.IsNullOrEmpty())
                {
                    if (!CheckIsAnyFiltersAvailable(rd))
                    {
                        Log.Info("Updated isDefaultFilterOnly:true for report" + rd.ToJsonString() +
                                 " in scheduler:" + schedule.name);
                        rd.isDefaultFilterOnly = true;
                        isChanged = true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            
        return isChanged;
    }
}

/// <summary>
/// Mapped entity for a subscription request against a schedule. Its members are virtual so that
/// NHibernate can proxy them.
/// </summary>
public class SchedulerSubscribeDetails
{
    /* Identity */
    public virtual Guid subscribeRequestedId { get; set; }
    public virtual string requestedEmail { get; set; }

    /* Reference */
    public virtual int schedulerId { get; set; }

    /* Requester */
    public virtual long requesterId { get; set; }
    public virtual string requesterLoginName { get; set; }
    public virtual DateTime subscribeRequestedDate { get; set; }

    public virtual int status { get; set; }
}

/// <summary>
/// By-code mapping in which each property maps under its own name; the Guid generator gives each
/// new row its id on save.
/// </summary>
public class SchedulerSubscribeDetailsMap : NHibernate.Mapping.ByCode.Conformist.ClassMapping<SchedulerSubscribeDetails>
{
    public SchedulerSubscribeDetailsMap()
    {
        Id(x => x.subscribeRequestedId, map => { map.Generator(NHibernate.Mapping.ByCode.Generators.Guid); });
        Property(x => x.requestedEmail);
        Property(x => x.schedulerId);
        Property(x => x.requesterId);
        Property(x => x.requesterLoginName);
        Property(x => x.subscribeRequestedDate);
        Property(x => x.status);
    }
}
