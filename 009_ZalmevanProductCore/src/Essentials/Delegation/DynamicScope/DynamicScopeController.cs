/*
 * Returns the dynamic-scope pick lists for the effective user, which is the impersonated account
 * when impersonation is set. The lists come from UserScopeCache, and only one scope entry is
 * returned, chosen by the calling app's name.
 */
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Microsoft.AspNetCore.Mvc;

namespace Zalmevan.ProductCore.Essentials.Delegation.DynamicScope
{
    [Route("api/dynamicScope")]
    [ApiController]
    public class DynamicScopeController : ControllerBase
    {
        [HttpGet]
        [Route("list")]
        public object List(string appname)
        {
            DelegationContext context = DelegationContext.GetCurrentContext();
            // When impersonation is active, the lists are those of the impersonated account, not
            // the signed-in user.
            long userId = context.impersonation.isSet ? context.impersonation.accountId : context.userId;
            var response = UserScopeCache.GetDisplayList(userId);
            var filteredListBasedOnApp = new Dictionary<int,Dictionary<string,object>>();
            // The Active Directory product gets only the entry keyed 50. Every other app gets only
            // the entry keyed 1.
            if(appname == Zalmevan.Configurations.ProductNameConstants.ProductNameActiveDirectory)
            {
                filteredListBasedOnApp[50] = new();
                filteredListBasedOnApp[50] = response[50];
                return filteredListBasedOnApp;
            }
            filteredListBasedOnApp[1] = new();
            filteredListBasedOnApp[1] = response[1];
            return filteredListBasedOnApp;
        }
    } 
}
