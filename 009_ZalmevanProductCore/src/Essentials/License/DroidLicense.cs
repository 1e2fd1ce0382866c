namespace Zalmevan.ProductCore.Essentials.License;

using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;

public class DroidLicense
{
    public static string SUFFIX_PRO_EDITION = "Pro";
    public static string PROK_PACK_NAME = "proPack";
    /// <summary>
    /// Declared here but not read by any code in this class.
    /// </summary>
    public static bool AllComponentsMandatoryForProPack = true;

    public Dictionary<string, LicenseComponent> licenseComponents { get; set; }

    private DroidLicense()
    {
        licenseComponents = new();
    }

    static DroidLicense _this = null;

    private static void Initialize()
    {
        _this = new();
    }

    public static void InitializeFromWebsite()
    {
        _this = new();
    }
    public static DroidLicense Get()
    {
        if (_this == null)
        {
            Initialize();
        }
        return _this;
    }

    /// <summary>
    /// Registers a license component with the DroidLicense class.
    /// </summary>
    /// <param name="licenseComponent">The license component to be registered.</param>
    public void RegisterComponent(LicenseComponent licenseComponent)
    {
        // Add the license component to the licenseComponents dictionary with the package name as the key.
        _this.licenseComponents.Add(licenseComponent.packName, licenseComponent);
        Log.Info($"licenseComponent :" + licenseComponent.ToJsonString());
    }


    /// <summary>
    /// returns all modules mentioned in licenseComponentFormat <name,quantity>
    /// applying all inclusive component to respective pack eg : AdminPro also has tenantpro,reportPro etc.,.
    /// </summary>
    public Dictionary<string, int> ExpandLicenseComponents(string licenseComponentFormat)
    {

        Dictionary<string, int> result = licenseComponentFormat.DeserializeFromJson<Dictionary<string, int>>(true);

        return ExpandLicenseComponents(result);

    }


    /// <summary>
    /// returns all modules mentioned in licenseComponentFormat <name,quantity>
    /// applying all inclusive component to respective pack eg : AdminPro also has tenantpro,reportPro etc.,.
    /// </summary>
    /// <param name="purchasedComponents"></param>
    /// <returns></returns>
    public Dictionary<string, int> ExpandLicenseComponents(Dictionary<string, int> purchasedComponents)
    {
        Log.Info($"licenseComponentFormat :" + licenseComponents.ToJsonString());

        Dictionary<string, int> result = new();


        try
        {
            Log.Info($"Before expanding components " + purchasedComponents.ToJsonString());

            foreach (var pair in purchasedComponents)
            {

                Log.Info($"Processing " + pair.ToJsonString());

                if (_this.licenseComponents.ContainsKey(pair.Key))
                {

                    // A pack is counted only when its quantity is positive and it was not already
                    // added, so zero or negative entries are dropped.
                    if (!result.ContainsKey(pair.Key) && pair.Value > 0)
                    {
                        result.Add(pair.Key, pair.Value);

                        // add inclusive components.
                        // for admin tenant etc.,
                        LicenseComponent lComponent = _this.licenseComponents[pair.Key];
                        if (lComponent.inclusivePacks != null && lComponent.inclusivePacks.Count > 0)
                        {
                            foreach (var inclusivePackName in lComponent.inclusivePacks)
                            {
                                // Every inclusive pack name must itself be registered, or the
                                // indexer throws; the catch then logs it and returns only what was
                                // expanded so far.
                                LicenseComponent licenseComponent = _this.licenseComponents[inclusivePackName];
                                bool ignore = false;
                                // An inclusive pack is skipped when the buyer also purchased it
                                // above its free limit, so the explicit purchase is used instead
                                // of the parent's quantity. Example: proPack 10 including
                                // adminPack with free limit 1; adminPack bought as 5 keeps 5,
                                // bought as 1 gets 10.
                                if (purchasedComponents.ContainsKey(licenseComponent.packName))
                                {
                                    if (purchasedComponents[licenseComponent.packName] > licenseComponent.freeLimit)
                                    {
                                        ignore = true;
                                    }
                                }
                                if (!ignore)
                                {
                                    // Add throws if the inclusive pack is already in result, for
                                    // example when two purchased packs include it or it was added
                                    // directly earlier, which ends the expansion through the
                                    // catch.
                                    result.Add(inclusivePackName, pair.Value);
                                }
                            }
                        }
                    }
                }
                else
                {
                    Log.Error("Unknown license module " + pair.Key + " found!");
                }
            }
        }
        catch (Exception e)
        {
            Log.Info("Exception ExpandLicenseComponents " + e.StackTrace);

            Log.Exception(e);
        }
        Log.Info($"After expanding license components " + result.ToJsonString(true));
        return result;
    }



    /// <summary>
    /// Retrieves the license components from the expandedLicenseComponents dictionary that match the specified LicenseEdition.
    /// </summary>
    /// <param name="expandedLicenseComponents">A dictionary containing expanded license components, where the key is the license component ID and the value is the quantity.</param>
    /// <param name="packType">The LicenseEdition to match against the license components.</param>
    /// <returns>A dictionary containing the license components from expandedLicenseComponents that match the specified LicenseEdition.</returns>
    public Dictionary<string, int> GetEditionSpecificComponentsFromExpandedLC(Dictionary<string, int> expandedLicenseComponents, LicenseEdition packType)
    {
        Dictionary<string, int> result = new Dictionary<string, int>();

        foreach (var pair in expandedLicenseComponents)
        {
            if (_this.licenseComponents.ContainsKey(pair.Key))
            {
                LicenseComponent lc = _this.licenseComponents[pair.Key];

                if (lc.edition == packType)
                {
                    result.Add(pair.Key, pair.Value);
                }
            }
        }

        // The dictionary is interpolated directly rather than serialised, so the log shows its
        // type name, not its contents.
        Log.Info($"expandedLicenseComponents {expandedLicenseComponents} returning {result.ToJsonString()} for edition {packType.ToString()}");
        return result;
    }

    /// <summary>
    /// Returns a string containing the names of the packs with a positive value in the given dictionary.
    /// </summary>
    /// <param name="licenseComponentsDict">A dictionary containing license components and their corresponding values.</param>
    /// <returns>A string containing the names of the packs with a positive value, separated by spaces.</returns>
    public string GetSelectedPacks(Dictionary<string, int> licenseComponentsDict)
    {
        string allPackStr = "";
        foreach (var pair in licenseComponentsDict)
        {

            if (pair.Value > 0)
            {
                allPackStr += $" {pair.Key} ";
            }
        }
        return allPackStr;
    }

    public Dictionary<string, int> GetUnSelectedPacks(Dictionary<string, int> licenseComponentsDict)
    {
        Dictionary<string, int> unSelectedPacks = new Dictionary<string, int>();
        foreach (var pair in licenseComponentsDict)
        {

            if (pair.Value <= 0)

                unSelectedPacks.Add(pair.Key, pair.Value);
        }
        return unSelectedPacks;
    }

    /// <summary>
    /// Returns the count of licensed users based on the license components dictionary passed as input.
    /// </summary>
    /// <param name="licenseComponentsDict">A dictionary containing license components and their corresponding values.</param>
    /// <returns>The count of licensed users.</returns>
    public int GetLicensedUsersCount(Dictionary<string, int> licenseComponentsDict)
    {
        // 150 is returned when no report or audit pack has a positive quantity; otherwise the
        // first matching pack found in enumeration order supplies the count.
        int numberOfUsers = 150;
        foreach (var pair in licenseComponentsDict)
        {
            if (pair.Key == LicenseComponents.ReportPack.name || pair.Key == LicenseComponents.ReportPackPro.name || pair.Key == LicenseComponents.AuditPack.name || pair.Key == LicenseComponents.AuditPackPro.name)
            {
                if (pair.Value > 0)
                {
                    numberOfUsers = pair.Value;
                    break;
                }
            }
        }
        return numberOfUsers;
    }

    /// <summary>
    /// Gets the count of admins based on the purchased license components.
    /// </summary>
    /// <param name="licenseComponentsDict">Dictionary containing the purchased license components and their corresponding count.</param>
    /// <returns>The count of admins.</returns>
    public int GetAdminCount(Dictionary<string, int> licenseComponentsDict)
    {
        // Defaults to 1. The Pro pack is checked first and counts only above its free limit; a
        // quantity at or under the limit falls through to the standard pack. Both pack names must
        // be registered or the indexer throws.
        int adminCount = 1;

        if (licenseComponentsDict.ContainsKey(LicenseComponents.AdminPackPro.name) && licenseComponentsDict[LicenseComponents.AdminPackPro.name] > licenseComponents[LicenseComponents.AdminPackPro.name].freeLimit)
        {
            adminCount = licenseComponentsDict[LicenseComponents.AdminPackPro.name];
        }
        else if (licenseComponentsDict.ContainsKey(LicenseComponents.AdminPack.name) && licenseComponentsDict[LicenseComponents.AdminPack.name] > licenseComponents[LicenseComponents.AdminPack.name].freeLimit)
        {
            adminCount = licenseComponentsDict[LicenseComponents.AdminPack.name];
        }
        return adminCount;
    }

    public int GetTenantCount(Dictionary<string, int> licenseComponentsDict)
    {
        // Same rule as GetAdminCount: defaults to 1, Pro checked before the standard pack, and
        // each counts only above its free limit.
        int tenantCount = 1;

        if (licenseComponentsDict.ContainsKey(LicenseComponents.TenantPackPro.name) && licenseComponentsDict[LicenseComponents.TenantPackPro.name] > licenseComponents[LicenseComponents.TenantPackPro.name].freeLimit)
        {
            tenantCount = licenseComponentsDict[LicenseComponents.TenantPackPro.name];
        }
        else if (licenseComponentsDict.ContainsKey(LicenseComponents.TenantPack.name) && licenseComponentsDict[LicenseComponents.TenantPack.name] > licenseComponents[LicenseComponents.TenantPack.name].freeLimit)
        {
            tenantCount = licenseComponentsDict[LicenseComponents.TenantPack.name];
        }
        return tenantCount;
    }

    /// <summary>
    /// Retrieves the license components with details from the given license components string.
    /// </summary>
    /// <param name="licenseComponents">The license components string.</param>
    /// <returns>A dictionary containing the license components with their corresponding details.</returns>
    public Dictionary<string, LicenseComponent> GetLicenseComponentsWithDetails(string licenseComponents)
    {
        Dictionary<string, LicenseComponent> licenseComponentDetails = new Dictionary<string, LicenseComponent>();
        try
        {
            Dictionary<string, int> keyValues = licenseComponents.DeserializeFromJson<Dictionary<string, int>>(true);

            foreach (var pair in keyValues)
            {
                if (_this.licenseComponents.ContainsKey(pair.Key))
                {
                    LicenseComponent licenseComponent = new LicenseComponent();
                    // Each entry is a copy of the registered definition with the purchased
                    // quantity set, so the registered component is not changed. Unknown names are
                    // logged and left out.
                    _this.licenseComponents[pair.Key].CopyPropertiesTo(licenseComponent);
                    licenseComponent.purchasedQuantity = pair.Value;
                    licenseComponentDetails.Add(pair.Key, licenseComponent);
                }
                else
                {
                    Log.Error($"License Pack " + pair.Key + " is not defined yet!");
                }
            }
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }

        return licenseComponentDetails;
    }



    /// <summary>
    /// Retrieves the license edition based on the provided license components.
    /// </summary>
    /// <param name="licenseComponents">The license components to check against.</param>
    /// <returns>The license edition.</returns>
    public LicenseEdition GetLicenseEdition(string licenseComponents)
    {
        Dictionary<string, LicenseComponent> licenseEdition = GetLicenseComponentsWithDetails(licenseComponents);
        foreach (var pair in licenseEdition)
        {

            // Pro is returned as soon as any Pro-edition pack is above its free limit; Pro packs
            // at or below the limit leave the edition Free.
            if (pair.Value.edition == LicenseEdition.Pro && pair.Value.purchasedQuantity > pair.Value.freeLimit)
            {
                return LicenseEdition.Pro;
            }

        }
        return LicenseEdition.Free;

    }

    public Dictionary<string, LicenseComponent> GetMismatchLicenseComponents(string oldLicenseComponents, string newLicenseComponents)
    {
        Dictionary<string, LicenseComponent> mismatchComponent = new Dictionary<string, LicenseComponent>();
        Dictionary<string, LicenseComponent> oldLicenseComponentList = GetLicenseComponentsWithDetails(oldLicenseComponents);
        Dictionary<string, LicenseComponent> newLicenseComponentList = GetLicenseComponentsWithDetails(newLicenseComponents);
        if (GetLicenseEdition(oldLicenseComponents) != GetLicenseEdition(newLicenseComponents))
        {
            // An edition change is reported as a single "licenseEdition" entry with a null value,
            // and no per-pack differences are given.
            mismatchComponent.Add("licenseEdition", null);
            return mismatchComponent;
        }
        Dictionary<string, LicenseComponent> editionSpecificPacks = GetEditionSpecificPacks(GetLicenseEdition(oldLicenseComponents));
        foreach (var pair in editionSpecificPacks)
        {
            // Only packs present in both strings are compared, so a pack added or removed between
            // them is not reported.
            if (oldLicenseComponentList.ContainsKey(pair.Key) && newLicenseComponentList.ContainsKey(pair.Key) && oldLicenseComponentList[pair.Key].purchasedQuantity != newLicenseComponentList[pair.Key].purchasedQuantity)
            {
                LicenseComponent licenseComponent = new LicenseComponent();
                pair.Value.CopyPropertiesTo(licenseComponent);
                mismatchComponent.Add(pair.Key, licenseComponent);
                // On the returned copy, purchasedQuantity holds the new quantity and
                // toPurchaseQuantity holds the old one.
                mismatchComponent[pair.Key].purchasedQuantity = newLicenseComponentList[pair.Key].purchasedQuantity;
                mismatchComponent[pair.Key].toPurchaseQuantity = oldLicenseComponentList[pair.Key].purchasedQuantity;
            }
        }
        return mismatchComponent;
    }

    public Dictionary<string, LicenseComponent> GetEditionSpecificPacks(LicenseEdition licenseEdition)
    {
        Dictionary<string, LicenseComponent> editionSpecificPacks = new Dictionary<string, LicenseComponent>();
        foreach (var pair in _this.licenseComponents)
        {
            if (pair.Value.edition == licenseEdition)
            {
                editionSpecificPacks.Add(pair.Key, pair.Value);
            }
        }
        return editionSpecificPacks;
    }
}
