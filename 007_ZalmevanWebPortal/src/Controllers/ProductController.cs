/*
 * Exposes product settings over HTTP under api/settings/product so a super admin can switch the
 * beta flag and debug mode, and set and read the application endpoint. Each write handler checks
 * the caller from the current delegation context, refuses writes in demo mode, stores the value
 * through AppConfig.UpdateConfig and records a tracker event. Exceptions are logged and answered
 * with false or null instead of being rethrown.
 */
using System;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Essentials.Tracking;
using Microsoft.AspNetCore.Mvc;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;

namespace Zalmevan.WebPortal.Controllers
{
    [Route("api/settings/product")]
    [ApiController]
    public class ProductController: ControllerBase
    {
        /// <summary>
        /// Returns null for a non-super-admin, false in demo mode or on an exception, and true once
        /// the flag is stored, tracked and audited.
        /// </summary>
        [Route("ConfigureBeta"), AcceptVerbs("GET","POST")]
        public object ConfigureBeta(bool status)
        {
            try
            {
                var delegation = DelegationContext.GetCurrentContext().user;
                if(!delegation.isSuperAdmin)
                    return null;
                if (AppConfig.IsDemoMode)
                {
                    Log.Info("Unable set BetaFlag in Demo Mode.");
                    return false;
                }
                AppConfig.UpdateConfig("beta", status);
                // The event carries the new state as text and as a number, so a status of true
                // sends "Enabled" with 1.
                Tracker.UpdateUserEvent("ProductSettings.Beta", (status) ? "Enabled" : "Disabled", (status) ? 1 : 0);
                // Of these handlers, only the beta toggle writes an account audit entry, choosing
                // Enable or Disable from status.
                AccountAuditTracker.AddAccountAuditTrack(DelegationContext.GetCurrentContext().userId,
                    ModulesEnum.Settings, SubModulesEnum.Product, (status) ? ActionName.Enable : ActionName.Disable, null);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Adds AllowLocalhostOnly on top of the super admin check. Its results match
        /// ConfigureBeta, but it writes no audit entry.
        /// </summary>
        [Route("ConfigureDebugMode"), AcceptVerbs("GET","POST"), AllowLocalhostOnly]
        public object ConfigureDebugMode(bool status)
        {
            try
            {
                var delegation = DelegationContext.GetCurrentContext().user;
                if(!delegation.isSuperAdmin) return null;
                if (AppConfig.IsDemoMode)
                {
                    Log.Info("Unable set DebugMode in Demo Mode.");
                    return false;
                }
                AppConfig.UpdateConfig("debug", status);
                Tracker.UpdateUserEvent("ProductSettings.DebugMode", (status) ? "Enabled" : "Disabled",
                    (status) ? 1 : 0);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        [Route("ConfigureAppEndPoint"), AcceptVerbs("GET","POST")]
        public object ConfigureAppEndPoint(string value)
        {
            try
            {
                // Demo mode is checked before the caller here, so any caller gets false in demo
                // mode, and a non-super-admin gets false rather than null.
                if (AppConfig.IsDemoMode)
                {
                    Log.Info("Unable set AppEndPoint in Demo Mode.");
                    return false;
                }
                var delegation = DelegationContext.GetCurrentContext().user;
                if(!delegation.isSuperAdmin) return false;
                AppConfig.UpdateConfig("appEndpoint", value);
                // The numeric value is 0 when the endpoint is set to null or empty, and 1
                // otherwise.
                Tracker.UpdateUserEvent("ProductSettings.AppEndpoint", value, (value.IsNullOrEmpty()) ? 0 : 1);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        [Route("GetAppEndPoint"), AcceptVerbs("GET","POST")]
        public string GetAppEndPoint()
        {
            try
            {
                var delegation = DelegationContext.GetCurrentContext().user;
                if(!delegation.isSuperAdmin) return null;
                // Non-super-admins and failures both yield null, so the result alone does not tell
                // them apart.
                return ProductInfo.GetApplicationEndpoint();
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }
    }
}
