/*
 * Reads and writes per-account settings for the logged-in user through ProfileSettingsManager,
 * using the default ModulesEnum value and the Account profile type. Both methods act only when the
 * current delegation context has a user. Without one, Get returns default(T) and Set returns false
 * without storing anything.
 */
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Delegation;
using ConfigurationProfile = Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;

namespace Zalmevan.ProductCore.Authentication;

public class UserProfileSettingsManager
{
    public static T Get<T>(string key)
    {
        var user = DelegationContext.GetCurrentContext().user;
        var userLogin = AppAuthenticator.GetLoggedInUserId();
        if (user != null) return ProfileSettingsManager.Get<T>(default(ModulesEnum), ConfigurationProfile.ConfigurationProfileType.Account, userLogin, key);

        return default;
    }

    public static bool Set<T>(string key, T value)
    {
        var user = DelegationContext.GetCurrentContext().user;
        var userLogin = AppAuthenticator.GetLoggedInUserId();
        if (user != null)
        {
            ProfileSettingsManager.Put(default(ModulesEnum), ConfigurationProfile.ConfigurationProfileType.Account, key, value, userLogin, true, null);
            return true;
        }

        return false;
    }
}
