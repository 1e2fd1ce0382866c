/*
 * Reads and writes Account-type profile settings by delegating each call to ProfileSettingsManager
 * with the fixed Account profile type. Get and DeleteType call
 * ProfileSettingsManager.Initialize(false) first when its settingsCache is still null. Put and
 * TryGet skip that check. Put, Get and DeleteType log any exception and then return null or return
 * quietly, while TryGet lets exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.Configurations;
using ConfigurationProfile = Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;

namespace Zalmevan.ProductCore.Essentials.Caching
{
    public class ProfileTypeAccountManager
    {
        /// <summary>
        /// Fixed profile type passed on every ProfileSettingsManager call in this class, so these
        /// methods only touch Account-type settings.
        /// </summary>
        public static ConfigurationProfile.ConfigurationProfileType profileType = ConfigurationProfile.ConfigurationProfileType.Account;
        /// <summary>
        /// Only DeleteType reads this field; Put, TryGet and Get take their own moduleId parameter,
        /// which hides it.
        /// </summary>
        public static ModulesEnum moduleId = ModulesEnum.Core;
        public static Dictionary<string, object> accountTypeCache;

        /// <summary>
        /// Takes the value before the key. It returns the result of GetCurrentUserProductCache
        /// after the write, not the stored value, and returns null if either call throws.
        /// </summary>
        public static object Put(object value, string key, ModulesEnum moduleId, long profileId)
        {
            try
            {
                ProfileSettingsManager.Put(moduleId, profileType, key, value, profileId);

                return ProfileSettingsManager.GetCurrentUserProductCache();
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        public static void DeleteType()
        {
            try
            {
                if (ProfileSettingsManager.settingsCache == null)
                {
                    ProfileSettingsManager.Initialize(false);
                }

                ProfileSettingsManager.DeleteSpecificType((int) moduleId, (int) profileType);
                return;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Has no settingsCache initialization check and no catch, so it depends on the cache
        /// already being set up and lets failures propagate.
        /// </summary>
        public static bool TryGet(string key, ModulesEnum moduleId, long profileID, out object value)
        {
            return ProfileSettingsManager.TryGet(profileID, moduleId, profileType, key, out value);
        }

        public static object Get(string key, ModulesEnum moduleId, long profileId)
        {
            try
            {
                if (ProfileSettingsManager.settingsCache == null)
                {
                    ProfileSettingsManager.Initialize(false);
                }

                return ProfileSettingsManager.GetKeyValue(moduleId, profileType, key, profileId);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        /// <summary>
        /// A missing key or a failed read gives default(T), such as 0 for int. The cast sits
        /// outside Get's try block, so a boxed long read as int throws InvalidCastException to the
        /// caller.
        /// </summary>
        public static T Get<T>(string key, ModulesEnum moduleId, long profileId)
        {
            var value = Get(key, moduleId, profileId);
            return value == null ? default(T) : (T) value;
        }
    }
}
