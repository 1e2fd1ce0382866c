/*
 * Collects Office 365 email report data for one tenant, stores it through DBService, and keeps a
 * per-report record of how far data has been fetched. Start builds a collector from the current
 * task's tenant scope and calls Collect, which runs any dependent job and then CollectRwsData.
 * CollectRwsData walks the report ids set for the category, invokes CollectReportData<T> by
 * reflection with each report's persistence type, and retries the ids that failed.
 * CollectReportData works out date windows from the stored progress and fetches each one through
 * Retrive, PagedData and Request, then runs DataTransformer and DataCruncher and saves the new
 * progress. The current report config and property descriptors live in instance fields, so the
 * fetch helpers only work after CollectRwsData and CollectReportData have set them.
 */
using ChangeManagementService = Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.ChangeManagementService;
using System.ComponentModel;
using System.Management.Automation;
using System.Net;
using System.Reflection;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Exchange;
using Zalmevan.Office365.Exchange.Operations.Reporting;
using Zalmevan.Office365.Operations.EmailAnalytics;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using log4net.Core;
using Zalmevan.Office365.Operations.Outlook;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService;

public class DataCollector
{
    string continuationUrl = null;
    /// <summary>
    /// Created anew on each pass of CollectRwsData for the Exchange and EmailATP categories and
    /// disposed in its finally block; Request reads it to choose between the REST client and
    /// PowerShell.
    /// </summary>
    ExchangeClient exchClient = null;
    /// <summary>
    /// The task that was current when the collector was built; UpdateProgress sends progress
    /// messages to its clients.
    /// </summary>
    TaskInfo syncOperationInfo = null;
    /// <summary>
    /// Property descriptors of the report type T, set in CollectReportData; PagedData and Request
    /// use them to read the Date, Received and RecipientAddress values and to set filter properties
    /// by name.
    /// </summary>
    PropertyDescriptorCollection _propertyCollection = null;
    /// <summary>
    /// The report being collected; CollectRwsData sets it before each report, and Retrive,
    /// PagedData, Request and UpdateProgress read it.
    /// </summary>
    ReportingWebServiceConfig _reportConfig;
    private static string ServiceUri = "https://reports.office365.com/ecp/reportingwebservice/reporting.svc";
    /// <summary>
    /// Progress headline per persistence class; UpdateProgress only reports for classes that have
    /// an entry here.
    /// </summary>
    public static Dictionary<string,string> ProgressText;
    /// <summary>
    /// Only used to flag pages larger than this when a report's toPage flag is set; requests
    /// actually ask for perPageFetchSize rows.
    /// </summary>
    private static int pageSize = 1000;
    public static CustomLogger EmailLog = new CustomLogger("EmailLog", ProductFolder.logRoot + "\\webapp\\emailUtil.txt", 2, "5MB", null, null);
    /// <summary>
    /// With ReportObjectNamespace, turns a configured persistenceClass name into a report type by
    /// looking it up as Namespace.ClassName in this assembly.
    /// </summary>
    private static Assembly ReportObjectAssembly;
    private static string ReportObjectNamespace;
    public int tenantId;
    public bool isManualSync;
    public bool isInitialSync;
    /// <summary>
    /// Cached handle to the generic CollectReportData, so CollectRwsData can close it over a type
    /// that is only known at run time.
    /// </summary>
    private static MethodInfo CollectMethodInfo;
    private RwsCategory rwsCategory;
    private static int mailCollectionDelay = 60; //in minutes
    private static int emailTrafficCollectionDelay = 2; //in Days
    private static int perPageFetchSize = 5000; // Per page fetch size
    /// <summary>
    /// Maps a tenant id to "UseMessageTraceV1" or "UseMessageTraceV2"; it is empty when not
    /// configured, and a listed tenant changes both which report ids run and which client Request
    /// uses.
    /// </summary>
    public static Dictionary<int,string> MessageTraceCollectionType;

    /// <summary>
    /// Runs once before first use. Any exception is logged and not rethrown, so every field after
    /// the failing step keeps its default, and ProgressText or MessageTraceCollectionType can then
    /// be null.
    /// </summary>
    static DataCollector()
    {
        try
        {
           ReportingWebServiceConfig.Initialize();
            CollectMethodInfo = typeof(DataCollector).GetMethod("CollectReportData", BindingFlags.NonPublic | BindingFlags.Instance);
            ReportObjectAssembly = typeof(BaseReportObject).Assembly;
            ReportObjectNamespace = typeof(BaseReportObject).Namespace;
            ProgressText = new Dictionary<string, string>();
            ProgressText["MailTraffic"] = "Scanning Daily Email Traffic";
            ProgressText["MailTrafficTop"] = "Scanning Organization's Email Traffic";
            ProgressText["MessageTrace"] = "Scanning User's Email Traffic";
            ProgressText["MailDetailATP"] = "Scanning ATP Report";
            ProgressText["MailTrafficATP"] = "Scanning Daily Email Traffic";
            ProgressText["MailflowStatus"] = "Scanning Mailflow Status Report";
            ProgressText["MailTrafficSummary"] = "Scanning Organization's Email Report";
            ProgressText["MailTrafficPolicy"] = "Scanning Policy Report";
            ProgressText["SpoofMailReport"] = "Scanning SpoofMail Report";
            ProgressText["MailDetailTransportRule"] = "Scanning Transport Rule Mail Report";
            if (AppConfig.HasConfig("mailCollectionDelay"))
            {
                mailCollectionDelay = AppConfig.ReadConfig<int>("mailCollectionDelay");
                EmailLog.Info($"Warning: Audit Log will be collected with {mailCollectionDelay} minutes delay.");
            }
            if (AppConfig.HasConfig("emailTrafficCollectionDelay"))
            {
                emailTrafficCollectionDelay = AppConfig.ReadConfig<int>("emailTrafficCollectionDelay");
                EmailLog.Info($"Warning: Email Traffic stats will be collected with {emailTrafficCollectionDelay} days delay");
            }
            //Format for specifing MessageTraceCollectionType "MessageTraceCollectionType": { "10005370" : "UseMessageTraceV1", "10005372" : "UseMessageTraceV1" }
            MessageTraceCollectionType =
                AppConfig.ReadConfig<Dictionary<int, string>>("MessageTraceCollectionType", new Dictionary<int, string>());
        }
        catch (Exception e)
        {
            EmailLog.Exception(e);
        }
    }

    private DataCollector(int tenantId, RwsCategory rwsCategory, bool isManualSync, bool isInitialSync)
    {
        this.tenantId = tenantId;
        this.isManualSync = isManualSync;
        this.isInitialSync = isInitialSync;
        this.rwsCategory = rwsCategory;
        // Takes the task that is current now, so the collector has to be built on the task's own
        // thread.
        syncOperationInfo = TaskContext.GetCurrent();
        // One cruncher per collector, bound to this tenant; CollectReportData runs it after the
        // transformer.
        _dataCruncher = new DataCruncher(tenantId);
    }

    /// <summary>
    /// Task entry point. The tenantId argument is replaced by the tenant of the current task's
    /// scope, and retryCount is how many extra passes CollectRwsData may make over reports that
    /// failed.
    /// </summary>
    public static void Start(int tenantId, RwsCategory rwsCategory, int retryCount = 0)
    {
        try
        {
            {
                TaskResult res = TaskResult.Error;
                TaskInfo taskInfo = TaskContext.GetCurrent();
                TenantInfo tenantInfo = ScopeInfoCache<TenantInfo>.Get(taskInfo.taskId);
                // The scope's tenant overrides the caller's value, so logs and collection always
                // use the task's own tenant.
                tenantId = tenantInfo.TenantId;
                taskInfo.Start();

                using (DelegationContext dc = DelegationContext.App)
                {
                    EmailLog.Info(
                        $"T:{tenantId} Starting Email{(rwsCategory.Equals(RwsCategory.EmailATP) ? "ATP " : " ")}Sync for the tenant {tenantInfo.TenantFriendlyName}...");
                    var collectionStatus =
                        new DataCollector(tenantId, rwsCategory, taskInfo.isUserTask, taskInfo.isFirstExecution).Collect(
                            retryCount);
                    // A failed collection is reported as an unsuccessful result with -1, and a
                    // successful one as success with 1.
                    if (!collectionStatus)
                        res = new TaskResult(collectionStatus, -1);
                    else
                        res = new TaskResult(true, 1, null);
                }

                // Runs after the delegation scope has been disposed. If an exception is thrown
                // before this point, neither this update nor taskInfo.Finish happens; the
                // exception is only logged.
                ChangeManagementService.ChangeTrackPostCollection.UpdatePostCollection(false,
                    AuditDataModule.CollectionFinished);
                taskInfo.Finish(res);
                EmailLog.Info(
                    $"T:{tenantId} Finished Email{(rwsCategory.Equals(RwsCategory.EmailATP) ? "ATP " : " ")}Sync for the tenant {tenantInfo.TenantFriendlyName}.");
            }
        }
        catch (Exception e)
        {
           EmailLog.Exception(e);
        }
    }

    /// <summary>
    /// Removes stored data for the listed persistence classes. For each one it deletes the saved
    /// fetch progress, so the next collection starts again from validityDays back, and it asks the
    /// report type to drop rows older than the validity window.
    /// </summary>
    public static void CleanUp(int tenantId, List<string> persistenceClassToBeCleared)
    {
        foreach (var reportEntry in ReportingWebServiceConfig.Cache)
        {
            string cmdletName = GetCmdletName(reportEntry.Key);
            long profileTenantId = tenantId;
            if (persistenceClassToBeCleared.Contains(reportEntry.Value.persistenceClass))
            {
                var type = ReportObjectAssembly.GetType(ReportObjectNamespace + "." + reportEntry.Value.persistenceClass);
                // Uses the same "Email-Rws-" key as GetReportUpdateInfo, so a cleared report has
                // no stored progress left.
                ProfileTypeTenantManager.Delete("Email-Rws-" + cmdletName, profileTenantId, ModulesEnum.Email);
                var cleanUpMethod = type.GetMethod("CleanUpData", BindingFlags.Public | BindingFlags.Instance);
                // The report type needs a public parameterless constructor and a public instance
                // CleanUpData method that takes the tenant id and a cutoff date.
                var reportObject = type.GetConstructor(Type.EmptyTypes).Invoke(new object[0]);
                cleanUpMethod.Invoke(reportObject,
                    new object[] { tenantId, DateTime.UtcNow.Date.AddDays(1 - reportEntry.Value.validityDays) });
            }
        }
    }

    private bool Collect(int retryCount = 0)
    {
        // A job registered for this category runs first with this collector, before any report
        // data is fetched.
        if (DependentJobs.Jobs.ContainsKey(rwsCategory))
            DependentJobs.Jobs[rwsCategory].Invoke(this);
        bool retStatus = CollectRwsData(retryCount);
        return retStatus;
    }

    /// <summary>
    /// Returns true when the id should be skipped. It is only called for tenants listed in
    /// MessageTraceCollectionType: "UseMessageTraceV2" keeps only id 15, "UseMessageTraceV1" keeps
    /// only id 16, and every other id is skipped.
    /// </summary>
    private bool skipRetrivalId(int retrivalId)
    {
        string type = MessageTraceCollectionType[tenantId];
        if (type == "UseMessageTraceV2" && retrivalId == 15)
        {
            return false;
        }
        else if (type == "UseMessageTraceV1" && retrivalId == 16)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Retry loop. Each pass collects the current list of report ids and gathers the ids whose
    /// collection did not return OK. It returns true once a pass has no such ids. While retryCount
    /// is above zero, it repeats with only those ids and lowers retryCount by one. When retries are
    /// used up, it returns false.
    /// </summary>
    private bool CollectRwsData(int retryCount = 0)
    {
        var reportNames = ReportingWebServiceConfig.ReportsByCategory[rwsCategory.ToString()];
        while (true)
        {
            EmailLog.Info($"T:{tenantId} Starting ReportingWebService DataCollection with retry count {retryCount}...");
            var retryList = new List<int>();
            // Stays true until some report in this pass succeeds; together with failed, which
            // reflects only the last report processed, it decides whether the next pass waits 30
            // seconds.
            bool needRetryNextTime = true;
            bool failed = false;
            try
            {
                if (rwsCategory.EqualsAnyOf(RwsCategory.Exchange, RwsCategory.EmailATP))
                {
                    exchClient = new ExchangeClient(tenantId, ExchangeClientType.Default, false, false);
                    if (!exchClient.IsInitialized)
                    {
                        EmailLog.Info($"T:{tenantId} Exiting Email Data Collection due to Runspace Error: tenant:{tenantId}");
                        // The finally block below still disposes the client before this return
                        // takes effect.
                        return false;
                    }
                }

                var startTime = DateTime.Now;
                foreach (int retrivalid in reportNames)
                {
                    if (rwsCategory == RwsCategory.Exchange)
                    {
                        // Tenants listed in the map go through skipRetrivalId; all other tenants
                        // skip id 16 and keep every other id.
                        if (MessageTraceCollectionType.ContainsKey(tenantId))
                        {
                            if (skipRetrivalId(retrivalid))
                            {
                                continue;
                            }
                            EmailLog.Info($"T:{tenantId} --> Performing MessageTrace in Custom mode-{MessageTraceCollectionType[tenantId]} for retrivalId-{retrivalid}");
                        }
                        else if (retrivalid == 16)
                        {
                            continue;
                        }
                    }

                    var reportConfig = ReportingWebServiceConfig.Cache[retrivalid];

                    //intially skipping manual sync for traffic statsby user
                    if (isManualSync && !reportConfig.InstantSyncAllowed)
                        continue;
                    failed = false;
                    try
                    {
                        _reportConfig = reportConfig;
                        var type = ReportObjectAssembly.GetType(ReportObjectNamespace + "." +
                                                                _reportConfig.persistenceClass);
                        bool status = true;
                        // A MessageTrace report needs its accepted domains loaded first and
                        // finalized after; if loading fails, the report is counted as failed
                        // without being fetched.
                        if (type == typeof(MessageTrace))
                            status = MessageTraceAnalyze.InitializeAcceptedDomain(tenantId);
                        if (status)
                        {
                            var collectionStatus = (HttpStatusCode)GenericUtil.InvokeGenericMethod(
                                CollectMethodInfo, type, this, new object[] { _reportConfig });
                            if(type == typeof(MessageTrace))
                                MessageTraceAnalyze.Finalize(tenantId);
                            status = collectionStatus == HttpStatusCode.OK;
                        }
                        if (!status)
                        {
                            retryList.Add(reportConfig.retrivalId);
                            failed = true;
                        }
                        else
                            needRetryNextTime = false;
                    }
                    catch (Exception e)
                    {
                        EmailLog.Exception(e, reportConfig.persistenceClass);
                    }
                }

                EmailLog.Dev(
                    $"T:{ScopeInfoCache<TenantInfo>.GetFriendlyName(tenantId)} Time taken to complete EmailSync: {DateTime.Now - startTime} Default{nameof(ExchangeClientType)}:{ExchangeClient.DefaultClientType}");
            }
            catch (Exception e)
            {
                EmailLog.Exception(e);
            }
            finally
            {
                if(rwsCategory.EqualsAnyOf(RwsCategory.Exchange, RwsCategory.EmailATP))
                     exchClient.Dispose();
            }


            // This is also reached after an outer exception, and then retryList holds only the ids
            // that failed before it, so that case counts as success when none had failed.
            if (retryList.Count == 0)
            {
                return true;
            }

            if (retryCount > 0 && retryList.Count > 0)
            {
                EmailLog.Info($"T:{tenantId} Submitting Retrying batch-{retryCount} for {retryList.Count}");
                retryCount--;
                reportNames = retryList;
                if (needRetryNextTime || failed)
                    Thread.Sleep(30 * 1000);
            }
            else
            {
                return false;
            }

        }
    }

    /// <summary>
    /// Collects one report for the type T and returns OK, or the HTTP status of a WebException
    /// (Conflict when there is no response). Example for "startend" with a 2-day delay, stored
    /// progress at today-5, and a current time after midnight: updateDate is today-4 and days is 4.
    /// The first loop fetches today-4 and today-3, and the second loop refetches today-2, today-1
    /// and today, so recent days that may still change are collected again on each run. Other
    /// exceptions go back to CollectRwsData.
    /// </summary>
    private HttpStatusCode CollectReportData<T>(ReportingWebServiceConfig reportConfig) where T :BaseReportObject, new()
    {
        if (reportConfig.powerShellCmdLet.IsNullOrEmpty())
        {
            // A report with no cmdlet is treated as collected, and nothing is fetched or stored.
            return HttpStatusCode.OK;
        }

        var reportUpdateInfo = GetReportUpdateInfo(reportConfig.retrivalId);
        DateTime lastFetchedOn;
        DateTime fetchFrom;
        var currentTime = DateTime.UtcNow;
        // Only "startend" reports apply the day delay; for other methods it stays 0, so the first
        // loop below runs until the day before today.
        int _emailTrafficCollectionDelay = 0;
        if (reportConfig.summaryMethod.Equals("startend"))
            _emailTrafficCollectionDelay = emailTrafficCollectionDelay;
        _propertyCollection = TypeDescriptor.GetProperties(new T());
        // Only the first summary period is tracked; progress for it is read and written under this
        // key.
        var fetchingSummaryPeriod = reportConfig.summary[0];
        EmailLog.Info($"T:{tenantId} Report fetch initializing for {reportConfig.retrivalId}:{reportConfig.persistenceClass}");
        DateTime lastSyncTime = default;
        if (reportUpdateInfo.Keys.Count > 0 && reportUpdateInfo.ContainsKey(fetchingSummaryPeriod))
        {
            var lifeTimeStartDate = reportUpdateInfo[fetchingSummaryPeriod];
            lastSyncTime = lastFetchedOn = fetchFrom = lifeTimeStartDate;

            //user is inactive, sync only for the validity days
            if (currentTime.Date.Subtract(lastFetchedOn).Days >= reportConfig.validityDays)
            {
                EmailLog.Info($"T:{tenantId} Resetting fetchFrom due to inactivity: lastFetchedOn:{lastFetchedOn} validityDays:{reportConfig.validityDays} lastSyncTime:{lastSyncTime}");
                lastFetchedOn = fetchFrom = currentTime.Date.AddDays(-reportConfig.validityDays);
                EmailLog.Info($"T:{tenantId} Reset fetchFrom to: {fetchFrom}");
            }
        }
        else
        {
            // With no stored progress, for example on the first run or after CleanUp, collection
            // starts validityDays back.
            lastSyncTime = lastFetchedOn = fetchFrom = currentTime.Date.AddDays(-reportConfig.validityDays);
        }

        var updateDate = lastFetchedOn.AddDays(1);
        try
        {
            if (reportConfig.summaryMethod.Equals("startend")|| reportConfig.summaryMethod.Equals("afterlastupdate"))
            {
                
                var days = (currentTime - updateDate).Days;
                for(; days > _emailTrafficCollectionDelay; days--)
                {
                    EmailLog.Info($"T:{tenantId} Initializing to get the Report data lagged on today-{days} day");
                    updateDate = currentTime.Date.AddDays(-days);
                    EmailLog.Info($"RetrieveOld> days:{days} lastFetchedOn:{lastFetchedOn} updateDate:{updateDate}");
                    lastFetchedOn = Retrive<T>(lastFetchedOn, updateDate);
                }
                
                EmailLog.Info($"T:{tenantId} ff:{fetchFrom} ud:{updateDate} lfo:{lastFetchedOn}");
                if (!reportConfig.summaryMethod.Equals("afterlastupdate"))
                {
                    EmailLog.Info($"Collecting or updating data for last {_emailTrafficCollectionDelay} days");                    
                    days = _emailTrafficCollectionDelay;
                    // Makes sure the range handed to the transformer and cruncher covers the
                    // refetched recent days, even when the stored progress is newer than that.
                    if (fetchFrom > currentTime.Date.AddDays(-_emailTrafficCollectionDelay))
                    {
                        EmailLog.Info($"T:{tenantId} Resetting fetchFrom due to emailCollectionDelay:{emailTrafficCollectionDelay}");
                        fetchFrom = currentTime.Date.AddDays(-_emailTrafficCollectionDelay);
                        EmailLog.Info($"T:{tenantId} Reset fetchFrom to: {fetchFrom}");
                    }
                    for (;days>=0;  days--)
                    {
                        EmailLog.Info($"T:{tenantId} Initializing to get the Report data lagged on today-{days} day");
                        updateDate = currentTime.Date.AddDays(-days);
                        EmailLog.Info($"RetrieveUpdate> days:{days} lastFetchedOn:{lastFetchedOn} updateDate:{updateDate}");
                        lastFetchedOn = Retrive<T>(lastFetchedOn, updateDate);
                    }
                }
                else
                {
                    // An "afterlastupdate" report ends with one window up to now; Retrive caps it
                    // at the delayed end time.
                    updateDate = currentTime;
                    EmailLog.Info($"RetrieveCurrent> days:{days} lastFetchedOn:{lastFetchedOn} updateDate:{updateDate}");
                    lastFetchedOn = Retrive<T>(lastFetchedOn, updateDate);

                }
               

            }
            else
            {
                lastFetchedOn = Retrive<T>(lastFetchedOn, updateDate);
            }
            EmailLog.Info($"T:{tenantId} lastFetchedOn:{lastFetchedOn} || fetchFrom:{fetchFrom} || lastSyncTime:{lastSyncTime} || emailTrafficCollectionDelay:{emailTrafficCollectionDelay} || lastFetchedOn == lastSyncTime:{lastFetchedOn == lastSyncTime}");
            // When an "afterlastupdate" report did not move forward, transforming, crunching and
            // saving progress are all skipped.
            if (lastSyncTime == lastFetchedOn && reportConfig.summaryMethod.Equals("afterlastupdate"))
                EmailLog.Info($"T:{tenantId} New data not available. So skipping transforming and crunching part");
            else
            {
                DataTransformer.Do(reportConfig.persistenceClass, tenantId, fetchFrom);
                _dataCruncher.Do(reportConfig.persistenceClass, tenantId, fetchFrom);
                // Progress is saved only after the transformer and cruncher finish; if one of them
                // throws, the next run repeats the same range.
                reportUpdateInfo[fetchingSummaryPeriod] = lastFetchedOn;
                SetReportUpdateInfo(reportConfig.retrivalId, reportUpdateInfo);
            }
            
        }
        catch (WebException e)
        {
            // Turns the exception into a status, so CollectRwsData puts the report on the retry
            // list.
            EmailLog.Exception(e," ");
            var resp = e.Response as HttpWebResponse;
            return resp?.StatusCode ?? HttpStatusCode.Conflict;
        }
        return HttpStatusCode.OK;
    }

    /// <summary>
    /// Stores the per-period progress for a report under a per-tenant key built from its cmdlet
    /// name.
    /// </summary>
    private void SetReportUpdateInfo(int retrivalId, Dictionary<PeriodType, DateTime> reportUpdateInfo)
    {
        string cacheKey = "Email-Rws-" + GetCmdletName(retrivalId);
        ProfileTypeTenantManager.Put(cacheKey, ModulesEnum.Email, reportUpdateInfo, tenantId, true, "EmailRws");
    }

    /// <summary>
    /// Returns an empty map when nothing is stored, which CollectReportData treats as no progress.
    /// </summary>
    private Dictionary<PeriodType, DateTime> GetReportUpdateInfo(int retrivalId)
    {
        string cacheKey = "Email-Rws-" + GetCmdletName(retrivalId);
        var resp = ProfileTypeTenantManager.Get(cacheKey, ModulesEnum.Email, tenantId);
        return resp == null ? new Dictionary<PeriodType, DateTime>() : (Dictionary<PeriodType, DateTime>)resp;
    }

    /// <summary>
    /// Builds the progress key name. Both message trace cmdlets map to "MessageTrace", so V1 and V2
    /// share one progress entry, and an unknown id gives an empty name.
    /// </summary>
    private static string GetCmdletName(int retrivalId)
    {
        if(!ReportingWebServiceConfig.IsInitalize)
            ReportingWebServiceConfig.Initialize();
        string psCmdlet = "";
        if(ReportingWebServiceConfig.Cache.ContainsKey(retrivalId))
            psCmdlet = ReportingWebServiceConfig.Cache[retrivalId].powerShellCmdLet;
        if (psCmdlet == "Get-MessageTrace" || psCmdlet=="Get-MessageTraceV2")
            return "MessageTrace"; 
        return psCmdlet;
    }

    /// <summary>
    /// Builds cmdlet parameters for one window and returns the new progress time. "startend" asks
    /// for the whole day of currentUpdateTime; "afterlastupdate" starts one second after
    /// oldUpdateTime. Filters either pass all values in one call or run one call per value, and the
    /// latest time reached is kept.
    /// </summary>
    private DateTime Retrive<T>(DateTime oldUpdateTime, DateTime currentUpdateTime)
        where T : BaseReportObject, new()
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        var reportName = _reportConfig.persistenceClass;
        var fetchingSummaryPeriod = _reportConfig.summary[0];
        if (_reportConfig.summaryMethod.Equals("startend"))
        {
            parameters.Add("StartDate", currentUpdateTime.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            parameters.Add("EndDate", currentUpdateTime.ToString("yyyy-MM-ddT23:59:59", System.Globalization.CultureInfo.InvariantCulture));
        }
        else if (_reportConfig.summaryMethod.Equals("afterlastupdate"))
        {
            EmailLog.Troubleshoot("StartDate: "+oldUpdateTime.AddSeconds(1).ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            parameters.Add("StartDate", oldUpdateTime.AddSeconds(1).ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            // The end is now minus mailCollectionDelay minutes, passed through RoundUp with a
            // 30-minute step, minus one second; a window reaching past it is cut to it.
            var EndDate = DateTime.UtcNow.AddMinutes(-mailCollectionDelay).RoundUp(TimeSpan.FromMinutes(30)).AddSeconds(-1); 
            if (currentUpdateTime > EndDate)
            {
                // If earlier runs already reached the capped end, nothing is requested and the
                // progress stays the same.
                if (oldUpdateTime >= EndDate)
                {
                    EmailLog.Info($"T:{tenantId} Already fetched till {oldUpdateTime}, So skipping Sync ");
                    return oldUpdateTime;
                }
                EmailLog.Troubleshoot("NewEndDate1: " + EndDate.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                parameters.Add("EndDate", EndDate.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            }
            else
            {
                EmailLog.Troubleshoot("NewEndDate2: "+ currentUpdateTime.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                parameters.Add("EndDate", currentUpdateTime.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            }
                
        }
        if (!string.IsNullOrEmpty(_reportConfig.filter))
        {
            var searchDescriptor = _reportConfig.filter.DeserializeFromJson<Dictionary<string, List<object>>>();
            if (_reportConfig.filteringMethod.Equals("multivalue"))
            {
                foreach (var name in searchDescriptor.Keys)
                {
                    // Each key gets its whole list of values as a single parameter.
                    parameters[name] = searchDescriptor[name];
                }

                return PagedData<T>(reportName, parameters, oldUpdateTime, currentUpdateTime);
            }
            else if (_reportConfig.filteringMethod.Equals("single"))
            {
                var lastUpdatedTime = oldUpdateTime;
                foreach (var name in searchDescriptor.Keys)
                {
                    foreach (var value in searchDescriptor[name])
                    {
                        parameters[name] = value;
                        // Passes the filter name, so each returned row gets the filter value it
                        // was fetched with.
                        var lastFetchedTime = PagedData<T>(reportName, parameters, oldUpdateTime, currentUpdateTime, name);
                        lastUpdatedTime = lastFetchedTime > lastUpdatedTime ? lastFetchedTime : lastUpdatedTime;
                    }
                }

                return lastUpdatedTime;
            }
        }

        return PagedData<T>(reportName, parameters, oldUpdateTime, currentUpdateTime);
    }

    /// <summary>
    /// Pages through one request and stores every row. It returns the progress time: the newest
    /// Date or Received value for periodic-addition reports, today's date for clear-and-dump,
    /// currentUpdateTime otherwise. When no rows come back, it returns currentUpdateTime for
    /// "startend" reports that are not periodic-addition, and oldUpdateTime otherwise, so the
    /// window is retried next run.
    /// </summary>
    private DateTime PagedData<T>(string reportName, Dictionary<string, object> filter, DateTime oldUpdateTime,
        DateTime currentUpdateTime, string? setFilterProp = null) where T : BaseReportObject, new()
    {
        int resultCount = 0;
        int totalRows = 0;
        var lastFetchedOn = DateTime.MinValue;

        foreach (string param in _reportConfig.Parameters)
        {
            if (param == "PageSize" || param == "ResultSize")
            {
                // Every configured paging or size parameter is reset on each call, so a filter map
                // reused across values starts again from the first page.
                filter[param] = perPageFetchSize;
            }
            else if (param == "Page")
            {
                filter[param] = 0;
            }
            else
                filter[param] = "";
        }

        do
        {
            if (filter.ContainsKey("Page"))
            {
                // Page starts at 0 and is raised before each request, so the first request asks
                // for page 1.
                filter["Page"] = ((int)filter["Page"]) + 1;
            }

            var dataList = Request<T>(reportName, filter);
            resultCount = dataList.Count;
            EmailLog.Info($"T:{tenantId} resultCount: {resultCount}");
            if (resultCount > 0)
            {
                // A clear-and-dump report empties its table once, on the first page that has rows;
                // if no rows come back at all, the old rows stay.
                if (totalRows == 0 && _reportConfig.updateType == ReportDataUpdateType.ClearAndDump)
                {
                    DBService.DeleteTableData(typeof(T), "");
                }
                foreach (var data in dataList)
                {
                    if (_propertyCollection["Date"] != null)
                    {
                        var date = (DateTime) _propertyCollection["Date"].GetValue(data);
                        if (lastFetchedOn < date)
                            lastFetchedOn = date;
                    }
                    else if (_propertyCollection["Received"] != null)
                    {
                        var date = (DateTime) _propertyCollection["Received"].GetValue(data);
                        if (lastFetchedOn < date)
                            lastFetchedOn = date;
                    }
                    if (setFilterProp != null)
                    {
                        _propertyCollection[setFilterProp].SetValue(data, filter[setFilterProp]);
                    }

                    if (filter.ContainsKey("StartingRecipientAddress"))
                    {
                        // Moves the cursor to the last row read, using its recipient address and
                        // received time, so the next request continues from there.
                        filter["StartingRecipientAddress"] =
                            (string) _propertyCollection["RecipientAddress"].GetValue(data);
                        filter["EndDate"] = (DateTime) _propertyCollection["Received"].GetValue(data);
                    }

                    data.TenantId = tenantId;
                    // Rows are stamped with the tenant and transformed for the window end as it
                    // stands after any earlier page has moved it.
                    data.Transform(currentUpdateTime);
                    var status = DBService.TryInsertOrUpdate(data);
                    if (!status)
                    {
                        EmailLog.Error("NotInserted: " + data.ToJsonString(false));
                    }

                }

                if (_reportConfig.updateType == ReportDataUpdateType.PerioidicAddition)
                {
                    // When no row has a usable Date or Received value, the window end is kept as
                    // the progress time.
                    if ((_propertyCollection["Date"] != null || _propertyCollection["Received"] != null) &&
                        lastFetchedOn != DateTime.MinValue)
                        currentUpdateTime = lastFetchedOn;    
                }
                else if (_reportConfig.updateType == ReportDataUpdateType.ClearAndDump)
                    currentUpdateTime = DateTime.Now.Date;

                EmailLog.Info($"T:{tenantId} currentUpdateTime "+currentUpdateTime);

            }

            if (_reportConfig.toPage)
            {
                if (resultCount > pageSize)
                {
                    EmailLog.Error($"T:{tenantId} Logical Mismatch for type : " + reportName + "/n" + dataList.ToJsonString(false));
                }
            }

            EmailLog.Info($"T:{tenantId} {reportName} resultCount:{resultCount} totalRows:{totalRows} ");
            totalRows += resultCount;
            UpdateProgress(currentUpdateTime.Date.ToLocalTime(), totalRows);
            // Stops after 999999 rows and records an app event; the rows fetched so far still
            // count.
            if (totalRows >= 999999)
            {
                Tracker.UpdateAppEvent($"T:{tenantId} Email-1Million-Cross", $"Email-1Million-Cross:{totalRows}");
                break;
            }
        }
        while (TaskSettings.ContinueSync(TaskContext.GetCurrent().taskType, tenantId) && resultCount == perPageFetchSize);
        if (totalRows > 0)
            return currentUpdateTime; 
        if(_reportConfig.summaryMethod.Equals("startend") && !(_reportConfig.updateType == ReportDataUpdateType.PerioidicAddition))
            return currentUpdateTime; 
        return oldUpdateTime;
    }


    /// <summary>
    /// Runs the report cmdlet and returns typed rows. MessageTrace uses the REST variant unless the
    /// tenant is mapped to "UseMessageTraceV1". When the Exchange client works over REST, the call
    /// goes through ExchRestApiClient; otherwise the cmdlet runs in PowerShell, and a parse failure
    /// gives an empty list.
    /// </summary>
    private List<T> Request<T>(string reportName, Dictionary<string, object> filter) where T : new()
    {
        try
        {
            bool useExchRestApiClient = false;
            if (reportName == "MessageTrace")
            {
                if(MessageTraceCollectionType.ContainsKey(tenantId) && MessageTraceCollectionType[tenantId] == "UseMessageTraceV1")
                    useExchRestApiClient = false;
                else
                    useExchRestApiClient = true;
            }
            
            if (exchClient.UsingExchRestApiClient)
                return ExchRestApiClient.Collect<T>(tenantId, _reportConfig.powerShellCmdLet, filter, 0, 3, useExchRestApiClient, true);

            using (PowerShell powerShell = PowerShell.Create())
            {
                powerShell.AddCommand(_reportConfig.powerShellCmdLet);
                powerShell.AddParameters(filter);
                var result = exchClient.PsClient.Execute(powerShell);
                PowerShellUtil.PrintStreamsAndClear(powerShell);
                try
                {
                    return PowerShellDataParser.ProcessObjects<T>(_propertyCollection, result);
                }
                catch (Exception)
                {
                    return new List<T>();
                }
            }
        }
        catch (Exception e)
        {
            EmailLog.Exception(e, Log.GetParamInfo(reportName, filter));
            // On the query-limit message it waits 4 minutes and repeats the same request, with no
            // limit on repeats; any other error is rethrown to PagedData's caller.
            if (e is OutlookClientException &&
                e.Message.Contains("Your recent queries have surpassed the permitted limit"))
            {
                Thread.Sleep(TimeSpan.FromMinutes(4));
                return Request<T>(reportName, filter);
            }
            throw;
        }
        return new List<T>();
    }

    /// <summary>
    /// Shows the date being scanned and the running row count to the task's clients, but only for
    /// persistence classes that have a ProgressText entry.
    /// </summary>
    private void UpdateProgress(DateTime date, int count)
    {
        if (ProgressText.ContainsKey(_reportConfig.persistenceClass))
        {
            string textTwo = $"Scanning Statistics for {date:d}";
            string textThree = $"Found {count} items";
            ScanInfo msg = new ScanInfo(ProgressText[_reportConfig.persistenceClass], textTwo, textThree);
            EmailLog.Dev($"T:{tenantId} RwsProgress: {msg.mainMessage} : {textTwo} : {textThree} ");
            TaskProgress progress = new TaskProgress(msg);
            syncOperationInfo.UpdateClients(textTwo, progress);
        }
        else
            EmailLog.Dev($"T:{tenantId} Not found for type {_reportConfig.persistenceClass}");
    }
    

    /// <summary>
    /// Always returns "OK" and does not use tenantId.
    /// </summary>
    public static string RecomputeStatistics(int tenantId = 0)
    {
       
        return "OK";
    }

    public DataCruncher _dataCruncher;
}
