/*
 * Builds two lookup tables per root product from the database: the default edition packs (pack
 * type 0, edition other than 99) grouped by edition, and every persistent model tagged with the
 * first default pack that allows it. GetDefaultEditionPacksByProduct walks
 * GlobalProductItems.RootProducts and, for each service id, fills the pack table first, because
 * AddItem reads it to set each model's availableIn. When a pack only partly allows a model, the
 * model's attributes are fetched and added as their own items. Results live on a static instance
 * that Initialize rebuilds and Get returns, initializing it on first use.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.License
{
    public class GlobalModelItems
    {
        /// <summary>
        /// Keyed by productId, then by edition, then by the pack keys from
        /// ProductLicensePack.GetIncludedPacks.
        /// </summary>
        public Dictionary<int, Dictionary<int, Dictionary<string, LicenseCapabilityPack>>> DefaultEditionPacksByProduct = new Dictionary<int, Dictionary<int, Dictionary<string, LicenseCapabilityPack>>>();
        /// <summary>
        /// Keyed by productId, then by either the model name or "model/attributeId".
        /// </summary>
        public Dictionary<int, Dictionary<string, ModelItem>> GlobalModelItemsInfo = new Dictionary<int, Dictionary<string, ModelItem>>();

        public GlobalModelItems()
        {
            DefaultEditionPacksByProduct = new Dictionary<int, Dictionary<int, Dictionary<string, LicenseCapabilityPack>>>();
            GlobalModelItemsInfo = new Dictionary<int, Dictionary<string, ModelItem>>();
        }
        public static bool isInitialized;
        private static GlobalModelItems _this;
        public static void Initialize(bool forceInit = false)
        {
            // Runs once unless forced; a forced run replaces the instance with an empty one and
            // fills it again.
            if(!isInitialized | forceInit)
            {
                Log.Info("started");
                _this = new GlobalModelItems();
                GetDefaultEditionPacksByProduct();
                isInitialized = true;
                Log.Info("GlobalModelItems Initialized");
            }
            
        }

        
        public static GlobalModelItems Get()
        {
            if (!isInitialized)
            {
                // With the flag false, the forced and unforced paths behave the same.
                Initialize(true);
            }
            return _this;
        }
        public static void GetDefaultEditionPacksByProduct()
        {
            try
            {
                if(!GlobalProductItems.isInitialized)
                {
                    // Product items must be loaded first, since RootProducts supplies the service
                    // ids.
                    GlobalProductItems.Initialize();
                }
                foreach(var Product in GlobalProductItems.RootProducts)
                {
                    // Packs come before models for each product: AddItem indexes
                    // DefaultEditionPacksByProduct[ProductId], and a missing entry throws inside
                    // AddItem, which logs the error and skips the item.
                    GetDefaultEditionPacks(Product.Value.ServiceId);
                    GetAllModelsInfo(Product.Value.ServiceId);
                }

            }
            catch (Exception e)
            {
                Log.Exception(e, "Error while getting root products");
            }
        }

        public static void GetDefaultEditionPacks(int productId)
        {
            try
            {              
                var restrictions = new NHibernate.Criterion.Conjunction()
                     .Add(NHibernate.Criterion.Restrictions.Eq(nameof(EditionPacks.productId), productId))
                     .Add(NHibernate.Criterion.Restrictions.Eq(nameof(EditionPacks.packType), 0))
                     .Add(NHibernate.Criterion.Restrictions.Not(NHibernate.Criterion.Restrictions.Eq("editionId", 99)));
                Dictionary<string, ProductLicensePack> collection = GlobalProductItems.GetEditionPacksFromTable((NHibernate.Criterion.Conjunction)restrictions);

                // The product entry is created before the pack loop, so AddItem finds it even when
                // no packs match.
                if (!_this.DefaultEditionPacksByProduct.ContainsKey(productId))
                {
                    _this.DefaultEditionPacksByProduct.Add(productId, new Dictionary<int, Dictionary<string, LicenseCapabilityPack>>());
                }

                foreach (var keyValuepair in collection)
                {
                    Dictionary<string, LicenseCapabilityPack> packByModelItems = keyValuepair.Value.GetIncludedPacks();
                    // Only the first pack seen for an edition is kept; later packs with the same
                    // edition are ignored.
                    if (!_this.DefaultEditionPacksByProduct[productId].ContainsKey(keyValuepair.Value.edition))
                    {
                        _this.DefaultEditionPacksByProduct[productId].Add(keyValuepair.Value.edition, packByModelItems);
                    }

                }

            }
            catch (Exception e)
            {
                Log.Exception(e, $"Error while preparing License packs by serviceId:{productId}");
            }
        }

        public static void GetAllModelsInfo(int ProductId)
        {
            try
            {
                if(!_this.GlobalModelItemsInfo.ContainsKey(ProductId))
                {
                    _this.GlobalModelItemsInfo.Add(ProductId,new Dictionary<string,ModelItem>());
                }
                // Selects models whose assembly is either the product's own or the shared product
                // core one.
                var restrictions = new NHibernate.Criterion.Disjunction()
                    .Add(NHibernate.Criterion.Restrictions.Eq(nameof(PersistentModelInfo.AssemblyName), GetAsssemblyName(ProductId)))
                    .Add(NHibernate.Criterion.Restrictions.Eq(nameof(PersistentModelInfo.AssemblyName), AssemblyNameConstants.ProductCoreAssemblyNameKey));
                List<PersistentModelInfo> PsModelsInfo = DBService.FetchDatabaseItems<PersistentModelInfo>(restrictions).ToList();
                foreach (PersistentModelInfo PsModel in PsModelsInfo)
                {
                    // These items carry attributeId 0, so each is keyed by its model name.
                    AddItem(new ModelItem(PsModel), PsModel.name,ProductId);
                }
            }
            catch(Exception e)
            {
                Log.Exception(e, $"Error occured during Grtting all PsModels for product:{ProductId}");
            }
        }
        public static void AddItem(ModelItem item,string PersistentModel,int ProductId)
        {
            try
            {

                bool isItemGotParent = false;
                // Editions, then packs, are tried in dictionary order, and the first pack that
                // allows or partly allows the model sets availableIn and ends both loops. If none
                // does, availableIn stays null, but the item is still stored.
                foreach(var ProductInfo in _this.DefaultEditionPacksByProduct[ProductId])
                {
                    foreach(var pack in ProductInfo.Value)
                    {
                        AllowedStatusEnums isAvailable = pack.Value.CheckIsItemAllowedByRule("column", PersistentModel, item.attributeId);
                        if(isAvailable == AllowedStatusEnums.isPartiallyAllowed)
                        {
                            // Partial access pulls in the model's attributes as separate items,
                            // each checked by its own attributeId; these are stored before the
                            // model item itself.
                            GetSubItemsForPersistentModel(PersistentModel, ProductId);
                            item.availableIn = pack.Key;
                            isItemGotParent = true;
                            break;
                        }
                        else if(isAvailable == AllowedStatusEnums.allowed)
                        {
                            item.availableIn = pack.Key;
                            isItemGotParent = true;
                            break;
                        }
                    }
                    if(isItemGotParent)
                    {
                        break;
                    }
                }

                // Example: model "Users" with attributeId 0 gives the key "Users", and attributeId
                // 12 gives "Users/12".
                string key = item.attributeId == 0 ? PersistentModel : $"{PersistentModel}/{item.attributeId}";
                // The first item stored under a key wins; later duplicates are dropped.
                if (!_this.GlobalModelItemsInfo[ProductId].ContainsKey(key))
                {
                    _this.GlobalModelItemsInfo[ProductId].Add(key, item);
                }
                
            }
            catch(Exception e)
            {
                Log.Exception(e, $"Error occured during updating basic info to the Modelitem. PsModel:{PersistentModel},attributeId:{item.attributeId}");
            }
        }
        public static void GetSubItemsForPersistentModel(string PersistentModel,int ProductId)
        {
            try
            {
                // Fetches the attribute records whose persistentModel equals the model name.
                List<Configurations.Attributes.Attributes> SubItems = DBService.FetchDatabaseItems<Configurations.Attributes.Attributes>(
                        NHibernate.Criterion.Restrictions.Eq("persistentModel", PersistentModel),null,1000
                    ).ToList();
                foreach(Configurations.Attributes.Attributes subItem in SubItems)
                {
                    AddItem(new ModelItem(subItem),PersistentModel,ProductId);
                }

            }
            catch(Exception e)
            {
                Log.Exception(e, "Error while preparing items under the PsModel:"+ PersistentModel);
            }
        }

        public static string GetAsssemblyName(int serviceId)
        {
            // Only Office365 and ActiveDirectory have their own assembly names; any other service
            // id falls back to the Office365 name.
            switch(serviceId)
            {
                case (int)MicroServiceCatalog.Office365:
                    return AssemblyNameConstants.O365AssemblyNameKey;
                case (int)MicroServiceCatalog.ActiveDirectory:
                    return AssemblyNameConstants.ActiveDirectoryAssemblyNameKey;
            }
            return AssemblyNameConstants.O365AssemblyNameKey;
        }
    }

    /// <summary>
    /// These values are matched against PersistentModelInfo.AssemblyName in GetAllModelsInfo.
    /// </summary>
    public static class AssemblyNameConstants
    {
        public static readonly string O365AssemblyNameKey = "Zalmevan.Office365";
        public static readonly string ActiveDirectoryAssemblyNameKey = "Zalmevan.ActiveDirectory";
        public static readonly string ProductCoreAssemblyNameKey = "Zalmevan.ProductCore";
    }
}
