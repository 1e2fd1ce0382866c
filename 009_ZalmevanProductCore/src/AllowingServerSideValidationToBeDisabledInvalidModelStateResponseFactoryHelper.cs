/*
 * Builds the delegate that turns an invalid model state into an HTTP response, with a per-action
 * way to switch validation off. It reads the OptionalValidationAttribute on the action's method.
 * When that attribute names a request parameter, errors are reported only if that parameter's
 * value is "true"; otherwise the delegate returns null. Reported errors become validation problem
 * details from the registered ProblemDetailsFactory, offered as problem+json or problem+xml.
 */
namespace Zalmevan.ProductCore
{
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Infrastructure;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Primitives;

    using System;
    using System.Linq;

    public static class AllowingServerSideValidationToBeDisabledInvalidModelStateResponseFactoryHelper
    {
        public static Func<ActionContext, IActionResult> InvalidModelStateResponseFactory
        => new Func<ActionContext, IActionResult>(actionContext =>
        {
            // The cast assumes a controller action; any other descriptor type throws
            // InvalidCastException.
            var actionDescriptor = ((Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor)actionContext.ActionDescriptor);

            var attribute = (OptionalValidationAttribute)actionDescriptor.MethodInfo.GetCustomAttributes(typeof(OptionalValidationAttribute), true).SingleOrDefault();

            // Stays null when the action has no attribute, so validation stays on by default.
            var shouldEnableDataValidationParameterName = attribute?.ShouldEnableDataValidationParameterName;

            var shouldEnableDataValidationParameterValue = true;

            if (shouldEnableDataValidationParameterName != null)
            {
                var httpRequest = actionContext.HttpContext.Request;

                var formValues = httpRequest.HasFormContentType ? httpRequest.Form[shouldEnableDataValidationParameterName] : StringValues.Empty;

                // Form values come first, then query values, with Union dropping duplicates; the
                // first one wins. For example, form "false" with query "true" gives "false".
                var value = formValues.Union(httpRequest.Query[shouldEnableDataValidationParameterName]).FirstOrDefault();

                // The comparison ignores case, so "TRUE" enables validation; a missing parameter
                // (null) or any other text turns it off.
                shouldEnableDataValidationParameterValue = value?.ToLower() == true.ToString().ToLower();
            }

            if (!shouldEnableDataValidationParameterValue)
                return null;

            var problemDetailsFactory = actionContext.HttpContext.RequestServices.GetRequiredService<ProblemDetailsFactory>();

            int? httpStatusCode = null;

            // The status is left null so the factory picks it; the chosen status is then read back
            // to decide which result type to build.
            var result = problemDetailsFactory.CreateValidationProblemDetails(actionContext.HttpContext, actionContext.ModelState,statusCode : httpStatusCode,title: null, type: null, detail: null, instance : null);

            httpStatusCode = result.Status;

            ObjectResult objectResult;

            if (httpStatusCode == 400)
            {
                objectResult = new BadRequestObjectResult(result);
            }
            else
            {
                objectResult = new ObjectResult(result) { StatusCode = result.Status };
            }

            objectResult.ContentTypes.Add("application/problem+json");

            objectResult.ContentTypes.Add("application/problem+xml");

            return objectResult;
        });
    }
}
