/*
 * Keeps the licensing pack and add-on pricing versions the product last loaded, held in the cache
 * under licensingVersionCacheKey, and refreshes them against the license host.
 * RefreshLicensingInfo fetches the host's versions, compares each field with the cached ones into
 * a flag mask, reloads only the parts that differ, and writes the updated versions back to the
 * cache. Failures in fetching or comparing are logged and end up as no change.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.License;
using Newtonsoft.Json;
using System;
using System.Text.Json.Serialization;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Utils;

namespace Zalmevan.ProductCore.Essentials.ProductAutoUpdate
{
    public class LatestLicenseVersionHandler
    {
        public static string licensingVersionCacheKey = "active-license-version";

        public string packVersion { get; set; }

        public string addonPricing { get; set; }

        /// <summary>
        /// Get returns these defaults whenever the cache is not initialised or holds nothing under
        /// the key, so a first refresh compares the host's values against them.
        /// </summary>
        public LatestLicenseVersionHandler()
        {
            packVersion = "6000";
            addonPricing = "6000";
        }

        public static LatestLicenseVersionHandler Get()
        {
            LatestLicenseVersionHandler licensingVersion = new LatestLicenseVersionHandler();

            if (CacheManager.GetInitializationStatus())
            {
                var licensingVersionSO = CacheManager.Get(licensingVersionCacheKey);
                if (licensingVersionSO != null) licensingVersion = (LatestLicenseVersionHandler)licensingVersionSO;
            }
            return licensingVersion;
        }

        public static LatestLicenseVersionHandler GetActiveLicensingVersion()
        {
            try
            {
                // Any exception from the request or the deserialisation is logged and turns into a
                // null result.
                string strData = HttpUtil.Get(WebSiteLink.licenseHost + "api/updates/packAndPricing", null, null, true);

                var versionDetails = strData.DeserializeFromJson<LatestLicenseVersionHandler>(true);
                return versionDetails;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }

        [Flags]
        private enum ChangeMask
        {
            None = 0,
            Packs = 1,
            AddOnPricing = 2,
        }

        /// <summary>
        /// Compares by plain string inequality: cached packVersion "6000" against host "6001" with
        /// equal pricing gives Packs only, both differing gives Packs | AddOnPricing (3), and a
        /// null host result gives None.
        /// </summary>
        private static ChangeMask CheckIsAnyChangesFoundInLS(LatestLicenseVersionHandler versionInfoFromSite)
        {
            ChangeMask diffs = ChangeMask.None;
            try
            {
                if (versionInfoFromSite != null)
                {
                    var currentLicensingVersion = Get();
                    if (currentLicensingVersion.packVersion != versionInfoFromSite.packVersion)
                        diffs = diffs | ChangeMask.Packs;
                    if (currentLicensingVersion.addonPricing != versionInfoFromSite.addonPricing)
                        diffs = diffs | ChangeMask.AddOnPricing;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return diffs;
        }

        public static void RefreshLicensingInfo()
        {
            try
            {
                LatestLicenseVersionHandler currentLicenseVersion = Get();
                LatestLicenseVersionHandler newLicenseVersion = GetActiveLicensingVersion();

                var changes = CheckIsAnyChangesFoundInLS(newLicenseVersion);
                if (changes != ChangeMask.None)
                {
                    // Captured as JSON before any field changes, so the log line below can show
                    // the before and after values.
                    var oldValue = currentLicenseVersion.ToJsonString();
                    if ((changes & ChangeMask.Packs) == ChangeMask.Packs)
                    {
                        // The pack version advances only when the reload reports success, so after
                        // a failed reload the next refresh sees the difference again.
                        if (GlobalEditionPacks.ClearAndReloadPacks(true))
                        {
                            currentLicenseVersion.packVersion = newLicenseVersion.packVersion;
                        } 
                        Log.Info("Edition Packs refreshed and loaded from cloud!");
                    }

                    if ((changes & ChangeMask.AddOnPricing) == ChangeMask.AddOnPricing)
                    {
                        CostableEntityLicenser.GetAddonsPricing();
                        // Unlike the pack version, the pricing version is taken from the host
                        // without checking the outcome of the reload above.
                        currentLicenseVersion.addonPricing = newLicenseVersion.addonPricing;
                        Log.Info("Edition Packs refreshed and loaded from cloud!");
                    }

                    // The cache is written only on this path, so a refresh with no differences
                    // leaves the stored versions untouched.
                    CacheManager.Put(licensingVersionCacheKey, currentLicenseVersion);
                    Log.Info("Changes found - Cache updated from " + oldValue + " to " + currentLicenseVersion.ToJsonString());
                }
                else
                {
                    Log.Info("Refreshed - No version changes found!");
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }
}
