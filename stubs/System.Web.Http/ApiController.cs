// Stand-in for System.Web.Http.ApiController (ASP.NET Web API 2), on ASP.NET Core's ControllerBase.
// Like Web API, simple parameters bind from the route and query and a complex one from the body
// ([ApiController] inference), and an action that returns an HttpResponseMessage sends that
// message as the response.
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Net.Http;
using Zalmevan.ProductCore.Essentials.Results;

namespace System.Web.Http
{
    [Microsoft.AspNetCore.Mvc.ApiController]
    public abstract class ApiController : ControllerBase, IActionFilter
    {
        [NonAction]
        public virtual void OnActionExecuting(ActionExecutingContext context)
        {
        }

        [NonAction]
        public virtual void OnActionExecuted(ActionExecutedContext context)
        {
            if (context.Result is ObjectResult { Value: HttpResponseMessage message })
                context.Result = new HttpResponseMessageResult(message);
        }
    }
}
