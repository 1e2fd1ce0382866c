using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Persistence;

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
                    if (grantedFeature == null || GlobalFeaturePacks.GetFeaturePriorityLevel(feature) > GlobalFeaturePacks.GetFeaturePriorityLevel(grantedFeature))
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

        /// <summary>
        /// Items ("serviceId/type/id") that the active pack of each product holds, by product name;
        /// filled by StoreAvailableItemsByPack.
        /// </summary>
        public static Dictionary<string, Dictionary<string, ProductItem>> AvailableItemsByProduct = new Dictionary<string, Dictionary<string, ProductItem>>();

        /// <summary>
        /// Per product id, the highest of its editions; and the pack id of each edition pack, by
        /// pack name. Both read from the edition packs by LoadDefaultProps.
        /// </summary>
        private static Dictionary<int, int> HigherEditionByProduct = new Dictionary<int, int>();
        private static Dictionary<string, int> PackIdsByPackName = new Dictionary<string, int>();

        /// <summary>
        /// The pack type of each capability pack (such as "manage"), by its name, as the
        /// capability license components define them.
        /// </summary>
        public static Dictionary<string, int> PackTypeIds
        {
            get
            {
                var packTypeIds = new Dictionary<string, int>();
                foreach (var licenseComponent in LicenseComponent.ItemByName.Values.ToList())
                {
                    if (licenseComponent != null && licenseComponent.isCapabilityPack && !string.IsNullOrEmpty(licenseComponent.packName))
                        packTypeIds[licenseComponent.packName] = (int)licenseComponent.packType;
                }
                return packTypeIds;
            }
        }

        /// <summary>
        /// Reads what the checks below need from the edition packs, once they are loaded.
        /// </summary>
        public static void LoadDefaultProps()
        {
            try
            {
                var higherEditionByProduct = new Dictionary<int, int>();
                var packIdsByPackName = new Dictionary<string, int>();
                foreach (var editionPack in DBService.FetchDatabaseItems<EditionPacks>())
                {
                    if (editionPack.packType == 0 && editionPack.editionId != (int)LicenseEdition.Trial
                        && (!higherEditionByProduct.TryGetValue(editionPack.productId, out var edition) || editionPack.editionId > edition))
                        higherEditionByProduct[editionPack.productId] = editionPack.editionId;
                    if (!string.IsNullOrEmpty(editionPack.editionName) && !packIdsByPackName.ContainsKey(editionPack.editionName))
                        packIdsByPackName[editionPack.editionName] = editionPack.packId;
                }
                HigherEditionByProduct = higherEditionByProduct;
                PackIdsByPackName = packIdsByPackName;
                Log.Info($"License props loaded for {higherEditionByProduct.Count} products and {packIdsByPackName.Count} packs");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error while loading the license props");
            }
        }

        /// <summary>
        /// The highest edition the product is sold in (that of its top edition pack); an item that no
        /// edition pack holds needs it. A product with no edition pack gets the highest ordered
        /// edition.
        /// </summary>
        public static int GetHigherEdition(int productId)
        {
            return HigherEditionByProduct.TryGetValue(productId, out var edition) ? edition : (int)LicenseEdition.ProPlus;
        }

        /// <summary>
        /// The pack id of the edition pack of that name; 0 for an unknown name.
        /// </summary>
        public static long GetPackIdEnumByPackName(string packName)
        {
            return !string.IsNullOrEmpty(packName) && PackIdsByPackName.TryGetValue(packName, out var packId) ? packId : 0;
        }

        /// <summary>
        /// The trial pack of a capability stands for its highest edition (Pro Plus) and the other
        /// way round; any other pack is equivalent only to itself.
        /// </summary>
        public static LicensePacksEnums GetEquivalentPackId(LicensePacksEnums packId)
        {
            long id = (long)packId;
            long equivalentId = id % 100 == 99 ? id - 99 + 3 : id % 100 == 3 ? id - 3 + 99 : id;
            return Enum.IsDefined(typeof(LicensePacksEnums), (int)equivalentId) ? (LicensePacksEnums)(int)equivalentId : packId;
        }

        /// <summary>
        /// Collects, for every product, the items that the capability packs of its active pack
        /// hold.
        /// </summary>
        public static void StoreAvailableItemsByPack()
        {
            try
            {
                var productPacks = GlobalLicenseDetails.Get()?.AllProductLicensePacks;
                if (productPacks == null) return;
                var availableItemsByProduct = new Dictionary<string, Dictionary<string, ProductItem>>();
                foreach (var productPack in productPacks)
                {
                    var productItems = new Dictionary<string, ProductItem>();
                    if (productPack.Value != null)
                    {
                        foreach (var packItems in productPack.Value.GetAvailablePackItems().Values)
                        {
                            foreach (var item in packItems)
                                productItems.TryAdd(item.Key, item.Value);
                        }
                    }
                    availableItemsByProduct[productPack.Key] = productItems;
                    Log.Info($"{productPack.Key} - {productItems.Count} items available in the active pack");
                }
                AvailableItemsByProduct = availableItemsByProduct;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error while storing the available items by pack");
            }
        }

        public static bool IsItemAvailableInActivePack(string key, string productName)
        {
            return AvailableItemsByProduct.TryGetValue(productName, out var items) && items.ContainsKey(key);
        }

        /// <summary>
        /// The add-on that holds the item ("serviceId/type/id"), and whether that add-on may be used
        /// now: in the active pack, in its trial, or enabled by tokens. No add-on gives ("", false).
        /// </summary>
        public static (string addOnId, bool isAllowed) GetItemAvailableAddon(string key, int productId)
        {
            try
            {
                var itemsByAddOn = GlobalProductItems.Get()?.ItemsAllowedByAddOnsByProduct;
                if (itemsByAddOn != null && itemsByAddOn.TryGetValue(productId, out var addOnItems))
                {
                    foreach (var addOnItem in addOnItems)
                    {
                        if (addOnItem.Value == null || !addOnItem.Value.Contains(key)) continue;
                        var addOn = ComputedLicenseDetails.GetByProduct(GlobalProductItems.GetAppName(productId)).Values
                            .Where(lc => lc.hasAddOn).SelectMany(lc => lc.addOns).FirstOrDefault(a => a.id == addOnItem.Key);
                        bool isAllowed = addOn != null && (addOn.isInActivePack || addOn.hasActiveTrial || addOn.CanConsumeTokens);
                        return (addOnItem.Key, isAllowed);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Error while getting the add-on of {key}");
            }
            return ("", false);
        }

        /// <summary>
        /// The catalogued item of the product (serviceId -1: the product of the current call); null
        /// when the product has no such item.
        /// </summary>
        public static ProductItem GetReportItem(int type, int id, int serviceId = -1)
        {
            int productId = serviceId <= 0 ? GlobalProductItems.GetActiveAppId() : serviceId;
            return GetReportItem($"{productId}/{type}/{id}");
        }

        public static ProductItem GetReportItem(string key)
        {
            try
            {
                if (string.IsNullOrEmpty(key)) return null;
                var productName = GlobalProductItems.GetAppName(Convert.ToInt32(key.Split('/')[0]));
                var itemsByProduct = GlobalProductItems.Get()?.GlobalProductItemsByPacks;
                if (itemsByProduct != null && itemsByProduct.TryGetValue(productName, out var items) && items.TryGetValue(key, out var item))
                    return item;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Error while getting the item {key}");
            }
            return null;
        }

        /// <summary>
        /// True only when the item is catalogued and its product's licence allows it.
        /// </summary>
        public static bool CheckIsProductItemAllowed(int id, int type, int serviceId = -1)
        {
            return GetReportItem(type, id, serviceId)?.isAllowed == true;
        }

        /// <summary>
        /// A feature (dotted path for sub-features, "feature.subFeature") as the product's editions
        /// offer it: which pack and edition hold it. It grants nothing by itself. Null when no
        /// edition of the product holds it.
        /// </summary>
        public static FeaturePack GetFeaturePackFromGlobalFeatures(string featureKey, int serviceId = -1)
        {
            try
            {
                int productId = serviceId <= 0 ? GlobalProductItems.GetActiveAppId() : serviceId;
                if (string.IsNullOrEmpty(featureKey) || !GlobalFeaturePacks.GlobalFeaturesByProduct.TryGetValue(productId, out var features))
                    return null;
                string[] keyParts = featureKey.Trim().Split('.');
                if (!features.TryGetValue(keyParts[0], out var feature)) return null;
                foreach (var keyPart in keyParts.Skip(1))
                {
                    if (feature.featureIncludes == null || !feature.featureIncludes.TryGetValue(keyPart, out feature) || feature == null)
                        return null;
                }
                return feature;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Error while getting the global feature {featureKey}");
            }
            return null;
        }

        /// <summary>
        /// Whether the active pack holds capability packs of that capability in an edition other
        /// than its own.
        /// </summary>
        public static bool IsCapabilityEditionsDiffer(PackCapability capability)
        {
            var activePack = GetActiveProductPack();
            return activePack.includedPacks != null && activePack.includedPacks.Values
                .Any(pack => pack != null && pack.packType == (int)capability && pack.edition != activePack.edition);
        }

        /// <summary>
        /// Whether the active pack grants the management feature.
        /// </summary>
        public static bool CheckIsManagementFeatureAllowed(string featureName)
        {
            return CheckIsFeatureAllowed(featureName);
        }

        /// <summary>
        /// Sends the expiry notice for the products whose trial (isTrial) or licence has ended.
        /// </summary>
        public static void TrialExpiredNotification(bool isTrial)
        {
            try
            {
                var expiredProducts = new HashSet<string>(AddOn.TrialExpiredAddOnProducts);
                foreach (var productLCs in ComputedLicenseDetails.Get().LCsByProduct)
                {
                    if (productLCs.Value.TryGetValue(ProductLicenseComponents.ProductTrialPackName, out var productTrial) && productTrial.expired)
                        expiredProducts.Add(productLCs.Key);
                }
                ExpiryNotificationManager.Execute(false, isTrial, expiredProducts);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error while sending the expiry notification");
            }
        }
    }
}
