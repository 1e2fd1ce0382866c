/*
 * Rebuilds the stored table of which accounts may see which scheduled reports. Recompute loads the
 * accounts (all cached, or a given set) and the schedules (one by id, or all, read under the app
 * delegation context). It expands each schedule's dynamic scope once, then asks IsAllowed about
 * every schedule and account pair under that account's user context and collects the pairs that
 * pass. It then deletes existing rows matching the same type, account and schedule filter and bulk
 * inserts the new list, so rows outside that filter are left as they were. A static lock keeps two
 * recomputations from running at once.
 */
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Persistence;
using AppSettings = Zalmevan.ProductCore.AppEnvironment.AppSettings;


namespace Zalmevan.ProductCore.Essentials.Reporting.Scheduler
{
    public class ScheduleReportPermissionManager
    {
        /// <summary>
        /// Written into each permission row and used in the delete filter, so rows of other item
        /// types are not removed.
        /// </summary>
        public const int TypeIdForScheduleReport = 1;

        /// <summary>
        /// Held across the whole read, evaluate, delete and insert sequence so two recomputations
        /// cannot interleave their deletes and inserts.
        /// </summary>
        private static readonly object _lock = new object();

        public static void Initialize()
        {
            Log.Info("Initializing ");
            // A null account set with the default scheduleId of 0 means a full rebuild: every
            // cached account against every schedule, with a delete filter on type alone.
            Recompute(accountId: null);
        }

        public static void Recompute(int scheduleId = 0, HashSet<long> accountId = null)
        {
            using (MicroserviceContext.NotSet())
            {
                var accountIdJson = accountId.ToJsonString();
                Log.Info($"Recomputing for {scheduleId} {accountIdJson}");
                lock (_lock)
                {
                    Log.Info($"Recomputing Started for ScheduleId:{scheduleId} AccountId:{accountIdJson}");

                    // Null selects every cached account; a set narrows both the evaluation and the
                    // later delete to those ids.
                    var accounts = accountId == null
                        ? TableCache.Get<Account>().ToList()
                        : Account.GetAccounts(accountId);

                    List<ScheduledReportInfo> reportSchedules;
                    using (DelegationContext.App)
                    {
                        // A scheduleId of 0 means all schedules; any other value loads only that
                        // schedule into a one-element list.
                        reportSchedules = scheduleId != 0
                            ? new List<ScheduledReportInfo>
                            {
                                ScheduledReportInfo.GetScheduledReportInfo(scheduleId)
                            }
                            : ScheduledReportInfo.GetReportSchedules();
                    }

                    var delegatedItemPermissionInfoList = new List<DelegatedItemPermissionInfo>();

                    foreach (var reportSchedule in reportSchedules)
                    {
                        Log.Enabled($"Verifying Schedule {reportSchedule.name}|{reportSchedule.id}");

                        // Computed once per schedule, outside the account loop, and passed to
                        // IsAllowed as the tenant list that each account's scope must cover.
                        var expandedScopeData = DynamicScopeManager.GetExpandedScopeData(
                            reportSchedule.dynamicScope,
                            reportSchedule.addedBy
                        );

                        foreach (var account in accounts)
                        {
                            // An exception for one account is logged and that pair gets no row;
                            // the remaining accounts and schedules are still processed.
                            try
                            {
                                using (DelegationContext.User(account.id))
                                {
                                    if (IsAllowed(reportSchedule, expandedScopeData, account))
                                        delegatedItemPermissionInfoList.Add(new DelegatedItemPermissionInfo(TypeIdForScheduleReport, reportSchedule.id, account.id));
                                }
                            }
                            catch (System.Exception exception)
                            {
                                Log.Exception(exception);
                            }
                        }
                    }

                    // Example: scheduleId 7 and accounts {3,5} give "type=1 and userId IN (3,5)
                    // and itemId=7", so the delete covers exactly the scope that was just
                    // recomputed.
                    var whereClause = $"{"type"}={TypeIdForScheduleReport}";
                    if (accountId != null)
                        whereClause += $" and {"userId"} IN ({string.Join(",", accountId)})";
                    if (scheduleId != 0)
                        whereClause += $" and {"itemId"}={scheduleId}";

                    // The delete runs before the insert so that pairs no longer allowed disappear
                    // and the newly allowed pairs replace them.
                    DBService.DeleteTableData(typeof(DelegatedItemPermissionInfo), whereClause);
                    DBService.BulkInsert<DelegatedItemPermissionInfo>(delegatedItemPermissionInfoList);
                }
            }
        }

        /// <summary>
        /// Rules are checked in order and the first match returns: super admin or creator is
        /// allowed; any applied profile under a low-level control denies; no profile on the Report
        /// control grants full access; otherwise board or report checks run, followed by tenant
        /// coverage checks for each checked id.
        /// </summary>
        public static bool IsAllowed(ScheduledReportInfo scheduleReportInfo, List<int> alertPolicyTenants, Account account)
        {
            if (account.isSuperAdmin)
            {
                Log.Enabled($"{account.loginName}|{account.id} Allowed:True Reason:SuperAdmin");
                return true;
            }
            
            if (scheduleReportInfo.addedBy == account.id)
            {
                Log.Enabled($"{account.loginName}|{account.id} Allowed:True Reason:Creator");
                return true;
            }

            foreach (var edcId in DelegatedItemPermissionInfo.LowLevelDelegationControlIDs)
            {
                if (DelegationRuleManager.GetAppliedManagementProfileForUser(account.id, edcId).Any())
                {
                    Log.Enabled($"{account.loginName}|{account.id} Allowed:False Reason:LowLevelDelegation|{edcId}");
                    return false;
                }
            }

            // Reached only when no low-level control applies; an empty profile list for the Report
            // control grants access without any board, report or tenant checks.
            if (!DelegationRuleManager.GetAppliedManagementProfileForUser(account.id, EssentialsDelegationControl.Report.id).Any())
            {
                Log.Enabled($"{account.loginName}|{account.id} Allowed:True Reason:FullAccess");
                return true;
            }

            using (DelegationContext.User(account.id))
            {
                var boardId = 0;
                var reportIds = new List<int>();
                // A boardId entry makes this a board schedule, so only the board is verified and
                // reportIds stays empty; otherwise each report key is verified and collected.
                if (scheduleReportInfo.additionalInfo != null && scheduleReportInfo.additionalInfo.ContainsKey("boardId"))
                {
                    // Parsed as short, so a value outside that range throws; Recompute's
                    // per-account handler catches it.
                    boardId = short.Parse(scheduleReportInfo.additionalInfo["boardId"].ToString());
                    if (boardId == ReportBoard.ReportBoard.AlertBoard)
                    {
                        Log.Enabled($"{account.loginName}|{account.id} Allowed:{false} Reason:BoardPermission|AlertBoard");
                        return false;
                    }

                    var verify = ReportAccessVerifier.VerifyReportBoard(boardId);
                    Log.Enabled($"{account.loginName}|{account.id} Allowed:{verify} Reason:BoardPermission|{boardId}");
                    // Only a failed check returns here; a board that passes goes on to the tenant
                    // checks below.
                    if (!verify) return verify;
                }
                else
                {
                    foreach (var reportId in scheduleReportInfo.reportsDetailsObject.Keys)
                    {
                        reportIds.Add(reportId);
                        var verify = ReportAccessVerifier.Verify(reportId);
                        Log.Enabled($"{account.loginName}|{account.id} Allowed:{verify} Reason:ReportPermission|{reportId}");
                        if (!verify) return false;
                    }
                }

                // Maps each feature type to the ids checked under their own FeatureContext. If
                // there is neither a board nor any report, the map is empty and the method returns
                // true.
                var featurePermissionValue = new Dictionary<FeatureType, List<int>>();
                if (boardId != 0)
                    featurePermissionValue[FeatureType.ReportBoard] = new List<int> { boardId };
                if(reportIds.Any())
                    featurePermissionValue[FeatureType.Report] = reportIds;

                foreach (var (key, validationVals) in featurePermissionValue)
                {
                    foreach (var validationVal in validationVals)
                    {
                        using (FeatureContext.Create(key, validationVal))
                        {
                            int tenantId = AppSettings.DelegationControlTenantId(account.dataSourceType);
                            var tenantIdsInDelegationControl = ScopeInfoCache.GetEnumerator(tenantId).Select(x => x.ScopeId).ToList();
                            // A scope list holding only 0 skips the tenant checks for this id.
                            if (tenantIdsInDelegationControl.Count == 1 && tenantIdsInDelegationControl[0] == 0) continue;

                            // Example: schedule tenants [1,2,4] against scope [1,2] leave [4], so
                            // access is denied; every schedule tenant must be in the account's
                            // scope.
                            var reportTenantIdsWithoutAccess = alertPolicyTenants.Except(tenantIdsInDelegationControl).ToList();

                            if (reportTenantIdsWithoutAccess.Any())
                            {
                                Log.Enabled($"{account.loginName}|{account.id} Allowed:False Reason:NoTenantAccess|{reportTenantIdsWithoutAccess.ToJsonString()}");
                                return false;
                            }

                            // Even with full tenant coverage, the scope id of the schedule's
                            // creator must also be in the account's scope.
                            if (!tenantIdsInDelegationControl.Contains(scheduleReportInfo.addedByScopeId))
                            {
                                Log.Enabled($"{account.loginName}|{account.id} Allowed:False Reason:CreatedByRestrictedTenantAdmin|{scheduleReportInfo.addedByScopeId}");
                                return false;
                            }
                        }
                    }
                }

                return true;
            }
        }
    }
}
