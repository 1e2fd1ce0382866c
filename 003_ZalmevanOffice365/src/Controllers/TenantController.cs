/*
 * Serves the GET endpoints under office365/tenant that list, search and manage tenants. Reads come
 * mostly from ScopeInfoCache<TenantInfo>; only Search queries the database, through DBService with
 * NHibernate criteria. Each management action first runs its guard checks, such as demo mode and
 * whether it would leave no enabled or remaining tenant. It then hands the work to
 * TenantManagement or CostableEntityLicenser and wraps the outcome in an ApiResponse that carries
 * tenant.ToClient(). Exceptions are logged and turned into a generic error response. The default
 * tenant is stored per user in the profile settings under the key "defaultTenant".
 */
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.Security;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Zalmevan.Configurations.Entities;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;

namespace Zalmevan.Office365.Controllers
{
    [Route("office365/tenant")]
    [ApiController]
    public class TenantController : ControllerBase
    {
        [AcceptVerbs("GET")]
        [Route("report/search")]
        public object Search(string name = "")
        {
            Dictionary<string, object> response = new Dictionary<string, object>();
            List<TenantInfo> tenants = new List<TenantInfo>();
            // The query and the ToClient conversions run inside the scope that
            // DelegationContext.User() returns. The scope is disposed before the response
            // dictionary is filled.
            using (DelegationContext.User())
            {
                var orders = new List<Order>
                {
                    Order.Desc("TenantId")
                };
                // A tenant matches when either its friendly name or its tenant name contains the
                // search text, ignoring case. For example, name "ab" becomes the pattern "%ab%",
                // which matches any name with "ab" anywhere in it.
                ICriterion trialLicenseCriterionString = Restrictions.Or(
                    Restrictions.InsensitiveLike("TenantFriendlyName", $"%{name}%"),
                    Restrictions.InsensitiveLike("TenantName", $"%{name}%")
                );
                // The Desc("TenantId") order puts the highest id first, the same order that List
                // produces for the cached path.
                var tenantList = DBService.FetchDatabaseItems<TenantInfo>(trialLicenseCriterionString, orders).ToList();
                foreach (var tenant in tenantList)
                {
                    tenants.Add(tenant.ToClient());
                }
            }
            response.Add("tenant", tenants);
            return response;
            
        }
        
        [AcceptVerbs("GET")]
        [Route("report/list")]
        public object List(string searchStr = "")
        {
            // A non-empty search string is handed to Search, so those results come from the
            // database. Without one, the tenants come from the in-memory cache and are sorted
            // below.
            if (!searchStr.IsNullOrEmpty()) return Search(searchStr);
            Dictionary<string, object> response = new Dictionary<string, object>();
            List<TenantInfo> tenants = new List<TenantInfo>();
            using (DelegationContext.User())
            {
                foreach (var tenant in ScopeInfoCache<TenantInfo>.GetEnumerator())
                {
                    tenants.Add(tenant.ToClient());
                }
            }

            // The comparison runs j against i, which sorts in descending order. Ids 3, 7, 5 come
            // out as 7, 5, 3, matching the database order used in Search.
            tenants.Sort((i, j) => j.TenantId.CompareTo(i.TenantId));
            response.Add("tenant", tenants);
            return response;
        }
      
        [AcceptVerbs("GET")]
        [Route("report/dropdown")]
        public object DropdownList()
        {
            Dictionary<object, object> dict = new Dictionary<object, object>();
            // Only super admins get entries. Every other user receives an empty dictionary, not an
            // error.
            if (AccountManager.GetLoggedInUserAccount().isSuperAdmin)
            {
                // Tenants that are disabled or already scheduled for deletion are left out of the
                // dropdown.
                List<TenantInfo> tenants = ScopeInfoCache<TenantInfo>.GetEnumerator()
                    .Where(x => x.IsEnabled && !x.IsDeleteScheduled).ToList();
                // Both names are lowercased before comparing, so the sort ignores case.
                tenants.Sort((i, j) =>
                    i.TenantFriendlyName.ToLower().CompareTo(j.TenantFriendlyName.ToLower()));
                // The dictionary maps friendly name to id. TryAdd keeps the first tenant with a
                // given friendly name and silently drops any later duplicates.
                foreach (var tenant in tenants) dict.TryAdd(tenant.TenantFriendlyName, tenant.TenantId);
            }

            return dict;
        }

        [AcceptVerbs("GET")]
        [Route("report/delegatedTenants/{userId}")]
        public object DelegatedTenants(long userId)
        {
            try
            {
                Account currentUser = DelegationContext.GetCurrentContext().user;
                // The userId from the route is honoured only for super admins. Any other caller
                // always gets their own scopes.
                userId = currentUser.isSuperAdmin ? userId : currentUser.id;

                var userScopes = UserScopeCache.GetDisplayList(userId);
                Log.Info(userScopes.ToJsonString());
                var returnScopes = new Dictionary<int, Dictionary<string, object>>();
                // GetValueRefOrAddDefault adds key 1 to the new dictionary and assigns through the
                // returned reference. Only the entry under key 1 of the user's scope list is
                // returned. Any failure here is logged in the catch, and the method returns null.
                CollectionsMarshal.GetValueRefOrAddDefault(returnScopes, 1, out _) = userScopes[1];
                return returnScopes;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        [AcceptVerbs("GET")]
        [Route("management/enableAdvanceReporting")]
        [AllowLocalhostOnly]
        public ApiResponse EnableAdvanceReporting(int tenantId)
        {
            try
            {
                bool enabled = TenantManagement.EnableAdvancedReporting(tenantId);
                // The tenant is read after the enable call and is used for the message and payload
                // in both the success and the error case.
                TenantInfo tenant = ScopeInfoCache<TenantInfo>.Get(tenantId);
                if (enabled)
                    return ApiResponse.Success(
                        $"Enabled advanced reporting for '{tenant.TenantFriendlyName}' successfully.", tenant.ToClient());
                return ApiResponse.Error(
                    $"Error while enabling advanced reporting for '{tenant.TenantFriendlyName}'.", tenant.ToClient());
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return ApiResponse.Error("Error while enabling advanced reporting.");
            }
        }

        [AcceptVerbs("GET")]
        [Route("management/enable")]
        public ApiResponse Enable(int tenantId, bool toEnable = true)
        {
            try
            {
                // Disabling is refused whenever exactly one tenant is enabled and not scheduled
                // for deletion. The count does not look at which tenant tenantId refers to.
                if (!toEnable && ScopeInfoCache<TenantInfo>.GetEnumerator().Count(t => t.IsEnabled && !t.IsDeleteScheduled) == 1) return ApiResponse.Error("At least one tenant need to be enabled!", null);
                TenantInfo tenant = ScopeInfoCache<TenantInfo>.Get(tenantId);
                // The tenant is passed by ref, so the licenser can replace it before the message
                // is built. Item1 of the returned tuple decides between success and error.
                bool enabled = toEnable ? CostableEntityLicenser.Enable(ref tenant).Item1 : CostableEntityLicenser.Disable(ref tenant).Item1;
                if (enabled)
                {
                    return ApiResponse.Success($"{(toEnable ? "Enabled" : "Disabled")} the tenant '{tenant.TenantFriendlyName}' successfully.",
                        tenant.ToClient());
                }

                return ApiResponse.Error(
                    $"Error while {(toEnable ? "enabling" : "disabling")} the tenant '{tenant.TenantFriendlyName}'.",
                    tenant.ToClient());
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return ApiResponse.Error($"Error while {(toEnable ? "enabling" : "disabling")} the tenant.");
            }
        }

        [AcceptVerbs("GET")]
        [Route("management/sync")]
        public ApiResponse SyncStatus(int tenantId, bool toEnable = true)
        {
            try
            {
                // The same call both enables and disables sync; toEnable picks the direction and
                // the verbs in the message.
                bool enabled = TenantManagement.SyncStatus(tenantId, toEnable);
                TenantInfo tenant = ScopeInfoCache<TenantInfo>.Get(tenantId);
                if (enabled)
                    return ApiResponse.Success(
                        $"{(toEnable ? "Enabled" : "Disabled")} the sync for '{tenant.TenantFriendlyName}' successfully.",
                        tenant.ToClient());
                return ApiResponse.Error(
                    $"Error while {(toEnable ? "enabling" : "disabling")} the sync for '{tenant.TenantFriendlyName}'.",
                    tenant.ToClient());
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return ApiResponse.Error($"Error while {(toEnable ? "enabling" : "disabling")} the sync.");
            }
        }

        [AcceptVerbs("GET")]
        [Route("management/delete")]
        public ApiResponse Delete(int tenantId)
        {
            try
            {
                if (AppConfig.IsDemoMode) return ApiResponse.Error("This functionality is restricted in demo!", null);
                // This count includes tenants already scheduled for deletion, so a sole remaining
                // tenant can never be deleted.
                if (ScopeInfoCache<TenantInfo>.GetEnumerator().Count() == 1)
                {
                    return ApiResponse.Error("Please add some other tenant before deleting this one.", null);
                }
                TenantInfo info = ScopeInfoCache<TenantInfo>.Get(tenantId);
                // A partner tenant cannot be deleted while any cached tenant is marked as added by
                // a partner.
                if (info.isMspTenant && ScopeInfoCache<TenantInfo>.GetEnumerator().Any(x => x.isAddedByMsp))
                {
                    return ApiResponse.Error("Cannot delete partner tenant, associated customer tenants still exist.", null);
                }
                Log.Info($"{ScopeInfoCache.HasSuperAdmin<TenantInfo>(tenantId)} {ScopeInfoCache.GetSuperAdmins<TenantInfo>(tenantId)}");
                // If the target is the only enabled, non-scheduled tenant, the message depends on
                // the other tenants. If other non-scheduled tenants exist, they must all be
                // disabled, so the user is asked to enable one. Otherwise the user is asked to
                // retain or add a tenant.
                if (info.IsEnabled && ScopeInfoCache<TenantInfo>.GetEnumerator().Count(t => !t.IsDeleteScheduled && t.IsEnabled) == 1)
                {
                    if (ScopeInfoCache<TenantInfo>.GetEnumerator().Count(t => !t.IsDeleteScheduled) > 1)
                    {
                        return ApiResponse.Error("Please enable some other tenant before deleting this one.", null);  
                    }
                    else
                    {
                        return ApiResponse.Error("Please retain/add some other tenant before deleting this one.", null);
                    }
                }
                // This applies even when the target is disabled. For example, with two tenants
                // where one is already scheduled, the other cannot be scheduled too.
                if (ScopeInfoCache<TenantInfo>.GetEnumerator().Count(t => !t.IsDeleteScheduled) == 1)
                {
                    return ApiResponse.Error("You can't delete all the tenants!", null);
                }
                if (ScopeInfoCache.HasSuperAdmin<TenantInfo>(tenantId))
                {
                    return ApiResponse.Error("Please remove or disable the super admins(" + ScopeInfoCache.GetSuperAdmins<TenantInfo>(tenantId) + ") from the tenant before deleting.",
                        null);
                }

                // The success message reports the deletion as scheduled, and the payload is the
                // info read before the call.
                bool deleted = TenantManagement.Delete(tenantId);
                if (deleted)
                {
                    return ApiResponse.Success(
                        $"Deletion for the tenant '{info.TenantFriendlyName}' is scheduled successfully.",
                        info.ToClient());
                }

                return ApiResponse.Error(
                    $"Error while deleting the tenant '{info.TenantFriendlyName}'.", info.ToClient());
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return ApiResponse.Error("Error while deleting the tenant.");
            }
        }

        [AcceptVerbs("GET")]
        [Route("management/deletenow")]
        public ApiResponse DeleteNow(int tenantId)
        {
            try
            {
                if (AppConfig.IsDemoMode) return ApiResponse.Error("This functionality is restricted in demo!", null);
                // Apart from demo mode, none of the guards in Delete apply here. The info is read
                // before deletion so that its name is still available for the message.
                TenantInfo info = ScopeInfoCache<TenantInfo>.Get(tenantId);
                bool deleted = TenantManagement.DeleteNow(tenantId);
                if (deleted)
                {
                    return ApiResponse.Success(
                        $"Deleted the tenant '{info.TenantFriendlyName}' successfully.",
                        info.ToClient());
                }

                return ApiResponse.Error(
                    $"Error while deleting the tenant '{info.TenantFriendlyName}'.", info.ToClient());
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return ApiResponse.Error("Error while deleting the tenant.");
            }
        }


        [AcceptVerbs("GET")]
        [Route("management/retain")]
        public ApiResponse Retain(int tenantId)
        {
            try
            {
                string msg = "";
                TenantInfo info = ScopeInfoCache<TenantInfo>.Get(tenantId);
                // CheckLicensedUserForRetain fills msg through ref. When the check fails, that
                // text is returned together with a NextStep "Upgrade" hint instead of tenant data.
                if (!TenantManagement.CheckLicensedUserForRetain(info, ref msg))
                {
                    Log.Info($"Tenant: {info.TenantFriendlyName} LicensedUsers: {info.LicensedUsers} Msg: {msg}");
                    return ApiResponse.Error(msg, new KeyValuePair<string, string>("NextStep", "Upgrade"));
                }
                bool retain = TenantManagement.Retain(tenantId);
                // The tenant is read again after Retain so that the costing checks below see its
                // state after the attempt.
                info = ScopeInfoCache<TenantInfo>.Get(tenantId);
                if (retain)
                    return ApiResponse.Success("Retained the tenant '" + info.TenantFriendlyName + "' successfully.",
                        info.ToClient());
                // Check insufficient token and operation on hold condition
                if (info.CostingStatus == (int) CostingStatus.OnHold && (info.CostingOnHoldReason == (int)CostingOnHoldReason.LicenseUnavailable || info.CostingOnHoldReason == (int)CostingOnHoldReason.HasNotEnoughTokensToEnable))
                    return ApiResponse.Error(
                        "Please purchase tokens to manage more tenants.", new KeyValuePair<string, string>("NextStep", "Upgrade"));
                // Any other failure falls through to a generic error that carries the current
                // tenant.
                return ApiResponse.Error(
                    $"Error while retaining the tenant '{info.TenantFriendlyName}'.", info.ToClient());
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return ApiResponse.Error("Error while retaining the tenant.");
            }
        }

        
        [AcceptVerbs("GET")]
        [Route("management/default/{tenantId}")]
        public ApiResponse Default(int tenantId)
        {
            if (AppConfig.IsDemoMode) return ApiResponse.Error("This functionality is restricted in demo!",null);
            // The tenant is looked up and the switch is audited only when the setting was stored.
            // The audit records the acting user, the tenant name and its id.
            if (UserProfileSettingsManager.Set("defaultTenant", tenantId))
            {
                TenantInfo info = ScopeInfoCache<TenantInfo>.Get(tenantId);
                AccountAuditTracker.AddAccountAuditTrack(DelegationContext.GetCurrentContext().userId,
                    ModulesEnum.Office365, SubModulesEnum.Tenant, ActionName.Switch, info.TenantFriendlyName,
                    info.TenantId, info.ToClient());
                return ApiResponse.Success(info.TenantFriendlyName + " will be loaded by default after you login to ZalmeVan portal");
            }
            return ApiResponse.Error("Error while setting default tenant!");
        }
        [AcceptVerbs("GET")]
        [Route("management/default")]
        public int Default()
        {
            // While impersonation is set, no default is returned.
            if (!DelegationContext.GetCurrentContext().impersonation.isSet)
            {
                var defaultTenant = UserProfileSettingsManager.Get<int>("defaultTenant");
                // The stored default is returned only if the user is still allowed that tenant
                // under the Tenant delegation control. Otherwise the method returns 0.
                if (UserScopeCache.CheckAllowed(DelegationContext.GetCurrentContext().userId, Office365DelegationControl.Tenant.id, defaultTenant)) return defaultTenant;
            }
            return 0;
        }

        [AcceptVerbs("GET")]
        [Route("management/modestatus")]
        public bool IsManagementModeEnabled()
        {
            // Returns the management-mode flag straight from TenantInfo.
            return TenantInfo.GetManagementModeStatus();
        }

    }

}
