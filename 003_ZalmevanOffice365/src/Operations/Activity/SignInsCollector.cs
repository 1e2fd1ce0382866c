/*
 * Collects a tenant's Microsoft Graph sign-in records and then its risk detections, resuming
 * across periodic runs from a per-tenant AzureSignInCollectionInfo record. FetchAzureSignIns
 * builds a collector, loads or seeds that record with GetLastSyncedTime, pages sign-ins into the
 * database with CollectSignInData, and pages risk detections with CollectRiskDetectionData when
 * sign-ins are or were available. The record is saved after each page, so its time bounds and
 * pending next link let an interrupted window be resumed or rebuilt. Config overrides and the
 * event-type filter live in static fields that every constructor call rewrites.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using Zalmevan.Office365.Operations.Activity.Configurations;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Zalmevan.Office365.Operations.Activity
{
    /// <summary>
    /// Drives one collection run for one tenant; instances are created only inside
    /// FetchAzureSignIns, which fixes the call order.
    /// </summary>
    public class SignInsCollector
    {
        /// <summary>
        /// Placeholders: {0} Graph base URL, {1} event-type filter, {2} inclusive lower
        /// createdDateTime bound, {3} exclusive upper bound.
        /// </summary>
        public static string AzureSignInsEndpointFormat = "{0}/auditLogs/signIns?&$filter= {1} and createdDateTime ge {2} and createdDateTime lt {3}";
        /// <summary>
        /// With both filters below the result reads signInEventTypes/any(t: t eq 'InteractiveUser'
        /// or t eq 'nonInteractiveUser' or ...); the interactive-only form passes an empty second
        /// argument.
        /// </summary>
        public static string SignInsFilterFormat = "signInEventTypes/any(t: {0} {1})";
        public static string InteractiveEventFilter = "t eq 'InteractiveUser'";
        public static string AllEventsFilter = "or t eq 'nonInteractiveUser' or t eq 'managedIdentity' or t eq 'servicePrincipal'";

        private readonly int tenantId;
        private readonly Guid tenantGuid;
        /// <summary>
        /// Context of the running periodic task; supplies the first-execution and user-task flags
        /// and receives progress messages and the final result.
        /// </summary>
        private TaskInfo taskInfo;

        private static int azureSignInRetentionTime = 30; // Retrieve Azure Sign-In data for the last 30 days
        private static int azureSignInLatencySetter = 90; // Get Azure Sign-In instances before 90 minutes
        /// <summary>
        /// Hours to wait before asking Graph again after sign-ins were reported unavailable for the
        /// tenant's license.
        /// </summary>
        private static int azureADPremiumOrB2CLicenseCheckDuration = 24;

        /// <summary>
        /// Static, so the filter chosen by the most recent constructor call is what
        /// CollectSignInData formats into its queries.
        /// </summary>
        public static string SignInsEndPointFilter;
        /// <summary>
        /// Builds a new dictionary on each read, so no caller shares or alters another's header
        /// set.
        /// </summary>
        public static Dictionary<string, string> preferHeader { get => new Dictionary<string, string>() { { "Prefer", "include-unknown-enum-members" } }; }
        /// <summary>
        /// Per-tenant progress record loaded or seeded by GetLastSyncedTime; both collectors read
        /// and change it and save it with Put.
        /// </summary>
        AzureSignInCollectionInfo azureSignInCollectionInfo;

        /// <summary>
        /// True when the stored record asked for a full resync; it bypasses the 24-hour license
        /// skip in CollectSignInData.
        /// </summary>
        private bool fullSyncForPast30DaysAllEventSignIns = false;
        /// <summary>
        /// Sign-in count from this run, added to the risk count in the final task result.
        /// </summary>
        private int totalCollectedDataCount;

        /// <summary>
        /// How many consecutive passes with no values, while a next link is pending, the sign-in
        /// loop tolerates before stopping.
        /// </summary>
        private static int signInsDataLossRetry = 3;
        /// <summary>
        /// Selects TryInsertOrUpdate over a plain Insert when rows from the same window may already
        /// be stored.
        /// </summary>
        private bool useTryInsertOrUpdate = false;

        /// <summary>
        /// Config values are written into static fields, so an override persists for later
        /// collectors in the same process even when a later read finds no key.
        /// </summary>
        private SignInsCollector(int tenantId)
        {
            this.tenantId = tenantId;
            this.tenantGuid = ExceptionUtil.JustTry(() => ScopeInfoCache<Setup.Tenant.TenantInfo>.GetScopeGuid(this.tenantId));
            taskInfo = TaskContext.GetCurrent();
            if (AppConfig.HasConfig("signInsCollectionDelay"))
            {
                azureSignInLatencySetter = AppConfig.ReadConfig<int>("signInsCollectionDelay");
                Log.Info($"Warning: Sign-Ins Log will be collected with {azureSignInLatencySetter} minutes delay.");
            }
            if (AppConfig.HasConfig("signInsDataLossRetry"))
            {
                signInsDataLossRetry = AppConfig.ReadConfig<int>("signInsDataLossRetry");
                Log.Info($"SignInsDataLossRetry: {signInsDataLossRetry}");
            }

            // The filter is chosen per tenant but stored statically; when the setting is off the
            // result is signInEventTypes/any(t: t eq 'InteractiveUser' ).
            if (AzureSignInsSettings.ShouldCollectAllEventTypesSignIns(this.tenantId))
            {
                SignInsEndPointFilter = SignInsFilterFormat.FormatWith(InteractiveEventFilter, AllEventsFilter);
                Log.Info($"T:{tenantId}, SignIns data will be collect for all event types");
            }
            else
            {
                SignInsEndPointFilter = SignInsFilterFormat.FormatWith(InteractiveEventFilter, "");
                Log.Info($"T:{tenantId}, SignIns data will be collect only for interactive event type.");
            }
            if (AppConfig.HasConfig("signInsCollectionDays"))
            {
                azureSignInRetentionTime = AppConfig.ReadConfig<int>("signInsCollectionDays");
                Log.Info($"AzureSignInRetentionTime: {azureSignInRetentionTime}");
            }
        }

        /// <summary>
        /// Loads the stored progress record, or seeds a new one when none exists or a full resync
        /// was requested, and sets fullSyncForPast30DaysAllEventSignIns and useTryInsertOrUpdate
        /// for the run. In the record, NewestSignInsFetchedTime is used as the inclusive lower
        /// createdDateTime bound of the next query and OldestSignInsFetchedTime as its exclusive
        /// upper bound.
        /// </summary>
        private AzureSignInCollectionInfo GetLastSyncedTime(int tenantId)
        {
            // With the default of 30 days this is the current moment thirty days back; a seeded
            // record uses it as the lower bound for both sign-ins and risk detections.
            DateTime rentationDate = DateTime.UtcNow.AddDays(-azureSignInRetentionTime);
            azureSignInCollectionInfo = AzureSignInCollectionInfo.Get(tenantId);

            if (azureSignInCollectionInfo == null || (azureSignInCollectionInfo != null && azureSignInCollectionInfo.doFullSync))
            {
                fullSyncForPast30DaysAllEventSignIns = azureSignInCollectionInfo?.doFullSync ?? false;
                // On the task's first execution plain inserts are used; on any later run a reseed
                // may overlap rows already stored.
                useTryInsertOrUpdate = !taskInfo.isFirstExecution;

                Log.Info(fullSyncForPast30DaysAllEventSignIns ? $"T:{tenantId}, Azure SignIns full sync to collect past {azureSignInRetentionTime} all events signins." : $"T:{tenantId}, Initial Azure SignIns Sync.");

                // The seeded window runs from the retention date up to now minus the collection
                // delay, for example now-30 days to now-90 minutes, with no pending next links and
                // both availability flags false; doFullSync is cleared so the resync is done once.
                azureSignInCollectionInfo = new AzureSignInCollectionInfo(tenantId)
                {
                    OldestSignInsFetchedTime = DateTime.UtcNow.AddMinutes(-azureSignInLatencySetter),
                    NewestSignInsFetchedTime = rentationDate,
                    ToCollectUpto = rentationDate,
                    SignInsNextLink = "",
                    isSignInsRetrieved = false,
                    LastRiskDetectionUpdatedDateTime = rentationDate,
                    RiskDetectionNextLink = "",
                    isRiskDetected = false,
                    doFullSync = false
                };
                AzureSignInCollectionInfo.Put(azureSignInCollectionInfo);
            }
            else
            {
                // For an existing record the insert mode follows isBackground.
                useTryInsertOrUpdate = azureSignInCollectionInfo.isBackground;

                // These branches only log which case applies; the window itself is built from the
                // stored bounds in CollectSignInData.
                if (!azureSignInCollectionInfo.SignInsNextLink.IsNullOrEmpty())
                    Log.Info($"T: {tenantId}, Last sync was incompleted, Fetch Azure Sign Ins for the period, {azureSignInCollectionInfo.ToCollectUpto} --> {azureSignInCollectionInfo.OldestSignInsFetchedTime}, isBackground:{azureSignInCollectionInfo.isBackground}");
                else if (DateTime.UtcNow.Subtract(azureSignInCollectionInfo.NewestSignInsFetchedTime).Days >= azureSignInRetentionTime)
                    Log.Info($"T: {tenantId}..Fetching Azure Sign Ins data for past {azureSignInRetentionTime} days, isBackground:{azureSignInCollectionInfo.isBackground}");
                else
                    Log.Info($"T: {tenantId}.. Fetching Azure SignIns after {azureSignInCollectionInfo.NewestSignInsFetchedTime}, isBackground:{azureSignInCollectionInfo.isBackground}");
            }

            return azureSignInCollectionInfo;
        }

        /// <summary>
        /// Builds the relative risk-detection query from azureSignInCollectionInfo, so it must run
        /// after GetLastSyncedTime and after CollectSignInData has moved NewestSignInsFetchedTime,
        /// which caps activityDateTime in both fresh forms.
        /// </summary>
        private string GetAzureRiskDetectionRequest(int tenantId)
        {
            Log.Info("RiskDetection Time : " + azureSignInCollectionInfo.LastRiskDetectionUpdatedDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture));
            // The upper lastUpdatedDateTime bound lags now by the same delay used for sign-ins.
            var fetchLastUpdateTime = DateTime.UtcNow.AddMinutes(-azureSignInLatencySetter);

            // A freshly seeded record sits just past the retention limit, so it lands here; this
            // branch restarts from the retention date and ignores any saved next link.
            if (DateTime.UtcNow.Subtract(azureSignInCollectionInfo.LastRiskDetectionUpdatedDateTime).Days >= azureSignInRetentionTime)
            {
                Log.Info($"T: {tenantId} .. Fetching Risk Detections for past {azureSignInRetentionTime} days");
                var retentionTime = DateTime.UtcNow.AddDays(-azureSignInRetentionTime);
                return $"/identityProtection/riskDetections?" +
                $"&$filter=lastUpdatedDateTime ge {retentionTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture)} and lastUpdatedDateTime lt {fetchLastUpdateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture)} and activityDateTime ge {retentionTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture)} and activityDateTime lt {azureSignInCollectionInfo.NewestSignInsFetchedTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture)}" +
                $"&$select=id,requestId,correlationId,riskType,riskEventType,riskState,riskLevel,riskDetail,source,detectionTimingType,detectedDateTime,lastUpdatedDateTime,activity,location,additionalInfo,activityDateTime,userId,userPrincipalName,userDisplayName";
            }

            Log.Info($"T: {tenantId}.. Fetching Risk Detection after {azureSignInCollectionInfo.LastRiskDetectionUpdatedDateTime}");
            // Otherwise a saved next link is resumed as it is; without one the window runs from
            // the stored risk time to the delayed now.
            return azureSignInCollectionInfo.RiskDetectionNextLink.IsNullOrEmpty() ? $"/identityProtection/riskDetections?" +
                $"&$filter=lastUpdatedDateTime ge {azureSignInCollectionInfo.LastRiskDetectionUpdatedDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture)} and lastUpdatedDateTime lt {fetchLastUpdateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture)} and activityDateTime lt {azureSignInCollectionInfo.NewestSignInsFetchedTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture)}" +
                $"&$select=id,requestId,correlationId,riskType,riskEventType,riskState,riskLevel,riskDetail,source,detectionTimingType,detectedDateTime,lastUpdatedDateTime,activity,location,additionalInfo,activityDateTime,userId,userPrincipalName,userDisplayName" : azureSignInCollectionInfo.RiskDetectionNextLink;
        }

        /// <summary>
        /// One periodic run; the order (load or seed, sign-ins, reporting refresh, risk detections)
        /// matters because each step reads flags and bounds the previous one left in the shared
        /// record.
        /// </summary>
        public static void FetchAzureSignIns(int tenantId)
        {
            SignInsCollector collector = new SignInsCollector(tenantId);

            collector.GetLastSyncedTime(tenantId);

            // Captured first because CollectSignInData overwrites isSignInsRetrieved.
            bool oldLicenseStatusAvailability = collector.azureSignInCollectionInfo.isSignInsRetrieved;
            bool currentLicenseStatusAvailability = collector.CollectSignInData<AzureSignIns>(tenantId);

            collector.UpdateAdvancedReportingInfo(currentLicenseStatusAvailability, oldLicenseStatusAvailability);
            // Equivalent to either flag being true: old false and current false skips risk
            // detection, while a drop from true to false still runs it.
            if (currentLicenseStatusAvailability || (currentLicenseStatusAvailability != oldLicenseStatusAvailability))
            {
                string RiskDetectionEndPoint = collector.GetAzureRiskDetectionRequest(tenantId);
                collector.CollectRiskDetectionData<SignInsRiskDetections>(tenantId, MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId) + RiskDetectionEndPoint);
            }
        }

        /// <summary>
        /// Reinitializes advanced reporting on the task's first run or whenever sign-in
        /// availability flipped, for example old true and current false.
        /// </summary>
        private void UpdateAdvancedReportingInfo(bool currentLicenseStatusAvailability, bool oldLicenseStatusAvailability)
        {
            if (taskInfo.isFirstExecution || (currentLicenseStatusAvailability != oldLicenseStatusAvailability))
                AdvancedReportingInfo.Initialize();
        }

        /// <summary>
        /// Pages sign-ins for the stored window into the database and returns whether Graph allowed
        /// access to sign-ins; a WebException returns false, other exceptions return the flag as
        /// last set. The record is saved after each pass, so a later run resumes from
        /// SignInsNextLink or rebuilds the query from ToCollectUpto and currentBatchEndTime.
        /// </summary>
        private bool CollectSignInData<T>(int tenantId)
            where T : AzureSignIns
        {
            taskInfo.Start();
            GraphResponse<T> graphResponse = null;

            // Background records keep their stored upper bound; otherwise the window ends at now
            // minus the collection delay, leaving the latest minutes for a later run.
            DateTime maxCreatedDate = azureSignInCollectionInfo.isBackground ? azureSignInCollectionInfo.OldestSignInsFetchedTime : DateTime.UtcNow.AddMinutes(-azureSignInLatencySetter);
            // With a pending next link the prior upper bound is kept as the end for a rebuilt
            // query, even though the stored bound is reset to maxCreatedDate just below.
            var currentBatchEndTime = azureSignInCollectionInfo.SignInsNextLink.IsNotNullOrNonEmpty()
                                    ? azureSignInCollectionInfo.OldestSignInsFetchedTime
                                    : maxCreatedDate;
            azureSignInCollectionInfo.OldestSignInsFetchedTime = maxCreatedDate;

            DateTime currentMaxCreatedDate = azureSignInCollectionInfo.OldestSignInsFetchedTime;
            // Running maximum of createdDateTime seen, starting at the current lower bound; it
            // becomes the lower bound of the next query.
            DateTime maxInsertedSignInCreatedDate = azureSignInCollectionInfo.NewestSignInsFetchedTime;
            var secondsToFetch = maxCreatedDate.Subtract(azureSignInCollectionInfo.NewestSignInsFetchedTime);
            int signInsDataCollected = 0, duplicateSignInsCnt = 0;
            // Counts down only on passes with no values and a pending next link.
            var remainingRetryCount = signInsDataLossRetry;
            var dataLossCollectedPreviously = false;
            try
            {
                // Progress text for the span: 2 days 5 hours gives "2 days", 45 days with a 30-day
                // retention gives "30 days", 3 hours 10 minutes gives "3 hours", under a minute
                // gives "few seconds".
                var minutesToFetch = secondsToFetch.Days > 0
                                   ? secondsToFetch.Days >= azureSignInRetentionTime ? $"{azureSignInRetentionTime} days" : $"{secondsToFetch.Days} days"
                                   : secondsToFetch.Hours > 0 ? $"{secondsToFetch.Hours} hours" : secondsToFetch.Minutes > 0 ? $"{secondsToFetch.Minutes} minutes" : "few seconds";
                bool continueLoop = true;
                do
                {
                    string endPoint;
                    // A fresh query adds one second to the lower bound and copies that bound into
                    // ToCollectUpto, which stays fixed while next links are followed and anchors
                    // any rebuilt query.
                    if (azureSignInCollectionInfo.SignInsNextLink.IsNullOrEmpty())
                    {
                        endPoint = AzureSignInsEndpointFormat.FormatWith(MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId), SignInsEndPointFilter,
                            azureSignInCollectionInfo.NewestSignInsFetchedTime.AddSeconds(1).ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture),
                            azureSignInCollectionInfo.OldestSignInsFetchedTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture));
                        azureSignInCollectionInfo.ToCollectUpto = azureSignInCollectionInfo.NewestSignInsFetchedTime;
                    }
                    else
                        endPoint = azureSignInCollectionInfo.SignInsNextLink;

                    // After an earlier scheduled run found sign-ins unavailable, Graph is not
                    // asked again until 24 hours past lastSyncTime: 5 hours later this returns
                    // false with no request, 30 hours later it queries. A missing lastSyncTime
                    // counts as zero hours and also skips; first executions and user tasks always
                    // query.
                    if (!fullSyncForPast30DaysAllEventSignIns && !taskInfo.isFirstExecution && !taskInfo.isUserTask && !azureSignInCollectionInfo.isSignInsRetrieved)
                    {
                        var lastSyncTime = azureSignInCollectionInfo.lastSyncTime ?? DateTime.UtcNow;
                        var lastLicenseChecked = DateTime.UtcNow.Subtract(lastSyncTime).TotalHours;
                        if (lastLicenseChecked < azureADPremiumOrB2CLicenseCheckDuration)
                        {
                            Log.Info("Sign In License Requirement Check skipped as the last license checked time span < 24");
                            taskInfo.UpdateClients("Requires Azure AD Premium license");
                            return azureSignInCollectionInfo.isSignInsRetrieved;
                        }
                    }

                    Log.Info($"T:{tenantId}  EndPoint : {endPoint}");
                    graphResponse = GraphClient.GetGraphData<T>(tenantId, endPoint, headers: preferHeader);
                    // This Forbidden error is treated as a missing license; lastSyncTime is stored
                    // to start the 24-hour wait and the run ends returning false.
                    if (graphResponse != null && graphResponse.status == (int)HttpStatusCode.Forbidden
                        && graphResponse.error.ToString().Contains("Authentication_RequestFromNonPremiumTenantOrB2CTenant"))
                    {
                        azureSignInCollectionInfo.isSignInsRetrieved = false;
                        Log.Info($"Required license for Sign Ins is not available for T: {tenantId}");
                        taskInfo.UpdateClients("Requires Azure AD Premium license");
                        azureSignInCollectionInfo.lastSyncTime = DateTime.UtcNow;
                        AzureSignInCollectionInfo.Put(azureSignInCollectionInfo);
                        return azureSignInCollectionInfo.isSignInsRetrieved;
                    }
                    else if (graphResponse != null && (graphResponse.status == (int)HttpStatusCode.Gone || graphResponse.status == (int)HttpStatusCode.BadRequest && graphResponse.error.ToString().Contains("skip token is null",StringComparison.OrdinalIgnoreCase))) // Expired skip token status
                    {
                        // Reached on any Gone status or on a BadRequest whose error mentions a
                        // null skip token, because && binds tighter than ||.
                        Log.Info($"Invalid or expired Skip Token Retrieved ({graphResponse.status}). Updating the Graph Request ...");
                        // The stale link is cleared and saved before retrying, so an interrupted
                        // run restarts from the bounds instead of the expired token.
                        azureSignInCollectionInfo.SignInsNextLink = "";
                        AzureSignInCollectionInfo.Put(azureSignInCollectionInfo);

                        // The rebuilt query spans ToCollectUpto plus one second to
                        // currentBatchEndTime, the end reached by the last processed page;
                        // isSignInsRetrieved is left unchanged on this path.
                        endPoint = AzureSignInsEndpointFormat.FormatWith(MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId), SignInsEndPointFilter,
                            azureSignInCollectionInfo.ToCollectUpto.AddSeconds(1).ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture),
                            currentBatchEndTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture));

                        graphResponse = GraphClient.GetGraphData<T>(tenantId, endPoint, headers: preferHeader);
                    }
                    else
                        azureSignInCollectionInfo.isSignInsRetrieved = true;

                    // Any nonzero status, including one from the rebuilt request, is logged as a
                    // failure; processing still goes on with whatever values the response holds.
                    if (graphResponse != null && graphResponse.status != 0)
                        Log.Error($"T:{tenantId}  Failed Request : {graphResponse.status} : {graphResponse.ToJsonString(true)}");

                    if (graphResponse != null && graphResponse.value != null)
                    {
                        // A final page with no next link and 1 to 999 records is dropped the first
                        // time: the lower bound is reset to ToCollectUpto and the remaining window
                        // up to OldestSignInsFetchedTime is re-queried as a fresh filter. The next
                        // such page is accepted because the flag is then true. continue jumps to
                        // the while test, which still holds true from the prior pass, and skips
                        // the save below.
                        if (!dataLossCollectedPreviously && graphResponse.nextLink.IsNullOrEmpty() && graphResponse.value.Count > 0 && graphResponse.value.Count < 1000)
                        {
                            dataLossCollectedPreviously = true; // to avoid data loss while collecting
                            azureSignInCollectionInfo.SignInsNextLink = "";
                            azureSignInCollectionInfo.NewestSignInsFetchedTime = azureSignInCollectionInfo.ToCollectUpto;
                            continue;
                        }
                        dataLossCollectedPreviously = false;

                        foreach (T cloudLogin in graphResponse.value)
                        {
                            cloudLogin.TenantId = tenantId;
                            cloudLogin.Transform();

                            // A login counts as external when its resource tenant differs from
                            // this tenant's GUID and crossTenantAccessTypeCode is not 1.
                            cloudLogin.isExternalLogin = ExceptionUtil.JustTry(() =>
                                (cloudLogin.resourceTenantId != tenantGuid) && cloudLogin.crossTenantAccessTypeCode != 1);

                            if (maxInsertedSignInCreatedDate < cloudLogin.createdDateTime)
                                maxInsertedSignInCreatedDate = cloudLogin.createdDateTime;

                            // Overwritten by each record, so after the page it holds the last
                            // record's createdDateTime, which becomes the page's end bound.
                            currentMaxCreatedDate = cloudLogin.createdDateTime;

                            // A false result is counted and logged as a duplicate and skips rule
                            // execution.
                            bool insertStatus = useTryInsertOrUpdate ? DBService.TryInsertOrUpdate(cloudLogin) : DBService.Insert(cloudLogin, true);

                            if (!insertStatus)
                            {
                                duplicateSignInsCnt++;
                                Log.Enabled($"Duplicate Sign Ins Found : {cloudLogin.id} at {cloudLogin.createdDateTime} : Updated {cloudLogin.signInUpdatedDateTime}");
                            }
                            else
                            {
                                // Compares exact runtime type names, so rules run only for plain
                                // AzureSignIns records, not for a subclass used as T.
                                if (cloudLogin.GetType().Name == typeof(AzureSignIns).Name.ToString())
                                {
                                    PuRuleExecution.Execute(cloudLogin, AuditDataSource.Cloud, AuditDataModule.Signins, AuditDataSubModule.SignIn.ToString(), typeof(T),
                                        typeof(T).Name, int.Parse(PuRulesCache.ALL_OPERATION_ID), null, null);
                                }
                            }
                        }

                        signInsDataCollected += graphResponse.value.Count;
                        Log.Info($"T:{tenantId}, Collected {signInsDataCollected} signIns betweem the dates {currentBatchEndTime} and {currentMaxCreatedDate}");
                        // Both the stored upper bound and the rebuild end move to the last record
                        // of this page; the next link, or an empty string when Graph sends none,
                        // is kept for the next pass or run.
                        azureSignInCollectionInfo.OldestSignInsFetchedTime = currentBatchEndTime = currentMaxCreatedDate;
                        azureSignInCollectionInfo.SignInsNextLink = graphResponse.nextLink ?? "";
                    }

                    // While a next link is pending the bounds don't shape the request, and
                    // ToCollectUpto keeps the original lower bound for rebuilds.
                    azureSignInCollectionInfo.NewestSignInsFetchedTime = maxInsertedSignInCreatedDate;
                    AzureSignInCollectionInfo.Put(azureSignInCollectionInfo);
                    taskInfo.UpdateClients(azureSignInCollectionInfo.isBackground ? $"Proccessing SignIns on Period:{azureSignInCollectionInfo.ToCollectUpto} to {maxCreatedDate}"
                        : "Retrieved SignIns for the past " + minutesToFetch, $"Processed {signInsDataCollected} signIns");
                    // The retry budget only shrinks while a next link exists and no values came
                    // back; any page with values resets it to signInsDataLossRetry.
                    remainingRetryCount = (graphResponse == null || graphResponse.value == null) && azureSignInCollectionInfo.SignInsNextLink.IsNotNullOrNonEmpty() ? remainingRetryCount - 1 : signInsDataLossRetry;
                    // Keeps going while pages return records, or while a next link remains and
                    // retries are left; a null response with a next link uses up a retry.
                    continueLoop = (TaskSettings.ContinueSync(TaskContext.GetCurrent().taskType, this.tenantId) && graphResponse != null && graphResponse.value != null && graphResponse.value.Count > 0)
                        || (azureSignInCollectionInfo.SignInsNextLink.IsNotNullOrNonEmpty() && remainingRetryCount != 0);
                }
                while (continueLoop);

                // Kept for the final task result reported by CollectRiskDetectionData.
                this.totalCollectedDataCount = signInsDataCollected;

                // Refreshed on each completed loop; it is also the reference time for the 24-hour
                // license wait.
                azureSignInCollectionInfo.lastSyncTime = DateTime.UtcNow;
                AzureSignInCollectionInfo.Put(azureSignInCollectionInfo);

                // An empty next link means the window was fully walked; otherwise the saved link
                // and bounds let the next periodic run resume.
                if (azureSignInCollectionInfo.SignInsNextLink.IsNullOrEmpty())
                {
                    azureSignInCollectionInfo.isCompleted = true;
                    Log.Info($"T:{tenantId}, AzureSignIns data collection completed till {azureSignInCollectionInfo.NewestSignInsFetchedTime}, TotalCollectedData:{this.totalCollectedDataCount}, DuplicateSignIns:{duplicateSignInsCnt}");
                }
                else
                    Log.Info($"T:{tenantId}, AzureSignIns data collection incompleted, Period: {azureSignInCollectionInfo.ToCollectUpto} --> {azureSignInCollectionInfo.OldestSignInsFetchedTime}, It will collect in next periodic sync");

                return azureSignInCollectionInfo.isSignInsRetrieved;
            }
            catch (WebException ex)
            {
                // Network failures report sign-ins as unavailable, which FetchAzureSignIns then
                // compares with the earlier flag.
                Log.Exception(ex, "Network Issue occurred");
                return false;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Exception occurred in Azure SignIns data collection.");
                return azureSignInCollectionInfo.isSignInsRetrieved;
            }
        }


        /// <summary>
        /// Pages risk detections from the given full URL, passes each to
        /// AzureSignIns.updateRiskEvents, and finishes the task with the combined sign-in and risk
        /// count.
        /// </summary>
        public void CollectRiskDetectionData<T>(int tenantId, string endPoint) where T : SignInsRiskDetections
        {
            GraphResponse<T> graphResponse = null;
            int totalRiskDetections = 0;
            // Captured once; each event is compared with this fixed value rather than a running
            // maximum, so the stored time ends as the lastUpdatedDateTime of the last newer event
            // in response order.
            var lastLastUpdatedDateTime = azureSignInCollectionInfo.LastRiskDetectionUpdatedDateTime;
            try
            {
                bool continueLoop;
                do
                {
                    Log.Info($"T:{tenantId}  EndPoint : {endPoint}");

                    graphResponse = GraphClient.GetGraphData<T>(tenantId, endPoint);
                    // An AccessDenied error marks risk detection unavailable and leaves the loop;
                    // the code after the loop still clears the next link, saves, and finishes the
                    // task as successful.
                    if (graphResponse != null && graphResponse.error != null && graphResponse.error.ToString().Contains("AccessDenied"))
                    {
                        azureSignInCollectionInfo.lastSyncTime = DateTime.UtcNow;
                        azureSignInCollectionInfo.isRiskDetected = false;
                        Log.Info($"Risk Detection License is not available");
                        taskInfo.UpdateClients("Requires Azure AD Premium license");
                        break;
                    }
                    // Set for each response without that error, including a null one.
                    azureSignInCollectionInfo.isRiskDetected = true;

                    // Each next link is both saved for resumption and used as the URL of the next
                    // request.
                    if (graphResponse != null && graphResponse.nextLink != null)
                        azureSignInCollectionInfo.RiskDetectionNextLink = endPoint = graphResponse.nextLink;

                    if (graphResponse != null && graphResponse.value != null)
                    {
                        foreach (T riskEvent in graphResponse.value)
                        {
                            riskEvent.TenantId = tenantId;
                            riskEvent.Transform();

                            if (lastLastUpdatedDateTime < riskEvent.lastUpdatedDateTime)
                                azureSignInCollectionInfo.LastRiskDetectionUpdatedDateTime = riskEvent.lastUpdatedDateTime;

                            AzureSignIns.updateRiskEvents(taskInfo.isFirstExecution, riskEvent);
                        }

                        totalRiskDetections += graphResponse.value.Count;
                        // Saved per page so the stored risk time and next link survive an
                        // interruption.
                        AzureSignInCollectionInfo.Put(azureSignInCollectionInfo);
                        if (graphResponse.value.Count > 0)
                            taskInfo.UpdateClients($"{totalRiskDetections} risks are detected ", $"Till {graphResponse.value[graphResponse.value.Count - 1].activityDateTime} ");
                    }

                    // Stops when ContinueSync says so or Graph sends no next link.
                    continueLoop = TaskSettings.ContinueSync(TaskContext.GetCurrent().taskType, this.tenantId) && graphResponse != null && graphResponse.nextLink != null;
                }
                while (continueLoop);

                // Cleared even when ContinueSync stopped early, so the next run rebuilds its query
                // from LastRiskDetectionUpdatedDateTime instead of resuming.
                azureSignInCollectionInfo.RiskDetectionNextLink = "";
                AzureSignInCollectionInfo.Put(azureSignInCollectionInfo);

                // Reports sign-ins from CollectSignInData plus risk detections from this call.
                taskInfo.Finish(new TaskResult(true, totalCollectedDataCount + totalRiskDetections, null));
            }
            catch (WebException ex)
            {
                // On failure only the risk count is reported.
                taskInfo.Finish(new TaskResult(false, totalRiskDetections, null));
                Log.Exception(ex, "Network Issue occurred");
            }
            catch (Exception ex)
            {
                taskInfo.Finish(new TaskResult(false, totalRiskDetections, null));
                Log.Exception(ex, $"Exception in collecting Sign Ins Detection data : {ex.GetBaseException()}");
            }
        }
    }

}
