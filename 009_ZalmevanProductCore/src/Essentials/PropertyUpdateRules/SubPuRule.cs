/*
 * Keeps subsequent rules, each tied to a parent rule by the pair of parentPuRuleId and
 * subPuRuleId, in static in-memory maps, and reconciles a spreadsheet load against the database
 * table. Rules read from the database for one module go through Add into master and list, while
 * spreadsheet rules are staged by InsertsubPuRuleLocal under a "parent-sub" string key.
 * PrepareChangesForSubRules must run after that staging: it compares versions with the table rows
 * and fills the update, delete and insert lists, which SyncsubPuRuleTable then writes to the
 * database. SubPuRuleMap persists the class with a composite key and two JSON columns, and
 * UpdatePropertyConfig is the element type of one of those columns.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Essentials.QueryBuilder;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    public class SubPuRule
    {
        /// <summary>
        /// Groups rules by parentPuRuleId, so one parent can hold several subsequent rules;
        /// IssubPuRuleExist and Get read from this map.
        /// </summary>
        public static Dictionary<int, List<SubPuRule>> master = new Dictionary<int, List<SubPuRule>>();
        /// <summary>
        /// Keyed by subPuRuleId alone, so a second rule with the same subPuRuleId under another
        /// parent is kept in master but not here.
        /// </summary>
        public static Dictionary<int, SubPuRule> list = new Dictionary<int, SubPuRule>();
        /// <summary>
        /// Keys take the form "parent-sub", for example "5-2" for parent 5 and sub 2;
        /// PrepareChangesForSubRules removes matched entries, so afterwards only rules absent from
        /// the table remain.
        /// </summary>
        public static Dictionary<string, SubPuRule> loadedFromXls = new Dictionary<string, SubPuRule>();
        public static Dictionary<string, SubPuRule> loadedFromTable = new Dictionary<string, SubPuRule>();
        /// <summary>
        /// Filled by PrepareChangesForSubRules and read by SyncsubPuRuleTable; the three lists are
        /// shared static state between those two calls.
        /// </summary>
        public static List<SubPuRule> updatePuRuleList = new List<SubPuRule>();
        public static List<SubPuRule> deletePuRuleList = new List<SubPuRule>();
        public static List<SubPuRule> toBeInsertPuRuleList = new List<SubPuRule>();
        public virtual int parentPuRuleId { get; set; }
        public virtual int subPuRuleId { get; set; }
        public virtual AuditDataModule module { get; set; }
        public virtual PURecordingTypes PURecordingTypes { get; set; }
        public virtual int versionId { get; set; }
        private string _highLevelConditionKey;
        /// <summary>
        /// A null stored value reads back as PuRulesCache.ALL_OPERATION_STRING, so callers never
        /// see null here.
        /// </summary>
        public virtual string highLevelConditionKey
        {
            get => _highLevelConditionKey ?? PuRulesCache.ALL_OPERATION_STRING;
            set => _highLevelConditionKey = value;
        }
       
        private string _highLevelConditionValue;
        public virtual string highLevelConditionValue
        {
            // Same null fallback as highLevelConditionKey.
            get => _highLevelConditionValue ?? PuRulesCache.ALL_OPERATION_STRING;
            set => _highLevelConditionValue = value;
        }
        private ComparisonOperator _highLevelCondition;
        public virtual ComparisonOperator highLevelCondition
        {
            get
            {
                return _highLevelCondition;
            }
            set => _highLevelCondition = value;
        }
        public virtual List<QueryRule> matchingConditions { get; set; }
        public virtual List<UpdatePropertyConfig> updatePropertyConfigAutomatic { get; set; }

      

        public static bool IssubPuRuleExist(int puRuleId)
        {
            return master.ContainsKey(puRuleId);
        }

        /// <summary>
        /// A rule is always appended to its parent's list in master, even when its subPuRuleId is
        /// already in list; in that case only the error is logged and the first entry in list is
        /// kept.
        /// </summary>
        public static void Add(SubPuRule subPuRule)
        {
           
                if (!master.ContainsKey(subPuRule.parentPuRuleId))
                    master.Add(subPuRule.parentPuRuleId, new List<SubPuRule>() { subPuRule });
                else
                    master[subPuRule.parentPuRuleId].Add(subPuRule);


                if (!list.ContainsKey(subPuRule.subPuRuleId))
                    list.Add(subPuRule.subPuRuleId, subPuRule);

                else
                    Log.PuruleError("Already subsequent rule is exist in the list. " + subPuRule.ToJsonString(true));
            }

        
        public static SubPuRule Get(int parentPuRuleId,int subPuRuleId)
        {
            // The lookup is by both parentPuRuleId and subPuRuleId, through the parent's list.
            var subPuRule = master.ContainsKey(parentPuRuleId) ? master[parentPuRuleId].FirstOrDefault(s => s.subPuRuleId == subPuRuleId) : null;
            // When the parent is unknown or has no matching sub rule, the error is logged and null
            // is returned, so callers must check for null.
            if (subPuRule != null)
                return subPuRule;

            else
            {
                Log.PuruleError($"There was no SubPuRule configuration found for puRuleId:{parentPuRuleId} subPuRuleId:{subPuRuleId}");
                return null;
            }
        }

        /// <summary>
        /// Loads every stored rule for the given module into the in-memory maps through Add; a
        /// database or mapping exception is logged instead of thrown, and false is returned on both
        /// paths.
        /// </summary>
        public static bool LoadPuRules(AuditDataModule auditDataModule)
        {
            try
            {
                ICriterion criterion = Restrictions.Eq("module", auditDataModule);
                List<SubPuRule> puRulesList = DBService.FetchDatabaseItems<SubPuRule>(criterion)?.ToList();
                foreach (SubPuRule p in puRulesList)
                {
                    SubPuRule.Add(p);
                }
            }
            catch (Exception exc)
            {
                Log.Exception(exc);
            }
            return false;
        }

        public static bool InsertsubPuRuleLocal(SubPuRule subPuRule)
        {
            try
            {
                Log.PuruleInfo("LOADING SUBSEQUENT PURULES FROM XLS");


                // Dictionary.Add throws on a repeated "parent-sub" key, so a duplicate spreadsheet
                // row is logged through the catch and the method returns false.
                loadedFromXls.Add($"{subPuRule.parentPuRuleId}-{subPuRule.subPuRuleId}", subPuRule);
                // The indexer throws when the parent rule was not staged from the spreadsheet
                // first, which also ends in the catch and a false result.
                var puRule = PuRule.loadedFromXls[subPuRule.parentPuRuleId];

                return true;
            }
            catch (Exception exc)
            {
                Log.Exception(exc);
            }

            return false;
        }


        public static void PrepareChangesForSubRules()
        {
            try
            {
                // Reads only rows with a positive parentPuRuleId from the table.
                List<SubPuRule> subPuRulesTable = DBService.FetchDatabaseItems<SubPuRule>(Restrictions.Gt("parentPuRuleId", 0))?.ToList();

                foreach (SubPuRule p in subPuRulesTable)
                {
                    // A duplicate key, or a second call while entries remain from an earlier one,
                    // makes Add throw and stops the whole comparison inside the catch.
                    loadedFromTable.Add($"{p.parentPuRuleId}-{p.subPuRuleId}", p);
                    Log.PuruleInfo($"Loaded SubPuRule from table for comparing {p.parentPuRuleId} subPuRuleId:{p.subPuRuleId}");
                }

                foreach (var pr in loadedFromTable)
                {
                    var keyPuRuleIdSubPuRuleId = $"{pr.Value.parentPuRuleId}-{pr.Value.subPuRuleId}";
                    var loadedFromTableValue = pr.Value;
                    if (loadedFromXls.ContainsKey(keyPuRuleIdSubPuRuleId))
                    {
                        // puRule is already exist in table. 
                        //check any update is there in that PuRule
                        if (loadedFromXls[keyPuRuleIdSubPuRuleId].versionId > loadedFromTableValue.versionId)
                        {
                            updatePuRuleList.Add(loadedFromXls[keyPuRuleIdSubPuRuleId]);
                            loadedFromXls.Remove(keyPuRuleIdSubPuRuleId);
                        }
                        else
                        {
                            // No update on this PuRule
                            Log.PuruleInfo("There was no change in PuRule:" + keyPuRuleIdSubPuRuleId + " ");
                            loadedFromXls.Remove(keyPuRuleIdSubPuRuleId);
                        }
                    }
                    else
                    {
                        //It is not in loadedFromXls means , we didn't have that SubPuleRule in lastest xsl. so delete it
                        deletePuRuleList.Add(loadedFromTableValue);
                        // The key is known to be absent here, so this Remove changes nothing; the
                        // table row is queued for deletion.
                        loadedFromXls.Remove(keyPuRuleIdSubPuRuleId);
                    }
                }

                //Remaining SubPuRule which is there in loadedFromXls( latest Xls load) , is newly added one
                foreach (var p in loadedFromXls)
                {
                    toBeInsertPuRuleList.Add(p.Value);
                }

                if (updatePuRuleList.Count > 0)
                {
                    Log.PuruleInfo($"UpdatePuRuleList. count {updatePuRuleList.Count} and {updatePuRuleList.ToJsonString(false)}");
                }

                if (toBeInsertPuRuleList.Count > 0)
                {
                    Log.PuruleInfo($"toBeInsertPuRuleList. count {toBeInsertPuRuleList.Count} and {toBeInsertPuRuleList.ToJsonString(false)}");
                }

                if (deletePuRuleList.Count > 0)
                {
                    Log.PuruleError($"deletePuRuleList. count {deletePuRuleList.Count} and {deletePuRuleList.ToJsonString(false)}");
                }
            }
            catch (Exception exc)
            {
                Log.Exception(exc);
            }
        }

        /// <summary>
        /// Expects PrepareChangesForSubRules to have run first, since it only acts on the lists
        /// that method fills.
        /// </summary>
        public static void SyncsubPuRuleTable()
        {

            if (updatePuRuleList.Count > 0)
            {
                Log.PuruleInfo($"UpdatePuRuleList. count {updatePuRuleList.Count} and {updatePuRuleList.ToJsonString(false)}");
                // The lists are sent through BulkInsertOrUpdate and BulkInsert here; below only
                // their derived attributes are written.
                DBService.BulkInsertOrUpdate(updatePuRuleList, true, false);
            }

            if (toBeInsertPuRuleList.Count > 0)
            {
                Log.PuruleInfo($"toBeInsertPuRuleList. count {toBeInsertPuRuleList.Count} and {toBeInsertPuRuleList.ToJsonString(false)}");
                DBService.BulkInsert(toBeInsertPuRuleList, true);
            }

            if (deletePuRuleList.Count > 0)
            {
                // Rules queued for deletion are logged here; their attribute rows are removed by
                // the Delete call below.
                Log.PuruleError($"deletePuRuleList. count {deletePuRuleList.Count} and {deletePuRuleList.ToJsonString(false)}");
            }


            // Updated rules are included so their old attribute rows are removed before
            // InsertDerivedAttributesFromSubPuRule runs for them; removed rules only lose their
            // rows.
            List<SubPuRule> toBeDeletePuRuleList = new List<SubPuRule>();
            toBeDeletePuRuleList.AddRange(updatePuRuleList);
            toBeDeletePuRuleList.AddRange(deletePuRuleList);

            Delete(toBeDeletePuRuleList);

            // InsertDerivedAttributesFromSubPuRule catches its own exceptions, so a failure for
            // the new rules does not stop the updated rules from being processed.
            InsertDerivedAttributesFromSubPuRule(toBeInsertPuRuleList);
            InsertDerivedAttributesFromSubPuRule(updatePuRuleList);
        }



        /// <summary>
        /// Runs one delete statement per rule on the attributes table, matched on pu_rule_id and
        /// subsequent_pu_rule_id, all in a single session, and logs the affected row count for
        /// each.
        /// </summary>
        private static void Delete(List<SubPuRule> subPuRuleList)
        {
            using (var session = DBService.GetSession(false))
            {
                foreach (var subPuRule in subPuRuleList)
                {
                    var deleteQuery = "delete from productcore_pu_rule_table_attributes where " +
                        "pu_rule_id=" + subPuRule.parentPuRuleId + " and subsequent_pu_rule_id=" + subPuRule.subPuRuleId;
                    var dele = session.CreateSQLQuery(deleteQuery).ExecuteUpdate();
                    Log.PuruleInfo($"{deleteQuery}:{dele}");
                }
            }
        }

        /// <summary>
        /// Writes the rules in bulk and then processes their derived attributes; any exception from
        /// either step is logged rather than rethrown.
        /// </summary>
        public static void Insert(List<SubPuRule> subPuRulesList)
        {
            try
            {
                DBService.BulkInsert(subPuRulesList, false);
                InsertDerivedAttributesFromSubPuRule(subPuRulesList);
            }
            catch (Exception exc)
            {
                Log.Exception(exc);
            }
        }

        public static bool InsertDerivedAttributesFromSubPuRule(List<SubPuRule> subPuRulesList)
        {
            try
            {
                foreach (var subPuRule in subPuRulesList)
                {
                    PuRule gpr;

                    // The parent rule is taken from the spreadsheet load when present, otherwise
                    // from PuRulesCache.puRules; a parent in neither makes the indexer throw,
                    // which the catch logs for the whole list.
                    if (PuRule.loadedFromXls.ContainsKey(subPuRule.parentPuRuleId))
                    {
                        gpr = PuRule.loadedFromXls[subPuRule.parentPuRuleId];
                    }
                    else
                    {
                        gpr = PuRulesCache.puRules[subPuRule.parentPuRuleId];
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Exception(exc);
            }

            return false;
        }

        /// <summary>
        /// Two rules are equal when both key fields match, whatever their other properties hold,
        /// which agrees with the composite id in SubPuRuleMap.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            SubPuRule objAsPart = obj as SubPuRule;
            if (objAsPart != null && parentPuRuleId == objAsPart.parentPuRuleId && subPuRuleId == objAsPart.subPuRuleId)
                return true;
            else
                return false;
        }
        public override int GetHashCode()
        {
            // Hashes the same two fields Equals compares, for example the string "5|2", so equal
            // rules always get equal hash codes.
            return (parentPuRuleId.ToString() + "|" + subPuRuleId.ToString()).GetHashCode();
        }
    }

    public class SubPuRuleMap : ClassMapping<SubPuRule>
    {
        /// <summary>
        /// The table name is "productcore_" followed by the class name as converted by
        /// StringUtil.CamelCaseToUnderscroreCase.
        /// </summary>
        public static string tableName = "productcore_" + StringUtil.CamelCaseToUnderscroreCase(nameof(SubPuRule));
        public SubPuRuleMap()
        {
            Table(tableName);

            // The key is the pair of columns; neither id alone identifies a row.
            ComposedId(map =>
            {
                map.Property(x => x.parentPuRuleId);
                map.Property(x => x.subPuRuleId);
            });

            Property(x => x.module);
            Property(x => x.PURecordingTypes);
            Property(x => x.versionId);
            Property(x => x.highLevelConditionKey);
            Property(x => x.highLevelConditionValue);
            Property(x => x.highLevelCondition);

            // Both lists are stored as serialized JSON in json-typed columns through JsonType
            // rather than as separate tables.
            Property(x => x.matchingConditions, map =>
            {
                map.Type<JsonType<List<QueryRule>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.updatePropertyConfigAutomatic, map =>
                {
                    map.Type<JsonType<List<UpdatePropertyConfig>>>();
                    map.Column(col => col.SqlType("json"));
                });
        }
    }

    public class UpdatePropertyConfig
    {
        public virtual string attributeName { get; set; }
        public virtual string displayName { get; set; }
        /// <summary>
        /// Replace makes Newtonsoft.Json assign a freshly deserialized list rather than add items
        /// to a list the object already holds.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public virtual List<AggregationOperation> aggregationOperations { get; set; }
        public virtual string mappedSourceDataModelIdentifier { get; set; }
        public virtual string sourceAttributeName { get; set; }
        public virtual string dataType { get; set; }
        public virtual bool splitValuesToRows { get; set; }

        public UpdatePropertyConfig()
        {

        }

        /// <summary>
        /// The source attribute name defaults to the attribute name, so GetAttributeName returns
        /// the same value either way.
        /// </summary>
        public UpdatePropertyConfig(string attributeName, List<AggregationOperation> aggregationOperations)
        {
            this.attributeName = attributeName;
            this.aggregationOperations = aggregationOperations;
            this.sourceAttributeName = attributeName;
        }

        public UpdatePropertyConfig(string attributeName,string displayName, List<AggregationOperation> aggregationOperations, string mappedSourceDataModelIdentifier,
            string sourceAttributeName, string dataType, bool splitValuesToRows)
        {
            this.attributeName = attributeName;
            this.displayName = displayName;
            this.aggregationOperations = aggregationOperations;
            this.mappedSourceDataModelIdentifier = mappedSourceDataModelIdentifier;
            this.sourceAttributeName = sourceAttributeName;
            this.dataType = dataType;
            this.splitValuesToRows = splitValuesToRows;
        }

        /// <summary>
        /// Falls back to sourceAttributeName when attributeName is null or empty.
        /// </summary>
        public string GetAttributeName()
        {
            return attributeName.IsNullOrEmpty() ? sourceAttributeName : attributeName;
        }

        /// <summary>
        /// Falls back to attributeName, not to GetAttributeName, so when both displayName and
        /// attributeName are empty the result is that empty attributeName.
        /// </summary>
        public string GetDisplayName()
        {
            return displayName.IsNullOrEmpty() ? attributeName : displayName;
        }
    }
}
