/*
 * Holds one report schedule: its timing, its status codes, export and mail settings, notification
 * settings and per-report details. Rows are loaded through DBService using NHibernate criteria.
 * Two JSON-backed pairs, additionalInfo and reportsDetails, each keep a raw string and a parsed
 * dictionary; either side can be set, and the other is derived from it. Export settings are stored
 * as ExportSettings JSON, and the password-handling methods round-trip that JSON. Before a run,
 * UpdateIntelligentFilters turns the schedule type into a start/end date pair for each report that
 * has intelligent filtering enabled, and stores the pair on that report's details.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Notification;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config;
using Zalmevan.ProductCore.HeadlessChrome;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.MicroserviceManagement;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using static Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes;
using Cronos;

namespace Zalmevan.ProductCore.Essentials.Reporting.Scheduler;

/// <summary>
/// Every member is virtual so that NHibernate can proxy the entity.
/// </summary>
public class ScheduledReportInfo : INotify, ISpoStorageConfig
{
    public virtual int id { get; set; }
    public virtual string name { get; set; }
    public virtual string cronExpression { get; set; }

    public virtual string customExpression { get; set; }
    public virtual DateTime createdDate { get; set; }
    public virtual DateTime modifiedDate { get; set; }
    public virtual string description { get; set; }
    public virtual int scheduleType { get; set; }
    public virtual string time { get; set; }
    public virtual int days { get; set; }
    public virtual int date { get; set; }
    public virtual int months { get; set; }
    public virtual int exportFormat { get; set; }
    public virtual bool zipOutput { get; set; }
    public virtual string mailSubject { get; set; }
    public virtual string mailBody { get; set; }
    public virtual MailReportAs mailReportAs { get; set; }
    public virtual string exportLocation { get; set; }
    /// <summary>
    /// Expands macros on every read, using addedFromPortal as the microservice id that supplies the
    /// product-name macro.
    /// </summary>
    public virtual string getExportLocation => ExpandMacroValues(addedFromPortal, exportLocation);
    public virtual bool isOverWriting { get; set; }
    public virtual bool showEmailFooter { get; set; }
    public virtual string filter { get; set; }
    public virtual string globalFilters { get; set; }
    public virtual long addedBy { get; set; }
    public virtual int addedByScopeType { get; set; }
    public virtual int addedByScopeId { get; set; }
    public virtual string dynamicScope { get; set; }
    /// <summary>
    /// Status codes 0 and 1 have on-hold counterparts 2 and 3, which the status methods below
    /// switch between.
    /// </summary>
    public virtual int status { get; set; }
    public virtual int onHoldReason { get; set; }
    public virtual int scheduleOnHoldReason { get; set; }
    public virtual int scheduleVersion { get; set; }

    public virtual string localFilesContainer { get; set; }
    public virtual string zipFileContainer { get; set; }
    public virtual bool maintainNonEmptyFilesContainer { get; set; }
    public virtual string nonEmptyLocalFilesContainer { get; set; }
    public virtual StorageType storageType { get; set; }
    public virtual bool IsNotifyEnabled { get; set; }
    public virtual int NotifyId { get; set; }
    public virtual int NotifyVersion { get; set; }


    public virtual Dictionary<NotifyType, List<object>> NotifyStatusAndRecipientsInfo { get; set; }

    public virtual string RecipientsString { get; set; }
    public virtual int SiteTenantId { get; set; }
    public virtual SharingLinkInfo SharingLinkInfo { get; set; }
    public virtual bool IsScheduleUploadOnCloudSuccessful { get; set; }
    /// <summary>
    /// Mirrors isOverWriting under the name used by the storage configuration.
    /// </summary>
    public virtual bool IsOverwrite => isOverWriting;

    public virtual int addedFromPortal { get; set; }
    public virtual string frequencyInText { get; set; }

    private string _additionalInfoString { get; set; }

    public virtual string additionalInfoString
    {
        // Re-serializes the parsed dictionary on every read, so edits made through additionalInfo
        // show up here. The stored text is never returned verbatim, and the result is "" only when
        // no dictionary exists yet.
        get => _additionalInfo == null
            ? ""
            : _additionalInfo.ToJsonString();
        set
        {
            _additionalInfoString = value;
            // Parses the text at once and keeps both sides in sync. A null value gives an empty
            // dictionary, and malformed JSON throws from JsonConvert.
            _additionalInfo = value != null
                ? JsonConvert.DeserializeObject<Dictionary<string, object>>(_additionalInfoString)
                : new Dictionary<string, object>();
        }
    }

    private Dictionary<string, object> _additionalInfo { get; set; }

    public virtual Dictionary<string, object> additionalInfo
    {
        get
        {
            // Builds the dictionary lazily from the cached string on first access. The instance is
            // returned by reference, so caller mutations persist.
            if (_additionalInfo == null)
            {
                if (_additionalInfoString != null)
                {
                    _additionalInfo = JsonConvert.DeserializeObject<Dictionary<string, object>>(_additionalInfoString);
                }
                else
                {
                    _additionalInfo = new Dictionary<string, object>();
                }
            }

            return _additionalInfo;
        }
        set
        {
            _additionalInfo = value;
            // Assigning null stores "" as the text and leaves the dictionary null.
            _additionalInfoString = value == null
                ? ""
                : value.ToJsonString();
        }
    }

    private string _reportsDetailsString { get; set; }

    public virtual string reportsDetailsString
    {
        // Serializes the current details dictionary, so in-place edits such as intelligent filters
        // or cleared viewColumns are written back on save.
        get => _reportsDetailsObject.ToJsonString();
        set
        {
            _reportsDetailsString = value;
            _reportsDetailsObject = value != null
                ? JsonConvert.DeserializeObject<Dictionary<int, ReportDetails>>(_reportsDetailsString)
                : new Dictionary<int, ReportDetails>();
        }
    }

    /// <summary>
    /// Holds ExportSettings serialized as JSON; null or empty means no export settings.
    /// </summary>
    public virtual string exportSettings { get; set; } = null;

    /// <summary>
    /// Encrypt password and save in exportSettings attribute.
    /// </summary>
    public virtual void SecureExportSettings()
    {
        // Round-trips the JSON through ExportSettings so that SecurePassword can transform the
        // password before it is written back.
        if (!exportSettings.IsNullOrEmpty())
        {
            var settings = JsonConvert.DeserializeObject<ExportSettings>(exportSettings);
            settings.SecurePassword();
            exportSettings = settings.ToJsonString();
        }
    }

    /// <summary>
    /// Update scheduled report export settings by comparing old configuration
    /// </summary>
    public virtual void UpdateExportSettings(string oldConfig = null)
    {
        // Both configurations must be present. Otherwise exportSettings is left as it is.
        if (!exportSettings.IsNullOrEmpty() && !oldConfig.IsNullOrEmpty())
        {
            var oldSettings = JsonConvert.DeserializeObject<ExportSettings>(oldConfig);
            var newSettings = JsonConvert.DeserializeObject<ExportSettings>(exportSettings);

            // Only when the underlying passwords differ is the new object's password run through
            // UpdatePassword. An unchanged password keeps the stored form as it is.
            if (oldSettings.GetOriginalPassword() != newSettings.GetOriginalPassword())
            {
                newSettings.UpdatePassword(newSettings.password);
                exportSettings = newSettings.ToJsonString();
            }
        }
    }

    /// <summary>
    /// While editing report schedule, clear the export password by not sending to UI
    /// </summary>
    /// <returns>Self, cloned and updated instance.</returns>
    public virtual ScheduledReportInfo ResetExportSettingsPassword()
    {
        try
        {
            // Works on a deep copy so that this instance keeps its stored password settings.
            var schedule = this.DeepCopy<ScheduledReportInfo>();
            if (!schedule.exportSettings.IsNullOrEmpty())
            {
                var settings = JsonConvert.DeserializeObject<ExportSettings>(schedule.exportSettings);
                // GetSettings(true) produces the settings that are sent back for editing. Only the
                // copy receives them.
                settings = settings.GetSettings(true);
                schedule.exportSettings = settings.ToJsonString();
                return schedule;
            }

            // Without export settings, or on any failure, the method returns this rather than a
            // copy, so callers cannot rely on getting a distinct object.
            return this;
        }
        catch (Exception e)
        {
            // Only the stack trace is logged, with a fixed message.
            Log.Error("RestExportSettings Error", e.StackTrace);
            return this;
        }
    }

    /// <summary>
    /// Keys are report ids, which are passed to ReportConfigCache.Get when filters are computed.
    /// </summary>
    private Dictionary<int, ReportDetails> _reportsDetailsObject { get; set; }

    public virtual Dictionary<int, ReportDetails> reportsDetailsObject
    {
        get
        {
            if (_reportsDetailsObject == null)
            {
                if (_reportsDetailsString != null)
                {
                    _reportsDetailsObject =
                        JsonConvert.DeserializeObject<Dictionary<int, ReportDetails>>(_reportsDetailsString);
                }
                else
                {
                    _reportsDetailsObject = new Dictionary<int, ReportDetails>();
                }
            }

            return _reportsDetailsObject;
        }
        set
        {
            _reportsDetailsObject = value;
            _reportsDetailsString = value.ToJsonString();
        }
    }

    public virtual string cronExpressionJson { get; set; }
    public virtual SubModulesEnum ScheduledRunModule { get; set; } = SubModulesEnum.ReportViewer;

    /// <summary>
    /// Starts empty, so readers never see null unless it is assigned null.
    /// </summary>
    public virtual Dictionary<ExecutionLogType, Dictionary<int, int>>
        ScheduledReportStepsWithTaskPercentageQuota { get; set; } =
        new Dictionary<ExecutionLogType, Dictionary<int, int>>();

    public virtual int intelligentFilterStatus { get; set; }
    public virtual bool customFilterApplied { get; set; }
    public virtual bool doNotMailEmptyReports { get; set; }
    public virtual bool doNotSendMailIfAllAreEmptyReports { get; set; }
    public virtual bool appendMasterSummary { get; set; }

    public virtual bool appendReportInMail { get; set; }

    public virtual int appendReportRowsLimit { get; set; }
    public virtual int subscribeStatus { get; set; }
    public virtual bool tenantWiseSheet { get; set; }
    public virtual string subscribersList { get; set; }
    public virtual DateTime lastScheduledRunTime { get; set; }
    public virtual string mailTo { get; set; }

    public virtual void SetOnHoldStatus()
    {
        // Maps 0 to 2 and 1 to 3. Any other status, including one already on hold, is left
        // unchanged, so a repeated call has no further effect.
        if (status == 0)
            status = 2;
        else if (status == 1)
            status = 3;
    }

    public virtual void SetStatusBasedOnHoldStatus()
    {
        // The inverse of SetOnHoldStatus: 2 becomes 0 and 3 becomes 1. Other values are untouched.
        if (status == 2)
            status = 0;
        else if (status == 3)
            status = 1;
    }

    public virtual bool VerifyWriteAccess()
    {
        // Write access is granted to a super admin, or to the user whose id matches addedBy.
        var user = DelegationContext.GetCurrentContext().user;
        return user.isSuperAdmin || addedBy == user.id;
    }

    public virtual bool IsInOnHoldStatus()
    {
        // True exactly for the two on-hold codes set by SetOnHoldStatus.
        if (status == 2 || status == 3)
        {
            return true;
        }

        return false;
    }

    public virtual void UpdateIntelligentFilters(DateTime scheduledRunTimeNow)
    {
        // Mutates each ReportDetails in place, so the change is carried by reportsDetailsString.
        foreach (var kvp in reportsDetailsObject)
        {
            var reportId = kvp.Key;
            var reportConfig = ReportConfigCache.Get(reportId, 0);
            var reportDetails = kvp.Value;
            // A report-level status of 1 enables filtering. A status of -1 inherits the
            // schedule-level status, which enables filtering only when it is 1. For example, a
            // report at -1 under a schedule at 0 has its filters cleared.
            if ((reportDetails.intelligentFilterStatus == -1 && intelligentFilterStatus == 1) ||
                reportDetails.intelligentFilterStatus == 1)
            {
                var column = reportConfig.GetIntelligentFilterColumn();
                // An empty column name skips the attribute lookup. When no attribute is found, the
                // report's existing intelligentFilters stay as they were rather than being
                // cleared.
                var attributeObject = column != "" ? AttributesCache.GetAttributeInfo(reportConfig.persistentModel, column) : null;
                if (attributeObject != null)
                {
                    var filters = PrepareIntelligentFilters(attributeObject, scheduledRunTimeNow);
                    reportDetails.intelligentFilters = filters;
                    Log.Enabled("Intelligent Filters: " + reportDetails.ToJsonString(true));
                }
            }
            else
            {
                reportDetails.intelligentFilters = null;
            }
        }
    }

    public virtual Dictionary<int, List<Dictionary<string, object>>> GetCustomizedColumnsForScheduler()
    {
        // Moves viewColumns out of each report's details into the returned map, keyed by report
        // id. Reports with null viewColumns are left out, so a second call returns an empty map.
        Dictionary<int, List<Dictionary<string, object>>> exportWithColumns = new();
        foreach (var reportId in reportsDetailsObject.Keys)
        {
            if (reportsDetailsObject[reportId].viewColumns != null)
            {
                exportWithColumns[reportId] = reportsDetailsObject[reportId].viewColumns;
                reportsDetailsObject[reportId].viewColumns = null;
                // Each report whose columns were moved out is stamped with this schedule's id.
                reportsDetailsObject[reportId].scheduledReportId = this.id;
            }
        }

        return exportWithColumns;
    }

    public virtual void UpdateCustomizedColumnsForScheduler(long profileId, int scheduleId,
        Dictionary<int, List<Dictionary<string, object>>> reportIdVsViewColumns)
    {
        foreach (var reportIdKey in reportIdVsViewColumns.Keys)
        {
            // Each report's columns are stored through its own ExceptionUtil.Try call, keyed by
            // profile, schedule and report id.
            ExceptionUtil.Try(delegate
            {
                ProfiledReportAttributesCache.Put(
                    profileId, 1, 30, scheduleId,
                    reportIdVsViewColumns[reportIdKey],
                    reportIdKey
                );
            });
        }
    }

    public virtual void UpdateFiltersToAllReports(List<ReportRule> filters)
    {
        foreach (var kvp in reportsDetailsObject)
        {
            var reportDetails = kvp.Value;
            if (reportDetails.unSavedFilterRules != null)
            {
                // Appends to rules that already exist.
                reportDetails.unSavedFilterRules.AddRange(filters);
            }
            else
            {
                // A report with no rules receives the passed list itself, not a copy.
                reportDetails.unSavedFilterRules = filters;
            }
        }
    }

    /// <summary>
    /// Returns exactly two rules on the attribute: greater-or-equal to the start of the computed
    /// period, and less-or-equal to its end.
    /// </summary>
    private List<ReportRule> PrepareIntelligentFilters(Attributes attributeObject, DateTime scheduledRunTimeNow)
    {
        var startDate = DateTime.MinValue;
        var endDate = DateTime.MinValue;

        var filters = new List<ReportRule>();

        var now = scheduledRunTimeNow;

        // Each dateRange.duration entry is a pair indexed as [0] start and [1] end.
        var dateRange = DateRangeUtil.Compute(now, default(DateTime));

        switch (scheduleType)
        {
            case (int)PeriodType.Day:
                // Attributes with the future-options input type cover the current day. Attributes
                // with the two-day-delay input type cover yesterday's range moved back one day,
                // which is the day before yesterday. All others cover yesterday.
                if (DateTimeFutureOptionsInputTypeName.Equals(attributeObject.inputType))
                {
                    startDate = dateRange.duration[DatePeriod.Today][0];
                    endDate = dateRange.duration[DatePeriod.Today][1];
                }
                else if (DateTime2DaysDelayInputTypeName.Equals(attributeObject.inputType))
                {
                    startDate = dateRange.duration[DatePeriod.Yesterday][0].AddDays(-1);
                    endDate = dateRange.duration[DatePeriod.Yesterday][1].AddDays(-1);
                }
                else
                {
                    startDate = dateRange.duration[DatePeriod.Yesterday][0];
                    endDate = dateRange.duration[DatePeriod.Yesterday][1];
                }

                break;
            case (int)PeriodType.Week:
                // The future-options input type selects this week; every other input type selects
                // last week.
                if (DateTimeFutureOptionsInputTypeName.Equals(attributeObject.inputType))
                {
                    startDate = dateRange.duration[DatePeriod.ThisWeek][0];
                    endDate = dateRange.duration[DatePeriod.ThisWeek][1];
                }
                else
                {
                    startDate = dateRange.duration[DatePeriod.LastWeek][0];
                    endDate = dateRange.duration[DatePeriod.LastWeek][1];
                }

                break;
            case (int)PeriodType.Month:
                // The future-options input type selects this month; every other input type selects
                // last month.
                if (DateTimeFutureOptionsInputTypeName.Equals(attributeObject.inputType))
                {
                    startDate = dateRange.duration[DatePeriod.ThisMonth][0];
                    endDate = dateRange.duration[DatePeriod.ThisMonth][1];
                }
                else
                {
                    startDate = dateRange.duration[DatePeriod.LastMonth][0];
                    endDate = dateRange.duration[DatePeriod.LastMonth][1];
                }

                break;
            case (int)PeriodType.Custom:
                // Custom schedules span from the previous to the next occurrence of
                // customExpression around the current clock time, not around scheduledRunTimeNow.
                var cronDateTime = DateTime.Now;
                var customCron = SchedulerUtil.TrimCronExpression(customExpression, true);
                startDate = SchedulerUtil.GetPreviousOccurrence(cronDateTime, customCron);
                endDate = SchedulerUtil.GetNextOccurrence(cronDateTime, customCron);
                break;

            case (int)PeriodType.AlertMinute:
                // Same as Custom, but driven by cronExpression.
                var currentScheduledDateTime = DateTime.Now;
                var convertedCronExpression = SchedulerUtil.TrimCronExpression(cronExpression, true);
                startDate = SchedulerUtil.GetPreviousOccurrence(currentScheduledDateTime, convertedCronExpression);
                endDate = SchedulerUtil.GetNextOccurrence(currentScheduledDateTime, convertedCronExpression);
                break;
            default:
                // Unmatched schedule types fall back to the window from lastScheduledRunTime to
                // the run time.
                endDate = scheduledRunTimeNow;
                startDate = lastScheduledRunTime;
                Log.Error("PeriodType Should be matched. For alerting Minutely implementation should come here. ");
                break;
        }

        // For datetime attributes, the local UTC offset is subtracted from the bounds. For
        // example, with a +05:30 offset, a 00:00 start becomes 18:30 on the previous day.
        if (!attributeObject.dataType.IsNullOrEmpty() && "datetime".Equals(attributeObject.dataType,StringComparison.OrdinalIgnoreCase))
        {
            // A MinValue start is left alone, because subtracting a positive offset from
            // DateTime.MinValue throws ArgumentOutOfRangeException.
            if (startDate != DateTime.MinValue)
            {
                startDate = startDate.Subtract(DateTimeOffset.Now.Offset);
            }
            endDate = endDate.Subtract(DateTimeOffset.Now.Offset);
        }
        Log.Info($"StartDate: {startDate:o} EndDate: {endDate:o}");

        var rule = new ReportRule()
        {
            id = attributeObject.attributeId,
            condition = (int)ComparisonOperator.GreaterThanEqual,
            value = startDate.ToString()
        };

        filters.Add(rule);

        var rule2 = new ReportRule
        {
            id = attributeObject.attributeId,
            condition = (int)ComparisonOperator.LessThanEqual,
            value = endDate.ToString()
        };

        filters.Add(rule2);
        return filters;
    }

    public static List<ScheduledReportInfo> GetReportSchedules(string searchStr = null)
    {
        // Newest schedules come first.
        List<Order> order = new List<Order> { Order.Desc("createdDate") };
        AbstractCriterion filter = null;
        if (searchStr != null)
        {
            // Matches searchStr case-insensitively anywhere in name or description. The text is
            // inserted into the LIKE pattern unescaped, so % or _ in it act as wildcards.
            filter = Restrictions.Or(
                Restrictions.InsensitiveLike("name", "%" + searchStr + "%"),
                Restrictions.InsensitiveLike("description", "%" + searchStr + "%")
            );
        }

        // Unlike the two lookups below, this method lets database exceptions propagate.
        var res = DBService.FetchDatabaseItems<ScheduledReportInfo>(filter, order).ToList();
        return res ?? new List<ScheduledReportInfo>();
    }

    public static List<ScheduledReportInfo> GetScheduledReportInfos()
    {
        try
        {
            return DBService.FetchDatabaseItems<ScheduledReportInfo>().ToList();
        }
        catch (Exception e)
        {
            Log.Exception(e);
            // Returns null rather than an empty list on failure, so callers must check for null.
            return null;
        }
    }

    public static ScheduledReportInfo GetScheduledReportInfo(int id)
    {
        try
        {
            // Yields null both when no row matches the id and when the fetch throws.
            var res = DBService.FetchDatabaseItems<ScheduledReportInfo>(Restrictions.Eq("id", id))
                .FirstOrDefault();
            return res;
        }
        catch (Exception e)
        {
            Log.Exception(e, "");
        }

        return null;
    }

    public static string ExpandMacroValues(int serviceId, string location)
    {
        // Replaces the installation-folder and product-name placeholders, taking the product name
        // from the microservice whose id is serviceId.
        location = EmailTemplateHandler.DynamicContentChange(location, new Dictionary<string, object>
        {
            { "ZalmeVan_Installation_Folder", ProductFolder.installedRoot },
            { "Product_Name", MicroserviceConfigCache.GetMicroserviceById(serviceId).NameIdentifier }
        });
        // Environment variables are expanded only after the macros. An empty or null result
        // becomes string.Empty.
        return !location.IsNullOrEmpty() ? EnvironmentUtil.ExpandEnvironmentVariablesWithFallback(location) : string.Empty;
    }

    public virtual void UpdateNotifyPropsUsingNotifyBasicInfo(NotifyBasicInfo notifyBasicInfo)
    {
        IsNotifyEnabled = notifyBasicInfo.IsNotifyEnabled;
        NotifyId = notifyBasicInfo.NotifyId;
        NotifyVersion = notifyBasicInfo.NotifyVersion;
        NotifyStatusAndRecipientsInfo = notifyBasicInfo.NotifyStatusAndRecipientsInfo;
        RecipientsString = notifyBasicInfo.RecipientsString;
        // Taking over the notification settings always switches off appending the report to the
        // mail.
        appendReportInMail = false;
    }

    public virtual Dictionary<NotifyType, int> TemplateIdsByNotifyType { get; set; } = new();
    public virtual Dictionary<NotifyType, object> TemplateDataByNotifyType { get; set; } = new();
    /// <summary>
    /// Both SharePoint storage identifiers default to the report viewer.
    /// </summary>
    public virtual ModulesEnum SpoStorageModule { get; set; } = ModulesEnum.ReportViewer;
    public virtual SubModulesEnum SpoStorageSubModule { get; set; } = SubModulesEnum.ReportViewer;
}
