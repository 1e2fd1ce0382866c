/*
 * Keeps subscription SKUs, loaded row by row through Prepare, in static lookups by SKU id and by
 * part number, and turns either key into a friendly name, falling back to the key itself.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Configurations
{
    public class SubscriptionInfo
    {
        private static Dictionary<string, SubscriptionInfo> infoByName = new Dictionary<string, SubscriptionInfo>();
        private static Dictionary<Guid, SubscriptionInfo> infoById = new Dictionary<Guid, SubscriptionInfo>();

        public virtual Guid SkuId { get; set; }
        public virtual string SkuPartNumber { get; set; }
        public virtual string SubscriptionFriendlyName { get; set; }

        public static bool Prepare(SubscriptionInfo info)
        {
            try
            {
                // A repeated id or part number replaces the earlier row.
                infoById[info.SkuId] = info;
                infoByName[info.SkuPartNumber] = info;
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, info.ToJsonString());
            }

            return false;
        }

        public static string GetFriendlyName(Guid subscriptionId)
        {
            if (!infoById.ContainsKey(subscriptionId))
            {
                var subscriptionIdValue = subscriptionId.ToString();
                // Records the unknown SKU as a new subscription before returning its id as text.
                DataDiscoveryHandler.SaveDiscoveredData(typeof(SubscriptionInfo).FullName ?? "", subscriptionIdValue, Purpose.NewSubscription, ProductName.Office365.ToString(), FeatureName.Common.ToString());
                return subscriptionIdValue;
            }
            return infoById[subscriptionId].SubscriptionFriendlyName;
        }

        /// <summary>
        /// Despite the parameter name, this looks up SkuPartNumber values; an unknown one is
        /// returned unchanged and not recorded.
        /// </summary>
        public static string GetFriendlyName(String servicePlanName)
        {
            return infoByName.ContainsKey(servicePlanName) ? infoByName[servicePlanName].SubscriptionFriendlyName : servicePlanName;
        }
    }
}
