/*
 * Pulls Microsoft Graph usage reports for each tenant and stores them as rows in the database.
 * FullSync clears a tenant's cached report settings and its recent report rows, then starts the
 * sync job. Collect runs that job: it makes sure the service application exists, queues one task
 * per category, and runs CollectByCategory for each category under that category's task context.
 * CollectByCategory picks a start date for each configured report and calls the generic Collect<T>
 * through reflection. Collect<T> and GetUrl read the _currentItem, _reportUpdateInfo and
 * _isFirstRetrival fields, which are set just before that call.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Operations.Setup.Tenant;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Util;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph
{
    public class UsageReportingDataCollector
    {
        /// <summary>
        /// The Instance and NonPublic flags select the private generic Collect&lt;T&gt; and not the
        /// public static Collect. CollectByCategory closes this method over each report's
        /// persistence type.
        /// </summary>
        public static MethodInfo CollectMethodInfo = typeof(UsageReportingDataCollector).GetMethod("Collect", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// When the stored last update is still within the validity window, the start date is moved
        /// back this many days, so the most recent week is fetched again.
        /// </summary>
        private const int fallBackDays = 7;
        private UsageReportingConfig _currentItem;
        private UsageReportingConfig.ReportUpdateInfo _reportUpdateInfo;

        /// <summary>
        /// Set when no update info is stored for the current report. It makes GetUrl ask for the
        /// widest range and turns off the date filter in Collect&lt;T&gt;.
        /// </summary>
        bool _isFirstRetrival;
        /// <summary>
        /// Set once in the constructor from the UTC date. It is the upper bound of the day-by-day
        /// loop and the base for the start dates and Aggregate ranges.
        /// </summary>
        private DateTime yesterday;

        /// <summary>
        /// The whole dictionary is replaced by GetSecureScoreControlProfiles each time the o365
        /// category is synced.
        /// </summary>
        public static Dictionary<int, Dictionary<string, double>> secureMaxScore =
          new Dictionary<int, Dictionary<string, double>>();

        /// <summary>
        /// Makes the running check, the deletions and the job start in FullSync happen as one unit
        /// for each caller.
        /// </summary>
        private static object fullSyncLock = new object();

        /// <summary>
        /// Report classes whose aggregate rows can arrive without reportDate. Collect&lt;T&gt;
        /// fills those dates in from the first row's reportRefreshDate.
        /// </summary>
        static HashSet<string> reportDateMissingIssue = new HashSet<string>() {
            nameof(EmailActivityUserCounts),
            nameof(EmailActivityCounts)
        };

        public int tenantId;

        /// <summary>
        /// Returns a status message for the user. When isUserTask is false, the started job is
        /// credited to user id 0 and not to the current delegated user.
        /// </summary>
        public static string FullSync(int tenantId, bool isUserTask = true)
        {
            lock (fullSyncLock)
            {
                var taskInfo = TaskInfo.Get<UsageReportingSyncJob>(tenantId);
                // Only the job of the requested tenantId is checked. If it is running, nothing is
                // deleted or started.
                if (taskInfo.runStatus == TaskRunStatus.Running)
                {
                    Log.Info($"T:{tenantId} Skipped the Usage Reporting FullSync as the sync is already running");
                    return "Please wait... Already sync is in progress...";
                }

                Log.Info($"T:{tenantId} Started the Usage Reporting Data Recollection (Mode:FullSync) Tenant:{tenantId}");
                var tenantsForSync = TenantInfo.GetTenantsForSync(tenantId, false);

                foreach (var tenant in tenantsForSync)
                {
                    // Tenants without advanced reporting are skipped and keep their data.
                    if (!tenant.AdvancedReporting)
                    {
                        Log.Info($"Advanced Reporting Not Enabled for the tenant: {tenant.TenantFriendlyName}|{tenant.TenantId}. So skipping...");
                        continue;
                    }
                    try
                    {
                        Log.Info($"Performing Full Sync for the tenant: {tenant.TenantName}|{tenant.TenantId}");
                        //Delete Old Persisted Data
                        var prefix = "UsageReport-";
                        using (var session = DBService.GetSession())
                        {
                            int moduleId = 1;
                            // Removes cached profile settings whose key starts with the prefix,
                            // scoped to this tenant, module 1 and the tenant-manager profile type.
                            // Only profileId is bound as a parameter; the other values are written
                            // into the query text.
                            var sqlQuery = $"delete from ProfileSettingsCache where (key like '{prefix}%') AND (profileId = :profileId) AND (moduleId = {moduleId}) AND (profileType = {(int) ProfileTypeTenantManager.profileType})";
                            var updateQuery = session.CreateQuery(sqlQuery).SetParameter("profileId", tenant.TenantId);
                            var resultCount = updateQuery.ExecuteUpdate();
                            Log.Info($"T:{tenant.TenantId} resultCount:{resultCount}");
                        }
                        var todayDate = DateTime.Now.Date;
                        // Deletes recent rows from each UsageReport type that has a report config
                        // entry, so the job fetches them again. Types without a config entry are
                        // left alone.
                        foreach (var type in InterfaceUtil.GetImplementedClasses(typeof(UsageReport)))
                        {
                            try
                            {
                                var classname = type.Name;
                                if (UsageReportingConfig.ItemsByType.NotContainsKey(classname))
                                {
                                    continue;
                                }

                                var reportSettings = UsageReportingConfig.ItemsByType[classname];
                                // Rows newer than validity minus 2 days are deleted. For example,
                                // validity 30 gives a threshold of today minus 28 days, and every
                                // row dated after that goes.
                                var deleteThreshold = todayDate.AddDays(-(reportSettings.validity - 2));

                                // Uses reportRefreshDate as the date column if it is one of the
                                // entity's id properties (compared case-insensitively), and
                                // reportDate otherwise.
                                var idProp =
                                        PersistentManager.NHibernatePersistentManager.GetIdProperties(type);
                                var dateProp = "reportRefreshDate";
                                if (!Array.Exists(idProp, element => element.ToLower() == dateProp.ToLower()))
                                {
                                    dateProp = "reportDate";
                                }

                                using (var session = DBService.GetSession())
                                {
                                    // An entity query in which the class name stands for the
                                    // mapped entity. It deletes only this tenant's rows dated
                                    // after the threshold.
                                    var sqlQuery = $"delete from {classname} where {nameof(UsageReport.tenantId)}=:tenantId and {dateProp} > :deletionDate";
                                    var updateQuery = session.CreateQuery(sqlQuery).SetParameter("tenantId", tenant.TenantId).SetParameter("deletionDate", deleteThreshold);

                                    var resultCount = updateQuery.ExecuteUpdate();

                                    Log.Info($"T:{tenant.TenantId} resultCount:{resultCount}");
                                }
                                
                            }
                            catch (Exception e)
                            {
                                // A failure on one report type is logged, and the loop moves on to
                                // the next type.
                                Log.Exception(e, type.Name);
                            }
                        }
                        // Runs after the deletes and before the job is started.
                        CacheManager.Initialize();
                        ProfileSettingsManager.Initialize();
                        TaskManager.Run<UsageReportingSyncJob>(tenant.TenantId, isUserTask ? DelegationContext.User().userId : 0, SyncSourceConfig.GetTaskName<UsageReportingSyncJob>(false), 0, null);
                    }
                    catch (Exception e)
                    {
                        // A failure for one tenant is logged, and the remaining tenants are still
                        // processed.
                        Log.Exception(e, $"{tenant.TenantName}|{tenant.TenantId}");
                    }
                }
            }
            // This message is returned even when every tenant was skipped or failed.
            return "Your data will be refreshed shortly...";
        }

        /// <summary>
        /// Runs as the body of the usage reporting task and reports its outcome through the current
        /// task context, which it starts and finishes itself.
        /// </summary>
        public static void Collect(int tenantId)
        {
            var current = TaskContext.GetCurrent();
            try
            {
                current.Start();

                var tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId, false);
                Log.Info($"T:{tenantId} Preparing usage reporting sync for {tenantInfo.TenantFriendlyName}");

                // If the service application is missing, one setup attempt is made and its status
                // is tracked. If the application is still missing after that, the task ends with
                // Error before any category is queued.
                if (ServiceApplicationInfoCache.Get(tenantId, ServiceApplicationName.ZalmeVanServiceApplication) == null)
                {
                    Log.Info($"T:{tenantId} ServiceApp Not Available for TenantId:{tenantId}. Trying to create now...");
                    var setupStatus =
                            ServiceAppManagement.GetZalmevanServiceApplicationManagement(tenantId).Setup();
                    Tracker.UpdateAppEvent("UsageReporting-ServiceApp-Creation", setupStatus.ToString());
                    if (ServiceApplicationInfoCache.Get(tenantId, ServiceApplicationName.ZalmeVanServiceApplication) == null)
                    {
                        Log.Info($"T:{tenantId} ServiceApp creation error for TenantId:{tenantId}. So Skipping Data Collection");
                        current.Finish(TaskResult.Error);
                        return;
                    }
                }

                // Queues all six category tasks first, so each one is visible before it runs. Each
                // category then runs under its own task context, which the using block sets for
                // the call only.
                QueueAllModules(tenantId,current.executedBy);
                foreach (var category in UsageReportingConfig.Items.Keys)
                {
                    try
                    {
                        using (TaskContext.SetTaskContext(GetTask(tenantId, category)))
                        {
                            // A new instance is made for each category, so no per-report state is
                            // carried from one category to the next.
                            var usageReportingDataCollector = new UsageReportingDataCollector(tenantId);
                            usageReportingDataCollector.CollectByCategory(category);
                        }
                    }
                    catch (Exception e)
                    {
                        // A category that throws is logged and the next category still runs. The
                        // outer task is still finished with Success.
                        Log.Exception(e);
                    }
                }
                current.Finish(TaskResult.Success);
            }
            catch (Exception e)
            {
                current.Finish(TaskResult.Error);
                Log.Exception(e);
            }
            
        }

        /// <summary>
        /// Maps a sync category to the task of its job type. For any other category it logs an
        /// error and returns null.
        /// </summary>
        public static TaskInfo GetTask(int tenantId, SyncType category)
        {
            if (category == SyncType.teams)
                return TaskInfo.Get<TeamsUsageSyncJob>(tenantId);
            if (category == SyncType.yammer)
                return TaskInfo.Get<YammerSyncJob>(tenantId);
            if (category == SyncType.o365)
                return TaskInfo.Get<O365UsageSyncJob>(tenantId);
            if (category == SyncType.odb)
                return TaskInfo.Get<OneDriveSyncJob>(tenantId);
            if (category == SyncType.spo)
                return TaskInfo.Get<SharePointUsageSyncJob>(tenantId);
            if (category == SyncType.exch)
                return TaskInfo.Get<ExchangeUsageSyncJob>(tenantId);

            Log.Error($"T:{tenantId} Unhandled Category: {category}");
            return null;
        }


        /// <summary>
        /// Prepares a new run of each category task, with the task name from GetTaskName(true), and
        /// queues it under the given initiator.
        /// </summary>
        public static void QueueAllModules(int tenantId,long initiator)
        {
            TaskInfo.Get<TeamsUsageSyncJob>(tenantId).PrepareNew(initiator, SyncSourceConfig.GetTaskName<TeamsUsageSyncJob>(true)).Queue(initiator);
            TaskInfo.Get<YammerSyncJob>(tenantId).PrepareNew(initiator, SyncSourceConfig.GetTaskName<YammerSyncJob>(true)).Queue(initiator);
            TaskInfo.Get<O365UsageSyncJob>(tenantId).PrepareNew(initiator, SyncSourceConfig.GetTaskName<O365UsageSyncJob>(true)).Queue(initiator);
            TaskInfo.Get<OneDriveSyncJob>(tenantId).PrepareNew(initiator, SyncSourceConfig.GetTaskName<OneDriveSyncJob>(true)).Queue(initiator);
            TaskInfo.Get<ExchangeUsageSyncJob>(tenantId).PrepareNew(initiator, SyncSourceConfig.GetTaskName<ExchangeUsageSyncJob>(true)).Queue(initiator);
            TaskInfo.Get<SharePointUsageSyncJob>(tenantId).PrepareNew(initiator, SyncSourceConfig.GetTaskName<SharePointUsageSyncJob>(true)).Queue(initiator);
        }

        /// <summary>
        /// Checks whether a usage reporting job may start. The access check with the full Graph
        /// scope comes first and can return its own result.
        /// </summary>
        public static TaskResult CanStart<T>(int tenantId, SyncType syncType, Dictionary<string, object> taskData)
            where T : IPeriodicTask
        {
            var taskResult = new TaskResult();
            if (!Office365SyncControl.HasAccessToRun<UsageReportingDataCollector>(tenantId,ref taskResult, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId)))
                return taskResult;
            
            // Tenant 0 is handed to TenantInfo.Start<T> together with the current delegated user
            // id.
            if (tenantId == 0)
                return TenantInfo.Start<T>(DelegationContext.GetCurrentContext().userId, taskData);

            var tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId, false);
            // For a real tenant the result is a success only if advanced reporting is enabled;
            // otherwise it carries an explanatory message.
            if (!tenantInfo.AdvancedReporting)
                taskResult.message = "Advanced Reporting not enabled";
            else
                taskResult.isSuccess = true;
            return taskResult;
        }

        /// <summary>
        /// Runs a single category in whatever task context is current. Any exception is logged and
        /// not passed on.
        /// </summary>
        public static void CollectByCategory(int tenantId, SyncType category)
        {
            try
            {
                var tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId, false);
                Log.Info($"T:{tenantId} Preparing {category} sync for {tenantInfo.TenantFriendlyName}");

                var usageReportingDataCollector = new UsageReportingDataCollector(tenantId);
                usageReportingDataCollector.CollectByCategory(category);
            }
            catch (Exception e)
            {
                Log.Exception(e, "");
            }
        }

        public UsageReportingDataCollector(int tenantId)
        {
            this.tenantId = tenantId;
            yesterday = DateTime.UtcNow.Date.AddDays(-1);
        }

        /// <summary>
        /// Collects every configured report of one category. It starts and finishes the current
        /// task, except when the service application is missing; in that case it returns before
        /// Start.
        /// </summary>
        private void CollectByCategory(SyncType category)
        {
            try
            {
                if (ServiceApplicationInfoCache.Get(tenantId, ServiceApplicationName.ZalmeVanServiceApplication) == null)
                {
                    Log.Info($"T:{tenantId} ServiceApp Not Available for TenantId:{tenantId}. So Skipping Data Collection for {category}");
                    return;
                }

                Log.Info($"T:{tenantId} Syncing Usage Reporting Data:{category} for tenant {tenantId}/{ScopeInfoCache<TenantInfo>.Get(tenantId, false).TenantFriendlyName}");
                TaskContext.GetCurrent().Start();
                if (category == SyncType.o365)
                    GetSecureScoreControlProfiles(tenantId);
                foreach (var item in UsageReportingConfig.Items[category].Values)
                {
                    // Per-report state is cleared first, so nothing from the previous report leaks
                    // into this one.
                    _isFirstRetrival = false;
                    _currentItem = null;
                    _reportUpdateInfo = null;
                    Log.Info($"T:{tenantId} Starting {item.persistenceClass}...");

                    _currentItem = item;
                    _reportUpdateInfo = item.GetReportUpdateInfo(tenantId);
                    // No stored info counts as a first retrieval. The start is yesterday minus 27
                    // days, and since Collect<T> adds a day before the first fetch, fetching
                    // begins at yesterday minus 26.
                    if (_reportUpdateInfo == null)
                    {
                        _isFirstRetrival = true;
                        _reportUpdateInfo = new UsageReportingConfig.ReportUpdateInfo();
                        _reportUpdateInfo.lastUpdateTime = yesterday.AddDays(-27);
                    }
                    else if ((DateTime.Now.Date - _reportUpdateInfo.lastUpdateTime).TotalDays >= _currentItem.validity - 3)
                    {
                        _reportUpdateInfo.lastUpdateTime = yesterday.AddDays(-(_currentItem.validity - 3));
                    }
                    else
                    {
                        // A recent start is moved back by fallBackDays. With validity 30 and a
                        // last update 10 days ago, 10 < 27 holds, so the start becomes 17 days
                        // ago.
                        _reportUpdateInfo.lastUpdateTime = _reportUpdateInfo.lastUpdateTime.AddDays(-fallBackDays);
                    }

                    // The report type is known only at run time, so Collect<T> is invoked through
                    // reflection. It catches its own exceptions, so the loop continues to the next
                    // report.
                    GenericUtil.InvokeGenericMethod(CollectMethodInfo, item.persistenceType, this);
                }
                TaskContext.GetCurrent().Finish(TaskResult.Success);

            }
            catch (Exception e)
            {
                Log.Exception(e);
                TaskContext.GetCurrent().Finish(TaskResult.Error);
            }

        }

        /// <summary>
        /// Writes the fetched profiles into a new partition before the old partition is deleted,
        /// then reloads secureMaxScore from the stored data.
        /// </summary>
        private static void GetSecureScoreControlProfiles(int tenantId)
        {
            MultiTenantTableManager.CreateNewPartition<SecureScoreControlProfiles>(tenantId);

            GraphDataCollector.CollectData<SecureScoreControlProfiles>(tenantId, MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId) + "security/secureScoreControlProfiles?$select=id,maxScore");

            MultiTenantTableManager.DeleteOldPartition<SecureScoreControlProfiles>(tenantId);

            secureMaxScore = SecureScoreControlProfiles.getMaxScore(tenantId);
        }

        /// <summary>
        /// Fetches one report type starting the day after _reportUpdateInfo.lastUpdateTime. For
        /// Latest, Aggregate, AppendLatest and Top the outer loop runs once; other fetch types
        /// repeat day by day until yesterday is fetched.
        /// </summary>
        private void Collect<T>() where T : UsageReport
        {
            bool anyUpdate = false;
            var fetchDate = _reportUpdateInfo.lastUpdateTime;
            // Partitioned types are written into a new partition. The partitionId descriptor is
            // read from a fresh instance made by the parameterless constructor.
            var isPartitioned = typeof(IPartitionRecord).IsAssignableFrom(typeof(T));
            PropertyDescriptor partitionIdProperty = null;
            if (isPartitioned)
            {
                MultiTenantTableManager.CreateNewPartitionForType(typeof(T), tenantId);
                partitionIdProperty = TypeDescriptor.GetProperties(Activator.CreateInstance(typeof(T)))[nameof(IPartitionRecord.partitionId)];
            }
            // Holds the newest reportRefreshDate seen so far. It becomes the saved progress for
            // this report.
            var latestReportRefreshDate = fetchDate;
            var lastSavedUpdateTime = fetchDate;
            GraphResponse<T> response = null;

            try
            {
                do
                {
                    // The date advances before the fetch. Starting from yesterday minus 3, the
                    // days fetched are yesterday minus 2, yesterday minus 1 and yesterday; then
                    // fetchDate < yesterday is false and the loop ends.
                    fetchDate = fetchDate.AddDays(1);

                    TaskContext.GetCurrent().UpdateClients("Getting Usage Statistics", "Fetching for " + fetchDate, "Updating " + typeof(T).Name.CamelCaseToSpaceSeparated());
                    var url = GetUrl(fetchDate);
                    // A null URL skips the fetch for that day, but the progress save and the pause
                    // check below still run.
                    if (url != null)
                    {
                        do //Note: While have pagination
                        {
                            response = GraphClient.GetUsageReport<T>(tenantId, url, _currentItem.isBeta);
                            // An HTTP error ends this report at once. Progress saved for earlier
                            // days remains, and for partitioned types the old partition is not
                            // deleted.
                            if (response.error != null)
                            {
                                Log.Error($"T:{tenantId} httpError: {response.status} error:{response.error.ToJsonString()}");
                                Tracker.UpdateAppEvent("HttpError-UsageReportingCollector-" + typeof(T).Name, $"{_reportUpdateInfo.lastUpdateTime} || {response?.error.ToJsonString()}", response?.status);
                                return;
                            }

                            var tmpList = response.value;

                            if (reportDateMissingIssue.Contains(_currentItem.persistenceClass)
                                && _currentItem.fetchType == FetchType.Aggregate && tmpList.Any())
                            {
                                // When the first row has no reportDate, rows are dated backwards
                                // from its refresh date: row 0 gets day R, row 1 gets R minus 1,
                                // and so on.
                                var firstItem = tmpList[0];
                                if (firstItem.reportDate == null)
                                {
                                    int index = 0;
                                    foreach (var t in tmpList)
                                    {
                                        t.reportDate = firstItem.reportRefreshDate.AddDays(-index);
                                        index++;
                                    }
                                }
                            }

                            //Note: Filter only after the given date
                            if (!_isFirstRetrival && _currentItem.fetchType == FetchType.Aggregate)
                            {
                                // After the first retrieval, Aggregate responses keep only rows on
                                // or after fetchDate. PreTransform is run on every row inside the
                                // filter.
                                tmpList = response.value.FindAll((t) =>
                                {
                                    t.PreTransform();
                                    return t.reportDate != null ? t.reportDate >= fetchDate : t.reportRefreshDate >= fetchDate;
                                });
                            }

                            if (tmpList != null)
                            {
                                foreach (var res in tmpList)
                                {
                                    // Team activity rows are not stored themselves. Their nested
                                    // userCounts are stored, filtered the same way, and only the
                                    // refresh date of the parent row is tracked.
                                    if (res is TeamsTeamActivityCounts teamsTeamActivityDetail)
                                    {
                                        if (!_isFirstRetrival && _currentItem.fetchType == FetchType.Aggregate)
                                        {
                                            teamsTeamActivityDetail.userCounts = teamsTeamActivityDetail.userCounts.FindAll(t => t.reportDate >= fetchDate);
                                        }
                                        foreach (var teamsTeamActivityCounts in teamsTeamActivityDetail.userCounts)
                                        {
                                            teamsTeamActivityCounts.tenantId = tenantId;
                                            DBService.TryInsertOrUpdate(teamsTeamActivityCounts);
                                        }
                                        if (res.reportRefreshDate > latestReportRefreshDate)
                                            latestReportRefreshDate = res.reportRefreshDate;
                                    }

                                    else
                                    {
                                        res.tenantId = tenantId;
                                        res.Transform();

                                        // Aggregate rows that still lack a reportDate after
                                        // Transform are neither stored nor counted toward the
                                        // latest refresh date.
                                        if (_currentItem.fetchType == FetchType.Aggregate && res.reportDate == null) //Note: To handle no report date columns.
                                        {
                                            continue;
                                        }

                                        if (isPartitioned)
                                            partitionIdProperty.SetValue(res,
                                                MultiTenantTableManager.GetUpdatingPartitionId<Office365ActivationsUserDetail>(tenantId));
                                        // AppendLatest stores only rows refreshed after the last
                                        // saved update time.
                                        if (_currentItem.fetchType == FetchType.AppendLatest)
                                        {
                                            if (_reportUpdateInfo.lastUpdateTime < res.reportRefreshDate)
                                                DBService.TryInsertOrUpdate(res);
                                        }
                                        else
                                        {
                                            DBService.TryInsertOrUpdate(res);
                                        }
                                        if (res.reportRefreshDate > latestReportRefreshDate)
                                            latestReportRefreshDate = res.reportRefreshDate;
                                    }
                                }
                                // Pages are followed through nextLink until the service returns
                                // none.
                                url = response.nextLink;
                            }
                            else
                            {
                                url = null;
                            }
                        } while (url != null); //Note: While have pagination
                    }
                    // Progress is saved after each day only if it moved, so a pause or a later
                    // failure resumes from the last saved day.
                    lastSavedUpdateTime = latestReportRefreshDate;
                    if (lastSavedUpdateTime != _reportUpdateInfo.lastUpdateTime)
                    {
                        anyUpdate = true;
                        _reportUpdateInfo.lastUpdateTime = lastSavedUpdateTime;
                        _currentItem.SetReportUpdateInfo(tenantId, _reportUpdateInfo);
                    }
                    // The pause flag of the sync job is checked once per day, after progress is
                    // saved.
                    if (TaskSettings.For<UsageReportingSyncJob>().isPaused)
                    {
                        break;
                    }

                } while (!_currentItem.fetchType.EqualsAnyOf(FetchType.Latest, FetchType.Aggregate, FetchType.AppendLatest,
                             FetchType.Top) && fetchDate < yesterday);


                // Old partitions are removed only after the loop ends without an error.
                if (isPartitioned)
                    MultiTenantTableManager.DeleteOldPartitionForType(typeof(T), tenantId);
            }
            catch (Exception e)
            {
                // Exceptions are logged and tracked together with any Graph error from the last
                // response, and nothing is rethrown.
                Log.Exception(e);
                Tracker.UpdateAppEvent($"T:{tenantId} Error-UsageReportingCollector-{typeof(T).Name}", e.Message);
                if (response?.error != null)
                {
                    Tracker.UpdateAppEvent($"T:{tenantId} Error-UsageReportingCollector-{typeof(T).Name}", response?.error.ToJsonString(), response?.status);
                }
            }
        }

        /// <summary>
        /// Builds the relative request URL for the current report and date. It returns null when no
        /// branch applies, for example Daily without reqParams.
        /// </summary>
        private string GetUrl(DateTime fetchDate)
        {
            if (_currentItem.fetchType == FetchType.Daily)
            {
                var formattedDate = fetchDate.ToString("yyyy-MM-dd");
                if (_currentItem.reqParams != null)
                    return "/" + _currentItem.endpoint +
                           _currentItem.reqParams.FormatWith(formattedDate);
            }

            if (_currentItem.fetchType == FetchType.Latest)
            {
                return "/" + _currentItem.endpoint;
            }

            if (_currentItem.fetchType == FetchType.Aggregate)
            {
                // First retrievals ask for 180 days. Otherwise the smallest range covering the gap
                // to yesterday is used: a fetchDate of yesterday minus 10 gives a gap of 10, so
                // the range is 30.
                int range = 180;
                if (!_isFirstRetrival)
                {
                    var diffDate = yesterday.Subtract(fetchDate).TotalDays;

                    if (diffDate < 7)
                        range = 7;
                    else if (diffDate < 30)
                        range = 30;
                    else if (diffDate < 90)
                        range = 90;
                }

                return "/" + _currentItem.endpoint +
                       _currentItem.reqParams.FormatWith(range);
            }

            if (_currentItem.fetchType == FetchType.AppendLatest)
            {
                // The parameters are appended as they stand, with no date or range filled in.
                if (_currentItem.reqParams.IsNullOrEmpty())
                    return "/" + _currentItem.endpoint;
                else
                    return "/" + _currentItem.endpoint + _currentItem.reqParams;
            }

            if (_currentItem.fetchType == FetchType.Top)
            {
                // The first retrieval of a Top report asks for the plain endpoint. Later runs pass
                // the fetch date through reqParams.
                if (_isFirstRetrival)
                    return "/" + _currentItem.endpoint;
                return "/" + _currentItem.endpoint + _currentItem.reqParams.FormatWith(fetchDate.ToString("yyyy-MM-dd"));
            }

            return null;
        }

    }
}
