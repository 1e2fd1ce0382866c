/*
 * Provides maintenance actions for garbage collection, permission and delegation-cache recomputes,
 * update checks, patch and schema runs, and rebuilds of email analytics and statistics. Each
 * routed action carries AllowLocalhostOnly, and some also carry AllowSuperAdminOnly. Most actions
 * pass straight to a static manager and reply with a status string. The heavier ones work on one
 * tenant through the persistence layer: RecomputeAggregatedEmailData wraps its work in the
 * EmailSyncJob task record to report progress and to refuse a run while a sync is active, and
 * UpdateMsgTraceGeoInfo hands off to a static helper that pages through distinct IPs and writes
 * geo columns with raw SQL.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Operations.EmailAnalytics;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Alerting.Delegation;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationsCache;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.ProductAutoUpdate;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Filters.Encode;
using Zalmevan.ProductCore.Helpers.Patch.Hotfix;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Utils;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Threading.Tasks;
using Constants = Zalmevan.ProductCore.AutomatedDataCollection.Constants;
namespace Zalmevan.Office365.Controllers
{
    using Constants = Zalmevan.ProductCore.AutomatedDataCollection.Constants;
    public partial class TestController : ControllerBase
    {
        /// <summary>
        /// Runs a full collection of all generations; if it throws, the exception is logged and the
        /// caller still gets Success.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("collectGarbage")]
        [AllowLocalhostOnly]
        public object CollectGarbage()
        {
            try
            {
                GC.Collect();
            }
            catch (Exception e)
            {
                Log.Exception(e, null, true);
            }
            return "Success";
        }

        [AcceptVerbs("GET")]
        [Route("forceGen2Collection")]
        [AllowLocalhostOnly]
        public object ForceGen2Collection()
        {
            try
            {
                // CompactOnce makes the next blocking gen-2 collection also compact the large
                // object heap, and the runtime then resets the mode to Default.
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                // Generation 2, forced, blocking and compacting, so the setting above takes effect
                // during this call.
                GC.Collect(2, GCCollectionMode.Forced, true, true);
                // Objects whose finalizers run here only become unreachable afterwards, so the
                // second collection is the one that can reclaim them.
                GC.WaitForPendingFinalizers();
                GC.Collect(2, GCCollectionMode.Forced, true, true);
            }
            catch (Exception e)
            {
                Log.Exception(e, null, true);
            }
            return "Success";
        }

        [AcceptVerbs("GET")]
        [Route("enableBackgroundGC")]
        [AllowLocalhostOnly]
        public object EnableBackgroundGC()
        {
            try
            {
                // The helper's boolean decides the reply; a false result and an exception both
                // produce Failed.
                if (Zalmevan.Common.ApplicationGCSettings.EditGCSettings.EnableBackgroundGC())
                    return "DOTNET_gcConcurrent to Enabled";
                return "Failed";
            }
            catch (Exception e)
            {
                Log.Exception(e, null, true);
                return "Failed";
            }
        }

        [AcceptVerbs("GET")]
        [Route("recomputeAlertPolicyPermission")]
        [AllowLocalhostOnly]
        public object recomputeAlertPolicyPermission()
        {
            // Recompute runs synchronously, so the reply is sent only after it finishes;
            // exceptions are not caught here.
            AlertPolicyPermissionManager.Recompute();
            return "Delegated Permission for Alert Policies has been recomputed";
        }

        [AcceptVerbs("GET")]
        [Route("recomputeScheduleReportsPermission")]
        [AllowLocalhostOnly]
        public object recomputeScheduleReportsPermission()
        {
            ScheduleReportPermissionManager.Recompute();
            return "Delegated Permission for Schedule Reports has been recomputed";
        }

        /// <summary>
        /// Recompute the delegation cache for one specific admin (by UPN / login name) or all admins.
        /// Usage:
        ///   /office365/test/recomputeDelegationCacheForUser               → recomputes cache for ALL admins
        ///   /office365/test/recomputeDelegationCacheForUser?upn=admin@tenant.example   → recomputes cache for that admin only
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("recomputeDelegationCacheForUser")]
        [AllowLocalhostOnly]
        [AllowSuperAdminOnly]
        public object recomputeDelegationCacheForUser(string upn = null)
        {
            try
            {
                Log.Info($"[recomputeDelegationCacheForUser] Delegation-cache recompute requested (upn: [" +
                         (upn.IsNullOrEmpty() ? "ALL admins" : upn) + "])");

                // Holds the ids that were actually recomputed, for the final log line and the
                // reply; it stays empty when no account is processed.
                var recomputedIds = new List<long>();

                if (!upn.IsNullOrEmpty())
                {
                    // Look up a specific admin account by login name and recompute only their cache.
                    var account = AccountManager.Get(false).FirstOrDefault(
                        a => string.Equals(a.loginName, upn, System.StringComparison.OrdinalIgnoreCase));

                    // The login name is compared ordinally and case-insensitively, and only the
                    // first match is used; with no match nothing is recomputed and a message
                    // replaces the id list.
                    if (account == null)
                    {
                        Log.Info(
                            $"[recomputeDelegationCacheForUser] No admin account found for UPN [{upn}] — nothing recomputed.");
                        return $"No admin account found for UPN [{upn}] — nothing recomputed.";
                    }

                    Log.Info($"[recomputeDelegationCacheForUser] Recomputing delegation cache for admin [{account.loginName}] (id: {account.id})");
                    DelegationCacheByUser.RecomputeCacheForUser(account.id);
                    recomputedIds.Add(account.id);
                }
                else
                {
                    // No UPN specified — recompute for all admins.
                    foreach (var account in AccountManager.Get(false))
                    {
                        Log.Info(
                            $"[recomputeDelegationCacheForUser] Recomputing delegation cache for admin [{account.loginName}] (id: {account.id})");
                        // Accounts are recomputed one after another, so an exception on one
                        // account stops the loop and the reply becomes Failure, even though
                        // earlier accounts were already recomputed.
                        DelegationCacheByUser.RecomputeCacheForUser(account.id);
                        recomputedIds.Add(account.id);
                    }
                }

                Log.Info(
                    $"[recomputeDelegationCacheForUser] Recompute completed for [{recomputedIds.Count}] account(s): [{string.Join(", ", recomputedIds)}]");
                // For example, a single match with id 7 returns "Recomputed delegation cache for
                // account id(s): [7]". When AccountManager returns no accounts, the brackets are
                // empty.
                return "Recomputed delegation cache for account id(s): [" + string.Join(", ", recomputedIds) + "]";
            }
            catch (Exception e)
            {
                // Any exception from the lookup or a recompute is logged, and the caller gets
                // Failure instead of the id list.
                Log.Exception(e, null, true);
                return "Failure";
            }
        }

        // to set "Enabled" state of EXO-Basic Auth property for all tenants temporarily
        [AcceptVerbs("POST")]
        [Route("enablebasicauthstate")]
        [AllowLocalhostOnly]
        public object EnableBasicAuth()
        {
            return ExchPsClient.EnableBasicAuth();
        }

        // to run a given policy now
        [AcceptVerbs("GET")]
        [Route("Run")]
        [AllowLocalhostOnly]
        public object RunPolicy(long policyId)
        {
            // The id is passed as given and the call is not wrapped in a try, so an exception from
            // RunAlert reaches the framework.
            AlertEngine.RunAlert(policyId);
            return "SUCCESS";
        }

        [AcceptVerbs("GET")]
        [Route("CheckProductUpdate")]
        [AllowLocalhostOnly]
        public string CheckProductUpdate()
        {
            var isUpdateFound = UpdateChecker.CheckUpdate();
            // The reply reflects only the boolean from CheckUpdate.
            return isUpdateFound ? "Update Found" : "Update Not Found";
        }

        [AcceptVerbs("GET")]
        [Route("ForceProductUpdate")]
        [AllowLocalhostOnly]
        public string ForceProductUpdate()
        {
            // ForceRecheck's boolean picks between the started and error messages.
            var isUpdating = UpdateChecker.ForceRecheck();
            return isUpdating ? "Update Checking Started" : "Error while checking update!";
        }

        [AcceptVerbs("GET")]
        [Route("UpdateTeamsAudit")]
        [AllowLocalhostOnly]
        [AllowSuperAdminOnly]
        public string UpdateTeamsAuditlog()
        {
            // The Teams update is queued on the thread pool and not awaited, so the request
            // returns before the work completes.
            var task1 = Task.Run(() =>
                Zalmevan.Office365.Operations.Activity.Schema.MicrosoftTeams.UpdateTeamsCommunictionTypeCode(true));
            Log.Info($"Updated Count : {task1}");
            return "Execution Started";
        }

        [AcceptVerbs("GET")]
        [Route("UpdateSchema")]
        [AllowLocalhostOnly]
        public string UpdateSchema()
        {
            // The schema update runs on the thread pool and is not awaited, so this action returns
            // without waiting for it.
            var task1 = Task.Run(() => PersistentManager.NHibernatePersistentManager.UpdateSchema());
            return "Schema Updation Completed";
        }

        [AcceptVerbs("GET")]
        [Route("UpdatePatch")]
        [AllowLocalhostOnly]
        public string UpdatePatch()
        {
            Log.Info("Updating patch...");
            try
            {
                // ForceExecuteAll runs synchronously; any exception it raises is logged with
                // context and turned into the failure reply.
                HotfixPatchHandler.ForceExecuteAll();
                Log.Info("Patch updated successfully...");
                return "Patch Code Updated";
            }
            catch (Exception e)
            {
                Log.Exception(e, "Error while updating patch code");
                return "Patch Code Update Failed";
            }
        }

        [AcceptVerbs("GET")]
        [Route("RecomputeAggregatedEmailData")]
        [AllowLocalhostOnly]
        [AllowSuperAdminOnly]
        public string RecomputeAggregatedEmailData(int tenantId, DateTime startDate, DateTime endDate)
        {
            // The reply starts as this error text. It is replaced only when domain initialization
            // fails or when the run reaches its final step, so an earlier exception leaves this
            // default.
            string message = $"T:{tenantId} Error Occured...";
            // Job state is looked up per tenant, so recomputes for different tenants do not block
            // each other here.
            var emailSyncJobInfo =
                TaskInfo.Get<Zalmevan.Office365.Operations.Reporter.ReportingWebService.EmailSyncJob>(tenantId);
            // Return if EmailSyncJob is already running
            if (emailSyncJobInfo.runStatus.EqualsAnyOf(TaskRunStatus.Running, TaskRunStatus.Paused,
                    TaskRunStatus.Aborted))
            {
                // Paused and Aborted are treated like Running, so a sync in either state also
                // blocks the recompute until its status changes.
                message = $"T:{tenantId} Can't Recompute AggregatedEmailData as EmailSyncJob is already running...";
                Log.Info(message);
                return message;
            }

            // Stays Error unless the delegate ends normally or sets a domain-failure result, so
            // Finish reports an error when the body throws.
            var recomputeStatus = TaskResult.Error;

            // The job is started with the caller's delegation user id before any work and finished
            // after it, bracketing the whole recompute.
            emailSyncJobInfo.PrepareNew(DelegationContext.GetCurrentContext().userId,
                    "Recomputing Aggregated User/Tenant Email Data.")
                .Start();
            // A return inside this delegate leaves only the delegate, so Finish below still runs
            // with whatever status was set.
            ExceptionUtil.Try(delegate
            {
                var emailLogger = Zalmevan.Office365.Operations.Reporter.ReportingWebService.DataCollector.EmailLog;
                emailLogger.Info($"T:{tenantId} Recomputing Email Data from {startDate.ToString("dd MMM yyyy")}");
                // The range is widened to whole days: a start of day D at 10:30 becomes D
                // 00:00:00, and an end on day E at 08:00 becomes E 23:59:59.
                startDate = startDate.Date;
                endDate = endDate.Date.AddDays(1).AddSeconds(-1);

                // Delete Cached Aggregation Info
                ProfileTypeTenantManager.Delete(EmailAggregationInfo.GetKey(), tenantId, ModulesEnum.Office365);

                // Recompute Aggregated Tenant Num
                int numOfTenantSummaryRowDeleted = DBService.DeleteDatabaseItems<AggregatedTenantEmailData>(
                    Restrictions.Where<AggregatedTenantEmailData>(x =>
                        x.TenantId == tenantId && x.Date >= startDate && x.Date <= endDate));
                // Aggregated rows in the window are deleted before reanalysis, so a run that stops
                // partway leaves the window without those rows.
                emailLogger.Info(
                    $"T:{tenantId} AggregatedTenantEmailData records deleted from {startDate} to {endDate} : {numOfTenantSummaryRowDeleted}");

                // Recompute Aggregated User Num
                int numOfUserSummaryRowDeleted = DBService.DeleteDatabaseItems<AggregatedUserEmailData>(
                    Restrictions.Where<AggregatedUserEmailData>(x =>
                        x.TenantId == tenantId && x.Date >= startDate && x.Date <= endDate));
                emailLogger.Info(
                    $"T:{tenantId} AggregatedUserEmailData records deleted from {startDate} to {endDate} : {numOfUserSummaryRowDeleted}");

                // Recompute Forwarded Mail in UTC, because ForwardEventTime is stored in UTC.
                var startDateUTC = startDate.ToUniversalTime();
                // The local day bounds are converted to UTC to match Received. At UTC+2, for
                // example, local D 00:00 to E 23:59:59 becomes D-1 22:00 to E 21:59:59 UTC.
                var endDateUTC = endDate.ToUniversalTime();
                var criterion = Restrictions.Where<MessageTrace>(x =>
                    x.TenantId == tenantId && x.Received >= startDateUTC && x.Received <= endDateUTC);
                var orderByCriteria = new List<Order> { Order.Asc("Received") };

                //Initialize Accepted Domain Data.
                var isDomainInitialized = MessageTraceAnalyze.InitializeAcceptedDomain(tenantId);
                // When initialization reports false, the job finishes with a false result. The
                // aggregate deletions above have already run by this point.
                if (!isDomainInitialized)
                {
                    message = $"T:{tenantId} Domain Data Initialization Failed.";
                    recomputeStatus = new TaskResult(false, "Domain Data Initialization Failed");
                    return;
                }

                // Counts every analysed row, not pages; it feeds only the overall count log.
                int page = 0;
                // Starting at MinValue forces a day change on the first row, which logs a zero
                // count for MinValue before real counting begins.
                DateTime currentDay = DateTime.MinValue;
                string taskStatus = startDate.Date == endDate.Date
                    ? $"Recomputing email analytics for {startDate:d}"
                    : $"Recomputing email analytics from {startDate:d} to {endDate:d}";
                string statusInfoMsg = "Analysing Statistics for {0}";
                string statusSuccessMsg = "Analysed {0} mails";
                int analysedMailsPerDay = 0;

                // These column names and a batch size of 1000 are passed to the fetch helper,
                // which supplies the MessageTrace items iterated below.
                var requiredCols = new List<string>();
                requiredCols.Add("Received");
                requiredCols.Add("TenantId");
                requiredCols.Add("MessageTraceId");
                requiredCols.Add("RecipientAddress");
                foreach (var item in DBService.FetchDataBastItemsUsingUniqueColumnsAsOffset<MessageTrace>(requiredCols,
                             criterion, 1000, false))
                {
                    // Days are grouped by ReceivedLocal even though filtering used UTC Received.
                    // On each change the previous day's count is logged and the counter reset.
                    if (currentDay.Date != item.ReceivedLocal.Date)
                    {
                        emailLogger.Info(
                            $"Analysed {analysedMailsPerDay} {(analysedMailsPerDay > 1 ? "mails" : "mail")} on {currentDay.Date}");
                        currentDay = item.ReceivedLocal;
                        analysedMailsPerDay = 0;
                    }

                    // Each row is analysed as it arrives, and the per-day counter is bumped
                    // afterwards, so the progress shown includes this row.
                    MessageTraceAnalyze.Analyze(tenantId, item);
                    analysedMailsPerDay++;

                    // Clients are updated after every row. For the third mail of a day, the status
                    // reads "Analysed 3 mails" under that day's date.
                    emailSyncJobInfo.UpdateClients(taskStatus, statusInfoMsg.FormatWith(currentDay.ToString("d")),
                        statusSuccessMsg.FormatWith(analysedMailsPerDay));
                    page++;
                }

                // Calculate Last Day Analytics
                emailLogger.Info(
                    $"Analysed {analysedMailsPerDay} {(analysedMailsPerDay > 1 ? "mails" : "mail")} on {currentDay.Date}");

                // The last day's count was logged just above, because the loop logs a day only
                // when the next one starts.
                emailLogger.Info($"Overall Message Trace count is {page}");
                // Finalize runs once, after every row has been analysed; an exception in the loop
                // skips it.
                MessageTraceAnalyze.Finalize(tenantId);

                recomputeStatus = TaskResult.Success;
                message =
                    $"T:{tenantId} Recomputed Email Data from {startDate.ToString("dd MMM yyyy")} to {endDate.ToString("dd MMM yyyy")} successfully.";
                DataCollector.EmailLog.Info(message);
            });
            // Runs after the wrapped work on every path, recording Success, the domain-failure
            // result or Error.
            emailSyncJobInfo.Finish(recomputeStatus);
            return message;
        }

        [AcceptVerbs("GET")]
        [Route("ReportingDataTransform")]
        [AllowLocalhostOnly]
        public string ReportingDataTransform(string dataSourceType, int tenantId, DateTime transformFrom)
        {
            // Only these five data source names are accepted; any other value returns the invalid
            // message without running anything.
            if (dataSourceType.EqualsAnyOf(nameof(MailDetailATP),
                    nameof(MailTrafficATP), nameof(MailflowStatus),
                    nameof(SpoofMailReport), nameof(MailTrafficPolicy)))
                ExceptionUtil.Try(delegate
                {
                    // The transformer runs before the cruncher, both with the same tenant and
                    // start date, and a fresh cruncher is built for this tenant on each request.
                    DataTransformer.Do(dataSourceType, tenantId, transformFrom);
                    var cruncher = new DataCruncher(tenantId);
                    cruncher.Do(dataSourceType, tenantId, transformFrom);
                });
            else
                return "Invalid data source type";
            // OK is returned for any accepted type, whatever the wrapped work did.
            return "OK";
        }

        [AcceptVerbs("GET")]
        [Route("UpdateMsgTraceGeoInfo")]
        [AllowLocalhostOnly]
        [AllowSuperAdminOnly]
        public string UpdateMsgTraceGeoInfo(int tenantId, DateTime fromDate, DateTime toDate)
        {
            // Only edition 3 of the active pack proceeds; every other edition gets the licence
            // message.
            var products = LicenseManagement.GetActiveProductPack(ProductNameConstants.ProductNameO365);
            if (products.edition != 3)
                return "Pro Plus License needed.";

            var date = DateTime.Parse(toDate.ToString()); // Keep the original date

            // Only toDate is widened to the last second of its day (E 09:00 becomes E 23:59:59);
            // fromDate keeps its time.
            toDate = date.Date // Truncate time portion (keep only date)
                .AddHours(23)
                .AddMinutes(59)
                .AddSeconds(59);

            // Checked after widening, so fromDate at E 15:00 with toDate at E 09:00 passes,
            // because toDate is now E 23:59:59.
            if (fromDate > toDate)
                return "Invalid Date input."; // Return early if dates are invalid

            // Call other method to update for all types
            bool isUpdated = updateMsgTraceGeoInfo(tenantId, fromDate, toDate);
            Log.Info($"Message Trace Geo Info Updation Status - {isUpdated}");

            return isUpdated ? "updated Successfully..." : "Failed";
        }

        /// <summary>
        /// Fills missing geo columns for source IPs first, then destination IPs, and returns false
        /// on the first exception. Updates already executed stay applied, since each runs in its
        /// own session.
        /// </summary>
        public static bool updateMsgTraceGeoInfo(int tenantId, DateTime fromDate, DateTime toDate)
        {
            try
            {
                var emailLogger = Zalmevan.Office365.Operations.Reporter.ReportingWebService.DataCollector.EmailLog;
                emailLogger.Info(
                    $"T:{tenantId} Updating MessageTrace Geo Info from {fromDate.ToString("dd MMM yyyy")} to {toDate.ToString("dd MMM yyyy")}");
                // Each row names an IP property and the two properties it fills; they become
                // column names through CamelCaseToUnderscroreCase when the SQL is built.
                object[][] cField = new object[][]
                {
                    new object[] { "FromIP", "FromIp_Country", "FromIp_Continent" },
                    new object[] { "ToIP", "ToIp_Country", "ToIp_Continent" },
                };
                foreach (var itemList in cField)
                {
                    var field = itemList[0].ToString();
                    string country = itemList[1].ToString();
                    string continent = itemList[2].ToString();
                    string lastValue = null;
                    bool isCompleted = false;

                    // Selects rows in the window that have this IP set but lack both geo values;
                    // rows with only one of the two filled are not selected.
                    var queryCondition = Restrictions.Conjunction()
                        .Add(Restrictions.Ge("ReceivedLocal", fromDate))
                        .Add(Restrictions.Le("ReceivedLocal", toDate))
                        .Add(Restrictions.IsNotNull(field))
                        .Add(Restrictions.IsNull(country))
                        .Add(Restrictions.IsNull(continent));

                    // A tenantId of 0 adds no tenant filter, so rows of all tenants in the window
                    // are processed.
                    if (tenantId != 0)
                    {
                        //Append tenantId Condition
                        queryCondition.Add(Restrictions.Eq("TenantId", tenantId));
                    }

                    // Pages by keyset. Each query takes up to 1000 distinct IPs in ascending
                    // order, and a full batch stores its last IP so the next query asks only for
                    // greater values. The Gt filter also keeps unresolved IPs, whose rows remain
                    // null, from being fetched again. For example, 2,500 distinct IPs take batches
                    // of 1000, 1000 and 500, and the short batch ends the loop.
                    while (!isCompleted)
                    {
                        var criteria = DBService.GetSession(false).CreateCriteria(typeof(MessageTrace))
                            .Add(lastValue != null ? Restrictions.And(queryCondition, Restrictions.Gt(field, lastValue)) : queryCondition)
                            .SetProjection(Projections.Distinct(Projections.Property(field)))
                            .AddOrder(Order.Asc(field))
                            .SetMaxResults(1000);

                        var ipAddresses = criteria.List<string>();
                        if (ipAddresses.Count != 1000)
                            isCompleted = true;
                        else
                            lastValue = ipAddresses[ipAddresses.Count - 1];

                        foreach (var ip in ipAddresses)
                        {
                            if (ip == null)
                                continue;
                            // IPs the lookup returns null for are skipped, leaving their rows
                            // unfilled.
                            var countryDetail = Zalmevan.ProductCore.Utils.IPUtil.IpToCountryConversion(ip);
                            if (countryDetail != null)
                            {
                                // The column names come from the fixed table above, and the values
                                // are bound as named parameters. The WHERE clause repeats the
                                // null, date and optional tenant conditions, so only rows the
                                // query selected are touched.
                                string query = $"UPDATE {MessageTraceMap.tableName} SET {country.CamelCaseToUnderscroreCase()} = :country, {continent.CamelCaseToUnderscroreCase()} = :continent";
                                query += $" WHERE {field?.CamelCaseToUnderscroreCase()} = :ip";
                                query += $" AND {country.CamelCaseToUnderscroreCase()} IS NULL AND {continent.CamelCaseToUnderscroreCase()} IS NULL AND {"ReceivedLocal".CamelCaseToUnderscroreCase()} BETWEEN :fromDate AND :toDate";
                                if (tenantId != 0)
                                {
                                    query += $" AND {"TenantId".CamelCaseToUnderscroreCase()} = :tenantId";
                                }
                                // Each resolved IP gets its own session and UPDATE, so a batch of
                                // 1000 resolvable IPs issues 1000 statements.
                                using (var session = DBService.GetSession(false))
                                {
                                    var sqlQuery = session.CreateSQLQuery(query)
                                        .SetString("country", countryDetail["country"])
                                        .SetString("continent", countryDetail["continent"])
                                        .SetString("ip", ip)
                                        .SetDateTime("fromDate", fromDate)
                                        .SetDateTime("toDate", toDate);
                                    if (tenantId != 0)
                                    {
                                        sqlQuery.SetInt32("tenantId", tenantId);
                                    }
                                    sqlQuery.ExecuteUpdate();
                                }
                            }
                        }
                    }
                    // Logged once per IP kind, after all of its batches are done.
                    emailLogger.Info(
                        $"T:{tenantId} Updated MessageTrace Geo Info for all {field} from {fromDate.ToString("dd MMM yyyy")} to {toDate.ToString("dd MMM yyyy")}");
                }
            }
            catch (Exception exception)
            {
                // Logged here and reported to the caller only as false.
                Log.Exception(exception, null, true);
                return false;
            }
            return true;
        }

        [AcceptVerbs("GET")]
        [Route("FetchDeprecatedCmdletData")]
        [AllowLocalhostOnly]
        public string FetchDeprecatedCmdletData(int tenantId, DateTime fetchDeprecatedDataFrom)
        {
            ExceptionUtil.Try(delegate
            {
                Log.Info($"fetchDeprecatedDataFrom:{fetchDeprecatedDataFrom}");
                // MailDetailATP is patched before MailTrafficSummary, both from the same date for
                // one tenant. OK is returned whatever the wrapped calls did.
                MailDetailATP.PatchOldData(fetchDeprecatedDataFrom, tenantId);
                MailTrafficSummary.PatchOldData(fetchDeprecatedDataFrom, tenantId);
            });
            return "OK";
        }

        [AcceptVerbs("GET")]
        [Route("RecomputeExchStats")]
        [AllowLocalhostOnly]
        [AllowSuperAdminOnly]
        public string RecomputeExchStats(int tenantId)
        {
            // The class name is the dynamic-classes namespace plus the stat name. Unlike the admin
            // and user variants, no rows are deleted first.
            StatsComputationFinal.ComputeStats(tenantId, Constants.DynamicClassesNamespace + ".EmailTrafficStat", true);
            return "OK";
        }

        [AcceptVerbs("GET")]
        [Route("RecomputeAdminStats")]
        [AllowLocalhostOnly]
        [AllowSuperAdminOnly]
        public string RecomputeAdminStats(int tenantId)
        {
            // The tenant's admin-stat rows are deleted before recomputing, so the computation
            // rebuilds them from scratch.
            var query = $"DELETE FROM office365_stats_aadadminstats WHERE scope_id = {tenantId}";
            using (var session = DBService.GetSession(false))
                try
                {
                    // If the delete or the computation throws, the exception message is sent back
                    // as the reply and is not logged.
                    session.CreateSQLQuery(query).ExecuteUpdate();
                    StatsComputationFinal.ComputeStats(tenantId, Constants.DynamicClassesNamespace + ".AADAdminStats",
                        true);
                    return "RecomputeAdminStats successful";
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
        }

        [AcceptVerbs("GET")]
        [Route("RecomputeUserStats")]
        [AllowLocalhostOnly]
        [AllowSuperAdminOnly]
        public string RecomputeUserStats(int tenantId)
        {
            // Two DELETE statements sent as one batch clear both user-stat tables for the tenant.
            // Both tables are then recomputed, the AAD stats first and the Msol stats second.
            var query =
                $"DELETE FROM office365_stats_aaduserstats WHERE scope_id = {tenantId}; DELETE FROM office365_stats_msoluserstats WHERE scope_id = {tenantId}; ";
            using (var session = DBService.GetSession(false))
                try
                {
                    // When the AAD computation throws, the Msol table stays empty after its
                    // delete, and the exception message is returned.
                    session.CreateSQLQuery(query).ExecuteUpdate();
                    StatsComputationFinal.ComputeStats(tenantId, Constants.DynamicClassesNamespace + ".AADUserStats",
                        true);
                    StatsComputationFinal.ComputeStats(tenantId, Constants.DynamicClassesNamespace + ".MsolUserStats",
                        true);
                    return "RecomputeUserStats successful";
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
        }
    }
}
