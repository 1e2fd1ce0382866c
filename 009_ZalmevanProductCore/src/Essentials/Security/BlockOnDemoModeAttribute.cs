/*
 * An MVC action filter that rejects every request with a 403 and a fixed message while
 * AppConfig.IsDemoMode is true, and otherwise lets it through.
 */
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.Common.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Zalmevan.ProductCore.Essentials.Security
{    
    public class BlockOnDemoModeAttribute : ActionFilterAttribute
    {        
        public override void OnActionExecuting(ActionExecutingContext actionContext)
        {
            if (AppConfig.IsDemoMode)
            {
                Log.Enabled("Blocked in demo mode: " + actionContext.HttpContext.Request.GetDisplayUrl());
                actionContext.HttpContext.Response.StatusCode = 403;
                actionContext.HttpContext.Response.WriteAsync("This feature is not available in demo mode").ConfigureAwait(false).GetAwaiter().GetResult();
                // Setting Result short-circuits the pipeline, so the action does not run.
                actionContext.Result = new EmptyResult();
            }
            else
                base.OnActionExecuting(actionContext);
        }
    }
}
