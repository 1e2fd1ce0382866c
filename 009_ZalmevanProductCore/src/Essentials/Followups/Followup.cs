/*
 * Loads the default followup rules from two sheets of a spreadsheet config file. It first groups
 * the FollowupInfo rows by ruleId, then attaches each group to the FollowupRule row with the same
 * id and inserts that rule into the database. In dev mode, every stored rule with an id below zero
 * is deleted before loading. Followup rows are mapped with a composite key of ruleId and id, and
 * dynamicProperties is stored as a json column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Essentials.Forms;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.Followups {
    public class DefaultFollowupLoader {
        public static void Initialize(string configFile) {
            if (AppEnvironment.AppConfig.IsDevMode) DeleteDefaultRules();
            var followupInfo = new Dictionary<int, List<FollowupInfo>>();
            // The info sheet has to be read before the rule sheet, because each rule looks up its
            // frequencies in this dictionary. A row whose mail content fails to initialise is
            // logged and left out of its group.
            ExcelToTable.ExcelLoader.LoadExcelSheet1<FollowupInfo>(configFile, "FollowupInfo", info => {
                try {
                    info.InitMailContent();
                    if (!followupInfo.ContainsKey(info.ruleId))
                        followupInfo[info.ruleId] = new List<FollowupInfo>();
                    followupInfo[info.ruleId].Add(info);
                } catch (Exception e) {
                    Common.Utils.Log.Exception(e, "Unable to load default followupInfo " + info.ToJsonString());
                }

                return true;
            });
            ExcelToTable.ExcelLoader.LoadExcelSheet1<FollowupRule>(configFile, "FollowupRule", rule => {
                try {
                    // A rule with no matching info rows is never inserted. A failure in
                    // InitMailSettings or Insert is logged, and loading moves on to the next rule.
                    if (followupInfo.ContainsKey(rule.id)) {
                        rule.frequencies = followupInfo[rule.id];
                        rule.InitMailSettings();
                        Persistence.DBService.Insert(rule);
                    }
                } catch (Exception e) {
                    Common.Utils.Log.Exception(e, $"Unable to load default followup {rule.id}");
                }

                return true;
            });
        }

        public static void DeleteDefaultRules() {
            // Selects rules whose id is below zero and deletes each one through FollowupHandler
            // rather than by direct removal.
            Persistence.DBService.FetchDatabaseItems<FollowupRule>(Restrictions.Lt(nameof(FollowupRule.id), 0))
                .ToList()
                .ForEach(rule => FollowupHandler.DeleteRule(rule.id));
        }
    }

    public class Followup {
        public virtual string id { get; set; }
        public virtual int ruleId { get; set; }
        public virtual bool isActive { get; set; }
        public virtual int frequencyNo { get; set; }
        public virtual DateTime nextExecution { get; set; }
        public virtual Dictionary<string, object> dynamicProperties { get; set; }

        /// <summary>
        /// Equality matches the composite key only, so two followups with the same id and ruleId
        /// are equal whatever their other fields hold.
        /// </summary>
        public override bool Equals(object obj) {
            return obj is Followup followup
                   && followup?.id == id
                   && followup?.ruleId == ruleId;
        }

        public override int GetHashCode() {
            // The key parts are joined with "|", so id "abc" with ruleId 7 hashes the string
            // "abc|7". This keeps the hash consistent with Equals.
            var hashCode = string.Join("|", new List<object> { id, ruleId }).GetHashCode();
            return hashCode;
        }
    }

    public class FollowupMap : ClassMapping<Followup> {
        public FollowupMap() {
            // Creates a composite key with uniqueness from ruleId & id together
            ComposedId(map => {
                map.Property(x => x.ruleId);
                map.Property(x => x.id);
            });

            Property(x => x.frequencyNo);
            Property(x => x.nextExecution);
            Property(x => x.dynamicProperties, map => {
                // The dictionary is serialised through JsonType into a column declared with SQL
                // type json.
                map.Type<JsonType<Dictionary<string, object>>>();
                map.Column(col => col.SqlType("json"));
            });
        }
    }
}
