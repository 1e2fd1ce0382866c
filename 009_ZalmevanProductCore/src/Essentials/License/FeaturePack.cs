/*
 * Describes each feature together with the edition pack that makes it available, and builds
 * per-product tables of such features at startup. GlobalFeaturePacks.Initialize runs
 * PrepareGlobalFeatures once: it first turns every top-level FeatureConfig into a FeaturePack tree
 * in AllFeaturesFromConfig, then for each root product loads that product's default edition packs
 * into DefaultEditionPacks and at once builds its feature table from them. The order inside the
 * loop matters because DefaultEditionPacks is replaced per product and GetBasicEditionInfo reads
 * whatever it holds at the time. FeatureConfig.Initialize must run beforehand, otherwise the
 * feature tables come out empty.
 */
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.Common.Utils;
using System.Collections.Generic;
using System;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.License;

public class FeaturePack
{
    private static Dictionary<int, FeaturePack> featurePacks = new();
    private static Dictionary<string, FeaturePack> featurePacksByName = new();
    public string packName { get; set; } = string.Empty;
    public string packDisplayName { get; set; } = string.Empty;
    public string description { get; set; } = string.Empty;
    public int featureId { get; set; }

    public int bitMaskId { get; set; }
    // availableIn = Edition range available in
    // packType = 0-Core, 1-sub pack
    public LicenseEdition edition { get; set; }

    public string availableIn { get; set; } = string.Empty;

    /// <summary>
    /// Bit mask id of the included pack that grants this feature, set by GetBasicEditionInfo.
    /// </summary>
    public int availableInMask { get; set; }

    public int packType { get; set; }
    public string? limitationMsg { get; set; }
    //   freeLimit = "1000"-all, 0-Not-Allowed, 1-Allowed with limit, 2-Allowed without limit
    public int freeLimit { get; set; }

    public int? usageLimit { get; set; }

    public bool isAllowed { get; set; }

    public bool isPartiallyAllowed { get; set; }

    /// <summary>
    /// Sub-feature packs keyed by packName; CheckIsAvailable treats a non-empty set as part of
    /// availability.
    /// </summary>
    public Dictionary<string, FeaturePack> featureIncludes { get; set; } = new();

    public int[] allowedItems { get; set; }

    #region ctors
    public FeaturePack() // Avoid usage but need for (deserialization)
    {

    }

    /// <summary>
    /// Copies only identity and text from the config; availability fields keep their defaults
    /// (isAllowed and isPartiallyAllowed false, freeLimit 0, no usageLimit).
    /// </summary>
    public FeaturePack(FeatureConfig featureConfig)
    {
        featureId = featureConfig.featureId;

        bitMaskId = featureConfig.bitMaskId;
        packName = featureConfig.packName;
        packDisplayName = featureConfig.packDisplayName;
        description = featureConfig.description;
    }

    /// <summary>
    /// Unlike the config-based constructor, this one defaults to freeLimit 1 and isPartiallyAllowed
    /// true.
    /// </summary>
    public FeaturePack(int featureId, string packName, string packDisplayName, int freeLimit = 1, bool isAllowed = false, bool isPartiallyAllowed = true)
    {
        this.featureId = featureId;
        this.packName = packName;
        this.packDisplayName = packDisplayName;
        this.freeLimit = freeLimit;
        this.isAllowed = isAllowed;
        this.isPartiallyAllowed = isPartiallyAllowed;
    }
    #endregion
}

public class GlobalFeaturePacks
{
    /// <summary>
    /// Product id to that product's available features keyed by packName; rebuilt by
    /// LoadFeaturesByService.
    /// </summary>
    public static Dictionary<int, Dictionary<string, FeaturePack>> GlobalFeaturesByProduct = new();
    /// <summary>
    /// Every top-level configured feature as a FeaturePack tree, whether or not any edition grants
    /// it.
    /// </summary>
    public static Dictionary<string, FeaturePack> AllFeaturesFromConfig = new();
    /// <summary>
    /// Core edition packs of the product processed most recently, keyed as returned by
    /// GetEditionPacksFromTable.
    /// </summary>
    public static Dictionary<string, ProductLicensePack> DefaultEditionPacks = new();

    public static bool isInitialized = false; 

    public static void Initialize(bool isForceInit = false)
    {
        // The flag is set even when preparation failed, because PrepareGlobalFeatures logs its own
        // exceptions; isForceInit reruns it.
        if (!isInitialized | isForceInit)
        {
            PrepareGlobalFeatures();
            isInitialized = true;
        }
    }
    public static void PrepareGlobalFeatures()
    {
        try
        {
            GetAllFeaturesFromConfig();

            foreach (var rootProduct in GlobalProductItems.RootProducts)
            {
                GetDefaultEditionPacks(rootProduct.Key);
                LoadFeaturesByService(rootProduct.Key);
            }
        } catch (Exception ex) { Log.Exception(ex); }
    }

    public static void GetAllFeaturesFromConfig()
    {
        try
        {
            Dictionary<string, FeatureConfig> _allFeaturesFromConfig = FeatureConfig.GetAllFeatureConfig();
            foreach (var featurePair in _allFeaturesFromConfig)
            {
                FeaturePack? featurePack = GetFeaturePackFromFeatureConfig(featurePair.Value);
                if (featurePack != null)
                {
                    AllFeaturesFromConfig.Add(featurePack.packName, featurePack);
                }
            }
        } catch (Exception ex) { Log.Exception(ex); }
    }

    /// <summary>
    /// Converts a config and its sub-features recursively into FeaturePacks linked through
    /// featureIncludes; if building the children throws, the exception is logged and the pack is
    /// returned without them.
    /// </summary>
    public static FeaturePack? GetFeaturePackFromFeatureConfig(FeatureConfig featureConfig)
    {
        FeaturePack featurePack = new FeaturePack(featureConfig); 
        try
        {
            if (featureConfig.hasSubFeatures)
            {
                Dictionary<string, FeaturePack> subFeaturePacks = new Dictionary<string, FeaturePack>();

                foreach (var featurePair in featureConfig.subFeaturesByName)
                {
                    FeaturePack? subFeaturePack = GetFeaturePackFromFeatureConfig(featurePair.Value);
                    if (subFeaturePack != null)
                    {
                        subFeaturePacks.Add(subFeaturePack.packName, subFeaturePack);
                    }
                }
                featurePack.featureIncludes = subFeaturePacks;
            }
        } catch(Exception ex) { Log.Exception(ex); }

        return featurePack;
    }

    public static void GetDefaultEditionPacks(int serviceId)
    {
        var parameterToValue = new NHibernate.Criterion.Conjunction();
        // Selects this product's packs with packType 0 (core, per the packType note) and excludes
        // editionId 99.
        parameterToValue.Add(NHibernate.Criterion.Restrictions.Eq("productId", serviceId)).Add(NHibernate.Criterion.Restrictions.Eq("packType", 0)).Add(NHibernate.Criterion.Restrictions.Not(NHibernate.Criterion.Restrictions.Eq("editionId", 99)));

        var ProductLicensePack = GlobalProductItems.GetEditionPacksFromTable(parameterToValue);

        foreach(var PLPack in ProductLicensePack)
        {
            // includedPacks must be filled here because GetBasicEditionInfo searches only through
            // includedPacks and skips editions where it is null.
            PLPack.Value.includedPacks = PLPack.Value.GetIncludedPacks();
        }
        // Replaces the previous product's packs entirely.
        DefaultEditionPacks = ProductLicensePack;
    }
    /// <summary>
    /// LoadFeaturesByService: Executed this method in the first method- to load the features (random)
    /// New Implementation: DefaultEditionPacks => GlobalFeaturesByProduct
    /// Each feature from FeatureDefinitions is to go through DefaultEditionPacks
    /// will get the available in of that feature (from AllLCPacks/ALLProductPacks)
    /// if allowed - will copy info as it is
    /// else - will set isAllowd to false and ignore rest of info
    /// </summary>
    public static void LoadFeaturesByService(int serviceId)
    {
        Dictionary<string, FeaturePack> featuresByName = new Dictionary<string, FeaturePack>();

        try
        {
            // Includes the product 0 features that FeatureConfig merges in.
            Dictionary<string, FeatureConfig> featureConfigs = FeatureConfig.GetAllFeatureConfigByProduct(serviceId);

            foreach (var featureConfig in featureConfigs)
            {                
                // A null result means no default edition grants the feature, so it is left out of
                // the product's table.
                FeaturePack? basicEditionInfo = GetBasicEditionInfo(featureConfig.Value);
                if (basicEditionInfo != null)
                {
                    featuresByName.Add(basicEditionInfo.packName, basicEditionInfo);
                }
            }

            // Reached only if every feature was processed without an exception, so a failure
            // leaves this product's previous table in place.
            if (!GlobalFeaturesByProduct.ContainsKey(serviceId))
            {
                GlobalFeaturesByProduct.Add(serviceId, featuresByName);
            }
            else
            {
                GlobalFeaturesByProduct[serviceId] = featuresByName;
            }
            Log.Info($"{serviceId} - Features loaded successfully!");
        } catch (Exception ex) { Log.Exception(ex); }
    }

    // Serves for default editions [Premium, Professional etc]
    public static FeaturePack? GetBasicEditionInfo(FeatureConfig featureConfig, string keyToCheck = "")
    {
        // Top-level features are looked up by packName; sub-features pass a dotted path built from
        // their ancestors, e.g. "A.B" for sub-feature B of A, so the same child name under
        // different parents is checked separately.
        keyToCheck = (keyToCheck == "") ? featureConfig.packName : keyToCheck;

        FeaturePack featurePack = new FeaturePack(featureConfig);
        try
        {
            bool isPackAllowed = false;

            // Editions and their included packs are scanned in dictionary order; the first
            // included pack whose entry for the key is allowed and passes CheckIsAvailable
            // supplies availableIn, the mask, packType and edition, and the two breaks stop both
            // loops at that first match.
            foreach (var defaultpack in DefaultEditionPacks)
            {
                if (defaultpack.Value.includedPacks != null)
                {
                    foreach (var includedPackPair in defaultpack.Value.includedPacks)
                    {
                        LicenseCapabilityPack includedPack = includedPackPair.Value;
                        FeaturePack? featurePackInIncludedPack = includedPack.GetFeatureFromPack(keyToCheck);

                        if (featurePackInIncludedPack != null)
                        {
                            bool isAvailable = (featurePackInIncludedPack.isAllowed) ? CheckIsAvailable(featurePackInIncludedPack) : false;
                            if (isAvailable)
                            {
                                isPackAllowed = true;
                                featurePack.availableIn = includedPack.packName;
                                featurePack.availableInMask = includedPack.bitMaskId;
                                featurePack.packType = includedPack.packType;
                                featurePack.edition = (Zalmevan.Configurations.Entities.LicenseEdition)includedPack.edition;

                                // Sub-features are resolved only for the matched pack, each
                                // searched again across all default editions under its dotted key;
                                // children that no edition grants are dropped from
                                // featureIncludes.
                                if (featureConfig.hasSubFeatures)
                                {
                                    Dictionary<string, FeaturePack> subFeaturePacks = new Dictionary<string, FeaturePack>();

                                    foreach (var featurePair in featureConfig.subFeaturesByName)
                                    {
                                        string subFeatureKeyToCheck = keyToCheck + "." + featurePair.Key;
                                        FeaturePack? subFeaturePack = GetBasicEditionInfo(featurePair.Value, subFeatureKeyToCheck);
                                        if (subFeaturePack != null)
                                        {
                                            subFeaturePacks.Add(subFeaturePack.packName, subFeaturePack);
                                        }
                                    }
                                    featurePack.featureIncludes = subFeaturePacks;
                                    Log.Info("Sub features info updated for " + featureConfig.packName);
                                }
                                Log.Info("EditionInfo updated for " + featureConfig.packName + " - " + featurePack.availableIn);
                                break;
                            }
                        }
                    }
                }

                if (isPackAllowed)
                {
                    break;
                }
            }

            // Returns null when no edition grants the key, which callers use to omit the feature.
            if (!isPackAllowed)
            {
                featurePack = null;
            }
        } catch(Exception ex) { Log.Exception(ex); }

        return featurePack;
    }

    /// <summary>
    /// A pack that is not partially allowed is fully available. A partially allowed one counts only
    /// with no usage limit and at least one included sub-pack. Example: isPartiallyAllowed true
    /// with usageLimit 100 gives false; with usageLimit null and two entries in featureIncludes it
    /// gives true.
    /// </summary>
    public static bool CheckIsAvailable(FeaturePack pack)
    {
        bool isAvailable = false;

        if (!pack.isPartiallyAllowed)
        {
            isAvailable = true;
        }
        else
        {
            if (!(pack.usageLimit!= null) && pack.featureIncludes.Count > 0)
            {
                isAvailable = true;
            }
        }

        return isAvailable;
    }

    /// <summary>
    /// Ranks a feature 2 when it is both allowed and fully available, and 1 otherwise, including
    /// allowed but limited features.
    /// </summary>
    public static int GetFeaturePriorityLevel(FeaturePack feature)
    {
        if (feature.isAllowed && CheckIsAvailable(feature))
        {
            return 2;
        }
        else
        {
            return 1;
        }
    }
}
