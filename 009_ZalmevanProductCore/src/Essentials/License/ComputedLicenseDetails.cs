using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Essentials.Caching;

namespace Zalmevan.ProductCore.Essentials.License
{
    /// <summary>
    /// The licence state worked out for this installation: the licence that the licence host gave
    /// (details and dates) and the licence components of every product (LCsByProduct), whose trial
    /// and licence dates are refreshed from the product settings and the purchased packs. A single
    /// instance, kept in the cache under "Computed-License-Details". Nothing here grants a licence:
    /// the components are licensed only through the purchased details that GlobalLicenseDetails
    /// loads, and trials only through the trial dates in the product settings.
    /// </summary>
    public class ComputedLicenseDetails
    {
        private static string persistentCacheKey = "Computed-License-Details";
        private static ComputedLicenseDetails _this = null;
        private static readonly object _lock = new object();

        /// <summary>
        /// Raised when something changed that the portal has to recompute (it asks
        /// checkLicenseRecomputationNeeded and then calls recomputeLicense); FetchAndCompute clears it.
        /// </summary>
        public static bool needRecompute = false;

        /// <summary>
        /// Who started the next automatic trial; LicenseComponent.StartTrialV2 takes it over and
        /// clears it.
        /// </summary>
        public static string autoTrialInitiatedBy = "";

        /// <summary>
        /// The components registered without a product (the product trial), by pack name.
        /// </summary>
        public static Dictionary<string, LicenseComponent> LicenseComponents => Get().licenseComponents;

        public Dictionary<string, LicenseComponent> licenseComponents { get; set; } = new Dictionary<string, LicenseComponent>();
        public Dictionary<string, Dictionary<string, LicenseComponent>> LCsByProduct { get; set; } = new Dictionary<string, Dictionary<string, LicenseComponent>>();
        public LicenseDetails details { get; set; }
        public DateTime licenseStartDate { get; set; }
        public DateTime licenseEndDate { get; set; }
        public bool licenseActivated { get; set; }
        public bool isExpired { get; set; }
        public bool isRevoked { get; set; }

        /// <summary>
        /// The active pack of the product of the current call.
        /// </summary>
        [JsonIgnore]
        public ProductLicensePack activeLicensePack => LicenseManagement.GetActiveProductPack();

        public static void Initialize()
        {
            lock (_lock)
            {
                if (_this != null) return;
                try
                {
                    if (CacheManager.GetInitializationStatus())
                        _this = CacheManager.Get(persistentCacheKey) as ComputedLicenseDetails;
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
                if (_this == null)
                {
                    _this = new ComputedLicenseDetails();
                    Log.Info("Computed license details created");
                }
            }
        }

        public static ComputedLicenseDetails Get()
        {
            if (_this == null)
                Initialize();
            return _this;
        }

        /// <summary>
        /// Stores the details in the cache; with reset, every component first reads its trial and
        /// licence dates again (LicenseComponent.Refresh), which also raises its pending hooks.
        /// </summary>
        public static void Set(bool reset = true)
        {
            var computedLicenseDetails = Get();
            if (reset)
                computedLicenseDetails.RefreshComponents(null);
            Store(computedLicenseDetails);
        }

        public static void Set(ComputedLicenseDetails computedLicenseDetails)
        {
            if (computedLicenseDetails == null) return;
            _this = computedLicenseDetails;
            Store(computedLicenseDetails);
        }

        private static void Store(ComputedLicenseDetails computedLicenseDetails)
        {
            try
            {
                if (CacheManager.GetInitializationStatus())
                    CacheManager.Put(persistentCacheKey, computedLicenseDetails);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public static void RegisterLicenseComponent(LicenseComponent licenseComponent)
        {
            if (licenseComponent == null) return;
            Get().licenseComponents[licenseComponent.packName] = licenseComponent;
            RefreshComponent(licenseComponent);
            Log.Info($"License component {licenseComponent.packName} registered");
        }

        /// <summary>
        /// A later component of the same pack name replaces the earlier one of that product.
        /// </summary>
        public static void RegisterLicenseComponent(string productName, LicenseComponent licenseComponent)
        {
            if (licenseComponent == null) return;
            licenseComponent.productName = productName;
            var computedLicenseDetails = Get();
            if (!computedLicenseDetails.LCsByProduct.ContainsKey(productName))
                computedLicenseDetails.LCsByProduct[productName] = new Dictionary<string, LicenseComponent>();
            computedLicenseDetails.LCsByProduct[productName][licenseComponent.packName] = licenseComponent;
            RefreshComponent(licenseComponent);
            Log.Info($"License component {licenseComponent.packName} registered for {productName}");
        }

        /// <summary>
        /// The product trial component of every root product.
        /// </summary>
        public static void DefineProductTrialLCs()
        {
            foreach (var product in GlobalProductItems.RootProducts.Values)
            {
                if (!product.productNameIdentifier.IsNullOrEmpty())
                    ProductLicenseComponents.DefineAndRegisterProductTrial(product.productNameIdentifier);
            }
        }

        private static void RefreshComponent(LicenseComponent licenseComponent)
        {
            try
            {
                licenseComponent.Refresh();
            }
            catch (Exception e)
            {
                Log.Exception(e, "Pack:" + licenseComponent.packName);
            }
        }

        private IEnumerable<LicenseComponent> GetComponents(string productName)
        {
            if (productName.IsNullOrEmpty())
                return licenseComponents.Values.Concat(LCsByProduct.Values.SelectMany(lcs => lcs.Values)).ToList();
            return LCsByProduct.TryGetValue(productName, out var productLCs) ? productLCs.Values.ToList() : new List<LicenseComponent>();
        }

        /// <summary>
        /// Each component reads its dates again, and so do the add-ons of a component, which run
        /// their own expiry work as they do.
        /// </summary>
        private void RefreshComponents(string productName)
        {
            foreach (var licenseComponent in GetComponents(productName))
            {
                RefreshComponent(licenseComponent);
                if (licenseComponent.hasAddOn)
                {
                    foreach (var addOn in licenseComponent.addOns.ToList())
                        RefreshComponent(addOn);
                }
            }
        }

        /// <summary>
        /// Runs the hooks that the refreshed components and the last licence load raised: expiry,
        /// trial extension, upgrade and downgrade of each component, the licence hook of each
        /// product, and the add-on follow-ups; then clears the raised flags.
        /// </summary>
        private void ExecuteHooks(string productName)
        {
            foreach (var licenseComponent in GetComponents(productName))
            {
                if (GlobalLicenseDetails.isLicenseActivated && licenseComponent.isLicensedAndActive())
                    licenseComponent.ExecuteOnActivate();
                licenseComponent.ExecuteOnExpiry();
                licenseComponent.ExecuteOnTrialExtend();
                licenseComponent.ExecuteOnUpgrade();
                licenseComponent.ExecuteOnDowngrade();
            }

            if (GlobalLicenseDetails.isLicenseActivated || GlobalLicenseDetails.isLicenseExpired || GlobalLicenseDetails.isLicenseDowngraded)
                AddOn.LicenseChanged();
            if (GlobalLicenseDetails.isTokensChanged)
                CostableEntityLicenser.InitializeIfTotalPurchasedTokensModified();
            AddOn.RunLicenseChangeHooks();

            foreach (var licenseHook in GlobalLicenseDetails.AllProductLicenseHooks.Values.ToList())
            {
                if (productName.IsNullOrEmpty() || licenseHook.productName == productName)
                    licenseHook.ExecuteLicensing();
            }
            GlobalLicenseDetails.clearFlags();
        }

        /// <summary>
        /// Loads the licence from the licence host, prepares the packs of every product, refreshes
        /// the components and runs the hooks. When the host can't be reached, the packs stay as
        /// they were. shouldFetchGracePeriod false (at sign-out) skips the hooks, so only the
        /// licence and the dates are brought up to date.
        /// </summary>
        public static void FetchAndCompute(bool isManualRefresh = false, bool shouldFetchGracePeriod = true)
        {
            try
            {
                GlobalLicenseDetails.PrepareEligiblePacksForEachProduct(isManualRefresh);
                if (!isManualRefresh)
                {
                    LicenseManagement.StoreAvailableItemsByPack();
                    GlobalLicenseDetails.Set(false);
                }

                var computedLicenseDetails = Get();
                computedLicenseDetails.RefreshComponents(null);
                if (shouldFetchGracePeriod)
                    computedLicenseDetails.ExecuteHooks(null);
                needRecompute = false;
                Store(computedLicenseDetails);
            }
            catch (Exception e)
            {
                Log.Exception(e, "Error while computing license details");
            }
        }

        /// <summary>
        /// Reads the trial and licence dates of the product's components again (every product's,
        /// when productName is empty); with executeHooks, the hooks that this raised run too.
        /// </summary>
        public static void Refresh(bool executeHooks, string productName = "")
        {
            var computedLicenseDetails = Get();
            computedLicenseDetails.RefreshComponents(productName);
            if (executeHooks)
                computedLicenseDetails.ExecuteHooks(productName);
            Store(computedLicenseDetails);
        }

        public static Dictionary<string, LicenseComponent> GetByProduct(string productName)
        {
            return Get().LCsByProduct.TryGetValue(productName, out var productLCs) ? productLCs : new Dictionary<string, LicenseComponent>();
        }

        /// <summary>
        /// The used quantity of each component, by product and pack name, as the licence host
        /// checks it against a licence being validated.
        /// </summary>
        public static Dictionary<string, Dictionary<string, int>> GetLicenseComponents()
        {
            return Get().LCsByProduct.ToDictionary(product => product.Key, product => product.Value.ToDictionary(lc => lc.Key, lc => lc.Value.usedQuantity));
        }

        /// <summary>
        /// The units purchased for the product while its licence runs; none otherwise.
        /// </summary>
        public static PurchaseUnits GetActivePuchasedUnits(string productName)
        {
            try
            {
                var activeLicenseDetails = GlobalLicenseDetails.Get()?.activeLicenseDetailsByProduct;
                if (activeLicenseDetails != null && activeLicenseDetails.TryGetValue(productName, out var productLicenseDetails)
                    && productLicenseDetails?.purchaseUnits != null && productLicenseDetails.endDate >= DateTime.UtcNow)
                {
                    productLicenseDetails.purchaseUnits.usageFactors ??= new Dictionary<string, int>();
                    return productLicenseDetails.purchaseUnits;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, productName);
            }
            return new PurchaseUnits { productName = productName, usageFactors = new Dictionary<string, int>() };
        }

        /// <summary>
        /// Tokens of the licence; with onlyActiveLicense, none once the licence has ended.
        /// </summary>
        public static int GetTotalPurchasedTokens(bool onlyActiveLicense)
        {
            var licenseDetails = Get().details;
            if (licenseDetails == null || licenseDetails.isRevoked) return 0;
            if (onlyActiveLicense && licenseDetails.endDate < DateTime.UtcNow) return 0;
            return licenseDetails.tokensPurchased;
        }

        /// <summary>
        /// The product of the current call runs with neither a licence nor a trial.
        /// </summary>
        public static bool IsFreeEdition()
        {
            var activePack = LicenseManagement.GetActiveProductPack();
            return !activePack.isLicensed && !activePack.isTrial;
        }

        /// <summary>
        /// A licence of the older format, which counts its packs in licenseComponents, was bought
        /// before the products were licensed by packs.
        /// </summary>
        public static bool IsPurchasedBeforeMultiTenantRelease()
        {
            var licenseDetails = Get().details;
            return licenseDetails != null && !licenseDetails.licenseComponents.IsNullOrEmpty();
        }

        /// <summary>
        /// Sets the product's licence state from what was purchased: a component whose pack is
        /// purchased is licensed until the licence ends, with the purchased units of its usage
        /// factor; a component that had a licence and is no longer purchased loses it.
        /// </summary>
        public static void UpdateLCsByPurchasedDetails(string productName, PurchaseUnits purchaseUnits, LicenseDetails licenseDetails)
        {
            foreach (var licenseComponent in Get().GetComponents(productName))
            {
                try
                {
                    if (purchaseUnits?.packs != null && purchaseUnits.packs.ContainsKey(licenseComponent.packName) && !licenseDetails.isRevoked)
                    {
                        licenseComponent.licenseEndDate = licenseDetails.endDate;
                        licenseComponent.purchasedQuantity = licenseComponent.usageFactor.IsNullOrEmpty() || purchaseUnits.usageFactors == null
                            ? purchaseUnits.users
                            : purchaseUnits.GetUsageFactorValue(licenseComponent.usageFactor);
                    }
                    else if (licenseComponent.licenseEndDate != default)
                    {
                        licenseComponent.clearLicenseDetails(licenseDetails.endDate < DateTime.UtcNow);
                    }
                    licenseComponent.Refresh();
                }
                catch (Exception e)
                {
                    Log.Exception(e, productName + " Pack:" + licenseComponent.packName);
                }
            }
        }

        /// <summary>
        /// Marks each add-on of the product as in its active pack or not. The add-ons of the
        /// Essentials product are in it when the pack of any product holds them.
        /// </summary>
        public static void UpdateLicensedAddOns(ProductLicensePack activePack, string productName)
        {
            if (activePack == null) return;
            // While GlobalLicenseDetails is being prepared (it calls this for each product) no pack of another product is
            // known yet, and Get() would start its preparation again.
            var otherPacks = (GlobalLicenseDetails.IsInitialized ? GlobalLicenseDetails.Get() : null)?.AllProductLicensePacks.Where(pack => pack.Key != activePack.productName).Select(pack => pack.Value).ToList() ?? new List<ProductLicensePack>();
            foreach (var licenseComponent in Get().GetComponents(productName).Where(lc => lc.hasAddOn))
            {
                foreach (var addOn in licenseComponent.addOns)
                {
                    bool isInActivePack = activePack.IsAddOnAvailable(addOn.packName);
                    if (!isInActivePack && productName != activePack.productName)
                        isInActivePack = otherPacks.Any(pack => pack.IsAddOnAvailable(addOn.packName));
                    addOn.isInActivePack = isInActivePack;
                }
            }
        }

        /// <summary>
        /// Ends the trial of the pack (of the product trial, when packName is empty) at endAt, or
        /// now; a trial that has already ended stays as it is.
        /// </summary>
        public static void ForceTrialExpiry(string productName, string packName, DateTime? endAt = null)
        {
            try
            {
                string trialPackName = packName.IsNullOrEmpty() ? ProductLicenseComponents.ProductTrialPackName : packName;
                DateTime trialEnd = endAt ?? DateTime.UtcNow;
                ProductSettingsTrialConfig trialConfig = ProductSettings.GetTrialConfig(productName);
                if (trialConfig.trialInfo.TryGetValue(trialPackName, out var validity) && validity.Count > 1 && validity[1] > trialEnd)
                {
                    DateTime trialStart = validity[0] > trialEnd ? trialEnd : validity[0];
                    trialConfig.trialInfo[trialPackName] = new List<DateTime>() { trialStart, trialEnd };
                    ProductSettings.UpdateTrialInfo(productName, trialConfig);
                    Log.Info($"Trial of {productName} -> {trialPackName} ended at {trialEnd} as the product is licensed");
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, productName + " Pack:" + packName);
            }
        }

        /// <summary>
        /// The trial end of the pack was moved later: the component reads it again and runs its
        /// trial-extend hook.
        /// </summary>
        public static void ForceExtendTrial(string productName, string packName)
        {
            var licenseComponent = Get().GetComponents(productName).FirstOrDefault(lc => lc.packName == packName);
            if (licenseComponent == null)
            {
                Log.Info($"No license component {packName} in {productName} to extend");
                return;
            }
            licenseComponent.isForceExtendedTrial = true;
            RefreshComponent(licenseComponent);
            licenseComponent.ExecuteOnTrialExtend();
            needRecompute = true;
            Store(Get());
        }

        /// <summary>
        /// Makes every component that had a trial see its trial end again on the next refresh, so
        /// that the trial expiry hooks run for trials that were cut short.
        /// </summary>
        public static void SetForcedTrialToExpireFlag()
        {
            foreach (var licenseComponent in Get().GetComponents(null).Where(lc => lc.activated))
                licenseComponent.expired = false;
        }

        /// <summary>
        /// After a licence was activated: the components that it licenses run their activation
        /// hook.
        /// </summary>
        public static void TriggerOnActivateLicense()
        {
            foreach (var licenseComponent in Get().GetComponents(null).Where(lc => lc.isLicensedAndActive()))
                licenseComponent.ExecuteOnActivate();
            Store(Get());
        }

        /// <summary>
        /// Each product counts what it uses of its licence (its licence hook's usage computation).
        /// </summary>
        public static void LicenseActiveUsageUsageCheck()
        {
            foreach (var licenseHook in GlobalLicenseDetails.AllProductLicenseHooks.Values.ToList())
                licenseHook.ExecuteActiveUsageComputation();
        }

        /// <summary>
        /// Starts the trial of a capability pack (such as "manage") of the product, as the product's
        /// licence hook starts it, and prepares the product's active pack again so that the trial
        /// counts at once. initiatedBy names what started it, for the trial's record.
        /// </summary>
        public static void StartCapabilityTrial(int productId, string packName, string initiatedBy = "")
        {
            string productName = GlobalProductItems.GetAppName(productId);
            var licenseComponent = Get().GetComponents(productName).FirstOrDefault(lc => lc.packName == packName);
            if (licenseComponent == null)
            {
                Log.Error($"No license component {packName} in {productName}");
                return;
            }
            if (!initiatedBy.IsNullOrEmpty())
                autoTrialInitiatedBy = initiatedBy;

            if (GlobalLicenseDetails.AllProductLicenseHooks.TryGetValue(productName, out var licenseHook) && licenseHook.onExecuteTrial != null)
                licenseHook.ExecuteTrialActivation(packName);
            else
                licenseComponent.StartTrialV2();
            autoTrialInitiatedBy = "";

            var globalLicenseDetails = GlobalLicenseDetails.Get();
            if (globalLicenseDetails != null)
            {
                globalLicenseDetails.AllProductLicensePacks[productName] = GlobalLicenseDetails.GetActivePack(productName);
                LicenseManagement.StoreAvailableItemsByPack();
                GlobalLicenseDetails.Set(false);
                Get().ExecuteHooks(productName);
            }
            Store(Get());
        }

        /// <summary>
        /// The licence host holds no licence for this installation any more.
        /// </summary>
        public void clearLicenseDetails()
        {
            foreach (var licenseComponent in GetComponents(null).Where(lc => lc.licenseEndDate != default))
                licenseComponent.clearLicenseDetails(true);
            details = null;
            licenseStartDate = default;
            licenseEndDate = default;
            licenseActivated = false;
            isExpired = false;
            isRevoked = false;
            needRecompute = true;
            Store(this);
        }
    }
}
