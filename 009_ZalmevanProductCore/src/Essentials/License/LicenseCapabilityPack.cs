/*
 * Loads one licensed pack (an edition row) and answers questions about what it grants. The JSON
 * columns of an EditionPacks row become the feature tree, per-model item rules, add-on names and
 * report rules. ExtractItemsFromRule turns the report rules into database queries through
 * GetRuleRestriction and collects the matching board items. getPackMask works out which packs of
 * the same type this one includes. Most methods catch and log their own exceptions and return a
 * default result, so callers get a denied, empty or partial answer rather than an exception.
 */
namespace Zalmevan.ProductCore.Essentials.License
{
    using Zalmevan.Common;
    using Zalmevan.Common.Extensions;
    using Zalmevan.Common.Utils;
    using Zalmevan.Configurations;
    using Zalmevan.Configurations.Entities;
    using Zalmevan.ProductCore.Essentials.CallContext;
    using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
    using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
    using Zalmevan.ProductCore.Persistence;
    using NHibernate.Criterion;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.Json;

    public class LicenseCapabilityPack
    {
        /// <summary>
        /// It Contains FeatureTypePages
        /// </summary>
        public Dictionary<string, FeaturePack> includedFeatures { get; set; } = new Dictionary<string, FeaturePack>();

        /// <summary>
        /// Used in place of includedFeatures when GetFeatureFromPack is called with getFromMigrated
        /// true; this class never fills it, so it stays empty until a caller assigns it.
        /// </summary>
        public Dictionary<string, FeaturePack> migratedFeatures { get; set; } = new Dictionary<string, FeaturePack>();

        /// <summary>
        /// Filled only by getPackMask, which appends the id of every pack it folds into the mask.
        /// </summary>
        public List<LicensePacksEnums> inclusivePackIds { get; internal set; } = new List<LicensePacksEnums>();

        /// <summary>
        /// Item level data contains list of items tagged by fields
        /// </summary>
        public Dictionary<string, ModelItemsRule> modelItemRule { get; set; } = new Dictionary<string, ModelItemsRule>();
        /// <summary>
        /// Items that can added from another pack as AddOn feature
        /// </summary>
        public Dictionary<string, object> availableAddOns { get; set; } = new Dictionary<string, object>();

        public string packName { get; set; }
        public string packDisplayName { get; set; }
        public int packId { get; set; }
        public int packType { get; set; }
        public int edition { get; set; }
        public int productId { get; set; }
        public int bitMaskId { get; set; }
        public List<List<Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportRule>> packRule { get; set; } = new List<List<Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportRule>>();

        public LicenseCapabilityPack()
        {
        }
        /// <summary>
        /// Copies the scalar columns and deserializes the JSON columns; migratedFeatures and
        /// inclusivePackIds are left at their empty defaults here.
        /// </summary>
        public LicenseCapabilityPack(EditionPacks editionPackItem)
        {
            edition = editionPackItem.editionId;
            packDisplayName = editionPackItem.packDisplayName;
            packName = editionPackItem.editionName;
            productId = editionPackItem.productId;
            packId = editionPackItem.packId;
            packType = editionPackItem.packType;
            bitMaskId = editionPackItem.bitMaskId;
            includedFeatures = editionPackItem.includedFeatures.DeserializeFromJson<Dictionary<string, FeaturePack>>();
            modelItemRule = editionPackItem.modelItems.DeserializeFromJson<Dictionary<string, ModelItemsRule>>();
            availableAddOns = editionPackItem.availableAddOns.DeserializeFromJson<Dictionary<string, object>>();
            packRule = editionPackItem.packRule.DeserializeFromJson<List<List<Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportRule>>>();
        }

        /// <summary>
        /// Selects the edition row by product id, pack type and edition id. If anything fails, the
        /// exception is logged and an empty pack with default values is returned instead of null.
        /// </summary>
        public static LicenseCapabilityPack GetPack(int packType, LicensePacksEnums editionId, string productName)
        {
            var thisPack = new LicenseCapabilityPack();
            try
            {
                var filters = new Dictionary<string, object>
                    {
                        { "productId", GlobalProductItems.ProductIdsByName[productName] },
                        {"packType", packType  },
                        {"editionId", editionId  }
                    };
                thisPack = new LicenseCapabilityPack(ProductLicensePack.GetEditionPackFromLocalCache(filters));
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return thisPack;
        }
        /// <summary>
        /// Only key presence counts; the stored value is ignored. A null name makes ContainsKey
        /// throw, which the catch turns into false.
        /// </summary>
        public bool IsAddOnAvailable(string addOnPackName)
        {
            try
            {
                if (availableAddOns != null)
                {
                    return availableAddOns.ContainsKey(addOnPackName);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        public List<List<Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportRule>> GetRule()
        {
            return packRule;
        }
        /// <summary>
        /// Returns the union of every rule in packRule: each inner list is one AND query, and all
        /// query results go into one dictionary. Entries are keyed "serviceId/type/id", so a board
        /// item with serviceId 3, type 2 and id 45 becomes "3/2/45", and the first occurrence of a
        /// key wins. Rows with id 0 or type 0 are skipped. If an exception reaches the outer catch,
        /// the items collected up to that point are returned.
        /// </summary>
        public Dictionary<string, ProductItem> ExtractItemsFromRule()
        {
            var packItemIdsTemp = new Dictionary<string, ProductItem>();
            // The database fetches below run inside the context opened for this pack's productId,
            // which is disposed before the result is returned.
            using (MicroserviceContext.ForProduct(productId))
            {
                try
                {
                    if (packRule != null)
                    {
                        foreach (var thisRule in this.packRule)
                        {
                            var restriction = GetRuleRestriction(thisRule);
                            var packItems = DBService.FetchDatabaseItems<BoardItem>(restriction).ToList();
                            foreach (var item in packItems)
                            {
                                if (item.id != 0 && item.type != 0)
                                {
                                    var itemKey = $"{item.serviceId}/{item.type}/{item.id}";
                                    if (!packItemIdsTemp.ContainsKey(itemKey))
                                    {
                                        // clone the item details from board_item table and adding as Product Item
                                        var boardItem = new ProductItem(item);
                                        packItemIdsTemp.Add(itemKey, boardItem);

                                        // Fetching reports added into report group as items
                                        try
                                        {
                                            // A report that is a report group pulls in its member
                                            // reports as extra items. This inner try means a
                                            // failed group lookup drops only those members and not
                                            // the rest of the rule's items.
                                            if (item.type == (int)Zalmevan.ProductCore.Essentials.ReportBoard.BoardItemType.Report && Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportConfigCache.isGroupedReport(item.id))
                                            {
                                                var reportGroupReports = Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportConfigCache.GetReportsInsideReportGroupForReportId(item.id);
                                                foreach (int reportId in reportGroupReports)
                                                {
                                                    // cloned board item only id will be differed. (as report group not added report ids into board_item table)
                                                    var groupedPackItem = new BoardItem();
                                                    // Each member copies the group's board item, so it
                                                    // shares the group's serviceId and type and differs
                                                    // only in id.
                                                    item.CopyPropertiesTo(groupedPackItem);
                                                    groupedPackItem.id = reportId;
                                                    var groupItemKey = $"{item.serviceId}/{item.type}/{groupedPackItem.id}";
                                                    if (packItemIdsTemp.NotContainsKey(groupItemKey))
                                                    {
                                                        packItemIdsTemp.Add(groupItemKey, new ProductItem(groupedPackItem));
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.Exception(ex, $"Report group reports for reportId {item.id} of type {item.type} were not added into Product Item.");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }
            return packItemIdsTemp;
        }

        /// <summary>
        /// Turns one rule list into an AND of equality or IN restrictions. The column name comes
        /// from the attribute cache by attribute id. For example, a condition of 11 with the value
        /// "[4,7]" becomes "column IN (4, 7)", and any other condition with the value 5 becomes
        /// "column = 5". If a conversion or lookup throws, the conditions added before it are
        /// returned.
        /// </summary>
        public static ICriterion GetRuleRestriction(List<Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportRule> ruleSet)
        {
            var andCondition = new Conjunction();
            try
            {
                foreach (var item in ruleSet)
                {
                    var key = AttributesCache.GetAttributeByAttributeId(item.id).attributeName;
                    var oper = item.condition;
                    var value = item.value;
                    if (oper != 11) // 11: in between operator
                    {
                        andCondition.Add(Restrictions.Eq(key, Convert.ToInt32(value)));
                    }
                    else
                    {
                        var values = ((string)value).DeserializeFromJson<List<int>>();
                        andCondition.Add(Restrictions.In(key, values));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return andCondition;
        }
        /// <summary>
        /// Builds this pack's bitmask from every other edition of the same product and pack type,
        /// leaving out editionId 99. It ORs in each pack whose bitMaskId is numerically less than
        /// or equal to its own. With this.bitMaskId = 4 and candidates 1, 2, 4 and 8, the mask is 7
        /// and three pack ids are appended to inclusivePackIds. The comparison is by value, not by
        /// bit subset.
        /// </summary>
        public long getPackMask()
        {
            var mask = 0L;
            var andConditions = new Conjunction();
            andConditions.Add(Restrictions.Eq("productId", this.productId));
            andConditions.Add(Restrictions.Eq("packType", this.packType));
            andConditions.Add(Restrictions.Not(Restrictions.Eq("editionId", 99)));
            var dependablePacks = DBService.FetchDatabaseItems<EditionPacks>(andConditions).ToList();
            foreach (var pack in dependablePacks)
            {
                if (pack.bitMaskId <= this.bitMaskId)
                {
                    mask |= pack.bitMaskId;
                    inclusivePackIds.Add((LicensePacksEnums) pack.packId);
                }
            }

            Log.Info($"Mask prepared for {this.packName} - {mask}");

            return mask;
        }
        /// <summary>
        /// Resolves a dotted key through nested featureIncludes. For example, "reports.export"
        /// returns includedFeatures["reports"].featureIncludes["export"]. Once any segment is
        /// missing the result stays null. A null key throws on Trim, which the catch turns into
        /// null.
        /// </summary>
        public FeaturePack GetFeatureFromPack(string keyToCheck, bool getFromMigrated = false)
        {

            FeaturePack feature = null;
            try
            {
                var keyParts = keyToCheck.Trim().Split('.');
                var featureIncludes = getFromMigrated ? migratedFeatures : includedFeatures;
                if (featureIncludes == null) return null;
                if (featureIncludes.ContainsKey(keyParts[0]))
                {
                    feature = featureIncludes[keyParts[0]];
                }
                if (keyParts.Length > 1 && feature != null)
                {
                    for (int j = 1; j < keyParts.Length; j++)
                    {
                        if (feature != null)
                        {
                            if (feature.featureIncludes.ContainsKey(keyParts[j]))
                            {
                                feature = feature.featureIncludes[keyParts[j]];
                            }
                            else
                            {
                                feature = null;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return feature;
        }

        /// <summary>
        /// Overlays features from an internal file onto includedFeatures, keyed by this pack's
        /// packType. Entries with the same name replace existing ones, and new ones are added.
        /// </summary>
        public void ReplaceInternalFeaturePack()
        {
            try
            {
                var file = ProductFolder.configRoot + @"/essentials/Internal/testFeatures.adj";
                // Dev builds read the plain file. Other builds read and decrypt a file in the same
                // folder whose name comes from guidMapper, looked up by the part of the path after
                // "config\".
                var content = ExcelUtil.isDevBuild ? File.ReadAllText(file) : EncryptionService.DecryptData(File.ReadAllBytes(Path.GetDirectoryName(file) + "\\" + ExcelUtil.coreBindings.guidMapper[file.Split("config\\")[1]].ToString()));
                // A JSON "null" document deserializes to null, so it is replaced by an empty
                // dictionary and nothing is overlaid.
                var internalTestFeatures = JsonSerializer.Deserialize<Dictionary<int, Dictionary<string, FeaturePack>>>(content) ?? new Dictionary<int, Dictionary<string, FeaturePack>>();
                if (internalTestFeatures.ContainsKey(packType))
                {
                    foreach (var pack in internalTestFeatures[packType])
                    {
                        if (includedFeatures.ContainsKey(pack.Key))
                        {
                            includedFeatures[pack.Key] = pack.Value;
                        }
                        else
                        {
                            includedFeatures.Add(pack.Key, pack.Value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        /// <summary>
        /// Anything other than the rule's own answer is denied: a null rule map, an unknown
        /// ruleType, or an exception from GetAllowedStatus.
        /// </summary>
        public AllowedStatusEnums CheckIsItemAllowedByRule(string ruleType, string ModelName, int ItemId = 0)
        {
            var itemsRule = modelItemRule != null && modelItemRule.TryGetValue(ruleType, out ModelItemsRule tmpItemsRule) ? tmpItemsRule : null;
            var AllowedStatus = AllowedStatusEnums.denied;
            try
            {
                if (itemsRule != null)
                {
                    AllowedStatus = itemsRule.GetAllowedStatus(ModelName, ItemId);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return AllowedStatus;
        }
    }

}
