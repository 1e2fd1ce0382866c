/*
 * MVC action filter that rewrites redirect status codes after an action runs. An unauthenticated
 * 302 becomes 401, and a 302 to the login page on an OPTIONS request becomes 200.
 */
using Zalmevan.Common.Utils;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System;

namespace Zalmevan.Common.CoreHttpContext
{
	public class HttpContextFilterAttribute : ActionFilterAttribute
	{
		public override void OnActionExecuted(ActionExecutedContext context)
		{
			try
			{
				var httpResponse = context.HttpContext.Response;
				if (httpResponse is not null)
				{
					if (httpResponse.StatusCode == 302)
					{
						if (context.HttpContext.User != null && !context.HttpContext.User.Identity.IsAuthenticated)
						{
							httpResponse.StatusCode = 401;
						}
					}

					// Because this runs after the 401 rewrite, a 302 reaches here only when User
					// is null or authenticated. The Location header is lower-cased so the match
					// ignores case.
					if (httpResponse.StatusCode == 302 &&
					    context.HttpContext.Response.Headers.Location.ToString().ToLower().Contains("/login/index") &&
					    context.HttpContext.Request.Method == "OPTIONS")
					{
						httpResponse.StatusCode = 200;
					}
				}
			}
			catch (Exception)
			{
				throw;
			}
		}
	}
}
