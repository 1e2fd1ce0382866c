using System;
using System.Reflection;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Zalmevan.ProductCore.Essentials.Delegation
{
    /// <summary>
    /// Verify if the access for the License is excluded by the below value
    /// </summary>
    /// <seealso cref="Microsoft.AspNetCore.Mvc.Filters.ActionFilterAttribute"/>
    public class CPILicenseVerifier : ActionFilterAttribute
    {
        /// <summary>
        /// Gets or sets the profile identifier use as key in the action context.
        /// </summary>
        /// <value>The profile identifier].</value>
        public string profileId { get; set; }
        /// <summary>
        /// Gets or sets the type of the class.
        /// </summary>
        /// <value>The type of the class.</value>
        public Type classType { get; set; }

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
            // With no matching argument the request is refused, the same as when the license check
            // fails.
            if (actionContext.ActionArguments.ContainsKey(profileId))
            {
                int profileId = Convert.ToInt32(actionContext.ActionArguments[this.profileId]);
                // CheckLicenseAccess is found by name and closed over classType through
                // reflection, so a missing or renamed method only fails when a request runs.
                MethodInfo method = typeof(ConfigurationProfileInfo).GetMethod("CheckLicenseAccess", BindingFlags.Public | BindingFlags.Static).MakeGenericMethod(classType);
                object result = method.Invoke(null, new object[] { profileId });
                if ((bool)result)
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
            // The response text is written without waiting for it; the empty Result is what stops
            // the action.
            actionContext.HttpContext.Response.WriteAsync("You do not have access use this." +
                                    "Please Update your license " + ProductConfig.companyName).ConfigureAwait(false);
            actionContext.Result = new EmptyResult();
        }

    }
}
