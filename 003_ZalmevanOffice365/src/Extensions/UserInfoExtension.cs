/*
 * Extension methods that turn three kinds of sign-in result into a display name: the ADAL
 * UserInfo, the UserInfo1 model and MSALAuthenticationResultV2. A fourth method reads the MSAL
 * user name.
 */
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Auth;
using Newtonsoft.Json;

namespace Zalmevan.Office365.Extensions
{
    public static class UserInfoExtension
    {
        public static string GetDisplayName(this Microsoft.IdentityModel.Clients.ActiveDirectory.UserInfo userInfo)
        {
            var name = userInfo.GivenName;
            // The given name comes first, and the family name is added after a space only when
            // both are present, so "Ana" and "Ruiz" give "Ana Ruiz". With no given name,
            // DisplayableId is returned and any family name is dropped.
            if (name.IsNullOrEmpty())
                name = userInfo.DisplayableId;
            else if (!userInfo.FamilyName.IsNullOrEmpty())
                name += " " + userInfo.FamilyName;
            return name;
        }

        public static string GetDisplayName(this Zalmevan.Office365.Operations.Auth.UserInfo1 userInfo)
        {
            var name = userInfo.given_name;
            // This overload follows the same rule with the snake_case fields, falling back to
            // email when given_name is empty.
            if (name.IsNullOrEmpty())
                name = userInfo.email;
            else if (!userInfo.family_name.IsNullOrEmpty())
                name += " " + userInfo.family_name;
            return name;
        }

        public static string GetDisplayName(this MSALAuthenticationResultV2 authResult)
        {
            // The ?? operator falls back only on a null displayName, so an empty displayName
            // string is returned unchanged. Both reads run inside ExceptionUtil.Try.
            return ExceptionUtil.Try(() => authResult.displayName ?? ParseUtil.GetUserNameFromEmail(authResult.userInfo.Username));
        }

        public static string GetEmail(this MSALAuthenticationResultV2 authResult)
        {
            return ExceptionUtil.Try(() => authResult.userInfo.Username);
        }
    }
}
