 /*
  * Builds an in-memory map from license pack id to the features and report items that pack gains
  * through license migration, and answers lookups against it. Initialize first records the running
  * product version and license version. PrepareMigratedInfo then reads spreadsheet rows from the
  * Essentials config directory and keeps those matching both versions. Each kept row's rules
  * become a MigratedPack: category 2 rules resolve a feature from a stored edition pack, and
  * category 1 rules query board items for reports. GetMigratedFeatures and checkIsMigratedReport
  * only read the shared static map, so Initialize must run before them.
  */
 using NHibernate.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;


namespace Zalmevan.ProductCore.Essentials.License
{
    public class LicenseMigrationHandler
    {

        private static Dictionary<int, MigrationInfo> _migratedEntries = new Dictionary<int, MigrationInfo>();
        /// <summary>
        /// Both version numbers are set by GetActiveVersions and compared with each spreadsheet row
        /// in LoadMigrationEntriesFromXls; they stay 0 until then.
        /// </summary>
        private static int activeProductVersion = 0;
        private static int activeLicenseVersion = 0;
        public static bool isIntitialized = false;
        /// <summary>
        /// Keyed by packId and replaced as a whole by PrepareMigratedInfo; while it is still null
        /// the lookup methods below fail inside their try blocks and return their empty defaults.
        /// </summary>
        public static Dictionary<int, MigratedPack> _migratedPacksByPackIds;

        public LicenseMigrationHandler()
        {
            
        }

        /// <summary>
        /// Passing forceInit true rebuilds the versions and the map even after an earlier run;
        /// otherwise repeat calls only log.
        /// </summary>
        public static void Initialize(bool forceInit = false)
        {
            Log.Info("Started");
            if(!isIntitialized || forceInit)
            {
                // Versions must be read first because LoadMigrationEntriesFromXls filters rows by
                // them.
                GetActiveVersions();

                PrepareMigratedInfo();

                // The flag is set even when PrepareMigratedInfo failed, since that method logs its
                // exceptions instead of throwing.
                isIntitialized = true;
                Log.Info("Finished");
            }
        }

        public static void GetActiveVersions()
        {
            // Dots are stripped before parsing, so a version string of 5.2.1 becomes 521; any
            // other non-digit character makes Convert.ToInt32 throw out of Initialize.
            int productVersion = Convert.ToInt32(InstallationConfig.productVersion.Replace(".", ""));
            var licenseDetails = ComputedLicenseDetails.Get().details;

            activeProductVersion = productVersion;
            // Without computed license details the license version is 0, so only rows with
            // lcVersion 0 will match.
            activeLicenseVersion = licenseDetails != null ? licenseDetails.GetLicenseVersion() : 0;
        }

        public static void PrepareMigratedInfo()
        {
            try
            {
                // This local hides the static field of the same name, which is not written here.
                Dictionary<int, MigrationInfo> _migratedEntries = LoadMigrationEntriesFromXls();

                // The new map is filled locally and published in one assignment below, so readers
                // keep the previous map until it is complete.
                Dictionary<int, MigratedPack> _migratedPacksByPackIds = new Dictionary<int, MigratedPack>();
                foreach (KeyValuePair<int, MigrationInfo> _entry in _migratedEntries)
                {
                    MigratedPack _migratedPack = ApplyRule_GetMigratedPack(_entry.Value);

                    if (_migratedPack != null)
                        _migratedPacksByPackIds.Add(_entry.Value.packId, _migratedPack);
                }
                LicenseMigrationHandler._migratedPacksByPackIds = _migratedPacksByPackIds;
                Log.Info($"Prepared {_migratedPacksByPackIds.Count()} migrated packs!".ToString());
            }
            catch (Exception ex)
            {
                // Any failure, such as a duplicate feature name or an unreadable spreadsheet,
                // leaves the previously published map, or null, in place.
                Log.Exception(ex);
            }
        }

        public static Dictionary<int, MigrationInfo> LoadMigrationEntriesFromXls()
        {
            List<MigrationInfo> listOfEntries = new List<MigrationInfo>();
            Dictionary<int, MigrationInfo> _migrated_entries = new Dictionary<int, MigrationInfo>();
            string licenseMigrationConfigFilePath = Plugin.Essentials.configDirectory + "/licenseMigrationConfig.xls";
            try
            {
                ExcelLoader.LoadExcelSheet1<MigrationInfo>(licenseMigrationConfigFilePath, "migratedPacks", null,
                    (entry, props) =>
                    {
                        try
                        {
                            // A row is kept only when both lcVersion and version equal the active
                            // values; an exception for one row is logged and that row skipped.
                            if (entry.lcVersion == activeLicenseVersion && entry.version == activeProductVersion)
                                listOfEntries.Add(entry);
                        }
                        catch (Exception ex)
                        {
                            Log.Exception(ex);
                        }
                        return false;
                    }
                );
                foreach (MigrationInfo entry in listOfEntries)
                {
                    // A second row with the same packId makes Add throw, which surfaces through
                    // the wrapper below.
                    _migrated_entries.Add(entry.packId, entry);
                }
                return _migrated_entries;

            }
            catch (Exception ex)
            {
                // Wraps any load failure with the original as inner exception; PrepareMigratedInfo
                // catches and logs it.
                throw new Exception("Error loading migration rules from Excel: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Rules with other category values are ignored, so a row without recognised rules still
        /// yields an empty pack that gets stored.
        /// </summary>
        public static MigratedPack ApplyRule_GetMigratedPack(MigrationInfo migrationEntry)
        {

            MigratedPack _migratedPack = new MigratedPack();
            foreach (var migratedRule in migrationEntry.migrationInfo)
            {
                if (migratedRule.category == 2)
                {
                    //Feature Pack
                    FeaturePack feature = GetFeatureByRule(migratedRule);

                    if (feature != null)
                    {
                        // Features are keyed by packName; two category 2 rules resolving to the
                        // same packName make Add throw out of this method.
                        _migratedPack.migratedFeatures.Add(feature.packName, feature);
                    }
                }
                // Each category 1 rule assigns migratedReports afresh rather than merging, so with
                // several such rules only the last one's reports remain.
                if (migratedRule.category == 1)
                {
                    //Report
                    _migratedPack.migratedReports = GetReportsByRule(migratedRule, migrationEntry.productId);
                }
            }
            return _migratedPack;
        }

        /// <summary>
        /// Finds the edition pack whose packId equals rule.map and asks it for the feature named by
        /// rule.value's string form; returns null when no such edition pack exists or the pack has
        /// no match.
        /// </summary>
        private static FeaturePack GetFeatureByRule(MigrationRule rule)
        {
            FeaturePack _featurePack = null;
            SimpleExpression ruleRestriction = Restrictions.Eq("packId", rule.map);
            EditionPacks editionPack = DBService.FetchDatabaseFirstItem<EditionPacks>(ruleRestriction);
            if (editionPack != null)
            {
                LicenseCapabilityPack _pack = new LicenseCapabilityPack(editionPack);
                _featurePack = _pack.GetFeatureFromPack(rule.value.ToString(), false);
            }
            return _featurePack;
        }

        private static Dictionary<string, ProductItem> GetReportsByRule(MigrationRule rule, int productId)
        {
            Dictionary<string, ProductItem> _reportsByRule = new Dictionary<string, ProductItem>();
            try
            {
                // rule.value comes from the spreadsheet as an untyped object, so it is serialized
                // back to JSON and read as groups of report rules; a shape mismatch is logged
                // below and yields an empty dictionary.
                List<List<ReportRule>> _reportRuleGroup = rule.value.ToJsonString().DeserializeFromJson<List<List<ReportRule>>>();
                _reportsByRule = ExtractItemsFromRule(_reportRuleGroup, productId);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return _reportsByRule;
        }

        /// <summary>
        /// For a known pack this returns the stored dictionary itself, so changes by callers reach
        /// the shared map; unknown packs get a new empty dictionary.
        /// </summary>
        public static Dictionary<string, FeaturePack> GetMigratedFeatures(int packId)
        {
            Dictionary<string, FeaturePack> _migratedFeatures = new Dictionary<string, FeaturePack>();
            try
            {
                if (_migratedPacksByPackIds.ContainsKey(packId))
                {
                    _migratedFeatures = _migratedPacksByPackIds[packId].migratedFeatures;
                    Log.Info($"Got {_migratedFeatures.Count()} features - {packId}".ToString());
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return _migratedFeatures;
        }


        /// <summary>
        /// key must use the serviceId/type/id form built in ExtractItemsFromRule, such as 3/1/42;
        /// unknown packs, unknown keys and a missing map all give false.
        /// </summary>
        public static bool checkIsMigratedReport(int packId, string key)
        {
            try
            {
                if (_migratedPacksByPackIds.ContainsKey(packId))
                {
                    if (_migratedPacksByPackIds[packId].migratedReports.ContainsKey(key))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        /// <summary>
        /// Each inner list of rules becomes one database restriction, and the board items matching
        /// any group are merged into one dictionary.
        /// </summary>
        public static Dictionary<string, ProductItem> ExtractItemsFromRule(List<List<ReportRule>> packRule, int productId)
        {
            Dictionary<string, ProductItem> itemList = new Dictionary<string, ProductItem>();
            // Queries run inside a context for the given product, which is disposed after all
            // groups are processed.
            using (var context = MicroserviceContext.ForProduct(productId))
            {
                try
                {
                    if (packRule != null)
                    {
                        foreach (List<ReportRule> subRuleGroupList in packRule)
                        {
                            var ruleRestriction = LicenseCapabilityPack.GetRuleRestriction(subRuleGroupList);
                            var allBoardItms = DBService.FetchDatabaseItems<BoardItem>(ruleRestriction).ToList();

                            foreach (BoardItem item in allBoardItms)
                            {
                                if (item.id != 0 && item.type != 0)
                                {
                                    // Serviceid 3, type 1 and id 42 give the key 3/1/42; the first
                                    // item with a key is kept and later duplicates are ignored.
                                    String key = $"{item.serviceId}/{item.type}/{item.id}";
                                    if (!itemList.ContainsKey(key))
                                    {
                                        ProductItem newItem = new ProductItem(item);
                                        itemList.Add(key, newItem);



                                        try
                                        {
                                            // Type 1 items that ReportConfigCache marks as grouped
                                            // are expanded into one entry per member report id.
                                            if (item.type == 1 && ReportConfigCache.isGroupedReport(item.id))
                                            {
                                                // For grouped reports, add the reports inside the group as well.
                                                HashSet<int> reportIdsInsideReportGroup = ReportConfigCache.GetReportsInsideReportGroupForReportId(item.id);
                                                foreach(int rId in reportIdsInsideReportGroup)
                                                {
                                                    BoardItem helperRBoardItem = new BoardItem();
                                                    // Each member entry is a copy of the group item with
                                                    // only id replaced, so it keeps the group's
                                                    // serviceId and type.
                                                    item.CopyPropertiesTo(helperRBoardItem);
                                                    helperRBoardItem.id = rId;
                                                    string rKey = $"{item.serviceId}/{item.type}/{helperRBoardItem.id}";
                                                    if (itemList.NotContainsKey(rKey))
                                                    {
                                                        itemList.Add(rKey, new ProductItem(helperRBoardItem));
                                                    }
                                                }
                                            }
                                            
                                        }
                                        catch (Exception ex)
                                        {
                                            // A failure while expanding a group keeps the group
                                            // item already added and moves on to the next item.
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
                    // An error outside group expansion, such as a failing query, stops the
                    // remaining groups but still returns what was collected.
                    Log.Exception(ex);
                }
            }
            return itemList;
        }
    }
}
