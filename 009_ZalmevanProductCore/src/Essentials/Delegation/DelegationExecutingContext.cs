/*
 * Runs as an MVC action filter before each controller action. It first resets the database query
 * id context. For an authenticated request it then checks the delegation context: when there is no
 * user, or the account status is false, the session is destroyed only if the action is not
 * registered or the product is in initial setup; otherwise the user's last-seen time is updated.
 * Unauthenticated requests print session expiry details only when the dev setting is true.
 */
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using Zalmevan.ProductCore.AppEnvironment;

namespace Zalmevan.ProductCore.Essentials.Delegation
{
    public class DelegationExecutingContext : ActionFilterAttribute
    {
       
        public override void OnActionExecuting(ActionExecutingContext actionContext)
        {

            // Done before the authentication check, so it applies to every request.
            DatabaseQueryIdContext.IntialContextSet(Guid.Empty);
            if (AppAuthenticator.IsAuthenticated())
            {
                var delegationContext = DelegationContext.GetCurrentContext();
                if (delegationContext.user == null || !delegationContext.user.accountStatus)
                {
                
                    
                    var loggedInUserId = AppAuthenticator.GetLoggedInUserId();
                    if (!ActionInfo.IsActionRegistered()||ProductBase.IsInitialSetup()  )
                    {
                        Log.Info($"Destroying Session for User: {loggedInUserId} {delegationContext.user?.loginName}");
                        AppAuthenticator.DestroySession(true);
                    }


                }
                else
                {
                    AppAuthenticator.UpdateLastSeen(delegationContext.userId);
                }

                
               

            }
            else
            {
                if (AppConfig.ReadConfig<bool>("dev"))
                    AppAuthenticator.PrintSessionExpiryDetails();
            }



            base.OnActionExecuting(actionContext);

        }

    }
}
