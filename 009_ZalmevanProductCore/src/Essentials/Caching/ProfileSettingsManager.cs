/*
 * Keeps profile settings in memory, loaded from the ProfileSettingsCache table through DBService
 * and looked up by module, profile type, profile id and key. Two static structures hold the same
 * rows: settingsCache, a four-level dictionary of deserialized values for direct lookups, and
 * cache, a set of the raw records used for group, substring and bulk searches. Initialize fills
 * both, and the lookup methods and Put call it first whenever IsInitialized is false. Put and the
 * delete methods write to the database and then change both structures so they stay in step. The
 * methods marked Synchronized lock on the type, so none of them runs at the same time as another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Persistence;
using static Zalmevan.Common.Extensions.GenericExtension;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.Common.Extensions;
using NHibernate.Criterion;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Authentication;
using NHibernate;
using NHibernate.Transform;
using System.Runtime.CompilerServices;

namespace Zalmevan.ProductCore.Essentials.Caching
{
    public class ProfileSettingsManager
    { 
        /// <summary>
        /// Levels are module, then profile type, then profile id, then key, giving the deserialized
        /// value, e.g. settingsCache[ModulesEnum.DEFAULT][type][42]["k"]. The field is null until
        /// Initialize first runs.
        /// </summary>
        public static Dictionary<ModulesEnum, Dictionary<ConfigurationProfileType, Dictionary<long, Dictionary<string, object>>>> settingsCache;
        /// <summary>
        /// Raw records as read from the table, with the value still as JSON text and the type as a
        /// type name. Put, Delete and DeleteMataching find entries here with records built or
        /// copied separately, so they depend on how ProfileSettingsCache defines equality and
        /// hashing.
        /// </summary>
        private static HashSet<ProfileSettingsCache> cache;
        /// <summary>
        /// Set to true only after every row has been walked, and set to false when the table query
        /// fails.
        /// </summary>
        public static bool IsInitialized = false;

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Initialize(bool forceInitialize = false)
        {
            try
            {
                if(!forceInitialize && IsInitialized)
                {
                    Log.Info("Already Initialized");
                    return;
                }
                if(forceInitialize)
                    Log.Info($"Warning: forceInitializing Profile Settings Manager...");
                else
                    Log.Info($"Initializing Profile Settings Manager...");

                // Both structures are replaced with fresh, empty ones before the query runs. If
                // loading fails, the cache stays empty and IsInitialized is cleared.
                settingsCache = new Dictionary<ModulesEnum, Dictionary<ConfigurationProfileType, Dictionary<long, Dictionary<string, object>>>>();
                IList<ProfileSettingsCache> profileSettingsCacheList = null;
                cache = new HashSet<ProfileSettingsCache>();
                try
                {
                    // The session is disposed as soon as the list is read, so later
                    // deserialization works on detached records.
                    using(var session = DBService.GetSession())
                    {
                        profileSettingsCacheList = session.CreateCriteria<ProfileSettingsCache>().List<ProfileSettingsCache>();
                    }
                }
                catch(Exception ex)
                {
                    Log.Exception(ex, isEnvReq: true);
                }

                // A null list means the query threw. Returning with IsInitialized cleared lets the
                // next read try the load again.
                if(profileSettingsCacheList == null)
                {
                    Log.Info(" Failed to initialize. There may be database is not ready to accept new connection and execute the query");
                    IsInitialized = false;
                    return;
                }

                foreach(var profileSettings in profileSettingsCacheList)
                {
                    // The type column holds an assembly-qualified name, the same form that
                    // CheckValueTypeWithGroup compares against.
                    Type valueType = Type.GetType(profileSettings.type);
                    object deserializeProfileSetting = JsonConvert.DeserializeObject(profileSettings.value, valueType);
                    var profileId = profileSettings.profileId;
                    // Module and profile type are stored as ints and cast to the enums; an int
                    // with no named member still casts and becomes its own key.
                    var moduleId = (ModulesEnum)profileSettings.moduleId;
                    var profileType = (ConfigurationProfileType)profileSettings.profileType;

                    // The raw record is kept even when PrepareCache below fails, so the two
                    // structures can then differ for that row.
                    cache.Add(profileSettings);
                    var status = PrepareCache(profileId, moduleId, profileType, profileSettings.key, deserializeProfileSetting);
                    if(!status)
                    {
                        Log.Info($"Failed to Prepare cache for {moduleId} moduleId ,{profileType} profileType,{profileId} profileId, {profileSettings.key} key in Profile Settings cache table data");
                    }
                }
                IsInitialized = true;
            }
            catch(Exception ex)
            {
                Log.Exception(ex, isEnvReq: true);
            }
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static dynamic GetKeyValue(ModulesEnum moduleId, ConfigurationProfileType profileType, string key, long profileId)
        {
            try
            {
                if(!IsInitialized)
                    Initialize();
                return settingsCache[moduleId][profileType][profileId][key];
            }
            catch(KeyNotFoundException)
            {
                if(!settingsCache.ContainsKey(moduleId))
                    Log.Warn($"moduleId not found -{moduleId}" + moduleId.ToString());
                else if(!settingsCache[moduleId].ContainsKey(profileType))
                    Log.Warn($"profileType key not found -{profileType}" + profileType.ToString());
                else if(!settingsCache[moduleId][profileType].ContainsKey(profileId))
                    Log.Warn($"profileId not found -{profileId} " + profileType.ToString());
                else
                    Log.Warn("key not found for getting cache value -" + key);
            }
            catch(Exception ex)
            {
                Log.Exception(ex, isEnvReq: true);
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static bool TryGet(long profileId, ModulesEnum moduleId, ConfigurationProfileType profileType, string key, out dynamic value)
        {
            value = null;
            if(!IsInitialized)
                Initialize();
            if(settingsCache.ContainsKey(moduleId) && settingsCache[moduleId].ContainsKey(profileType) &&
                  settingsCache[moduleId][profileType].ContainsKey(profileId) && settingsCache[moduleId][profileType][profileId].ContainsKey(key))
            {
                value = settingsCache[moduleId][profileType][profileId][key];
                return true;
            }
            else
                return false;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static dynamic Put(ModulesEnum moduleId, ConfigurationProfileType profileType, string key, dynamic value, long profileId, bool isPersistent = true, string groupName = null)
        {
            try
            {
                ProfileSettingsCache profileSettingsCache = new ProfileSettingsCache(key, value, (int)profileType, (int)moduleId, profileId, groupName);
                if(!IsInitialized)
                    Initialize();
                if(CheckValueTypeWithGroup(value, groupName))
                {
                    if(isPersistent)
                    {
                        // The result of the database write is not checked, so memory is updated
                        // below even if the write did not succeed.
                        DBService.TryInsertOrUpdate(profileSettingsCache);
                    }

                    // Initialize is tried again here if the earlier load failed. PrepareCache then
                    // writes the value into the cache.
                    if(!IsInitialized)
                    {
                        Initialize();
                    }
                    // HashSet.Add keeps an existing equal element and ignores the new one, so the
                    // old record is removed first; otherwise the set would keep the previous value
                    // and type.
                    if(cache.Contains(profileSettingsCache))
                        cache.Remove(profileSettingsCache);
                    cache.Add(profileSettingsCache);
                    var status = PrepareCache(profileId, moduleId, profileType, key, value);
                    if(!status)
                    {
                        Log.Error($"Failed to Prepare cache for Profile Settings cache table data");
                    }
                    return settingsCache;
                }
                else
                {
                    Log.Error("value Type was MisMatching for Groupname");
                    return null;
                }              

            }
            catch(Exception ex)
            {
                Log.Exception(ex, Log.GetParamInfo(key, value));
                return null;
            }
        }

        /// <summary>
        /// Only the first record found in the group is compared. Example: group "g" holds a record
        /// typed System.Int32; putting a string into "g" gives false, and Put rejects it. A null or
        /// empty group name always passes.
        /// </summary>
        public static bool CheckValueTypeWithGroup(object value, string groupName)
        {
            if (!groupName.IsNullOrEmpty())
            {
                ProfileSettingsCache result = cache.FirstOrDefault(item =>  item.groupName == groupName);
                if (result != null && result.type != value.GetType().AssemblyQualifiedName)
                {
                    return false;                  
                }
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void DeleteSpecificType(int moduleId, int profileType, long profileId = 0)
        {
            try {
                if (profileId == 0) {
                   // The profileId worked out here is not used by the delete below.
                   profileId = AppAuthenticator.GetLoggedInUserId();
                }
                // The delete is filtered on moduleId and profileType, for all profiles.
                DBService.DeleteDatabaseItems<ProfileSettingsCache>(Restrictions.And(Restrictions.Eq(nameof(moduleId), moduleId), Restrictions.Eq(nameof(profileType), profileType)));
                Initialize(true);
            }
            catch(Exception ex)
            {
                Log.Exception(ex, $"Error while delete {(ConfigurationProfileType)profileType} type",true);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static bool Delete(string key,ModulesEnum moduleId, ConfigurationProfileType profileType, long profileId)
        {
            bool isSuccess = false;
            try
            {
                var profileSettings = GetNewProfileSettingsCache(key, moduleId, profileType, profileId);
                if(DBService.Delete(profileSettings))
                {
                    isSuccess = true;
                }
                cache.Remove(profileSettings);
                settingsCache[moduleId][profileType][profileId].Remove(key);
            }
            catch(Exception ex)
            {
                Log.Exception(ex, "Error while remove '" + key + "' key in profileSettingsCache");
            }
            return isSuccess;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static ProfileSettingsCache GetNewProfileSettingsCache(string key, ModulesEnum moduleId, ConfigurationProfileType profileType, long profileId, string groupName=null)
        {
            try
            {
                var profileSettings = new ProfileSettingsCache();
                profileSettings.key = key;
                profileSettings.moduleId = (int)moduleId;
                profileSettings.profileId = profileId;
                profileSettings.profileType = (int)profileType;
                profileSettings.groupName = groupName;
                return profileSettings;
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static T Get<T>(ModulesEnum moduleId, ConfigurationProfileType profileType, long profileId, string key = "")
        {
            dynamic val = GetKeyValue(moduleId, profileType, key, profileId);
            if(val == null)
                return default(T);
            return (T)val;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static bool PrepareCache(long profileId, ModulesEnum moduleId, ConfigurationProfileType profileType, string key, dynamic value)
        {
            try
            {
                if(!settingsCache.ContainsKey(moduleId))
                    settingsCache.Add(moduleId, new Dictionary<ConfigurationProfileType, Dictionary<long, Dictionary<string, dynamic>>>());
                if(!settingsCache[moduleId].ContainsKey(profileType))
                    settingsCache[moduleId].Add(profileType, new Dictionary<long, Dictionary<string, dynamic>>());
                if(!settingsCache[moduleId][profileType].ContainsKey(profileId))
                    settingsCache[moduleId][profileType].Add(profileId, new Dictionary<string, dynamic>());
                settingsCache[moduleId][profileType][profileId][key] = value;
                return true;
            }
            catch(Exception ex)
            {
                Log.Exception(ex, isEnvReq: true);
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static bool HasKey(ModulesEnum moduleId, ConfigurationProfileType profileType, string key, long profileId)
        {
            try
            {
                if(!IsInitialized)
                    Initialize();
                return settingsCache[moduleId][profileType][profileId].ContainsKey(key);
            }
            catch(KeyNotFoundException)
            {
                if(!settingsCache.ContainsKey(moduleId))
                    Log.Warn($"moduleId not found -{moduleId}" + moduleId.ToString());
                else if(!settingsCache[moduleId].ContainsKey(profileType))
                    Log.Warn($"profileType key not found -{profileType}" + profileType.ToString());
                else if(!settingsCache[moduleId][profileType].ContainsKey(profileId))
                    Log.Warn($"profileId not found -{profileId} " + profileType.ToString());
                else
                    Log.Warn("key not found for getting cache value -" + key);
            }
            catch(Exception ex)
            {
                Log.Exception(ex, isEnvReq: true);
            }

            return false;
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public static bool HasGroupName(ModulesEnum moduleId, ConfigurationProfileType profileType, string groupName, long profileId)
        {
            try
            {
                if (!IsInitialized)
                    Initialize();
                var item = cache.Any(item => item.moduleId == (int)moduleId && item.profileType == (int)profileType && item.groupName == groupName && item.profileId == profileId);
                return item;
            }
            catch(Exception ex)
            {
                Log.Exception(ex, "Error while check HasKey for '" + groupName + "' key");
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static List<string> GetMatchingKeys(string key)
        {
            try
            {
                if (!IsInitialized)
                    Initialize();
                var matchingKeysList = new List<string>();
                foreach (var item in cache)
                {
                    if (item.key.Contains(key))
                    {
                        matchingKeysList.Add(item.key);
                    }
                }
                return matchingKeysList;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, key);
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static List<T> GetMatchingWithKey<T>(string key, ConfigurationProfileType profileType, ModulesEnum moduleId)
        {
            try
            {
                if (!IsInitialized)
                    Initialize();
                var matchingKeysList = new List<T>();
                foreach (var item in cache)
                {
                    if (item.key == key && item.profileType == (int)profileType && item.moduleId == (int)moduleId)
                    {
                        var deserializeConfigValue = (T)JsonConvert.DeserializeObject(item.value, Type.GetType(item.type));
                        matchingKeysList.Add(deserializeConfigValue);
                    }
                }
                return matchingKeysList;
            }
            catch (Exception ex)
            {
                Log.Exception(ex,"Error while GetMatching '" + key + "' key");
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static List<T> GetMatchingWithGroupName<T>(string groupName, ConfigurationProfileType profileType, ModulesEnum moduleId)
        {
            try
            {
                if (!IsInitialized)
                    Initialize();
                var matchingKeysList = new List<T>();
                foreach (var item in cache)
                {
                    if (item.groupName == groupName && item.profileType == (int)profileType && item.moduleId == (int)moduleId)
                    {
                        var deserializeConfigValue = (T)JsonConvert.DeserializeObject(item.value, Type.GetType(item.type));
                        matchingKeysList.Add(deserializeConfigValue);
                    }
                }
                return matchingKeysList;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error while GetMatching '" + groupName + "' key");
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static bool DeleteMataching(ModulesEnum moduleId, ConfigurationProfileType profileType, long profileId, string groupName)
        {
            try
            {
                if (!IsInitialized)
                    Initialize();
                // The loop walks a copy because removing from a HashSet while enumerating it
                // throws InvalidOperationException.
                var cacheCopy = cache.DeepCopy();
                var matchingitemlist = new List<ProfileSettingsCache>();
                foreach (var item in cacheCopy)
                {
                    if (item.groupName == groupName && profileId == item.profileId && (int)moduleId == item.moduleId && (int)profileType == item.profileType)
                    {
                        matchingitemlist.Add(item);
                        cache.Remove(item);
                        settingsCache[moduleId][profileType][profileId].Remove(item.key);
                    }
                }

                if(DBService.BulkDelete(matchingitemlist, false))
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error while DeleteMatching '" + groupName + "' groupName");
            }
            return false;
        }

        public static object GetCurrentUserProductCache()
        {
            try
            {
                ModulesEnum moduleId = ModulesEnum.DEFAULT;
                var tempLogincocnfig = new Dictionary<ModulesEnum, Dictionary<ConfigurationProfileType, Dictionary<long, Dictionary<string, dynamic>>>>();
                int userId = AppAuthenticator.GetLoggedInUserId();

                if (settingsCache.ContainsKey(moduleId))
                {
                    var moduleconfig = settingsCache[moduleId];
                    var loginconfig = new Dictionary<ConfigurationProfileType, Dictionary<long, Dictionary<string, dynamic>>>();
                    foreach (var loginitem in moduleconfig)
                    {
                        if (loginitem.Value.ContainsKey(userId))
                        {
                            loginconfig.Add(loginitem.Key, new Dictionary<long, Dictionary<string, object>>() { { userId, loginitem.Value[userId] } });
                        }
                    }
                    // The module is added only when at least one profile type has entries for the
                    // user, so callers get an empty outer dictionary instead of an empty module
                    // entry.
                    if(loginconfig.Count > 0)
                    {
                        tempLogincocnfig.Add(moduleId, loginconfig);
                    }
                }
                return tempLogincocnfig;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "error while get specific settings");
            }
            return null;
        }
    }
}
