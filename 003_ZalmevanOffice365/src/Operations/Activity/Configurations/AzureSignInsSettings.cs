/*
 * Keeps a per-tenant flag for collecting every sign-in event type, stored as one dictionary under
 * a single cache key. Each method reads the whole dictionary, changes it, and writes it all back.
 */
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Common.Utils;
using System.Collections.Generic;
using Zalmevan.Office365.Operations.Setup.Tenant;

namespace Zalmevan.Office365.Operations.Activity.Configurations;

public class AzureSignInsSettings
{
    private static string azureSignInsEventTypesSettingsKey = "O365-AzureSignIns-EventTypes-Settings";

    public static bool ShouldCollectAllEventTypesSignIns(int tenantId)
    {
        Dictionary<int, bool> signInsEventTypeSetting = GetSignInsEventTypeSetting();
        var status = false;
        // An unknown tenant gets false recorded and written back, so the first read of a tenant
        // also writes to the cache.
        if (signInsEventTypeSetting.ContainsKey(tenantId))
        {
            status = signInsEventTypeSetting[tenantId];
        }
        else
        {
            //default value - false
            signInsEventTypeSetting.Add(tenantId, false);
            status = signInsEventTypeSetting[tenantId];
            UpdateSettingInPersistentCache(signInsEventTypeSetting);
        }
        return status;
    }

    public static bool ModifySignInsEventTypeSettingStatus(int tenantId, bool status)
    {
        try
        {
            Dictionary<int, bool> signInsEventTypeSetting = GetSignInsEventTypeSetting();
            // A nonzero tenant id sets or adds only that tenant's entry.
            if (tenantId != 0)
                signInsEventTypeSetting[tenantId] = status;
            else
            {
                //0 for toggling for all
                Log.Info($"Updating SignInsEventTypeSetting for all tenants, Status:{status}");
                // Tenant 0 rebuilds the dictionary from the current tenant list, so entries for
                // ids not returned by GetAllTenantIds are dropped.
                signInsEventTypeSetting = new Dictionary<int, bool>();
                foreach (int tId in TenantInfo.GetAllTenantIds())
                {
                    signInsEventTypeSetting.Add(tId, status);
                }
            }
            UpdateSettingInPersistentCache(signInsEventTypeSetting);
            Log.Info($"SignInsEventTypeSetting updated successfully, T:{tenantId}, Status:{status}");
            return true;
        }
        catch (System.Exception e)
        {
            // Any failure, including one in the cache write, is logged and reported as false.
            Log.Exception(e);
            return false;
        }
    }

    static Dictionary<int, bool> GetSignInsEventTypeSetting()
    {
        Dictionary<int, bool>? settings = CacheManager.Get<Dictionary<int, bool>>(azureSignInsEventTypesSettingsKey);
        // A missing cache entry is treated as an empty setting set rather than null.
        if (settings == null)
            settings = new Dictionary<int, bool>();
        return settings;
    }

    static void UpdateSettingInPersistentCache(Dictionary<int, bool> signInsEventTypeSetting)
    {
        CacheManager.Put(azureSignInsEventTypesSettingsKey, signInsEventTypeSetting);
    }
}
