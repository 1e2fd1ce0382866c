/*
 * Represents an administrator account that is persisted with NHibernate, serialized with
 * MessagePack and cached, and whose lifecycle hooks drive delegation, licensing, audit and
 * reporting work. When an account is added, Prepare runs first to assign the id, creator fields
 * and manager id. PostAdd (also reached through OnTrack) then derives role flags from
 * DelegationInfo and pushes them to the delegation, scope and permission managers. OnRemove
 * deletes the account's reports and filters in one transaction, then clears caches and runs the
 * remove callbacks. CanEnable/CanDisable gate status changes, and static helpers sync manager ids
 * from ProductUser rows and build the entity tracking profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.Configurations.Enums;
using ZalmeVan.Essentials.Core.TableConfigurations;
using MessagePack;
using Zalmevan.ProductCore.DataBase;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Entity;
using Zalmevan.ProductCore.Persistence.Extensions.DynamicUpdate;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Zalmevan.ProductCore.Authentication.Models;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Approval;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using NHibernate;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Alerting.Delegation;
using Zalmevan.ProductCore.Essentials.DataSync;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;
using Zalmevan.ProductCore.Essentials.CallContext;
using ConfigurationProfile = Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;

namespace Zalmevan.ProductCore.Authentication
{
    /// <summary>
    /// MessagePack writes members by their Key index, so changing a number alters the serialized
    /// layout. Members marked IgnoreMember are never written.
    /// </summary>
    [MessagePackObject()]
    public class Account : IMonitoringEntity,IEntity, IDynamicUpdatable, ICostableEntity, ITableCache,ITenant
    {
        

        /// <summary>
        /// Process-wide switch shared by every instance. ChangeToFlow only ever sets it to true and
        /// nothing resets it, so GetHashCode changes behaviour for all accounts from that call on.
        /// </summary>
        private static bool IsCloudFlow = false;
        public static void ChangeToFlow() => IsCloudFlow = true;
        /// <summary>
        /// Leaves every property at its declared default. The constructor that sets the data source
        /// and identity fields is further down.
        /// </summary>
        public Account()
        {
        }
        [Key(0)]
        public virtual int dataSourceType { get; set; }
        [Key(1)]
        public virtual int dataSourceTypeId { get; set; }
        [Key(2)]
        public virtual long id { get; set; }
        [Key(3)]
        public virtual Guid objectId { get; set; }
        [Key(4)]
        public virtual string displayName { get; set; }
        [Key(5)]
        public virtual string loginName { get; set; }
        [Key(6)]
        public virtual bool isSuperAdmin { get; set; }
        /// <summary>
        /// Reads are derived from the IsEnabled() extension on this account. The setter discards
        /// the value, so assigning it, including in the field-setting constructor, changes nothing.
        /// </summary>
        [Key(7)]
        public virtual bool accountStatus
        {
            get => this.IsEnabled();
            set
            {
            }
        }
        [Key(8)]
        public virtual DateTime lastLoginTime { get; set; }
        [Key(9)]
        public virtual DateTime addedOn { get; set; }
        [Key(10)]
        public virtual Boolean isInvited { get; set; }
        /// <summary>
        /// Key 24 is declared out of numeric order and keys 11 and 12 are unused. Only the numbers
        /// matter to MessagePack, not the declaration order.
        /// </summary>
        [Key(24)]
        public virtual string ProductId { get; set; }
        [Key(13)]
        public virtual Int64 addedByAccountId { get; set; } = 0;
        [Key(14)]
        public virtual Int64 disabledByAccountId { get; set; } = 0;
        [Key(15)]
        public virtual Guid addedByObjectId { get; set; }
        [Key(16)]
        public virtual string addedByDisplayName { get; set; }
        [Key(17)]
        public virtual Int64 noOfLogin { get; set; }
        [Key(18)]
        public virtual string mail { get; set; }
        [Key(19)]
        public virtual string thumbnail { get; set; }
        /// <summary>
        /// Filled by PopulateComputedProps from DelegatedItemAccessCount for accounts that aren't
        /// super admins. Super admins keep the default null.
        /// </summary>
        [Key(20)]
        public virtual object delegationDetail { get; set; } = null;
        [Key(21)]
        public virtual Int32 onHoldTime { get; set; } = 0;
        [Key(22)]
        public virtual Int64 onHoldReason { get; set; } = 0;
        [Key(23)]
        public virtual Int32 width { get; set; } = 0;
        /// <summary>
        /// JSON holding per-product delegation data. PostAdd reads it through
        /// ProductDelegationData.GetEnabledProductDelegationObject, and IsProductAdmin deserializes
        /// it as a List&lt;ProductDelegationData&gt;.
        /// </summary>
        [IgnoreMember]
        public virtual string DelegationInfo { get; set; }
        [Obsolete("Major patches were made in the 6000 release, so the old roles have been retained as a copy. this column can be removed in a future version.")]
        [IgnoreMember]
        public virtual string DelegationInfo_Old { get; set; }
        [IgnoreMember]
        public virtual Guid sourceObjectId { get; set; }
        /// <summary>
        /// Mirrors displayName. The setter ignores any value.
        /// </summary>
        [IgnoreMember]
        public virtual string ViewAs { get => displayName; set { } }
        /// <summary>
        /// Mirrors id. The setter ignores any value.
        /// </summary>
        [IgnoreMember]
        public virtual Int64 OnlineStatus { get => id; set { } }
        /// <summary>
        /// Rebuilt by PostAdd. It holds the single entry 0 for super admins and for accounts
        /// without DelegationInfo; otherwise it holds the productIds whose delegation has
        /// management access.
        /// </summary>
        [IgnoreMember]
        public virtual List<int> ProductsWithManagementAccess { get; set; } = new List<int>();
        /// <summary>
        /// Excluded from Newtonsoft JSON, System.Text.Json and MessagePack, so it only lives on the
        /// in-memory instance.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        [IgnoreMember]
        public virtual Dictionary<string, Int32> SettingsChangedCount { get; set; } = new Dictionary<string, Int32>();
        [IgnoreMember]
        public virtual int TemplateIdToSendInvite { get; set; }
        [IgnoreMember]
        public virtual Dictionary<Int32, List<Int32>> DataSourceInfo { get; set; }
        [IgnoreMember]
        public virtual List<Guid> TransactionIds { get; set; } = new List<Guid>();

        /// <summary>
        /// PostAdd sets this to an empty list for super admins. It is otherwise whatever the caller
        /// assigned, and it is passed as-is to AccountManager.DelegateProducts.
        /// </summary>
        [IgnoreMember]
        public virtual List<int> allowedProducts { get; set; }
        [IgnoreMember]
        public virtual bool hasGranularRole { get; set; }
        [IgnoreMember]
        public virtual Int32 AdminType { get; set; }
        [IgnoreMember]
        public virtual Int32 UserRoleType { get; set; }
        [IgnoreMember]
        public virtual string TypeString { get { return this.GetType().Name; } set { } }
        [IgnoreMember]
        public virtual Int32 ScopeType { get; set; }
        [IgnoreMember]
        public virtual Int32 ScopeId { get; set; }
        [IgnoreMember]
        public virtual string Name { get => displayName; set { } }
        /// <summary>
        /// this.Ids() binds to an extension method rather than to this property, because a property
        /// can't be invoked. The setter ignores any value.
        /// </summary>
        [IgnoreMember]
        public virtual string Ids { get => this.Ids(); set { } }
        [IgnoreMember]
        public virtual Int32 CostingStatus { get; set; }
        [IgnoreMember, JsonIgnore]
        public virtual int CostingOnHoldReason { get; set; }
        [IgnoreMember]
        public virtual Int64 AddedBy { get; set; } = 0;
        [IgnoreMember]
        public virtual Int64 UpdatedBy { get; set; } = 0;
        [IgnoreMember]
        public virtual DateTime AddedDate { get; set; }
        [IgnoreMember]
        public virtual DateTime UpdatedDate { get; set; }
        [IgnoreMember]
        public virtual bool IsFreeUnit { get; set; } = false;
        [IgnoreMember]
        public virtual float RequiredTokens { get; set; } = 0;
        [IgnoreMember]
        public virtual float ConsumedTokens { get; set; } = 0;
        [IgnoreMember]
        public virtual DateTime LicenseModifiedDateTime { get; set; }
        [IgnoreMember]
        public virtual DateTime RecentlyEnabledDateTime { get; set; }
        [IgnoreMember]
        public virtual Int32 EnabledCount { get; set; } = 0;
        [IgnoreMember]
        public virtual string FilteredVia { get; set; }
        [IgnoreMember]
        public virtual bool IsUnderTracking { get; set; } = false;
        [IgnoreMember]
        public virtual bool CanRemove { get; set; } = false;
        [IgnoreMember]
        public virtual DateTime RecentlyTrackedDateTime { get; set; }
        [IgnoreMember]
        public virtual string ManagerId { get; set; }
        /// <summary>
        /// Excluded from both JSON serializers and MessagePack, so a session never travels with a
        /// serialized account.
        /// </summary>
        [JsonIgnore]
        [IgnoreMember]
        public virtual ISession ProxyDBSession { get; set; } = null;
        /// <summary>
        /// The cache key is the numeric id as a string. This matches the id.ToString() key OnRemove
        /// passes to TableCache.Delete.
        /// </summary>
        [IgnoreMember]
        string ITableCache.id { get => id.ToString(); set { } }

        /// <summary>
        /// Runs before the account is stored. It assigns the next sequence id for Account and
        /// copies AddedDate into addedOn, so AddedDate must already be set by the caller.
        /// </summary>
        public virtual void Prepare()

        {
            this.id = SequenceIdGenerator.GetNext<Account>();
            this.addedOn = AddedDate;
            // The lookup runs under the App context. On an empty Account table FirstOrDefault
            // returns null, so the very first account ever added becomes a super admin.
            using (DelegationContext.App)
            {
                if (DBService.FetchDatabaseItems<Account>().FirstOrDefault() == null) {
                    isSuperAdmin = true;
                }
            }
            
            // Creator fields come from the current context's user. When no account matches that
            // id, they keep their defaults of 0, Guid.Empty and null.
            Account accountObject = AccountManager.GetTechnicianById(DelegationContext.GetCurrentContext().userId);
            if (accountObject != null)
            {
                this.addedByObjectId = accountObject.objectId;
                this.addedByDisplayName = accountObject.displayName;
                this.addedByAccountId = accountObject.id;
            }

            // Failures here are swallowed, so a missing ProductUser or a ManagerId that Guid.Parse
            // rejects leaves ManagerId unset without stopping Prepare. The chain goes from the
            // account's DroidId to its ProductUser, then by that ManagerId to the manager's
            // ProductUser row, whose DroidId is stored.
            ExceptionUtil.JustTry(() =>
            {
                var productUserCriteria = Restrictions.Eq("DroidId", this.objectId);
                var productUser = DBService.GetSession()
                    .CreateCriteria<ProductUser>()
                    .Add(productUserCriteria)
                    .List<ProductUser>()
                    .FirstOrDefault();

                if (productUser != null)
                {
                    var productManagerCriteria = Restrictions.Eq("ObjectId", Guid.Parse(productUser.ManagerId));
                    var managerDetail = DBService.GetSession()
                        .CreateCriteria<ProductUser>().Add(productManagerCriteria).List<ProductUser>().FirstOrDefault();
                    if (managerDetail!=null) ManagerId = managerDetail.DroidId.ToString();
                }
            });
        }
        /// <summary>
        /// Adding needs no extra work here; the setup happens in Prepare and PostAdd.
        /// </summary>
        public virtual void OnAdd() {}
        /// <summary>
        /// Tracking an existing account runs the same setup as a fresh add.
        /// </summary>
        public virtual void OnTrack()=>PostAdd();
        /// <summary>
        /// Finishes an add in a fixed order: role flags, callbacks, delegation, caches, audit,
        /// permission recompute, then the background internal-role work. The loginId is captured
        /// first for the audit entry.
        /// </summary>
        public virtual void PostAdd()
        {
            Log.Info($"id => {this.id} | {this.displayName} | {this.loginName} | isSuperAdmin => {this.isSuperAdmin}");
            
            long loginId = DelegationContext.GetCurrentContext().userId;

            // The hasGranularRole, ProductsWithManagementAccess and UserRoleType values set here
            // are reset to the same defaults a few lines below. For super admins the lasting
            // effects of this block are AdminType and the empty allowedProducts.
            if (isSuperAdmin)
            {
                hasGranularRole = false;
                allowedProducts = new List<int>();
                AdminType = (int)AdminTypes.SuperAdmin;
                UserRoleType = (int)UserRoleTypes.Admin;
                ProductsWithManagementAccess.Add(0);
            }

            // Runs before the callbacks so they see delegationDetail already filled.
            PopulateComputedProps();

            // Each callback is isolated, so one that throws doesn't stop the rest. Their bool
            // results are ignored.
            foreach (var callback in RegisteredOnAddCallbacks)
            {
                ExceptionUtil.Try(() => callback(this), false);
            }

            // Defaults for every account before delegation is read. A non-super admin with empty
            // DelegationInfo ends as Admin with ProductsWithManagementAccess [0] and keeps
            // whatever AdminType it had.
            hasGranularRole = false;
            ProductsWithManagementAccess.Clear();
            ProductsWithManagementAccess.Add(0);
            UserRoleType = (int)UserRoleTypes.Admin;
            if (!isSuperAdmin && !DelegationInfo.IsNullOrEmpty())
            {
                // Worked case: two enabled products where only product 5 has management access
                // give ProductsWithManagementAccess [5] and UserRoleType Admin. If no product has
                // management access, the list is empty and the role becomes SelfService.
                var productDelegationObject = ProductDelegationData.GetEnabledProductDelegationObject(this.DelegationInfo);

                hasGranularRole = productDelegationObject.Any(x => x.Value.HasGranularRole());

                ProductsWithManagementAccess.Clear();
                ProductsWithManagementAccess.AddRange( productDelegationObject.Values.Where(x => x.HasManagementAccess()).Select(x => x.productId));
                UserRoleType = ProductsWithManagementAccess.Count > 0 ? (int)UserRoleTypes.Admin : (int)UserRoleTypes.SelfService;

                // The checks are tried in order. FullAdmin wins if any product has full access.
                // Otherwise FilteredAdmin applies if any role container has exactly one role equal
                // to Internal and a non-empty scope list. Otherwise the account is RoleAdmin.
                if (productDelegationObject.Any(x => x.Value.hasFullAccess))
                    AdminType = (int)AdminTypes.FullAdmin;
                else if (productDelegationObject.Any(x => x.Value.roleContainers.Any(x => x?.roles.Count == 1 && x.roles[0] == (int)DefaultRoles.Internal && x?.scopes.Count() != 0)))
                    AdminType = (int)AdminTypes.FilteredAdmin;
                else AdminType = (int)AdminTypes.RoleAdmin;

                // Scopes, roles and products are delegated from the same parsed object. Tracking
                // is given an empty previous-state map, and DelegationProfileManager is
                // re-initialized afterwards so it picks up the new roles.
                AccountScopeDelegationManager.DelegateScopes(this.id, productDelegationObject);
                DelegationProfileManager.DelegateRoles(this.id, productDelegationObject);
                AccountManager.DelegateProducts(this.id, allowedProducts); 
                ProfileManagement.Track(this.id, productDelegationObject, new Dictionary<int, ProductDelegationData>());
                DelegationProfileManager.Initialize();
            }

            // The account with its computed flags is handed to AccountManager before the scope
            // cache, product delegation and access counts are recomputed for this id.
            // DelegateProducts runs here for every account, super admins included.
            AccountManager.UpdateTechnician(this);

            UserScopeCache.Reinitialize(this.id, true);

            AccountManager.DelegateProducts(this.id, allowedProducts);

            DelegatedItemAccessCount.ComputeUserAccess(this.id);

            // An invite goes out only when a non-zero template id was set on the instance.
            if (TemplateIdToSendInvite != 0)
            { 
                ProfileManagement.Invite(this.id, TemplateIdToSendInvite);
            }

            AccountAuditTracker.AddAccountAuditTrack(loginId, ModulesEnum.AccountMgmt, SubModulesEnum.Admin, ActionName.AddToProduct, this.loginName, this.id, this);

            // Both permission recomputes are limited to this one account id.
            AlertPolicyPermissionManager.Recompute(0L, new HashSet<long>() { this.id });
            ScheduleReportPermissionManager.Recompute(0, new HashSet<long>() { this.id });

            ApprovalManager.OnNewAccountAdded(this);

            ComputedLicenseDetails.Get();
            ConfigurationProfileDelegation.CreateInternalRole(this.id, true);
            // Fire-and-forget: this work runs after PostAdd returns and its exceptions don't reach
            // the caller. CreateInternalRole runs synchronously just before it.
            Task.Run(() =>
            {
                DelegationRuleManager.InitializeInternalRole(this.id);
                ConfigurationProfileDelegation.UpdateFilterWiseRecordForUser(this.id, null, null);
            });
            Log.Info(" Add Administrator " + loginName);
        }

        /// <summary>
        /// One lookup per id, in the set's enumeration order. An empty set gives an empty list, and
        /// an id with no account adds whatever the lookup returns, which can be null.
        /// </summary>
        public static List<Account> GetAccounts(HashSet<Int64> accountIds)
        {
            var accounts = new List<Account>();
            foreach (var accountId in accountIds)
            {
                accounts.Add(AccountManager.GetTechnicianById(accountId));
            }
            return accounts;
        }

        /// <summary>
        /// Removal order: clean up scheduled report jobs, clear the mail product account if needed,
        /// delete report data in one transaction, clear caches after commit, then audit and run the
        /// remove callbacks.
        /// </summary>
        public virtual void OnRemove()
        {
            Log.Info($"Deleting User Profile '{mail}'({id})...");
            DelegationContext delegationContext = DelegationContext.GetCurrentContext();
            // Actions in system scope are audited with actor 0.
            long deletedByAccountId = delegationContext.isSystemScope ? 0 : delegationContext.userId;
            // Fetched once before the transaction. The same sequence drives both job cleanup and
            // the usage-info updates inside the transaction.
            IEnumerable<ScheduledReportInfo> srInfoUnderSelectedUser = DBService.FetchDatabaseItems<ScheduledReportInfo>(Restrictions.Eq("addedBy", this.id));
            using (DelegationContext.App)
            {
                foreach (ScheduledReportInfo sinfo in srInfoUnderSelectedUser)
                    ScheduledReportJob.Cleanup(sinfo);
            }
            // If this account is the configured mail product account, that setting is cleared so
            // it doesn't point at a removed user.
            if (MailAppSettings.Get().productAccountId == id)
            {
                Log.Info("Clearing Product Account as the deleted user '" + this.mail + "' configured it.");
                MailAppSettings.ClearProductAccount();
            }
            // Everything inside runs in one transaction. On any exception it is rolled back and
            // logged, the cache and delegation cleanup after Commit is skipped, and the audit
            // entry and callbacks below still run.
            using (ISession session = DBService.GetSession())
            using (ITransaction transaction = session.BeginTransaction())
            {
                try
                {
                    string queryString = "";
                    int rows = 0;
                    Log.Enabled($"{queryString}: {rows}");
                    queryString = $"delete from ProfiledReportAttributes where profileId={this.id}";
                    IQuery query = session.CreateQuery(queryString);
                    rows = query.ExecuteUpdate();
                    ProfiledReportAttributesCache.Remove(this.id);
                    Log.Enabled($"delete query: {queryString} - deleted row count {rows}");
                    queryString = $"delete from ScheduledReportInfo where addedBy={id}";
                    query = session.CreateQuery(queryString);
                    rows = query.ExecuteUpdate();
                    Log.Enabled($"delete query: {queryString} - deleted row count {rows}");
                    // Only filters this account added with defaultFilterUniqueId 0 are moved to
                    // unsaved filters and have their relations and usage info updated. The
                    // matching HQL delete below then removes them.
                    IList<ReportsFilter> filters = session.CreateCriteria<ReportsFilter>().
                        Add(Restrictions.Eq("addedBy", this.id)).Add(Restrictions.Eq("defaultFilterUniqueId", 0)).List<ReportsFilter>();
                    if (filters != null && filters.Count > 0)
                    {
                        ReportHelper.MoveFiltersToUnSavedFilters((List<ReportsFilter>)filters, true);
                        foreach (ReportsFilter rFilter in filters)
                        {
                            DelegationProfileManager.ManageFilterRelation(rFilter.filterId, true, true);
                            DynamicPersistentModelUsageTracker.updateUsageInfo("filterId:" + rFilter.filterId.ToString(), new List<string> { rFilter.persistentModel });
                        }
                    }
                    // Each scheduled report's usage is updated with its current report details as
                    // the old list and an empty list as the new one.
                    foreach (ScheduledReportInfo sinfo in srInfoUnderSelectedUser)
                    {
                        DynamicPersistentModelUsageTracker.updateUsageInfo("scheduleId:" + sinfo.id.ToString(), sinfo.reportsDetailsObject.Values.ToList(), new List<ReportDetails>(), false);
                    }
                    queryString = $"delete from ReportsFilter where addedBy={id} and defaultFilterUniqueId=0";
                    query = session.CreateQuery(queryString);
                    rows = query.ExecuteUpdate();
                    Log.Enabled($"delete query: {queryString} - deleted row count {rows}");

                    NTemplateHandler.DeleteTemplatesByCreator(this.id);
                    AlertPolicyHandler.Delete(this.id);

                    // Commit comes before the in-memory cleanup, so the table cache, delegation,
                    // internal role, CPI record and sync hub entries are only dropped once the
                    // database deletes have succeeded.
                    transaction.Commit();
                    TableCache.Delete<Account>(this.id.ToString(),false);
                    AccountScopeDelegationManager.CleanDelegationForUser(this.id);
                    AccountScopeDelegationManager.CleanInternalRoleForUser(this.id);
                    DelegationProfileManager.ClearAssignedRolesCache(this.id);
                    ConfigurationProfileDelegation.DeleteCPIRecord(this.id, true);
                    DataSyncHub.RemoveUser(id);
                }
                catch (Exception e)
                {
                    transaction.Rollback();
                    Log.Exception(e, " Rollback done due this exception");
                }
            }
            // Runs outside the transaction, so it is recorded even after a rollback.
            AccountAuditTracker.AddAccountAuditTrack(deletedByAccountId, ModulesEnum.AccountMgmt, SubModulesEnum.Admin, ActionName.DeleteFromProduct, this.loginName, this.id, this);
            foreach (var callback in RegisteredOnRemoveCallbacks)
            {
                ExceptionUtil.Try(() => callback(this), false);
            }
        }
        /// <summary>
        /// Static and shared by all accounts. Registered callbacks stay for the life of the
        /// process, and add callbacks run during PostAdd, remove callbacks at the end of OnRemove.
        /// </summary>
        private static List<Func<Account, bool>> RegisteredOnAddCallbacks = new List<Func<Account, bool>>();
        private static List<Func<Account, bool>> RegisteredOnRemoveCallbacks = new List<Func<Account, bool>>();
        /// <summary>
        /// Checks are tried in order. A caller that is neither id 0 nor a super admin is refused.
        /// Next, a caller trying to enable their own account is refused. A non-super admin with a
        /// granular role is refused when the Delegation/RoleDelegate feature pack is partially
        /// allowed and its freeLimit is at most the number of enabled granular-role accounts.
        /// Example: freeLimit 3 with 3 such accounts already enabled refuses the fourth.
        /// </summary>
        public virtual (bool, string) CanEnable()
        {
            long deletedByAccountId = DelegationContext.GetCurrentContext().userId;
            Tracker.UpdateUserEvent("AdminMgmt", "UpdateAccountStatus", null, null);
            Log.Info($"Update account  id {id} to  Status {true}");
            
            if (deletedByAccountId != 0 && !IsSuperAdmin(deletedByAccountId))
            {
                string error = "Only SuperAdmin can enable an account.";
                Tracker.UpdateUserEvent("AdminMgmt-Error", "Enable/Disable - " + error, null, null);
                return (false, error);
            }

            else if(deletedByAccountId == this.id)
            {
                Log.Info($" Login Id from cookie {deletedByAccountId} and account to be enabled/disabled {this.id}");
                Tracker.UpdateUserEvent("AdminMgmt-Error", "Enable/Disable - Own account", null, null);
                return (false, " You can't enable/disable your own account");
            }
            else
            {
                if (isSuperAdmin == false && hasGranularRole)
                {
                    // A null feature pack skips this limit, so the account can be enabled.
                    FeaturePack fp = LicenseManagement.GetFeaturePack(FeatureNames.Delegation, FeatureNames.RoleDelegate);
                    if (fp != null && (fp.isPartiallyAllowed && fp.freeLimit <= TableCache.Get<Account>().Where(a => a.IsEnabled() && a.hasGranularRole).Count()))
                        return (false, this.loginName + " added with disabled state. Upgrade to Pro or Pro Plus pack to use role based delegation");
                }
                return (true, "");
            }
        }

        public virtual void OnEnable()
        {
            var delegationContext = DelegationContext.GetCurrentContext();
            AccountAuditTracker.AddAccountAuditTrack(delegationContext.isSystemScope ? 0 : delegationContext.userId, ModulesEnum.AccountMgmt, SubModulesEnum.Admin, ActionName.Enable, this.loginName, this.id, this);
        }
        public virtual void OnDisable()
        {
            var delegationContext = DelegationContext.GetCurrentContext();
            AccountAuditTracker.AddAccountAuditTrack(delegationContext.isSystemScope ? 0 : delegationContext.userId, ModulesEnum.AccountMgmt, SubModulesEnum.Admin, ActionName.Disable, this.loginName, this.id, this);
        }

        /// <summary>
        /// Same caller rule as CanEnable, followed by a last-super-admin rule. When exactly one
        /// super admin is enabled and this account is a super admin, disabling is refused for any
        /// caller, including system id 0. Own-account refusal comes after that.
        /// </summary>
        public virtual (bool, string) CanDisable()
        {           
            Tracker.UpdateUserEvent("AdminMgmt", "UpdateAccountStatus", null, null);
            Log.Info($"Update account  id {id} to  Status {false}");
            long deletedByAccountId = DelegationContext.GetCurrentContext().userId;
           
            if (deletedByAccountId != 0 && !IsSuperAdmin(deletedByAccountId))
            {
                string error = "Only SuperAdmin can disable an account.";
                Tracker.UpdateUserEvent("AdminMgmt-Error", "Enable/Disable - " + error, null, null);
                return (false, error);
            }
            else if (AccountManager.GetEnabledSuperAdminCount() == 1 && Account.IsSuperAdmin(this.id))
                return (false, "Product requires at least one Super Admin.");
            else if (deletedByAccountId == this.id)
            {
                Log.Info($" Login Id from cookie {deletedByAccountId} and account to be enabled/disabled {this.id}");
                Tracker.UpdateUserEvent("AdminMgmt-Error", "Enable/Disable - Own account", null, null);
                return (false, " You can't enable/disable your own account");
            }
            else return (true, "");
        }

        public virtual void OnOnHold() { }

        /// <summary>
        /// With a user in context, write access needs super admin rights or AddedBy equal to that
        /// user's id. Without a user, only system scope may write.
        /// </summary>
        public virtual bool VerifyWriteAccess()
        {
            DelegationContext delegationContext = DelegationContext.GetCurrentContext();
            return delegationContext.user != null ? (delegationContext.user.isSuperAdmin || this.AddedBy == delegationContext.user.id) : delegationContext.isSystemScope;
        }

        public static void RegisterOnAddCallback(Func<Account, bool> callback) => RegisteredOnAddCallbacks.Add(callback);

        public static void RegisterOnRemoveCallback(Func<Account, bool> callback) => RegisteredOnRemoveCallbacks.Add(callback);

        /// <summary>
        /// Two accounts are equal when both objectId and ProductId match. Any non-Account argument
        /// falls back to base reference equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Account account)
            {
                if (obj == null)
                {
                    return false;
                }

                return account.objectId == objectId && account.ProductId == ProductId;
            }

            return base.Equals(obj);
        }
        
        /// <summary>
        /// In cloud flow the hash comes from the string "objectId|ProductId", built from the same
        /// two fields Equals compares. Otherwise the default object hash is used.
        /// </summary>
        public override int GetHashCode() {
            return IsCloudFlow ? string.Join("|",this.objectId,this.ProductId).GetHashCode() : base.GetHashCode();
        }
        /// <summary>
        /// Returns this so it can be chained. Super admins leave delegationDetail untouched.
        /// </summary>
        public virtual Account PopulateComputedProps()
        {
            if (!this.isSuperAdmin)
                this.delegationDetail = DelegatedItemAccessCount.GetUserAccess(id);

            return this;
        }
        /// <summary>
        /// Sets identity and data-source fields only; ids, creator fields and delegation data stay
        /// at their defaults.
        /// </summary>
        public Account(int dataSourceType, int dataSourceTypeId, Guid objectId, string displayName, string loginName, DateTime addedOn, bool isSuperAdmin, string mail, bool accountStatus)
        {
            this.dataSourceType = dataSourceType;
            this.dataSourceTypeId = dataSourceTypeId;
            this.objectId = objectId;
            this.displayName = displayName;
            this.loginName = loginName;
            this.addedOn = addedOn;
            this.isSuperAdmin = isSuperAdmin;
            this.mail = mail;
            this.accountStatus = accountStatus;
        }

        /// <summary>
        /// Finds the first account for the given data source and its single ProductUser row by
        /// DroidId, then lets UpdateManager store the manager id. Any failure, including a
        /// ManagerId Guid.Parse rejects, is logged and ignored.
        /// </summary>
        public static void UpdateManagerIdForFirstAdmin(Int32 dataSourcetypeId, Int32 dataSourceType)
        {
            try
            {
                var firstAccount = AccountManager.GetFirstAccount(dataSourcetypeId, dataSourceType);
                if (firstAccount != null)
                {
                    var productUserCriteria = Restrictions.Eq("DroidId", firstAccount.objectId);
                    ProductUser? productUser = DBService.GetSession()
                        .CreateCriteria<ProductUser>()
                        .Add(productUserCriteria)
                        .SetMaxResults(1)
                        .List<ProductUser>()
                        ?.FirstOrDefault();

                    if (productUser!=null)
                    {
                        UpdateManager(firstAccount, productUser);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e,"exception occurs in updating manager id for the first admin");
            }
        }
        /// <summary>
        /// Resolves the manager's ProductUser by ObjectId parsed from productUser.ManagerId and
        /// stores that row's DroidId. UpdatedDate is set to UTC now and the account is saved. If no
        /// manager row matches, nothing is written.
        /// </summary>
        private static void UpdateManager(Account account, ProductUser productUser)
        {
            var managerRestriction = Restrictions.Eq("ObjectId", Guid.Parse(productUser.ManagerId));
            ProductUser? managerDetail = DBService.GetSession()
                .CreateCriteria<ProductUser>().Add(managerRestriction).SetMaxResults(1).List<ProductUser>()
                ?.FirstOrDefault();
            if (managerDetail!=null)
            {
                account.ManagerId = managerDetail.DroidId.ToString();
                account.UpdatedDate = DateTime.UtcNow;
                DBService.InsertOrUpdate(account, true);
            }
        }


        /// <summary>
        /// A single IN query loads the ProductUsers for all accounts, and each account is then
        /// matched in memory by DroidId. A ManagerId that is empty or equals the empty Guid string
        /// is copied as-is and saved without parsing; others go through UpdateManager. Each account
        /// runs in its own Try so one failure doesn't stop the rest, and the outer catch covers the
        /// initial fetch.
        /// </summary>
        public static void UpdateManagerIdsForAllAdmins()
        {
            try
            {
                var accounts = AccountManager.Get().ToList();
                var droidIds = accounts?.Select(x => x.objectId).ToList();
                var criteria = Restrictions.In("DroidId", droidIds);
                var productUsersList = DBService.FetchDatabaseItems<ProductUser>(criteria)?.ToList();
                foreach (var acc in accounts)
                {
                    ExceptionUtil.Try(() =>
                    {
                        var currentProductUser = productUsersList.FirstOrDefault(x => x.DroidId.Equals(acc.objectId));
                        if (currentProductUser!=null)
                        {
                            if (string.IsNullOrEmpty(currentProductUser.ManagerId) ||
                                currentProductUser.ManagerId.Equals(System.Guid.Empty.ToString()))
                            {
                                acc.ManagerId = currentProductUser.ManagerId;
                                DBService.Update(acc);
                            }
                            else
                            {
                                UpdateManager(acc, currentProductUser);
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Builds the entity tracking profile for accounts and its rules. With no accounts, one
        /// "First Admin" rule targets the first ProductUser's DroidId. Otherwise the account with
        /// id 1 gets the "First Admin" rule and every other account is listed in one "Handpicked
        /// Admins" rule. Example: ids 1, 2 and 3 give First Admin [obj1] and Handpicked [obj2,
        /// obj3].
        /// </summary>
        public static void CreateEntityTrackingProfile()
        {
            Log.Info("Creating Entity Tracking Profile for Account Management...");
            MonitoringEntityConfig entityConfig = MonitoringEntityConfig.Get<Account>();
            List<Account> allAccounts = DBService.FetchDatabaseItems<Account>().ToList();
            var superAdminCount = DBService.GetSession().CreateCriteria<ProductUser>().SetProjection(Projections.RowCountInt64()).List<long>()[0];
            Guid refId = Guid.NewGuid();
            var ruleName = "First Admin";
            ManagementProfileDetail DefaultTrackingRule = new ManagementProfileDetail
            {
                name = ruleName,
                description = "System-generated rule",
                refId = refId,
                toInclude = true,
                filterPersistentModel = entityConfig.EntityModel,
                categoryId = (int)EntityRuleCategory.Automated,
                tabId = (int)RuleTab.CloudOne_CloudOne_CloudOne_Account_Management,
                delegationId = 204,
                templateId = (int)Zalmevan.ProductCore.Essentials.Delegation.DelegationManager.EntityTracking.EntityTrackingDelegationManager.BuiltinProfilesFlag.LimitedUserTracking,
                isPickerMode = true,
                filterType = (int)FilterType.TrackedAutomatically,
            };
            List<ManagementProfileDetail> managementProfileList = new List<ManagementProfileDetail>();
            EntityTrackingProfileInfo entityTrackingProfileInfo;
            // No account exists yet, so the rule targets the first ProductUser row instead of an
            // account's objectId.
            if (allAccounts.Count == 0)
            {
                DefaultTrackingRule.filter = new List<ReportRule>
                            {
                                new ReportRule
                                {
                                    id = 835000 + 1,
                                    condition = (int)Zalmevan.Common.Constants.ComparisonOperator.Equal,
                                    value = new List<Guid>(){
                                        DBService.FetchDatabaseFirstItem<ProductUser>(null).DroidId
                                    }.ToJsonString()
                                }
                            }.ToJsonString();
                managementProfileList.Add(DefaultTrackingRule);
            }
            else
            {
                // Both branches below can apply at once, which yields two rules.
                if (allAccounts.Where(x => x.id == 1).Count() > 0)
                {
                    DefaultTrackingRule.filter = new List<ReportRule>
                            {
                                new ReportRule
                                {
                                    id = 835000 + 1,
                                    condition = (int)Zalmevan.Common.Constants.ComparisonOperator.Equal,
                                    value = allAccounts.Where(x => x.id == 1).Select(x => x.objectId).ToList().ToJsonString()
                                }
                            }.ToJsonString();
                    managementProfileList.Add(DefaultTrackingRule);
                }
                if (allAccounts.Where(x => x.id != 1).Count() > 0)
                {
                    ReportRule customReportRule = new ReportRule
                    {
                        id = 835000 + 1,
                        condition = (int)Zalmevan.Common.Constants.ComparisonOperator.Equal,
                        value = allAccounts.Where(x => x.id != 1).Select(x => x.objectId).ToList().ToJsonString()
                    };
                    ManagementProfileDetail CustomerTrackingRule = new ManagementProfileDetail
                    {
                        name = "Handpicked Admins",
                        description = "Added via forms",
                        refId = Guid.NewGuid(),
                        toInclude = true,
                        filterPersistentModel = entityConfig.EntityModel,
                        filter = new List<ReportRule> { customReportRule }.ToJsonString(),
                        categoryId = (int)EntityRuleCategory.Automated,
                        tabId = (int)RuleTab.CloudOne_CloudOne_CloudOne_Account_Management,
                        delegationId = 204,
                        templateId = (int)Zalmevan.ProductCore.Essentials.Delegation.DelegationManager.EntityTracking.EntityTrackingDelegationManager.BuiltinProfilesFlag.LimitedUserTracking,
                        isPickerMode = true,
                        filterType = (int)FilterType.HandpickedObjects,
                    };
                    managementProfileList.Add(CustomerTrackingRule);
                }
            }
            // The profile is linked to the Account monitoring config and prepared as an entity
            // tracking profile before it is inserted.
            entityTrackingProfileInfo = new EntityTrackingProfileInfo()
            {
                monitoringEntityConfigId = entityConfig.Id
            };
            entityTrackingProfileInfo.PrepareNew<EntityTrackingProfileInfo>(Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile.ConfigurationProfileType.EntityTrackingProfile, false);
            // Every account is marked as under tracking and written back to the cache.
            foreach (Account account in DBService.FetchDatabaseItems<Account>())
            {
                account.LicenseModifiedDateTime = DateTime.UtcNow;
                account.IsUnderTracking = true;
                // The chained assignment sets UpdatedDate, RecentlyTrackedDateTime and AddedDate
                // all to addedOn.
                account.UpdatedDate = account.RecentlyTrackedDateTime = account.AddedDate = account.addedOn;
                TableCache.Put(account, true);
            }
            // The rules are persisted under the inserted profile's profileId.
            // DelegationProfileManager is then re-initialized and the add-on licensing is updated
            // for the profile.
            DBService.Insert(entityTrackingProfileInfo);
            DelegationProfileManager.PersistManagementProfileDetail(Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile.ConfigurationProfileType.EntityTrackingProfile, entityTrackingProfileInfo.profileId, managementProfileList);
            DelegationProfileManager.Initialize();
            CostableEntityLicenser.UpdateAddOn(entityTrackingProfileInfo);
        }

        /// <summary>
        /// Reloads the matching ProductUser by DroidId; NHibernate's UniqueResult throws if more
        /// than one row matches. The fields are copied and the cache is written only when something
        /// differs. DataSourceInfo is compared with != on the dictionaries, so any different
        /// instance counts as a change.
        /// </summary>
        public virtual void UpdateDataSourceProps()
        {
            ProductUser? user = null;
            using (ISession session = DBService.GetSession())
            {
                user = session.CreateCriteria<ProductUser>()
                    .Add(Restrictions.Eq("DroidId", this.objectId))
                   .UniqueResult<ProductUser>();
            }
            if (user != null && (displayName!=user.DisplayName || thumbnail!=user.Photo48 
                || mail!=user.UserPrincipalName || sourceObjectId!=user.ObjectId
                || dataSourceType!= user.DataSourceType || dataSourceTypeId!= user.DataSourceTypeId 
                || DataSourceInfo!=user.DataSourceInfo))
            {
                displayName = user.DisplayName;
                thumbnail = user.Photo48;
                mail = user.UserPrincipalName;
                sourceObjectId = user.ObjectId;
                dataSourceType = user.DataSourceType;
                dataSourceTypeId = user.DataSourceTypeId;
                DataSourceInfo = user.DataSourceInfo;
                TableCache.Put(this,true);
            }
        }

        /// <summary>
        /// The reverse of the UpdateDataSourceProps mapping, plus AccountId and ManagerId.
        /// DataSourceInfo is assigned directly, so both objects share one dictionary instance.
        /// </summary>
        public virtual ProductUser ConvertToProductUser()
        {
            return new ProductUser
            {
                DroidId = this.objectId,
                AccountId = this.id,
                DisplayName = this.displayName,
                Photo48 = this.thumbnail,
                UserPrincipalName = this.mail,
                ObjectId = sourceObjectId,
                DataSourceType = dataSourceType,
                DataSourceTypeId = dataSourceTypeId,
                DataSourceInfo = DataSourceInfo,
                ManagerId = ManagerId
            };
        }

        /// <summary>
        /// An explicit account object wins. If none is given, a non-zero loginId is used, and if
        /// neither is given the current context user is used. Any exception, such as a lookup that
        /// returns null, is logged and yields false.
        /// </summary>
        public static bool IsSuperAdmin(long loginId = 0, Account? loggedInAccountObject = null)
        {
            bool isSuperAdmin = false;
            try
            {
                if (loginId == 0 && loggedInAccountObject == null)
                    loginId = DelegationContext.GetCurrentContext().userId;
                if (loggedInAccountObject == null)
                    loggedInAccountObject = AccountManager.GetTechnicianById(loginId);

                if (loggedInAccountObject.isSuperAdmin) isSuperAdmin = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return isSuperAdmin;
        }
        
        /// <summary>
        /// Returns hasFullAccess of the first delegation entry whose productId equals the current
        /// microservice's product id. No matching entry, or any failure such as null
        /// DelegationInfo, gives false.
        /// </summary>
        public static bool IsProductAdmin(long loginId = 0)
        {
            try
            {
                if (loginId == 0)
                    loginId = DelegationContext.GetCurrentContext().userId;
                var account = AccountManager.GetTechnicianById(loginId);
                var delegationObj = account.DelegationInfo.DeserializeFromJson<List<ProductDelegationData>>();
                foreach (var delegation in delegationObj)
                {
                    if (delegation.productId == MicroserviceContext.GetCurrentContext().GetCurrentProductId())
                        return delegation.hasFullAccess;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
    }
}
