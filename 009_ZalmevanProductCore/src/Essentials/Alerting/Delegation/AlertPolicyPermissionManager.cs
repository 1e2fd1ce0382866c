/*
 * Works out which accounts may see which alert policies and stores each allowed pair as a
 * delegated item permission row of type 2. Recompute loads the requested accounts and policies, or
 * all of them from the table cache. It expands each policy's dynamic scope once and asks IsAllowed
 * about every policy–account pair. It then deletes the existing rows that match the same type,
 * account and policy filter and bulk-inserts the new set. A static lock makes recomputations run
 * one at a time, so one run's delete and insert never interleave with another's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using AppSettings = Zalmevan.ProductCore.AppEnvironment.AppSettings;

namespace Zalmevan.ProductCore.Essentials.Alerting.Delegation
{
    public class AlertPolicyPermissionManager
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Written into every permission row and used in the delete filter, so rows for other item
        /// types are left untouched.
        /// </summary>
        public const int TypeIdForAlertPolicy = 2;

        public static void Initialize()
        {
            Log.Info($"Initializing ");
            Recompute();
        }

        /// <summary>
        /// A default id of 0 means all policies and a null set means all accounts; giving both
        /// limits the run to one policy for those accounts. Exceptions are logged and not rethrown,
        /// so callers get no failure signal.
        /// </summary>
        public static void Recompute(long alertPolicyId = default, HashSet<long> accountId = null)
        {
            using (MicroserviceContext.NotSet())
            {
                var ids = accountId.ToJsonString();
                Log.Info($"Recomputing for {alertPolicyId} {ids}");
                lock (_lock)
                {
                    Log.Info($"Recomputing Started for AlertPolicyId:{alertPolicyId} AccountId:{ids}");
                    try
                    {
                        var accountIdList = accountId == null ? TableCache.Get<Account>().ToList() : Account.GetAccounts(accountId);
                        var alertPolicyList = alertPolicyId == default ? TableCache.Get<AlertPolicy>().ToList() : new List<AlertPolicy>
                        {
                            TableCache.Get<AlertPolicy>(alertPolicyId.ToString())
                        };

                        var mappedList = new List<DelegatedItemPermissionInfo>();

                        foreach (var alertPolicy in alertPolicyList)
                        {
                            // Computed once per policy, outside the account loop, because it
                            // depends only on the policy's scope and creator.
                            var allowedTenantList = DynamicScopeManager.GetExpandedScopeData(alertPolicy.dynamicScope, alertPolicy.addedBy);

                            foreach (var account in accountIdList)
                            {
                                if (IsAllowed(alertPolicy, allowedTenantList, account))
                                    mappedList.Add(new DelegatedItemPermissionInfo(TypeIdForAlertPolicy, alertPolicy.id, account.id));
                            }
                        }

                        // Example: for policy 7 and accounts {3,5}, the filter becomes "type=2 and
                        // userId IN ( 3,5 ) and itemId=7", so only rows covered by this run are
                        // replaced.
                        var criteria = $"{"type"}={TypeIdForAlertPolicy}";

                        if (accountId != null)
                            criteria += $" and {"userId"} IN ( {string.Join(",", accountId)} )";

                        if (alertPolicyId != default)
                            criteria += $" and {"itemId"}={alertPolicyId}";

                        // Deleting before inserting removes pairs that are no longer allowed;
                        // matched rows are still cleared when mappedList is empty.
                        DBService.DeleteTableData(typeof(DelegatedItemPermissionInfo), criteria);
                        DBService.BulkInsert(mappedList);
                    }
                    catch (Exception exception)
                    {
                        Log.Exception(exception);
                    }
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first decisive one returns. Temporary policies go to
        /// their creator only. Super admins and the creator are then allowed. For non-internal
        /// policies, low-level delegation and tenant checks can deny. Report permission and class
        /// access decide the rest, and each outcome is logged with a reason tag.
        /// </summary>
        public static bool IsAllowed(AlertPolicy alertPolicy, List<int> alertPolicyTenants, Account account)
        {
            // This comes before the super-admin rule, so a super admin cannot see another user's
            // temporary policy.
            if (alertPolicy.isTemporary) {
                if (alertPolicy.addedBy == account.id) {
                    Log.Enabled($"{account.loginName}|{account.id} Allowed:True Reason:TempPolicyCreator");
                    return true;
                }
                Log.Enabled($"{account.loginName}|{account.id} Allowed:False Reason:TempPolicyToNonCreator");
                return false;
            }

            if (account.isSuperAdmin)
            {
                Log.Enabled($"{account.loginName}|{account.id} Allowed:True Reason:SuperAdmin");
                return true;
            }

            if (alertPolicy.addedBy == account.id)
            {
                Log.Enabled($"{account.loginName}|{account.id} Allowed:True Reason:Creator");
                return true;
            }

            // Internal policies skip the delegation and tenant checks and go straight to report
            // access.
            if (!alertPolicy.isInternal)
            {
                //If low-level delegation applies to the user, access is not allowed
                foreach (var lowLevelDelegationControlID in DelegatedItemPermissionInfo.LowLevelDelegationControlIDs)
                {
                    // Any applied management profile for any of the listed control ids is enough
                    // to deny.
                    var managementProfileList = DelegationRuleManager.GetAppliedManagementProfileForUser(account.id, lowLevelDelegationControlID);
                    if (managementProfileList.Any())
                    {
                        Log.Enabled($"{account.loginName}|{account.id} Allowed:False Reason:LowLevelDelegation|{lowLevelDelegationControlID}");
                        return false;
                    }
                }

                using (FeatureContext.Create(FeatureType.Alerts, alertPolicy.reportDetails.reportId))
                {
                    using (DelegationContext.User(account.id))
                    {
                        var dataSourceTenant = AppSettings.DelegationControlTenantId(account.dataSourceType);
                        var targetTenantList = ScopeInfoCache.GetEnumerator(dataSourceTenant).Select(x => x.ScopeId).ToList();

                        // A scope list of exactly [0] skips the tenant checks, while any other
                        // list, including an empty one, runs them. Example: policy tenants [4,9]
                        // against account scopes [4] give a diff of [9], which denies access.
                        if (targetTenantList.Count != 1 || targetTenantList[0] != 0)
                        {
                            var diff = alertPolicyTenants.Except(targetTenantList).ToList();
                            if (diff.Any())
                            {
                                Log.Enabled($"{account.loginName}|{account.id} Allowed:False Reason:NoTenantAccess|{diff.ToJsonString()}");
                                return false;
                            }

                            // Even when all policy tenants are covered, the account must also have
                            // the creator's scope.
                            if (!targetTenantList.Contains(alertPolicy.addedByScopeId))
                            {
                                Log.Enabled($"{account.loginName}|{account.id} Allowed:False Reason:CreatedByRestrictedTenantAdmin|{alertPolicy.addedByScopeId}");
                                return false;
                            }
                        }
                    }
                }
            }

            // Runs under the account's delegation context: report permission is checked first,
            // then access to the class type taken from the cached report config.
            using (DelegationContext.User(account.id))
            {
                var allowed = ReportAccessVerifier.Verify(alertPolicy.reportDetails.reportId);
                if (allowed)
                {
                    var config = ReportConfigCache.Get(alertPolicy.reportDetails.reportId);
                    allowed = ReportAccessVerifier.VerifyClassAccess(account.id, config.classType);
                    Log.Enabled($"{account.loginName}|{account.id} Allowed:{allowed} Reason:ReportDataCheck|{alertPolicy.reportDetails.reportId}");
                    return allowed;
                }
                else
                {
                    Log.Enabled($"{account.loginName}|{account.id} Allowed:False Reason:ReportPermission|{alertPolicy.reportDetails.reportId}");
                    return false;
                }
            }
        }
    }
}
