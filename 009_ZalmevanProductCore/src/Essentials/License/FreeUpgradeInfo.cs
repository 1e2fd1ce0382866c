/*
 * Tracks whether an installation with an older license may upgrade for free, and keeps that state
 * in the cache under freeUpgradeInfoCacheKey. CheckAndUpdateFreeUpgrade runs on activation: it
 * reads the state through Get, checks whether the licensed packs differ from the packs compatible
 * with the license, and saves through Set. For licenses of version 3 or later, or already ended,
 * it marks the upgrade restricted instead.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Essentials.Caching;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.License;
public class FreeUpgradeInfo
{
    public bool isConverted { get; set; }
    public bool isFreeUpgradable { get; set; }
    public bool isUpgraded { get; set; }
    public bool isFreeUpgradeRestricted { get; set; }
    public PurchaseUnits upgradableInfo { get; set; } = null;

    /// <summary>
    /// Since this is rendering for UI, default everything false and don't upgrade without open modal for confirmation.
    /// </summary>
    public FreeUpgradeInfo()// To avoid group - default product
    {
        isConverted = false;
        isFreeUpgradable = false;
        isUpgraded = false;
        isFreeUpgradeRestricted = false;
    }

    public static string freeUpgradeInfoCacheKey = "free-upgrade-info";
    private static FreeUpgradeInfo _this = null;

    /// <summary>
    /// Returns null when the cache is not initialized. A cache miss returns a new all-false
    /// instance without storing it, so nothing is persisted until Set is called; the current stack
    /// trace is logged on a miss.
    /// </summary>
    public static FreeUpgradeInfo Get()
    {
        if(!CacheManager.GetInitializationStatus())
        {
            Log.Error($"CacheManager is not yet initialized");
            return null;
        }

        object cacheInfo = CacheManager.Get(freeUpgradeInfoCacheKey);

        if(cacheInfo != null)
        {
            // _this is overwritten on each call and only mirrors the last value returned.
            _this = (FreeUpgradeInfo)cacheInfo;
        }
        else
        {
            _this = new FreeUpgradeInfo();
            Log.Info(System.Environment.StackTrace);
        }

        return _this;
    }

    /// <summary>
    /// Stores info in the cache as persistent; a failure is logged with the object's JSON rather
    /// than thrown.
    /// </summary>
    public static void Set(FreeUpgradeInfo info, bool printDetailedLog = true)
    {
        try
        {
            CacheManager.Put(freeUpgradeInfoCacheKey, info, isPersistent: true);
            if(printDetailedLog) { 
                Log.Info($" CacheManager put FreeUpgradeInfo " + info.ToJsonString(false));
            }
        }
        catch(Exception ex) { Log.Exception(ex, info.ToJsonString(false) ?? ""); }
    }

    /// <summary>
    /// Only an entry already in the cache is updated; when none exists nothing is written, so a
    /// later Get still returns an unrestricted default.
    /// </summary>
    public static void RestrictFreeUpgrade()
    {
        object cacheInfo = CacheManager.Get(freeUpgradeInfoCacheKey);

        if(cacheInfo != null)
        {
            FreeUpgradeInfo info = (FreeUpgradeInfo)cacheInfo;
            info.isFreeUpgradeRestricted = true;
            Set(info);
        }
    }

    /// <summary>
    /// License Version &lt; 3 and the First activation requires free upgrade to V3 if product packs missmatch with license components.
    /// Then set free upgrade information and let user decide to upgrade from UI.
    /// Later Restrict the free management upgrade.
    /// </summary>
    public static void CheckAndUpdateFreeUpgrade(LicenseDetails licenseDetails, Dictionary<string, PurchaseUnits> licensedProductPacks)
    {
        try
        {
            FreeUpgradeInfo freeUpgradeInfo = Get();
            // Free upgrade applies only to licenses older than version 3 that have not yet ended;
            // every other license goes to the restriction branch.
            if(licenseDetails.GetLicenseVersion() < 3 && licenseDetails.endDate > DateTime.UtcNow)
            {
                if (!licenseDetails.licenseComponents.IsNullOrEmpty())
                {
                    // Once isUpgraded is set, later activations leave the stored info untouched.
                    if (!freeUpgradeInfo.isUpgraded)
                    {
                        freeUpgradeInfo.isConverted = true;
                        PurchaseUnits CompatibleLicensePacks = PurchaseUnits.GetFromExistingLCs(licenseDetails, isForFreeUpgrade: true);
                        // Throws if licensedProductPacks has no entry for the compatible packs'
                        // product name; the catch below logs it.
                        PurchaseUnits ExistingLicensedPacks = licensedProductPacks[CompatibleLicensePacks.productName];

                        // Packs are compared by their JSON text, so any difference in contents or
                        // order marks the installation upgradable; when they match, isConverted is
                        // still saved with isFreeUpgradable unchanged.
                        if (CompatibleLicensePacks.packs.ToJsonString(false) != ExistingLicensedPacks.packs.ToJsonString(false))
                        {
                            freeUpgradeInfo.upgradableInfo = CompatibleLicensePacks;
                            freeUpgradeInfo.isFreeUpgradable = true;
                        }
                        FreeUpgradeInfo.Set(freeUpgradeInfo);
                        Log.Info("Free Upgrade found for this activated order-id!");
                    }
                    else
                    {
                        Log.Info("Free Management Upgrade is already done for this installation!");
                    }
                }
            } else 
            {
                if(!freeUpgradeInfo.isFreeUpgradeRestricted)
                {
                    FreeUpgradeInfo.RestrictFreeUpgrade();
                    Log.Info("Free Management Upgrade is Restricted for this installation!");
                }
            }
        }
        catch(Exception ex)
        {
            Log.Exception(ex, "Exception while getting Free upgrade info on activation");
        }
    }
}
