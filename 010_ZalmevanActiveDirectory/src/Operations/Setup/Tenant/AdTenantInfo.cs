/*
 * Registers an Active Directory domain as a tenant, keeps its settings current, and removes it
 * with all of its data. A tenant row doubles as an licensable scope: its state is held both in the
 * database and in ScopeInfoCache<AdTenantInfo>, so most writes update the cache as well.
 * AddNewTenant binds to the domain, inserts the row, asks the licenser to enable it or put it on
 * hold, reads the password and lockout policy through UpdateDefaultGPOInfo, and then switches on
 * the chosen modules. When the licenser puts a tenant on hold, OnOnHold schedules its deletion,
 * and DeleteTenantData later clears every table that references the tenant id, then the related
 * caches and permissions.
 */
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.Configurations;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.ActiveDirectory.Helpers;
using Zalmevan.Common.Extensions;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.ActiveDirectory.Controllers;
using Zalmevan.Configurations.Entities;
using Zalmevan.Configurations.Enums;

using ActiveDirectory.Operations.Delegation;

using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.MicroserviceManagement.InstallationLevel;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Entity;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Essentials.Alerting.Delegation;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.CommonSettings;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Mgmt.Action;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.DynamicUpdate;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;

using System.Reflection;
using Zalmevan.ActiveDirectory.ActiveDirectoryMicroservices.Data;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;


namespace Zalmevan.ActiveDirectory.Operations.Setup.Tenant
{
    /// <summary>
    /// Persistent tenant record for one directory domain. The scope members below (ScopeId,
    /// ScopeGuid, Name, FriendlyName) are views over tenant fields, and their setters discard what
    /// is written.
    /// </summary>
    [Scope(50)]
    public class AdTenantInfo : ADDirectoryObject, IScope, ICostableEntity, IEntity, IDynamicUpdatable
    {
        /// <summary>
        /// Public static value that code in this class never reads.
        /// </summary>
        public static int FirstTenantId = 1;

        public static DirectoryEntry rootDSE;

        /// <summary>
        /// Built by AddNewTenant from the supplied user name, then copied onto the new tenant's
        /// CredentialStatus.
        /// </summary>
        private static string credentialStatus;

        //Properties of AdTenantInfo Table
        public virtual Guid TenantGuid { get; set; }
        public virtual string TenantFriendlyName { get; set; }
        public virtual string TenantName { get; set; }
        public virtual bool IsDeleteScheduled { get; set; }
        public virtual long DeleteInitiatedBy { get; set; }
        public virtual DateTime ScheduledDeleteTime { get; set; }

        public virtual bool CanEnableAdvancedReporting { get; set; }
        public virtual DateTime TenantConfigureTime { get; set; }
        public virtual bool AdvancedReporting { get; set; }

        public virtual bool ConfigureAudit { get; set; }

        /// <summary>
        /// The getter calls the IsEnabled() extension on this object, so the value is computed each
        /// time, and assignments are ignored.
        /// </summary>
        public virtual bool IsEnabled {
            get => this.IsEnabled();
            set { }
        }

        public virtual bool IsConfigured { get; set; }

        /// <summary>
        /// Count of enabled user accounts in the domain, from getEnabledUserCount.
        /// GetEnabledTenantsLicensedUsersCount sums it across tenants.
        /// </summary>
        public virtual int LicensedUsers { get; set; }

        public virtual Dictionary<String, int> SettingsChangedCount { get; set; } = new Dictionary<string, int>();

        /// <summary>
        /// Token transaction ids; DeleteTenantData hands them to TokenTransaction.SetToArchive
        /// before it removes the tenant.
        /// </summary>
        public virtual List<Guid> TransactionIds { get; set; } = new List<Guid>();

        public virtual int SyncStatus { get; set; }

        public virtual string AuthorizedUserUPN { get; set; }
        public virtual object AuthorizingApp { get; set; }
        public virtual Guid AuthorizingAppId { get; set; }

        public virtual bool ServiceAccStatus { get; set; }
        public virtual DateTime ServiceAccConfigureTime { get; set; }

        public virtual string CredentialStatus { get; set; }

        public virtual bool IsLocalCredentialStatus { get; set; }

        public virtual string domainFuncLevel { get; set; }
        public virtual string forestFuncLevel { get; set; }
        public virtual bool recycleBin { get; set; }
        public virtual string PwdComplexityEnabled { get; set; }
        public virtual bool isReversibleEncryptionEnabled { get; set; }
        public virtual int MinPwdAge { get; set; }
        public virtual int MaxPwdAge { get; set; }
        public virtual int MinPwdLength { get; set; }
        public virtual int PwdHistoryLength { get; set; }
        public virtual int lockoutThreshold { get; set; }
        public virtual string lockoutDuration { get; set; }
        public virtual string lockoutObservationWindow { get; set; }
        /// <summary>
        /// Module bitmask: bit 1 is set whenever advanced reporting is on, and the ADModuleType
        /// value in use is ORed in as well (see AddNewTenant and EnableModule).
        /// </summary>
        public virtual long enabledModules { get; set; }
        public virtual string LicenseStatus { get; set; }

        public virtual bool isAdminUserCred { get; set; }

        /// <summary>
        /// The scope id and guid are this tenant's id and guid, and the name and friendly name are
        /// its tenant names, so scope-based code and tenant-based code see the same identity.
        /// </summary>
        public virtual int ScopeId { get => TenantId; set { } }
        public virtual Guid ScopeGuid { get => TenantGuid; set { } }
        public virtual string Name { get => TenantName; set { } }
        public virtual string FriendlyName { get => TenantFriendlyName; set { } }

        public virtual DateTime SuperAdminLastLoginTime { get; set; }

        /// <summary>
        /// AddNewTenant builds the new tenant in this static field and passes it by ref to
        /// CostableEntityLicenser, so the field is shared by every call.
        /// </summary>
        private static AdTenantInfo tenantInfo;

        public virtual int CostingStatus { get; set; }

        public virtual int CostingOnHoldReason { get; set; }

        public virtual bool IsFreeUnit { get; set; }

        public virtual float RequiredTokens { get; set; }

        public virtual float ConsumedTokens { get; set; }

        public virtual DateTime LicenseModifiedDateTime { get; set; }

        public virtual DateTime RecentlyEnabledDateTime { get; set; }

        public virtual int EnabledCount { get; set; }

        public virtual int ScopeType { get; set; }

        /// <summary>
        /// Computed by EntityExtension.Ids from this entity on each read; writes are discarded.
        /// </summary>
        public virtual string Ids { get => EntityExtension.Ids(this); set { } }

        /// <summary>
        /// Kept out of Newtonsoft JSON output, so the session is never serialized along with the
        /// tenant.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public virtual ISession ProxyDBSession { get; set; }

        public AdTenantInfo()
        {
        }

        /// <summary>
        /// Maps the directory's functionality value to a display name, such as "7" to "Windows
        /// Server 2016". The value is matched as a string; a non-string value becomes null, and
        /// null or any unlisted value throws ArgumentOutOfRangeException. UpdateDefaultGPOInfo
        /// catches that exception.
        /// </summary>
        public static string GetFunctionalLevel(object behaviorVersion)
        {
            switch (behaviorVersion as string)
            {
                case "0":
                    return "Windows 2000 Native";
                case "1":
                    return "Windows Server 2003 Compatibility Mode";
                case "2":
                    return "Windows Server 2003 Native";
                case "3":
                    return "Windows Server 2008";
                case "4":
                    return "Windows Server 2008 R2";
                case "5":
                    return "Windows Server 2012";
                case "6":
                    return "Windows Server 2012 R2";
                case "7":
                    return "Windows Server 2016";
                case "8":
                    return "Windows Server 2019";
                case "9":
                    return "Windows Server 2022";
                case "10":
                    return "Windows Server 2025";
            }
            throw new ArgumentOutOfRangeException(nameof(behaviorVersion));
        }

        /// <summary>
        /// The cache is reloaded before the delete-scheduled check, so Retain runs only for tenants
        /// that had been put on hold for deletion.
        /// </summary>
        public virtual void OnEnable()
        {
            ScopeInfoCache<AdTenantInfo>.Initialize();
            if(this.IsDeleteScheduled)
                AdTenantManagement.Retain(TenantId);
        }

        /// <summary>
        /// Delegates the license check to AdTenantManagement.CheckLicensedUserForRetain. Any
        /// message it returns overwrites LicenseStatus; an empty message leaves the earlier status
        /// in place.
        /// </summary>
        public virtual (bool, string) CanEnable()
        {
            bool canEnable = false;
            string message = "";
            canEnable = AdTenantManagement.CheckLicensedUserForRetain(this, ref message);
            if (!message.IsNullOrEmpty())
                LicenseStatus = message;

            return (canEnable, message);
        }

        public virtual void OnDisable()
        {
            
        }

        public virtual (bool, string) CanDisable()
        {
            return (true, "OK");
        }

        /// <summary>
        /// Called when the licenser puts the tenant on hold. It schedules the tenant for deletion,
        /// stores the reason, updates the cache, and then notifies the admins.
        /// </summary>
        public virtual void OnOnHold()
        {
            // Whether the hold comes from a trial add-on expiring decides the grace period: 30
            // days after now if so, otherwise 45, measured in local time.
            var isTrialAddonExpiry = ((LicenseComponent)CostableEntityLicenser.GetAddOn(typeof(AdTenantInfo).FullName)).GetExecuteOnTrialExpiryFlag();
            Log.Info($"Disabling license for tenant {TenantFriendlyName}({TenantId})");
            IsDeleteScheduled = true;
            ScheduledDeleteTime = DateTime.Now.AddDays(isTrialAddonExpiry ? 30 : 45);
            // Zero marks the deletion as system-initiated rather than started by an account.
            DeleteInitiatedBy = 0;
            if (CostingOnHoldReason == (int)Zalmevan.ProductCore.Entity.Costing.CostingOnHoldReason.InsufficientStock)
                LicenseStatus="The added tenant is scheduled for deletion because your purchased license does not have enough tokens available.";

            ScopeInfoCache<AdTenantInfo>.Update(this);

            // Failures while notifying are handled by ExceptionUtil.Try, so the deletion schedule
            // set above remains in place either way.
            ExceptionUtil.Try(() =>
            {
                using (MicroserviceContext.ForProduct((int)WellKnownADMicroservice.ActiveDirectory))
                {
                    // Because && binds tighter than ||, an account qualifies when it is not super
                    // admin and is either active, or was not disabled by another account and has
                    // logged in at least once.
                    foreach (var acc in AccountManager.Get(false).Where(acc => !acc.isSuperAdmin && (acc.accountStatus ||
                              acc.disabledByAccountId == 0 && acc.lastLoginTime != DateTime.MinValue)))
                    {
                        using (DelegationContext.User(acc.id, false, true))
                        {
// The lookup runs inside that account's delegation context, and a notification entry is added only
// when the lookup returns the tenant.
if(DBService.FetchDatabaseFirstItem<AdTenantInfo>(Restrictions.Where<AdTenantInfo>(t=>t.TenantId== this.TenantId))is not null)
                            ExpiryNotificationManager.AddNotificationEntryForAdmin((int)WellKnownADMicroservice.ActiveDirectory,acc.id, "PrepareMacroDataForAddOnPacks",
                                typeof(AdTenantInfo).FullName, new List<string> { TenantName });
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Returns null on success, "Domain present" when the domain already exists by name or GUID
        /// or the insert fails, and otherwise a formatted connection error. The name check runs
        /// first, so no bind is attempted for a domain name that is already registered.
        /// </summary>
        public static string AddNewTenant(string hostName = null, string userName = null, string password = null,
            ADModuleType moduleMode = ADModuleType.None, int userNameMode = 0)
        {
            AdTenantInfo domain = null;
            try
            {
                //this is implemented to add tenant only using tenantname
                domain = DBService.FetchDatabaseItems<AdTenantInfo>(Restrictions.InsensitiveLike("TenantName", hostName, MatchMode.Exact))
                   .FirstOrDefault();
                if (domain != null)
                    return "Domain present";
                // ADCommonFunctions.GetRootDse binds with the supplied credentials. When no user
                // name is given, the credential text names LocalSystem instead of the account.
                using (var rootDSE = ADCommonFunctions.GetRootDse(ADCommonFunctions.MergeLDAPString(hostName),
                    userName, password, userNameMode))
                {
                    credentialStatus = userName != null
                        ? "The account " + userName + " is being used for data collection."
                        : "The account LocalSystem is being used for data collection.";
                    try
                    {
                        // Enumerating the search results forces the query to reach the directory,
                        // so bind and credential errors surface here and are returned as an error
                        // message before anything is written.
                        using (var searcher = new DirectorySearcher(rootDSE))
                        {
                            searcher.Filter = ADCommonFunctions.SearchFilter("user");
                            searcher.Tombstone = true;
                            using (var results = searcher.FindAll())
                            {

                                foreach (SearchResult result in results)
                                {

                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, "Unable to add new tenant");
                        int returncode = ex.HResult;
                        // Masking the HResult turns it into an unsigned hex code: -2147467259
                        // becomes 0x80004005.
                        string hexString2 = $"0x{returncode & 0xFFFFFFFF:X}";
                        return ADConnectionErrorHandler.ErrorDisplayINfo(ex.Message, hexString2.ToString());
                    }

                    // The domain name comes from the root object's distinguishedName. The GUID
                    // check that follows catches a domain added earlier under a different host
                    // name.
                    var domainName = ADCommonFunctions.GetDomainName(rootDSE.Properties["distinguishedName"][0].ToString());

                    domain = DBService.FetchDatabaseItems<AdTenantInfo>(Restrictions.Eq("TenantGuid", rootDSE.Guid))
                        .FirstOrDefault();
                    if (domain != null)
                        return "Domain present";
                    tenantInfo = new AdTenantInfo() { ScopeType = ActiveDirectoryDelegationControl.Tenant.id };
                    // The id is taken from the AdTenantInfo sequence only while it is still 0,
                    // which it is on a newly created object.
                    if (tenantInfo.TenantId == 0)
                        tenantInfo.TenantId = SequenceIdGenerator.GetNextInt<AdTenantInfo>();
                    tenantInfo.IsConfigured = true;
                    tenantInfo.SyncStatus = 1;
                    tenantInfo.TenantConfigureTime = DateTime.UtcNow;
                    tenantInfo.TenantGuid = rootDSE.Guid;
                    tenantInfo.TenantName = domainName;
                    tenantInfo.IsDeleteScheduled = false;
                    tenantInfo.DeleteInitiatedBy = 0;
                    tenantInfo.TenantFriendlyName = domainName;
                    tenantInfo.CredentialStatus = credentialStatus;
                    tenantInfo.IsLocalCredentialStatus = userName == null ? true : false;
                    // Whether the collecting account is an administrator later decides whether
                    // advanced reporting is switched on automatically.
                    tenantInfo.isAdminUserCred = ADCommonFunctions.IsUserAdministrator(hostName, userName, password, userNameMode);

                    // The product trial is started before the insert, so it starts even when the
                    // insert then fails.
                    ADLicenseComponents.StartProductTrial();
                    bool insert = DBService.Insert(tenantInfo);
                    if (!insert)
                    {
                        Log.Error($"AddNewTenant: insert failed (likely existing tenant_guid {tenantInfo.TenantGuid}); skipping ADDomains creation");
                        return "Domain present";
                    }

                    ScopeInfoCache<AdTenantInfo>.Initialize();
                    // A failure while counting users falls back to 0 licensed users instead of
                    // aborting the add.
                    tenantInfo.LicensedUsers = ExceptionUtil.Try(() => getEnabledUserCount(rootDSE), 0);
                    ScopeInfoCache<AdTenantInfo>.Update(tenantInfo);

                    // CanEnable may change LicenseStatus, so the cache is refreshed before the
                    // licenser either enables the tenant or puts it on hold with reason Manual.
                    bool canEnable = tenantInfo.CanEnable().Item1;
                    ScopeInfoCache<AdTenantInfo>.Update(tenantInfo);
                    if (canEnable)
                        CostableEntityLicenser.Enable(ref tenantInfo);
                    else
                        CostableEntityLicenser.OnHold(ref tenantInfo, Zalmevan.ProductCore.Entity.Costing.CostingOnHoldReason.Manual, false);
                    ScopeInfoCache<AdTenantInfo>.Update(tenantInfo);
                    // The boolean result is ignored; if reading the password policy fails, the
                    // tenant is still added without those fields.
                    UpdateDefaultGPOInfo(tenantInfo, hostName, userName, password);

                    UserScopeCache.Initialize();

                    try
                    {
                        // A tracking failure is only logged and does not undo the add.
                        AdTenantManagement.Track(ActionName.Add, tenantInfo);
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }

                    // The ActiveDirectory microservice is requested for installation only if it is
                    // not already enabled. Its items are enabled for this tenant id in either
                    // case.
                    if (!ServiceStatus.IsEnabled((int)WellKnownADMicroservice.ActiveDirectory))
                    {
                        MicroserviceManager.ServicesInstallRequest(new List<int>()
                        {
                            (int)WellKnownADMicroservice.ActiveDirectory
                        });
                    }


                    MicroserviceManager.EnableMicroserviceItems(0, tenantInfo.TenantId,
                           new List<int>() { (int)WellKnownADMicroservice.ActiveDirectory});


                    // With admin credentials, any mode other than ManagementMode is raised to
                    // AdvancedReporting. Both AdvancedReporting and ManagementMode turn on
                    // reporting and set bit 1, and then the mode's own value is ORed in.
                    if (tenantInfo.isAdminUserCred && moduleMode != ADModuleType.ManagementMode)
                    {
                        moduleMode = ADModuleType.AdvancedReporting;
                    }
                    if (moduleMode == ADModuleType.AdvancedReporting || moduleMode == ADModuleType.ManagementMode)
                    {
                        tenantInfo.AdvancedReporting = true;
                        ADAdvancedReportingInfo.Initialize(tenantInfo.TenantId);
                        tenantInfo.enabledModules |= 1L;
                    }
                    tenantInfo.enabledModules |= (long)moduleMode;

                    ScopeInfoCache<AdTenantInfo>.Update(tenantInfo);



                    try
                    {
                        // A failure while refreshing the root OU list is logged, and the add still
                        // returns success.
                        ADOUList.UpdateRootOUList(domainName, ADCommonFunctions.IsIPAddress(hostName), rootDSE);
                    }
                    catch (Exception)
                    {
                        Log.Error("The Rooot OU is not Upataded");
                    }

                }

                return null;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Unable to add new tenant");
                int returncode = ex.HResult;
                string hexString2 = $"0x{returncode & 0xFFFFFFFF:X}";
                return ADConnectionErrorHandler.ErrorDisplayINfo(ex.Message, hexString2.ToString());
            }

        }

        /// <summary>
        /// Binds to CN=Partitions under the configuration naming context and returns true when any
        /// msDS-EnabledFeature value contains the Recycle Bin Feature DN. Any error is logged and
        /// reported as false.
        /// </summary>
        public static bool GetADRecycleBinStatus(string configNC, string hostName = null, string username = null,
            string password = null)
        {
            var recycleBinfeature =
                ADCommonFunctions.MergeLDAPString(hostName + "/CN=Partitions," + configNC);
            var featurelist = new List<string>();
            try
            {
                using (var rootDSE = ADCommonFunctions.GetRootDse(recycleBinfeature, username, password ))
                {
                    featurelist = rootDSE.Properties["msDS-EnabledFeature"]
                            .Cast<object>()
                            .Select(val => val.ToString())
                            .ToList();
                    if (featurelist.Any(f => f.Contains("CN=Recycle Bin Feature")))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        /// <summary>
        /// Reads functional levels, recycle bin state and the domain password and lockout policy,
        /// then writes them to the database and the cache. Any exception returns false before the
        /// save, but fields already assigned on tenantInfo stay changed in memory.
        /// </summary>
        public static bool UpdateDefaultGPOInfo(AdTenantInfo tenantInfo, string hostName = null, string userName = null, string password = null)
        {
            var rootDSE = ADCommonFunctions.GetRootDse(ADCommonFunctions.MergeLDAPString(hostName, "rootDSE"), userName, password);
            try
            {
                tenantInfo.domainFuncLevel = GetFunctionalLevel(rootDSE.Properties["domainFunctionality"].Value);
                tenantInfo.forestFuncLevel = GetFunctionalLevel(rootDSE.Properties["forestFunctionality"].Value);

                var configNC = rootDSE.Properties["configurationNamingContext"].Value.ToString();

                // The recycle bin is queried only while the flag is false, so once true it is
                // never read again here.
                if (!tenantInfo.recycleBin)
                {
                    tenantInfo.recycleBin = GetADRecycleBinStatus(configNC, hostName, userName, password);
                }

                // The policy attributes are read from the domain head object named by
                // defaultNamingContext.
                var schema = ADCommonFunctions.MergeLDAPString(hostName, rootDSE.Properties["defaultNamingContext"].Value.ToString());
                using (var policySchema = ADCommonFunctions.GetRootDse(schema, userName, password))
                {
                    policySchema.AuthenticationType = AuthenticationTypes.Secure;
                    // Extract properties from the object
                    int minPwdLength = (int)policySchema.Properties["minPwdLength"].Value;
                    // Password ages are converted from directory large integers into whole days. A
                    // null value gives -1 and a zero value gives 0.
                    var minPwdAgeValue = policySchema.Properties["minPwdAge"].Value;
                    int minPwdAge = ConvertLargeIntegerToDays(minPwdAgeValue);
                    var maxPwdAgeValue = policySchema.Properties["maxPwdAge"].Value;
                    int maxPwdAge = ConvertLargeIntegerToDays(maxPwdAgeValue);
                    int pwdHistoryLength = (int)policySchema.Properties["pwdHistoryLength"].Value;
                    int pwdProperties = (int)policySchema.Properties["pwdProperties"].Value;
                    // Bit 0x0010 of pwdProperties feeds isReversibleEncryptionEnabled below, while
                    // bit 0x0001 feeds PwdComplexityEnabled. Keep the two masks matched to those
                    // fields.
                    var pwdCompEnabled = (pwdProperties & 0x0010) != 0;
                    // The lockout values fall back to 0 when they are missing. A duration of
                    // -18,000,000,000 ticks becomes the text "30 Minutes".
                    int lockoutThreshold = GetIntProperty(policySchema, "lockoutThreshold");
                    long lockoutObservationWindow = GetLargeIntegerProperty(policySchema, "lockOutObservationWindow");
                    TimeSpan observationWindow = TimeSpan.FromTicks(lockoutObservationWindow);
                    long lockoutDuration = GetLargeIntegerProperty(policySchema, "lockoutDuration");
                    TimeSpan duration = TimeSpan.FromTicks(lockoutDuration);
                    
                    tenantInfo.MinPwdAge = minPwdAge;
                    tenantInfo.MaxPwdAge = maxPwdAge;
                    tenantInfo.PwdHistoryLength = pwdHistoryLength;
                    tenantInfo.MinPwdLength = minPwdLength;
                    // Stored as the text "Yes" or "No", not as a boolean like the
                    // reversible-encryption flag.
                    tenantInfo.PwdComplexityEnabled = (pwdProperties & 0x0001) != 0 ? "Yes" : "No";
                    tenantInfo.lockoutThreshold = lockoutThreshold;
                    tenantInfo.lockoutObservationWindow = $"{(int)Math.Abs(observationWindow.TotalMinutes)} Minutes";
                    tenantInfo.lockoutDuration = $"{(int)Math.Abs(duration.TotalMinutes)} Minutes";
                    tenantInfo.isReversibleEncryptionEnabled = pwdCompEnabled;
                    
                }
                // The database row is updated first and the cache entry second, so both hold the
                // same policy values.
                DBService.Update(tenantInfo, true);
                ScopeInfoCache<AdTenantInfo>.Update(tenantInfo);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Handles both forms a large-integer attribute can take: a COM object with HighPart and
        /// LowPart, or a boxed long. An attribute that is missing, or has any other type, yields 0.
        /// </summary>
        private static long GetLargeIntegerProperty(DirectoryEntry entry, string propertyName)
        {
            if (entry.Properties[propertyName].Count > 0)
            {
                var largeIntegerObj = entry.Properties[propertyName][0];
                var s = largeIntegerObj.GetType().Name;
                if (largeIntegerObj != null && largeIntegerObj.GetType().Name == "__ComObject")
                {
                    return ConvertLargeIntegerToLong(largeIntegerObj);
                }
                else if (largeIntegerObj is long ticksValue)
                {
                    return ticksValue;
                }
            }
            return 0;
        }

        private static long ConvertLargeIntegerToLong(object comObject)
        {
            var comType = comObject.GetType();

            // Invoke properties using late binding
            int highPart = (int)comType.InvokeMember("HighPart",
                BindingFlags.GetProperty, null, comObject, null);
            int lowPart = (int)comType.InvokeMember("LowPart",
                BindingFlags.GetProperty, null, comObject, null);

            // The high half is shifted up and the low half is added as unsigned so that its sign
            // bit does not borrow. HighPart -1 with LowPart 0 gives -4294967296.
            return ((long)highPart << 32) + (uint)lowPart;
        }

        /// <summary>
        /// Returns 0 when the attribute is missing or its first value cannot be cast to int.
        /// </summary>
        private static int GetIntProperty(DirectoryEntry entry, string propertyName)
        {
            try
            {
                if (entry.Properties[propertyName].Count > 0)
                {
                    return (int)entry.Properties[propertyName][0];
                }
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns -1 for null input or for an object without HighPart and LowPart members, and 0
        /// for a zero interval. Otherwise it returns the absolute whole number of days:
        /// -864,000,000,000 ticks becomes 1.
        /// </summary>
        private static int ConvertLargeIntegerToDays(object largeIntObj)
        {
            if (largeIntObj == null) return -1;

            try
            {
                var comObj = largeIntObj;
                var comType = comObj.GetType();
                int highPart = (int)comType.InvokeMember("HighPart", BindingFlags.GetProperty, null, comObj, null);
                int lowPart = (int)comType.InvokeMember("LowPart", BindingFlags.GetProperty, null, comObj, null);

                long ticks = (long)highPart << 32 | (uint)lowPart;
                if (ticks == 0) return 0;

                return (int)Math.Abs(TimeSpan.FromTicks(ticks).TotalDays);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Loads the tenant first, and throws into the outer catch if it does not exist. It then
        /// archives token transactions, clears tracked entities, and deletes rows from every table
        /// that references the tenant id. After that it removes the tenant, task and user rows,
        /// delegations and the directory, and rebuilds the dependent caches and permissions.
        /// </summary>
        public static void DeleteTenantData(int tenantId)
        {
            try
            {
                var tenant = DBService.GetSession().Query<AdTenantInfo>().Where(x => x.TenantId == tenantId).ToList()[0];
                var tenantGuid = tenant.TenantGuid;
                TokenTransaction.SetToArchive(tenant.TransactionIds);
                EntityTracker.ClearAll(ActiveDirectoryDelegationControl.Tenant.id, tenantId);
                using (ISession session = DBService.GetSession())
                {
                    // Maps each type that references the tenant id to the name of the property
                    // holding it; each entry drives one table-level delete.
                    var globalListConfigurations =
                                    GlobalAttributeReference.Get(
                                        @"ActiveDirectory.Tenant:Id");


                    foreach (KeyValuePair<Type, string> kvp in globalListConfigurations)
                    {
                        var tablename = "";
                        try
                        {
                            tablename = PersistentManager.NHibernatePersistentManager.GetTableName(kvp.Key);

                            // Types whose base type belongs to a zalmevan namespace and already
                            // has its own mapped table are skipped. Their rows are taken to live
                            // in the base table, and deleting them twice would fail or
                            // double-count.
                            if (kvp.Key.BaseType?.Namespace != null && kvp.Key.BaseType.Namespace.ToLower().StartsWith("zalmevan"))
                            {
                                try
                                {
                                    if (!PersistentManager.NHibernatePersistentManager.GetTableName(kvp.Key.BaseType).IsNullOrEmpty())
                                    {
                                        continue;
                                    }
                                }
                                catch
                                {

                                }
                            }

                            // Rows are deleted where the referencing column equals the tenant id.
                            // Types that are held in TableCache are then reloaded so that the
                            // cache does not keep the deleted rows.
                            var deletedRowCount = DBService.Delete(tablename,
                                $"{kvp.Value.CamelCaseToUnderscroreCase()}={tenantId}");
                            if (TableCache.HasType(kvp.Key))
                                TableCache.InitializeForType(kvp.Key);

                            Log.Info($"Deleted {kvp.Key}: {deletedRowCount}");
                        }
                        catch (Exception ex)
                        {
                            var innerMessage = ex.InnerException?.Message;
                            if (innerMessage != null)
                            {
                                //55000:object_in_use 42703: undefined_column-Missing column in one of the tables 42809 :wrong object type -view/materialized view/table
                                if (innerMessage.Contains("55000") || innerMessage.Contains("42703") || innerMessage.Contains("42809"))
                                    if (AppConfig.isProductionMode)
                                        continue;
                            }

                            // Other errors are logged without stopping the loop, so one failing
                            // table does not block the rest of the cleanup.
                            if (AppConfig.isProductionMode)
                                Log.Error($"{ex.HResult} {ex.Message} {ex.InnerException?.HResult} {ex.InnerException?.Message}");
                            else
                                Log.Exception(ex, $"{ex.HResult} {ex.Message} {ex.InnerException?.HResult} {ex.InnerException?.Message}");
                        }
                    }

                    // The tenant row itself is deleted only after the tables that reference it.
                    var hqlQueryForAdDomains = $"delete from {typeof(AdTenantInfo).Name} where {nameof(AdTenantInfo.TenantId)}={tenantId}";
                    var query = session.CreateQuery(hqlQueryForAdDomains);
                    var deleted = query.ExecuteUpdate();

                    //TaskInfo records
                    hqlQueryForAdDomains = $"delete from {nameof(TaskInfo)} where {nameof(TaskInfo.taskId)}={tenantId} and  {nameof(TaskInfo.taskType)}!='{nameof(ScheduledReportJob)}'";
                    query = session.CreateQuery(hqlQueryForAdDomains);
                    deleted = query.ExecuteUpdate();

                    //TaskDetail records
                    hqlQueryForAdDomains = $"delete from {nameof(TaskDetail)} where {nameof(TaskDetail.taskId)}={tenantId} and  {nameof(TaskDetail.taskType)}!='{nameof(ScheduledReportJob)}'";
                    query = session.CreateQuery(hqlQueryForAdDomains);
                    deleted = query.ExecuteUpdate();

                    //ProductUser records
                    hqlQueryForAdDomains = $"delete from {nameof(ProductUser)} where {nameof(ProductUser.DataSourceTypeId)}={tenantId} and {nameof(ProductUser.DataSourceType)}={CommonService.GetDataSourceType(typeof(ADUsers))}";
                    query = session.CreateQuery(hqlQueryForAdDomains);
                    deleted = query.ExecuteUpdate();

                    var removedAccountIds = AccountManager.CleanupDelegation(
                            ActiveDirectoryDelegationControl.Tenant.id, tenantId);

                    Plugin.ActiveDirectory.DeleteDirectory(tenantId.ToString());
                    ScopeInfoCache<AdTenantInfo>.Initialize();

                    UserScopeCache.Initialize();
                    TableCache.Delete<ADDomains>(tenantId.ToString());
                    ADAdvancedReportingInfo.Remove(tenantId);
                    AlertPolicyPermissionManager.Recompute();
                    ScheduleReportPermissionManager.Recompute();
                    // Writes the deletion-status profile for this tenant with MinValue and false
                    // once the cleanup has finished.
                    updateStatus(tenantId, DateTime.MinValue, false);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Stores the deletion status for a tenant under the Audit-TenantDataDeletionStatus
        /// profile. Errors are logged rather than thrown.
        /// </summary>
        public static void updateStatus(int tenantid, DateTime time, bool status)
        {
            try
            {
                var profileType = "Audit-TenantDataDeletionStatus";
                var map = new Dictionary<string, object>
                {
                    {"id", tenantid},
                    {"lastUpdateTime", time},
                    {"status", status}
                };
                ProfileTypeTenantManager.Put(profileType, Zalmevan.Configurations.Enums.ModulesEnum.Core, map, tenantid);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Deletes the tenant's directory-object rows in batches of at most limit, repeating until
        /// a batch removes fewer rows than that. With 120,000 rows and a limit of 50,000, the
        /// batches remove 50,000, 50,000 and then 20,000. When the total is an exact multiple of
        /// the limit, one final batch removes nothing.
        /// </summary>
        public static bool deleteAuditData(int tenantId, int limit = 50000)
{
    var tableName = PersistentManager.NHibernatePersistentManager.GetTableName(typeof(ADDirectoryObject));
    var id = "Id".CamelCaseToUnderscroreCase();
                    var tenant_id = "TenantId".CamelCaseToUnderscroreCase();
                    int countToDelete = limit;
                    // The subquery picks up to limit ids per statement, which keeps each delete
                    // bounded.
                    var sqlQueryForAdDomains = $"delete from {tableName} where {tenant_id}={tenantId} AND  {id}  in  (select {id} from  {tableName} where {tenant_id}={tenantId} limit {limit})";
                    var totalCountDeleted = 0;
                    try
                    {
                        using (var session = DBService.GetSession())
                        {
                            while (countToDelete == limit)
                            {
                                countToDelete = session.CreateSQLQuery(sqlQueryForAdDomains).ExecuteUpdate();
                                totalCountDeleted = countToDelete + totalCountDeleted;
                            }
                            Log.Info($"Deleted Records:{totalCountDeleted}");
                        }
                        return true;

                    }
                    catch (Exception ex)
                    {
                        Log.Error($"AuditDeletion for tenantId:{tenantId} failed");
                    Log.Exception(ex);
                        return false;
                    }
                  }       

        /// <summary>
        /// Counts user accounts whose userAccountControl does not have the disabled bit set, using
        /// the LDAP bitwise-AND matching rule. Setting PageSize turns on paged results, so every
        /// match is counted and not just one server page. Only distinguishedName is loaded, which
        /// keeps each result small.
        /// </summary>
        public static int getEnabledUserCount(DirectoryEntry entry)
        {
            using (var searcher = new DirectorySearcher(entry)
            {
                Filter = $"(&(objectCategory=person)(objectClass=user)(!(userAccountControl:1.2.840.113556.1.4.803:=2)))"
            })
            {
                searcher.PropertiesToLoad.Add("distinguishedName");
                searcher.PageSize = 1000;
                var countEnabled = 0;

                using (var results = searcher.FindAll())
                {
                    
                    foreach (SearchResult result in results)
                    {
                        
                        countEnabled++;
                    }
                }

                return countEnabled;
            }
        }

        /// <summary>
        /// Walks every id from the latest TenantId sequence value down to 1, and records a cleared
        /// deletion status for each id that has no tenant row. With sequence value 5 and existing
        /// ids {2, 5}, ids 4, 3 and 1 are updated. When the table is empty, nothing is written.
        /// </summary>
        public static void GetTenantsToClear()
        {
            try
            {
                var maxTenantid = PersistentManager.NHibernatePersistentManager.GetLatestSequenceValue(typeof(AdTenantInfo), "TenantId");
                var ids = DBService.GetSession().QueryOver<AdTenantInfo>().Select(x => x.TenantId).List<int>();

                while (maxTenantid > 0)
                {
                    if (!ids.Contains(maxTenantid)&& ids.Count>0)
                    {
                        updateStatus(maxTenantid, DateTime.MinValue, false);
                    }
                    maxTenantid--;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Returns a deep copy with the authorizing app and its id cleared, and leaves this
        /// instance unchanged.
        /// </summary>
        public virtual AdTenantInfo ToClient()
        {
            var tenant = this.DeepCopy<AdTenantInfo>();
            tenant.AuthorizingApp = null;
            tenant.AuthorizingAppId = Guid.Empty;
            return tenant;
        }

        /// <summary>
        /// Projects only the AuthorizedUserUPN column for the tenant. When no row matches,
        /// result[0] throws; when the value is null, the call to ToString throws.
        /// </summary>
        public static string getAuthorizedUserUPN(int tenantId) 
        {
            var projection = Projections.ProjectionList()
                                    .Add(Projections.Property("AuthorizedUserUPN"));
            System.Collections.IList result;

            using (var session = DBService.GetSession())
            {
                result = (System.Collections.IList)(session.CreateCriteria<AdTenantInfo>()
                                    .SetProjection(projection)
                                    .Add(Restrictions.Eq("TenantId", tenantId))
                                    .List());
            }

            return result[0].ToString();
        }

        /// <summary>
        /// Loads the full entities from the database and keeps only their ids.
        /// </summary>
        public static List<int> GetAllTenantIds()
        {
            var tenants = DBService.FetchDatabaseItems<AdTenantInfo>().ToList();
            return tenants.Select(x => x.TenantId).ToList();
        }

        /// <summary>
        /// Switches the tenant to the given account. The host is the requested DC name if one is
        /// given, otherwise the cached domain name. The admin flag is recomputed, the row is saved,
        /// and the scope and user caches are rebuilt. The method returns false.
        /// </summary>
        public static bool UpdateCredential(Constants.AdExecutionParams adExecutionParams)
        {
            ADDomains dbdomains = TableCache.Get<ADDomains>(adExecutionParams.TenantID.ToString()).DeepCopy();
            var hostName = adExecutionParams.dcName ?? dbdomains.DomainName;

            var Tenant = ScopeInfoCache<AdTenantInfo>.Get(adExecutionParams.TenantID);

            Tenant.CredentialStatus = "The account " + adExecutionParams.UserName + " is being used for data collection.";
            Tenant.IsLocalCredentialStatus = false;
            Tenant.isAdminUserCred = ADCommonFunctions.IsUserAdministrator(hostName, adExecutionParams.UserName, adExecutionParams.password, adExecutionParams.userNameMode);

            DBService.Update(Tenant, true);

            ScopeInfoCache<AdTenantInfo>.Initialize();
            ScopeInfoCache<AdTenantInfo>.Update(Tenant);
            UserScopeCache.Initialize();
            return false;
        }
        /// <summary>
        /// Returns null when the AdTenantInfo table is empty and "success" otherwise.
        /// </summary>
        public static string GetTenantName(int tenantId,bool retrieveFromCache=false)
        {
            var queryResult = DBService.FetchDatabaseItemsForType(typeof(AdTenantInfo))
                   .ToList();

            if (queryResult.Count == 0)
            {
                return null;
            }

            return "success";
        }

        /// <summary>
        /// enableManagementMode captures whether advanced reporting was already on before this
        /// call. SyncStatus is set to 1 when AdvancedReporting is being enabled, or when reporting
        /// was previously off. Only the cache entry is updated here, and that update result is
        /// returned; any exception returns false.
        /// </summary>
        public static bool EnableModule(int tenantId, ADModuleType modules)
        {
            try
            {
                var result = true;
                var tenant = ScopeInfoCache<AdTenantInfo>.Get(tenantId);
                var enableManagementMode = tenant.AdvancedReporting;
                // Enabling ManagementMode first updates the management actions for the tenant's
                // Administrator setting, and starts the management pack trial if that pack is not
                // yet activated.
                if (modules == ADModuleType.ManagementMode)
                {
                    ActionConfig.UpdateMgmtActionsOnADAdminSetting(ActiveDirectoryDelegationControl.Tenant.id, tenantId, "Administrator", false);
                }
                if (modules == ADModuleType.AdvancedReporting || modules == ADModuleType.ManagementMode)
                {
                    tenant.enabledModules |= 1L;
                    tenant.AdvancedReporting = true;
                    ADAdvancedReportingInfo.Initialize(tenant.TenantId);
                }
                tenant.enabledModules |= (long)modules;
                if (modules == ADModuleType.AdvancedReporting || !enableManagementMode)
                {
                    tenant.SyncStatus = 1;                    
                }
                result &= ScopeInfoCache<AdTenantInfo>.Update(tenant);
                if(modules == ADModuleType.ManagementMode && !ADLicenseComponents.ManagementPack.activated)
                    ADLicenseComponents.ManagementPack.StartTrialV2();
                return result;
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Sums licensed users over the cached tenants that are enabled and not scheduled for
        /// deletion. Tenants with 100 enabled, 50 enabled but scheduled, and 30 disabled give a
        /// total of 100.
        /// </summary>
        public static int GetEnabledTenantsLicensedUsersCount() 
        {
            var licensedUsers = 0;
            foreach (var tenant in ScopeInfoCache<AdTenantInfo>.Items.Values)
                if (tenant.IsEnabled && !tenant.IsDeleteScheduled)
                    licensedUsers += tenant.LicensedUsers;
            return licensedUsers;
        }

        /// <summary>
        /// Returns false and changes nothing when the count is unchanged. Otherwise it updates the
        /// cached tenant and recomputes the licensed-user quantity across all tenants.
        /// </summary>
        public static bool UpdateLicensedUsers(int tenantId, int enabledCount)
        {
            var tenantInfo = ScopeInfoCache<AdTenantInfo>.Get(tenantId, true);
            if (tenantInfo.LicensedUsers == enabledCount)
                return false;
            tenantInfo.LicensedUsers = enabledCount;
            ScopeInfoCache<AdTenantInfo>.Update(tenantInfo);
            ADLicenseComponents.ComputeLicensedUsersQuantity();
            return true;
        }
    }
}
