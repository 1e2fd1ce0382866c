/*
 * Super-admin endpoints that report who is online, which modules each delegation profile can
 * reach, and refresh one user's computed access. Online status is derived from per-user session
 * timestamps kept by AppAuthenticator, filtered by the forms authentication expiry window.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Impersonation;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.Security;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Configurations.Hooks;

namespace Zalmevan.ProductCore.Authentication.Controllers;

[Route("api/profile")]
[ApiController]
[AllowSuperAdminOnly]
public class ProfileController : ControllerBase
{
    [Route("account/onlineStatus")]
    [AcceptVerbs("GET", "POST")]
    [AllowSuperAdminOnly]
    public dynamic GetOnlineStatus()
    {
        Dictionary<long, dynamic> Result = new();
        // A session counts as active only if its timestamp falls within one expiry period of now.
        // With a 30-minute expiry, a timestamp 20 minutes old counts and one 45 minutes old does
        // not.
        double timeout = FormsAuthenticationHooks.GetExpirationTime().TotalMinutes;
        try
        {
            foreach (var user in AppAuthenticator.OnlineUsers)
            {
                var activesession = user.Value.Values.Where(x => x > DateTime.UtcNow.AddMinutes(-timeout)).Count();
                // Users with no active session are left out, and an exception returns the users
                // gathered so far.
                if (activesession != 0)
                    Result[user.Key] = new
                    {
                        count = activesession,
                        lastSeen = AppAuthenticator.ActiveUsers[user.Key]
                    };
            }
        }
        catch (Exception e)
        {
            Log.Info("Exception in OnlineStatus");
            Log.Exception(e);
        }
        var res = Result;
        return res;
    }
    [Route("account/accessInfo")]
    [AcceptVerbs("GET", "POST")]
    [AllowSuperAdminOnly]
    public dynamic GetAccessInfo()
    {
        var profileAccessingModule = new Dictionary<int, dynamic>();
        try
        {
            // Profiles with no entry in the Roles template's delegationIdtoTabs map are skipped
            // rather than listed as empty.
            foreach (var profileId in DelegationManager.MapById.Keys)
            {
                if (TemplateLoader.Get(TemplateType.Roles).delegationIdtoTabs.ContainsKey(profileId))
                    profileAccessingModule.Add(profileId, TemplateLoader.Get(TemplateType.Roles).delegationIdtoTabs[profileId]);
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
        return new Dictionary<string,dynamic> { {"displayInfo", profileAccessingModule } };
    }

    [Route("account/refreshAccessInfo")]
    [AcceptVerbs("GET", "POST")]
    [AllowSuperAdminOnly]
    public dynamic RefreshAccessInfo(long userId)
    {
        // The access count is recomputed before the technician's computed properties are populated
        // and returned.
        DelegatedItemAccessCount.ComputeUserAccess(userId);
        return AccountManager.GetTechnicianById(userId).PopulateComputedProps();
    }
}
