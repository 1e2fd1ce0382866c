/*
 * Keeps one shared record of the installation's license, which is fetched from the license website
 * and persisted in CacheManager, and works out from it the pack each root product may use.
 * Initialize restores the record from cache, or builds it through
 * PrepareEligiblePacksForEachProduct. That method runs LoadLicenseDetails (website fetch,
 * conversion of legacy data through VerifyAndConvertLicense, downgrade check) and then
 * GetActivePack for each product. GetActivePack merges purchases, trial settings and active
 * capability-pack trials, then compares the result with the stored pack in VerifyPackChange.
 * Changes are signalled through static flags and through per-product LicenseHookComponent objects
 * whose callbacks other code runs; clearFlags resets those signals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Configurations;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.MicroserviceManagement.Data;

namespace Zalmevan.ProductCore.Essentials.License
{
    public class GlobalLicenseDetails
    {
        /// <summary>
        /// Cache key under which the whole singleton, including its license details and per-product
        /// packs, is stored by Set and read back by Initialize.
        /// </summary>
        private static string persistentCacheKey = "Global-License-Details";
        /// <summary>
        /// The single instance; it is created only inside Initialize, either taken from the cache
        /// or freshly constructed, and stays null if the cache is not ready.
        /// </summary>
        private static GlobalLicenseDetails _this = null;

        public static Dictionary<string, bool> LicenseHooksStateByProduct = new Dictionary<string, bool>();
        /// <summary>
        /// Hooks keyed by product name. VerifyPackChange, GetActivePack and
        /// CheckIsLicenseDowngraded write flags into them, so a product's hook must be registered
        /// before its pack is evaluated for those writes to land.
        /// </summary>
        public static Dictionary<string, LicenseHookComponent> AllProductLicenseHooks = new Dictionary<string, LicenseHookComponent>();

        /// <summary>
        /// Transition flags: LoadLicenseDetails sets activation or expiry only when the computed
        /// state changes, CheckIsLicenseDowngraded sets the other two, and only clearFlags resets
        /// them to false.
        /// </summary>
        public static bool isLicenseActivated = false,
                    isLicenseExpired = false,
                    isLicenseDowngraded = false,
                    isTokensChanged = false;

        public static bool IsInitialized = false;
        public LicenseDetails licenseDetails { get; set; }
        /// <summary>
        /// Per-product license details from the last successful website fetch; GetActivePack uses
        /// presence of a key here to decide between the purchased path and the trial/free path.
        /// </summary>
        public Dictionary<string, ProductLicenseDetails> activeLicenseDetailsByProduct = new Dictionary<string, ProductLicenseDetails>();
        /// <summary>
        /// Pack last computed for each product; VerifyPackChange compares new packs against it, and
        /// the exception paths fall back to it.
        /// </summary>
        public Dictionary<string, ProductLicensePack> AllProductLicensePacks = new Dictionary<string, ProductLicensePack>();

        /// <summary>
        /// Private, so instances come only from Initialize; the cached copy is restored by casting
        /// the stored object rather than through this constructor.
        /// </summary>
        private GlobalLicenseDetails()
        {
            this.activeLicenseDetailsByProduct = new Dictionary<string, ProductLicenseDetails>();
            this.AllProductLicensePacks = new Dictionary<string, ProductLicensePack>();
        }

        public static void Initialize()
        {
            try
            {
                if (!IsInitialized)
                {
                    Log.Info("Started");
                    // Without a ready cache, the method leaves IsInitialized false and _this null,
                    // so a later Get retries the whole initialization.
                    if (!CacheManager.GetInitializationStatus())
                    {
                        Log.Error("CacheManager is not yet initialized");
                        return;
                    }

                    object _globalLicenseDetails = CacheManager.Get(persistentCacheKey);
                    if (_globalLicenseDetails != null)
                    {
                        // A cached instance already holds packs from an earlier run, so no website
                        // fetch happens on this path.
                        _this = (GlobalLicenseDetails)_globalLicenseDetails;
                    }
                    else
                    {
                        _this = new GlobalLicenseDetails();
                        Log.Info(Environment.StackTrace);
                        // _this is assigned before this call because LoadLicenseDetails and
                        // GetActivePack write into it directly instead of going through Get.
                        PrepareEligiblePacksForEachProduct();
                    }
                    // Must be set before Set, because Set calls Get, and Get would otherwise
                    // re-enter Initialize.
                    IsInitialized = true;
                    // Persists the restored or newly built instance, passing false so the full
                    // JSON is not logged.
                    Set(false);
                    LicenseManagement.StoreAvailableItemsByPack();
                    Log.Info("Initialized");
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Converts license data that lacks licensedProductPacks by asking the website for the
        /// newer format. It returns the input unchanged when packs are already present, and the
        /// converted object otherwise. If an exception occurs, it returns whatever licenseDetails
        /// held at that moment, which may already be the converted response.
        /// </summary>
        public static LicenseDetails VerifyAndConvertLicense(LicenseDetails licenseDetails, string installationId)
        {
            try
            {
                if (licenseDetails.licensedProductPacks.IsNullOrEmpty())
                {
                    var _params = new Dictionary<string, string>
                    {
                        { "installationId", installationId }
                    };

                    string response = HttpUtil.Post(
                        WebSiteLink.licenseHost + "api/license/website/v2/convertLicenseDetails",
                        _params,
                        contentType: "application/json; utf-8"
                    );

                    // The parameter is replaced by the response, so every later check in this
                    // method and the value returned use the converted details.
                    licenseDetails = response.DeserializeFromJson<LicenseDetails>();
                    // Free-upgrade info is produced only for a converted license that still has
                    // components and has not yet ended.
                    if (!licenseDetails.licenseComponents.IsNullOrEmpty() && licenseDetails.endDate > DateTime.UtcNow)
                    {
                        FreeUpgradeInfo freeUpgradeInfo = new FreeUpgradeInfo();
                        freeUpgradeInfo.isConverted = true;

                        // Rebuilds the purchase units from the license components, to compare them
                        // with what the website reports as purchased.
                        PurchaseUnits updatedLicensedProductPacks = PurchaseUnits.GetFromExistingLCs(licenseDetails, true);

                        var purchasedProductsPacks = licenseDetails.licensedProductPacks.DeserializeFromJson<Dictionary<string, PurchaseUnits>>();
                        // Indexes by the product name of the rebuilt units, so the converted packs
                        // must contain that product or the indexer throws and the handler below
                        // logs it.
                        var merchPackUnit = purchasedProductsPacks[updatedLicensedProductPacks.productName];

                        // Compares the two pack sets through their JSON text; any difference in
                        // keys, values or order marks the license as freely upgradable to the
                        // rebuilt packs.
                        if (updatedLicensedProductPacks.packs.ToJsonString() != merchPackUnit.packs.ToJsonString())
                        {
                            freeUpgradeInfo.upgradableInfo = updatedLicensedProductPacks;
                            freeUpgradeInfo.isFreeUpgradable = true;
                        }

                        FreeUpgradeInfo.Set(freeUpgradeInfo);
                    }
                }
                else
                {
                    Log.Info("LicenseDetails are in latest version " + installationId);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return licenseDetails;
        }

        /// <summary>
        /// Lazily initializes, and can return null when the cache was not ready, so callers such as
        /// Set check the result.
        /// </summary>
        public static GlobalLicenseDetails Get()
        {
            if (!IsInitialized)
            {
                Initialize();
            }

            return _this;
        }

        /// <summary>
        /// Writes the current singleton back to the cache; call it after changing packs or details
        /// so a restart restores them.
        /// </summary>
        public static void Set(bool printDetailedLog = true)
        {
            try
            {
                if (Get() == null)
                {
                    Log.Error("Global License Details not yet initialized ");
                    return;
                }

                CacheManager.Put(persistentCacheKey, Get());
                if(printDetailedLog)
                {
                    Log.Info(" CacheManager put GlobalLicenseDetails " + _this.ToJsonString());
                }
            }
            catch (Exception e)
            {
                // Runs when the cache write fails; it logs the instance as JSON alongside the
                // exception.
                Log.Exception(e, _this.ToJsonString());
            }
        }

        /// <summary>
        /// Refreshes license details from the website and returns whether the fetch counts as
        /// successful. A null response returns false. An exception returns false only when packs
        /// already exist, so a first run without any packs still continues and builds packs from
        /// trial or free settings. An empty response clears the stored details and returns true.
        /// </summary>
        public static bool LoadLicenseDetails(bool isFromActivation = false)
        {
            bool isWebsiteAlive = true;
            try
            {
                //Load License
                var prodSettings = ProductSettings.Get();

                var param = new Dictionary<string, string>
                {
                    { "installationId", prodSettings.installationId }
                };

                string licenseResponse = HttpUtil.Post(
                    WebSiteLink.licenseHost + "api/license/website/v2/info",
                    param,
                    null,
                    null,
                    "application/json; utf-8",
                    null,
                    0,
                    true
                );

                LicenseDetails licenseDetails = null;
                Dictionary<string, ProductLicenseDetails> activeLicenseDetails = new Dictionary<string, ProductLicenseDetails>();
                Dictionary<string, PurchaseUnits> purchasedProducts = new Dictionary<string, PurchaseUnits>();

                // A null response is treated as the website being down, while an empty string
                // means the website answered but has no license for this installation.
                if (licenseResponse != null)
                {
                    if (!licenseResponse.IsNullOrEmpty())
                    {
                        Log.Info("Got license Details from website");
                        licenseDetails = licenseResponse.DeserializeFromJson<LicenseDetails>();
                        // New-format data carries purchased packs directly and is checked for free
                        // upgrades; legacy data goes through conversion first.
                        if (!licenseDetails.licensedProductPacks.IsNullOrEmpty())
                        {
                            purchasedProducts = licenseDetails.licensedProductPacks.DeserializeFromJson<Dictionary<string, PurchaseUnits>>();
                            FreeUpgradeInfo.CheckAndUpdateFreeUpgrade(licenseDetails, purchasedProducts);
                        }
                        else
                        {
                            licenseDetails = VerifyAndConvertLicense(licenseDetails, prodSettings.installationId);
                            // Deserializes after conversion, since the converted object is the one
                            // expected to carry licensedProductPacks.
                            purchasedProducts = licenseDetails.licensedProductPacks.DeserializeFromJson<Dictionary<string, PurchaseUnits>>();
                        }

                        var computedLicenseDetails = ComputedLicenseDetails.Get();

                        // Only one transition is raised per call, and expiry takes priority. For
                        // example, an expired license that was never marked activated sets only
                        // isLicenseExpired here, and the activation flag waits for a later call.
                        if (licenseDetails.endDate < DateTime.UtcNow && !computedLicenseDetails.isExpired)
                        {
                            isLicenseExpired = true;
                            computedLicenseDetails.isExpired = true;
                        }
                        else if (licenseDetails.startDate != default(DateTime) && !computedLicenseDetails.licenseActivated)
                        {
                            isLicenseActivated = true;
                            computedLicenseDetails.licenseActivated = true;
                        }

                        Dictionary<string, ProductLicenseDetails> activeLicenseDetailsInstance = new Dictionary<string, ProductLicenseDetails>();
                        foreach (var product in purchasedProducts)
                        {
                            // Each product gets its own details object built from the shared
                            // license, carrying only that product's purchase units.
                            ProductLicenseDetails instanceProductLicenseDetails = new ProductLicenseDetails(licenseDetails);
                            instanceProductLicenseDetails.purchaseUnits = product.Value;
                            // Trial expiry is forced for the product as a whole (empty pack key)
                            // and then for each purchased pack, but only while the license is not
                            // marked expired.
                            if (!computedLicenseDetails.isExpired)
                            {
                                ComputedLicenseDetails.ForceTrialExpiry(product.Key, "");
                                if (product.Value.packs.Count > 0)
                                {
                                    foreach (var p in product.Value.packs)
                                    {
                                        ComputedLicenseDetails.ForceTrialExpiry(product.Key, p.Key, licenseDetails.startDate);
                                    }
                                }
                            }

                            // Runs for every purchased product, expired or not, so the computed
                            // capabilities follow the purchase.
                            ComputedLicenseDetails.UpdateLCsByPurchasedDetails(product.Key, product.Value, licenseDetails);
                            activeLicenseDetailsInstance.Add(product.Key, instanceProductLicenseDetails);
                        }

                        // A fresh dictionary replaces the old one, so products dropped from the
                        // purchase disappear from the active details.
                        _this.activeLicenseDetailsByProduct = activeLicenseDetailsInstance;
                        _this.licenseDetails = licenseDetails;

                        // Downgrade and renewal checks need the previously computed details. With
                        // none yet, a full recompute is requested instead.
                        if (computedLicenseDetails.details != null)
                        {
                            CheckIsLicenseDowngraded(computedLicenseDetails.details, licenseDetails);
                            // Any change of end date counts as a renewal, whether the date moved
                            // later or earlier.
                            if (computedLicenseDetails.details.endDate != licenseDetails.endDate)
                                AddOn.LicenseRenewed();
                        }
                        else
                            ComputedLicenseDetails.needRecompute = true;

                        // The computed record is updated only after the comparisons above, because
                        // they read its previous details.
                        computedLicenseDetails.licenseStartDate = licenseDetails.startDate;
                        computedLicenseDetails.licenseEndDate = licenseDetails.endDate;
                        computedLicenseDetails.details = licenseDetails;
                        computedLicenseDetails.isRevoked = licenseDetails.isRevoked;

                        ComputedLicenseDetails.Set(computedLicenseDetails);
                    }
                    else
                    {
                        // The website reported no license, so all cached per-product details and
                        // computed license state are dropped.
                        _this.activeLicenseDetailsByProduct.Clear();
                        _this.licenseDetails = null;

                        ComputedLicenseDetails computedLicenseDetails = ComputedLicenseDetails.Get();
                        computedLicenseDetails.clearLicenseDetails();

                        Log.Info("LicenseDetails not found, so license details in cache cleared!");
                    }
                }
                else
                {
                    Log.Enabled(" Zalmevan site is down case Calling Recompute with " + _this.ToJsonString());
                    Tracker.UpdateAppEvent("GloabalLicenseDetails - LoadLicenseDetails Zalmevan website is down", _this.ToJsonString());
                    isWebsiteAlive = false;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                Log.Info("Couldn't connect : Going with current!");
                if (_this.AllProductLicensePacks.Count > 0)
                    isWebsiteAlive = false;
            }

            return isWebsiteAlive;
        }

        /// <summary>
        /// Compares the previous and new purchases and sets the global downgrade flag and
        /// per-product hook flags. Tokens are checked first, then whether any product was removed,
        /// then per product whether any pack was removed or lowered. For example, old tokens 10 and
        /// new 5 flag a downgrade right away, and so do old products {A, B} against new {A}.
        /// </summary>
        public static void CheckIsLicenseDowngraded(LicenseDetails oldLicenseDetails, LicenseDetails licenseDetails)
        {
            bool isLicenseDowngraded = false;
            try
            {
                Dictionary<string, PurchaseUnits> oldPurchasedProducts = new Dictionary<string, PurchaseUnits>();
                Dictionary<string, PurchaseUnits> newPurchasedProducts = new Dictionary<string, PurchaseUnits>();

                if (!oldLicenseDetails.licensedProductPacks.IsNullOrEmpty())
                    oldPurchasedProducts = oldLicenseDetails.licensedProductPacks.DeserializeFromJson<Dictionary<string, PurchaseUnits>>();
                if (!licenseDetails.licensedProductPacks.IsNullOrEmpty())
                    newPurchasedProducts = licenseDetails.licensedProductPacks.DeserializeFromJson<Dictionary<string, PurchaseUnits>>();

                // Only a drop in purchased tokens counts as a downgrade here; any change in
                // tokens, up or down, is reported separately through isTokensChanged below.
                if (oldLicenseDetails.tokensPurchased > licenseDetails.tokensPurchased)
                {
                    isLicenseDowngraded = true;
                }
                else if (oldPurchasedProducts.Keys.Except(newPurchasedProducts.Keys).ToList().Count > 0)
                {
                    isLicenseDowngraded = true;
                }
                else
                {
                    // Reaching this loop means every old product key also exists in the new
                    // purchase, which is why indexing newPurchasedProducts by the old key cannot
                    // miss.
                    foreach (var product in oldPurchasedProducts)
                    {
                        var oldPack = product.Value;
                        var newPack = newPurchasedProducts[product.Key];

                        // The result is recomputed for each product, so the final global value
                        // reflects the last product examined unless a break ends the loop early.
                        isLicenseDowngraded = oldPack.packs.Keys.Except(newPack.packs.Keys).ToList().Count > 0;

                        if (!isLicenseDowngraded)
                        {
                            foreach (var capability in oldPack.packs)
                            {
                                // Values are compared as integers after the key check above, so
                                // every old pack key exists in the new packs. For example, an old
                                // value "3" against a new "2" counts as a downgrade.
                                if (Convert.ToInt32(capability.Value) > Convert.ToInt32(newPack.packs[capability.Key]))
                                {
                                    isLicenseDowngraded = true;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // Stops at the first product that lost a pack, leaving the loop before
                            // that product's hook flag is written.
                            break;
                        }

                        if (AllProductLicenseHooks.ContainsKey(product.Key))
                        {
                            AllProductLicenseHooks[product.Key].isLicenseDowngraded = isLicenseDowngraded;
                        }
                    }
                }

                isTokensChanged = oldLicenseDetails.tokensPurchased != licenseDetails.tokensPurchased;
                GlobalLicenseDetails.isLicenseDowngraded = isLicenseDowngraded;
                Log.Info($"License downgrade verified : {isLicenseDowngraded}");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Rebuilds the pack for every root product into a new dictionary and swaps it in only at
        /// the end. During the loop, VerifyPackChange inside GetActivePack therefore still compares
        /// against the previous packs. It does nothing when LoadLicenseDetails reports the website
        /// as unreachable.
        /// </summary>
        public static void PrepareEligiblePacksForEachProduct(bool isManualRefresh = false)
        {
            Log.Info("Started");
            try
            {
                bool isLicenseDetailsFetchedSuccessfully = LoadLicenseDetails();
                if (isLicenseDetailsFetchedSuccessfully)
                {
                    Dictionary<string, ProductLicensePack> productsLicensePack = new Dictionary<string, ProductLicensePack>();
                    foreach (var _product1 in GlobalProductItems.RootProducts)
                    {
                        MicroserviceInfo _product = _product1.Value;

                        string productNameIdentifier = _product.productNameIdentifier;
                        ProductLicensePack _activePack = GetActivePack(productNameIdentifier);
                        productsLicensePack.Add(productNameIdentifier, _activePack);
                        Log.Info("Eligible license pack prepared and updated for " + productNameIdentifier);

                        // A product with no earlier pack skips the comparison in VerifyPackChange,
                        // so its hook is told to execute here instead.
                        if(!_this.AllProductLicensePacks.ContainsKey(productNameIdentifier))
                        {
                            if (AllProductLicenseHooks.ContainsKey(productNameIdentifier))
                            {
                                AllProductLicenseHooks[productNameIdentifier].executeEnabled = true;
                                Log.Info($"LicenseHook execution flag set as {true}. Bcoz pack created in product first initilization!");
                            }
                            else Log.Info("LicenseHook not registered for " + productNameIdentifier + " yet!");
                        }

                        ComputedLicenseDetails.UpdateLicensedAddOns(_activePack, productNameIdentifier);
                        // Each product's pack also updates the add-ons recorded under the
                        // Essentials product name.
                        ComputedLicenseDetails.UpdateLicensedAddOns(_activePack, EssentialsLicenseComponents.ProductName);
                    }
                    _this.AllProductLicensePacks = productsLicensePack;

                    Log.Info("Finished");

                    // A manual refresh persists its results at once, whereas Initialize stores
                    // items and calls Set itself after this method returns.
                    if (isManualRefresh)
                    {
                        LicenseManagement.StoreAvailableItemsByPack();
                        Set(false);
                        Log.Info("Packs refreshed and stored in cache.");
                    }

                    // Records that packs were built before the product items finished
                    // initializing. A later run, once items are ready, then requests a recompute
                    // and resets the marker.
                    if (!GlobalProductItems.isInitialized)
                    {
                        isProductLCPacksPreparedBeforeProductItems = true;
                    }

                    if (isProductLCPacksPreparedBeforeProductItems && GlobalProductItems.isInitialized)
                    {
                        ComputedLicenseDetails.needRecompute = true;
                        isProductLCPacksPreparedBeforeProductItems = false;
                        Log.Info("Enabled LcRec as ALCP prepared befor GLPs!");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Compares a newly built pack with the stored one and sets the product hook's execute,
        /// activation and trial-expiry flags. Nothing happens for a product with no stored pack.
        /// When there is one, the product must have a registered hook, or the indexer throws.
        /// </summary>
        public static void VerifyPackChange(ProductLicensePack activePack, string productName)
        {
            //verify for packchange
            if (_this.AllProductLicensePacks.ContainsKey(productName))
            {
                ProductLicensePack oldPack = _this.AllProductLicensePacks[productName];

                // Equal counts combined with every old key present in the new pack mean the key
                // sets are identical. For example, old {a, b} against new {a, c} has equal counts
                // but b is missing, so the included packs count as changed.
                bool isIncludedPacksChanged = oldPack.includedPacks.Count != activePack.includedPacks.Count ||
                                              !oldPack.includedPacks.Keys.All(k => activePack.includedPacks.ContainsKey(k));
                bool isPackNameChanged = (oldPack.packName != activePack.packName) || isIncludedPacksChanged;


                //verify whether any addons are added
                bool isCustomPackChanged = false;
                // When the old pack has a customPack, the new one must have it too, or the indexer
                // throws and GetActivePack's handler returns the stored pack instead.
                if (oldPack.includedPacks.ContainsKey("customPack"))
                    isCustomPackChanged = oldPack.includedPacks["customPack"].includedFeatures.Count() != activePack.includedPacks["customPack"].includedFeatures.Count()
                                                 || !oldPack.includedPacks["customPack"].includedFeatures.Keys.All(k => activePack.includedPacks["customPack"].includedFeatures.ContainsKey(k));

                // Overwrites the flag on each comparison, so a pack found unchanged clears an
                // earlier request to execute.
                AllProductLicenseHooks[productName].executeEnabled = isPackNameChanged || isCustomPackChanged;

                // Activation and trial expiry are raised only on a false-to-true change, and are
                // never cleared here.
                if (!oldPack.isLicensed && activePack.isLicensed)
                    AllProductLicenseHooks[productName].isLicenseActivated = true;
                if (!oldPack.isTrialExpired && activePack.isTrialExpired)
                    AllProductLicenseHooks[productName].isTrialExpired = true;

                Log.Info($"LicenseHook execution flag set as {isPackNameChanged}");
            }
        }

        /// <summary>
        /// Builds the pack a product may use right now. A current purchase gives the purchased
        /// pack, an ended purchase gives the free pack, and otherwise a running product trial gives
        /// the Enterprise trial pack, an ended trial gives an empty pack, and no trial config gives
        /// the free pack. Active capability-pack trials are then merged in, customization is
        /// applied, and the result is compared with the stored pack. On any exception, the stored
        /// pack is returned if one exists.
        /// </summary>
        public static ProductLicensePack GetActivePack(string productName)
        {
            Log.Info("Started");
            ProductLicensePack activePack = new ProductLicensePack();
            try
            {
                var prodSettings = ProductSettings.Get();
                Dictionary<string, ProductSettingsTrialConfig> trialConfig = prodSettings.trialConfig;

                if (_this.activeLicenseDetailsByProduct.ContainsKey(productName))
                {
                    ProductLicenseDetails productLicenseDetails = _this.activeLicenseDetailsByProduct[productName];
                    // The purchase counts as current through its end date, inclusive of the
                    // current moment.
                    if (productLicenseDetails.endDate >= DateTime.UtcNow)
                    {
                        activePack = new ProductLicensePack(productLicenseDetails.purchaseUnits.ToJsonString(), "");
                        activePack.isTrial = false;
                        activePack.isLicensed = true;
                    }
                    else
                    {
                        activePack = ProductLicensePack.GetTrialPack(LicensePacksEnums.FreePack, productName);
                        activePack.isTrial = false;
                        activePack.isLicensed = false;

                        // Expiry is signalled to the hook only once per product details object,
                        // and the hook must be registered for this line to succeed.
                        if (!productLicenseDetails.isExpired)
                        {
                            productLicenseDetails.isExpired = true;
                            AllProductLicenseHooks[productName].isLicenseExpired = true;
                        }
                    }
                    activePack.startDate = productLicenseDetails.startDate;
                    activePack.endDate = productLicenseDetails.endDate;
                }
                else
                {
                    if (trialConfig.ContainsKey(productName))
                    {
                        // Each trial entry holds a start and an end time, at indexes 0 and 1.
                        Dictionary<string, List<DateTime>> productTrialValidity = trialConfig[productName].trialInfo;
                        if (productTrialValidity.ContainsKey("ProductTrial"))
                        {
                            DateTime trialEndTime = productTrialValidity["ProductTrial"][1];
                            if (trialEndTime >= DateTime.UtcNow)
                            {
                                // A running product-wide trial grants the Enterprise pack.
                                LicensePacksEnums activeTrial = LicensePacksEnums.Enterprise;
                                activePack = ProductLicensePack.GetTrialPack(activeTrial, productName);
                                activePack.isTrial = true;
                            }
                            else
                            {
                                // An ended trial leaves the product with no included packs, rather
                                // than the free pack.
                                activePack.includedPacks = new Dictionary<string, LicenseCapabilityPack>();
                                activePack.isTrial = false;
                                activePack.isTrialExpired = true;
                            }
                            activePack.startDate = productTrialValidity["ProductTrial"][0];
                            activePack.endDate = trialEndTime;
                        }
                    }
                    else
                    {
                        // A product with neither a purchase nor a trial entry gets the free pack.
                        // A product whose trial config lacks a ProductTrial entry keeps the empty
                        // default pack created above.
                        activePack = ProductLicensePack.GetTrialPack(LicensePacksEnums.FreePack, productName);
                        activePack.isTrial = false;
                    }

                    Log.Info($"{productName} - LC Details fetched and Pack created successfully.");
                }

                List<LicenseCapabilityPack> packsInActiveTrial = GetPacksFromActiveTrial(productName);
                foreach (LicenseCapabilityPack trialPack in packsInActiveTrial)
                {
                    // A trial pack is added only when the pack does not already provide it by id
                    // or by name. Its mask bits are then OR-ed in, so for example a mask of 0b0101
                    // with a trial mask of 0b0010 becomes 0b0111, and its inclusive ids are merged
                    // without duplicates.
                    if (!activePack.checkIsPackAvailable((LicensePacksEnums)trialPack.packId) && !activePack.includedPacks.ContainsKey(trialPack.packName))
                    {
                        activePack.includedPacks.Add(trialPack.packName, trialPack);
                        activePack.activeLicenseMask |= trialPack.getPackMask();
                        activePack.inclusivePackIds = activePack.inclusivePackIds.Concat(trialPack.inclusivePackIds).Distinct().ToList();
                        Log.Info("Active Trial : " + trialPack.packName + " included in active-license-pack");
                    }
                    else
                    {
                        Log.Info("Active Trial : " + trialPack.packName + " ignored as it was available in active-license-pack");
                    }
                }
                activePack.productName = productName;

                // A pack left without a name, such as the empty expired-trial pack, is labelled as
                // the free edition.
                if(activePack.packName.IsNullOrEmpty())
                {
                    activePack.packName = "freePack";
                    activePack.packDisplayName = "Free";
                    activePack.edition = (int)LicensePacksEnums.FreePack;
                }

                activePack.GetCustomizedPack(prodSettings);
                // Runs last, so the comparison sees the final customized pack, with the product
                // name and trial packs already in place.
                VerifyPackChange(activePack, productName);
            }
            catch (Exception e)
            {
                Log.Exception(e, productName + " - Error while getting active pack.");
                if(_this.AllProductLicensePacks.ContainsKey(productName))
                {
                    activePack = _this.AllProductLicensePacks[productName];
                    Log.Info("Proceeding with existing pack");
                }
            }
            return activePack;
        }

        /// <summary>
        /// Lists the capability packs that have their own trials for a product. A pack whose trial
        /// is still running, or which has no trial entry, is returned at Enterprise level; one
        /// whose trial has ended is returned at FreePack level. The list is empty when the product
        /// has no trial config, and an exception returns whatever was collected so far.
        /// </summary>
        public static List<LicenseCapabilityPack> GetPacksFromActiveTrial(string productName)
        {
            List<LicenseCapabilityPack> trialLCPacks = new List<LicenseCapabilityPack>();
            try
            {
                var prodSettings = ProductSettings.Get();
                ProductSettingsTrialConfig productTrialConfig = prodSettings.trialConfig.ContainsKey(productName) ? prodSettings.trialConfig[productName] : null;
                // Indexes by product name, so the computed details must already hold an entry for
                // the product, or the exception path returns an empty list.
                var activeLicensesInfo = ComputedLicenseDetails.Get().LCsByProduct[productName];

                if (productTrialConfig != null)
                {
                    Dictionary<string, List<DateTime>> trialInfo = productTrialConfig.trialInfo;
                    foreach (var lc in activeLicensesInfo)
                    {
                        //if this is a lc pack, check whether it has active trial
                        if (lc.Value.isCapabilityPack)
                        {
                            // The end time is read from index 1 of the trial entry; a missing
                            // entry is treated the same as a running trial.
                            if (!trialInfo.ContainsKey(lc.Key) || trialInfo[lc.Key][1] > DateTime.UtcNow)
                            {
                                LicenseCapabilityPack lcPack = LicenseCapabilityPack.GetPack((int)lc.Value.packType, LicensePacksEnums.Enterprise, productName);
                                trialLCPacks.Add(lcPack);
                                Log.Info("Get " + lc.Key + " due to active trial.");
                            }
                            else
                            {
                                LicenseCapabilityPack lcPack = LicenseCapabilityPack.GetPack((int)lc.Value.packType, LicensePacksEnums.FreePack, productName);
                                trialLCPacks.Add(lcPack);
                            }
                        }
                    }
                }
                Log.Info("Completed");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return trialLCPacks;
        }

        /// <summary>
        /// Keeps one hook per product; registering the same product again replaces the earlier
        /// hook, so flags set on the old object are lost.
        /// </summary>
        public static void RegisterLicenseHookComponent(LicenseHookComponent lcHook)
        {
            try
            {
                if (!AllProductLicenseHooks.ContainsKey(lcHook.productName))
                {
                    AllProductLicenseHooks.Add(lcHook.productName, lcHook);
                }
                else
                {
                    AllProductLicenseHooks[lcHook.productName] = lcHook;
                    Log.Info("It should not Happen, this only for a safe check!");
                }
                Log.Info("LC hook Registered for " + lcHook.productName);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Resets the global transition flags and the flags on every registered hook, so each
        /// change is reported only until this runs. Hook execute requests are not reset here.
        /// </summary>
        public static void clearFlags()
        {
            isLicenseActivated = false;
            isLicenseExpired = false;
            isLicenseDowngraded = false;
            isTokensChanged = false;

            foreach (var eachLCHook in AllProductLicenseHooks)
            {
                eachLCHook.Value.ClearFlags();
            }
        }

        public static bool isProductLCPacksPreparedBeforeProductItems = false;
    }

    public class LCDetails
    {
        public DateTime startDate { get; set; }

        public DateTime endDate { get; set; }

        public PurchaseUnits purchasedUnits { get; set; }

        public LCDetails()
        { }

        /// <summary>
        /// An empty list leaves the dates unchanged; otherwise index 0 is the start and index 1 the
        /// end, so a non-empty list needs at least two entries.
        /// </summary>
        public void UpdateStartEnd(List<DateTime> validity)
        {
            if (validity.Count > 0)
            {
                startDate = validity[0];
                endDate = validity[1];
            }
        }
    }

    /// <summary>
    /// Per-product callback bundle. License code sets its flags, and whoever runs ExecuteLicensing
    /// gives the product's onExecute callback a chance to react to them.
    /// </summary>
    public class LicenseHookComponent
    {
        public string productName { get; set; }

        public Func<dynamic, dynamic> onExecute;
        public bool executeEnabled { get; set; } = false;

        public Func<string, dynamic> onExecuteTrial;

        public bool isLicenseActivated { get; set; } = false;

        public bool isLicenseExpired { get; set; } = false;

        public bool isLicenseDowngraded { get; set; } = false;

        public bool isTrialExpired { get; set; } = false;

        public bool isDowngradeInTrial { get; set; } = false;

        /// <summary>
        /// Callback run by ExecuteActiveUsageComputation; it takes no arguments and returns
        /// nothing.
        /// </summary>
        public Action onComputeActiveUsage;

        public LicenseHookComponent(string productName, Func<dynamic, dynamic> onExecute,
            Func<string, dynamic> onExecuteTrial, Action onComputeActiveUsage)
        {
            this.productName = productName;
            this.onExecute = onExecute;
            this.onExecuteTrial = onExecuteTrial;
            this.onComputeActiveUsage = onComputeActiveUsage;
        }

        /// <summary>
        /// Passes this hook to the callback so it can read the flags. The execute request is
        /// cleared only after the callback returns normally, so a throwing callback leaves it set
        /// for the next run.
        /// </summary>
        public void ExecuteLicensing()
        {
            try
            {
                onExecute.Invoke(this);
                if (executeEnabled)
                {
                    executeEnabled = false;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Hands the pack name to the product's trial callback; any failure, including a null
        /// callback, is logged and not rethrown.
        /// </summary>
        public void ExecuteTrialActivation(string packName)
        {
            try
            {
                onExecuteTrial.Invoke(packName);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public void ExecuteActiveUsageComputation()
        {
            try
            {
                onComputeActiveUsage.Invoke();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Leaves executeEnabled and isDowngradeInTrial untouched, so a pending execute request
        /// survives a flag reset.
        /// </summary>
        public void ClearFlags()
        {
            isTrialExpired = false;
            isLicenseActivated = false;
            isLicenseExpired = false;
            isLicenseDowngraded = false;
        }

    }

}
