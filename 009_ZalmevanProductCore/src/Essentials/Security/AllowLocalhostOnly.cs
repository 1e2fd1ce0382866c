/*
 * An MVC action filter like AllowLocalHostApp with one more rule: the direct pass also needs the
 * current DelegationContext user to be a super admin. Requests that fail this can still pass when
 * ProductSettings.IsLocalMachine accepts the HttpContext. All others get a 403 text response, and
 * Result is set so the action is skipped.
 */
using System.Threading.Tasks;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Delegation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.Security
{    
    public class AllowLocalhostOnly : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext actionContext)
        {
            var remoteAddress = actionContext.HttpContext.Connection.RemoteIpAddress?.ToString();

            // The conditions are checked left to right and stop at the first false one. The
            // delegation context is read only for a local IP address, and demo mode is checked
            // last.
            if (IpUtil.IsLocalIpAddress(remoteAddress)
                && DelegationContext.GetCurrentContext().user.isSuperAdmin
                && !AppConfig.IsDemoMode)
            {
                Log.Enabled("Allowed accessing: " + actionContext.HttpContext.Request.GetDisplayUrl());
                base.OnActionExecuting(actionContext);
            }
            else
            {
                if (ProductSettings.IsLocalMachine(actionContext.HttpContext))
                {
                    Log.Info("Allow Localhost is running");
                    base.OnActionExecuting(actionContext);
                    return;
                }

                Log.Enabled("Denied accessing: " + actionContext.HttpContext.Request.GetDisplayUrl());
                actionContext.HttpContext.Response.StatusCode = 403;
                // The response is written and waited on synchronously before Result is set.
                // Setting Result makes MVC skip the action.
                actionContext.HttpContext.Response.WriteAsync("Request Denied by Internal Filter").ConfigureAwait(false).GetAwaiter().GetResult();
                actionContext.Result = new EmptyResult();
            }
        }
    }   
}
