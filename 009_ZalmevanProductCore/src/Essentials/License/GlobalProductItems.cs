/*
 * Builds and caches a process-wide catalogue of product items for each root product, recording
 * which license edition and pack each item belongs to and whether the active license allows it.
 * Initialize first tries the persistent cache. On a miss it creates a fresh instance, loads root
 * products from the microservice configuration and initializes license details. It then reads each
 * product's board items and edition packs from the database, maps every item to an edition,
 * collects add-on item lists, caches the instance and recomputes allowance against the active
 * license. Instance dictionaries live on the singleton in _this, while static fields such as
 * RootProducts are shared directly. Most helpers dereference _this, so they depend on Initialize
 * having assigned it. Errors are logged and swallowed, so a failed step leaves partial data
 * instead of throwing.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.ProductSearch;
using FeatureName = Zalmevan.ProductCore.Essentials.ProductSearch.FeatureName;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;

using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.License
{
    public class GlobalProductItems
    {
        public Dictionary<int, List<List<ReportRule>>> RulesInEachEdition = new();

        /// <summary>
        /// Keyed by product name identifier, then edition number, then the string later stored as
        /// availableIn, then item key "serviceId/type/id". GetAllItemsInService fills it from
        /// GetItemsByEdition, and UpdateItemsBasicAllowedInfo searches it for an item's edition.
        /// </summary>
        public Dictionary<string, Dictionary<int, Dictionary<string, Dictionary<string, ProductItem>>>>
        DefaultEditionItemsByProduct = new();

        /// <summary>
        /// Product name identifier to that product's items keyed "serviceId/type/id".
        /// GetAllItemsInService replaces each product's entry, and
        /// UpdateAllProductItemsByActiveLicense rewrites the isAllowed, allowedBy and addOnId
        /// values on its items.
        /// </summary>
        public Dictionary<string, Dictionary<string, ProductItem>> GlobalProductItemsByPacks = new();

        /// <summary>
        /// Service id to add-on id to the item list that add-on's FetchAvailableItems returned.
        /// </summary>
        public Dictionary<int, Dictionary<string, List<string>>> ItemsAllowedByAddOnsByProduct = new();

        /// <summary>
        /// Private, so outside code reaches the shared instance only through Get; every dictionary
        /// starts empty.
        /// </summary>
        private GlobalProductItems()
        {
            GlobalProductItemsByPacks = new Dictionary<string, Dictionary<string, ProductItem>>();

            DefaultEditionItemsByProduct =
           new Dictionary<string, Dictionary<int, Dictionary<string, Dictionary<string, ProductItem>>>>();

            RulesInEachEdition = new Dictionary<int, List<List<ReportRule>>>();
            ItemsAllowedByAddOnsByProduct = new Dictionary<int, Dictionary<string, List<string>>>();
        }

        public static int ProductId
        {
            get;
            set;
        }

        /// <summary>
        /// Key under which the whole instance is written to and read back from CacheManager.
        /// </summary>
        private static string persistentCacheKey = "Global-Product-Items";
        /// <summary>
        /// The shared instance; it is null until Initialize assigns it from the cache or constructs
        /// it.
        /// </summary>
        private static GlobalProductItems _this = null;
        /// <summary>
        /// Maps a product name identifier to its numeric id. UpdateItemsBasicAllowedInfo indexes it
        /// by name, so a name missing here throws there and yields a blank item.
        /// </summary>
        public static Dictionary<string, int> ProductIdsByName = new Dictionary<string, int>()
        {
            { "O365", 1 },
            { "ActiveDirectory", 101 }
        };

        public static Dictionary<int, string> EditionLabels = new Dictionary<int, string>()
        {
            { 0, "Basic" },
            { 1, "Standard" },
            { 2, "Pro" },
            { 3, "Pro+" }
        };

        /// <summary>
        /// Overwritten for each root product by GetAllItemsInService, so after GetGlobalItems it
        /// holds only the last product's board items.
        /// </summary>
        public static List<BoardItem> BoardItemsList = new List<BoardItem>();
        /// <summary>
        /// Edition number to items keyed "serviceId/type/id"; GetItemWithEdition looks keys up
        /// here.
        /// </summary>
        public static Dictionary<int, Dictionary<string, BoardItem>> ItemsByLicenseEdition =
               new Dictionary<int, Dictionary<string, BoardItem>>();
        public static Dictionary<string, ProductItem> GlobalProductItemsInfo = new Dictionary<string, ProductItem>();
        public static Dictionary<string, ProductItem> ItemsAllowedByAddOns = new Dictionary<string, ProductItem>();

        public static Dictionary<int, MicroserviceInfo> RootProducts = new Dictionary<int, MicroserviceInfo>();

        public static List<int> RootProductIds = new List<int>();
        /// <summary>
        /// isInitialized stops repeated loads; isProductInfoLoaded stops repeated microservice
        /// reads; isEditionHookRestricted makes the next Initialize run the license hook.
        /// </summary>
        public static bool isInitialized = false;
        public static bool isProductInfoLoaded = false;
        public static bool isEditionHookRestricted = false;

        /// <summary>
        /// forceInit rebuilds even when already initialized, but a cache hit still returns the
        /// cached copy instead of reloading from the database.
        /// </summary>
        public static void Initialize(bool forceInit = false)
        {
            Log.Info($"Started");
            try
            {
                if (!isInitialized || forceInit)
                {
                    // Both the cache read and the final Set need CacheManager, so this returns
                    // without setting isInitialized and a later Get retries.
                    if (!CacheManager.GetInitializationStatus())
                    {
                        Log.Error($"CacheManager is not yet initialized");
                        return;
                    }

                    // A cached instance skips the database load and the license recalculation
                    // entirely.
                    var productItems = CacheManager.Get(persistentCacheKey);
                    if (productItems is not null)
                    {
                        _this = (GlobalProductItems)productItems;
                        Log.Info($"Product Items loaded and get from cache!");
                        isInitialized = true;
                        return;
                    }

                    // _this must exist before GetGlobalItems writes into its dictionaries, and
                    // GetProductInfo must fill RootProducts before GetGlobalItems iterates it.
                    _this = new GlobalProductItems();
                    Log.Info($"{Environment.StackTrace}");
                    GetProductInfo();

                    GlobalLicenseDetails.Initialize();

                    GetGlobalItems();

                    // Set just before Set(false) because Set calls Get, which would otherwise
                    // re-enter Initialize.
                    isInitialized = true;
                    // Caches the items before UpdateGlobalItemsLicensing changes them; each
                    // product's update caches again through Set(true).
                    Set(false);
                    UpdateGlobalItemsLicensing();
                }

                // Runs even when the load block was skipped, so a hook flagged after
                // initialization executes on the next Initialize call. The flag is cleared only if
                // the hook returns without throwing.
                if (isInitialized && isEditionHookRestricted)
                {
                    GlobalLicenseDetails.AllProductLicenseHooks[ProductNameConstants.ProductNameO365].ExecuteLicensing();
                    isEditionHookRestricted = false;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            Log.Info($"Completed");
        }

        /// <summary>
        /// Lazily initializes, but can still return null when CacheManager is not ready or
        /// Initialize threw before assigning _this.
        /// </summary>
        public static GlobalProductItems Get()
        {
            if (!isInitialized)
            {
                Initialize();
            }

            return _this;
        }

        /// <summary>
        /// Writes the current instance to the cache. The Get call can itself trigger Initialize
        /// when nothing is loaded yet.
        /// </summary>
        public static void Set(bool printDetailedLog = true)
        {
            try
            {
                if (Get() is null)
                {
                    Log.Error($"GlobalProductItems not yet initialized ");
                    return;
                }

                CacheManager.Put(persistentCacheKey, Get());
                if (printDetailedLog)
                {
                    Log.Info($" CacheManager put GlobalProductItems");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Error while setting {persistentCacheKey}!");
            }
        }

        /// <summary>
        /// Runs at most once per process because isProductInfoLoaded blocks later passes, so a
        /// forced re-initialization does not re-read microservices. A repeated ServiceId makes
        /// Dictionary.Add throw, and Initialize's catch logs it.
        /// </summary>
        public static void GetProductInfo()
        {
            if (!isProductInfoLoaded)
            {
                List<MicroserviceInfo> services = MicroserviceConfigCache.GetAllMicroservices();
                foreach (MicroserviceInfo microserviceInfo in services)
                {
                    if (microserviceInfo.isRootProduct)
                    {
                        RootProductIds.Add(microserviceInfo.ServiceId);
                        RootProducts.Add(microserviceInfo.ServiceId, microserviceInfo);
                    }
                }
                isProductInfoLoaded = true;
            }
        }

        /// <summary>
        /// Initial method that goes through all root products.
        /// Call the get all item method for each service to fetch & set necessary info
        /// </summary>
        public static void GetGlobalItems()
        {
            try
            {
                foreach (var product in RootProducts)
                {
                    GetAllItemsInService(product.Value);
                    GetAvailableItemsInAddOnByService(product.Value);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public static void UpdateGlobalItemsLicensing()
        {
            try
            {
                foreach (var product in RootProducts)
                {
                    UpdateAllProductItemsByActiveLicense(product.Value.ServiceId);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Method to Get all the items in each root service,
        /// set the product items dictionary based on its edition pack
        /// </summary>
        public static void GetAllItemsInService(MicroserviceInfo serviceInfo)
        {
            var items = new Dictionary<string, ProductItem>();

            try
            {
                ICriterion queryParams = Restrictions.Eq("serviceId", serviceInfo.ServiceId);
                BoardItemsList = DBService.FetchDatabaseItems<BoardItem>(queryParams, null,
                    1000).ToList();

                // The edition map is built before any items are added because
                // UpdateItemsBasicAllowedInfo, reached through AddProductItem, searches it.
                if (!_this.DefaultEditionItemsByProduct.ContainsKey(serviceInfo.productNameIdentifier))
                {
                    _this.DefaultEditionItemsByProduct.Add(serviceInfo.productNameIdentifier, GetItemsByEdition(serviceInfo.ServiceId));
                }
                else
                {
                    _this.DefaultEditionItemsByProduct[serviceInfo.productNameIdentifier] = GetItemsByEdition(serviceInfo.ServiceId);
                }

                // items starts empty on every call, so the product's previous entry is replaced,
                // not merged.
                foreach (var item in BoardItemsList)
                {
                    AddProductItem(item, serviceInfo, items);
                }

                if (!_this.GlobalProductItemsByPacks.ContainsKey(serviceInfo.productNameIdentifier))
                {
                    _this.GlobalProductItemsByPacks.Add(serviceInfo.productNameIdentifier, items);
                }
                else
                {
                    _this.GlobalProductItemsByPacks[serviceInfo.productNameIdentifier] = items;
                }

                Log.Info($"Global Items prepared for {serviceInfo.productNameIdentifier} -> Successfully!");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Error while getting {serviceInfo.productNameIdentifier} Items");
            }
        }

        /// <summary>
        /// Stores the item under "serviceId/type/id" (service 1, type 1, id 42 gives "1/1/42"),
        /// keeping the first entry when a key repeats. Items with id 0 or a type of 0 or less are
        /// not stored. A type-1 item whose id is a report group also adds each member as a copy
        /// carrying the member's id.
        /// </summary>
        public static void AddProductItem(BoardItem item, MicroserviceInfo serviceInfo, Dictionary<string, ProductItem> items)
        {
            try
            {
                if (item.id != 0 && item.type > 0)
                {
                    var key = $"{serviceInfo.ServiceId}/{item.type}/{item.id}";
                    var uniqueString = $"{serviceInfo.productNameIdentifier}/{FeatureName.GetFeatureName(item.type)}/{item.id}";
                    if (!items.ContainsKey(key))
                    {
                        items.Add(key, UpdateItemsBasicAllowedInfo(serviceInfo.productNameIdentifier, key, item, uniqueString));
                    }
                }

                // Reports kept inside a report group are added separately to the product items dictionary
                try
                {
                    // The inner try keeps a failed group lookup from affecting the item already
                    // stored above.
                    if (item.type == 1 && ReportConfigCache.isGroupedReport(item.id))
                    {
                        var reportIds = ReportConfigCache.GetReportsInsideReportGroupForReportId(item.id);
                        foreach (var reportId in reportIds)
                        {
                            //Using the same board item to retain all other values like calendar attribute etc.
                            var subReportItem = new BoardItem();
                            // Copying leaves the caller's item untouched. The recursive call
                            // expands a member again if that member is itself a grouped report.
                            item.CopyPropertiesTo(subReportItem);
                            subReportItem.id = reportId;
                            AddProductItem(subReportItem, serviceInfo, items);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex,$"Report group reports for reportId {item.id} of type {item.type} were not added into Product Item.");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Error while adding the itemId : {item.id}, type : {item.type} into product Item");
            }
        }

        /// <summary>
        ///     Method to get the item list ordered by license editions.
        /// </summary>
        public static Dictionary<int, Dictionary<string, Dictionary<string, ProductItem>>> GetItemsByEdition(int productId)
        {
            // Edition number to the pack items of that edition.
            var editionItemsDictionary = new Dictionary<int, Dictionary<string, Dictionary<string, ProductItem>>>();

            try
            {
                //Having the criteria statement to fetch packs of a product other than Custom edition only.
                Conjunction queryParams = new Conjunction();
                queryParams.Add(Restrictions.Eq("productId", productId)).Add(Restrictions.Eq("packType", 0)).Add(Restrictions.Not(Restrictions.Eq("editionId", 99)));
                var GroupByEditionAndPackId = GetEditionPacksFromTable(queryParams);

                // Packs are keyed by editionName, and only the first pack seen for an edition
                // number is kept, because later ones fail the ContainsKey check.
                foreach (var item in GroupByEditionAndPackId)
                {
                    var itemUniqueNameId = item.Value.GetAvailablePackItems();
                    if (!editionItemsDictionary.ContainsKey(item.Value.edition))
                    {
                        editionItemsDictionary.Add(item.Value.edition, itemUniqueNameId);
                    }
                    // The count logged is the number of entries in that pack's item map.
                    Log.Info($"ProductId : {productId} - key {item.Key} - {itemUniqueNameId.Count} Packs");
                }
                Log.Info($"{productId} - {editionItemsDictionary.Count} Edition Items get from DB Successfully.");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                Log.Info("Error while getting Items by Editions from DB.");
            }

            return editionItemsDictionary;
        }

        /// <summary>
        /// Call to Fetch EditionPacks table for an item
        /// </summary>
        public static Dictionary<string, ProductLicensePack> GetEditionPacksFromTable(Conjunction crit)
        {

            Dictionary<string, ProductLicensePack> packDictionary = new Dictionary<string, ProductLicensePack>();
            try
            {
                if (!GlobalEditionPacks.IsInitialized)
                {
                    GlobalEditionPacks.Initialize();
                }
                var packs = DBService.FetchDatabaseItems<EditionPacks>(crit, null, 1000).ToList();
                foreach (var pack in packs)
                {
                    // When several rows share an editionName, only the first row becomes a
                    // ProductLicensePack.
                    if (!packDictionary.ContainsKey(pack.editionName))
                    {
                        packDictionary.Add(pack.editionName, new ProductLicensePack(pack));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return packDictionary;
        }

        /// <summary>
        ///     Method to update basic info of all the items.
        /// </summary>
        public static ProductItem UpdateItemsBasicAllowedInfo(string productName, string key, BoardItem item, string uniqueString)
        {
            // If an exception occurs before the copy from item, for example an unknown product
            // name, this blank item is what gets returned.
            ProductItem productItem = new ProductItem();
            bool isItemUpdated = false;

            try
            {
                // Fallback edition for an item found in no pack.
                int defaultEdition = LicenseManagement.GetHigherEdition(ProductIdsByName[productName]);
                productItem = new ProductItem(item);

                // Editions are searched in dictionary order, and the first edition and pack
                // containing the key win.
                foreach (var itemsInEdition in _this.DefaultEditionItemsByProduct[productName])
                {
                    foreach (var availableIn in itemsInEdition.Value)
                    {
                        if (availableIn.Value.ContainsKey(key))
                        {
                            productItem.availableIn = availableIn.Key;
                            productItem.edition = itemsInEdition.Key;
                            isItemUpdated = true;
                            break;
                        }
                    }
                    if (isItemUpdated)
                    {
                        break;
                    }
                }

                if (!isItemUpdated)
                {
                    productItem.edition = defaultEdition;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return productItem;
        }

        /// <summary>
        ///     Method to get a product item with the license edition it belongs to
        /// </summary>
        public static ProductItem GetItemWithEdition(string key, BoardItem item, string uniqueString)
        {
            var productItem = new ProductItem();
            bool isItemUpdated = false;

            try
            {
                var defaultEdition = 3;
                productItem = new ProductItem(item);

                foreach (var itemsInEdition in ItemsByLicenseEdition)
                {
                    if (itemsInEdition.Value.ContainsKey(key))
                    {
                        productItem.edition = itemsInEdition.Key;
                        isItemUpdated = true;
                        break;
                    }
                }

                if (!isItemUpdated)
                {
                    productItem.edition = defaultEdition;
                }

                UpdateEditionInProductLink(productItem, uniqueString);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return productItem;
        }

        /// <summary>
        /// Looks up the product-search link by "productName/featureName/id" and copies the item's
        /// edition onto it. When no link exists, nothing changes.
        /// </summary>
        public static void UpdateEditionInProductLink(ProductItem item, string uniqueString)
        {
            try
            {
                ProductLink productLink = ProductSearch.ProductSearch.GetProductLink(uniqueString);
                if (productLink != null)
                {
                    productLink.edition = item.edition;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Update All Product Items By Active License
        /// </summary>
        public static void UpdateAllProductItemsByActiveLicense(int productId)
        {
            try
            {
                if (_this.GlobalProductItemsByPacks.ContainsKey(GetAppName(productId)))
                {
                    var items = _this.GlobalProductItemsByPacks[GetAppName(productId)];
                    foreach (var item in items)
                    {
                        var key = item.Key;
                        var productItem = item.Value;
                        productItem.allowedBy = "";
                        // The middle part of the key is the item type; for example, "1/1/42" gives
                        // type 1, which is turned into a feature name.
                        string featureName = FeatureName.GetFeatureName(Convert.ToInt32(key.Split("/")[1]));
                        string uniqueString = $"{GetAppName(productId)}/{featureName}/{item.Value.id}";

                        if (LicenseManagement.IsItemAvailableInActivePack(key, GetAppName(productId)))
                        {
                            productItem.isAllowed = true;
                        }
                        else
                        {
                            var (addOnId, isAllowed) = LicenseManagement.GetItemAvailableAddon(key,productId);
                            // Migration is checked before the add-on result, so a migrated item is
                            // allowed even when its add-on would deny it.
                            var migratedFrom = GetMigratedFrom(key, productId);
                            if (migratedFrom != null)
                            {
                                productItem.isAllowed = true;
                                productItem.allowedBy = migratedFrom;
                            }
                            else if (!addOnId.IsNullOrEmpty())
                            {
                                productItem.addOnId = addOnId;
                                productItem.isAllowed = isAllowed;
                                // addOnId is recorded whether or not the add-on allows the item,
                                // but allowedBy names it only when allowed.
                                productItem.allowedBy = isAllowed ? addOnId : "";
                            }
                            else
                            {
                                productItem.addOnId = "";
                                productItem.isAllowed = false;
                            }
                        }

                        UpdateEditionInProductLink(productItem, uniqueString);
                    }
                    Set(true);
                    Log.Info($"Items & PS links updated based on the active {productId} license.");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                Log.Error($"Error while verifying licensed items of {productId}");
            }
        }

        /// <summary>
        /// Returns the name of the first included pack of the active product pack that treats key
        /// as migrated, or null when none does.
        /// </summary>
        public static string GetMigratedFrom(string key, int productId)
        {
            var packs = LicenseManagement.GetActiveProductPack(GetAppName(productId)).includedPacks;
            foreach (var packItem in packs)
            {
                if (LicenseMigrationHandler.checkIsMigratedReport(packItem.Value.packId, key))
                {
                    return packItem.Value.packName;
                }
            }
            return null;
        }

        /// <summary>
        /// Only ids 1 and 101 are mapped; any other id falls back to the same name as id 1.
        /// </summary>
        public static string GetAppName(int serviceId)
        {
            switch (serviceId)
            {
                case 1:
                    return ProductNameConstants.ProductNameO365;
                case 101:
                    return ProductNameConstants.ProductNameActiveDirectory;
                default:
                    return ProductNameConstants.ProductNameO365;
            }
        }

        public static string GetActiveAppName()
        {
            return GetAppName(GetActiveAppId());
        }

        /// <summary>
        /// Takes the product id of the current call context, falling back to the installation
        /// default.
        /// </summary>
        public static int GetActiveAppId()
        {
            return MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId();
        }

        /// <summary>
        /// Reads the "addOnPack" add-ons of the product's computed license details. A missing
        /// product or pack key, or a repeated add-on id on Add, throws and is logged, and the
        /// product's previous entry is kept.
        /// </summary>
        public static void GetAvailableItemsInAddOnByService(MicroserviceInfo product)
        {
            try
            {
                var availableItemsInAddOns = new Dictionary<string, List<string>>();

                List<AddOn> addOns = ComputedLicenseDetails.Get().LCsByProduct[product.productNameIdentifier]["addOnPack"].addOns;
                foreach (var addOn in addOns)
                {
                    var addOnWiseAvailableItems = addOn.FetchAvailableItems(product.ServiceId);
                    availableItemsInAddOns.Add(addOn.id, addOnWiseAvailableItems);
                }

                if (!_this.ItemsAllowedByAddOnsByProduct.ContainsKey(product.ServiceId))
                {
                    _this.ItemsAllowedByAddOnsByProduct.Add(product.ServiceId, availableItemsInAddOns);
                }
                else
                {
                    _this.ItemsAllowedByAddOnsByProduct[product.ServiceId] = availableItemsInAddOns;
                }


                Log.Info($"Loaded available productItems from addOns - " + product.productNameIdentifier);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Error while loading available productItems from addOns - " + product.productNameIdentifier);
            }
        }
    }
}
