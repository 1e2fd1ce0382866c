/*
 * Manages the lifecycle of monitored tenant records: enabling and disabling, sync toggling,
 * scheduled and immediate deletion, retention under license limits, bulk expiry, module
 * activation, directory-write consent, and Microsoft Graph lookups of domains and subscribed SKUs.
 * Instance methods queue work: each public entry point hands AddAction a cached MethodInfo and its
 * arguments, and the matching WithResult method, which returns a (success, message) pair, later
 * runs against targetObject. Static methods work directly on ScopeInfoCache<TenantInfo>: they
 * check access and super-admin rights, change the cached record, call Update, then refresh
 * dependent caches such as UserScopeCache, license counts and UserIdCache. Audit entries are
 * written through Track, which writes only in a user delegation context, so system-scope calls
 * change state without an audit record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Azure.AzureApplicationInstance;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Controllers;
using Zalmevan.Office365.Exchange;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Reporter;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.Office365.Operations.Setup.Tenant.Eums;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.MailTemplates;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Office365Microservices.Data;
using Zalmevan.Office365.PartnerCenter;
using Zalmevan.Office365.PartnerCenter.PersistentObjects;
using Zalmevan.Office365.Operations.Auth;
using Microsoft.Graph;
using Nito.AsyncEx;
using ServiceApplicationType = Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config.ServiceApplicationType;

namespace Zalmevan.Office365.Operations.Setup.Tenant
{
    public class TenantManagement : MonitoringEntityManagement<TenantInfo>
    {
        /// <summary>
        /// Resolved once by reflection from the method name with public instance binding; the
        /// string must match a public instance method of this class exactly, otherwise GetMethod
        /// yields null and the queued action carries no method.
        /// </summary>
        public static readonly MethodInfo UpdateSyncStatusWithResultMethodInfo = typeof(TenantManagement).GetMethod("UpdateSyncStatusWithResult", BindingFlags.Instance | BindingFlags.Public);
        public static readonly MethodInfo EnableModuleStatusMethodInfo = typeof(TenantManagement).GetMethod("EnableModuleStatus", BindingFlags.Instance | BindingFlags.Public);
        public static readonly MethodInfo UpdateTenantModeWithResultMethodInfo = typeof(TenantManagement).GetMethod("UpdateTenantModeWithResult", BindingFlags.Instance | BindingFlags.Public);
        public static readonly MethodInfo ConfigureCustomerTenantWithResultMethodInfo = typeof(TenantManagement).GetMethod("ConfigureCustomerTenantWithResult", BindingFlags.Instance | BindingFlags.Public);


        public TenantManagement() : base()
        {

        }

        /// <summary>
        /// Loads the tenant from the scope cache, and the same instance becomes both the target and
        /// the object to update, so later WithResult calls read the record as it was at
        /// construction.
        /// </summary>
        public TenantManagement(int tenantId) : base()
        {
            targetObject = objectToUpdate = ScopeInfoCache<TenantInfo>.Get(tenantId);
        }

        /// <summary>
        /// Called back by the base class with the tenant it resolved; both fields point at the same
        /// instance, as in the id constructor.
        /// </summary>
        protected override void ConstructorCallBack(TenantInfo tenantInfo)
        {
            targetObject = objectToUpdate = tenantInfo;
        }

        /// <summary>
        /// Add multiple tenant to be monitored by zalmevan 
        /// </summary>
        public void AddTenants(string tenantsToBeAdded, long mode)
        {
            // The add action is queued first; the mode update goes into
            // actionsToBePerformedAfterTracking rather than through AddAction, carrying the
            // caller's mode as its only argument.
            PrepareDataForAddEntitiesAndAddAction("AddTenants", tenantsToBeAdded);
            actionsToBePerformedAfterTracking.Add(("UpdateTenantModeWithResult", UpdateTenantModeWithResultMethodInfo, new object[] { mode }));
        }

        public void UpdateSyncStatus(int syncStatus)
        {
            Log.Info($"T:{targetObject.TenantId} Stage - UpdateSyncStatus :{syncStatus}");
            // The integer is reduced to a bool here: only 1 enables sync, and any other value,
            // such as 0, 2 or -1, disables it.
            AddAction("UpdateSyncStatus", UpdateSyncStatusWithResultMethodInfo, new object[] { syncStatus == 1 });
        }

        public void EnableModule(long moduleId)
        {
            // The raw module id is passed on unchanged; EnableModuleStatus casts it to
            // Office365ModuleType when the action runs.
            AddAction("EnableModule", EnableModuleStatusMethodInfo, new object[] { moduleId });
        }

        public void UpdateTenantMode(long mode)
        {
            AddAction("UpdateTenantModeWithResult", UpdateTenantModeWithResultMethodInfo, new object[] { mode });
        }

        public void ConfigureCustomerTenant(bool configureStatus)
        {
            AddAction("ConfigureCustomerTenantWithResult", ConfigureCustomerTenantWithResultMethodInfo, new object[] { configureStatus });
        }

        public (bool, string) UpdateSyncStatusWithResult(bool isEnabled)
        {
            // Delegates to the controller; the pair is true only when statusCode equals
            // SUCCESS_CODE, and the response text is returned on both paths so failures keep their
            // reason.
            ApiResponse response = new TenantController().SyncStatus(this.targetObject.TenantId, isEnabled);

            if (response.statusCode == ApiResponse.SUCCESS_CODE)
                return (true, response.text);
            else
                return (false, response.text);
        }

        public (bool, string) ConfigureCustomerTenantWithResult(bool configureStatus)
        {
            // Runs the consent flow for the target tenant with tryEnableTenantMode set, so a
            // successful consent may also enable advanced reporting.
            return ConsentDirWritePermission(targetObject.TenantId);
        }

        public (bool, string) UpdateTenantModeWithResult(long mode)
        {
            // The module to enable depends on the requested flags: AdvancedReporting by default,
            // ManagementMode whenever the requested mode contains the ManagementMode flag.
            Office365ModuleType moduleType = Office365ModuleType.AdvancedReporting;
            if (((TenantMode)mode).HasFlag(TenantMode.ManagementMode))
                moduleType = Office365ModuleType.ManagementMode;

            // Re-reads the record from the cache rather than using targetObject, so the comparison
            // below uses the current stored mode.
            TenantInfo tenantInfo = ScopeInfoCache<TenantInfo>.Get(targetObject.TenantId);

            // A request equal to the stored mode succeeds without enabling anything.
            if (tenantInfo.tenantMode == mode)
            {
                return (true, "Management mode activation successfully for Tenant '" + targetObject.FriendlyName + "'"); 
            }
            else if (((TenantMode)tenantInfo.tenantMode).HasFlag(TenantMode.ManagementMode) && mode == 1)
            {
                return (false, "Tenant '" + targetObject.FriendlyName + "' - Downgrading the management mode is not allowed");
            }
            else
            {
                // The outcome of TenantInfo.EnableModule decides both the success flag and which
                // of the two messages is returned.
                bool isActivated = TenantInfo.EnableModule(targetObject.TenantId, moduleType);
                string message = (isActivated ? "Management mode activation successfully for Tenant '" + targetObject.FriendlyName + "'" : "Management mode activation failed for Tenant '" + targetObject.FriendlyName + "'.Please contact support@vendor.example for assistance.");

                return (isActivated, message);
            }
        }

        public (bool, string) EnableModuleStatus(long moduleId)
        {
            // Any long is cast straight to the enum with no range check, so an undefined value
            // reaches EnableModule as is.
            bool isActivated = TenantInfo.EnableModule(targetObject.TenantId, (Office365ModuleType)moduleId);

            string message = (isActivated ? "Management mode activation successfully for Tenant '" + targetObject.FriendlyName + "'" : "Management mode activation failed for Tenant '" + targetObject.FriendlyName + "'.Please contact support@vendor.example for assistance.");

            return (isActivated, message);
        }

        /// <summary>
        /// Toggle isEnabled Status of a TenantInfo entity
        /// </summary>
        /// <param name="tenantId">Id of the TenantInfo entity</param>
        /// <param name="toEnable">false -> Disable | true -> Enable</param>
        public static bool EnableStatus(int tenantId, bool toEnable)
        {
            // Any exception in the steps below is logged with the parameters and reported as false
            // rather than thrown.
            try
            {
                // Two gates in order: the caller must be able to see the tenant, then must be a
                // logged-in super admin; a missing account also refuses.
                if (!ScopeInfoCache<TenantInfo>.VerifyUserAccess(tenantId))
                    return false;
                var loggedInAccount = AccountManager.GetLoggedInUserAccount();

                if (loggedInAccount == null || !loggedInAccount.isSuperAdmin)
                    return false;

                // Disabling is refused whenever exactly one tenant in the cache is enabled and not
                // scheduled for deletion; with two such tenants the count is 2 and the call
                // proceeds. The count is over the whole cache and does not look at which tenant is
                // the target.
                if (!toEnable && ScopeInfoCache<TenantInfo>.GetEnumerator().Count(t => t.IsEnabled && !t.IsDeleteScheduled) == 1)
                    return false;//skip if one

                TenantInfo tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId);
                tenantInfo.IsEnabled = toEnable;

                // The change is saved before the user scope cache is rebuilt, so the rebuild sees
                // the new enabled state.
                ScopeInfoCache<TenantInfo>.Update(tenantInfo);
                UserScopeCache.Initialize();
                if (toEnable)
                {
                    // On enable, dashboard stats and task records are pushed out, and user and
                    // group ids are loaded only if the cache has not loaded them for this tenant
                    // yet.
                    PushTenantDataToBrowser(tenantId);

                    if (!UserIdCache.HasLoaded(tenantId))
                    {
                        UserIdCache.LoadUserIds(tenantId);
                        UserIdCache.LoadGroupIds(tenantId);
                    }
                    Track(ActionName.EnableTenant, tenantInfo);
                }
                else
                {
                    Track(ActionName.DisableTenant, tenantInfo);
                }

                Log.Info($"Tenant:{tenantInfo.TenantFriendlyName} Id:{tenantInfo.TenantId} Status:{tenantInfo.IsEnabled}");

                return true;
            }
            catch (Exception exception)
            {
                Log.Exception(exception, Log.GetParamInfo(tenantId, toEnable));
                return false;
            }
        }

        /// <summary>
        /// Toggle SyncStatus of a TenantInfo entity
        /// </summary>
        /// <param name="tenantId">Id of the TenantInfo entity</param>
        /// <param name="toEnable">false -> Disable | true -> Enable</param>
        public static bool SyncStatus(int tenantId, bool toEnable, bool ignoreContextScope = false)
        {
            try
            {
                // With ignoreContextScope set, both the access check and the super-admin check are
                // skipped; UpdateAdvancedReporting relies on this when it turns sync on.
                if (!ignoreContextScope && !ScopeInfoCache<TenantInfo>.VerifyUserAccess(tenantId))
                    return false;

                if (!ignoreContextScope)
                {
                    var loggedInAccount = AccountManager.GetLoggedInUserAccount();
                    if (!loggedInAccount.isSuperAdmin)
                        return false;
                }

                TenantInfo tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId);
                // The bool is stored as an int from SysAccountSetupSate: initiated when enabling,
                // not initiated when disabling.
                tenantInfo.SyncStatus = toEnable ? (int)SysAccountSetupSate.SYSACC_SETUP_INITIATED : (int)SysAccountSetupSate.SYSACC_SETUP_NOT_INITIATED;

                // Here the audit entry is written before the cache update, unlike EnableStatus
                // where tracking follows the update.
                Track(toEnable ? ActionName.EnableSync : ActionName.DisableSync, tenantInfo);

                ScopeInfoCache<TenantInfo>.Update(tenantInfo);

                if (toEnable)
                {
                    // As in EnableStatus, user and group ids are loaded only once per tenant.
                    if (!UserIdCache.HasLoaded(tenantId))
                    {
                        UserIdCache.LoadUserIds(tenantId);
                        UserIdCache.LoadGroupIds(tenantId);
                    }
                }

                Log.Info($"Tenant:{tenantInfo.TenantFriendlyName} Id:{tenantInfo.TenantId} Status:{tenantInfo.SyncStatus}");
                return true;
            }
            catch (Exception exception)
            {
                Log.Exception(exception, Log.GetParamInfo(tenantId, toEnable));
                return false;
            }
        }


        /// <summary>
        /// Schedule deletion of a TenantInfo entity
        /// </summary>
        /// <param name="tenantId">Id of the TenantInfo entity</param>
        public static bool Delete(int tenantId)
        {
            // Schedules deletion rather than deleting; DeleteNow or Cleanup later remove the data,
            // and Retain can undo it.
            try
            {
                if (!ScopeInfoCache<TenantInfo>.VerifyUserAccess(tenantId))
                    return false;
                var loggedInAccount = AccountManager.GetLoggedInUserAccount();
                if (!loggedInAccount.isSuperAdmin)
                    return false;
                // Refuses whenever exactly one tenant in the cache is not scheduled for deletion,
                // so this method never schedules the last remaining one.
                if (ScopeInfoCache<TenantInfo>.GetEnumerator().Count(t => !t.IsDeleteScheduled) == 1)
                    return false;
                //skip if one

                TenantInfo tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId);
                tenantInfo.IsDeleteScheduled = true;
                // The deletion time is the next local midnight converted to UTC. If that is under
                // two hours away it moves to the midnight after: a request at 22:30 local gives
                // 1.5 hours, so the time becomes about 25.5 hours ahead.
                tenantInfo.ScheduledDeleteTime = DateTime.Now.AddDays(1).Date.ToUniversalTime();
                if (tenantInfo.ScheduledDeleteTime.Subtract(DateTime.UtcNow).TotalHours < 2)
                {
                    tenantInfo.ScheduledDeleteTime = DateTime.Now.AddDays(2).Date.ToUniversalTime();
                }
                // Records who asked for the deletion; Retain resets this to 0.
                tenantInfo.DeleteInitiatedBy = AccountManager.GetLoggedInUserAccount().id;

                ScopeInfoCache<TenantInfo>.Update(tenantInfo);
                // After saving, the user scope cache is rebuilt, cached Exchange mailbox data for
                // this tenant is dropped, and the licensed-user totals are recomputed.
                UserScopeCache.Initialize();
                ExchangeMailboxCache.RemoveCacheForTenant(tenantId);
                O365LicenseComponents.ComputeLicensedUsersQuantity();

                Log.Info($"Tenant:{tenantInfo.TenantFriendlyName} Id:{tenantInfo.TenantId} DeleteScheduleStatus:{tenantInfo.IsDeleteScheduled}");
                Track(ActionName.DeleteTenant, tenantInfo);

                return true;
            }
            catch (Exception exception)
            {
                Log.Exception(exception, Log.GetParamInfo(tenantId));
                return false;
            }
        }

        /// <summary>
        /// The access and super-admin checks sit outside the try, so an exception there reaches the
        /// caller instead of becoming false.
        /// </summary>
        public static bool DeleteNow(int tenantId)
        {
            if (!ScopeInfoCache<TenantInfo>.VerifyUserAccess(tenantId))
                return false;
            var loggedInAccount = AccountManager.GetLoggedInUserAccount();
            if (!loggedInAccount.isSuperAdmin)
                return false;
            try
            {
                TenantInfo tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId);
                // Only a tenant already scheduled for deletion may be deleted at once; otherwise
                // nothing happens.
                if (!tenantInfo.IsDeleteScheduled)
                    return false;

                // An enabled tenant is first disabled through the licenser, which takes the record
                // by ref; a failed disable throws, the catch below logs it and returns false, and
                // no data is deleted.
                if (tenantInfo.IsEnabled)
                {
                    var (status, errorMessage) = CostableEntityLicenser.Disable(ref tenantInfo);
                    if (!status)
                        throw new Exception("Unable to disable tenant.");
                }

                // Tenants added by an MSP are excluded through the base class before their data is
                // removed.
                if (tenantInfo.isAddedByMsp)
                    MonitoringEntityManagement<TenantInfo>.Exclude(tenantInfo);

                // Deletes the tenant's data by id; the log and audit lines below still use the
                // in-memory record.
                TenantInfo.DeleteTenantData(tenantId);

                Log.Info($"Tenant:{tenantInfo.TenantFriendlyName} Id:{tenantInfo.TenantId} DeleteScheduleStatus:{tenantInfo.IsDeleteScheduled}");
                Track(ActionName.DeleteTenantNow, tenantInfo);
                return true;
            }
            catch (Exception exception)
            {
                Log.Exception(exception, Log.GetParamInfo(tenantId));
                return false;
            }
        }

        public static bool Retain(int tenantId)
        {
            try
            {
                // In system scope the access and super-admin checks are skipped, so background
                // callers can retain tenants.
                if (!DelegationContext.GetCurrentContext().isSystemScope)
                {
                    if (!ScopeInfoCache<TenantInfo>.VerifyUserAccess(tenantId))
                        return false;
                    var loggedInAccount = AccountManager.GetLoggedInUserAccount();
                    if (!loggedInAccount.isSuperAdmin)
                        return false;
                }
                TenantInfo tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId);
                // Only a tenant scheduled for deletion can be retained; any other returns false.
                if (!tenantInfo.IsDeleteScheduled)
                    return false;


                // An enabled tenant goes through the private overload and its license check. A
                // disabled one is re-enabled through the licenser, and the result is true only
                // when Enable reports success and the re-read cached record no longer has
                // IsDeleteScheduled set.
                if (tenantInfo.IsEnabled)
                {
                    return Retain(tenantInfo);
                }
                else
                {
                    var (status, errorMessage) = CostableEntityLicenser.Enable(ref tenantInfo);
                    return status && !ScopeInfoCache<TenantInfo>.Get(tenantId).IsDeleteScheduled;
                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception, Log.GetParamInfo(tenantId));
            }
            // Reached only after an exception was logged.
            return false;
        }

        /// <summary>
        /// Does the actual un-scheduling for an enabled tenant: license check first, then clear the
        /// delete fields, save, refresh caches and push data, and start the first sync if none has
        /// run.
        /// </summary>
        private static bool Retain(TenantInfo tenantInfo)
        {
            try
            {
                if (!tenantInfo.IsDeleteScheduled)
                    return false;

                string message = "";

                // If the purchased units cannot cover this tenant's licensed users, nothing is
                // changed and the explanation is only logged.
                if (!CheckLicensedUserForRetain(tenantInfo, ref message))
                {
                    Log.Info($"Tenant: {tenantInfo.TenantFriendlyName} LicensedUsers: {tenantInfo.LicensedUsers} Msg: {message}");

                    return false;
                }

                // Resets every deletion field: flag off, time to DateTime.MinValue, initiator to
                // 0, and LicenseStatus emptied.
                tenantInfo.IsDeleteScheduled = false;
                tenantInfo.ScheduledDeleteTime = DateTime.MinValue;
                tenantInfo.DeleteInitiatedBy = 0;
                tenantInfo.LicenseStatus = "";
                ScopeInfoCache<TenantInfo>.Update(tenantInfo);
                UserScopeCache.Initialize();
                O365LicenseComponents.ComputeLicensedUsersQuantity();
                if (!UserIdCache.HasLoaded(tenantInfo.TenantId))
                {
                    UserIdCache.LoadUserIds(tenantInfo.TenantId);
                    UserIdCache.LoadGroupIds(tenantInfo.TenantId);
                }
                PushTenantDataToBrowser(tenantInfo.TenantId);

                Log.Info($"Tenant:{tenantInfo.TenantFriendlyName} Id:{tenantInfo.TenantId} DeleteScheduleStatus:{tenantInfo.IsDeleteScheduled}");

                long userId = DelegationContext.GetCurrentContext().userId;
                // A triggerCount of 0 means the Azure sync job has never been started for this
                // tenant, so it is run now under the current user id, and advanced reporting is
                // activated if it is allowed but not yet on.
                if (TaskInfo.Get<AzureSyncJob>(tenantInfo.TenantId).triggerCount == 0)
                {
                    TaskManager.Run<AzureSyncJob>(tenantInfo.TenantId, userId);
                    if (tenantInfo.CanEnableAdvancedReporting && !tenantInfo.AdvancedReporting)
                        TenantManagement.EnablingModeActivation(tenantInfo.TenantId);
                }


                // A zero user id, as in system scope, skips the audit entry; Track would also
                // refuse outside a user scope.
                if (userId != 0)
                    Track(ActionName.RetainTenant, tenantInfo);

                return true;
            }
            catch (Exception exception)
            {
                Log.Exception(exception, Log.GetParamInfo(tenantInfo.TenantId));
                return false;
            }
        }

        public static bool CheckLicensedUserForRetain(TenantInfo tenantInfo, ref string message)
        {
            Log.Info($"Checking Licensed Users for {tenantInfo.TenantFriendlyName}...");
            // Totals are recomputed first so the check and the message below use current counts.
            O365LicenseComponents.ComputeLicensedUsersQuantity();

            bool isVerified = VerifyLicensedUsers(tenantInfo.LicensedUsers);
            if (!isVerified)
            {
                string subscriptions = O365LicenseComponents.InsightsPack.packDisplayName;
                // Names the insights pack, adding the management pack when that pack is licensed,
                // for use in the message.
                subscriptions += (O365LicenseComponents.ManagementPack.isLicensed ? " and " + O365LicenseComponents.ManagementPack.packDisplayName + " packs" : " pack");

                int purchasedUnits = ComputedLicenseDetails.GetActivePuchasedUnits(ProductNameConstants.ProductNameO365).GetUsersCount();
                int usedUnits = TenantInfo.GetEnabledTenantsLicensedUsersCount();
                string productLabel = O365LicenseComponents.InsightsPack.text;

                // Picks the message. With 500 purchased, 450 used and a tenant needing 80, the
                // check fails because 500 < 530, and since the tenant needs more than 0 and 500 >
                // 450 the text says only 50 remain but 80 are needed. With 500 used, or a tenant
                // with 0 licensed users, the first message is used.
                if (tenantInfo.LicensedUsers == 0 || purchasedUnits <= usedUnits)
                    message = $"Your {subscriptions} allow {purchasedUnits} {productLabel}, but {usedUnits} are present. Please upgrade to allow more {productLabel}.";
                else
                    message = $"Your {subscriptions} have only {purchasedUnits - usedUnits} {productLabel} remaining, but this tenant needs {tenantInfo.LicensedUsers} more units. Please upgrade to allow more {productLabel}.";
            }

            return isVerified;
        }

        public static bool VerifyLicensedUsers(int expectedAddition = 0)
        {
            ProductLicensePack currPack = LicenseManagement.GetActiveProductPack(ProductNameConstants.ProductNameO365);
            // When the product pack is not licensed there is no unit limit and the check passes.
            if (currPack.isLicensed)
            {
                int purchasedUnits = ComputedLicenseDetails.GetActivePuchasedUnits(ProductNameConstants.ProductNameO365).GetUsersCount();
                int usedUnits = TenantInfo.GetEnabledTenantsLicensedUsersCount();

                // The addition must fit in what is left: 100 purchased and 90 used accept an
                // addition of 10 (100 >= 100) but refuse 11.
                return purchasedUnits >= (usedUnits + expectedAddition);
            }
            return true;
        }

        public static bool EnableAdvancedReporting(int tenantId)
        {
            try
            {
                if (!ScopeInfoCache<TenantInfo>.VerifyUserAccess(tenantId))
                    return false;
                // The log line reads the friendly name from the cache, so an unknown id throws
                // here and is reported as false by the catch.
                Log.Info($"Enabling Advance Reporting for the tenant - {ScopeInfoCache<TenantInfo>.Get(tenantId).TenantFriendlyName} ({tenantId})");
                return TenantInfo.EnableModule(tenantId, Office365ModuleType.AdvancedReporting);
            }
            catch (Exception exception)
            {
                Log.Exception(exception, Log.GetParamInfo(tenantId));
                return false;
            }
        }

        public static void UpdateAdvancedReporting(int tenantId)
        {
            try
            {
                if (!ScopeInfoCache<TenantInfo>.VerifyUserAccess(tenantId))
                    return;
                var tenant = ScopeInfoCache<TenantInfo>.Get(tenantId);
                // Marks the service account as configured now in UTC and turns advanced reporting
                // on in the record.
                tenant.ServiceAccStatus = true;
                tenant.ServiceAccConfigureTime = DateTime.UtcNow;
                tenant.AdvancedReporting = true;
                // Sync is switched on only if it was never initiated, passing ignoreContextScope
                // so the super-admin check does not block this path.
                if (tenant.SyncStatus == (int)SysAccountSetupSate.SYSACC_SETUP_NOT_INITIATED)
                    SyncStatus(tenantId, true, true);
                ScopeInfoCache<TenantInfo>.Update(tenant);

                // Set up after the record is saved; the second argument is false.
                AdvancedReportingInfo.Initialize(tenantId, false);
            }
            catch (Exception exception)
            {
                Log.Exception(exception, Log.GetParamInfo(tenantId));
            }
        }

        public static bool EnablingModeActivation(int tenantId, bool isMgmtMode = false)
        {
            try
            {
                bool IsDone = false;

                if (!ScopeInfoCache<TenantInfo>.VerifyUserAccess(tenantId))
                    return false;

                // Management mode with an existing service application for the tenant updates that
                // application's permissions; any other case, including management mode with no
                // service application, runs the reporting web service setup.
                if (isMgmtMode && ServiceApplicationInfoCache.Get(tenantId, ServiceApplicationName.ZalmeVanServiceApplication) != null)
                {
                    IsDone = new ServiceAppManagement(tenantId, ServiceApplicationType.Get(0)).UpdatePermissons();
                }
                else
                    IsDone = Reporter.ReportingWebService.ReportingWebServiceSetup.Start(tenantId);

                // The management pack trial starts only when management mode was requested, the
                // activation succeeded and the pack is not yet activated; the non-short-circuit &
                // gives the same result as && for these bools.
                if (isMgmtMode & IsDone)
                    if (!O365LicenseComponents.ManagementPack.activated)
                        O365LicenseComponents.ManagementPack.StartTrialV2();

                return IsDone;
            }
            catch (Exception exception)
            {
                Log.Exception(exception, Log.GetParamInfo(tenantId));
                return false;
            }
        }

        /// <summary>
        /// Deletes the data of every tenant whose scheduled deletion time has passed.
        /// </summary>
        public static bool Cleanup()
        {
            try
            {
                // One exception ends the loop and returns false, so tenants after the failing one
                // stay until the next run.
                foreach (TenantInfo tenant in ScopeInfoCache<TenantInfo>.GetEnumerator().Where(t => t.ScheduledDeleteTime < DateTime.UtcNow && t.IsDeleteScheduled))
                {
                    Log.Info($"Cleaning up tenant {tenant.TenantFriendlyName}({tenant.TenantId})");
                    TenantInfo.DeleteTenantData(tenant.TenantId);
                }
                return true;
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
                return false;
            }
        }

        /// <summary>
        /// Schedules expiry for every tenant except the primary one and up to skipCount further
        /// enabled, non-scheduled tenants, in ascending TenantId order.
        /// </summary>
        public static bool RunExpiry(bool isTrial = true, int skipCount = 1)
        {
            try
            {
                int tenantToSkip = 0;
                var superAdmin = AccountManager.GetRecentlyLoggedInSuperAdmin();
                List<string> tenantsToDelete = new List<string>();
                List<int> tenantIdsToDelete = new List<int>();

                Log.Info(superAdmin.ToJsonString());
                // The primary tenant is looked up through the most recently logged-in super
                // admin's dataSourceTypeId; if it is enabled and not scheduled, it is kept and
                // uses up one skip. With skipCount 1, only that tenant is kept; if it is disabled,
                // the lowest-id enabled tenant is kept instead.
                TenantInfo primaryTenant = ScopeInfoCache<TenantInfo>.Get(superAdmin.dataSourceTypeId, true);
                if (primaryTenant != null && primaryTenant.IsEnabled && !primaryTenant.IsDeleteScheduled)
                {
                    tenantToSkip = primaryTenant.TenantId;
                    skipCount--;
                }

                Log.Info($"{isTrial} {skipCount} {tenantToSkip}");

                foreach (TenantInfo tenantInfo in ScopeInfoCache<TenantInfo>.GetEnumerator().OrderBy(t => t.TenantId))
                {
                    ExceptionUtil.Try(() =>
                    {
                        if (tenantInfo.TenantId == tenantToSkip)
                        {
                            Log.Info($"Skipping primary tenant : {tenantInfo.TenantFriendlyName} ({tenantInfo.TenantId})");
                        }
                        else if (skipCount > 0 && tenantInfo.IsEnabled && !tenantInfo.IsDeleteScheduled)
                        {
                            Log.Info($"Skipping tenant : {tenantInfo.TenantFriendlyName} ({tenantInfo.TenantId})");
                            skipCount--;
                        }
                        else if (!tenantInfo.IsDeleteScheduled)
                        {
                            Log.Info($"Disabling license for tenant {tenantInfo.TenantFriendlyName}({tenantInfo.TenantId})");
                            // Expiry is scheduled 30 days ahead for a trial and 45 days otherwise,
                            // with the initiator set to 0 rather than an account id.
                            tenantInfo.IsDeleteScheduled = true;
                            tenantInfo.ScheduledDeleteTime = DateTime.Now.AddDays(isTrial ? 30 : 45);
                            tenantInfo.DeleteInitiatedBy = 0;
                            ScopeInfoCache<TenantInfo>.Update(tenantInfo);
                            // Each expiring tenant is collected both as display text and as an id;
                            // the ids are used below to work out what each admin can see.
                            tenantsToDelete.Add(MailTemplates.FormatSubText(tenantInfo.TenantFriendlyName, tenantInfo.TenantName));
                            tenantIdsToDelete.Add(tenantInfo.TenantId);
                        }
                    });

                }
                if (tenantsToDelete.Any())
                {
                    ExceptionUtil.Try(() =>
                    {
                        // Super admins count if their account is active, or if it was never
                        // disabled by another account and has logged in at least once.
                        List<string> mailAddrsForSuperAdmins = AccountManager.Get(true)
                          .Where(acc => acc.isSuperAdmin && (acc.accountStatus || (acc.disabledByAccountId == 0 && acc.lastLoginTime != DateTime.MinValue)))
                          .Select(acc => acc.mail).ToList();

                        //get superAdmins included
                        Log.Info("TenantExpiry Mail for SuperAdmins: " + mailAddrsForSuperAdmins.ToJsonString() + " " + tenantsToDelete.ToJsonString());


                        foreach (var admin in AccountManager.Get(false).Where(acc => !acc.isSuperAdmin && (acc.accountStatus || (acc.disabledByAccountId == 0 && acc.lastLoginTime != DateTime.MinValue))))
                        {
                            List<string> tenants;

                            // Switching the delegation context to each admin limits the listing to
                            // the expiring tenants that admin can see.
                            using (DelegationContext.User(admin.id))
                            {
                                tenants = ScopeInfoCache<TenantInfo>.GetEnumerator().Where(t => t.TenantId.EqualsAnyOf(tenantIdsToDelete.ToArray())).Select(t => MailTemplates.FormatSubText(t.TenantFriendlyName, t.TenantName)).ToList();
                            }
                            Log.Info("TenantExpiry Mail for Admins: " + admin.displayName + " " + tenants.ToJsonString());
                            if (tenants.Any())
                            {
                            }
                        }//end foreach
                    });
                }
                return true;
            }
            catch (Exception exception)
            {
                Log.Exception(exception, Log.GetParamInfo(isTrial));
            }
            finally
            {
                // Runs even after an exception, so the user scope and license totals are refreshed
                // whatever was scheduled before the failure.
                AfterTenantsExpiry();
            }

            // Reached only when the try block threw.
            return false;
        }

        public static void AfterTenantsExpiry()
        {
            // Rebuilds user scopes and recomputes licensed-user totals after expiry changed the
            // tenant records.
            UserScopeCache.Initialize();
            O365LicenseComponents.ComputeLicensedUsersQuantity();
        }

        public static bool PushTenantDataToBrowser(int tenantId)
        {
            try
            {
                // Dashboard stat pushes run inside JustTry, so the task records below are still
                // pushed even if this part fails.
                ExceptionUtil.JustTry(() =>
                {
                    foreach (ICrunchedStat stat in DashboardStatsCache.Get(Office365DelegationControl.Tenant.id, tenantId, 0))
                    {
                        DashboardStatsCache.PushToStore(stat);
                    }
                });

                // Every cached task whose taskId equals the tenant id is pushed to the task store.
                foreach (TaskInfo taskInfo in TableCache.Get<TaskInfo>().Where(t => t.taskId == tenantId))
                    TaskInfo.TaskStore.Push(taskInfo, false);
                return true;
            }
            catch (Exception exception)
            {
                Log.Exception(exception, $"tenantId: {tenantId}");
            }
            return false;
        }

        public static bool Track(ActionName action, TenantInfo tenantInfo, string extraInfo = null)
        {
            // Writes nothing outside a user delegation context and returns false, which is why
            // system-scope changes leave no audit entry.
            if (!DelegationContext.GetCurrentContext().isUserScope)
            {
                Log.Info($"Not Running in User Context! : {action} {tenantInfo.TenantId} {tenantInfo.TenantFriendlyName}");
                return false;
            }
            // The audit row is filed under Tools and Tenant for the acting user, carrying the
            // tenant's name, id and client form, plus any extra text.
            AccountAudit track = AccountAuditTracker.AddAccountAuditTrack(
                                DelegationContext.GetCurrentContext().userId,
                                ModulesEnum.Tools,
                                SubModulesEnum.Tenant,
                                action,
                                tenantInfo.TenantFriendlyName,
                                tenantInfo.TenantId,
                                tenantInfo.ToClient(),
                                extraInfo);

            // Also records the user event under the same action and target name as the audit row.
            Zalmevan.ProductCore.Essentials.Tracking.Tracker.UpdateUserEvent(track.actionName, track.targetName, tenantInfo.TenantId);
            return true;
        }


        public static (bool, string) ValidateTenantsToBeExcluded(IEnumerable<object> tenants)
        {
            // Only TenantInfo items are checked and other objects are ignored; an empty sequence
            // passes.
            foreach (object tenant in tenants)
            {
                if (tenant is TenantInfo t && !t.isAddedByMsp)
                    return (false, "You can't exclude tenants which is not added by MSP!");
            }
            return (true, "");
        }

        public static (bool, string) ConsentDirWritePermission(int tenantId)
        {
            // Always asks the core method to also try enabling advanced reporting.
            return ConsentDirWritePermissionCore(tenantId, true);
        }

        public static (bool, string) ConsentDirWritePermissionCore(int tenantId, bool tryEnableTenantMode)
        {
            // Read outside the try, so a failure here reaches the caller; inside, the record is
            // needed for every error message.
            var ti = ScopeInfoCache<TenantInfo>.Get(tenantId);
            try
            {
                PartnerCenterServiceProvider provider = PartnerCenterServiceProvider.GetServiceProvider();
                var (authResult, customer) = provider.ConsentDirWritePermission(ti.TenantGuid.ToString());
                // A null auth result means silent consent failed: the error is stored on the
                // record, OnAddError is set and saved, and that error text is returned.
                if (authResult == null)
                {
                    ti.dirWriteConsentStatus = false;
                    ti.errorDetails = "Silent consent for the ZalmeVan service principal failed. Please verify that you have sufficient privileges for '" + (ti.TenantFriendlyName ?? ("tid:" + ti.TenantGuid.ToString())) + "'.";
                    ti.OnAddError = true;
                    ScopeInfoCache<TenantInfo>.Update(ti);
                    Log.Error($"T:{tenantId} {ti.errorDetails}");
                    return (false, ti.errorDetails);
                }
                // The auth info is built from the MSP tenant's delegated service application with
                // a Graph scope for this tenant, and tagged with this tenant's sequence id.
                ServiceAppInfo serviceApp = ServiceApplicationInfoCache.Get(TenantInfo.mspTenantId, ServiceApplicationName.ZalmeVanDelegatedService);
                ServiceAppAuthInfo azureAuthInfo = new ServiceAppAuthInfo(authResult, serviceApp, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId));
                azureAuthInfo.tenantSequenceId = tenantId;

                // An unconfigured tenant gets its auth info and customer company name written
                // through UpdateAuthInfo, which takes the record by ref; an already configured one
                // only stores the new auth info.
                if (!ti.IsConfigured)
                    TenantInfo.UpdateAuthInfo(ref ti, azureAuthInfo, false, true, customer.companyName, true);
                else
                    azureAuthInfo.Put();

                ti.dirWriteConsentStatus = true;
                ti.OnAddError = false;
                ti.errorDetails = "-";
                Log.Info($"T:{tenantId} Consent dirWrite : success");
                ExceptionUtil.Try(() => ServiceAppManagement.VerifyVersion(tenantId, ServiceApplicationType.ZalmevanServiceApplication));
                // Advanced reporting is enabled only when requested and the stored mode lacks the
                // ReportMode flag; failures there do not stop the save below.
                if (tryEnableTenantMode && !((TenantMode)ti.tenantMode).HasFlag(TenantMode.ReportMode))
                    ExceptionUtil.Try(() => TenantInfo.EnableModule(tenantId, Office365ModuleType.AdvancedReporting));
                ScopeInfoCache<TenantInfo>.Update(ti);
                // Messages fall back to "tid:" plus the tenant GUID when the friendly name is
                // null.
                return (true, $"'" + (ti.TenantFriendlyName ?? ("tid:" + ti.TenantGuid.ToString())) + "' successfully configured.");
            }
            catch (Exception e)
            {
                Log.Exception(e, $"T:{tenantId} failed to consent dirWrite app..");
                return (false, $"Unexpected error while configuring '" + (ti.TenantFriendlyName ?? ("tid:" + ti.TenantGuid.ToString())) + "'");
            }
        }

        /// <summary>
        /// Maps each tenant id to the ids of its verified domains, read from Microsoft Graph.
        /// </summary>
        public static Dictionary<int, List<string>> GetDomain(List<int> tenantId)
        {
            var domainList = new Dictionary<int, List<string>>();

            List<Microsoft.Graph.Models.Domain> domains;
            foreach (var tId in tenantId)
            {

                try
                {
                    var graphClient = MicrosoftGraphUtil.ConnectDirectory(tId);
                    // AsyncContext.Run blocks the calling thread until the Graph request finishes.
                    domains = AsyncContext.Run(() => graphClient.Domains.GetAsync().Result).Value;
                    // IsVerified is a nullable bool, so comparing with true counts null as not
                    // verified.
                    domainList[tId] = domains.Where(x => x.IsVerified == true).Select(x => x.Id).ToList();
                    
                }
                catch (Exception ex)
                {
                    // A failing tenant is only logged and gets no dictionary key, so callers must
                    // not assume every requested id is present.
                    Log.Error(ex.Message, ex);
                }
            }

            return domainList;
        }

        public static Object GetSubscribedSkus(List<int> tenantId)
        {
            var subscribedSkusList = new List<SubscribedSku>();

            // A null or empty list means all cached tenants; a non-null empty list passed in is
            // filled in place, so the caller's list also gets the ids.
            if (tenantId.IsNullOrEmpty())
            {
                tenantId = tenantId ?? new List<int>();
                tenantId.AddRange(ScopeInfoCache<TenantInfo>.GetEnumerator().Select(x => x.TenantId).ToList());
            }

            

            foreach (var tId in tenantId)
            {
                try
                {
                    var graphClient = MicrosoftGraphUtil.ConnectDirectory(tId);
                    // Each tenant's SKUs are fetched with a blocking call, as in GetDomain.
                    var subscribedSkus = AsyncContext.Run(() => graphClient.SubscribedSkus.GetAsync().Result).Value;

                    // ActiveUnits adds the enabled, suspended, warning and locked-out prepaid
                    // counts: 25 + 0 + 5 + 0 gives 30. If PrepaidUnits or any count is null the
                    // sum is null and Value throws, so none of that tenant's SKUs are added.
                    // ServiceStatus holds the service plans, with friendly names, as a JSON
                    // string.
                    subscribedSkusList.AddRange(subscribedSkus.Select(x => new SubscribedSku()
                    {
                        tenantId = tId,
                        SkuId = new Guid(x.SkuId.ToString()),
                        SkuPartNumber = x.SkuPartNumber,
                        skuObjectId = x.Id,
                        ActiveUnits = (x.PrepaidUnits?.Enabled + x.PrepaidUnits?.Suspended + x.PrepaidUnits?.Warning + x.PrepaidUnits?.LockedOut).Value,
                        ConsumedUnits = x.ConsumedUnits.Value,
                        SubscriptionFriendlyName = SubscriptionInfo.GetFriendlyName(x.SkuPartNumber),
                        ServiceStatus = x.ServicePlans.Select(y => new Microsoft.Graph.Models.ServicePlanInfo()
                        {
                            ServicePlanName = ServicePlansInfo.GetFriendlyName(y.ServicePlanName),
                            ServicePlanId = y.ServicePlanId,
                            AppliesTo = y.AppliesTo,
                            ProvisioningStatus = y.ProvisioningStatus
                        }).ToJsonString(false)
                    }).ToList());

                }
                catch (Exception ex)
                {
                    // As in GetDomain, a failing tenant is logged and skipped while the other
                    // tenants are still read.
                    Log.Error(ex.Message, ex);
                }
            }

            // Returned as object; the runtime value is the List<SubscribedSku> built above.
            return subscribedSkusList;
        }
    }
}
