/*
 * Lists accounts matching an optional search string and returns them under a single "accounts"
 * key. The lookup runs inside a DelegationContext.User block for the current user id, and each
 * account's computed properties are filled in before it is returned. A null or empty list and any
 * exception all yield an empty list. The usage event is recorded on both the success and failure
 * paths.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Tracking;

namespace Zalmevan.ProductCore.Authentication.Controllers;

[Route("api/loginProfile")]
[ApiController]
public class LoginProfileController : ControllerBase
{
    [Route("accounts")]
    [AcceptVerbs("GET")]
    public dynamic getAccounts(string searchStr = "")
    {
        var result = new Dictionary<string, dynamic>();
        try
        {
            // The using block closes the delegated scope before the tracker call runs.
            using (DelegationContext.User(DelegationContext.GetCurrentContext().userId, false, true))
            {
                var profiles = AccountManager.ListAccounts(searchStr);
                if (profiles != null)
                {
                    var accounts = (List<Account>)profiles;
                    if (accounts.Count > 0)
                    {
                        foreach (Account acc in accounts)
                        {
                            acc.PopulateComputedProps();
                        }
                        result.Add("accounts", accounts);
                    }
                    else
                    {
                        result.Add("accounts", new List<Account>());
                    }
                }
                else
                {
                    result.Add("accounts", new List<Account>());
                }
            }
            Tracker.UpdateUserEvent("AdminMgmt", "List");
            return result;
        }
        catch (Exception exception)
        {
            Log.Exception(exception);
            result.Add("accounts", new List<Account>());
        }

        Tracker.UpdateUserEvent("AdminMgmt", "List");
        return result;
    }
}
