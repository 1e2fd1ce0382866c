/*
 * Holds a process-wide, in-memory store of arbitrary objects, keyed first by a context string and
 * then by service id. Set creates a context's inner map on first use, and both writes and the
 * two-argument Get lock that map.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;

namespace Zalmevan.ProductCore.MicroserviceManagement.Data
{
    public class MicroserviceLogicalData
    {

        public static ConcurrentDictionary<string, Dictionary<int, object>> Data = new ConcurrentDictionary<string, Dictionary<int, object>>();

        public static Dictionary<int, object> Get(string context)
        {
            if (Data.ContainsKey(context)) return Data[context];
            else return null;
        }
        /// <summary>
        /// Returns null when the context or the service id is absent, and also when null was
        /// stored, so callers cannot tell these cases apart.
        /// </summary>
        public static object Get(string context, int serviceId)
        {

            var productData = Get(context);
            if (productData != null)
            {
                lock (productData)
                {
                    if (productData.ContainsKey(serviceId))
                    {
                        return productData[serviceId];
                    }
                }
            }
            return null;

        }
        public static void Set(string context,int serviceId, object _data)
        {
            // The inner Dictionary is not thread-safe even though the outer map is, so access to it is locked.
            var map = Data.GetOrAdd(context, _ => new Dictionary<int, object>());
            lock (map)
            {
                // Overwrites any earlier value for that service id.
                map[serviceId] = _data;
            }
        }
    }
}
