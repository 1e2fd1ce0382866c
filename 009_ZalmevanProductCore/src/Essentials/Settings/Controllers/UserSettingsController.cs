/*
 * Exposes HTTP endpoints under api/user/settings that read and write one user's settings through
 * three managers: UI tips, account, and common profile settings. Every action follows the same
 * path: answer 403 when profileId is nonzero and differs from the logged-in user's id, replace a
 * zero profileId with that id, cast the integer module and profile-type arguments to their enums,
 * and hand off to the manager. GET actions carry SkipResponseTransform, and POST actions read the
 * setting value from the request body.
 */
using Microsoft.AspNetCore.Mvc;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Filters.Encode;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Configurations;
using ConfigurationProfile = Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;


namespace Zalmevan.ProductCore.Essentials.Settings.Controllers
{
    [Route("api/user/settings")]
    [ApiController]
    public class UserSettingsController : ControllerBase
    {
        [AcceptVerbs("GET")]
        [Route("uiTips/get")]
        [SkipResponseTransform]
        public object GetUiTipsSettings(int moduleId, int profileType, string key, long profileId = 0)
        {
            // Callers may only name their own profile: with logged-in id 7, profileId 9 returns
            // 403, while 0 or 7 passes on.
            if (profileId != 0 && profileId != AppAuthenticator.GetLoggedInUserId()) { return StatusCode(403); }
            // Zero means the current user, so from here profileId always equals the logged-in id.
            profileId = profileId != 0 ? profileId : AppAuthenticator.GetLoggedInUserId();
            // The module id arrives as an int and is cast straight to ModulesEnum before the
            // lookup by profile and key.
            return UiTipsSettingsManager.Get(profileId, key, (Zalmevan.Configurations.Enums.ModulesEnum)moduleId);
        }

        [AcceptVerbs("POST")]
        [Route("uiTips/set")]
        public object SetUiTipsSettings(int moduleId, int profileType, string key, [FromBody] object value, string featureName = "", int profileId = 0)
        {
            if (profileId != 0 && profileId != AppAuthenticator.GetLoggedInUserId()) { return StatusCode(403); }
            profileId = profileId != 0 ? profileId : AppAuthenticator.GetLoggedInUserId();
            // Unlike the UI tips read, the write also passes the profile type and the optional
            // feature name to the manager.
            return UiTipsSettingsManager.Put((Zalmevan.Configurations.Enums.ModulesEnum)moduleId, (ConfigurationProfile.ConfigurationProfileType)profileType, profileId, key, value, featureName);
        }

        [AcceptVerbs("GET")]
        [Route("account/get")]
        [SkipResponseTransform]
        public object GetAccountSettings(int moduleId, int profileType, string key, long profileId = 0)
        {
            if (profileId != 0 && profileId != AppAuthenticator.GetLoggedInUserId()) { return StatusCode(403); }
            profileId = profileId != 0 ? profileId : AppAuthenticator.GetLoggedInUserId();
            // The account manager takes its arguments in key, module, profile order, which differs
            // from the UI tips manager.
            return ProfileTypeAccountManager.Get(key, (Zalmevan.Configurations.Enums.ModulesEnum)moduleId, profileId);
        }

        [AcceptVerbs("POST")]
        [Route("account/set")]
        public object SetAccountSettings(int moduleId, int profiletype, string key, [FromBody] object value, int profileId = 0)
        {
            if (profileId != 0 && profileId != AppAuthenticator.GetLoggedInUserId()) { return StatusCode(403); }
            profileId = profileId != 0 ? profileId : AppAuthenticator.GetLoggedInUserId();
            // The body value goes first; the profiletype query argument is not passed to the
            // manager.
            return ProfileTypeAccountManager.Put(value, key, (Zalmevan.Configurations.Enums.ModulesEnum)moduleId, profileId);
        }


        [AcceptVerbs("GET")]
        [Route("commonSettings/get")]
        [SkipResponseTransform]
        public object getSettings(int moduleId, int profileType, string key, int profileId = 0)
        {
            if (profileId != 0 && profileId != AppAuthenticator.GetLoggedInUserId()) { return StatusCode(403); }
            // The same defaulting as the other actions, written as an if instead of a conditional
            // expression.
            if (profileId == 0) { profileId = AppAuthenticator.GetLoggedInUserId(); }
            dynamic returnObj = new object();
            returnObj = ProfileSettingsManager.GetKeyValue((Zalmevan.Configurations.Enums.ModulesEnum)moduleId, (ConfigurationProfile.ConfigurationProfileType)profileType, key, profileId);
            return returnObj;
        }


        [AcceptVerbs("POST")]
        [Route("commonSettings/set")]
        public object setSettings(int moduleId, int profileType, string key, [FromBody] object value, long profileId = 0)
        {
            if (profileId != 0 && profileId != AppAuthenticator.GetLoggedInUserId()) { return StatusCode(403); }
            if (profileId == 0) { profileId = AppAuthenticator.GetLoggedInUserId(); }
            dynamic returnObj = new object();
            // The stored value comes from the request body and is saved under the given module,
            // profile type and key for the resolved profile.
            returnObj = ProfileSettingsManager.Put((Zalmevan.Configurations.Enums.ModulesEnum)moduleId, (ConfigurationProfile.ConfigurationProfileType)profileType, key, value, profileId);
            return returnObj;
        }
    }
}
