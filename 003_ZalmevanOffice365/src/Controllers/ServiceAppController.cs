/*
 * Super-admin endpoints for per-tenant service settings, plus an unrestricted lookup of email
 * configuration. Module enabling writes through `TenantInfo`. Module status is read back from the
 * `ScopeInfoCache<TenantInfo>` entry, so both work on the same `enabledModules` bit flags. The
 * permission endpoints catch and log every exception and return null when it fails, rather than
 * passing the error on.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config;
using Zalmevan.Office365.Office365Microservices.Data;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.Security;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Security.Principal;

namespace Zalmevan.Office365.Controllers
{
    [Route("office365/serviceApps")]
    [ApiController]
    public class ServiceAppController : ControllerBase
    {
        [AcceptVerbs("GET")]
        [Route("getEmailInfo")]
        public dynamic GetEmailInfo(bool isProduct = false)
        {
            // `isProduct` defaults to false when the query string leaves it out, and is passed to
            // `MailOperations` unchanged.
            return MailOperations.GetEmailConfigData(isProduct);
        }

        [AllowSuperAdminOnly]
        [AcceptVerbs("GET", "POST")]
        [Route("enableModule")]
        public bool EnableModule(int tenantId, long module)
        {
            // Any `long` is accepted and cast to `Office365ModuleType` without checking its range,
            // so a value that combines several bits is passed on as it is.
            return TenantInfo.EnableModule(tenantId, (Office365ModuleType)module);
        }

        [AllowSuperAdminOnly]
        [AcceptVerbs("GET")]
        [Route("moduleStatus")]
        public bool ModuleStatus(int tenantId, long module)
        {
            // The status comes from the cached tenant scope, not from a fresh read, so it reflects
            // whatever `enabledModules` the cache holds for this tenant.
            var status = (Office365ModuleType)Zalmevan.ProductCore.Essentials.Caching.ScopeInfoCache<TenantInfo>.Get(tenantId).enabledModules;

            // `HasFlag` returns true only when every bit of the requested value is set. For
            // example, with enabled 5 (bits 1 and 4), module 4 gives true but module 6 gives
            // false, because bit 2 is missing. Module 0 always gives true.
            return status.HasFlag((Office365ModuleType)module);
        }

        [AllowSuperAdminOnly]
        [AcceptVerbs("POST")]
        [Route("permissions/{tenantId}/{appName}")]
        public dynamic UpdatePermission(int tenantId, int appName, [FromBody] JObject postBody, bool toAdd = true)
        {
            try
            {
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return null;
        }

        [AllowSuperAdminOnly]
        [AcceptVerbs("GET")]
        [Route("permissions/{tenantId}/{appName}")]
        public string GetPermissionsForApp1(int tenantId, int appName)
        {
            try
            {
                // Serializes the result of `GetPermissionsForApp` as indented JSON using
                // `SimpleJsonConverter`. If serialization throws, the error is logged and null is
                // returned.
                return JsonConvert.SerializeObject(GetPermissionsForApp(tenantId, appName), Formatting.Indented, new ServiceApplicationType.SimpleJsonConverter());
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return null;
        }

        public dynamic GetPermissionsForApp(int tenantId, int appName)
        {
            try
            {
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return null;
        }

        [AllowSuperAdminOnly]
        [AcceptVerbs("GET")]
        [Route("test-get-serviceapps")]
        public dynamic GetServiceApps()
        {
            try
            {
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return null;
        }
    }
}
