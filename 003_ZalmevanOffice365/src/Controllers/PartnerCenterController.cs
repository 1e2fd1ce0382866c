/*
 * Exposes HTTP actions under office365/partner for a partner (MSP) tenant and its customer
 * tenants. Authorize makes one cached tenant the MSP tenant, sets up the delegated service
 * application when needed, queues a customer sync job and returns an authorization endpoint. The
 * customer actions either read stored PartnerCenterCustomer rows for the current MSP tenant or
 * start background tasks that refresh or add customers, returning null at once.
 * MigrateTenantRequest moves a tenant between being added by the MSP and by its own admin by
 * swapping its stored auth objects, and on failure tries to put back the auth object it loaded
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zalmevan.Configurations.Entities;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management;
using Zalmevan.Office365.Operations;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Auth.DelegatedServiceApp;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.PartnerCenter;
using Zalmevan.Office365.PartnerCenter.PersistentObjects;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Persistence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using NHibernate.Criterion;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Zalmevan.Office365.Util;
using Zalmevan.Configurations;
using System.Data;
using NHibernate;
using NHibernate.SqlCommand;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Office365.Controllers
{
    [Route("office365/partner")]
    [AllowSuperAdminOnly]
    [ApiController]
    public class PartnerCenterController : ControllerBase
    {
        [AcceptVerbs("GET")]
        [AllowSuperAdminOnly]
        [Route("msp/authorize")]
        public object Authorize(
                        int tenantId, string returnUrl)
        {
            try
            {
                var tenantList = ScopeInfoCache<TenantInfo>.GetEnumerator();

                object responseObj = null;

                // Afterwards only the tenant whose id equals tenantId has isMspTenant true.
                // Example: tenants 5 (MSP) and 9, tenantId 9: tenant 5 is set false and updated;
                // for tenant 9 the else-if condition assigns true and updates it. Non-MSP tenants
                // that do not match are assigned false without an update.
                foreach (var tenantInfo in tenantList)
                {
                    if (tenantInfo.isMspTenant)
                    {
                        tenantInfo.isMspTenant = tenantInfo.TenantId == tenantId;
                        ScopeInfoCache<TenantInfo>.Update(tenantInfo);
                    }
                    else if (tenantInfo.isMspTenant = tenantInfo.TenantId == tenantId)
                        ScopeInfoCache<TenantInfo>.Update(tenantInfo);
                }

                var success = true;

                // Setup runs when the MSP's delegated service app is not cached, or when its
                // sign-in audience is anything other than "AzureADMultipleOrgs".
                var serviceInfo = ServiceApplicationInfoCache.Get(TenantInfo.mspTenantId, ServiceApplicationName.ZalmeVanDelegatedService);

                if (serviceInfo == null || serviceInfo.SignInAudience != "AzureADMultipleOrgs")
                    success &= new ServiceAppManagement(tenantId, ServiceApplicationType.ZalmeVanDelegatedService).Setup();

                // Queues a fresh customer sync job for the new MSP tenant before the caller is
                // sent off to authorize.
                TaskInfo.Get<PartnerCenterCustomerSyncJob>(tenantId)
                    .PrepareNew(0, taskName: SyncSourceConfig.GetTaskName<PartnerCenterCustomerSyncJob>(true))
                    .Queue(0);

                // On success the caller gets this endpoint object; on any earlier exception it
                // gets returnUrl back instead, while the MSP flag changes already saved remain.
                responseObj = new AuthorizeController().GetDelegatedServiceAppAuthorizationEndpoint(tenantId, 6, null, returnUrl);
                return responseObj;

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return returnUrl;
        }

        [AcceptVerbs("GET")]
        [AllowSuperAdminOnly]
        [Route("MSPConfigured")]
        public object IsMSPConfigured()
        {
            try
            {
                if (TenantInfo.mspTenantInfo != null)
                {
                    // True only when an MSP tenant is set and an auth object exists for the
                    // PartnerCenter module at tenant scope; no MSP tenant or an exception yields
                    // false.
                    return ServiceApplicationInfoCache.GetAuthInfo(TenantInfo.mspTenantId, Module.PartnerCenter, AuthScope.Tenant) != null;
                }

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }

        [AcceptVerbs("GET")]
        [AllowSuperAdminOnly]
        [Route("GetPartnerInfo")]
        public object GetPartnerInfo()
        {
            // This lookup sits outside any try, so an exception here escapes the action, while
            // failures inside the ExceptionUtil.Try block below leave the values at false and 0
            // unless their assignments were reached.
            bool partnerConfigured = false;
            if (TenantInfo.mspTenantInfo != null)
            {
                partnerConfigured = ServiceApplicationInfoCache.GetAuthInfo(TenantInfo.mspTenantId, Module.PartnerCenter, AuthScope.Tenant) != null;
            }

            bool authenticationRequired = false;
            int partnerTenantId = 0;

            ExceptionUtil.Try(() =>
            {
                if (TenantInfo.mspTenantInfo != null)
                {
                    partnerTenantId = TenantInfo.mspTenantInfo.TenantId;

                    authenticationRequired =
                        DelegatedServiceAppFunctionalityMapper.GetFunctionalityMapper((long)TenantInfo.mspTenantId, Module.PartnerCenter, AuthScope.Tenant)
                        .AuthenticationRequired;
                }
            });

            // These keys form the JSON returned to the caller, so renaming one changes the
            // response shape.
            return new Dictionary<string, object> { { "isParterConfigured", partnerConfigured }, { "reauthRequired", authenticationRequired }, { "partnerTenantId", partnerTenantId } };
        }

        [AllowSuperAdminOnly]
        [AcceptVerbs("GET")]
        [Route("partnerapp/{tenantId}")]
        public object GetPartnerApp(int tenantId)
        {
            try
            {
                // Returns whatever the cache holds for the given tenant, which may be null;
                // exceptions are logged and also yield null.
                return ServiceApplicationInfoCache.Get(tenantId, ServiceApplicationName.ZalmeVanDelegatedService);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        [AllowSuperAdminOnly]
        [AcceptVerbs("GET")]
        [Route("customer")]
        public object ListCustomers(int tenantId, bool isDapCustomers = true, bool IsGDAPCustomers = true)
        {
            try
            {
                // Rows are selected by the current MSP tenant id, not by the tenantId or flag
                // arguments.
                return (DBService.FetchDatabaseItems<PartnerCenterCustomer>(Restrictions.Eq(nameof(PartnerCenterCustomer.partnerTenantId), TenantInfo.mspTenantId)));
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        /// <summary>
        /// Static, so one value is shared by all requests; each GET to settest flips it.
        /// </summary>
        public static bool test = false;
        [AllowSuperAdminOnly]
        [AcceptVerbs("GET")]
        [Route("settest")]
        public void settest()
        {
            test = !test;
        }

        [AllowSuperAdminOnly]
        [AcceptVerbs("GET")]
        [Route("refreshCustomerList")]
        public async Task<object> RefreshCustomerList(int tenantId, bool isDapCustomers = true, bool IsGDAPCustomers = true)
        {
            try
            {
                // The work runs on a thread pool task that is started but not awaited; the action
                // returns null at once, and exceptions inside the task are not caught by this try.
                new Task(() =>
                {
                    PartnerCenterServiceProvider partnerCenterService = PartnerCenterServiceProvider.GetServiceProvider();
                    partnerCenterService.CollectCustomers(isDapCustomers, IsGDAPCustomers);
                }
                ).Start();
                return null;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }


        [AllowSuperAdminOnly]
        [AcceptVerbs("POST")]
        [Route("addcustomertenants/{tenantId}/")]
        public async Task<object> CreateApp(int tenantId, [FromBody] List<string> postBody)
        {
            try
            {
                // postBody carries the customer id strings to add; like the refresh action, the
                // work runs in an unawaited background task and null is returned immediately.
                new Task(() =>
                {
                    PartnerCenterServiceProvider partnerCenterService = PartnerCenterServiceProvider.GetServiceProvider();
                    partnerCenterService.AddNewCustomerTenants(postBody);
                }
                ).Start();
                return null;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }


        [AllowSuperAdminOnly]
        [AcceptVerbs("GET")]
        [Route("addallcustomertenants/{tenantId}/")]
        public async Task<object> AddAllCustomers(int tenantId)
        {
            try
            {
                new Task(() =>
                {
                    PartnerCenterServiceProvider partnerCenterService = PartnerCenterServiceProvider.GetServiceProvider();
                    // Loads every stored customer of the MSP tenant inside the task and passes all
                    // their customerIdString values, so the request returns before the query runs.
                    List<PartnerCenterCustomer> partnerCenterCustomers = DBService.FetchDatabaseItems<PartnerCenterCustomer>(Restrictions.Eq(nameof(PartnerCenterCustomer.partnerTenantId), TenantInfo.mspTenantId)).ToList();
                    partnerCenterService.AddNewCustomerTenants(partnerCenterCustomers.Select(x => x.customerIdString).ToList());
                }
                ).Start();
                return null;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }

        [AcceptVerbs("GET", "POST")]
        [Route("migrateTenant/{tenantId}")]
        public ApiResponse MigrateTenantRequest(int tenantId, bool upgradeToCustomer = false, bool downgradeFromCustomer = false)
        {
            IDelegatedApplicationAuthInfoBasic authInfo = null;
            var tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId, false);
            if (tenantInfo == null) return ApiResponse.Error("Tenant not found");

            // With both flags true the request always fails here or on the next check, since one
            // of the two matches whatever isAddedByMsp is.
            if (tenantInfo.isAddedByMsp && upgradeToCustomer) return ApiResponse.Error("Tenant already added as customer context");
            if (!tenantInfo.isAddedByMsp && downgradeFromCustomer) return ApiResponse.Error("Tenant already added by global admin context");

            try
            {
                // Read before either branch but used only when upgrading, to take the MSP's
                // delegated service app.
                int partnerTenantId = TenantInfo.mspTenantId;

                if (downgradeFromCustomer)
                {
                    // Kept in authInfo so the catch can put it back if a later step throws; the
                    // cast fails into the catch if the stored object is another type.
                    authInfo = ServiceApplicationInfoCache.GetAuthInfo(tenantId, Module.FullAccess, AuthScope.Tenant);
                    ServiceAppAuthInfoCache.RemoveOldAuthObject((ServiceAppAuthInfo)authInfo);
                    Log.Info($"T:{tenantId} ServiceAppAuthInfo Deleted");

                    ServiceApplicationInfoCache.ClearCache(tenantId, ServiceApplicationName.ZalmeVanDelegatedService);

                    tenantInfo.isAddedByMsp = false;
                    ScopeInfoCache<TenantInfo>.Update(tenantInfo);
                    // With neither flag set, no branch runs and the action falls through to the
                    // generic error.
                    return ApiResponse.Success();
                }

                if (upgradeToCustomer)
                {
                    // The tenant's DirectoryWrite app auth is held in authInfo so it can be
                    // restored if the consent or the new auth object fails.
                    authInfo = AzureAppAuthInfoCache.GetByTenant(tenantId, AzureAppInfo.DirectoryWrite.name);
                    // Any existing full-access service app auth is removed first so the lookup
                    // after Put finds the newly created object.
                    if (ServiceApplicationInfoCache.GetAuthInfo(tenantId, Module.FullAccess, AuthScope.Tenant) != null)
                    {
                        Log.Error($"T:{tenantId} ServiceAppAuthInfo already exists.");
                        Log.Info($"T:{tenantId} Deleting ServiceAppAuthInfo");
                        ServiceAppAuthInfoCache.RemoveOldAuthObject((ServiceAppAuthInfo)ServiceApplicationInfoCache.GetAuthInfo(tenantId, Module.FullAccess, AuthScope.Tenant));
                    }
                    AzureAppAuthInfoCache.RemoveOldAuthInfo((AzureAppAuthInfo)authInfo);
                    Log.Info($"T:{tenantId} AzureAppAuthInfo Deleted");

                    var partnerCenterService = PartnerCenterServiceProvider.GetServiceProvider();

                    // Consent is requested from Partner Center using the customer's tenant GUID;
                    // the returned token seeds the new auth object.
                    var (oAuthToken, p) = partnerCenterService.ConsentDirWritePermission(tenantInfo.TenantGuid.ToString());

                    var serviceInfo = ServiceApplicationInfoCache.Get(partnerTenantId, ServiceApplicationName.ZalmeVanDelegatedService);

                    // The new auth object combines the customer token with the MSP's delegated
                    // service app info and the Graph scope for this tenant.
                    var azureAppAuthInfo = new ServiceAppAuthInfo(oAuthToken, serviceInfo, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId));

                    azureAppAuthInfo.Put();

                    // Reads back through the cache to confirm Put took effect; if it did not, the
                    // throw sends control to the restore logic in the catch.
                    if (ServiceApplicationInfoCache.GetAuthInfo(tenantId, Module.FullAccess, AuthScope.Tenant) == null)
                    {
                        Log.Error($"T:{tenantId} unexpected error.");
                        throw new Exception($"ServiceAppAuthInfo not found");
                    }

                    tenantInfo.isAddedByMsp = true;
                    ScopeInfoCache<TenantInfo>.Update(tenantInfo);
                    return ApiResponse.Success();
                }

            }
            catch (Exception e)
            {
                Log.Exception(e);
                Log.Error($"T:{tenantId} (upgradetoCustomer = {upgradeToCustomer}, downgradeFromCustomer = {downgradeFromCustomer})");
                Log.Error($"T:{tenantId} Error migrating tenant. Reverting back to previous state");
                // Only the object held in authInfo is put back, and its own failure is swallowed
                // so the error response is still returned.
                if (authInfo != null) ExceptionUtil.Try(() => authInfo.Put());
            }

            // Reached after any caught exception or when neither flag was set; the response
            // carries no message.
            return ApiResponse.Error();
        }
    }
}
