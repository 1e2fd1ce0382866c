/*
 * An MVC action filter that calls DatabaseQueryIdContext.CancellableQueryWrapper before the action
 * runs. After the action, it removes the current context's entry from CancelQueryDictionary, so
 * the two calls bracket each filtered action.
 */
using Zalmevan.Configurations.Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Diagnostics.CodeAnalysis;

namespace Zalmevan.ProductCore.Essentials.Security
{
    public class CancelableQuery : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext actionContext)
        {
            DatabaseQueryIdContext.CancellableQueryWrapper();
            base.OnActionExecuting(actionContext);
        }
        /// <summary>
        /// Does the same pre-action setup outside the filter pipeline and always reports
        /// SUCCESS_CODE. It does not do the removal that OnActionExecuted performs.
        /// </summary>
        public static ApiResponse internalCancelableQuery([NotNull] HttpContext httpContent)
        {
            DatabaseQueryIdContext.CancellableQueryWrapper();
            return new ApiResponse() { statusCode = ApiResponse.SUCCESS_CODE };
        }
        public override void OnActionExecuted(ActionExecutedContext context)
        {
            CancelQueryDictionary.RemoveDataBaseQueryIdFromDictionaryFromCurrentContext();
            base.OnActionExecuted(context);
        }
    }
}
