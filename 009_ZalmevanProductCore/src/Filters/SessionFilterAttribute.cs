using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Filters
{
    /// <summary>
    /// Global MVC filter that gives every browser session its session cookie,
    /// "sessionId/loginTimeInTicks", which SessionFilterUtils reads. A missing or blanked cookie
    /// (sign-out blanks it) gets a new session id and the current UTC ticks.
    /// </summary>
    public class SessionFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var httpContext = context.HttpContext;
            var sessionCookie = httpContext.Request.Cookies[EnvironmentConstants.GetSessionKey()];
            if (string.IsNullOrEmpty(sessionCookie))
            {
                httpContext.Response.Cookies.Append(EnvironmentConstants.GetSessionKey(),
                    $"{Guid.NewGuid():N}/{DateTime.UtcNow.Ticks}",
                    new CookieOptions { HttpOnly = true, Secure = httpContext.Request.IsHttps, SameSite = SameSiteMode.Lax });
            }
            base.OnActionExecuting(context);
        }
    }
}
