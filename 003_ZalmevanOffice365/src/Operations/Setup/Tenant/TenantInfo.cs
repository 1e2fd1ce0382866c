/*
 * Keeps the stored record for each Office 365 tenant and the static operations that run its
 * lifecycle: adding a tenant from delegated authorization data, the licensing hooks, enabling
 * modules, choosing tenants to sync, and deleting all of a tenant's data. Most reads and writes go
 * through ScopeInfoCache<TenantInfo>, which the code updates after each state change and
 * reinitializes after bulk changes, so later steps see the new values. AddNewTenant creates the
 * entity and hands it to UpdateAuthInfo. UpdateAuthInfo inserts the row, calls CanEnable, then
 * passes the tenant to CostableEntityLicenser.Enable or OnHold. CanEnable, OnEnable, OnOnHold and
 * OnAdd override the base entity's hooks. DeleteTenantData removes a tenant from the tables
 * registered as referencing its id, and audit rows that fail to delete get a pending status entry
 * that CleanAuditData later retries in batches.
 */
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Entity.Tracking;
using System;
using System.Collections;
using System.Collections.Generic;
using CostingEntity = Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses.CostableMonitoringEntity<Zalmevan.Office365.Operations.Setup.Tenant.AllTenantsView>;
using Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;
using System.Linq;
using NHibernate.Criterion;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Settings;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Mgmt.Action;
using Log = Zalmevan.Common.Utils.Log;
using Zalmevan.Common.Extensions;
using System.IO;
using Newtonsoft.Json;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.ProductCore.Essentials.Caching;
using System.Threading.Tasks;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.Mailing;
using Zalmevan.Office365.Operations.Auth.DelegatedServiceApp;
using Zalmevan.Office365.Controllers;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.Office365.Office365Microservices.Data;
using Zalmevan.ProductCore.Essentials.CommonSettings;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.MicrosoftTeam.Presence;
using Zalmevan.Office365.MicrosoftTeam.SyncJob;
using Zalmevan.Office365.MicrosoftTeam.Presence.TeamsPresenceSync_test;
using Zalmevan.Configurations.Entities;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Util;
using Zalmevan.Common;
using System.Net.Mail;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.Alerting.Delegation;
using System.Security.Cryptography.X509Certificates;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence;
using ManagementProfileDetail = Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence.ManagementProfileDetail;
using NHibernate;
using Zalmevan.Office365.Operations.Activity;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.DataBase.Pgsql.Backup;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.AutomatedDataCollection;

namespace Zalmevan.Office365.Operations.Setup.Tenant
{
    /// <summary>
    /// Stored tenant record that is also the delegation scope (IScope) and a costable monitoring
    /// entity; the IScope members further down only mirror tenant fields and discard assignments.
    /// </summary>
    [Backup("ProductInfo")]
    [Scope(1)]
    public class TenantInfo : CostingEntity, IScope
    {
        #region Persistent Entity

        /// <summary>
        /// Along with ZalmeVan maintained sequence id for tenants this also has similar usage of having generated using GUID data type and is securely equipped for random guessing
        /// </summary>
        [MapFromEntity("Id", false)]
        public virtual int TenantId { get; set; }
        /// <summary>
        /// Directory identifier copied from authInfo.tenantId by UpdateAuthInfo; AddNewTenant looks
        /// up the cache with that same value to refuse a tenant that is already present.
        /// </summary>
        [MapFromEntity("Guid", false)]
        public virtual Guid TenantGuid { get; set; }
        /// <summary>
        /// Starts as the caller's name or the host part of the authorizing user's UPN, and is
        /// replaced by the directory display name once TenantDetail has been collected during the
        /// add.
        /// </summary>
        [MapFromEntity("FriendlyName", false)]
        public virtual string TenantFriendlyName { get; set; }
        /// <summary>
        /// Set equal to the initial friendly name when the tenant is added, and not touched when
        /// the friendly name is later refreshed from the directory, so the two can differ.
        /// </summary>
        [MapFromEntity("Name", false)]
        public virtual string TenantName { get; set; }
        /// <summary>
        /// UTC time at which UpdateAuthInfo configured the tenant.
        /// </summary>
        public virtual DateTime TenantConfigureTime { get; set; }
        public virtual bool AdvancedReporting { get; set; }
        /// <summary>
        /// Computed on every read by the generic IsEnabled&lt;TenantInfo&gt;() extension; the empty
        /// setter discards assignments, so setting this property has no effect.
        /// </summary>
        public virtual bool IsEnabled { get => this.IsEnabled<TenantInfo>(); set { } }

        /// <summary>
        /// 0 means off, 1 means running
        /// </summary>
        public virtual int SyncStatus { get; set; }

        /// <summary>
        /// Monitoring will be stopped once set delete true. Also, no licenses will be consumed.
        /// </summary>
        public virtual bool IsDeleteScheduled { get; set; }
        /// <summary>
        /// Set by OnOnHold to 30 or 45 days ahead from the local clock (DateTime.Now), whereas the
        /// add-time stamps in UpdateAuthInfo use UtcNow.
        /// </summary>
        public virtual DateTime ScheduledDeleteTime { get; set; }
        /// <summary>
        /// OnOnHold stores 0 here whenever it schedules the deletion.
        /// </summary>
        public virtual long DeleteInitiatedBy { get; set; }

        /// <summary>
        /// Set true by UpdateAuthInfo; GetTenantsForSync leaves out tenants where it is false.
        /// </summary>
        public virtual bool IsConfigured { get; set; }

        public virtual int Priority { get; set; }

        /// <summary>
        /// If this count is more than License Usage limit, then tenant became unlicensed and will be put on-hold.<br/>
        /// This exact number cannot be calculated from exchange subscribed SKU. Respective feature should request from subscription microservice whenever required.
        /// </summary>
        public virtual int LicensedUsers { get; set; }

        /// <summary>
        /// AddNewTenant only proceeds when this equals AzureAppInfo.FirstApp.name, unless the call
        /// is in partner-app context; ToClient sets it to null.
        /// </summary>
        public virtual string AuthorizingApp { get; set; }
        /// <summary>
        /// Copied from authInfo.appClientId; ToClient replaces it with Guid.Empty before the copy
        /// leaves the server.
        /// </summary>
        public virtual Guid AuthorizingAppId { get; set; }
        public virtual string AuthorizedUserFirstName { get; set; }
        /// <summary>
        /// UpdateAuthInfo fills the first name, UPN and profile id but leaves this field as it was.
        /// </summary>
        public virtual string AuthorizedUserLastName { get; set; }
        /// <summary>
        /// When no friendly name is passed in, the host part of this UPN becomes the tenant name,
        /// and the ADD_TENANT tracking entry is recorded against it.
        /// </summary>
        public virtual string AuthorizedUserUPN { get; set; }
        public virtual long AuthorizedUserProfileId { get; set; }

        /// <summary>
        /// If the license has expired for any plan or no license is present or if license is not delegated to this source, show the corresponding license status
        /// </summary>
        public virtual string LicenseStatus { get; set; }

        public virtual bool ServiceAccStatus { get; set; }
        public virtual DateTime ServiceAccConfigureTime { get; set; }
        public virtual DateTime LastServiceAccValidTime { get; set; }
        public virtual DateTime LastServiceAccVerifyTime { get; set; }

        public virtual DateTime LastAADSyncTime { get; set; }
        public virtual DateTime LastExchSyncTime { get; set; }
        public virtual DateTime LastSpoSyncTime { get; set; }
        public virtual DateTime LastAuditSyncTime { get; set; }
        public virtual bool ServiceAppStatus { get; set; }
        /// <summary>
        /// Copied from the canEnableAdvancedReporting argument of AddNewTenant or UpdateAuthInfo,
        /// which defaults to false.
        /// </summary>
        public virtual bool CanEnableAdvancedReporting { get; set; }

        // this is a flag to denote the tenant in integrated into AnalyticsV1
        public virtual bool IsUsageReportSendsAnonymousData { get; set; }

        //bitflag
        //1 - enablead
        //2 - enable exchange
        //4 - enable sharepoint
        //8 - enable teams
        //image present used value 16
        //support user audit used value 32
        //management mode alone 64
        //management mode with ad 96
        public virtual long enabledModules { get; set; }

        /// <summary>
        /// Message written by OnAdd's catch block together with OnAddError; it names
        /// TenantFriendlyName, or says "this tenant" when that is null.
        /// </summary>
        public virtual string errorDetails { get; set; }

        public virtual bool OnAddError { get; set; }

        /// <summary>
        /// Taken from AppConfig.azureEnvironment at the moment the tenant is added.
        /// </summary>
        public virtual string azureEnvironment { get; set; }
        /// <summary>
        /// mspTenantInfo returns the first cached tenant with this flag, so only one flagged tenant
        /// is ever treated as the MSP tenant.
        /// </summary>
        public virtual bool isMspTenant { get; set; }
        /// <summary>
        /// Set from isPartnerAppContext by UpdateAuthInfo, and set true by OnAdd when an MSP tenant
        /// with a different id exists.
        /// </summary>
        public virtual bool isAddedByMsp { get; set; }

        #endregion

        #region IScope

        /// <summary>
        /// IScope name maps to TenantName; the empty setter keeps scope code from overwriting the
        /// tenant fields through this member.
        /// </summary>
        public override string Name { get => TenantName; set { } }
        public virtual string FriendlyName { get => TenantFriendlyName; set { } }

        /// <summary>
        /// The scope id is the tenant's sequence id, which the delete, sync and task code use as
        /// the tenant key.
        /// </summary>
        public virtual int ScopeId { get => TenantId; set { } }
        /// <summary>
        /// The scope Guid is the directory Guid, not a separately generated value.
        /// </summary>
        public virtual Guid ScopeGuid { get => TenantGuid; set { } }

        #endregion

        public virtual DateTime SuperAdminLastLoginTime { get; set; }

        //bitflag
        //1 - advancedReporting
        //2 - support user audit
        //4- management mode with AD
        //8- management mode (without AD)
        public virtual long tenantMode { get; set; }

        /// <summary>
        /// Set true by UpdateAuthInfo when the tenant is added.
        /// </summary>
        public virtual bool dirWriteConsentStatus { get; set; }

        /// <summary>
        /// Runs TenantManagement.CheckLicensedUserForRetain and copies any non-empty status text it
        /// returns into LicenseStatus. A refusal is turned into (true, "") when the tenant is
        /// already on hold for STATIC_LICENSE_EXCEEDED, so such a tenant is let back on. In every
        /// other case the checker's answer and text are returned unchanged. UpdateAuthInfo calls it
        /// directly and uses only the boolean.
        /// </summary>
        public override (bool, string) CanEnable()
        {
            bool canenable = false;
            string status = "";
            canenable = TenantManagement.CheckLicensedUserForRetain(this, ref status);
            // An empty status leaves the previous LicenseStatus in place rather than clearing it.
            if (!StringExtensions.IsNullOrEmpty(status))
                LicenseStatus = status;
            if (!canenable && CostingOnHoldReason == (int)Zalmevan.ProductCore.Entity.Costing.CostingOnHoldReason.STATIC_LICENSE_EXCEEDED)
            {
                // tenant is beloning to a static license and got exceeded
                // this is happening only during patch, so we have to allow enabling
                Log.Info($"Allow enabling {FriendlyName} tenant as this is trying to enable on patch! | LicenseStatus: '{LicenseStatus}'");
                return (true, "");
            }
            return (canenable, status);
        }
        /// <summary>
        /// Reloads the tenant scope cache, then calls TenantManagement.Retain when a deletion had
        /// been scheduled, which is the state OnOnHold leaves behind.
        /// </summary>
        public override void OnEnable()
        {
            ScopeInfoCache<TenantInfo>.Initialize();
            if (IsDeleteScheduled)
                TenantManagement.Retain(TenantId);
        }
        /// <summary>
        /// Schedules the tenant for deletion when it is put on hold and notifies admins. The grace
        /// period depends on the execute-on-trial-expiry flag of the add-on registered under
        /// TenantInfo's full name: 30 days when the flag is set, 45 otherwise. For example, going
        /// on hold at noon without the flag gives a ScheduledDeleteTime 45 days later at noon.
        /// </summary>
        public override void OnOnHold()
        {
            bool executeOnTrialExpiry = ((LicenseComponent)CostableEntityLicenser.GetAddOn(typeof(TenantInfo).FullName)).GetExecuteOnTrialExpiryFlag();
            Log.Info($"Disabling license for tenant {TenantFriendlyName}({TenantId})");
            IsDeleteScheduled = true;
            ScheduledDeleteTime = DateTime.Now.AddDays(executeOnTrialExpiry ? 30 : 45);
            DeleteInitiatedBy = 0;
            // Only the not-enough-tokens reason replaces LicenseStatus with a fixed explanation;
            // other reasons keep whatever text is already there.
            if (CostingOnHoldReason == (int)Zalmevan.ProductCore.Entity.Costing.CostingOnHoldReason.HasNotEnoughTokensToEnable)
                LicenseStatus = "The added tenant is scheduled for deletion because your purchased license does not have enough tokens available.";
            // The cache is updated before the notifications run, so later cache readers see the
            // deletion schedule even if notifying fails.
            ScopeInfoCache<TenantInfo>.Update(this);
            // Send notifications for all the admins added
            ExceptionUtil.Try(() =>
            {
                var allUsers = AccountManager.Get(false);                
                // All accounts are fetched. The filter keeps non-super-admins that are active, or
                // inactive but not disabled by another account (disabledByAccountId 0) and logged
                // in at least once. For example, an inactive account with disabledByAccountId 0
                // and a recorded login is notified, while one disabled by account 5 is not.
                foreach (var acc in allUsers.Where(acc => !acc.isSuperAdmin && (acc.accountStatus || (acc.disabledByAccountId == 0 && acc.lastLoginTime != DateTime.MinValue))))
                {
                    // The fetch runs under each admin's own delegation context, and a notification
                    // entry is added only when it returns the tenant, so the result depends on
                    // what that context lets the admin see.
                    using (DelegationContext.User(acc.id))
                    {
                        var settings = DBService.FetchDatabaseFirstItem<TenantInfo>(Restrictions.Where<TenantInfo>(t => t.TenantId == TenantId));
                        if (settings != null)
                            ExpiryNotificationManager.AddNotificationEntryForAdmin(
                            (int)Zalmevan.Office365.Office365Microservices.Data.WellKnownOffice365Microservice.Office365, acc.id,
                            "PrepareMacroDataForAddOnPacks", typeof(TenantInfo).FullName, new List<string> { TenantName });
                    }
                }
            });
        }
        /// <summary>
        /// Hook run when the entity is added. It sets the scope type, then, with feature validation
        /// skipped and the current user's delegation context re-entered, handles a tenant added
        /// under an existing MSP tenant. Such a tenant is marked as added by the MSP, gets a
        /// sequence id if it lacks one, has directory write permission consented, and its cached
        /// copy is set to the sync-initiated status. An exception is logged and recorded in
        /// errorDetails and OnAddError rather than thrown.
        /// </summary>
        public override void OnAdd()
        {
            try
            {
                Log.Info($"T:{TenantId} OnAdd hook");
                ScopeType = Office365DelegationControl.Tenant.id;

                using (Zalmevan.ProductCore.Essentials.CallContext.FeatureContext.CanSkipFeatureValidation())
                {
                    using (DelegationContext.User(DelegationContext.GetCurrentContext().userId,true))
                    {
                        // mspTenantInfo rescans the cache on every read; with no MSP tenant this
                        // block is skipped and OnAdd only sets ScopeType.
                        if (mspTenantInfo != null)
                        {
                            if (mspTenantId != TenantId)
                            {
                                isAddedByMsp = true;
                                // A tenant arriving without an id gets the next sequence value and
                                // is pushed into the cache, so the cache lookup below can find it
                                // under that id.
                                if (TenantId == 0)
                                {
                                    TenantId = SequenceIdGenerator.GetNextInt<TenantInfo>();
                                    ScopeInfoCache<TenantInfo>.Update(this);
                                }
                                TenantManagement.ConsentDirWritePermissionCore(TenantId, true);
                                // enable sync in case of copy license scenarios
                                // enabling sync only making sure if the write permission consent is completed
                                var copyStatus = ScopeInfoCache<TenantInfo>.Get(TenantId, false);
                                // The status change goes to the copy fetched from the cache rather
                                // than to this instance, and the following Update writes that copy
                                // back.
                                copyStatus.SyncStatus = (int)SysAccountSetupSate.SYSACC_SETUP_INITIATED;
                                ScopeInfoCache<TenantInfo>.Update(copyStatus);
                            }
                        }
                    }
                }
               
            }
            catch (Exception e)
            {
                Log.Exception(e);
                errorDetails = "An unexpected error occurred while adding the tenant. Please ensure you have sufficient privileges for '" + (TenantFriendlyName ?? "this tenant") + "'.";
                OnAddError = true;
            }
        }
        /// <summary>
        /// Factory that presets ScopeType to the tenant delegation type; AddNewTenant uses it so
        /// the new entity has its scope type before UpdateAuthInfo inserts it.
        /// </summary>
        public static TenantInfo Create()
        {
            var tenantInfo = new TenantInfo();
            tenantInfo.ScopeType = Office365DelegationControl.Tenant.id;
            return tenantInfo;
        }

        /// <summary>
        /// The entry point when new tenant is added, this initiates sequence of actions to update the monitoring profile<br/>
        /// It can also be used to update the given auth info
        /// </summary>
        /// <returns>If the new tenant is successfully added</returns>
        public static TenantInfo AddNewTenant(IDelegatedApplicationAuthInfoBasic authInfo,
            bool canEnableAdvancedReporting = false, bool initiateSync = true, string tenantFriendlyName = null, 
            bool isPartnerAppContext = false)
        {
            try
            {
                // Only the first Azure app may add a tenant, except in partner-app context where
                // any app name is accepted; the other cases return null without logging.
                if (authInfo.appName != AzureAppInfo.FirstApp.name && (!isPartnerAppContext))
                    return null;
                // A tenant already present in the cache for the authorizing directory id is
                // refused with null, so a repeated authorization does not insert a second row.
                if (ExceptionUtil.JustTry(() => ScopeInfoCache<TenantInfo>.Get(authInfo.tenantId, false) != null))
                {
                    Log.Error("The tenant exist already. ");
                    return null;
                }
                var tenantInfo = Create();
                UpdateAuthInfo(ref tenantInfo, authInfo, canEnableAdvancedReporting, initiateSync,
                    tenantFriendlyName,isPartnerAppContext);
                // Once UpdateAuthInfo has inserted the row and assigned the sequence id, the
                // delegated service application is set up for that id before the tenant is
                // returned.
                bool copyData = new ServiceAppManagement(tenantInfo.TenantId,
                    ServiceApplicationType.ZalmeVanDelegatedService).Setup();
            
                return tenantInfo;
            }
            catch (Exception e)
            {
                // Any exception, including one thrown by UpdateAuthInfo after the row was
                // inserted, is logged and turns the result into null.
                Log.Error("Unable to add new tenant");
                Log.Exception(e);
            }

            return null;
        }
        public static void UpdateAuthInfo(ref TenantInfo tenantInfo,IDelegatedApplicationAuthInfoBasic authInfo,
            bool canEnableAdvancedReporting = false, bool initiateSync = true, string tenantFriendlyName = null,
            bool isPartnerAppContext = false)
        {
            // An existing nonzero id is kept; only 0 draws a new TenantInfo sequence value.
            if (tenantInfo.TenantId == 0)
                tenantInfo.TenantId = SequenceIdGenerator.GetNextInt<TenantInfo>();
            tenantInfo.SyncStatus = (int)SysAccountSetupSate.SYSACC_SETUP_INITIATED;
            tenantInfo.TenantConfigureTime = DateTime.UtcNow;
            tenantInfo.IsConfigured = true;
            tenantInfo.dirWriteConsentStatus = true;
            tenantInfo.TenantGuid = authInfo.tenantId;
            tenantInfo.AuthorizingApp = authInfo.appName;
            tenantInfo.AuthorizingAppId = authInfo.appClientId;
            tenantInfo.AuthorizedUserFirstName = authInfo.userFirstName;
            tenantInfo.AuthorizedUserUPN = authInfo.userEmail;
            // When no friendly name is supplied, MailAddress throws for a null or malformed UPN,
            // which ends the method before anything is inserted.
            tenantInfo.TenantFriendlyName = tenantFriendlyName ?? new MailAddress(tenantInfo.AuthorizedUserUPN).Host;
            tenantInfo.TenantName = tenantInfo.TenantFriendlyName;
            tenantInfo.AuthorizedUserProfileId = authInfo.authorizerProfileId;
            tenantInfo.CanEnableAdvancedReporting = canEnableAdvancedReporting;
            tenantInfo.azureEnvironment = Zalmevan.ProductCore.AppEnvironment.AppConfig.azureEnvironment;
            tenantInfo.isAddedByMsp = isPartnerAppContext;
            tenantInfo.AddedDate = DateTime.UtcNow;
            tenantInfo.UpdatedDate = DateTime.UtcNow;
            tenantInfo.IsUnderTracking = true;
            // The product trial is started on every call, before the row is inserted.
            O365LicenseComponents.StartProductTrial();

            Log.Info("tenantInfo" + tenantInfo.ToJsonString(true));
            // The row is inserted before the cache update and the microservice enablement, both of
            // which work with the assigned TenantId.
            DBService.Insert(tenantInfo, false);
            ScopeInfoCache<TenantInfo>.Update(tenantInfo);    //cache should be updated before moving to further process
            MicroserviceManager.EnableMicroserviceItems(Office365DelegationControl.Tenant.id, tenantInfo.TenantId, new List<int> { (int)MicroserviceType.O365 }, true);
            // We will still track authorized tenant that has expired license
            authInfo.tenantSequenceId = tenantInfo.TenantId;
            // authInfo is saved again with tenantSequenceId pointing at the new row;
            // DeleteTenantData later removes the auth rows through that same column.
            authInfo.Put();
            // Service-app authorizations also get a FullAccess functionality mapping, which
            // DeleteTenantData removes by TenantId.
            if (authInfo is ServiceAppAuthInfo)
                DelegatedServiceAppFunctionalityMapper.UpdateFunctionalityMapper((ServiceAppAuthInfo)authInfo,Module.FullAccess);

            // Need to initialize the cache for the estimation
            ScopeInfoCache<TenantInfo>.Initialize();

            try
            {
                // The Graph count is fetched before CanEnable runs. If the call fails, the
                // exception is only logged and LicensedUsers keeps its previous value, which is 0
                // for a new entity.
                tenantInfo.LicensedUsers = GetLicensedUsersCountFromMSGraph(tenantInfo.TenantId);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            // We cannot simply invoke Enable function as it will cause cyclic reference to be added as the license helpers updated updated tenant info
            bool canBeEnabled = tenantInfo.CanEnable().Item1;
            // The cache is refreshed after CanEnable because CanEnable may have rewritten
            // LicenseStatus on this instance.
            ScopeInfoCache<TenantInfo>.Update(tenantInfo);
            // When the license check fails, the tenant is put on hold with HasNotEnoughTokensToEnable, which
            // schedules its deletion through OnOnHold.
            if (canBeEnabled)
                CostableEntityLicenser.Enable<TenantInfo>(ref tenantInfo);
            else
                CostableEntityLicenser.OnHold<TenantInfo>(ref tenantInfo, Zalmevan.ProductCore.Entity.Costing.CostingOnHoldReason.HasNotEnoughTokensToEnable);

            // the below code used to sync for tenant initial name only, to initial name now we can handle all the details in v2 where we are collecting tenant-details object
            var azureSync = new AzureSync(tenantInfo.TenantId);
            // Collects the TenantDetail entity for this tenant; the row it stores is read back
            // next to pick up the directory display name.
            azureSync.Collect<TenantDetail>(false, false);
            // collecting tenant detail entity
            TenantDetail tenantdetail = DBService.FetchDatabaseFirstItem<TenantDetail>(Restrictions.Eq("tenantId", tenantInfo.TenantId));
            // A null result, as when no detail row was stored, keeps the earlier friendly name;
            // otherwise the display name with its first letter upper-cased replaces it, while
            // TenantName stays as set earlier.
            tenantInfo.TenantFriendlyName = ExceptionUtil.JustTry(() => tenantdetail.displayName.FirstCharToUpper()) ?? tenantInfo.TenantFriendlyName;
            ScopeInfoCache<TenantInfo>.Update(tenantInfo);
            // The user scope cache is rebuilt only after the tenant's final cached state is
            // written.
            UserScopeCache.Initialize();
            if (initiateSync)
            {
                // With initiateSync set, the Azure sync job starts for the tenant and ADD_TENANT
                // is tracked against the authorizing UPN; with it cleared, neither happens.
                TaskManager.Run<AzureSyncJob>(tenantInfo.TenantId, 0, SyncSourceConfig.GetTaskName<AzureSyncJob>());
                TenantManagement.Track(ActionName.ADD_TENANT, tenantInfo, tenantInfo.AuthorizedUserUPN);
            }
            // the following code of updating all the delegated users permissions is put here because of the following condition of one of our customers
            // in one of the leaf tenant they added all the delegated users to the super admin but created roles recently, so the permissions are not updated
            //doing this inside thread as this function takes more time to update
            new Task(() =>
            {
                // The task is started and not awaited, so the method returns while alert-policy
                // and scheduled-report permissions for all delegated users may still be
                // recomputing.
                AlertPolicyPermissionManager.Recompute(0);
                ScheduleReportPermissionManager.Recompute(0);
            }).Start();
        }
        /// <summary>
        /// Creates the tenant-monitoring entity tracking profile once, returning at once when a
        /// profile already exists for the TenantInfo monitoring config. Otherwise it builds one
        /// included "default" detail whose filter is a single serialized report rule, and stamps
        /// LicenseModifiedDateTime on every tenant row. It then inserts the profile, persists the
        /// detail under the profile's id and updates the costing add-on from the profile.
        /// </summary>
        public static void CreateEntityTrackingProfileIfNot()
        {
            MonitoringEntityConfig tenantMonitoringEntityConfig = MonitoringEntityConfig.Get<TenantInfo>();
            var isExist = DBService.FetchDatabaseFirstItem<EntityTrackingProfileInfo>(Restrictions.Where<EntityTrackingProfileInfo>(etpi => etpi.monitoringEntityConfigId == tenantMonitoringEntityConfig.Id));
            if (isExist != null)
            {
                return;
            }
            Log.Info("Creating Entity Tracking Profile for Tenant Monitoring...");
            //rule to gather all existing entries
            ReportRule rule = new ReportRule { id = 810202, condition = 1, value = ((int)0).ToString() };
            //creating new tracking profile for tenant monitoring
            EntityTrackingProfileInfo profile = new EntityTrackingProfileInfo() { monitoringEntityConfigId = tenantMonitoringEntityConfig.Id };
            // PrepareNew is called with the ENTITY_TRACKER type before the insert, and the
            // profileId it carries is used when the detail is persisted.
            profile.PrepareNew<EntityTrackingProfileInfo>(ConfigurationProfileType.ENTITY_TRACKER);
            ManagementProfileDetail detail = new ManagementProfileDetail() {
                name = "default",
                toInclude = true,
                filterPersistentModel = tenantMonitoringEntityConfig.EntityModel,
                filter = new List<ReportRule>() { rule }.ToJsonString(),
                categoryId = 1,
                tabId = 7,
                delegationId = 7,
                templateId = 21001
            };
            //to compute license after updating usage formula

            foreach (var tenantInfo in DBService.FetchDatabaseItems<TenantInfo>())
            {
                tenantInfo.LicenseModifiedDateTime = DateTime.UtcNow;
                // Each tenant row is written back individually with the current UTC time, before
                // the profile is inserted.
                DBService.Update(tenantInfo,true);
            }
            
            // The detail is persisted after the profile insert and is linked through
            // profile.profileId.
            DBService.Insert(profile, false);
            DelegationProfileManager.PersistManagementProfileDetail(ConfigurationProfileType.ENTITY_TRACKER, profile.profileId, new List<ManagementProfileDetail>() { detail });

            CostableEntityLicenser.UpdateAddOn(profile);

        }
        public static void DeleteTenantData(int tenantId)
        {
            try
            {
                // If no row has this id, indexing the empty list throws and the outer catch logs
                // it, so nothing is deleted.
                var tenant = DBService.GetSession().Query<TenantInfo>().Where(x => x.TenantId == tenantId).ToList()[0];
                // The Guid is kept because AzureSyncInfo rows are deleted by tenant Guid after the
                // TenantInfo row itself is gone.
                var tenantGuid = tenant.TenantGuid;
                TokenTransaction.SetToArchive(tenant.TransactionIds);

                // close all the intermediate data collection
                EntityTracker.ClearAll(Office365DelegationControl.Tenant.id, tenantId);


                using (var session = DBService.GetSession())
                {
                    // Removing auth info related to the tenant
                    var queryString = $"delete from AzureAppAuthInfo where tenantSequenceId={tenantId}";
                    var res = session.CreateQuery(queryString).ExecuteUpdate();  // finally removing from cache too
                    // Each cache is reloaded right after its table delete, so lookups stop
                    // returning auth data for the removed tenant.
                    AzureAppAuthInfoCache.Initialize();

                    queryString = $"delete from ServiceAppAuthInfo where tenantSequenceId={tenantId}";
                    res = session.CreateQuery(queryString).ExecuteUpdate();  // finally removing from cache too
                    ServiceAppAuthInfoCache.Initialize();

                    queryString = $"delete from DelegatedServiceAppFunctionalityMapper where TenantId={tenantId}";
                    res = session.CreateQuery(queryString).ExecuteUpdate();  // finally removing from cache too
                    // The functionality mapper is reloaded through a TestController instance once
                    // its rows are gone.
                    new TestController().ReloadDelegatedServiceAppFunctionalityMapper();

                    // Lets remove all the service apps
                    try
                    {
                        // The service-app and MsGraphSyncInfo deletes each have their own try, so
                        // a failure there is logged and the rest still runs; a failure in the
                        // earlier auth deletes instead jumps to the outer catch and ends the whole
                        // deletion.
                        queryString = $"delete from ServiceAppInfo where tenantId={tenantId}";
                        res = session.CreateQuery(queryString).ExecuteUpdate();  // finally removing from cache too
                        ServiceApplicationInfoCache.Initialize();
                    }
                    catch(Exception e)
                    {
                        Log.Exception(e);
                    }
                    try
                    {
                        queryString = $"delete from MsGraphSyncInfo where tenantId={tenantId}";
                        res = session.CreateQuery(queryString).ExecuteUpdate();
                    }
                    catch(Exception e)
                    {
                        Log.Exception(e);
                    }

                    #region EachTables delation

                    // Each entry pairs a persistent type (Key) with its tenant id property name
                    // (Value); the name converted by CamelCaseToUnderscroreCase becomes the column
                    // in a raw delete against that type's table.
                    foreach (var key in GlobalAttributeReference.Get("O365.Tenant:Id"))
                    {
                        string tableName = "";
                        try
                        {
                            // Group rows are still removed, by the separate delete after this loop
                            // that uses the tenantId column.
                            if (key.Key.Name == "Group")//Because Group Table has Column Name "Id" and should not be deleted
                            {
                                continue;
                            }

                            tableName = PersistentManager.NHibernatePersistentManager.GetTableName(key.Key);
                            // Types that have no mapped table are skipped.
                            if (tableName.IsNullOrEmpty())
                                continue;
                            // The namespace test is case-insensitive because of ToLower; a type
                            // whose zalmevan base class has its own table is skipped, and an
                            // exception while looking that table up is ignored so the type is
                            // still processed.
                            if (key.Key.BaseType?.Namespace != null && key.Key.BaseType.Namespace.ToLower().StartsWith("zalmevan"))
                            {
                                // this check is added to avoid table deletion for common base classes which will be having one child class accessing it
                                try
                                {
                                    if (!PersistentManager.NHibernatePersistentManager.GetTableName(key.Key.BaseType).IsNullOrEmpty())
                                    {
                                        // for classes which parent class table also exist we are skiping
                                        continue;
                                    }
                                }
                                catch
                                {

                                }
                            }
                            // Intermediate persistent models and types mapped to database views
                            // are skipped and only logged.
                            if (IntermediateViewTrackerCache.IsIntermediatePersistentModel(key.Key.FullName) || DBService.checkIsView(key.Key))
                            {
                                Log.Enabled($"Skipping deletion for entity {tableName} for type {key.Key.FullName} because it is view");
                                continue;
                            }

                            string table = tableName;
                            // res holds this table's delete result, which is logged below; when
                            // TableCache holds the type, it is reinitialized so the deleted
                            // tenant's cached rows disappear too.
                            res = DBService.Delete(table, $"{key.Value.CamelCaseToUnderscroreCase()}={tenantId}");
                            // Lets remove the entry in cache table cache as well, if any
                            if (Zalmevan.ProductCore.Essentials.Caching.TableCache.HasType(key.Key))
                                Zalmevan.ProductCore.Essentials.Caching.TableCache.InitializeForType(key.Key);

                            Log.Info($"Deleted {key.Key}: {res}");
                        }
                        catch (Exception e)
                        {
                            //PG production DB 55000, 42703 , 42809
                            string errcode = e.InnerException?.Message;
                            // In production mode, errors whose inner message contains one of the
                            // three listed codes are skipped silently. Any other error is logged,
                            // as a plain error in production and with the full exception
                            // elsewhere, and the loop goes on with the next type either way.
                            if (errcode != null)
                            {
                                if (
                                   (errcode.Contains("55000") ||
                                   errcode.Contains("42703") ||
                                   errcode.Contains("42809")) 
                                   && AppConfig.isProductionMode)
                                {
                                    continue;
                                }
                            }
                            if (AppConfig.isProductionMode)
                                Log.Error($"{e.HResult} {e.Message} {e.InnerException?.HResult} {e.InnerException?.Message}");
                            else
                                Log.Exception(e, $"{e.HResult} {e.Message} {e.InnerException?.HResult} {e.InnerException?.Message}");
                        }
                    }

                    // When configuring ToDelete in Entity Monitoring attribute we will only be able to delete the grander entity,
                    // to delete its parent we need an unend struggle, for such entities we can provide such details manullay here
                    var groupTableName = DirectoryObject.GetTableName(typeof(Group));
                    // nameof(tenantId) yields the literal text tenantId, which is converted to the
                    // column name the same way as in the loop.
                    res = DBService.Delete(groupTableName, $"{nameof(tenantId).CamelCaseToUnderscroreCase()}={tenantId}");
                    Log.Info($"Deleted Group: {res}");

                    #endregion

                    // punch the Tenant Info as deleted entry
                    queryString = $"delete from {nameof(TenantInfo)} where {nameof(TenantInfo.TenantId)}={tenantId}";
                    // The tenant row itself is removed only after the per-table deletes, using the
                    // same session.
                    res = session.CreateQuery(queryString).ExecuteUpdate();


                    // Product users are matched by this tenant id together with the data source
                    // type of User, so other data sources sharing the number are not touched.
                    queryString = $"delete from ProductUser where DataSourceTypeId={tenantId} and DataSourceType={CommonService.GetDataSourceType(typeof(User))}";
                    res = session.CreateQuery(queryString).ExecuteUpdate();

                    // AzureSyncInfo is keyed by the Guid captured at the start, written into the
                    // query as a quoted literal.
                    queryString = $"delete from AzureSyncInfo where tenantId='{tenantGuid}'";
                    res = session.CreateQuery(queryString).ExecuteUpdate();

                    // Task rows keyed by this tenant id are removed from both TaskInfo and
                    // TaskDetail, except scheduled report jobs.
                    queryString = $"delete from TaskInfo where taskId={tenantId} and  taskType!='ScheduledReportJob'";
                    res = session.CreateQuery(queryString).ExecuteUpdate();

                    queryString = $"delete from TaskDetail where taskId={tenantId} and  taskType!='ScheduledReportJob'";
                    res = session.CreateQuery(queryString).ExecuteUpdate();
                    // Delegation tied to the tenant scope is cleaned up before the scope caches
                    // are reinitialized.
                    var deletedUsers = AccountManager.CleanupDelegation(Office365DelegationControl.Tenant.id, tenantId);
                    //Clear data for specific Commonplugin
                    Plugin.Office365.DeleteDirectory(tenantId.ToString());
                    // Reinitializing the tenant cache after the row delete drops the tenant from
                    // it; used license quantities are then recomputed across all tenants.
                    ScopeInfoCache<TenantInfo>.Initialize();

                    O365LicenseComponents.UpdateUsedQuantityForAll();
                    UserScopeCache.Initialize();
                    MessageCenter.MessageCenterService.Delete(tenantId);
                    AdvancedReportingInfo.Remove(tenantId);

                    // Removes the per-tenant settings keys listed in CleanPersistentCache.
                    CleanPersistentCache(tenantId);
                    AlertPolicyPermissionManager.Recompute(0);
                    ScheduleReportPermissionManager.Recompute(0);
                    MailAppSettingsHelper.ValidateProductAccount();
                    // Audit rows are deleted last, in batches. On failure the tenant gets a
                    // pending status entry (status false, time DateTime.MinValue), which
                    // CleanAuditData picks up on its next run.
                    var auditDeleted = deleteAuditData(tenantId);
                    if (!auditDeleted)
                    {
                        updateStatus(tenantId, DateTime.MinValue, false);
                    }
                }
                // Accounts whose data source is this tenant are flagged CanRemove and written back
                // to TableCache; this runs after the session is disposed but still inside the try.
                var accs = TableCache.GetAll<Account>().Where(a => a.dataSourceType == Office365DelegationControl.Tenant.id && a.dataSourceTypeId == tenantId);
                foreach (var acc in accs)
                {
                    acc.CanRemove = true;
                    TableCache.Put(acc, true);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            // Placed outside the try, so the Account tracking sync runs even when the deletion
            // stopped partway.
            EntityTracker.SyncFor<Account>(false);   // to send some tracking update
        }
        /// <summary>
        /// Settings key under which one audit-deletion status entry per tenant is stored, holding
        /// id, lastUpdateTime and status.
        /// </summary>
        private static readonly string keyprefix = "Audit-TenantDataDeletionStatus";
        /// <summary>
        /// Writes or overwrites the tenant's status entry; status false marks audit rows as still
        /// pending deletion. Failures are only logged, so callers cannot tell whether the entry was
        /// saved.
        /// </summary>
        public static void updateStatus(int tenantid, DateTime time, bool status)
        {
            try
            {
                ProfileTypeTenantManager.Put(keyprefix, ModulesEnum.O365, new Dictionary<string, Object>
                    { { "id", tenantid }, { "lastUpdateTime", time }, { "status", status } }, tenantid);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Deletes the tenant's AuditRecord rows in batches of at most limit rows, picked through
        /// an id subquery, and repeats while a batch removes exactly limit rows. With limit 50000
        /// and 120000 rows the batches remove 50000, 50000 and 20000, then stop with count 120000.
        /// With exactly 100000 rows, a third batch removes 0 and ends the loop. Returns true when
        /// the batches finish and false after logging an exception.
        /// </summary>
        public static bool deleteAuditData(int tenantId, int limit = 50000)
        {
            var tableName = PersistentManager.NHibernatePersistentManager.GetTableName(typeof(AuditRecord));
            var idcol = "Id".CamelCaseToUnderscroreCase();
            var tidcol = "TenantId".CamelCaseToUnderscroreCase();
            // Starting returnvalue at limit makes the loop run at least once.
            int returnvalue = limit;
            string query = $"delete from {tableName} where {tidcol}={tenantId} AND  {idcol}  in  (select {idcol} from  {tableName} where {tidcol}={tenantId} limit {limit})";
            int count = 0;
            try
            {
                using (ISession session = DBService.GetSession())
                {
                    while (returnvalue == limit)
                    {
                        returnvalue = session.CreateSQLQuery(query).ExecuteUpdate();
                        count = returnvalue + count;
                    }
                    Log.Info($"Deleted Records:{count}");
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Error($"AuditDeletion for tenantId:{tenantId} failed");
                Log.Exception(e);
                return false;
            }
        }
        /// <summary>
        /// Retries audit deletion for every stored status entry whose status is false and writes
        /// back the new result with the current local time, so a tenant stays pending until a run
        /// succeeds. Entries that are already true are left alone. Returns false only when reading
        /// the entries or converting their fields throws; per-tenant failures end up in the status
        /// entries instead.
        /// </summary>
        public static bool CleanAuditData()
        {
            try
            {
                var keys = ProfileTypeTenantManager.GetMatchingWithKey<Dictionary<string, dynamic>>(keyprefix, ModulesEnum.O365);
                foreach (var item in keys)
                {
                    int tenantId = Convert.ToInt32(item["id"]);
                    bool status = Convert.ToBoolean(item["status"]);
                    if (status == false)
                    {
                        Log.Info($"Cleaning up auditrecords for tenant:{tenantId}");
                        status = deleteAuditData(tenantId);
                        updateStatus(tenantId, DateTime.Now, status);
                    }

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
        /// Walks every id from the latest TenantInfo sequence value down to 1 and marks each id
        /// that has no tenant row as pending audit cleanup, so CleanAuditData also covers tenants
        /// removed without a recorded status. For example, a latest value of 5 with rows {1, 3, 5}
        /// marks 4 and 2. An id already recorded as cleaned is reset to pending, and nothing is
        /// marked when the table is empty, because of the Count &gt; 0 check.
        /// </summary>
        public static void GetTenantsToClear()
        {
            try
            {
                var tenant_id = PersistentManager.NHibernatePersistentManager.GetLatestSequenceValue(typeof(TenantInfo), "TenantId");
                var AvailableTenantIDs = DBService.GetSession().QueryOver<TenantInfo>().Select(x => x.TenantId).List<int>().ToList(); ;
                // foreach tenant check if its data is cleared.
                while (tenant_id > 0)
                {//check if tenant exist.

                    if (!AvailableTenantIDs.Contains(tenant_id) && AvailableTenantIDs.Count > 0)
                    {
                        updateStatus(tenant_id, DateTime.MinValue, false);
                    }
                    tenant_id--;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Deletes the tenant's module settings: the first list by exact key, one of which embeds
        /// the tenant id in the key text, and the second list through DeleteMatching with a partial
        /// key. Each result is logged, and a failed delete does not stop the others.
        /// </summary>
        public static void CleanPersistentCache(int tenantId)
        {
            List<string> list = new List<string>
            {
                "MSOL-LastDataCollection",
                "EXO-LastDataCollection",
                "Audit-StatusInfo",
                $"{tenantId}-o365-report-db-azure-subscribedSku",
                "InitialTenantName",
                "ServiceAccount-AuthorizeTime",
                "SPO-DataCollectionConfig",
                "Photo-LastDataCollection",
                "EXO-DataCollectionProgress",
                "SignIn-LastDataCollection",
                "AuditBackGroundSyncInfo"
            };
            foreach (string key in list)
            {
                bool result = ProfileTypeTenantManager.Delete(key, tenantId, ModulesEnum.O365);
                Log.Enabled($"Key:{key} Response:{result}");
            }
            var key_contains = new List<string> { "AuditLastDataCollection",
                    "EmailRws",
                    "UsageReport"
                    };

            foreach (string key in key_contains)
            {
                bool result = ProfileTypeTenantManager.DeleteMatching(ModulesEnum.O365, tenantId, key);
                Log.Enabled($"Key:{key} Response:{result}");
            }
        }


        /// <summary>
        /// Reads the first TenantDetail row for the tenant from the database and parses its
        /// verifiedDomains JSON as a list of objects. Returns the name of the first domain whose
        /// isDefault is true, and throws InvalidDataException when none is marked default. First
        /// throws when the tenant has no detail row.
        /// </summary>
        public static string GetDefaultDomain(int tenantId)
        {
            Log.ToDo("Perf Impact: Load from Cache");
            var domainsString = DBService.FetchDatabaseItems<TenantDetail>(Restrictions.Eq("tenantId", tenantId)).First().verifiedDomains;
            List<Dictionary<string, object>> domains = JsonConvert.DeserializeObject<List<Dictionary<string, dynamic>>>(domainsString);

            foreach (var domainObj in domains)
            {
                if ((bool)domainObj["isDefault"])
                {
                    return domainObj["name"].ToString();
                }
            }

            throw new InvalidDataException("Unable to fetch domain names.");
        }

        /// <summary>
        /// Returns a deep copy with the authorizing app name and id blanked, so the instance held
        /// by the caller or the cache keeps its values.
        /// </summary>
        public virtual TenantInfo ToClient()
        {
            var tenantInfo = this.DeepCopy();
            tenantInfo.AuthorizingApp = null;
            tenantInfo.AuthorizingAppId = Guid.Empty;    //there is no point in sending guid to browser
            return tenantInfo;
        }

        /// <summary>
        /// Queries only the AuthorizedUserUPN column for the tenant; an empty result makes lst[0]
        /// throw.
        /// </summary>
        public static string getAuthorizedUserUPN(int tenantId)
        {
            var prjList = Projections.ProjectionList().Add(Projections.Property(nameof(AuthorizedUserUPN)));
            IList lst;
            using (ISession sess = DBService.GetSession())
            {
                lst = sess.CreateCriteria<TenantInfo>()
                    .SetProjection(prjList)
                    .Add(Restrictions.Eq($"TenantId", tenantId))
                    .List();
            }

            return lst[0].ToString();
        }

        /// <summary>
        /// Passes ignoreDeleteScheduled straight through to the scope cache, which builds the id
        /// list.
        /// </summary>
        public static List<int> GetAllTenantIds(bool ignoreDeleteScheduled = true)
        {
            return ScopeInfoCache<TenantInfo>.GetAllScopeIds(ignoreDeleteScheduled);
        }

        public static int GetLicensedUsersCountFromMSGraph(int tenantId)
        {
            Dictionary<string, dynamic> result = Zalmevan.Common.Utils.HttpUtil.Get(Zalmevan.Office365.Util.MicrosoftEndpointUtil.GetMicrosoftGraphEndpoint(tenantId) + @"/v1.0/users?$filter=assignedLicenses/$count+ne+0&$count=true", headers: new Dictionary<string, string>
            {
                {"Authorization", $"Bearer {AzureAppInfo.GetTokenForMicrosoftGraphApp(tenantId)}"},
                {"ConsistencyLevel", "eventual"}
            }).DeserializeFromJson<Dictionary<string, dynamic>>();
            return Convert.ToInt32(result["@odata.count"]);
        }

        /// <summary>
        /// -1 when no cached tenant is flagged as MSP; OnAdd compares this value with the tenant's
        /// own id.
        /// </summary>
        public static int mspTenantId => mspTenantInfo?.TenantId ?? -1;
        /// <summary>
        /// Each read rescans the tenant cache for the first entry with isMspTenant and stores
        /// nothing between reads.
        /// </summary>
        public static TenantInfo mspTenantInfo
        {
            get
            {
                using (DelegationContext.App)  // making sure the this is executed in app scope and 
                {
                    return ScopeInfoCache<TenantInfo>.GetEnumerator().Where(x => x.isMspTenant).FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// Returns false without side effects when the stored count already matches. Otherwise it
        /// stores the new count, updates the cache and recomputes the licensed-users quantity; for
        /// example, a tenant at 120 given 120 returns false, and given 130 returns true.
        /// </summary>
        public static bool UpdateLicensedUsers(int tenantId, int licensedUsers)
        {
            var tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId, true);
            if (tenantInfo.LicensedUsers == licensedUsers)
                return false;

            tenantInfo.LicensedUsers = licensedUsers;
            ScopeInfoCache<TenantInfo>.Update(tenantInfo);
            O365LicenseComponents.ComputeLicensedUsersQuantity();
            return true;
        }

        /// <summary>
        /// Maps a domain to a tenant id through AcceptedDomainCache and returns that tenant from
        /// the scope cache; an unknown domain or any exception gives null.
        /// </summary>
        public static TenantInfo GetUsingDomain(string domainName,bool retrieveFromCache = false)
        {
            try
            {
                if (AcceptedDomainCache.GetTenantIdByDomain(domainName) is int tenantId)
                {
                    var tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId,retrieveFromCache);
                    return tenantInfo;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }

        /// <summary>
        /// Appends the fixed suffix to the initial tenant name, so a name of example gives
        /// example.onmicrosoft.com.
        /// </summary>
        public static string GetInitialDomain(int tenantId) => AzureGraphUtil.GetInitialTenantName(tenantId) + ".onmicrosoft.com";

        /// <summary>
        /// This property gives all enabled tenants that have the sync status, if no tenant is supplied
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public static IEnumerable<TenantInfo> GetTenantsForSync(int tenantId = 0,bool includeSyncDisabled = false)
        {
            //should send a clone copy of tenant always for the caller will make modification and it shouldn't reflect in the cache

            if (tenantId != 0)
            {
                // Being an iterator, none of this body runs until the result is enumerated, and it
                // runs again on each enumeration. A nonzero id yields at most one tenant and logs
                // the reason when the checks fail.
                var tenant = ScopeInfoCache<TenantInfo>.Get(tenantId, false);

                // A tenant qualifies when it is configured, enabled and not scheduled for
                // deletion, and either includeSyncDisabled is set or SyncStatus is
                // SYSACC_SETUP_INITIATED.
                if (tenant != null && tenant.IsConfigured && tenant.IsEnabled && !tenant.IsDeleteScheduled &&
                    (includeSyncDisabled || tenant.SyncStatus == (int) SysAccountSetupSate.SYSACC_SETUP_INITIATED))
                {
                    yield return tenant;
                }
                else 
                {
                    Log.Info($"The tenant '{tenantId}' is unable to sync. isNull:{tenant==null} isConfigured:{tenant?.IsConfigured}");
                }

            }
            else
            {
                // This is an initial guard against an empty tenant cache while app auth infos are cached
                if (AzureAppAuthInfoCache.Items.Count > 0 && ScopeInfoCache<TenantInfo>.Items.Count == 0)
                {
                    Log.Warn("Found Tenant Cache is Empty. Trying to reinitialize....");
                    ScopeInfoCache<TenantInfo>.Initialize();
                }

                // A system-scope context sees every cached tenant; any other context sees only
                // what the delegated enumerator returns for the current user.
                var items = DelegationContext.GetCurrentContext().isSystemScope
                    ? ScopeInfoCache<TenantInfo>.Items.Values
                    : ScopeInfoCache<TenantInfo>.GetEnumeratorWithDelegation();

                // The whole list is deep-copied before filtering, so changes a caller makes to the
                // yielded tenants do not reach the cached objects.
                var tenants = items.ToList().DeepCopy();
                foreach (var tenant in tenants)
                    if (tenant.IsConfigured && tenant.IsEnabled && !tenant.IsDeleteScheduled &&
                        (includeSyncDisabled || tenant.SyncStatus == (int) SysAccountSetupSate.SYSACC_SETUP_INITIATED))
                        yield return tenant;
            }
        }
        public static int FirstTenantId = 1;
        /// <summary>
        /// Periodic-task entry point that starts task T once for each tenant from
        /// GetTenantsForSync, reusing the current task's name and subtype and passing invokedBy and
        /// taskData through.
        /// </summary>
        public static TaskResult Start<T>(long invokedBy, Dictionary<string, dynamic> taskData) where T : IPeriodicTask
        {
            var res = new TaskResult();
            var taskInfo = TaskContext.GetCurrent();
            foreach (var tenant in GetTenantsForSync())
            {
                TaskManager.Run<T>(tenant.TenantId, invokedBy, taskInfo.taskName, taskInfo.subTaskType, taskData);
            }
            res.isSuccess = false;  // avoiding iteration as next level function will set the status
            return res;
        }
        /// <summary>
        /// This eliminates the issue of messing up with permissions by manually updating the service application. <br/>
        /// Whenever, the specified service application is updated manually in azure, invoke this function, will update based on the current configuration
        /// </summary>
        /// <param name="tenantId"></param>
        public static bool UpdateServiceAppPermission(int tenantId)
        {
            // Reapplies the configured permissions to the service application, then clears the
            // cached service-app info for the tenant whether or not that succeeded, and returns
            // the update's result.
            bool status = true;
            Log.Info($"T:{tenantId} updating permissions");
            status &= new ServiceAppManagement(tenantId, ServiceApplicationType.Get((int)ServiceApplicationName.ZalmeVanServiceApplication)).UpdatePermissons();
            ServiceApplicationInfoCache.ClearCache(tenantId, ServiceApplicationName.ZalmeVanServiceApplication);
            return status;
        }

        /// <summary>
        /// Used to enable the modules of the tenant
        /// </summary>
        /// <param name="tenantId"></param>
        [Obsolete("//this function will be removed after UI implementation for Office365 module activation completed")]
        public static void EnableAllModule_test(int tenantId = 0)
        {
            // Iterates all cached tenants; tenantId 0 selects every one of them.
            foreach (var tenant in ScopeInfoCache<TenantInfo>.GetEnumerator())
            {
                if (tenant.TenantId == tenantId || tenantId == 0)
                {
                    // Shift binds tighter than |, so this ORs in 2, 4, 8 and 32 (46 in total); a
                    // tenant at 1 ends at 47, and bits that are already set stay set.
                    tenant.enabledModules = tenant.enabledModules | 1 << 1 | 1 << 2 | 1 << 3 | 1 << 5;
                    ScopeInfoCache<TenantInfo>.Update(tenant);
                }
            }
        }

        /// <summary>
        /// modules order:<br/>
        /// Active Directory, Exchange Online, Sharepoint Online, Skype for business, Teams
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="modules"></param>
        /// <returns></returns>
        public static bool EnableModule(int tenantId, Office365ModuleType modules)
        {
            // Adds the requested module flags, updates tenantMode and runs each module's
            // activation, returning whether all steps succeeded. On failure, enabledModules and
            // tenantMode go back to the values saved here, but permission updates, task state
            // changes and activations already done stay in effect.
            bool status = true;
            var tenant = ScopeInfoCache<TenantInfo>.Get(tenantId, false);
            var previousModules = tenant.enabledModules;
            var previousTenantMode = tenant.tenantMode;
            try
            {
                Log.Info($"T:{tenantId} Enabling module : {modules}");
                // A request for exactly AdvancedReporting or exactly ManagementMode also sets bit
                // 1, which the enabledModules notes list as the AD module.
                if (modules == Office365ModuleType.AdvancedReporting || modules == Office365ModuleType.ManagementMode)
                {
                    tenant.enabledModules = tenant.enabledModules | 1;
                }
                tenant.enabledModules = tenant.enabledModules | (long)modules;
                // With the flag present, tenantMode gains bit 1; without it, tenantMode is ORed
                // with itself and does not change. The next line adds bits 1 and 2 (value 3) for
                // ManagementMode, so a tenantMode of 0 with both flags requested becomes 3.
                tenant.tenantMode = tenant.tenantMode |= modules.HasFlag(Office365ModuleType.AdvancedReporting) ? 1 : tenant.tenantMode;
                tenant.tenantMode = tenant.tenantMode |= modules.HasFlag(Office365ModuleType.ManagementMode) ? 1 | 2 : tenant.tenantMode;
                // The new flags are written to the cache before any per-module step runs.
                status &= ScopeInfoCache<TenantInfo>.Update(tenant);

                // Every enum value present in modules is processed, in the order Enum.GetValues
                // returns; because &= still evaluates each step, later modules are attempted even
                // after an earlier one failed.
                foreach (Office365ModuleType mod in Enum.GetValues(typeof(Office365ModuleType)))
                {
                    if (modules.HasFlag(mod))
                    {
                        Log.Info($"T:{tenantId} Processing module : {mod.ToString()}");

                        switch (mod)
                        {
                            case Office365ModuleType.AdvancedReporting:
                                status &= TenantManagement.EnablingModeActivation(tenantId, false);
                                break;
                            case Office365ModuleType.ManagementMode:
                                {
                                    // The management actions and execution config are updated for
                                    // the tenant before the mode activation runs.
                                    ActionConfig.UpdateMgmtActionsOnGlobalAdminSetting(Office365DelegationControl.Tenant.id, tenantId, false);
                                    ActionConfig.UpdateExecutionConfig(Office365DelegationControl.Tenant.id, tenantId, false);
                                    status &= TenantManagement.EnablingModeActivation(tenantId);
                                    break;
                                }

                            case Office365ModuleType.ExchangeAnalytics:
                                status &= UpdateServiceAppPermission(tenantId);
                                break;
                            case Office365ModuleType.TeamsAnalytics:
                                {
                                    // All four Teams sync tasks are reset to idle before the
                                    // service-app permissions are updated.
                                    TaskInfo.Get<PresenceShiftPredictionSyncJob>(tenantId, 0).SetIdleStatus();
                                    TaskInfo.Get<TeamsChannelMessagesSyncJob>(tenantId, 0).SetIdleStatus();
                                    TaskInfo.Get<TeamsChatMessageSyncJob>(tenantId, 0).SetIdleStatus();
                                    TaskInfo.Get<TeamsPresenceSyncJob>(tenantId, 0).SetIdleStatus();
                                    status &= UpdateServiceAppPermission(tenantId);
                                    // The calls and meetings job starts only while status is still
                                    // true, and that status includes failures from modules
                                    // processed earlier in this call.
                                    if (status)
                                        TaskManager.Run<TeamsCallsAndMeetingsSyncJob>(tenantId, 0,SyncSourceConfig.GetTaskName<TeamsCallsAndMeetingsSyncJob>());
                                    break;
                                }
                            case Office365ModuleType.TeamsBot:
                                {
                                    status &= UpdateServiceAppPermission(tenantId);
                                    break;
                                }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                status = false;
            }
            if (!status)
            {
                Log.Error($"T: {tenantId} There is error enabling modules. {modules}");
                Log.Info($"Roll back to previous state");
                // The rollback re-reads the tenant from the cache and writes back only the two
                // saved bit fields.
                TenantInfo _tmpEnd = ScopeInfoCache<TenantInfo>.Get(tenantId, false);
                _tmpEnd.enabledModules = previousModules;
                _tmpEnd.tenantMode = previousTenantMode;
                ScopeInfoCache<TenantInfo>.Update(_tmpEnd);
            }
            return status;
        }

        /// <summary>
        /// Sums LicensedUsers over cached tenants that are enabled and not scheduled for deletion;
        /// for example, tenants at 100 (enabled), 50 (scheduled for deletion) and 30 (disabled)
        /// give 100.
        /// </summary>
        public static int GetEnabledTenantsLicensedUsersCount()
        {
            int licensedUsers = 0;

            foreach (var tenant in ScopeInfoCache<TenantInfo>.Items.Values)
                if (tenant.IsEnabled && !tenant.IsDeleteScheduled)
                    licensedUsers += tenant.LicensedUsers;

            return licensedUsers;
        }
        /// <summary>
        /// Returns true as soon as any cached tenant has the ManagementMode flag in enabledModules;
        /// returns false when none has it or when the enumeration throws.
        /// </summary>
        public static bool GetManagementModeStatus()
        {
            try
            {
                foreach (var tenant in ScopeInfoCache<TenantInfo>.GetEnumerator())
                {
                    if (((Office365ModuleType)tenant.enabledModules).HasFlag(Office365ModuleType.ManagementMode))
                        return true;
                }
                return false;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

    }
}
