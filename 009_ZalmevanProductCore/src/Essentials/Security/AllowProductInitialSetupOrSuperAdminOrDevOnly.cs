/*
 * An MVC action filter for the same setup gate as AllowProductInitialSetupOrSuperAdminOnly, with
 * more ways through once setup is done. The setup check comes first, then the registered-action
 * check, then the super-admin check, and dev mode last. A request passes if any of them passes.
 * Otherwise, or if any check throws, the filter writes a 403 "UnAuthorized Access Request"
 * response and sets an EmptyResult so the action is skipped.
 */
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Delegation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System;

namespace Zalmevan.ProductCore.Essentials.Security
{
    public class AllowProductInitialSetupOrSuperAdminOrDevOnly : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext actionContext)
        {
            bool isSetupDone = Plugin.Office365.IsInitialized("dirRead.info");

            // If the product is not yet initialized we allow the filtered request to pass through. Else we will allow for registered actions, superadmin role users or dev mode only
            if (!isSetupDone)
            {
                base.OnActionExecuting(actionContext);
            }
            else
            {
                try
                {
                    // A registered action passes before the delegation context is looked up at
                    // all, so such requests need no user.
                    if (ActionInfo.IsActionRegistered())
                    {
                        base.OnActionExecuting(actionContext);
                        return;
                    }
                    else
                    {
                        DelegationContext context = DelegationContext.GetCurrentContext();
                        // The context and its user are tested for null, so a missing context
                        // denies the request instead of throwing.
                        if (context != null && context.user != null && context.user.isSuperAdmin)
                        {
                            base.OnActionExecuting(actionContext);
                            return;
                        }

                        // When AppConfig.IsDevMode is set, any user gets through here, including a
                        // missing user or one who is not a super admin.
                        if (AppConfig.IsDevMode || ActionInfo.IsActionRegistered())
                        {
                            base.OnActionExecuting(actionContext);
                            return;
                        }
                    }
                    actionContext.HttpContext.Response.StatusCode = 403;
                    actionContext.HttpContext.Response.WriteAsync("UnAuthorized Access Request").ConfigureAwait(false).GetAwaiter().GetResult();
                    actionContext.Result = new EmptyResult();
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    actionContext.HttpContext.Response.StatusCode = 403;
                    actionContext.HttpContext.Response.WriteAsync("UnAuthorized Access Request").ConfigureAwait(false).GetAwaiter().GetResult();
                    actionContext.Result = new EmptyResult();
                }
            }
        }
    }
}
