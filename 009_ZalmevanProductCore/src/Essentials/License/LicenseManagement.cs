using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.License
{
    /// <summary>
    /// The licence checks that the rest of the product asks: which pack a product runs under, and
    /// whether a feature or an item is allowed in it. Every check reads the packs that
    /// GlobalLicenseDetails prepared; where no pack grants something, or anything goes wrong while
    /// looking, the answer is "not allowed".
    /// </summary>
    public class LicenseManagement
    {
        /// <summary>
        /// The product's active pack. Without a name, the product of the current call
        /// (GlobalProductItems.GetActiveAppName). A product with no prepared pack gets an empty,
        /// unlicensed pack, which includes nothing.
        /// </summary>
        public static ProductLicensePack GetActiveProductPack(string productName = null)
        {
            try
            {
                if (string.IsNullOrEmpty(productName))
                    productName = GlobalProductItems.GetActiveAppName();

                var packs = GlobalLicenseDetails.Get()?.AllProductLicensePacks;
                if (packs != null && packs.TryGetValue(productName, out var activePack) && activePack != null)
                    return activePack;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Error while getting the active pack of {productName}");
            }
            return new ProductLicensePack
            {
                productName = productName,
                includedPacks = new Dictionary<string, LicenseCapabilityPack>()
            };
        }

        /// <summary>
        /// The feature as the product's active pack grants it; subFeature, when given, is looked up
        /// below the feature ("feature.subFeature"). When several capability packs hold the
        /// feature, the one that grants most is taken (FeaturePack.GetFeaturePriorityLevel). A
        /// feature that no pack holds comes back denied, with no free use. productId -1 means the
        /// product of the current call.
        /// </summary>
        public static FeaturePack GetFeaturePack(string featureName, string subFeature = "", int productId = -1)
        {
            var featureKey = string.IsNullOrEmpty(subFeature) ? featureName : featureName + "." + subFeature;
            FeaturePack grantedFeature = null;
            try
            {
                var productName = productId == -1 ? GlobalProductItems.GetActiveAppName() : GlobalProductItems.GetAppName(productId);
                var includedPacks = GetActiveProductPack(productName).includedPacks ?? new Dictionary<string, LicenseCapabilityPack>();
                foreach (var capabilityPack in includedPacks.Values)
                {
                    var feature = capabilityPack?.GetFeatureFromPack(featureKey);
                    if (feature == null) continue;
                    if (grantedFeature == null || FeaturePack.GetFeaturePriorityLevel(feature) > FeaturePack.GetFeaturePriorityLevel(grantedFeature))
                        grantedFeature = feature;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Error while getting the feature {featureKey}");
                grantedFeature = null;
            }
            return grantedFeature ?? new FeaturePack(0, featureKey, featureKey, freeLimit: 0, isAllowed: false, isPartiallyAllowed: false);
        }

        /// <summary>
        /// True only when the active pack grants the feature (and the sub-feature, when given).
        /// </summary>
        public static bool CheckIsFeatureAllowed(string featureName, string subFeature = "", int productId = -1)
        {
            return GetFeaturePack(featureName, subFeature, productId).isAllowed;
        }

        /// <summary>
        /// Checks a sub-feature of a feature already looked up; an empty subFeature checks the
        /// feature itself. A missing feature or sub-feature is not allowed.
        /// </summary>
        public static bool CheckIsFeatureAllowed(FeaturePack featurePack, string subFeature = "")
        {
            if (featurePack == null) return false;
            if (string.IsNullOrEmpty(subFeature)) return featurePack.isAllowed;

            FeaturePack feature = featurePack;
            foreach (var keyPart in subFeature.Trim().Split('.'))
            {
                if (feature.featureIncludes == null || !feature.featureIncludes.TryGetValue(keyPart, out feature) || feature == null)
                    return false;
            }
            return feature.isAllowed;
        }

        /// <summary>
        /// Allowed with no limit: granted and not only in part.
        /// </summary>
        public static bool CheckIsFeatureCompletelyAllowed(string featureName, string subFeature = "", int productId = -1)
        {
            var feature = GetFeaturePack(featureName, subFeature, productId);
            return feature.isAllowed && !feature.isPartiallyAllowed;
        }

        /// <summary>
        /// Whether an item (of ruleType, e.g. "column") is allowed by the rules of the active pack's
        /// capability packs; allowed as soon as one pack allows it.
        /// </summary>
        public static bool CheckIsItemAllowedByRuleInActivePack(string ruleType, string modelName, int itemId = 0)
        {
            return GetActiveProductPack().CheckIsItemAllowed(ruleType, modelName, itemId);
        }

        /// <summary>
        /// Whether the product's active pack includes the capability pack of that name (such as
        /// "manage") at an edition above the free one, bought or in trial.
        /// </summary>
        public static bool IsCapabilityActivated(string packName, int productId)
        {
            try
            {
                var includedPacks = GetActiveProductPack(GlobalProductItems.GetAppName(productId)).includedPacks;
                return includedPacks != null && includedPacks.TryGetValue(packName, out var capabilityPack) && capabilityPack != null
                       && capabilityPack.edition != (int)LicensePacksEnums.FreePack;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Error while checking the capability {packName} of {productId}");
            }
            return false;
        }
    }
}
