/*
 * Serves the GET endpoints under ActiveDirectory/tenant, which list, search and manage directory
 * tenants, also called domains. The read endpoints take tenants either from
 * ScopeInfoCache<AdTenantInfo> or from a database query. They convert each tenant with ToClient
 * and return the list in a dictionary under "tenant". The management endpoints first check guard
 * conditions against the set of cached tenants and then pass the change to AdTenantManagement.
 * They then read the tenant from the cache to build the ApiResponse text, and most of them log any
 * exception and return a generic error instead of rethrowing it. One Default overload writes a
 * per-user "defaultDomain" profile setting, and the other reads it back only when the user's scope
 * still allows that tenant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Zalmevan.ActiveDirectory.Operations.Auth;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using Microsoft.AspNetCore.Mvc;
using Zalmevan.Configurations.Entities;
using System.DirectoryServices;
using System.Dynamic;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Zalmevan.Common.Extensions;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using NHibernate.Criterion;
using ActiveDirectory.Operations.Delegation;

namespace Zalmevan.ActiveDirectory.Controllers
{
    /// <summary>
    /// Every route here is a GET, including the ones that enable, disable, delete or retain a
    /// tenant.
    /// </summary>
    [Route("ActiveDirectory/tenant")]
    public class AdTenantController : ControllerBase
    {
        /// <summary>
        /// Matches name as a case-insensitive substring of either TenantFriendlyName or TenantName,
        /// with the highest TenantId first. An empty name builds the pattern "%%", which matches
        /// every row.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("report/search")]
        public object Search(string name="")
        {
            var resultDictionary = new Dictionary<string, object>();
            List<AdTenantInfo> tenantList = new List<AdTenantInfo>();
            // Only the database query and the ToClient conversion run inside this user delegation
            // scope; the dictionary is filled after the scope is disposed.
            using (var flow = DelegationContext.User())
            {
                var orders = new List<Order> {Order.Desc("TenantId")};
                // Example: name "ad" becomes the pattern "%ad%", so a friendly name "Head Office"
                // or a tenant name "AD01" both match.
                var searchQuery = Restrictions.Or(Restrictions.InsensitiveLike("TenantFriendlyName","%" + name + "%"),Restrictions.InsensitiveLike("TenantName","%" + name + "%"));
                var collections = DBService.FetchDatabaseItems<AdTenantInfo>(searchQuery, orders,1000);
                var filteredTenantList = collections.ToList();
                foreach (AdTenantInfo info in filteredTenantList)
                {
                    tenantList.Add(info.ToClient());
                }
            }       
            resultDictionary.Add("tenant", tenantList);
          
            return resultDictionary;
        }

        /// <summary>
        /// A null or empty searchStr returns every cached tenant, sorted by TenantId descending.
        /// Any other value is handed to Search, which queries the database instead of reading the
        /// cache.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("report/list")]
        public object List(string searchStr="")
        {
            if(searchStr.IsNullOrEmpty())
            {
                var resultDictionary = new Dictionary<string, object>();
                List<AdTenantInfo> tenantList = new List<AdTenantInfo>();
                using (var flow = DelegationContext.User())
                {
                    // This cache-based listing includes disabled and delete-scheduled tenants,
                    // whereas DropdownList filters them out.
                    foreach (AdTenantInfo enabledDomain in ScopeInfoCache<AdTenantInfo>.GetEnumerator())
                    {
                        tenantList.Add(enabledDomain.ToClient());
                    }

                    // Fallback for an empty cache that runs only for a super admin who is not
                    // impersonating. It passes the machine's own DNS domain name to
                    // TokenHandler.DefultDomainInfoCollection and then enumerates the cache again.
                    if (tenantList.Count == 0 && AccountManager.GetLoggedInUserAccount().isSuperAdmin && !DelegationContext.GetCurrentContext().impersonation.isSet)
                    {
                        IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
                        // An empty domain name skips the fallback, so the list stays empty.
                        string domainName = string.Format(ipGlobalProperties.DomainName);
                        if (domainName != ""){
                            TokenHandler.DefultDomainInfoCollection(domainName);
                            foreach (AdTenantInfo enabledDomain in ScopeInfoCache<AdTenantInfo>.GetEnumerator())
                            {
                                tenantList.Add(enabledDomain.ToClient());
                            }
                        }
                    }
                }

               
                // Sorts by TenantId descending, so ids 3, 7 and 5 come back as 7, 5 and 3, which
                // is the same order Search requests from the database.
                tenantList.Sort((i, j) =>  j.TenantId.CompareTo(i.TenantId));

                resultDictionary.Add("tenant", tenantList);
                return resultDictionary;
            }
            else
            {
                return Search(searchStr);
            }
           
        }

        /// <summary>
        /// Users who are not super admins get an empty map. For a super admin, only tenants that
        /// are enabled and not scheduled for deletion are mapped from friendly name to TenantId.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("report/dropdown")]
        public object DropdownList()
        {
            var keyValue = new Dictionary<object, object>();
            if (!AccountManager.GetLoggedInUserAccount().isSuperAdmin) return keyValue;
            var listCollection = new List<AdTenantInfo>();
            foreach (AdTenantInfo enabledDomain in ScopeInfoCache<AdTenantInfo>.GetEnumerator())
            {
                if (enabledDomain.IsEnabled && !enabledDomain.IsDeleteScheduled)
                {
                    listCollection.Add(enabledDomain);
                }
            }
            // Lower-casing both names makes the order case-insensitive, so "alpha" sorts before
            // "Beta".
            listCollection.Sort((i, j) =>  i.TenantFriendlyName.ToLower().CompareTo(j.TenantFriendlyName.ToLower()));
            foreach (AdTenantInfo enabledDomain in listCollection) keyValue.Add(enabledDomain.TenantFriendlyName, enabledDomain.TenantId);
            return keyValue;
        }
        
        /// <summary>
        /// A super admin may ask for any userId, while everyone else gets their own account id
        /// whatever the path holds. The result holds only key 50, copied from the user's display
        /// list, or it is null if any step throws, for example when the display list has no key 50.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("report/delegatedTenants/{userId}")]
        public object DelegatedTenants(long userId)
        {
            try
            {
                var accId = DelegationContext.GetCurrentContext().user;
                userId = accId.isSuperAdmin ? userId : accId.id;
                var displayList = UserScopeCache.GetDisplayList(userId);
                Log.Info(displayList.ToJsonString()??"");
                var data = new Dictionary<int, Dictionary<string, object>>();
                // GetValueRefOrAddDefault inserts key 50 with a null value when the key is absent.
                // The next line then overwrites that entry with the display list's entry.
                ref Dictionary<string, object> value =
                    ref CollectionsMarshal.GetValueRefOrAddDefault(data, 50, out var exists);
                data[50] = displayList[50];
                return data;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }

        /// <summary>
        /// This is the only endpoint here marked AllowLocalhostOnly. The tenant is read from the
        /// cache only after AdTenantManagement.EnableAdvancedReporting has run, and the reply text
        /// depends on that call's result.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("management/enableAdvanceReporting")]
        [AllowLocalhostOnly]
        public ApiResponse EnableAdvanceReporting(int tenantId)
        {
            
            try
            {
                var isValid = AdTenantManagement.EnableAdvancedReporting(tenantId);
                var tenantInfo = ScopeInfoCache<AdTenantInfo>.Get(tenantId);
                if (isValid) return ApiResponse.Success($"Enabled advanced reporting for '{tenantInfo.TenantFriendlyName}' successfully.", tenantInfo.ToClient());
                return ApiResponse.Error($"Error while enabling advanced reporting for '{tenantInfo.TenantFriendlyName}'.",tenantInfo.ToClient());
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return ApiResponse.Error("Error while enabling advanced reporting.");
        }
        /// <summary>
        /// Disabling is refused when exactly one tenant is enabled and not scheduled for deletion.
        /// Example: with two such tenants the count is 2, so one of them can be disabled; disabling
        /// the remaining one then sees a count of 1 and is refused. Enabling has no guard.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("management/enable")]
        public ApiResponse Enable(int tenantId, bool toEnable=true)
        {
            try
            {
                if (!toEnable)
                {
                    var enabledList = ScopeInfoCache<AdTenantInfo>.GetEnumerator().Count(t => t.IsEnabled && !t.IsDeleteScheduled);
                    if(enabledList == 1) return ApiResponse.Error($"At least one domain need to be enabled!");
                }
                var isValid = AdTenantManagement.EnableStatus(tenantId, toEnable);
                var tenantInfo = ScopeInfoCache<AdTenantInfo>.Get(tenantId);
                if (isValid) return ApiResponse.Success($"{(toEnable ? "Enabled" : "Disabled")} the domain '{tenantInfo.TenantFriendlyName}' successfully.",tenantInfo.ToClient());
                return ApiResponse.Error($"Error while {(toEnable ? "enabling" : "disabling")} the domain '{tenantInfo.TenantFriendlyName}'.",tenantInfo.ToClient());
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return ApiResponse.Error($"Error while {(toEnable ? "enabling" : "disabling")} the domain.");
        }
        /// <summary>
        /// Runs AdTenantManagement.SyncStatus without any guard. Because toEnable defaults to true,
        /// a call that leaves it out turns sync on.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("management/sync")]
        public ApiResponse SyncStatus(int tenantId, bool toEnable=true)
        {
            try
            {
                var isValid = AdTenantManagement.SyncStatus(tenantId, toEnable);
                var tenantInfo = ScopeInfoCache<AdTenantInfo>.Get(tenantId);
                if (isValid) return ApiResponse.Success($"{(toEnable ? "Enabled" : "Disabled")} the sync for '{tenantInfo.TenantFriendlyName}' successfully.",tenantInfo.ToClient());
                return ApiResponse.Error($"Error while {(toEnable ? "enabling" : "disabling")} the sync for '{tenantInfo.TenantFriendlyName}'.",tenantInfo.ToClient());
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return ApiResponse.Error($"Error while {(toEnable ? "enabling" : "disabling")} the sync.");
        }

        /// <summary>
        /// Checks its guards in a fixed order before scheduling a deletion: demo mode, a single
        /// cached tenant, the target being the last usable enabled tenant, a single tenant left
        /// that is not scheduled, and super admins still present on the tenant.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("management/delete")]
        public ApiResponse Delete(int tenantId)
        {
            try
            {
                if (AppConfig.IsDemoMode)
                {
                    return ApiResponse.Error("This functionality is restricted in demo!");
                }
                // This count covers every cached tenant, including disabled and already scheduled
                // ones.
                if(ScopeInfoCache<AdTenantInfo>.GetEnumerator().Count() == 1) return ApiResponse.Error($"Please add some other domain before deleting this one.");
                var tenantInfo = ScopeInfoCache<AdTenantInfo>.Get(tenantId);
                Log.Info($"{ScopeInfoCache.HasSuperAdmin<AdTenantInfo>(tenantId)} {ScopeInfoCache.GetSuperAdmins<AdTenantInfo>(tenantId)}");
                // Example: A is enabled, B is disabled, and neither is scheduled. Deleting A finds
                // one usable enabled tenant and two tenants that are not scheduled, so the reply
                // asks to enable B first. If only A were not scheduled, the reply would ask to
                // retain or add another domain.
                if (tenantInfo.IsEnabled && ScopeInfoCache<AdTenantInfo>.GetEnumerator().Count(t => !t.IsDeleteScheduled && t.IsEnabled) == 1)
                {
                    if(ScopeInfoCache<AdTenantInfo>.GetEnumerator().Count(t => !t.IsDeleteScheduled) > 1) return ApiResponse.Error($"Please enable some other domain before deleting this one.");
                    return ApiResponse.Error($"Please retain/add some other domain before deleting this one.");
                }
                // This check is also reached when the target is disabled. If every other tenant is
                // already scheduled for deletion, deleting this one would leave none.
                if(ScopeInfoCache<AdTenantInfo>.GetEnumerator().Count(t => !t.IsDeleteScheduled) == 1) return ApiResponse.Error($"You can't delete all the tenants!");
                // Super admins tied to the tenant must be removed or disabled first, and their
                // list from GetSuperAdmins is placed in the error text.
                if(ScopeInfoCache.HasSuperAdmin<AdTenantInfo>(tenantId)) return ApiResponse.Error($"Please remove or disable the super admins({ScopeInfoCache.GetSuperAdmins<AdTenantInfo>(tenantId)}) from the domain before deleting.");
                

                var isValid = AdTenantManagement.Delete(tenantId);
                if (isValid) return ApiResponse.Success($"Deletion for the domain '{tenantInfo.TenantFriendlyName}' is scheduled successfully.",tenantInfo.ToClient());
                return ApiResponse.Error($"Error while deleting the domain '{tenantInfo.TenantFriendlyName}'.",tenantInfo.ToClient());
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return ApiResponse.Error($"Error while deleting the domain.");
        }
        
        /// <summary>
        /// Applies only the demo-mode guard, with none of Delete's tenant-count or super-admin
        /// checks. The tenant is read before the deletion, so its name is still available for the
        /// reply.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("management/deletenow")]
        public ApiResponse DeleteNow(int tenantId)
        {
            try
            {
                if (AppConfig.IsDemoMode)
                {
                    return ApiResponse.Error("This functionality is restricted in demo!");
                }
                var tenantInfo = ScopeInfoCache<AdTenantInfo>.Get(tenantId);
                var isValid = AdTenantManagement.DeleteNow(tenantId);
                if (isValid) return ApiResponse.Success($"Deleted the domain '{tenantInfo.TenantFriendlyName}' successfully.",tenantInfo.ToClient());
                return ApiResponse.Error($"Error while deleting the domain '{tenantInfo.TenantFriendlyName}'.",tenantInfo.ToClient());
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return ApiResponse.Error($"Error while deleting the domain.");
        }

        /// <summary>
        /// Checks the remaining licence capacity first and then the licensed users through
        /// CheckLicensedUserForRetain, which returns its message through the ref errorMessage. Both
        /// failures add a NextStep=Upgrade hint for the client.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("management/retain")]
        public ApiResponse Retain(int tenantId)
        {
            try
            {
                if (!AdTenantManagement.HasTenantLicenseRemaining())
                {
                    return ApiResponse.Error("Please upgrade 'Domain Pack' to manage more Domains.", new KeyValuePair<string, string>("NextStep", "Upgrade"));
                }
                var errorMessage = "";
                var tenantInfo = ScopeInfoCache<AdTenantInfo>.Get(tenantId);
                if (!AdTenantManagement.CheckLicensedUserForRetain(tenantInfo, ref errorMessage))
                {
                    Log.Info($"Domain: {tenantInfo.TenantFriendlyName} EnabledUsers: {tenantInfo.LicensedUsers} Msg: {errorMessage}");
                    return ApiResponse.Error(errorMessage, new KeyValuePair<string, string>("NextStep", "Upgrade"));
                }
                var isValid = AdTenantManagement.Retain(tenantId);
                if (isValid) return ApiResponse.Success($"Retained the domain '{tenantInfo.TenantFriendlyName}' successfully.",tenantInfo.ToClient());
                // A failed Retain on a tenant with CostingStatus 2 and CostingOnHoldReason 1 or 2
                // produces a token-purchase message instead of the generic error.
                if (tenantInfo.CostingStatus == 2 && (tenantInfo.CostingOnHoldReason == 1 || tenantInfo.CostingOnHoldReason == 2))
                {
                    return ApiResponse.Error($"Please purchase tokens to manage more Domains.",new KeyValuePair<string, string>("NextStep", "Upgrade"));
                }
                return ApiResponse.Error($"Error while retaining the domain '{tenantInfo.TenantFriendlyName}'.",tenantInfo.ToClient());
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return ApiResponse.Error($"Error while retaining the domain.");
        }

        /// <summary>
        /// Refused in demo mode. Otherwise it stores tenantId as the user's defaultDomain setting
        /// and records a Settings audit entry with the tenant's name, id and client data. There is
        /// no try/catch here, so an exception from the cache or audit calls is not caught in this
        /// method.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("management/default/{tenantId}")]
        public ApiResponse Default(int tenantId)
        {
            if (AppConfig.IsDemoMode)
            {
                return ApiResponse.Error($"This functionality is restricted in demo!");
            }
            if (UserProfileSettingsManager.Set("defaultDomain", tenantId))
            {
                var tenant = ScopeInfoCache<AdTenantInfo>.Get(tenantId);
                AccountAuditTracker.AddAccountAuditTrack(DelegationContext.GetCurrentContext().userId, ModulesEnum.Settings, SubModulesEnum.Settings_DirectoryProfile, ActionName.Default,tenant.TenantFriendlyName, tenant.TenantId, tenant.ToClient());
                return ApiResponse.Success($"{tenant.TenantFriendlyName} will be loaded by default after you login to ZalmeVan portal");
            }
            return ApiResponse.Error("Error while setting default domain!");
        }
        
        /// <summary>
        /// Returns the stored default only when the user is not impersonating and UserScopeCache
        /// allows that tenant for the user under the Tenant delegation control; in every other case
        /// it returns 0.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("management/default")]
        public int Default()
        {
            var current = DelegationContext.GetCurrentContext();
            if (!current.impersonation.isSet)
            {
                var tenantId = UserProfileSettingsManager.Get<int>("defaultDomain");
                if(UserScopeCache.CheckAllowed(current.userId, ActiveDirectoryDelegationControl.Tenant.id, tenantId)) return tenantId;
            }
            return 0;
        }
    }
}
