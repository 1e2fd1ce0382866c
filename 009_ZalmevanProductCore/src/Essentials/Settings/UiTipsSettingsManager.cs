/*
 * Keeps per-profile records of how often each UI tip was shown and whether the user opted out of
 * it, stored in ProfileSettingsManager under the Account profile type. Get writes a placeholder
 * when the key is missing, so a read leaves a value stored. Put either stores one UiTipsSettings
 * when no featureName is given, or merges a list into a dictionary keyed "feature-name" and bumps
 * each counter. ResetDonotShowForUiTips clears the opt-out for every account. Each entry point
 * initializes ProfileSettingsManager lazily when its cache is null.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Configurations.Enums;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations;
using Newtonsoft.Json.Linq;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;

namespace Zalmevan.ProductCore.Essentials.Settings
{
    public class UiTipsSettingsManager
    {
        /// <summary>
        /// Defaults that Get's placeholder write and ResetDonotShowForUiTips use; Put takes its own
        /// values as parameters.
        /// </summary>
        public static ConfigurationProfileType profileType = ConfigurationProfileType.Account;
        public static ModulesEnum moduleId = ModulesEnum.Reports;
        public static Dictionary<string, object> uiTipsSettingsAll;

        /// <summary>
        /// Returns the stored value, or the placeholder just written; on error a bare object is
        /// returned.
        /// </summary>
        public static object Get(long profileId, string name, ModulesEnum moduleId)
        {
            object res = new object();
            try
            {
                if (ProfileSettingsManager.settingsCache == null)
                {
                    ProfileSettingsManager.Initialize(false);
                }
                if (!ProfileSettingsManager.HasKey(moduleId, profileType, name, profileId))
                {
                    // The placeholder is a UiTipsSettings with count -1, so the first setDetails
                    // brings it to 0.
                    Put(moduleId, profileType, profileId, name, null);
                }
                res = ProfileSettingsManager.GetKeyValue(moduleId, profileType, name, profileId);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return res;
        }


        /// <summary>
        /// Returns the current user's product cache after the write, not the stored value; a bare
        /// object on error.
        /// </summary>
        public static object Put(ModulesEnum moduleId, ConfigurationProfileType profileType, long profileId, string name, object settings, string featureName = "")
        {
            object uiTipsSettings = new object();
            object idletimeCache = new object();
            try
            {

                if (ProfileSettingsManager.settingsCache == null)
                {
                    ProfileSettingsManager.Initialize(false);
                }
                if (featureName.IsNullOrEmpty())
                {
                    // A settings value of any other type stores the empty object created above.
                    if (settings == null || settings.GetType() == typeof(JObject) || settings.GetType() == typeof(UiTipsSettings))
                    {
                        UiTipsSettings uiTipsSetting = new UiTipsSettings();
                        if (settings == null)
                        {
                            uiTipsSetting.name = name;
                            uiTipsSetting.count = -1;
                        }
                        else
                        {
                            // A JSON round-trip turns a JObject or UiTipsSettings into a fresh
                            // UiTipsSettings; setDetails then counts this showing and stamps the
                            // time.
                            uiTipsSetting = settings.ToJsonString().DeserializeFromJson<UiTipsSettings>();
                            uiTipsSetting = setDetails(uiTipsSetting);
                        }

                        uiTipsSettings = uiTipsSetting;
                    }
                }
                else
                {
                    Dictionary<string, UiTipsSettings> uiTipsSettingDict = new Dictionary<string, UiTipsSettings>();
                    // With a featureName, settings must serialize as a list; each item is merged
                    // into the dictionary already stored under this name.
                    List<UiTipsSettings> uiTipsSettingList = settings.ToJsonString().DeserializeFromJson<List<UiTipsSettings>>();
                    if (ProfileSettingsManager.HasKey(moduleId, profileType, name, profileId))
                    {
                        // The stored dictionary is round-tripped through JSON to get typed
                        // entries.
                        uiTipsSettingDict = (Get(profileId, name, moduleId)).ToJsonString().DeserializeFromJson<Dictionary<string, UiTipsSettings>>();
                    }

                    foreach (var uiTipsSetting in uiTipsSettingList)
                    {
                        // Only name and donotshowSettings come from the caller; count starts at -1
                        // so setDetails makes it 0.
                        UiTipsSettings uiTipsDetails = new UiTipsSettings()
                        {
                            name = uiTipsSetting.name,
                            count = -1,
                            donotshowSettings = uiTipsSetting.donotshowSettings
                        };
                        uiTipsDetails = setDetails(uiTipsDetails);
                        // E.g. featureName "export" and tip "intro" give key "export-intro"; if
                        // that key held count 2, the new entry gets 3 and replaces the old one
                        // with a fresh lastShown.
                        string key = featureName + "-"+uiTipsDetails.name;
                        if (uiTipsSettingDict.ContainsKey(key))
                        {
                            uiTipsDetails.count = uiTipsSettingDict[key].count + 1;
                            uiTipsSettingDict[key] = uiTipsDetails;
                        }
                        else
                        {
                            uiTipsSettingDict.Add(key, uiTipsDetails);
                        }
                    }
                    uiTipsSettings = uiTipsSettingDict;
                }

                ProfileSettingsManager.Put(moduleId, profileType, name, uiTipsSettings, profileId);
                idletimeCache = ProfileSettingsManager.GetCurrentUserProductCache();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return idletimeCache;
        }

        public static bool ResetDonotShowForUiTips(string productName, string name) {
            try
            {

                if (ProfileSettingsManager.settingsCache == null)
                {
                    ProfileSettingsManager.Initialize(false);
                }

                // The result is cast to List<Account>; false is returned when it is null or empty.
                object accounts = AccountManager.ListAccounts("");
                if (accounts != null)
                {
                    List<Account> accountList = (List<Account>)accounts;
                    if (accountList.Count > 0)
                    {
                        foreach (Account account in accountList)
                        {
                            // Only accounts whose stored value is non-null are rewritten.
                            object cacheValue = UiTipsSettingsManager.Get(account.id, name, moduleId);
                            if (cacheValue != null)
                            {
                                UiTipsSettings data = new UiTipsSettings { donotshowSettings = false, name = name };
                                // No featureName, so this takes the single-entry path: setDetails
                                // raises count from 0 to 1, sets shown and lastShown, and
                                // donotshowSettings false is stored.
                                UiTipsSettingsManager.Put(moduleId, profileType, account.id, name, data);
                            }
                        }
                        return true;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Mutates and returns the same instance, adding one to count and marking it shown now in
        /// UTC.
        /// </summary>
        public static UiTipsSettings setDetails(UiTipsSettings uiTipsDetails)
        {
            uiTipsDetails.count = uiTipsDetails.count + 1;
            uiTipsDetails.lastShown = DateTime.UtcNow;
            uiTipsDetails.shown = true;
            return uiTipsDetails;
        }
    }

    /// <summary>
    /// The JSON shape of one tip record; count -1 marks a placeholder that has never been shown.
    /// </summary>
    public class UiTipsSettings
    {
        public string name { get; set; }
        public bool shown { get; set; }
        public int count { get; set; } = 0;
        public bool donotshowSettings { get; set; }
        public DateTime lastShown { get; set; }
    }
}
