/*
 * Keeps a static, process-wide registry of AdditionalInfo entries, keyed first by item name and
 * then by parameter name, with both keys lowered by ToLower so lookups ignore case. Add registers
 * an entry, IsAvailable checks whether an item and parameter pair exists, and GetUniqueId returns
 * that entry's uniqueIdentifier.
 */
using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Function.Dependency
{
    public class AdditionalInfo
    {
        public string itemName
        {
            get; set;
        }


        public string paramName
        {
            get; set;
        }

        public string displayName
        {
            get; set;
        }

        public string uniqueIdentifier
        {
            get; set;
        }

        public static Dictionary<string, Dictionary<string, AdditionalInfo>> additionalInfoConfig = new();

        public static void Add(AdditionalInfo additionalInfo)
        {
            // The inner dictionary for an item is created on its first entry, so later parameters
            // of the same item go into the same map.
            if (!additionalInfoConfig.ContainsKey(additionalInfo.itemName.ToLower()))
                additionalInfoConfig[additionalInfo.itemName.ToLower()] = new();
            // Dictionary.Add throws ArgumentException when the same parameter name, in any casing,
            // is added twice under one item.
            additionalInfoConfig[additionalInfo.itemName.ToLower()].Add(additionalInfo.paramName.ToLower(), additionalInfo);
            Log.Info("dynamicUserConfig:" + additionalInfoConfig[additionalInfo.itemName.ToLower()].Values.ToString());//No I18N
        }

        public static bool IsAvailable(string itemName, string paramName)
        {

            try
            {
                // A missing item or parameter key throws KeyNotFoundException, and a null argument
                // throws on ToLower; both are caught below and give false.
                AdditionalInfo additionalInfo = additionalInfoConfig[itemName.ToLower()][paramName.ToLower()];
                if (additionalInfo == null)
                    return false;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string GetUniqueId(string itemName, string paramName)
        {
            if (IsAvailable(itemName, paramName))
            {
                // The lookup runs again after IsAvailable has confirmed the key, so a pair that is
                // not registered returns null instead of throwing.
                return additionalInfoConfig[itemName.ToLower()][paramName.ToLower()].uniqueIdentifier;
            }
            return null;
        }
    }
}
