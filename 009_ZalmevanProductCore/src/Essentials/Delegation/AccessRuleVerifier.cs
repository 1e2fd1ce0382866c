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
    /// Verify if the access for the flag is excluded by the below value
    /// </summary>
    /// <seealso cref="Microsoft.AspNetCore.Mvc.Filters.ActionFilterAttribute"/>
    public class AccessRuleVerifier : ActionFilterAttribute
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
        /// Gets or sets the flag value which has to be Excluded.
        /// </summary>
        /// <value>The flag value.</value>
        public long flagValue { get; set; }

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
            // The profileId property names the action argument to read; if the argument is
            // missing, the request is refused.
            if (actionContext.ActionArguments.ContainsKey(profileId))
            {
                int profileId = Convert.ToInt32(actionContext.ActionArguments[this.profileId]);
                // CheckAccessRule is generic, so it is found by name through reflection and closed
                // over classType at run time; renaming it breaks this lookup only when a request
                // runs.
                MethodInfo method = typeof(ConfigurationProfileInfo).GetMethod("CheckAccessRule", BindingFlags.Public | BindingFlags.Static).MakeGenericMethod(classType);
                object result = method.Invoke(null, new object[] { profileId, flagValue });
                // Only a true result lets the pipeline continue; false or a missing argument falls
                // through to the 403 response below.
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
            // The write is not awaited; setting Result then stops the action from running.
            actionContext.HttpContext.Response.WriteAsync("You do not have access use this." +
                                    "Please check with the owner. " + ProductConfig.companyName).ConfigureAwait(false);
            // A non-null Result short-circuits the remaining filters and the action.
            actionContext.Result = new EmptyResult();
        }

        /// <summary>
        /// Verifies the access rule.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sourceObject">The source object.</param>
        /// <param name="flagValue">The flag value.</param>
        /// <returns>System.Boolean.</returns>

        public static bool VerifyAccessRule<T>(object sourceObject, long flagValue) where T : ConfigurationProfileInfo
        {
            var tenantAccessRuleBase = (ConfigurationProfileInfo)sourceObject;
            // sourceObject must be a ConfigurationProfileInfo, otherwise the cast throws.
            return ConfigurationProfileInfo.CheckAccessRule<T>(tenantAccessRuleBase.profileId, flagValue);
        }

    }
}
