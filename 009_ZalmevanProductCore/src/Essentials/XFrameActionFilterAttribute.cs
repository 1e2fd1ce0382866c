/*
 * MVC action filter that adds X-Frame-Options: SAMEORIGIN after an action runs, unless the header
 * already exists or the response has started and headers are fixed.
 */
using Microsoft.AspNetCore.Mvc.Filters;

namespace Zalmevan.ProductCore.Essentials
{
    public class XFrameActionFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuted(ActionExecutedContext filterContext)
        {
            if (!filterContext.HttpContext.Response.Headers.ContainsKey("X-Frame-Options")
                && !filterContext.HttpContext.Response.HasStarted)
                filterContext.HttpContext.Response.Headers.Add(key: "X-Frame-Options", value: "SAMEORIGIN");
            base.OnActionExecuted(filterContext);
        }
    }
}
