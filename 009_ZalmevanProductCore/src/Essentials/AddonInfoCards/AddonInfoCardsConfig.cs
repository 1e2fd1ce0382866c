/*
 * Builds the add-on info card cache from five sheets of addonConfig.xls in the given directory.
 * The cardConfig sheet is read first to create cards keyed by cardId. The feature, FAQ, pricing
 * and available-settings sheets are then attached to those cards by cardId, so cardConfig must be
 * loaded before them. Everything is assembled in a local dictionary and assigned to the static
 * cache only at the end, so readers keep the previous cache until loading finishes.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.AddonInfoCards;
using Zalmevan.ProductCore.Essentials.ExcelToTable;


namespace Zalmevan.ProductCore.Essentials.AddonInfoCards
{
    public class AddonInfoCardsConfig
    {
        /// <summary>
        /// Replaced wholesale by Load rather than modified in place.
        /// </summary>
        public static Dictionary<int, AddOnInfoCard> AddOnInfoCardsCache = new Dictionary<int, AddOnInfoCard>();

        public static void Load(string configDirectory)
        {
            Log.Info("AddOnInfoCardConfig started... ");

            string fileName = configDirectory + "/addonConfig.xls";
            var cardsCache = new Dictionary<int, AddOnInfoCard>();

            ExcelLoader.LoadExcelSheet1<AddOnInfoCard>(fileName, "cardConfig", null,
                (card, props) =>
                {
                    try
                    {
                        // A repeated cardId keeps the first row's card; later duplicates are
                        // dropped without a log entry.
                        if(!cardsCache.ContainsKey(card.cardId))
                        cardsCache.Add(card.cardId, card);

                        return true;
                    }
                    catch(Exception ex)
                    {
                        // An exception in one row is logged and reported back as false instead of
                        // stopping the rest of the sheet.
                        Log.Exception(ex);
                    }

                    return false;
                });

            ExcelLoader.LoadExcelSheet1<AddOnFeatureInfo>(fileName, "cardFeaturesList", null,
                (feature, props) =>
                {
                    try
                    {
                        // Rows whose cardId has no card from cardConfig are skipped yet still
                        // return true, the same value as an added row.
                        if(cardsCache.ContainsKey(feature.cardId))
                        cardsCache[feature.cardId].featuresList.Add(feature);

                        return true;
                    }
                    catch(Exception ex)
                    {
                        Log.Exception(ex);
                    }

                    return false;
                });

            ExcelLoader.LoadExcelSheet1<AddOnFAQ>(fileName, "faqConfig", null,
                (faq, props) =>
                {
                    try
                    {
                        if (cardsCache.ContainsKey(faq.cardId))
                            cardsCache[faq.cardId].faqList.Add(faq);

                        return true;
                    }
                    catch(Exception ex)
                    {
                        Log.Exception(ex);
                    }

                    return false;
                });

            ExcelLoader.LoadExcelSheet1<AddOnPricingInfo>(fileName, "pricingInfo", null,
                (pricingInfo, props) =>
                {
                    try
                    {
                        // Pricing is a single value per card, so the last matching row replaces
                        // earlier ones.
                        if(cardsCache.ContainsKey(pricingInfo.cardId))
                            cardsCache[pricingInfo.cardId].pricingInfo = pricingInfo;
                        return true;
                    }
                    catch(Exception ex)
                    {
                        Log.Exception(ex);
                    }

                    return false;
                });

            ExcelLoader.LoadExcelSheet1<AddonAvailbleSettingsInfo>(fileName, "availableSettingsInfo", null,
                (Info, props) =>
                {
                    try
                    {
                        if(cardsCache.ContainsKey(Info.cardId))
                            cardsCache[Info.cardId].addonAvailbleSettingsInfos.Add(Info);
                        return true;
                    }
                    catch(Exception ex)
                    {
                        Log.Exception(ex);
                    }

                    return false;
                });
            
            AddOnInfoCardsCache = cardsCache;
            Log.Info("AddOnInfoCardsCache loaded.");
        }
    }
}
