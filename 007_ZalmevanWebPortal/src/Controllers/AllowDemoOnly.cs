/*
 * Action filter attribute that lets the decorated action run only in demo mode and otherwise
 * answers with a ForbidResult.
 */
using Zalmevan.ProductCore.AppEnvironment;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Zalmevan.WebPortal.Controllers
{
    public class AllowDemoOnly : System.Attribute, IActionFilter
    {
        public void OnActionExecuting(ActionExecutingContext context)
        {
            if (!AppConfig.IsDemoMode)
            {
                // Setting Result short-circuits the pipeline, so the action itself never runs.
                context.Result = new ForbidResult();
            }
        }
        public void OnActionExecuted(ActionExecutedContext context)
        {
        }
    }
}
