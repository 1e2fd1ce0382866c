/*
 * Keeps per-browser-tab key/value data in process-wide static dictionaries, each tab identified by
 * a Guid, with one shared bucket under GlobalCacheId. Put and Get record a last-access time for
 * every tab except the global one. CleanUp later evicts tabs idle longer than StaleTimeConfig and
 * hands the remaining tab ids to the persistent-model usage tracker. All reads and writes of the
 * two dictionaries happen under lockObject.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;

namespace Zalmevan.ProductCore.Essentials.Caching {
    public class BrowserTabCache {
        /// <summary>
        /// The outer key is the tab id and the inner dictionary holds that tab's entries by key,
        /// stored as plain objects that Get&lt;T&gt; casts back.
        /// </summary>
        public static Dictionary<Guid, Dictionary<string, object>> browserTabCache = new();
        public static Dictionary<Guid, DateTime> LastAccessTime = new();
        /// <summary>
        /// The global bucket never gets a LastAccessTime entry, so CleanUp never evicts it.
        /// </summary>
        public static Guid GlobalCacheId = Guid.Empty; //used for common cache to all browser Ids

        /// <summary>
        /// CleanUp drops a tab only when its idle time is strictly greater than this limit.
        /// </summary>
        public static TimeSpan StaleTimeConfig = TimeSpan.FromHours(2);

        // Keys of a tab's entries, as ReportExporter puts them.
        public const string REPORT_DETAILS = "ReportDetails";
        public const string PROFILE_ID = "ProfileId";
        public const string TASK_INFO = "TaskInfo";
        public const string CURSOR = "Cursor";

        private static object lockObject = new object();

        public static bool Put(string tabGUID, string key, object data) {
            // Guid.Parse runs outside Put's try block, so a malformed id string throws to the
            // caller without being logged.
            return Put(Guid.Parse(tabGUID), key, data);
        }

        public static bool Put(Guid tabGUID, string key, object data) {
            var result = false;
            try {
                lock (lockObject) {
                    if (! browserTabCache.ContainsKey(tabGUID)) {
                        browserTabCache[tabGUID] = new Dictionary<string, object>();
                    }

                    // Writing a key that already exists overwrites its value.
                    browserTabCache[tabGUID][key] = data;

                    if (tabGUID != GlobalCacheId)
                        LastAccessTime[tabGUID] = DateTime.UtcNow;

                    result = true;
                }
            }
            catch (Exception e) {
                Log.Exception(e, $"Browser tab unique data put exception :data- {e.Message}", true);
                result = false;
                // The exception is logged and then rethrown, so callers still see the failure.
                throw;
            }

            return result;
        }

        public static T Get<T>(string tabGUID, string key) {
            // As with Put, a malformed id string throws here before the logging try block is
            // reached.
            return Get<T>(Guid.Parse(tabGUID), key);
        }

        public static T Get<T>(Guid tabGUID, string key) {
            object result = null;
            try {
                // The lookup and read happen under the same lock that Put and CleanUp use to change
                // the dictionaries.
                lock (lockObject) {
                if (browserTabCache.ContainsKey(tabGUID)) {
                    if (tabGUID !=  GlobalCacheId) {
                        // The access time is refreshed whenever the tab exists, even if the
                        // requested key is absent.
                        LastAccessTime[tabGUID] = DateTime.UtcNow;
                    }

                    // A missing key falls through to default. A stored value of the wrong type
                    // makes the cast throw, which the catch logs before returning default.
                    if (browserTabCache[tabGUID].ContainsKey(key))
                        return  (T)browserTabCache[tabGUID][key];
                }
                }
            }
            catch (Exception e) {
                Log.Exception(e, $"Browser tab unique data Get exception {tabGUID} {key} - {e.Message}", true);
            }

            return default;
        }

        public static void CleanUp() {
            List<Guid> toBeCleanedUp = new List<Guid>();
            List<Guid> activeTabIds = new List<Guid>();
           DateTime now=DateTime.UtcNow;
            lock (lockObject) {
            foreach (var keyValuePair in LastAccessTime) {
                // Example: with the default two hours, a tab last touched 2h01m ago is marked for
                // removal, while one touched exactly 2h ago stays active.
                if (now.Subtract(keyValuePair.Value) > StaleTimeConfig)
                    toBeCleanedUp.Add(keyValuePair.Key);
                else
                    activeTabIds.Add(keyValuePair.Key);
            }

            // Both counts are logged before anything is removed.
            Log.Info($"Total Items: {browserTabCache.Count} ToBeCleanedUp:{toBeCleanedUp.Count}");
                foreach (var key in toBeCleanedUp) {
                    browserTabCache.Remove(key);
                    LastAccessTime.Remove(key);
                }
            }
            // This runs after the lock is released. It receives only ids that were in
            // LastAccessTime and not stale, so the global bucket's id is never among them.
            DynamicPersistentModelUsageTracker.cleanUnusedPersistentModels(activeTabIds, false);
        }
    }
}
