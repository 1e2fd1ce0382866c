/*
 * Administers AD tenants: enabling or disabling them through the costing licenser, toggling sync,
 * scheduling deletion, deleting at once, retaining a tenant that is scheduled for deletion, and an
 * expiry pass that schedules deletion for all but a few enabled tenants. Each user-facing
 * operation first checks scope access to the tenant and, for most, that the logged-in account is a
 * super admin. It then changes the tenant through ScopeInfoCache<AdTenantInfo>.Update or the
 * licenser, often reinitializes the user scope cache and recomputes license totals, and records an
 * audit entry through Track. Deletion has two steps: Delete or RunExpiry set the mark and a time,
 * and DeleteNow or Cleanup remove the data. Most public operations catch exceptions, log them and
 * return false.
 */
using Zalmevan.ActiveDirectory.Configurations;
using Zalmevan.ActiveDirectory.Helpers;
using Zalmevan.ActiveDirectory.SyncJob;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.MailTemplates;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicScope = Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;


namespace Zalmevan.ActiveDirectory.Operations.Setup.Tenant
{
    public class AdTenantManagement
    {
        /// <summary>
        /// Returns false without changing anything when the access check, the super admin check or
        /// the last-tenant check fails, or when the licenser refuses the change.
        /// </summary>
        public static bool EnableStatus(int tenantId, bool toEnable)
        {
            try
            {
                if (!ScopeInfoCache<AdTenantInfo>.VerifyUserAccess(tenantId))
                    return false;
                Account account = AccountManager.GetLoggedInUserAccount();
                if (!account.isSuperAdmin)
                    return false;
                // Counts tenants that are enabled and not scheduled for deletion. For example,
                // with A enabled and B enabled but scheduled for deletion, only A counts, the
                // count is 1, and the disable is refused.
                if (!toEnable && ScopeInfoCache<AdTenantInfo>.GetEnumerator().Count(t => t.IsEnabled && !t.IsDeleteScheduled) == 1) // tenant can not be disabled since its the only tenant remaining
                    return false;
                AdTenantInfo tenant = ScopeInfoCache<AdTenantInfo>.Get(tenantId);
                // IsEnabled is computed from the costing status, so the licenser enables or disables
                // the domain (it stores it and updates the cache).
                if (!(toEnable ? CostableEntityLicenser.Enable(ref tenant) : CostableEntityLicenser.Disable(ref tenant)).Item1)
                    return false;

                // Reached only after the licenser succeeded, so the user scope cache is
                // reinitialized once the tenant's new state is stored.
                DynamicScope.UserScopeCache.Initialize();

                // Only enabling pushes the tenant's task entries to the browser; both directions
                // record an audit action.
                if (toEnable)
                {
                    PushTenantDataToBrowser(tenantId);
                    Track(ActionName.ActiveTenant, tenant);
                }
                else
                {
                    Track(ActionName.DeactiveTenant, tenant);
                }

                Log.Info($"Tenant:{tenant.TenantFriendlyName} Id:{tenant.TenantId} Status:{tenant.IsEnabled}");
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, Log.GetParamInfo(tenantId, toEnable));
                return false;
            }
        }

        /// <summary>
        /// Stores the flag as 1 for enable and 0 for disable. Unlike EnableStatus, this does not go
        /// through the licenser and does not reinitialize the user scope cache.
        /// </summary>
        public static bool SyncStatus(int tenantId, bool toEnable)
        {
            try
            {
                if (!ScopeInfoCache<AdTenantInfo>.VerifyUserAccess(tenantId))
                    return false;
                Account account = AccountManager.GetLoggedInUserAccount();
                if (!account.isSuperAdmin)
                    return false;
                AdTenantInfo tenant = ScopeInfoCache<AdTenantInfo>.Get(tenantId);
                tenant.SyncStatus = toEnable ? 1 : 0;

                Track(toEnable ? ActionName.EnableTenantSync : ActionName.DisableTenantSync, tenant);
                ScopeInfoCache<AdTenantInfo>.Update(tenant);

                Log.Info($"Tenant:{tenant.TenantFriendlyName} Id:{tenant.TenantId} Status:{tenant.SyncStatus}");
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, Log.GetParamInfo(tenantId, toEnable));
                return false;
            }
        }

        public static bool Delete(int tenantId)
        {
            try
            {
                if (!ScopeInfoCache<AdTenantInfo>.VerifyUserAccess(tenantId))
                    return false;
                Account account = AccountManager.GetLoggedInUserAccount();
                if (!account.isSuperAdmin)
                    return false;
                // Counts every tenant not yet scheduled for deletion, whether or not it is
                // enabled. When exactly one remains, the delete is refused.
                if (ScopeInfoCache<AdTenantInfo>.GetEnumerator().Count(t => !t.IsDeleteScheduled) == 1) // tenant can not be deleted since its the only tenant remaining
                    return false;
                AdTenantInfo tenant = ScopeInfoCache<AdTenantInfo>.Get(tenantId);
                tenant.IsDeleteScheduled = true;
                // Deletion is set for the coming local midnight, converted to UTC. If that is less
                // than 2 hours away, it moves one day later. Example: at 23:00 local, tomorrow's
                // midnight is 1 hour away, so the time becomes the midnight after that, about 25
                // hours ahead.
                tenant.ScheduledDeleteTime = DateTime.Now.AddDays(1).Date.ToUniversalTime();
                if (tenant.ScheduledDeleteTime.Subtract(DateTime.UtcNow).TotalHours < 2)
                    tenant.ScheduledDeleteTime = DateTime.Now.AddDays(2).Date.ToUniversalTime();
                // Records which account started the deletion; Retain resets this to 0.
                tenant.DeleteInitiatedBy = (int)AccountManager.GetLoggedInUserAccount().id;
                ScopeInfoCache<AdTenantInfo>.Update(tenant);
                DynamicScope.UserScopeCache.Initialize();
                // License totals are recomputed after the tenant is marked, as Retain does after
                // clearing the mark.
                ADLicenseComponents.ComputeLicensedUsersQuantity();
                Log.Info($"Tenant:{tenant.TenantFriendlyName} Id:{tenant.TenantId} DeleteScheduleStatus:{tenant.IsDeleteScheduled}");
                Track(ActionName.DeleteTenant, tenant);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, Log.GetParamInfo(tenantId));
                return false;
            }
        }

        /// <summary>
        /// Only a tenant that is already scheduled for deletion can be removed at once. An enabled
        /// tenant is first disabled through the licenser. If that disable is refused, the thrown
        /// exception is caught below, false is returned and the data stays in place.
        /// </summary>
        public static bool DeleteNow(int tenantId)
        {
            try
            {
                if (!ScopeInfoCache<AdTenantInfo>.VerifyUserAccess(tenantId))
                    return false;
                Account account = AccountManager.GetLoggedInUserAccount();
                if (!account.isSuperAdmin)
                    return false;
                AdTenantInfo tenantInfo = ScopeInfoCache<AdTenantInfo>.Get(tenantId);
                if (!tenantInfo.IsDeleteScheduled)
                    return false;
                if (tenantInfo.IsEnabled && !CostableEntityLicenser.Disable(ref tenantInfo).Item1)
                    throw new Exception("Unable to disable tenant.");
                // This is the same removal that Cleanup runs for tenants whose scheduled time has
                // passed.
                AdTenantInfo.DeleteTenantData(tenantId);
                Log.Info($"Tenant:{tenantInfo.TenantFriendlyName} Id:{tenantInfo.TenantId} DeleteScheduleStatus:{tenantInfo.IsDeleteScheduled}");
                Track(ActionName.DeleteTenantNow, tenantInfo);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, Log.GetParamInfo(tenantId));
                return false;
            }
        }

        /// <summary>
        /// Cancels a scheduled deletion, and is allowed in system scope as well as for super
        /// admins. An enabled tenant has its mark cleared directly by the private overload. A
        /// disabled tenant is enabled through the licenser instead.
        /// </summary>
        public static bool Retain(int tenantId)
        {
            try
            {
                if (!ScopeInfoCache<AdTenantInfo>.VerifyUserAccess(tenantId))
                    return false;
                Account account = AccountManager.GetLoggedInUserAccount();
                if ((!DelegationContext.GetCurrentContext().isSystemScope && !account.isSuperAdmin))
                    return false;
                AdTenantInfo tenantInfo = ScopeInfoCache<AdTenantInfo>.Get(tenantId);
                if (!tenantInfo.IsDeleteScheduled)
                    return false;
                if (CostableEntityExtension.IsEnabled(tenantInfo))
                    return Retain(tenantInfo);
                // Success needs both the licenser's enable and the tenant, read again from the
                // cache after enabling, no longer being scheduled for deletion.
                return CostableEntityLicenser.Enable(ref tenantInfo).Item1 && !ScopeInfoCache<AdTenantInfo>.Get(tenantId).IsDeleteScheduled;
            }
            catch (Exception e)
            {
                Log.Exception(e, Log.GetParamInfo(tenantId));
                return false;
            }
        }

        /// <summary>
        /// Clears the deletion mark, time and initiator, saves them, then reinitializes the user
        /// scope cache, recomputes license totals and pushes the tenant's tasks to the browser.
        /// Returns false without changes if the tenant was not scheduled for deletion.
        /// </summary>
        private static bool Retain(AdTenantInfo tenantInfo)
        {
            try
            {
                if (!tenantInfo.IsDeleteScheduled)
                    return false;
                string message = "";
                if (!HasTenantLicenseRemaining())
                    return false;

                tenantInfo.IsDeleteScheduled = false;
                // DateTime.MinValue stands for no scheduled time. Cleanup also requires
                // IsDeleteScheduled, so this value alone never triggers removal.
                tenantInfo.ScheduledDeleteTime = DateTime.MinValue;
                tenantInfo.DeleteInitiatedBy = 0;

                ScopeInfoCache<AdTenantInfo>.Update(tenantInfo);
                DynamicScope.UserScopeCache.Initialize();
                ADLicenseComponents.ComputeLicensedUsersQuantity();
                PushTenantDataToBrowser(tenantInfo.TenantId);
                Log.Info($"Tenant:{tenantInfo.TenantFriendlyName} Id:{tenantInfo.TenantId} DeleteScheduleStatus:{tenantInfo.IsDeleteScheduled}");
                long userId = DelegationContext.GetCurrentContext().userId;

                // If the tenant's ActiveDirectorySyncJob task info has a triggerCount of zero, the
                // job is run now for the current user and EnableAdvancedReporting is called.
                // Otherwise both are skipped.
                if (TaskInfo.Get<ActiveDirectorySyncJob>(tenantInfo.TenantId, 0).triggerCount == 0)
                {
                    TaskManager.Run<ActiveDirectorySyncJob>(tenantInfo.TenantId, userId);
                    EnableAdvancedReporting(tenantInfo.TenantId);
                }

                // A zero user id skips auditing. Track would in any case refuse outside user
                // scope.
                if(userId != 0)
                    Track(ActionName.RetainTenant, tenantInfo);

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, Log.GetParamInfo(tenantInfo.TenantId));
                return false;
            }
        }

        /// <summary> 
        /// Validates if tenant's user count can be increased
        /// </summary>
        public static bool CheckLicensedUserForRetain(AdTenantInfo tenantInfo, ref string message)
        {
            Log.Info("Checking Licensed Users for " + tenantInfo.TenantFriendlyName + "...");
            ADLicenseComponents.ComputeLicensedUsersQuantity();
            // Totals are recomputed first. The check is whether purchased units still cover the
            // users of all enabled tenants plus this tenant's LicensedUsers.
            bool isValid = VerifyLicensedUsers(tenantInfo.LicensedUsers);
            if (!isValid)
            {
                // When the insights report pack is licensed but neither the management pack nor
                // the insights audit pack is, a shortage is ignored and the result is valid.
                if (!ADLicenseComponents.ManagementPack.isLicensed && !ADLicenseComponents.InsightsAuditPack.isLicensed &&
                    ADLicenseComponents.InsightsReportPack.isLicensed)
                    isValid = true;
            }
            if (!isValid)
            {
                string licensePackNames = ADLicenseComponents.InsightsAuditPack.packDisplayName;
                // With audit pack name A and a licensed management pack M, this gives "A and M
                // packs"; without the management pack it gives "A pack".
                licensePackNames += ADLicenseComponents.ManagementPack.isLicensed ? " and " + ADLicenseComponents.ManagementPack.packDisplayName + " packs" : " pack";
                int licensedUsers = ComputedLicenseDetails.GetActivePuchasedUnits(ProductNameConstants.ProductNameActiveDirectory).GetUsersCount();
                int activeLicensedUsers = AdTenantInfo.GetEnabledTenantsLicensedUsersCount();
                string unitName = ADLicenseComponents.ManagementPack.text;
                // The first message is used when the tenant needs no units or the purchased units
                // are already used up. Otherwise the remaining units are reported. Example: with
                // 100 purchased, 80 in use and a tenant needing 30, the message says only 20
                // remain but 30 are needed.
                if (tenantInfo.LicensedUsers == 0 || licensedUsers <= activeLicensedUsers)
                    message = $"Your {licensePackNames} allow {licensedUsers} {unitName}, but {activeLicensedUsers} are present. Please upgrade to allow more {unitName}.";
                else
                    message = $"Your {licensePackNames} have only {licensedUsers - activeLicensedUsers} {unitName} remaining, but this tenant needs {tenantInfo.LicensedUsers} more units. Please upgrade to allow more {unitName}.";
            }
            return isValid;
        }


        /// <summary>
        /// Verifies whether the licensed user count is sufficient for an optional expected addition.
        /// </summary>
        /// <param name="expectedAddition">Tenant's licensed user count.</param>
        /// <returns>True if the user count is sufficient. False otherwise.</returns>
        public static bool VerifyLicensedUsers(int expectedAddition = 0)
        {
            // Without a licensed active AD pack any addition passes. Example: 100 purchased and 90
            // in enabled tenants gives true for an addition of 10 (100 >= 100) and false for 11.
            var productPack = LicenseManagement.GetActiveProductPack(ProductNameConstants.ProductNameActiveDirectory);
            if (productPack.isLicensed)
            {
                int licensedUsers = ComputedLicenseDetails.GetActivePuchasedUnits(ProductNameConstants.ProductNameActiveDirectory).GetUsersCount();
                int notifiableTenantTotalUsers = AdTenantInfo.GetEnabledTenantsLicensedUsersCount();
                return licensedUsers >= notifiableTenantTotalUsers + expectedAddition;
            }
            else
            {
                return true;
            }
        }

        public static void AfterTenantsExpiry()
        {
            // Runs the same two refreshes that Delete and Retain run after they change a tenant.
            DynamicScope.UserScopeCache.Initialize();
            ADLicenseComponents.ComputeLicensedUsersQuantity();
        }

        /// <summary>
        /// Only checks access and logs the tenant's name. Returns true when access passes and the
        /// lookup does not throw; the tenant settings are changed in UpdateAdvancedReporting.
        /// </summary>
        public static bool EnableAdvancedReporting(int tenantId)
        {
            try
            {
                if (!ScopeInfoCache<AdTenantInfo>.VerifyUserAccess(tenantId))
                    return false;

                Log.Info($"Enabling Advance Reporting for the tenant - {ScopeInfoCache<AdTenantInfo>.Get(tenantId).TenantFriendlyName} ({tenantId})");
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, Log.GetParamInfo(tenantId));
                return false;
            }
        }

        /// <summary>
        /// Marks the service account as configured at the current UTC time and turns advanced
        /// reporting on. It saves the tenant, then initializes advanced reporting info for it. A
        /// failed access check returns without any change.
        /// </summary>
        public static void UpdateAdvancedReporting(int tenantId)
        {
            try
            {
                if (!ScopeInfoCache<AdTenantInfo>.VerifyUserAccess(tenantId))
                    return;
                AdTenantInfo tenantInfo = ScopeInfoCache<AdTenantInfo>.Get(tenantId);
                tenantInfo.ServiceAccStatus = true;
                tenantInfo.ServiceAccConfigureTime = DateTime.UtcNow;
                tenantInfo.AdvancedReporting = true;
                ScopeInfoCache<AdTenantInfo>.Update(tenantInfo);
                ADAdvancedReportingInfo.Initialize(tenantId);
            }
            catch (Exception e)
            {
                Log.Exception(e, Log.GetParamInfo(tenantId));
            }
        }

        public static bool Cleanup()
        {
            try
            {
                // Selects cached tenants that are scheduled for deletion and whose time is earlier
                // than the current UTC time. An exception from any one of them stops the loop and
                // returns false, leaving later tenants for the next run.
                foreach (AdTenantInfo tenant in ScopeInfoCache<AdTenantInfo>.GetEnumerator().Where(t => t.ScheduledDeleteTime < DateTime.UtcNow && t.IsDeleteScheduled))
                {
                    Log.Info($"Cleaning up tenant {tenant.TenantFriendlyName}({tenant.TenantId})");
                    AdTenantInfo.DeleteTenantData(tenant.TenantId);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Keeps up to skipCount enabled tenants that are not scheduled for deletion, and schedules
        /// every other unscheduled tenant for deletion 30 days ahead for a trial or 45 otherwise.
        /// The tenant found by the most recently logged-in super admin's dataSourceTypeId is kept
        /// first and uses up one skip. Remaining skips go to enabled tenants in TenantId order.
        /// Example: skipCount 1 and that tenant is 3 and enabled, so tenant 3 is kept and skipCount
        /// drops to 0; if tenant 3 were disabled, the lowest-id enabled tenant would be kept
        /// instead.
        /// </summary>
        public static bool RunExpiry(bool isTrial = true, int skipCount = 1)
        {
            try
            {
                int tenantToSkip = 0;
                Account account = AccountManager.GetRecentlyLoggedInSuperAdmin(0);
                List<string> tenantsToDelete = new List<string>();
                List<int> tenantIdsToDelete = new List<int>();
                Log.Info(account.ToJsonString() ?? "");
                AdTenantInfo tenant = ScopeInfoCache<AdTenantInfo>.Get(account.dataSourceTypeId, true);
                if (tenant != null && tenant.IsEnabled && !tenant.IsDeleteScheduled)
                {
                    tenantToSkip = tenant.TenantId;
                    skipCount--;
                }
                Log.Info($"{isTrial} {skipCount} {tenantToSkip}");
                foreach (AdTenantInfo tenantInfo in ScopeInfoCache<AdTenantInfo>.GetEnumerator().OrderBy(t => t.TenantId))
                {
                    // The lambda captures skipCount, so decrements made while handling one tenant
                    // carry over to the tenants after it.
                    ExceptionUtil.Try(() =>
                    {
                        if (tenantInfo.TenantId == tenantToSkip)
                        {
                            Log.Info($"Skipping primary tenant : {tenantInfo.TenantFriendlyName} ({tenantInfo.TenantId})");
                            return;
                        }
                        if (skipCount > 0 && tenantInfo.IsEnabled && !tenantInfo.IsDeleteScheduled)
                        {
                            Log.Info($"Skipping tenant : {tenantInfo.TenantFriendlyName} ({tenantInfo.TenantId})");
                            skipCount--;
                            return;
                        }
                        // Tenants already scheduled keep their existing time. Only newly marked
                        // tenants go into the two lists used for notification, and
                        // DeleteInitiatedBy is 0 because no account started the deletion.
                        if (!tenantInfo.IsDeleteScheduled)
                        {
                            Log.Info($"Disabling license for tenant {tenantInfo.TenantFriendlyName}({tenantInfo.TenantId})");
                            tenantInfo.IsDeleteScheduled = true;
                            tenantInfo.ScheduledDeleteTime = DateTime.Now.AddDays(isTrial ? 30 : 45);
                            tenantInfo.DeleteInitiatedBy = 0;
                            ScopeInfoCache<AdTenantInfo>.Update(tenantInfo);
                            tenantsToDelete.Add(MailTemplates.FormatSubText(tenantInfo.TenantFriendlyName, tenantInfo.TenantName));
                            tenantIdsToDelete.Add(tenantInfo.TenantId);
                        }
                    });
                }

                if (tenantsToDelete.Any())
                {
                    ExceptionUtil.Try(() =>
                    {
                        // Super admin recipients are accounts that are active, or that were never
                        // disabled by another account and have logged in at least once. Their
                        // mails and the tenant names are written to the log.
                        var users = AccountManager.Get(true).Where(acc => acc.isSuperAdmin && (acc.accountStatus || acc.disabledByAccountId == 0 && acc.lastLoginTime != DateTime.MinValue)).Select(acc => acc.mail).ToList();
                        Log.Info("TenantExpiry Mail for SuperAdmins: " + users.ToJsonString() + " " + tenantsToDelete.ToJsonString());
                        foreach (Account user in AccountManager.Get().Where(acc => !acc.isSuperAdmin && (acc.accountStatus || acc.disabledByAccountId == 0 && acc.lastLoginTime != DateTime.MinValue)))
                        {
                            List<string> tenantsDeletedByTenant;
                            // Each non-super-admin account's list is built under that account's
                            // delegation context. It therefore holds only the newly scheduled
                            // tenants that the account's scope returns.
                            using (DelegationContext.User(user.id))
                                tenantsDeletedByTenant = ScopeInfoCache<AdTenantInfo>.GetEnumerator().Where(t => t.TenantId.EqualsAnyOf(tenantIdsToDelete.ToArray())).Select(t => MailTemplates.FormatSubText(t.TenantFriendlyName, t.TenantName)).ToList();
                            Log.Info("TenantExpiry Mail for Admins: " + user.displayName + " " + tenantsDeletedByTenant.ToJsonString());
                        }
                    });
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, Log.GetParamInfo(isTrial));
                return false;
            }
            finally
            {
                // Reinitializes the user scope cache whether the pass succeeded or failed.
                DynamicScope.UserScopeCache.Initialize();
            }
        }

        public static bool RunRenew()
        {
            try
            {
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        public static bool Downgrade()
        {
            return true;
        }

        public static bool HasTenantLicenseRemaining()
        {
            return true;
        }

        /// <summary>
        /// Caches tenant info to the front-end. (It need to be cache while user logging in)
        /// </summary>
        /// <param name="tenantId">Id of the tenant that to be cached. </param>
        /// <returns>True if cached successfully. False otherwise.</returns>
        public static bool PushTenantDataToBrowser(int tenantId)
        {
            try
            {
                // Pushes each cached TaskInfo whose taskId equals the tenant id into the task
                // store, passing false as the second argument.
                foreach (TaskInfo task in TableCache.Get<TaskInfo>().Where(t => t.taskId == tenantId))
                    TaskInfo.TaskStore.Push(task, false);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, $"tenantId: {tenantId}");
                return false;
            }
        }

        public static bool Track(ActionName action, AdTenantInfo tenantInfo)
        {
            // Outside user scope nothing is audited and false is returned. This covers
            // system-context calls such as Retain from a background task.
            if (!DelegationContext.GetCurrentContext().isUserScope)
            {
                Log.Info($"Not Running in User Context! : {action} {tenantInfo.TenantId} {tenantInfo.TenantFriendlyName}");
                return false;
            }
            // The audit entry stores the tenant's client form. Its action and target names are
            // then used to update the user event for this tenant.
            AccountAudit accountAudit = AccountAuditTracker.AddAccountAuditTrack(DelegationContext.GetCurrentContext().userId, ModulesEnum.AdSetup, SubModulesEnum.Tenant, action,
                    tenantInfo.TenantFriendlyName, tenantInfo.TenantId, tenantInfo.ToClient());
            Tracker.UpdateUserEvent(accountAudit.actionName, accountAudit.targetName, tenantInfo.TenantId);
            return true;
        }
    }
}
