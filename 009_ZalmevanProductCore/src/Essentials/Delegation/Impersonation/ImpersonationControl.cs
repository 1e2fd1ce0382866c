/*
 * Covers both sides of impersonation. ImpersonationControl reads the impersonation config from a
 * request header, falling back to AppAuthenticator, and parses it against the signed-in account.
 * ImpersonationController is restricted to super admins and only records audit entries for
 * impersonation sign-in and sign-out of an account or a role.
 */
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence;
using Zalmevan.ProductCore.Essentials.Tracking;
using System;
using System.Diagnostics.CodeAnalysis;
using Zalmevan.Common.CoreHttpContext;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;

namespace Zalmevan.ProductCore.Essentials.Delegation.Impersonation
{
    class ImpersonationControl
    {
        private static string HeaderName = "ZalmeVan-Core-Impersonation";

        /// <summary>
        /// An empty header falls back to the config held by AppAuthenticator. Either string is then
        /// parsed against the signed-in account.
        /// </summary>
        public static ImpersonationConfig GetScopeData(Account loggedInUser)
        {
            string impersonationData =
                ExceptionUtil.JustTry(() => HttpContextAccessorProxy.GetCurrentContext().Request.Headers[HeaderName].ToString());
            if (impersonationData == null || impersonationData == string.Empty)
            {
                impersonationData = AppAuthenticator.GetImpersonationConfig();
            }

            return ImpersonationConfig.Parse(impersonationData, loggedInUser);
        }
    }


    [Route("api/impersonation")]
    [ApiController]
    [Security.AllowSuperAdminOnly]
    public class ImpersonationController : ControllerBase
    {
        [HttpGet]
        [Route("perform/{targetItem}")]
        public object Perform(string targetItem, string action, int id)
        {
            long userId = DelegationContext.GetCurrentContext().userId;
            Zalmevan.Configurations.Enums.ActionName actionName;
            if (action.Equals("signin"))
            {
                actionName = Zalmevan.Configurations.Enums.ActionName.IMPERSONATION_SIGNIN;
            }
            else if (action.Equals("signout"))
            {
                actionName = Zalmevan.Configurations.Enums.ActionName.IMPERSONATION_SIGNOUT;
            }
            else
            {
                Log.Info("Incorrect action. "+action);
                return false;
            }

            if (targetItem.Equals("account"))
            {
                // The audit entry records the technician's login name and id, attributed to the
                // signed-in user.
                Account account = AccountManager.GetTechnicianById(id);
                AccountAuditTracker.AddAccountAuditTrack(userId, Zalmevan.Configurations.Enums.ModulesEnum.Common,
                    Zalmevan.Configurations.Enums.SubModulesEnum.COMMON_IMPERSONATION_ACCOUNT, actionName,
                    account.loginName, account.id);
                return true;
            }
            else if (targetItem.Equals("role"))
            {
                // The role is looked up by id in RoleCache, and its name and profile id are
                // recorded.
                var role = DelegationProfileManager.RoleCache[id];
                AccountAuditTracker.AddAccountAuditTrack(userId, Zalmevan.Configurations.Enums.ModulesEnum.Common,
                    Zalmevan.Configurations.Enums.SubModulesEnum.COMMON_IMPERSONATION_ROLE, actionName,
                    role.name, role.profileId);
                return true;
            }

            return false;
        }
    }
}
