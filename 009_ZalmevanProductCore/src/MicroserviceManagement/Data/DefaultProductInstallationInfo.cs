/*
 * Pairs a default installation product id with its list of sub-product ids.
 */
using System.Collections.Generic;

namespace Zalmevan.ProductCore.MicroserviceManagement.Data
{
    public class DefaultProductInstallationInfo
    {
        public int DefaultInstallationProductId;
        public List<int> subProductIds;
    }
}
