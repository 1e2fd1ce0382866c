/*
 * Holds licence state: installed service IDs, and enabled service IDs nested by scope type, then
 * scope ID.
 */
using System.Collections.Generic;

namespace Zalmevan.ProductCore.MicroserviceManagement
{
    public class MicroserviceLicenseDetail
    {
        public HashSet<int> installedServices = new HashSet<int>();
        public Dictionary<int, Dictionary<int, HashSet<int>>> enabledServiceByScopeId = new Dictionary<int, Dictionary<int, HashSet<int>>>();
    }
}
