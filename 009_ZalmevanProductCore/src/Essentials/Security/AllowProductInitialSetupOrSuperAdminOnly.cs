/*
 * An MVC action filter that lets everything through until Plugin.Office365 reports the
 * "dirRead.info" key as initialized. After that, only a current DelegationContext user with
 * isSuperAdmin passes. Every other request, including one whose check throws, gets a 403
 * "UnAuthorized Access Request" response, and Result is set to an EmptyResult so the action does
 * not run.
 */
using System;
using System.Threading.Tasks;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Delegation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.Security
{
    public class AllowProductInitialSetupOrSuperAdminOnly : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext actionContext)
        {
            bool isSetupDone = Plugin.Office365.IsInitialized("dirRead.info");

            // If the product is not yet initialized we allow the filtered request to pass through. Else we will allow for superadmin role users only
            if (!isSetupDone)
            {
                base.OnActionExecuting(actionContext);
            }
            else
            {
                try
                {
                    DelegationContext context = DelegationContext.GetCurrentContext();
                    // Each link is tested for null, so a request with no delegation context or no
                    // user is denied rather than failing here.
                    if (context != null && context.user != null && context.user.isSuperAdmin)
                    {
                        base.OnActionExecuting(actionContext);
                        return;
                    }
                    actionContext.HttpContext.Response.StatusCode = 403;
                    actionContext.HttpContext.Response.WriteAsync("UnAuthorized Access Request").ConfigureAwait(false).GetAwaiter().GetResult();
                    actionContext.Result = new EmptyResult();
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    actionContext.HttpContext.Response.StatusCode = 403;
                    actionContext.HttpContext.Response.WriteAsync("UnAuthorized Access Request").ConfigureAwait(false).GetAwaiter().GetResult();
                    actionContext.Result = new EmptyResult();
                }
            }
        }
    }
}
