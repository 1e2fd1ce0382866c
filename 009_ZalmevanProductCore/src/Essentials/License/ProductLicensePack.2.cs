/*
 * Builds a customer's active license from purchase JSON and answers availability questions across
 * all the packs it includes. The constructor resolves purchase units into a pack description in
 * GetActiveProductPack, round-trips it through JSON, and copies it onto itself. It then expands
 * each selectionRule filter into a LicenseCapabilityPack with GetIncludedPacks, which also
 * collects the combined bitmask and the ids of included packs. Edition rows are read from the
 * local table by GetEditionPackFromLocal, and GetEditionPackFromDB asks the license host first and
 * falls back to it. The query methods fill includedPacks lazily when it is null and return false
 * or empty results on error.
 */
namespace Zalmevan.ProductCore.Essentials.License
{
    using Zalmevan.Common.Extensions;
    using Zalmevan.Common.Utils;
    using Zalmevan.Configurations;
    using Zalmevan.Configurations.Entities;
    using Zalmevan.ProductCore.AppEnvironment;
    using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
    using Zalmevan.ProductCore.Persistence;
    using NHibernate.Criterion;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using static Zalmevan.ProductCore.AppEnvironment.AppConfig;

    public class ProductLicensePack
    {
        /// <summary>
        /// Union of the inclusivePackIds of every included pack, kept without duplicates by
        /// GetIncludedPacks.
        /// </summary>
        public List<LicensePacksEnums> inclusivePackIds { get; set; } = new List<LicensePacksEnums>();
        public string productName { get; set; }
        public string packName { get; set; }
        public int bitMaskId { get; set; }
        public string packDisplayName { get; set; }
        public int edition { get; set; }
        public int noOfYears { get; set; }
        public int tokens { get; set; }
        public Dictionary<string, int> usageFactors { get; set; }
        public DateTime startDate { get; set; }
        public DateTime endDate { get; set; }
        public bool isTrial { get; set; }
        public bool isLicensed { get; set; }
        public bool isTrialExpired { get; set; }
        public List<Dictionary<string, object>> selectionRule { get; set; }
        public Dictionary<string, LicenseCapabilityPack> includedPacks { get; set; }
        public List<List<Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportRule>> packRule { get; set; }
        /// <summary>
        /// The packInfo constructor argument, or the purchase JSON itself when that argument is
        /// empty; currentInfo always holds the purchase JSON.
        /// </summary>
        public string packInfo { get; set; }
        public string currentInfo { get; set; }
        /// <summary>
        /// OR of the getPackMask results of all included packs. It only accumulates, because
        /// GetIncludedPacks ORs into the existing value.
        /// </summary>
        public long activeLicenseMask { get; set; }

        public ProductLicensePack()
        {

        }
        /// <summary>
        /// The order matters. AssignProperties overwrites every public property, so the assignments
        /// that follow it must come after it. GetIncludedPacks needs the selectionRule that
        /// AssignProperties has just copied in.
        /// </summary>
        public ProductLicensePack(string purchaseUnits, string packInfo = "")
        {
            // purchaseUnits is the json holding the purchased or trial license details
            var PurchaseUnits = purchaseUnits.DeserializeFromJson<PurchaseUnits>();
            // The active pack comes back as JSON and is deserialized into a separate instance,
            // whose property values are then copied onto this one.
            AssignProperties(this, GetActiveProductPack(PurchaseUnits).DeserializeFromJson<ProductLicensePack>());
            includedPacks = GetIncludedPacks();
            if(AppConfig.IsInternalLicense)
            {
                foreach(var pack in includedPacks)
                {
                    pack.Value.ReplaceInternalFeaturePack();
                }
            }
            this.packInfo = packInfo == "" ? purchaseUnits : packInfo;
            this.currentInfo = purchaseUnits;
            usageFactors = PurchaseUnits.usageFactors; // usage factor is the total limit of the feature
            tokens = PurchaseUnits.tokensPurchased;
        }

        public ProductLicensePack(EditionPacks editionPacksItem)
        {
            selectionRule = editionPacksItem.selectionRule.DeserializeFromJson<List<Dictionary<string, object>>>();
            packRule = editionPacksItem.packRule.DeserializeFromJson<List<List<Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportRule>>>();
            edition = editionPacksItem.editionId;
            packName = editionPacksItem.editionName;
            packDisplayName = editionPacksItem.packDisplayName;
        }

        /// <summary>
        /// Two purchase shapes are merged. A packName selects an edition row, whose selectionRule
        /// is kept. A packs dictionary replaces selectionRule with one filter per entry: its key is
        /// the packType and its value is the editionId. If the edition lookup leaves packName
        /// empty, the purchased name is used, or "CustomEdition" when none was given, and the
        /// display name becomes "Custom Edition". An exception leaves the defaults filled so far
        /// and still returns JSON.
        /// </summary>
        public static string GetActiveProductPack(PurchaseUnits purchasedUnits)
        {
            var activePurchaseUnits = new ProductLicensePack(); // contains default values
            try
            {
                // if pack is present
                if (!purchasedUnits.packName.IsNullOrEmpty())
                {
                    var filters = new Dictionary<string, object>
                    {
                        { "productId", GlobalProductItems.ProductIdsByName[purchasedUnits.productName] },
                        { "editionName", purchasedUnits.packName }
                    };

                    activePurchaseUnits = new ProductLicensePack(GetEditionPackFromLocalCache(filters));
                }
                // if packs are present
                if (purchasedUnits.packs != null)
                {
                    var Rules = new List<Dictionary<string, object>>();
                    // packs must really be a Dictionary<string, object>; any other runtime type
                    // throws here and falls to the catch, leaving selectionRule unset.
                    foreach (var packItems in (Dictionary<string, object>)purchasedUnits.packs)
                    {
                        var aPack = new Dictionary<string, object>()
                        {
                            {"productId", GlobalProductItems.ProductIdsByName[purchasedUnits.productName] },
                            {"packType", packItems.Key },
                            {"editionId", packItems.Value }
                        };
                        Rules.Add(aPack);
                    }
                    // selection rules which pack to use
                    activePurchaseUnits.selectionRule = Rules;
                }

                activePurchaseUnits.productName = purchasedUnits.productName;
                activePurchaseUnits.noOfYears = purchasedUnits.noOfYear;
                if (activePurchaseUnits.packName.IsNullOrEmpty())
                {
                    activePurchaseUnits.packName = (purchasedUnits.packName == null) ? "CustomEdition" : purchasedUnits.packName;
                    activePurchaseUnits.packDisplayName = "Custom Edition";
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return activePurchaseUnits.ToJsonString();
        }

        /// <summary>
        /// Reflection copy of every public property, nulls included, so the target loses whatever
        /// values it held before.
        /// </summary>
        private static void AssignProperties(ProductLicensePack target, ProductLicensePack source)
        {
            PropertyInfo[] sourceProperties = source.GetType().GetProperties();

            foreach (PropertyInfo sourceProperty in sourceProperties)
            {
                object valueToAssign = sourceProperty.GetValue(source);
                sourceProperty.SetValue(target, valueToAssign);
            }
        }

        /// <summary>
        /// Posts the filters to the license host. A null deserialized response falls back to the
        /// local table. If the request or the deserialization throws, the empty EditionPacks
        /// created at the start is returned.
        /// </summary>
        public static EditionPacks GetEditionPackFromDB(Dictionary<string, object> filters)
        {
            var response = new EditionPacks();
            try
            {
                var editionResponse = HttpUtil.Post(WebSiteLink.licenseHost + "api/license/website/v3/getEditionSelectionPack", null, null, filters);
                response = editionResponse.DeserializeFromJson<EditionPacks>();
                Log.Info(response?.editionName + " Edition Source get from DB Successfully.");
                if (response == null)
                {
                    response = GetEditionPackFromLocal(filters);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return response;
        }

        public static EditionPacks GetEditionPackFromLocalCache(Dictionary<string, object> filters)
        {
            var response = new EditionPacks();
            try
            {
                response = GetEditionPackFromLocal(filters);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return response;
        }

        /// <summary>
        /// Each selectionRule entry is used as a lookup filter for one edition row. Packs are keyed
        /// by packName, so a later pack with a name already present is skipped, although the log
        /// line still reports it. Each new pack gets its migrated features, adds its mask into
        /// activeLicenseMask and adds its inclusive ids. A null selectionRule throws, which the
        /// catch turns into an empty result with the mask unchanged.
        /// </summary>
        public Dictionary<string, LicenseCapabilityPack> GetIncludedPacks()
        {
            var featurePack = new Dictionary<string, LicenseCapabilityPack>();
            try
            {
                var mask = 0L;
                foreach (var selectedPack in selectionRule)
                {
                    var pack = new LicenseCapabilityPack(GetEditionPackFromLocalCache(selectedPack));
                    if (pack != null)
                    {
                        if (!featurePack.ContainsKey(pack.packName))
                        {
                            pack.migratedFeatures = LicenseMigrationHandler.GetMigratedFeatures(pack.packId);
                            mask |= pack.getPackMask();
                            featurePack.Add(pack.packName, pack);
                            inclusivePackIds = inclusivePackIds.Concat(pack.inclusivePackIds).Distinct().ToList();
                        }
                        Log.Info(pack.packName + " included in ActiveLicensePack");
                    }
                }
                activeLicenseMask |= mask;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return featurePack;
        }

        /// <summary>
        /// Maps each included pack name to the items its rules select. The same item can appear
        /// under several packs.
        /// </summary>
        public Dictionary<string, Dictionary<string, ProductItem>> GetAvailablePackItems()
        {
            var availableItems = new Dictionary<string, Dictionary<string, ProductItem>>(); //PackName, PackItems
            try
            {
                if (includedPacks == null)
                {
                    includedPacks = this.GetIncludedPacks();
                }
                foreach (var thisPack in includedPacks)
                {
                    var packItems = thisPack.Value.ExtractItemsFromRule();
                    availableItems.Add(thisPack.Key, packItems);
                    Log.Info(thisPack.Key + " - Extracted " + packItems.Count + " Items");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return availableItems;
        }
        /// <summary>
        /// The EditionPacks constructor never sets includedPacks, so the null check is always true
        /// here and the packs are resolved from the trial row's selectionRule.
        /// </summary>
        public static ProductLicensePack GetTrialPack(LicensePacksEnums editionId, string productName)
        {
            var thisPack = new ProductLicensePack();
            try
            {
                var filters = new Dictionary<string, object>
                    {
                        { "productId", GlobalProductItems.ProductIdsByName[productName] },
                        {"packType", (int)LicensePackType.planPack  },
                        {"editionId", editionId  }
                    };

                thisPack = new ProductLicensePack(GetEditionPackFromLocalCache(filters));
                if (thisPack.includedPacks == null)
                {
                    thisPack.includedPacks = thisPack.GetIncludedPacks();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return thisPack;
        }

        /// <summary>
        /// Builds an AND of equality filters and returns the first matching row, or an empty
        /// EditionPacks when nothing matches or an error occurs. editionName is compared as a
        /// string. A packType found as a key in PackTypeIds is translated to its id; any other
        /// value, including enum values such as editionId, goes through Convert.ToInt32.
        /// </summary>
        public static EditionPacks GetEditionPackFromLocal(Dictionary<string, object> filters)
        {
            EditionPacks editionPacks = new EditionPacks();
            try
            {
                var andConditions = new Conjunction();

                foreach (var filter in filters)
                {
                    if (filter.Key == "editionName")
                    {
                        andConditions.Add(Restrictions.Eq(filter.Key, filter.Value.ToString()));
                    }
                    else if (filter.Key == "packType")
                    {
                        if (LicenseManagement.PackTypeIds.ContainsKey(filter.Value.ToString()))
                        {
                            andConditions.Add(Restrictions.Eq(filter.Key, LicenseManagement.PackTypeIds[filter.Value.ToString()]));
                        }
                        else
                        {
                            andConditions.Add(Restrictions.Eq(filter.Key, Convert.ToInt32(filter.Value)));
                        }
                    }
                    else
                    {
                        andConditions.Add(Restrictions.Eq(filter.Key, Convert.ToInt32(filter.Value)));
                    }
                }
                var response = DBService.FetchDatabaseFirstItem<EditionPacks>(andConditions);
                if (response != null)
                {
                    editionPacks = response;
                    Log.Info($"Get {filters.ToJsonString()} - {response.editionName} Edition from - loc table");
                }
                else
                {
                    Log.Info("Not Found - " + filters.ToJsonString());
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error while getting pack from table. Passed filters: " + (filters != null ? filters.ToJsonString() : null));
            }

            return editionPacks;
        }
        /// <summary>
        /// Adds a "customPack" entry to includedPacks only when productSettings has a features
        /// config for this product, taking its features from GetAvailableFeaturesInTrial. A second
        /// call, or a null includedPacks, throws on Add and is only logged.
        /// </summary>
        public void GetCustomizedPack(ProductSettings productSettings)
        {
            try
            {
                var includeCustomPack = new LicenseCapabilityPack
                {
                    packName = "customPack",
                    packDisplayName = "Customized Pack",
                    productId = GlobalProductItems.ProductIdsByName[this.productName],
                    edition = 49
                };
                var flag = false;
                if (productSettings != null)
                {
                    var Config = productSettings.featuresConfig;
                    if (Config.ContainsKey(this.productName))
                    {
                        includeCustomPack.includedFeatures = Config[this.productName].GetAvailableFeaturesInTrial();
                        flag = true;
                    }
                }
                if (flag)
                {
                    includedPacks.Add(includeCustomPack.packName, includeCustomPack);
                    Log.Info("Customized pack included as features config found in customConfig!");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        /// <summary>
        /// Checks in this order: inclusivePackIds, then the packId of each included pack, then both
        /// of those again for the equivalent id from LicenseManagement. Unlike the methods below,
        /// it does not load includedPacks when it is null.
        /// </summary>
        public bool checkIsPackAvailable(LicensePacksEnums packId)
        {
            var isAvailable = false;
            try
            {
                isAvailable = inclusivePackIds.Contains(packId);

                if (!isAvailable)
                {
                    isAvailable = includedPacks?.Any(pack => pack.Value.packId == (int)packId) == true;
                }

                if (!isAvailable)
                {
                    var equivalentPackId = LicenseManagement.GetEquivalentPackId(packId);
                    isAvailable = inclusivePackIds.Contains(equivalentPackId);
                    if (!isAvailable)
                    {
                        isAvailable = includedPacks?.Any(pack => pack.Value.packId == (int)equivalentPackId) == true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Error while checking {packId}");
            }
            return isAvailable;
        }
        /// <summary>
        /// True as soon as any included pack lists the add-on name.
        /// </summary>
        public bool IsAddOnAvailable(string addOnPackName)
        {
            var isAvailable = false;
            try
            {
                if (includedPacks == null)
                {
                    includedPacks = this.GetIncludedPacks();
                }
                foreach (var pack in this.includedPacks)
                {
                    if (pack.Value.IsAddOnAvailable(addOnPackName))
                    {
                        isAvailable = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return isAvailable;
        }

        /// <summary>
        /// Returns true on the first pack whose rule says allowed; any other status moves on to the
        /// next pack. With no packs, or after an exception, the answer is false.
        /// </summary>
        public bool CheckIsItemAllowed(string RuleKey, string modelName, int ItemId)
        {
            try
            {
                if (includedPacks == null)
                {
                    includedPacks = this.GetIncludedPacks();
                }
                foreach (var pack in this.includedPacks)
                {
                    var result = pack.Value.CheckIsItemAllowedByRule(RuleKey, modelName, ItemId);
                    if (result == AllowedStatusEnums.allowed)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }
    }
}
