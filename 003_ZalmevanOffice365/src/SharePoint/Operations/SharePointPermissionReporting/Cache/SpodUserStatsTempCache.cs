using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Cache
{
    /// <summary>
    /// The temporary cache for SpodUserStats objects
    /// This cache is flushed repeatedly, and is loaded with objects
    /// Only as needed by collection threads
    /// NOTE: Since this is a temporary cache, no thread lock or sync is done as of now (The dictionary is not thread safe)
    /// </summary>
    public class SpodUserStatsTempCache
    {
        /// <summary>
        /// Static and unsynchronised: shared by all callers, so concurrent Put and Remove can
        /// corrupt it.
        /// </summary>
        private static Dictionary<string, SpodUserStats> Items = new();

        public static bool Put(SpodUserStats info)
        {
            Items[info.id] = info;
            return true;
        }

        /// <summary>
        /// returns SpodUserStats object if present in cache
        /// otherwise null
        /// </summary>
        /// <param name="cacheId"></param>
        /// <returns></returns>
        public static SpodUserStats Get(string cacheId, bool retrieveFromCache = false)
        {
            try
            {
                // Lookup by cacheId; the retrieveFromCache flag has no effect.
                return Items.ContainsKey(cacheId) ? Items[cacheId] : null;
            }
            catch (Exception e)
            {
                Log.Enabled(Environment.StackTrace);
                Log.Exception(e, cacheId.ToString());
            }
            return null;
        }

        public static Dictionary<string, SpodUserStats> GetAll()
        {
            // Returns the live dictionary, so callers that change it change the cache.
            return Items;
        }

        public static List<SpodUserStats> GetMatching(string partialCacheId)
        {
            try
            {
                // Cast assumes StartsWithMatch yields SpodUserStats values; a failed cast is
                // logged and null is returned, not an empty list.
                return Items.StartsWithMatch(partialCacheId).Cast<SpodUserStats>().ToList();
            }
            catch (Exception e)
            {
                Log.Exception(e, partialCacheId);
            }
            return null;
        }


        public static bool delete(string cacheId)
        {
            return Items.Remove(cacheId);
        }

        public static bool deleteMatching(string partialCacheId)
        {
            // Matches are collected before removing, so Remove runs once per matched entry's id.
            var items = Items.StartsWithMatch(partialCacheId);
            foreach (var item in items)
            {
                Items.Remove(item.id);
            }
            // Always true, even when nothing matched.
            return true;
        }

        public static void Clear()
        {
            Items.Clear();
        }
    }
}
