/*
 * Exposes HTTP endpoints under "Microservice" for managing services. Super-admins can enable or
 * disable a service for a scope, list services with their enable status, and update product-level
 * service statuses. Any caller can read service statuses filtered to what they may see, check
 * product access and get the app settings for the current product. Enabling is refused unless
 * ServiceStatus reports the service installed.
 */
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Zalmevan.ProductCore.MicroserviceManagement.InstallationLevel;
using Zalmevan.ProductCore.Persistence;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Configurations.Entities;
using Zalmevan.Common.Extensions;
using Log = Zalmevan.Common.Utils.Log;

namespace Zalmevan.ProductCore.MicroserviceManagement
{
    [Route("Microservice")]
    public class MicroserviceController : ControllerBase
    {
        /// <summary>
        /// The toEnable flag also handles disabling, but both directions require the service to be
        /// installed at product level.
        /// </summary>
        [HttpGet("enableserviceitem")]
        [AllowSuperAdminOnly]
        public ApiResponse EnableServiceItem(int serviceItemId, int scopeType, int scopeId, bool toEnable = true)
        {
            if (ServiceStatus.IsEnabled(serviceItemId))
            {
                MicroserviceManager.EnableMicroserviceItems(scopeType, scopeId, new List<int> { serviceItemId }, toEnable);
                return ApiResponse.Success();
            }
            else return ApiResponse.Error("Failed: Need to install service:" + MicroserviceConfigCache.GetMicroserviceById(serviceItemId).DisplayName);
        }

        /// <summary>
        /// An overload with the same name on a different route; it returns only the enabled
        /// services as indented JSON.
        /// </summary>
        [HttpGet("getenabledserviceItems")]
        [AllowSuperAdminOnly]
        public string EnableServiceItem(int scopeType, int scopeId)
        {
            var durationList = MicroServiceDelegatedFeaturesLookup.GetEnabledMicroserviceItems(scopeType, scopeId);
            return durationList.ToJsonString(true);
        }
        [HttpGet("getallmicroservicesinfo")]
        [AllowSuperAdminOnly]
        public string GetAllMicroservicesInfo(int scopeType, int scopeId)
        {
            var durationList = MicroServiceDelegatedFeaturesLookup.GetAllMicroserviceItemsInfo(scopeType, scopeId);
            return durationList.ToJsonString(true);
        }


        /// <summary>
        /// Uses the impersonated account when there is one, otherwise the logged-in account.
        /// </summary>
        [HttpGet("GetServiceStatus"), HttpPost("GetServiceStatus")]
        public string GetServiceStatus()
        {
            Account user = DelegationContext.GetCurrentContext().GetImpersonatedOrLoggedInAccountObject();
            return
                ServiceStatus.CurrentStatus()
                .Where(x => AppConfig.IsDevMode || !x.isUnderDevelopment)
                .Where(x => user.isSuperAdmin || (user.allowedProducts != null && user.allowedProducts.Contains(x.ServiceId))).ToJsonString(false);
        }


        [HttpGet("getDefaultInstallationProductId"), HttpPost("getDefaultInstallationProductId")]
        public int GetDefaultInstallationProductId()
        {
            return MicroserviceConfigCache.defaultInstallationProductId;

        }

        /// <summary>
        /// Passes the posted list straight to ServiceStatus; all checks are left to that method.
        /// </summary>
        [HttpGet("UpdateServiceStatuses"), HttpPost("UpdateServiceStatuses")]
        [AllowSuperAdminOnly]
        public ApiResponse UpdateServiceStatuses([FromBody] List<MicroserviceInfo> services)
        {
            ServiceStatus.UpdateServiceStatuses(services);

            return ApiResponse.Success();
        }

        //Used to check whether the user has access to the application or not
        /*
         * Special case: To access user metrics you need user delegation. 
         * For user metrics delegations are not associated with the products. Which means they already
         * have product access for 'reportingDomain'. But applications requiring delegation, only allow users to access
         * which are associated with that application. Since all applications are not associated to a Delegation,
         * that's why a separate call is required to Check the user's access to the Application
         */
        [HttpGet("checkproductaccess"), HttpPost("checkproductaccess")]
        public bool CheckProductAccess(int userId = 0, int serviceId = 0)
        {
            // With a userId, the query runs inside a product and user context, so the result is
            // whether that user can see any records for that service.
            if (userId != 0)
            {
                // The using blocks restore the previous contexts when they end, including on
                // return.
                using (MicroserviceContext.ForProduct(serviceId))
                using (DelegationContext.User(userId))
                {
                    return DBService
                    .FetchDatabaseItems<MicroserviceInfo>(null)
                    .Any();
                }
            }

            // Without a userId, the check uses whatever context is already active.
            return DBService.FetchDatabaseItems<MicroserviceInfo>(null).Any();
        }

        [HttpGet("GetAppSettingsConfig"), HttpPost("GetAppSettingsConfig")]
        public object GetAppSettingsConfig()
        {
            try
            {
                // Uses the current product if set, otherwise the default installation product.
                int productId = MicroserviceContext
                            .GetCurrentContext()
                            .GetCurrentOrDefaultInstallationProductId();
                return AppSettingsConfig.AppsettingsConfigData[productId];
            }
            catch
            {
                Common.Utils.Log.Enabled("The current context returning empty");
                int productId = 0;
                // Falls back to the entry keyed 0; if that is also missing, the lookup throws to
                // the caller.
                return AppSettingsConfig.AppsettingsConfigData[productId];
            }
        }
    }
}
