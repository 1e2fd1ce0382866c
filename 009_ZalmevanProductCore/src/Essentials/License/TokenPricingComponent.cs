/*
 * Prices token use for one pack. A pack is set up either with per-edition slab rates or as a fixed
 * cost with optional per-setting costs, and its methods turn units, an edition or a setting id
 * into tokens.
 */
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.License;

public class TokenPricingComponent {

    public string packName = "";
    
    // alternatively SlabByEdition can be used
    public Dictionary<int, float> SlabByEdition = new ();

    public float cost = 0;
    public bool isFixedCost = false;
    public int freeUpto = 0;
    public Dictionary<int, int> settingsCost = new();

    public TokenPricingComponent() { }

    public TokenPricingComponent(string packName, Dictionary<int, float> SlabByEdition, int freeUpto = 0) {
        this.packName = packName;
        this.SlabByEdition = SlabByEdition;
        this.freeUpto = freeUpto;
    }
   
    public TokenPricingComponent(string packName, bool isFixedCost = false, int cost = 0, Dictionary<int, int>? settingsCost = null) {
        this.packName = packName;
        this.isFixedCost = isFixedCost;
        this.cost = cost;
        if (settingsCost != null) this.settingsCost = settingsCost;
    }

    /// <summary>
    /// Once the count exceeds freeUpto, every unit is charged, not only the excess. With slabs {1:
    /// 2.5}, freeUpto 10 and edition 2, 12 units fall back to edition 1 and give 30, while 10 units
    /// give 0. If edition 1 is also missing, the lookup throws, and the exception is logged and 0
    /// returned.
    /// </summary>
    public float GetPrice(int units, int edition) {
        float tokens = 0;
        try {
            float pricePerUnit = 0F;

            if (isFixedCost) pricePerUnit = cost;
            else {
                pricePerUnit = SlabByEdition.ContainsKey(edition) ? SlabByEdition[edition] : SlabByEdition[1];
            }
            
            if (units > freeUpto) tokens = pricePerUnit * units;
        } catch (Exception e) {
            Log.Exception(e);
        }
        return tokens;
    }
    
    /// <summary>
    /// Returns a per-unit rate, not a total. When neither the edition nor edition 1 has a slab, it
    /// logs the edition and keeps previousAppliedTokens.
    /// </summary>
    internal float GetPerUnitTokenConsumption(int edition, float previousAppliedTokens) {
        float newTokens = previousAppliedTokens;
        
        if (isFixedCost) newTokens = cost;
        else if (SlabByEdition.ContainsKey(edition)) newTokens = SlabByEdition[edition];
        else if (SlabByEdition.ContainsKey(1)) newTokens = SlabByEdition[1];
        else Log.Error($"Edition not found: {edition}");
        
        return newTokens;
    }

    /// <summary>
    /// Unknown setting ids cost 0; settingsCost {4: 3} with 5 units gives 15.
    /// </summary>
    public int GetSettingCost(int settingId, int units) {
        int tokens = 0;

        if (settingsCost.ContainsKey(settingId)) tokens = settingsCost[settingId] * units;
        return tokens;
    }
}
