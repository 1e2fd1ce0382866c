/*
 * Keeps one ProductSettings instance for the installation, stored in CacheManager under
 * product-settings, along with per-product trial data and custom feature trial rules. Initialize
 * loads the stored instance or creates defaults, and migrates a legacy trialInfo entry from
 * customConfig into trialConfig. Get runs Initialize lazily, and the static helpers change the
 * shared instance and write it back with CacheManager.Put, passing true as the last argument.
 * IsLocalMachine decides whether an HTTP caller is this installation by pinging the caller and
 * comparing a freshly generated GUID. CustomFeatureConfig turns unexpired rules into feature packs
 * read from JSON or looked up in the database.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Configurations;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Microsoft.AspNetCore.Http;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace Zalmevan.ProductCore.AppEnvironment
{
    public class ProductSettings
    {
        public DateTime installationDate { get; set; }
        public DateTime trialStartDate { get; set; }
        public string installationId { get; set; }

        /// <summary>
        /// Holds free-form values keyed by name. The private constructor seeds trialEdition, and
        /// GetCustomProperty&lt;T&gt; converts stored values back through JSON.
        /// </summary>
        public Dictionary<string, object> customConfig { get; set; }

        /// <summary>
        /// Holds per-product trial data keyed by product name, such as O365 or the Essentials
        /// product name written by UpdateTrialConfigByExisting.
        /// </summary>
        public Dictionary<string, ProductSettingsTrialConfig> trialConfig { get; set; } = new Dictionary<string, ProductSettingsTrialConfig>();

        public Dictionary<string, CustomFeatureConfig> featuresConfig { get; set; } = new Dictionary<string, CustomFeatureConfig>();

        public static readonly string productSettingsKey = "product-settings";

        /// <summary>
        /// Each IsLocalMachine call overwrites it; within this class it is only read back inside
        /// that call's lock.
        /// </summary>
        public static Guid ContainerGuid = Guid.Empty;

        /// <summary>
        /// Serializes IsLocalMachine calls, so that one call's GUID cannot be replaced by another
        /// call's before the comparison.
        /// </summary>
        private static object ContainerLockObj = new object();

        /// <summary>
        /// The constructor is private, and only Initialize calls it, when nothing is stored yet.
        /// installationDate starts as the current UTC time, and trialEdition starts as ENTERPRISE.
        /// </summary>
        private ProductSettings()
        {
            this.customConfig = new Dictionary<string, object>();
            this.installationId = Tracker.installationId;
            installationDate = DateTime.UtcNow;
            this.customConfig.Add("trialEdition", LicenseEdition.ENTERPRISE);
            this.trialConfig = new Dictionary<string, ProductSettingsTrialConfig>();
        }

        /// <summary>
        /// Becomes true only after a successful load or creation; while it is false, every Get
        /// retries Initialize.
        /// </summary>
        private static bool IsInitialized = false;

        /// <summary>
        /// The shared instance that Get returns; it stays null until Initialize succeeds.
        /// </summary>
        private static ProductSettings _this = null;

        public static void Initialize ()
        {
            try
            {                
                // Without an initialized cache, nothing is loaded or created, so _this stays null
                // and IsInitialized stays false.
                if (!CacheManager.GetInitializationStatus())
                {
                    Log.Error("CacheManager is not yet initialized");
                    return;
                }
                ProductSettings productSettings = (ProductSettings)CacheManager.Get(productSettingsKey);
                // A null result means nothing is stored yet, so the defaults are created and
                // written at once, and later loads find them.
                if (productSettings == null)
                {
                    Log.Error("Ignore this error and below stack trace if its first time product start or reinit DB or deleted ProductSettings from DB . ProductSettings not initialized and not in persistent cache.");
                    Log.Error(Environment.StackTrace);

                    _this = new ProductSettings();
                    Log.Info($" ProductSettings object created Installed date as {_this.installationDate} installationId {_this.installationId} and customConfig {_this.customConfig.ToJsonString()}");
                    CacheManager.Put(productSettingsKey, _this, true);
                    Log.Info("Default Config property inserted..");

                }
                else
                {
                    // Stored settings go through the legacy trial migration on every load. The
                    // migrated object is kept in memory but is not written back here.
                    productSettings = UpdateTrialConfigByExisting(productSettings);
                    _this = productSettings;
                }
                IsInitialized = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, " ProductSettings initialize failed - This should not happen");
            }
        }

        public static ProductSettings Get()
        {                   
            // The first call, and any call made while earlier initialization failed, runs
            // Initialize, so the result can still be null.
            if (!IsInitialized)
            {
                Initialize();
            }
            
            return _this;
        }
        

        public static void Set(ProductSettings productSettings)
        {
            try
            {                
                // Get is only used to check that settings exist. The given object is stored, but
                // _this is not replaced, so callers in this class pass the instance they got from
                // Get after changing it.
                if (Get() == null)
                {
                    Log.Error("ProductSettings not yet initialized ");
                    return;
                }
                CacheManager.Put(productSettingsKey, productSettings,true);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, productSettings.ToJsonString());
            }
        }

        public static bool SetCustomProperty(string key, object value)
        {
            bool response = false;
            try
            {
                ProductSettings productSettings = Get();
                // The indexer adds a new key or overwrites an existing one. If Get returned null,
                // the exception is logged and false is returned.
                productSettings.customConfig[key] = value;
                Set(productSettings);              
                Log.Info("Key " + key + " and value " + productSettings.customConfig[key].ToJsonString());
                response = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex," Key " + key + " and value " + value.ToString());
            }
            return response;
        }

        public static object GetCustomProperty(string key)
        {
            object value = null;
            try
            {
                ProductSettings productSettings = Get();
                // A missing key and any failure both give null.
                if (productSettings.customConfig.ContainsKey(key))
                {
                    value = productSettings.customConfig[key];
                }                 
            }
            catch (Exception ex)
            {
                Log.Exception(ex, " Key " + key + " retrieval from product settings customconfig exception occurred");
            }
            return value;
        }

        public static bool DeleteCustomProperty(string key)
        {
            try
            {
                ProductSettings productSettings = Get();
                if (productSettings.customConfig.ContainsKey(key))
                {
                    productSettings.customConfig.Remove(key);
                    // Removal writes to the cache directly rather than through Set. A missing key
                    // is logged and returns false.
                    CacheManager.Put(productSettingsKey, productSettings, true);
                    return true;
                }
                else
                {
                    Log.Error($"The key {key} is not present in the customProperty");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, " Key " + key + " retrieval from product settings customconfig exception occurred");
                return false;
            }
        }

        public static T GetCustomProperty<T>(string key)
        {
            object temp = GetCustomProperty(key);
            if (temp != null)
                return temp.ToJsonString().DeserializeFromJson<T>();
            return default(T);
        }

        public static bool IsLocalMachine(HttpContext context)
        {
            lock (ContainerLockObj)
            {
                bool isLocalMachine = false;
                String localIp = null;
                // A new GUID is made on each call. The caller counts as this machine only if its
                // ping endpoint answers with exactly this value.
                ContainerGuid = Guid.NewGuid();
                try
                {
                    // A null remote address, or text that does not parse, throws here or just
                    // below. The catch logs it, and the result is false.
                    string remoteIpAddress = context.Connection.RemoteIpAddress.ToString();
                    IPAddress.TryParse(remoteIpAddress, out var ipDetails);
                    // An IPv4-mapped IPv6 caller address is mapped back to IPv4; any other IPv6
                    // caller address is pinged directly in bracketed form.
                    if (ipDetails.AddressFamily == AddressFamily.InterNetworkV6 && ipDetails.IsIPv4MappedToIPv6)
                        ipDetails = ipDetails.MapToIPv4();
                    localIp = ipDetails.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{ipDetails}]" : ipDetails.ToString();
                    // The port comes from port.info in the Essentials config folder. A value of 0
                    // skips the ping, and the result stays false.
                    int port = Plugin.Essentials.ReadConfigFile<Int32>("port.info",false);
                    if (port != 0)
                    {
                        using HttpClient client = new HttpClient();
                        var ping_url = $"http://{localIp}:{port}/office365/test/ping";
                        var res = HttpUtil.Get(ping_url);
                        if (!res.IsNullOrEmpty())
                        {
                            // The response body is a JSON string, so it is deserialized before
                            // parsing. A body that is not a GUID throws and yields false.
                            string resp = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(res);
                            if (Guid.Parse(resp) == ContainerGuid)
                            {
                                Log.Info("Is Installed Machine--" + localIp);
                                isLocalMachine = true;
                            }
                        }
                        else
                        {
                            // An empty response is logged as a client machine and leaves the
                            // result false.
                            Log.Error("Client Machine -- " + localIp);
                        }
                    }

                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "unkown error while parsing");
                }
                return isLocalMachine;
            }
        }

        public static bool UpdateTrialInfo(string productName, ProductSettingsTrialConfig trialInfo)
        {
            bool response = false;
            try
            {
                ProductSettings productSettings = Get();
                // Adds the product's entry or replaces it whole; the new entry is not merged with
                // the old one.
                if(!productSettings.trialConfig.ContainsKey(productName))
                    productSettings.trialConfig.Add(productName, trialInfo);
                else
                    productSettings.trialConfig[productName] = trialInfo;
                Set(productSettings);
                Log.Info("ProductName " + productName + " and value " + productSettings.trialConfig[productName].ToJsonString());
                response = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, " Key " + productName + " and value " + trialInfo.ToString());
            }
            return response;
        }

        public static bool UpdateAllProductTrialConfig(Dictionary<string, ProductSettingsTrialConfig> data)
        {
            bool response = false;
            try
            {
                Log.Info($"TrialConfig Data:{data}");
                // Replaces the whole trialConfig map on _this directly, without calling Get. A
                // null _this therefore ends in the catch, and false is returned.
                _this.trialConfig = data;
                CacheManager.Put(productSettingsKey, _this, true);

                response = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, " Error Occured Update TrailConfig! ");
            }
            return response;
        }

        public static ProductSettingsTrialConfig GetTrialConfig( string productName)
        {
            // Products without an entry get a fresh config with an empty trialInfo and the
            // ENTERPRISE default edition. This default is not stored.
            ProductSettingsTrialConfig value = new ProductSettingsTrialConfig(new Dictionary<string, List<DateTime>>());
            try
            {
                ProductSettings productSettings = Get();
                if (productSettings.trialConfig.ContainsKey(productName))
                {
                    ProductSettingsTrialConfig temp = Get()?.trialConfig[productName];
                    if (temp != null)                    
                        value = temp;                    
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return value;
        }

        public static ProductSettings UpdateTrialConfigByExisting(ProductSettings productSettings)
        {
            try
            {
                // Legacy trial data lives in customConfig under trialInfo, as a map from a name to
                // a list of dates. Settings without it are returned unchanged.
                object customTrialInfo = productSettings.customConfig.ContainsKey("trialInfo") ? productSettings.customConfig["trialInfo"] : null;
                if (customTrialInfo != null)
                {
                    // The JSON round trip turns whatever object the cache returned into a typed
                    // dictionary.
                    Dictionary<string, List<DateTime>> existingTrialInfo = customTrialInfo.ToJsonString().DeserializeFromJson<Dictionary<string, List<DateTime>>>();
                    // ProductTrial seeds the O365 entry. A missing entry is created around the
                    // whole legacy dictionary; an existing entry only gains ProductTrial if it
                    // lacks it.
                    if (existingTrialInfo.ContainsKey("ProductTrial"))
                    {
                        if (!productSettings.trialConfig.ContainsKey("O365"))
                        {
                            productSettings.trialConfig.Add("O365", new ProductSettingsTrialConfig(existingTrialInfo));
                            Log.Info("TrialConfig updated for O365 by existing trialInfo");
                        }else if(productSettings.trialConfig.ContainsKey("O365") && !productSettings.trialConfig["O365"].trialInfo.ContainsKey("ProductTrial"))
                        {
                            productSettings.trialConfig["O365"].trialInfo.Add("ProductTrial", existingTrialInfo["ProductTrial"]);
                            Log.Info("TrialConfig updated for O365 ProductTrial by existing trialInfo");
                        }

                    }

                    // From here on, O365 must exist. If it does not, the lookup throws, the catch
                    // logs it, and the remaining steps are skipped.
                    if (existingTrialInfo.ContainsKey("reportPackPro"))
                    {                       
                        if (!productSettings.trialConfig["O365"].trialInfo.ContainsKey("discover"))
                            productSettings.trialConfig["O365"].trialInfo.Add("discover", existingTrialInfo["reportPackPro"]);
                        else
                        {
                            // Only the second date of each list is compared. When reportPackPro's
                            // second date is later than that of the current discover entry,
                            // discover takes the whole reportPackPro list. A list with fewer than
                            // two dates throws.
                            if (existingTrialInfo["reportPackPro"][1] > productSettings.trialConfig["O365"].trialInfo["discover"][1])
                                productSettings.trialConfig["O365"].trialInfo["discover"] = existingTrialInfo["reportPackPro"];
                        }
                            
                    }
                    
                    // auditPackPro follows the same rule, so after both steps discover holds
                    // whichever of the existing discover, reportPackPro and auditPackPro lists has
                    // the latest second date.
                    if (existingTrialInfo.ContainsKey("auditPackPro"))
                    {
                        List<DateTime> temp = existingTrialInfo["auditPackPro"];                                        
                        if (productSettings.trialConfig["O365"].trialInfo.ContainsKey("discover"))
                        {                           
                            if (temp[1] > productSettings.trialConfig["O365"].trialInfo["discover"][1])
                                productSettings.trialConfig["O365"].trialInfo["discover"] = temp;
                        }                           
                        else
                        {
                            productSettings.trialConfig["O365"].trialInfo.Add("discover", temp);                           
                        }
                        Log.Info($"trial updated for discover {productSettings.trialConfig["O365"].trialInfo["discover"][1]}");
                    }
                        
                    // Add throws when TenantAddOn/7 already exists, for example after an earlier
                    // migration whose result was stored. The catch then skips the Essentials steps
                    // below, and the changes already made are kept.
                    if (existingTrialInfo.ContainsKey("tenantPackPro"))
                        productSettings.trialConfig["O365"].trialInfo.Add("TenantAddOn/7", existingTrialInfo["tenantPackPro"]);

                    if (!productSettings.trialConfig.ContainsKey(EssentialsLicenseComponents.ProductName))
                    {
                        // The new entry wraps the same legacy dictionary object. If O365 was also
                        // created from it above, both entries share one trialInfo map, so keys
                        // added to one show up in the other.
                        productSettings.trialConfig.Add(EssentialsLicenseComponents.ProductName, new ProductSettingsTrialConfig(existingTrialInfo));
                        Log.Info("TrialConfig updated for Essential by existing trialInfo");
                    }
                       
                    // As with TenantAddOn/7, this Add throws if AdminAddOn/6 is already present.
                    if (existingTrialInfo.ContainsKey("adminPackPro"))
                        productSettings.trialConfig[EssentialsLicenseComponents.ProductName].trialInfo.Add("AdminAddOn/6", existingTrialInfo["adminPackPro"]);
                }
            }
            catch(Exception ex)
            {
                Log.Exception(ex, "Error while TrialConfig updated by existing trialInfo");
            }

            // The same object is returned even after a caught failure, holding whatever changes
            // were made before the failure.
            return productSettings;
        }

        public static bool UpdateCustomFeaturesConfig(Dictionary<string, CustomFeatureConfig> data)
        {
            bool response = false;
            try
            {
                Log.Info($"FeaturesConfig Data:{data}");
                // Follows the same pattern as UpdateAllProductTrialConfig: the whole map is
                // replaced on _this and written to the cache.
                _this.featuresConfig = data;
                CacheManager.Put(productSettingsKey, _this, true);
                response = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, " Error Occured Update custom FeaturesConfig! ");
            }
            return response;
        }
    }

    public class ProductSettingsTrialConfig
    {
        /// <summary>
        /// These defaults stay in place when a config is built only from a trialInfo map, as
        /// GetTrialConfig does.
        /// </summary>
        public LicenseEdition trialEdition { get; set; } = LicenseEdition.ENTERPRISE;

        public Dictionary<string, int> trialPacksEdition { get; set; } = new Dictionary<string, int>();

        public Dictionary<string, List<DateTime>> trialInfo { get; set; } = new Dictionary<string, List<DateTime>>();

        public ProductSettingsTrialConfig(Dictionary<string, List<DateTime>> trialInfo)
        {
            // Keeps the given dictionary itself rather than a copy, so changes made through either
            // reference are shared.
            this.trialInfo = trialInfo;
        }
    }

    public class CustomFeatureConfig
    {
        public List<CustomFeatureConfigRule> rules { get; set; } = new List<CustomFeatureConfigRule>();

        public CustomFeatureConfig()
        {
        }

        /// <summary>
        /// Provides the list of featurePacks based on the rules , we fetch the custom features or from pack info or based on keyvalue from edition packs
        /// </summary>
        public Dictionary<string, FeaturePack> GetAvailableFeaturesInTrial()
        {
            Dictionary<string, FeaturePack> packsList = new Dictionary<string, FeaturePack>();
            foreach (var rule in rules)
            {
                // Rules whose endDate is not after the local current time are logged and skipped.
                // A null result from a rule is skipped as well.
                if(rule.endDate> DateTime.Now)
                {
                    FeaturePack pack = rule.getFeaturePackFromRule();
                    if(pack!= null)
                    {
                        // Add throws on a repeated packName, and nothing in this method catches
                        // it.
                        packsList.Add(pack.packName, pack);
                    }
                }
                else
                {
                    Log.Info($"Feature not included in custom feature trial due to expiry - {rule.keyName} : {rule.keyValue}" );
                }
            }
            return packsList;
        }
    }

    public class CustomFeatureConfigRule
    {
        /// <summary>
        /// A value of 2 reads keyValue as a JSON FeaturePack, and 3 looks up a pack in the
        /// database. Any other value gives no pack.
        /// </summary>
        public int type { get; set; }
        public DateTime endDate { get; set; }
        public string keyName { get; set; }
        public string keyValue { get; set; }
        public string mapperKey { get; set; }
        public string mapperValue { get; set; }

        public CustomFeatureConfigRule()
        {

        }

        /// <summary>
        /// Any failure, including bad JSON or a database error, is logged and yields null.
        /// </summary>
        public FeaturePack getFeaturePackFromRule()
        {
            FeaturePack pack = null;
            try
            {
                //From custom feature
                if (type == 1)
                {
                }
                //From featurePack
                else if (type == 2)
                {
                    pack = keyValue.DeserializeFromJson<FeaturePack>();
                }
                //From edition packs based on keyValue
                else if (type == 3)
                {
                    // Matches EditionPacks where the column named by mapperKey equals mapperValue
                    // as text. packId is compared as an integer, so mapperValue "12" becomes 12,
                    // and a non-numeric value throws.
                    var mapper = NHibernate.Criterion.Restrictions.Eq(mapperKey, mapperValue);
                    if (mapperKey == "packId")
                    {
                        mapper = NHibernate.Criterion.Restrictions.Eq(mapperKey, Convert.ToInt32(mapperValue));
                    }
                    // Only the first matching row is used, and with no match the result stays
                    // null. keyValue then selects the feature within that pack.
                    EditionPacks pack_db = DBService.FetchDatabaseFirstItem<EditionPacks>(mapper);
                    if (pack_db != null)
                    {
                        LicenseCapabilityPack capabilityPack = new LicenseCapabilityPack(pack_db);
                        pack = capabilityPack.GetFeatureFromPack(keyValue);
                    }
                }
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
            }
            return pack;
        }
    }
}
