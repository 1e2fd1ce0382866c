/*
 * An MVC action filter that lets a request through only if the current DelegationContext user has
 * isSuperAdmin set. Each decision is logged with the request URL, and a denied request gets a 403
 * text body with the action skipped.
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
    public class AllowSuperAdminOnly : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext actionContext)
        {
            // The context and user are read without null checks here, so this expects the
            // delegation context to be set before the filter runs.
            if (DelegationContext.GetCurrentContext().user.isSuperAdmin)
            {
                Log.Enabled("Allowed accessing: " + actionContext.HttpContext.Request.GetDisplayUrl());
                base.OnActionExecuting(actionContext);
            }
            else
            {
                Log.Enabled("Denied accessing: " + actionContext.HttpContext.Request.GetDisplayUrl());
                actionContext.HttpContext.Response.StatusCode = 403;
                actionContext.HttpContext.Response.WriteAsync("Request Denied by Internal Filter").ConfigureAwait(false).GetAwaiter().GetResult();
                // Setting Result after the synchronous write stops MVC from running the action.
                actionContext.Result = new EmptyResult();
            }                                               
        }
    }   
}
