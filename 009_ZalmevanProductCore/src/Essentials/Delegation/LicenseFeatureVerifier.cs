using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.License;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Zalmevan.ProductCore.Essentials.Delegation
{
    /// <summary>
    /// Verify if the access for the License is excluded by the below value
    /// </summary>
    /// <seealso cref="Microsoft.AspNetCore.Mvc.Filters.ActionFilterAttribute"/>
    public class LicenseFeatureVerifier : ActionFilterAttribute
    {

        public string featureName { get; set; }

        /// <summary>
        /// Called before the action method is invoked.
        /// </summary>
        /// <remarks>The default implementation mirrors the OnActionExecuting (synchronous) execution pattern, 
        /// checking whether the result was set to a non-null value, in which case execution will be short-circuted and 
        /// remaining execution pattern filters will not run. If the next filter in the filter pipeline is ActionFilterAttribute.OnActionExecutionAsync(ActionExecutingContext, ActionExecutionDelegate), calling 
        /// and awaiting ActionExecutionDelegate will execute the remainder of the execution pattern filter pipeline and 
        /// the action.</remarks>
        public override void OnActionExecuting(ActionExecutingContext actionContext)
        {
            // featureName serves both as the action argument key and as the feature passed to the
            // license check, so the action must take an argument with that exact name.
            if (actionContext.ActionArguments.ContainsKey(featureName))
            {
                object profileId = actionContext.ActionArguments[this.featureName];
                // The check uses only the feature name; the argument value read just above is not
                // passed to it.
                var isFeatureAllowed = LicenseManagement.CheckIsManagementFeatureAllowed(featureName);
                if (isFeatureAllowed)
                {
                    base.OnActionExecuting(actionContext);
                    return;
                }
            }
            else
            {
                // DO nothing now
            }
            actionContext.HttpContext.Response.StatusCode = StatusCodes.Status403Forbidden;
            // The message is written without being awaited, and setting Result is what stops
            // execution.
            actionContext.HttpContext.Response.WriteAsync("You do not have access use this." +
                                    "Please Update your license " + ProductConfig.companyName).ConfigureAwait(false);
            actionContext.Result = new EmptyResult();
        }

    }
}
