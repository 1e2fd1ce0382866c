using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.DataSync
{
    /// <summary>
    /// The current version of every store, per container (tenant). A container seen for the first
    /// time starts with no versions, which DataSyncManager reads as version 0.
    /// </summary>
    public static class ContainerVersionManager
    {
        private static readonly ConcurrentDictionary<string, Dictionary<int, long>> versions =
            new ConcurrentDictionary<string, Dictionary<int, long>>();

        /// <summary>
        /// Returns the store-id to version map of the container; a null id counts as the empty one.
        /// </summary>
        public static Dictionary<int, long> get(string containerId)
        {
            var container = versions.GetOrAdd(containerId ?? string.Empty, _ => new Dictionary<int, long>());
            lock (container)
            {
                return new Dictionary<int, long>(container);
            }
        }

        public static void update(string containerId, int storeId, long versionId)
        {
            var container = versions.GetOrAdd(containerId ?? string.Empty, _ => new Dictionary<int, long>());
            lock (container)
            {
                container[storeId] = versionId;
            }
        }
    }
}
