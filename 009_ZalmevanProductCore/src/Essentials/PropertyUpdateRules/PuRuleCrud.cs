/*
 * Writes property update rules and their derived table attributes to the database, and removes
 * them by id. A rule is prepared, checked against the rules already in PuRulesCache, persisted
 * through DBService, and only then optionally added to the cache. Derived attributes come from the
 * rule's table configuration and are inserted one at a time. Deletion runs raw SQL against the
 * rules table first and then the attributes table.
 */
using System;
using System.Collections.Generic;
using NHibernate;

using System.Linq;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Persistence;
namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    public class PuRuleCrud
    {
        /// <summary>
        /// Each rule goes through the single-rule overload independently, so a failure for one is
        /// not reported and does not stop the rest. This overload defaults addToCache to false,
        /// while the single-rule one defaults it to true.
        /// </summary>
        public static void InsertPuRuleAlone(List<PuRule> puRules, bool addToCache = false)
        {
            foreach (var puRule in puRules)
            {
                InsertPuRuleAlone(puRule, addToCache);
            }
        }

        public static bool InsertPuRuleAlone(PuRule puRule, bool addToCache = true)
        {
            try
            {
                puRule.AddSomePropertiesBeforeInsertion();

                // The check runs after AddSomePropertiesBeforeInsertion, so it sees the filled-in
                // properties. A rule that fails it is neither stored nor cached.
                if (!puRule.CheckConfiguration(PuRulesCache.puRules))
                {
                    Log.PuruleError("ConfigERROR Missing configuration so not inserting PuRule in the table");
                    return false;
                }

                DBService.TryInsertOrUpdate(puRule);
                if (addToCache) PuRule.AddPuRule(puRule);

                Log.PuruleInfo($"PuRule {puRule.id} is inserted successfully:");
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }


        public static bool InsertDerivedAttributesFromPuRule(PuRule puRule, Dictionary<string, int> previousAttributeId)
        {
            try
            {
                // If puRuleTableConfigs has no entry for the table name, this throws, and the
                // catch makes the method return false.
                var puRuleTableConfig = PuRulesCache.puRuleTableConfigs[puRule.puRuleTableName];

                foreach (var dataRecordingType in puRule.dataRecordingTypes)
                {
                    // The recording type only decides whether to skip. Each remaining pass
                    // prepares attributes from the same rule, config and previousAttributeId.
                    if (dataRecordingType == PURecordingTypes.Publish) continue;

                    Log.PuruleInfo(puRule.ToJsonString(false) ?? "");


                    if (puRuleTableConfig.identifiers != null)
                    {
                        var puRuleTableAttributes =
                            PuRule.PreparePuRuleAttributesFromIdentifiers(PuRulesCache.puRuleIdByRuleTableAttribute,
                                puRuleTableConfig, puRule, previousAttributeId);

                        if (puRuleTableAttributes.Count > 0)
                        {
                            puRuleTableAttributes.ForEach(p =>
                            {
                                PuRuleTableAttributes.InsertPuRuleAttributesToTable(p);
                            });
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }

        public static void Update(List<PuRule> puRule)
        {
        }


        public static void Delete(List<PuRule> puRule)
        {
        }

        public static void Delete(List<int> puRuleIdList)
        {
            // Returning early avoids building an empty "in ()" list, which would not be valid SQL.
            if (puRuleIdList.Count == 0)
            {
                Log.PuruleInfo("PuRuleIdList is empty so deletion of PuRule not done.");
                return;
            }

            // The ids become a quoted, comma-separated list: for example, [3, 5] gives ('3','5').
            var puRuleIdListStr = $"('{string.Join("','", puRuleIdList.ToArray())}')";

            // Deleting purule
            Log.PuruleInfo("Deleting purule for puRuleId:" + puRuleIdListStr);
            using (var session = DBService.GetSession())
            {
                string q = $"delete from productcore_pu_rule where id in " + puRuleIdListStr;
                var affectedRows = session.CreateSQLQuery(q).ExecuteUpdate();
                Log.PuruleInfo($"{q}:{affectedRows}");
            }

            // Deleting purule_table_attributes
            Log.PuruleInfo("Deleting purule attributes for puRuleId:" + puRuleIdListStr);
            // Attribute rows are deleted in a second session after the rule rows, matched on
            // pu_rule_id rather than id.
            using (var session = DBService.GetSession())
            {
                string q = $"delete from productcore_pu_rule_table_attributes where pu_rule_id in " + puRuleIdListStr;
                var affectedRows = session.CreateSQLQuery(q).ExecuteUpdate();
                Log.PuruleInfo($"{q}:{affectedRows}");
            }
        }
    }
}
