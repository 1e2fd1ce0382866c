/*
 * Gates controller actions on the AdvancedColumnMergeTest setting, letting them run when it is on
 * and otherwise answering 403 with a fixed message.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Zalmevan.ProductCore.AppEnvironment;
using System.Threading.Tasks;

namespace Zalmevan.ProductCore.AutomatedDataCollection.Controllers
{
    /// <summary>
    /// Filter class to check the settings and configuration before test execution
    /// </summary>
    public class AllowAdvancedColumnMergeTests: ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext actionContext)
        {
            if (AppConfig.AdvancedColumnMergeTest)
            {
                base.OnActionExecuting(actionContext);
            }
            else
            {
                actionContext.HttpContext.Response.StatusCode = 403;
                // The write is blocked on because this override is synchronous and cannot await.
                actionContext.HttpContext.Response.WriteAsync("Request Denied by Internal Filter").ConfigureAwait(false).GetAwaiter().GetResult();
                // Setting Result short-circuits the pipeline, so the action itself never runs.
                actionContext.Result = new EmptyResult();
            }
            
        }
    }
}
