/*
 * Loads attribute and persistent-model migration mappings from a config file into public static
 * lookup tables, which every other member reads. ShouldMigratePersistentModel calls Initialize
 * lazily while the model map is null, but isDeadReport does not, so Initialize must run first for
 * it. CreateAllMergableSourcesFor6kTables reads a raw model-info file and translates each model
 * key to its full name. It calls GetMergableTypes for each model to compute which other models can
 * merge with it. It then writes three JSON files: the computed sources, the listed sources under
 * full names, and the listed sources under the original keys.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Newtonsoft.Json;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Newtonsoft.Json.Linq;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AutomatedDataCollection;

namespace Zalmevan.ProductCore.Essentials.MigrationHandler
{
    public class PatchHandlerForMigration
    {
        /// <summary>
        /// Only the keys are read here, by ShouldMigratePersistentModel. While this is null,
        /// Initialize has not yet assigned it.
        /// </summary>
        public static Dictionary<string, string> PersistentModels;

        public static List<string> PersistentModelsForAttributeMigration;

        public static Dictionary<long, AttributeDetails> Attributes;

        /// <summary>
        /// The same id-to-attribute mapping as Attributes, split per persistent model name.
        /// </summary>
        public static Dictionary<string, Dictionary<long, AttributeDetails>> attributesForMigrationPersistentModelWise;

        public static Dictionary<string, string> AttributeNames;

        public static Dictionary<string, string> TableNameWithClassName;

        /// <summary>
        /// Nested attribute-name maps, keyed first by persistent model, filled from the config
        /// section AttributesWithPersistent.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> AttributeNamesWithPersistent;

        public static List<long> deprecatedAttributes;

        /// <summary>
        /// Keyed by an int id; each entry pairs an attribute id with a string-to-string map of enum
        /// values.
        /// </summary>
        public static Dictionary<int, SpecialCaseProps> SpecialCaseHandlingProps;

        public static HashSet<int> deadReportIds;

        public static HashSet<int> deprecatedReportIds;

        public static void Initialize()
        {

            try
            {
                Log.Info("Loading PatchHandlerForMigration...");

                // Each section is read by key from the config object. A missing key or a malformed
                // section throws, the catch below logs it, and the fields after that point keep
                // their previous values.
                var obj = Plugin.Office365.ReadConfigFile<Dictionary<string, dynamic>>("AttributeMigrationPatch.adj");
                PersistentModels = JsonConvert.DeserializeObject<Dictionary<string, string>>(obj["PersistentModelMigration"].ToString());
                // This section and deprecatedAttributes are cast to JArray, so they must be JSON
                // arrays. The dictionary sections are turned back into JSON text and parsed into
                // typed dictionaries.
                PersistentModelsForAttributeMigration = ((JArray)obj["PersistentModelForAttributeMigration"]).ToObject<List<string>>();
                // Newtonsoft converts the JSON object's string keys to long here, so any
                // non-numeric key makes this step throw.
                Attributes = JsonConvert.DeserializeObject<Dictionary<long, AttributeDetails>>(obj["attributesMigration"].ToString());
                attributesForMigrationPersistentModelWise = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<long, AttributeDetails>>>(obj["attributesForMigrationPersistentModelWise"].ToString());
                AttributeNames = JsonConvert.DeserializeObject<Dictionary<string, string>>(obj["AttributeNames"].ToString());
                TableNameWithClassName = JsonConvert.DeserializeObject<Dictionary<string, string>>(obj["TableNameWithClassName"].ToString());
                AttributeNamesWithPersistent = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(obj["AttributesWithPersistent"].ToString());
                deprecatedAttributes = ((JArray)obj["deprecatedAttributes"]).ToObject<List<long>>();
                SpecialCaseHandlingProps = JsonConvert.DeserializeObject<Dictionary<int, SpecialCaseProps>>(obj["SpecialCaseHandlingProps"].ToString());
                // Both report-id sets are fixed in code rather than read from the config, and they
                // are rebuilt on every call.
                deprecatedReportIds = new HashSet<int>
                {
                    10201, 10202, 10203, 10204, 10205, 10206, 10207, 10208, 10209, 10210, 10211, 10212, 10213, 10214, 10215, 10216, 10217, 10218, 10219, 10220, 10221, 10222, 10223, 10224, 10225, 10302, 10303, 10304, 10305, 10306, 10307,
                    81251, 81151, 81152, 81153, 81154, 81202, 81203, 81111, 81112, 81113, 81025, 81027, 81007, 81081, 81082, 81083, 81084, 81085, 81086, 81087, 81088, 81089, 81090, 81091, 81092, 81093, 81094, 81095, 81096, 81097,
                    22123, 22124, 22125,
                    20011, 81009, 20168, 20025, 25103, 20034, 29831, 149, 150
                };

                deadReportIds = new HashSet<int>
                {
                    40001, 40002,40003,40004,40005,
                    40081, 40082,40083,40084,40085,
                    40061,40062,40063,
                    40041, 40042,40043,
                    40021, 40022,40023,40024,40025,40026,
                    309
                };
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so callers carry on with whatever
                // fields were assigned.
                Log.Exception(ex);
            }


        }

        public static bool ShouldMigratePersistentModel(string persistentModel)
        {
            if (PersistentModels == null)
            {
                Initialize();
            }
            return PersistentModels.ContainsKey(persistentModel);
        }

        public static bool isDeadReport(int reportId)
        {
            // Relies on Initialize having already filled deadReportIds, because this method does
            // not call it.
            return deadReportIds.Contains(reportId);
        }

        private static void CreateAllMergableSourcesFor6kTables()
        {
            // All four paths are in the plugin config directory. The first is the input; the other
            // three are overwritten on each run.
            string patch5kTablesFile = Path.Combine(Plugin.Office365.configDirectory, "raw5kpersistentmodelinfo.json");
            string output6kJSrc = Path.Combine(Plugin.Office365.configDirectory, "raw6kpersistentmodelMergeRelationinfo.json");
            string output6kJDest = Path.Combine(Plugin.Office365.configDirectory, "translated5kto6kPersistentModelMergeRelation.json");
            string output5kPath = Path.Combine(Plugin.Office365.configDirectory, "raw5kmergeRelation.json");
            try
            {
                Log.Info("Loading PatchHandlerForMigration CreateAllMergableSourcesFor6kTables...");
                var obj = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(File.ReadAllText(patch5kTablesFile));

                Dictionary<string, JObject> patch5ksObj = JsonConvert.DeserializeObject<Dictionary<string, JObject>>(obj["persistentModelInfo"].ToString());
                Dictionary<string, dynamic> myData6kSrc = new Dictionary<string, dynamic>();
                Dictionary<string, dynamic> myData6kdest = new Dictionary<string, dynamic>();
                Dictionary<string, dynamic> myData5k = new Dictionary<string, dynamic>();
                // Reloads the migration tables before the loop, whatever state they were in.
                Initialize();
                foreach (var i in patch5ksObj)
                {
                    // This translated name is the key for both the computed and the translated
                    // output.
                    var full6kClassName = AttributeMigrater.GetPersistentModelFullName(i.Key);

                    var tableData5k = new Dictionary<string, List<string>>();

                    // A failure in GetMergableTypes is logged and, like a null result, replaced
                    // with an empty MergeableDataSources list, so every input model still gets an
                    // entry.
                    object myData = null;
                    try
                    {
                        myData = GetMergableTypes(full6kClassName);
                    }
                    catch (Exception ex)
                    {

                        Log.Exception(ex);
                    }
                    if (myData == null)
                        myData = new Dictionary<string, object>() { { "MergeableDataSources", new List<string>() } };

                    myData6kSrc[full6kClassName] = myData;
                    // Names are sorted case-insensitively before translation, so ["b","A"] is
                    // added as the full names of "A" then "b".
                    foreach (string j in JsonConvert.DeserializeObject<List<string>>(i.Value["mergablePersistentModels"].ToString()).OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList())
                    {
                        if (!tableData5k.ContainsKey("MergeableDataSources"))
                            tableData5k["MergeableDataSources"] = new List<string>();
                        var full6kName = AttributeMigrater.GetPersistentModelFullName(j);
                        tableData5k["MergeableDataSources"].Add(full6kName);
                    }
                    // Guarantees the key exists even when the input list is empty and the loop
                    // added nothing.
                    if (!tableData5k.ContainsKey("MergeableDataSources"))
                        tableData5k["MergeableDataSources"] = new List<string>();
                    myData6kdest[full6kClassName] = tableData5k;

                    // Keeps the original keys and untranslated names, sorted the same way, as a
                    // reference copy of the input.
                    myData5k[i.Key] = new Dictionary<string, object>() {
                        { "MergeableDataSources", JsonConvert.DeserializeObject<List<string>>(i.Value["mergablePersistentModels"].ToString()).OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList()}
                    };

                }

                File.WriteAllText(output6kJSrc, myData6kSrc.ToJsonString(true));
                File.WriteAllText(output6kJDest, myData6kdest.ToJsonString(true));
                File.WriteAllText(output5kPath, myData5k.ToJsonString(true));

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

        }


        /// <summary>
        /// Compares the given model with every other entry in PersistentModelInfo.Items. An entry
        /// counts as mergeable when PredictIntelligentComparissionConstraint returns a result with
        /// more than one key. A result with one key is skipped, while a result with two keys adds
        /// the entry. The HashSet drops duplicates.
        /// </summary>
        private static object GetMergableTypes(string primaryPersitentModel = null)
        {
            try
            {
                var mergeableSources = new HashSet<string>();
                foreach(var i in PersistentModelInfo.Items)
                {
                    var key = i.Key;
                    try
                    {
                        // Skips comparing the model with itself.
                        if (primaryPersitentModel == key) continue;                      
                        var res = LocalUtil.PredictIntelligentComparissionConstraint(primaryPersitentModel, key, null, false);
                        if (res != null && res.Keys.Count > 1)
                            mergeableSources.Add(key);

                    }
                    catch (Exception ex)
                    {
                        // An error for one pair is logged and skipped, so the remaining models are
                        // still checked.
                        Log.Exception(ex, "unable to compute comparison constraint for combo " + primaryPersitentModel + " : " + key);
                    }
                }

                // The set is returned under the same MergeableDataSources key that the caller's
                // fallback uses, and it serializes as a JSON array.
                return new Dictionary<string, object>()
                {
                  { "MergeableDataSources",mergeableSources} 
                };
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Shape of each entry in the attribute migration maps, filled by JSON deserialization.
        /// </summary>
        public class AttributeDetails
        {
            public int AttributeId { get; set; }

            public string AttributeName { get; set; }
        }

        /// <summary>
        /// Shape of a SpecialCaseHandlingProps entry: an attribute id plus its enum value map.
        /// </summary>
        public class SpecialCaseProps
        {
            public int attributeId { get; set; }

            public Dictionary<string, string> enumValue { get; set; }
        }
    }

}
