/*
 * Describes, persists and caches the columns of rule tables. Each PuRuleTableAttributes row ties
 * one column (attributeName) of a named rule table to a source attribute, an aggregation and the
 * rule ids it applies to. Rows staged locally go into static maps keyed by rule id. Rows loaded
 * from the database through LoadPuRuleAttributes, or inserted directly, are registered in the
 * PuRulesCache lookup maps by AddPuRuleAttributesList. The static update, insert and delete lists
 * are written in one pass by SyncPuRuleTableAttributes, and PuRuleTableAttributesMap stores rows
 * keyed by table name plus attribute name, the same pair that Equals and GetHashCode use.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeVan.Essentials.Core.TableConfigurations;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    public class PuRuleTableAttributes : Configurations.Attributes.Attributes
    {
        /// <summary>
        /// Keyed by "ruleId_attributeName", for example "12_price" for rule 12 and column price, so
        /// the same column under two rules gets two entries.
        /// </summary>
        public static Dictionary<string, PuRuleTableAttributes> loadedFromXls = new Dictionary<string, PuRuleTableAttributes>();

        public static Dictionary<int, List<PuRuleTableAttributes>> loadedTableAttributesFromXls = new Dictionary<int, List<PuRuleTableAttributes>>();

        public static Dictionary<string, List<PuRuleTableAttributes>> puTableNamesVsAttributes = new Dictionary<string, List<PuRuleTableAttributes>>();

        /// <summary>
        /// These three lists are flushed by SyncPuRuleTableAttributes and are not cleared there, so
        /// a second sync resends whatever they still hold.
        /// </summary>
        public static List<PuRuleTableAttributes> updateList = new List<PuRuleTableAttributes>();

        public static List<PuRuleTableAttributes> deleteList = new List<PuRuleTableAttributes>();

        public static List<PuRuleTableAttributes> toBeInsertList = new List<PuRuleTableAttributes>();

        public static List<string> attributesNotToUpdate = new List<string> { PuRuleTableCreator.UNIQUE_ID, PuRuleTableCreator.SCOPE_COMBINATIONS_COLUMN_NAME };

        public virtual AuditDataModule module { get; set; }

        public virtual string puRuleTableName { get; set; }
        public virtual string mappedSourceDataModelIdentifier { get; set; }
        private string _sourceAttributeName;

        public virtual string sourceAttributeName
        {
            // Reads fall back to attributeName when nothing usable was stored.
            // CreatePuTableAttributes called without a sourceAttributeName therefore reads back
            // the column's own name.
            get { return _sourceAttributeName.IsNullOrEmpty() ? attributeName : _sourceAttributeName; }
            set { _sourceAttributeName = value; }
        }

        public virtual string subSourceAttributeName { get; set; }
        public virtual AggregationOperation aggregation { get; set; }

        public virtual int subPuRuleId { get; set; }
        public virtual bool splitValuesToRows { get; set; }
        public virtual string valueTransformer { get; set; }

        public virtual List<string> aggregationChangeDrivenAttributes { get; set; }
        public virtual List<int> applicablePuRules { get; set; }
        public virtual string rowIdentifierAttributeName { get; set; }
        public virtual int sourceReportId { get; set; }
        public virtual Dictionary<string, object> otherSettings { get; set; }

        /// <summary>
        /// Returns null when otherSettings is null or lacks the key; any exception during the
        /// lookup is logged and also yields null.
        /// </summary>
        public virtual object GetOtherSettings(string key)
        {
            Object returnObject = null;
            try
            {
                if (otherSettings != null)
                {
                    if (otherSettings.ContainsKey(key))
                    {
                        returnObject = otherSettings[key];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $" Key {key} retrieval from purule other settings exception occurred");
            }

            return returnObject;
        }

        public virtual T GetOtherSettings<T>(string key)
        {
            var settings = GetOtherSettings(key);
            if (settings != null)
                return settings.ToJsonString().DeserializeFromJson<T>();
            return default;
        }

        /// <summary>
        /// Identity is the pair puRuleTableName and attributeName, the same pair used as the
        /// composite id in PuRuleTableAttributesMap, so two instances loaded separately for the
        /// same column compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            var other = obj as PuRuleTableAttributes;
            if (other != null && puRuleTableName == other.puRuleTableName && attributeName == other.attributeName)
                return true;
            return false;
        }

        /// <summary>
        /// Hashes the concatenation, so "ab"+"c" and "a"+"bc" share a hash; Equals still tells them
        /// apart because it compares the fields separately.
        /// </summary>
        public override int GetHashCode() => (puRuleTableName + attributeName).GetHashCode();

        public static PuRuleTableAttributes CreatePuTableAttributes(PuRule puRule, string attributeName,
            string sourceDataModel, AggregationOperation aggregationOperation, string mappedSourceDataModel = null,
            string sourceAttributeName = null, int attributeId = 0)
        {
            PuRuleTableAttributes puruleTableAttributes = new PuRuleTableAttributes();
            puruleTableAttributes.puRuleTableName = puRule.puRuleTableName;
            // An attributeId of 0 means none was supplied, and a fresh custom id is taken from
            // PuRuleTableCreator instead.
            puruleTableAttributes.attributeId = (attributeId != 0)
                ? attributeId
                : PuRuleTableCreator.GetNextCustomAttributeId();
            puruleTableAttributes.attributeName = attributeName;
            puruleTableAttributes.aggregation = aggregationOperation;
            puruleTableAttributes.mappedSourceDataModelIdentifier = sourceDataModel;
            puruleTableAttributes.sourceAttributeName = sourceAttributeName;
            puruleTableAttributes.module = puRule.module;
            // The new column starts out applying only to the rule that created it; other rule ids
            // must be added to this list later.
            puruleTableAttributes.applicablePuRules = new List<int> { puRule.id };
            return puruleTableAttributes;
        }

        public static bool InsertPuRuleAttributesLocal(PuRuleTableAttributes puRuleTableAttributes, PuRule puRule)
        {
            try
            {
                // The Add runs first, so a duplicate "ruleId_attributeName" key throws, is logged
                // and returns false without touching loadedTableAttributesFromXls.
                loadedFromXls.Add(puRule.id + "_" + puRuleTableAttributes.attributeName, puRuleTableAttributes);
                if (!loadedTableAttributesFromXls.ContainsKey(puRule.id))
                {
                    loadedTableAttributesFromXls[puRule.id] = new List<PuRuleTableAttributes>();
                }
                loadedTableAttributesFromXls[puRule.id].Add(puRuleTableAttributes);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        public static bool InsertPuRuleAttributesToTable(PuRuleTableAttributes puRuleTableAttributes)
        {
            try
            {
                Log.PuruleInfo("Processing puRuleTableAttributes ToTable");
                // The row is persisted before the cache is updated; if persisting throws, the
                // cache stays unchanged and false is returned.
                Zalmevan.ProductCore.Persistence.DBService.TryInsertOrUpdate(puRuleTableAttributes);
                AddPuRuleAttributesList(puRuleTableAttributes);
                Log.PuruleInfo($"Calling addPuRuleAttributes for ");

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        public static void SyncPuRuleTableAttributes()
        {
            // Order is update, then insert, then delete; each step runs only when its list is
            // non-empty, and deletes go one row at a time rather than in bulk.
            if (updateList.Count > 0)
            {
                Log.PuruleInfo(
                    $"updateList for PuTableAttributes: {updateList.Count} and {updateList.ToJsonString()}");
                Zalmevan.ProductCore.Persistence.DBService.BulkInsertOrUpdate(updateList);
            }

            if (toBeInsertList.Count > 0)
            {
                Log.PuruleInfo(
                    $"toBeInsertList for PuTableAttributes: {toBeInsertList.Count} and {toBeInsertList.ToJsonString()}");
                Zalmevan.ProductCore.Persistence.DBService.BulkInsert(toBeInsertList);
            }

            if (deleteList.Count > 0)
            {
                Log.PuruleInfo(
                    $"deleteList for PuTableAttributes: {deleteList.Count} and {deleteList.ToJsonString()}");
                deleteList.ForEach(x => Zalmevan.ProductCore.Persistence.DBService.Delete(x));
            }
        }

        /// <summary>
        /// Registers one column in the PuRulesCache maps: always by table name, and by each
        /// applicable rule id when applicablePuRules has entries. For the rule-id maps, the first
        /// entry stored under a name is kept and later ones are ignored.
        /// </summary>
        public static bool AddPuRuleAttributesList(PuRuleTableAttributes puRuleTableAttributes, bool insertion = true)
        {
            try
            {
                // Looked up first so that a table without a config fails here; the exception is
                // logged, false is returned and no map is changed.
                var puRuleTableConfig = PuRulesCache.puRuleTableConfigs[puRuleTableAttributes.puRuleTableName];

                if (PuRulesCache.puRuleTableNameByRuleAttributes.NotContainsKey(puRuleTableAttributes.puRuleTableName))
                {
                    PuRulesCache.puRuleTableNameByRuleAttributes[puRuleTableAttributes.puRuleTableName] = new Dictionary<string, PuRuleTableAttributes>();
                }

                // The table-level map keeps the first column registered under a name; later rows
                // with the same attributeName are skipped.
                if (PuRulesCache.puRuleTableNameByRuleAttributes[puRuleTableAttributes.puRuleTableName].NotContainsKey(puRuleTableAttributes.attributeName))
                {
                    PuRulesCache.puRuleTableNameByRuleAttributes[puRuleTableAttributes.puRuleTableName]
                        .Add(puRuleTableAttributes.attributeName, puRuleTableAttributes);
                }

                if (puRuleTableAttributes.applicablePuRules != null &&
                    puRuleTableAttributes.applicablePuRules.Count > 0)
                {
                    // UniqueAggregation tables keep their columns in a separate per-rule map;
                    // every other recording type uses puRuleIdByRuleTableAttribute.
                    if (puRuleTableConfig.dataRecordingType != PURecordingTypes.UniqueAggregation)
                    {
                        foreach (int ruleId in puRuleTableAttributes.applicablePuRules)
                        {
                            if (PuRulesCache.puRuleIdByRuleTableAttribute.NotContainsKey(ruleId))
                            {
                                PuRulesCache.puRuleIdByRuleTableAttribute[ruleId] = new Dictionary<string, PuRuleTableAttributes>();
                                Log.PuruleInfo("Fresh addition of PuRuleAttributes ");
                            }

                            if (PuRulesCache.puRuleIdByRuleTableAttribute[ruleId].NotContainsKey(puRuleTableAttributes.attributeName))
                            {
                                // If the rule already has an execution attribute with this name,
                                // that object is cached in place of the table row, after being
                                // given the row's module, table name and row identifier.
                                if (PuRulesCache.puRuleExecutionAttributesByPuRuleId.ContainsKey(ruleId) && PuRulesCache.puRuleExecutionAttributesByPuRuleId[ruleId].ContainsKey(puRuleTableAttributes.attributeName))
                                {
                                    var executionPuAttribute = PuRulesCache.puRuleExecutionAttributesByPuRuleId[ruleId][puRuleTableAttributes.attributeName];
                                    executionPuAttribute.UpdateOtherProperties(puRuleTableAttributes);
                                    PuRulesCache.puRuleIdByRuleTableAttribute[ruleId].Add(puRuleTableAttributes.attributeName, executionPuAttribute);
                                }
                                else
                                {
                                    PuRulesCache.puRuleIdByRuleTableAttribute[ruleId]
                                    .Add(puRuleTableAttributes.attributeName, puRuleTableAttributes);
                                }
                            }
                        }
                    }
                    else
                    {
                        foreach (int ruleId in puRuleTableAttributes.applicablePuRules)
                        {
                            if (PuRulesCache.uniqueAggregationAttributesByPuRuleId.NotContainsKey(ruleId))
                            {
                                PuRulesCache.uniqueAggregationAttributesByPuRuleId[ruleId] =
                                    new Dictionary<string, PuRuleTableAttributes>();
                                Log.PuruleInfo("Fresh addition of PuRuleAttributes ");
                            }

                            if (PuRulesCache.uniqueAggregationAttributesByPuRuleId[ruleId].NotContainsKey(puRuleTableAttributes.attributeName))
                            {
                                PuRulesCache.uniqueAggregationAttributesByPuRuleId[ruleId]
                                    .Add(puRuleTableAttributes.attributeName, puRuleTableAttributes);
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        /// <summary>
        /// Fetches this module's rows from the database and registers each one in the cache;
        /// failures are logged rather than thrown.
        /// </summary>
        public static bool LoadPuRuleAttributes(bool loadDynamicPuRules, AuditDataModule auditDataModule)
        {
            try
            {
                var conjunction = NHibernate.Criterion.Restrictions.Conjunction();
                if (loadDynamicPuRules)
                {
                    // With dynamic loading requested, only rows whose attributeId is zero or
                    // negative are fetched; the module filter applies in both cases.
                    conjunction.Add(NHibernate.Criterion.Restrictions.Le("attributeId", 0));
                }
                conjunction.Add(NHibernate.Criterion.Restrictions.Eq("module", auditDataModule));
                var puruleTableAttributes = DBService.FetchDatabaseItems<PuRuleTableAttributes>(conjunction);
                foreach (var i in puruleTableAttributes)
                {
                    AddPuRuleAttributesList(i, false);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return false;
        }

        public static bool AddPuRuleCommonAttributes(Attributes attributes)
        {
            try
            {
                // The first attribute registered under a name is kept; a repeat is reported as an
                // error and does not replace it.
                if (PuRulesCache.puRuleTableCommonAttributesByName.NotContainsKey(attributes.attributeName))
                {
                    PuRulesCache.puRuleTableCommonAttributesByName.Add(attributes.attributeName, attributes);
                }
                else
                    Log.PuruleError($"Already exists for " + attributes.attributeName);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return true;
        }

        public static Attributes GetPuRuleCommonAttributes(string attributeName)
        {
            // There is no try here, so a failed lookup for an unknown name reaches the caller as
            // an exception.
            return PuRulesCache.puRuleTableCommonAttributesByName[attributeName];
        }

        public static PuRuleTableAttributes GetPuRuleAttributes(PuRule puRule, string columnName)
        {
            try
            {
                // Indexes by rule id and then by column name; any exception from these lookups is
                // caught below, logged, and null is returned.
                var attribute = PuRulesCache.puRuleIdByRuleTableAttribute[puRule.id][columnName];
                // Reached only when the lookup succeeds but holds null; the AttributesCache check
                // only adds detail to the log and does not change the result.
                if (attribute == null)
                {
                    //might not fit all cases. but useful for debugging
                    var existingAttribute = AttributesCache.Exists(puRule.puRuleTableName, columnName);
                    if (existingAttribute != null)
                    {
                        Log.PuruleInfo(
                            $"Already attributeName:{columnName} is exists in {puRule.puRuleTableName} and existing attribute details {existingAttribute.ToJsonString()}");
                    }
                    else
                    {
                        Log.PuruleError(
                            $"ConfigERROR - Retrieving PuRuleTableAttributes for {puRule.id} and attributeName:{columnName} from AttributesCache and result is null. Investigate this error");
                    }
                }

                return attribute;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }

        /// <summary>
        /// Matches by a linear scan with a case-insensitive comparison, so "Price" finds a column
        /// stored as "price", which a keyed lookup would miss. The first match in enumeration order
        /// is returned, and sourceDataModelIdentifier is used only in the log message.
        /// </summary>
        public static PuRuleTableAttributes PuRuleTableAttributesExists(int puRuleId, string attributeName,
            string sourceDataModelIdentifier,
            Dictionary<int, Dictionary<string, PuRuleTableAttributes>> puRuleIdByRuleTableAttribute)
        {
            if (puRuleIdByRuleTableAttribute.ContainsKey(puRuleId))
            {
                var ruleTableAttributes = puRuleIdByRuleTableAttribute[puRuleId];
                // Returns null when the rule id is absent or no column name matches.
                foreach (var kvp in ruleTableAttributes)
                {
                    var attribute = kvp.Value;

                    if (attributeName.Equals(attribute.attributeName, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.PuruleInfo(
                            $"exists {puRuleId} {attributeName} {sourceDataModelIdentifier} ");

                        return attribute;
                    }

                }
            }

            return null;
        }

        /// <summary>
        /// Builds a rule-table column from a shared common attribute. It copies the name, display
        /// name and data type, marks the source as the common-attributes model and uses the Same
        /// aggregation.
        /// </summary>
        public static PuRuleTableAttributes ConvertToPuRuleTableAttributes(Attributes attributes,
            PuRuleTableConfig puTableConfig, int attributeId = 0, List<int> applicablePuRules = null)
        {
            var puruleAttribute = new PuRuleTableAttributes();
            if (attributeId != 0)
                puruleAttribute.attributeId = attributeId;
            else
                puruleAttribute.attributeId = PuRuleTableCreator.GetNextCustomAttributeId();
            puruleAttribute.attributeName = attributes.attributeName;
            puruleAttribute.attributeDisplayName = attributes.attributeDisplayName;
            puruleAttribute.dataType = attributes.dataType;
            puruleAttribute.mappedSourceDataModelIdentifier =
                PuRuleTableCreator.PURULE_COMMON_ATTRIBUTES;
            puruleAttribute.sourceAttributeName = attributes.attributeName;
            puruleAttribute.aggregation = AggregationOperation.Same;
            puruleAttribute.puRuleTableName = puTableConfig.puRuleTableName;
            // May be null, in which case AddPuRuleAttributesList registers the column only at
            // table level and under no rule id.
            puruleAttribute.applicablePuRules = applicablePuRules;
            return puruleAttribute;
        }
    }

    /// <summary>
    /// A per-rule form of a table column that carries its rule id. AddPuRuleAttributesList can
    /// cache it under that rule in place of the plain table row.
    /// </summary>
    public class PuRuleExecutionAttributes : PuRuleTableAttributes
    {
        public virtual int puRuleId { get; set; }

        /// <summary>
        /// Copies only module, table name and row identifier from the table row; aggregation,
        /// source and other settings keep their own values.
        /// </summary>
        public void UpdateOtherProperties(PuRuleTableAttributes puRuleTableAttribute)
        {
            module = puRuleTableAttribute.module;
            puRuleTableName = puRuleTableAttribute.puRuleTableName;
            rowIdentifierAttributeName = puRuleTableAttribute.rowIdentifierAttributeName;
        }
    }

    /// <summary>
    /// Maps PuRuleTableAttributes with NHibernate, using a composite key of table name and
    /// attribute name that matches Equals and GetHashCode. List and dictionary properties are
    /// stored as JSON columns.
    /// </summary>
    public class PuRuleTableAttributesMap : ClassMapping<PuRuleTableAttributes>, IApp
    {
        public static string tableName =
            "productcore_" + StringUtil.CamelCaseToUnderscroreCase(typeof(PuRuleTableAttributes).Name);

        public PuRuleTableAttributesMap()
        {
            Table(tableName);
            ComposedId(map =>
            {
                map.Property(x => x.puRuleTableName);
                map.Property(x => x.attributeName);
            });


            Property(x => x.attributeId);
            Property(x => x.module);
            Property(x => x.attributeDisplayName);
            Property(x => x.puRuleTableName);
            Property(x => x.mappedSourceDataModelIdentifier);
            // Persisted through the property, so a row whose source name was never set is written
            // with its attributeName.
            Property(x => x.sourceAttributeName);
            Property(x => x.subSourceAttributeName);
            Property(x => x.aggregation);
            Property(x => x.dataType);
            Property(x => x.defaultValue);
            Property(x => x.subPuRuleId);
            Property(x => x.splitValuesToRows);
            Property(x => x.valueTransformer);
            Property(x => x.clientTransformer);
            Property(x => x.showOrder);
            Property(x => x.attributeInfo);
            // Stored as a JSON column through JsonType, so the list is written and read as a whole
            // value rather than as a child table.
            Property(x => x.aggregationChangeDrivenAttributes, map =>
            {
                map.Type<JsonType<List<string>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.applicablePuRules, map =>
            {
                map.Type<JsonType<List<int>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.inputType);
            Property(x => x.interLinks);
            Property(x => x.attributeDescription);
            Property(x => x.rowIdentifierAttributeName);
            Property(x => x.sourceReportId);
            Property(x => x.operators);
            Property(x => x.otherSettings, map =>
            {
                map.Type<JsonType<Dictionary<string, object>>>();
                map.Column(col =>
                {
                    col.SqlType("json");
                });
            });
        }
    }
}
