/*
 * Stores Azure Function deployment records per tenant in the tenant profile store, under one key
 * shared by all tenants, as a dictionary from Azure subscription id to record. Reads check HasKey
 * first and return null when the tenant has nothing stored. Writes load the tenant's whole
 * dictionary, change one entry and write the full dictionary back under the tenant id.
 * GetAllConfiguredAzureFunctions scans every stored value that matches the key prefix and regroups
 * the records by tenant.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using static Zalmevan.Common.Extensions.DictionaryExtension;
using Zalmevan.Configurations.Enums;

namespace Zalmevan.Office365.Webhook.AzureFunction
{
    public class AzureFuncInfo
    {
        public int tenantId;
        /// <summary>
        /// Tenants are separated by the tenant id passed to the store, not by this key.
        /// </summary>
        public static string cachePrefix = CallRecorInfoHelper.prefixForCallRecordPersistentCache+"dev-AzureFuncInfo";
        public string AzureFunctionUrl;
        public string AzureFunctionName;
        public string AzureFunctionAppName;
        public string AzureSubscriptionId;
        public string storageAccountName;
        public string resourceGroupName;
        public bool isCreatedSusccessfully;
        public bool isResourceGroupCreated;
        public bool isAllNamesAreValid;
        public string azureFunctionAppSystemAssignedManagedIdentiyId;
        public string functionAppState;
        public int operationTriggeredCount;
        public string location;
        
        
        /// <summary>
        /// A new record starts with all three status flags false, and its other fields stay unset
        /// until the caller fills them.
        /// </summary>
        public AzureFuncInfo(int tenantId)
        {
            this.tenantId = tenantId;
            this.isCreatedSusccessfully = false;
            this.isResourceGroupCreated = false;
            this.isAllNamesAreValid = false;
        }

        public static string getKey()
        {
            return cachePrefix; 
        }

        /// <summary>
        /// Returns null both when the tenant has no stored dictionary and when the subscription id
        /// is not in it.
        /// </summary>
        public static Zalmevan.Office365.Webhook.AzureFunction.AzureFuncInfo? getBySubscriptionId(int tenantId, string subscriptionId)
        {
            string key = getKey();
            if (!ProfileTypeTenantManager.HasKey(key, ModulesEnum.General, tenantId)) return null;

            var azureFunctionInfo = GetSubcriptionIdWithAzureFunctionInfo(tenantId);

            if (azureFunctionInfo.ContainsKey(subscriptionId)) 
                return azureFunctionInfo[subscriptionId];
            else
                return null;
        }

        /// <summary>
        /// If the id is not present, the unchanged dictionary is still written back.
        /// </summary>
        public static void deleteBySubcriptionId(int tenantId,string subscriptionId)
        {
            string key = getKey();
            if (!ProfileTypeTenantManager.HasKey(key, ModulesEnum.General, tenantId)) return;
            var azureFunctionInfo = GetSubcriptionIdWithAzureFunctionInfo(tenantId);
            if(azureFunctionInfo.ContainsKey(subscriptionId))
            azureFunctionInfo.Remove(subscriptionId);
            // Written with the given tenantId, so an emptied dictionary is stored as well.
            ProfileTypeTenantManager.Put(key, ModulesEnum.General, azureFunctionInfo, profileId: tenantId);
        }
        public static Dictionary<string, AzureFuncInfo>? GetSubcriptionIdWithAzureFunctionInfo(int tenantId)
        {
            string key = getKey();
            if (!ProfileTypeTenantManager.HasKey(key, ModulesEnum.General, tenantId)) return null;
               return ProfileTypeTenantManager.Get<Dictionary<string, AzureFuncInfo>>(key, ModulesEnum.General, tenantId);    
        }

        /// <summary>
        /// Upserts by AzureSubscriptionId, replacing any record for the same subscription. A tenant
        /// with nothing stored gets a new one-entry dictionary. AzureSubscriptionId must be
        /// non-null, because a Dictionary rejects null keys.
        /// </summary>
        public static void Put(AzureFuncInfo data)
        {
            string key = getKey();
            var azureFunctionInfo = GetSubcriptionIdWithAzureFunctionInfo(data.tenantId) ?? new Dictionary<string, AzureFuncInfo>();
            azureFunctionInfo[data.AzureSubscriptionId] = data;
            ProfileTypeTenantManager.Put(key, ModulesEnum.General, azureFunctionInfo, profileId: data.tenantId);
        }

        public void Put()
        {
            Put(this);
        }

        /// <summary>
        /// Takes the tenant from the first entry's value, so every entry must belong to one tenant.
        /// On an empty dictionary, FirstOrDefault yields a default pair whose null Value throws;
        /// the exception is logged and swallowed, and nothing is stored.
        /// </summary>
        internal static void Put(Dictionary<string, AzureFuncInfo> data)
        {
            try
            {
                string key = getKey();
                ProfileTypeTenantManager.Put(key, ModulesEnum.General, data,profileId: data.FirstOrDefault().Value.tenantId);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }



        internal static AzureFuncInfo? Get(int tenantId, string? subscriptionId = null)
        {
            string key = getKey();

            if (!ProfileTypeTenantManager.HasKey(key, ModulesEnum.General, tenantId)) return null;
            // With no subscription id, returns the first record in enumeration order, or null when
            // the stored dictionary is empty.
            if (subscriptionId == null) 
                return ProfileTypeTenantManager.Get<Dictionary<string, AzureFuncInfo>>(key, ModulesEnum.General, tenantId).FirstOrDefault().Value;


            var azureFunctionInfo = ProfileTypeTenantManager.Get<Dictionary<string, AzureFuncInfo>>(key, ModulesEnum.General, tenantId);

            if (azureFunctionInfo != null) { 
                if (azureFunctionInfo.ContainsKey(subscriptionId)) 
                    return azureFunctionInfo[subscriptionId];
            }
            
            return null;
        }

        /// <summary>
        /// Round-trips each matching value through JSON to get typed dictionaries. It then files
        /// every entry under the tenant id of its dictionary's first record. Returns null rather
        /// than an empty map when no records are found.
        /// </summary>
        internal static Dictionary<int,Dictionary<string,AzureFuncInfo>>? GetAllConfiguredAzureFunctions()
        {
            List<object> data = ProfileTypeTenantManager.GetMatchingWithKey<object>(cachePrefix, ModulesEnum.General);
            var d = new List<Dictionary<string, AzureFuncInfo>>();
            foreach (var element in data)
            {
                d.Add(JsonConvert.DeserializeObject<Dictionary<string,AzureFuncInfo>>(element.ToJsonString()));
            }
            var result = new Dictionary<int, Dictionary<string, AzureFuncInfo>>();
            foreach (var dict in d) {
                if (dict != null && dict.Count > 0) { 

                    if (result.NotContainsKey(dict.FirstOrDefault().Value.tenantId))
                        result[dict.FirstOrDefault().Value.tenantId] = new Dictionary<string, AzureFuncInfo>();

                    foreach (var keyVal in dict) {
                        // Add throws if two stored dictionaries grouped under the same tenant hold
                        // the same subscription id.
                        result[dict.FirstOrDefault().Value.tenantId].Add(keyVal.Key,keyVal.Value);
                    }
                
                }
                
            }
            
            return result.Count>0?result:null;
        }





    }
}
