/*
 * An MVC action filter that, before each action it decorates runs, calls
 * MicroserviceContext.SetClientMicroserviceContext and then the base filter logic.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Zalmevan.ProductCore.Essentials.CallContext;

public class CallContextInitializer : ActionFilterAttribute
{
    public override void OnActionExecuting(ActionExecutingContext actionContext)
    {
        MicroserviceContext.SetClientMicroserviceContext();
        base.OnActionExecuting(actionContext);
    }
}
