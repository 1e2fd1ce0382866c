/*
 * Reads and writes Tenant-type profile settings through ProfileSettingsManager. It adds
 * persistence and group-name options on Put, plus delete-by-key, delete-by-group and key-pattern
 * lookups. Get and DeleteType call Initialize(false) first when settingsCache is null; HasKey, Put
 * and the delete and match methods do not. Failures are logged and reported through the return
 * value: null from Get and GetMatchingWithKey, false from the delete methods, and a fresh object
 * from Put. HasKey catches nothing, so its exceptions reach the caller.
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
    public class ProfileTypeTenantManager
    {
        public static ConfigurationProfile.ConfigurationProfileType profileType = ConfigurationProfile.ConfigurationProfileType.Tenant;
        /// <summary>
        /// Only DeleteType reads this field; every other method here takes a moduleId argument that
        /// hides it.
        /// </summary>
        public static ModulesEnum moduleId = ModulesEnum.Office365;

        /// <summary>
        /// isPersistent defaults to true and groupName to null, and both are passed straight
        /// through to ProfileSettingsManager.Put.
        /// </summary>
        public static object Put(string key, ModulesEnum moduleId, object value, long profileId, bool isPersistent = true,
            string groupName = null)
        {
            // Starts as a new non-null object, so a Put that throws returns this object rather
            // than null, unlike Get in this class.
            object result = new object { };
            try
            {
                result = ProfileSettingsManager.Put(moduleId, profileType, key, value, profileId, isPersistent, groupName);
                return result;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return result;
            }
        }

        /// <summary>
        /// Works the same way as the account manager's DeleteType, but for the Office365 module and
        /// the Tenant profile type.
        /// </summary>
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
        /// Returns null both when the read throws and when GetKeyValue itself returns null, so
        /// callers cannot tell these cases apart.
        /// </summary>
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
            }

            return null;
        }

        /// <summary>
        /// Has no initialization check and no catch.
        /// </summary>
        public static bool HasKey(string key, ModulesEnum moduleId, long profileId)
        {
            return ProfileSettingsManager.HasKey(moduleId, profileType, key, profileId);
        }

        /// <summary>
        /// The cast happens outside Get's try block, so a stored value of another type throws
        /// InvalidCastException here.
        /// </summary>
        public static T Get<T>(string key, ModulesEnum moduleId, long profileId)
        {
            var value = Get(key, moduleId, profileId);
            return value == null ? default(T) : (T) value;
        }


        /// <summary>
        /// Deletes the cache items matching with the group name.
        /// </summary>
        public static bool DeleteMatching(ModulesEnum moduleId, long profileId, string groupName)
        {
            // Returns true whenever DeleteMataching does not throw, whether or not any item
            // matched the group name.
            try
            {
                ProfileSettingsManager.DeleteMataching(moduleId, profileType, profileId, groupName);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Error while deleteMatching '{groupName}' groupName in profileSettingsCache");
                return false;
            }
        }

        /// <summary>
        /// Deletes the cache items using keyName
        /// </summary>
        public static bool Delete(string key, long profileId, ModulesEnum moduleId)
        {
            // The parameter order is key, profileId, moduleId, which differs from Get's key,
            // moduleId, profileId. True only means the call did not throw.
            try
            {
                ProfileSettingsManager.Delete(key, moduleId, profileType, profileId);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Error while delete '{key}' key in profileSettingsCache");
                return false;
            }
        }

        /// <summary>
        /// Gets the values of the cache items matching with the key.
        /// </summary>
        public static List<T> GetMatchingWithKey<T>(string key, ModulesEnum moduleId)
        {
            // Takes no profile id and passes only key, profile type and module. When the call
            // throws it returns null, not an empty list, so callers must check for null.
            try
            {
                return ProfileSettingsManager.GetMatchingWithKey<T>(key, profileType, moduleId);
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Error while GetMatching '{key}' vale in profileSettingsCache");
                return null;
            }
        }
    }
}
