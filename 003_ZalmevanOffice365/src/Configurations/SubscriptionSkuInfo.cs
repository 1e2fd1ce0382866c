/*
 * Loads a map of SKU names to display strings from SubscriptionSKU.json via the Office365 plugin;
 * the static constructor fills Items once, before the class is first used.
 */
using System.Collections.Generic;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Configurations
{
    public class SubscriptionSkuInfo
    {
        public static Dictionary<string, string> Items;

        static SubscriptionSkuInfo()
        {
            Initialize();
        }

        private static void Initialize()
        {
            Log.Info($"Loading {nameof(SubscriptionSkuInfo)}...");
            Items = Plugin.Office365.ReadConfigFile<Dictionary<string,string>>("SubscriptionSKU.json");
        }

        public static string Get(string skuName)
        {
            if (Items.ContainsKey(skuName))
            {
                return Items[skuName];
            }

            // Names missing from the map fall back to the name itself with underscores turned into
            // spaces, so "A_B" becomes "A B".
            return skuName.Replace("_", " ");
        }
    }
}
