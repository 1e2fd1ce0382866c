/*
 * Loads a dictionary of online settings and refreshes it once a day. The static constructor runs
 * before any member is first used, and it calls StartSchedule and then Initialize. Initialize
 * fetches the settings from the web service when forced or when the local onlineSettings.config
 * file is absent, and reads that file otherwise. A successful fetch is written back to the file,
 * so later starts read it from disk. The scheduled Execute forces a fresh fetch. HasSetting and
 * both Get overloads read the shared static data under the type-wide lock taken by
 * MethodImplOptions.Synchronized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Tracking;
using Quartz;

namespace Zalmevan.ProductCore.Essentials.Settings
{
    public class OnlineSettings:IJob
    {
        /// <summary>
        /// Holds the parsed settings; it is null until a fetch or a file read succeeds.
        /// </summary>
        private static Dictionary<string, object> data;
        private static ITrigger trigger;
        private static IScheduler scheduler;
        private static string jobName;
        private static string groupName;
        /// <summary>
        /// Is true once data has been loaded; Get retries Initialize while this is false.
        /// </summary>
        public static bool IsInitialized;

        static OnlineSettings()
        {
            jobName = "OnlineSettingsJob";
            groupName = "OnlineSettingsGroup";
            StartSchedule();
            Initialize();
        }

        /// <summary>
        /// When getSettingsFromSite is true, the cached file is skipped and the service is queried.
        /// If the service returns null, data keeps any value it already had, so IsInitialized can
        /// stay true after a failed refresh. Exceptions are logged and the method returns false.
        /// </summary>
        public static bool Initialize(bool getSettingsFromSite = false)
        {
            try
            {
                Log.Info("Initializing OnlineSettings...");

                // Fetching is chosen when forced or when no cache file exists, so a first run
                // always goes to the network.
                if (getSettingsFromSite || !File.Exists($"{Plugin.Essentials.configDirectory}\\onlineSettings.config"))
                {
                    Log.Info("Syncing OnlineSettings...");
                    var response = HttpUtil.Get(WebSiteLink.onlineSettingsUrl,
                        new Dictionary<string, string> { { "installationId", Tracker.installationId } });
                    if (response != null)
                    {
                        data = response.DeserializeFromJson<Dictionary<string, object>>(true);
                        // Writes the fetched settings to disk so the next start can take the file
                        // branch.
                        Plugin.Essentials.CreateInitFile("onlineSettings.config", data.ToJsonString());
                    }
                }
                else
                {
                    data = Plugin.Essentials.ReadConfigFile<Dictionary<string, object>>("onlineSettings.config");
                }
                
                IsInitialized = data != null;
                Log.Info($"{nameof(IsInitialized)}:{IsInitialized} | {nameof(data)}:{data.ToJsonString(false)}");
                return IsInitialized;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return false;
        }
        
        /// <summary>
        /// The refresh time is taken from the part of the installation id before the first ':'.
        /// That part is parsed as yyyy-MM-dd-HH-mm-ss, so each installation refreshes daily at its
        /// own install hour and minute.
        /// </summary>
        private static void StartSchedule()
        {
            try
            {
                // The parsed DateTime has an unspecified Kind, and ToLocalTime treats it as UTC. A
                // stamp of 10:00 in a UTC+2 zone therefore schedules the job at 12:00 local time.
                var installationDate = DateTime.ParseExact(Tracker.installationId.Split(':')[0], "yyyy-MM-dd-HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture).ToLocalTime();
                trigger = SchedulerUtil.PrepareTrigger(null, null, PeriodType.Daily, installationDate.Hour, installationDate.Minute);
                scheduler = SchedulerUtil.ScheduleJob<OnlineSettings>(jobName, groupName, null, trigger);
                Log.Info("OnlineSettingsJob Schedule is Initialized");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Quartz calls this on each trigger; the forced refresh replaces data with the latest
        /// server copy.
        /// </summary>
        public Task Execute(IJobExecutionContext context)
        {
            Initialize(true);
            return Task.CompletedTask;
        }
        
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static bool HasSetting(string key) => data is not null && data.ContainsKey(key);

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static T Get<T>(string key, T defaultValue = default)
        {
            try
            {
                var obj = Get(key, (object)defaultValue);
                if (obj is not null)
                    return data[key] is T ? (T)obj : (T)Convert.ChangeType(data[key], typeof(T));
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return defaultValue;
        }
        
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static object Get(string key,object defaultValue = null)
        {
            try
            {
                if (!IsInitialized)
                    Initialize();
            
                if (!HasSetting(key) && defaultValue is not null)
                {
                   return defaultValue;
                }

                return data[key];
            }
            catch (KeyNotFoundException)
            {
                Log.Warn($"Key not found - {key}");
            }
            catch (Exception e)
            {
                Log.Exception(e,key);
            }
            return null;
        }
    }
}
