/*
 * Builds, compares and updates rule-table rows from audit records through reflection, with rule
 * settings and attribute mappings read from the static rule caches. CanExecute first narrows the
 * candidate rules for an audit record and checks each one's conditions. PreparePuTableRow then
 * fills a fresh row for one rule and recording type, using RetrieveAttributeValue to read and
 * convert source values and InvokeValueTransformer for configured transformers. CompareAndModify
 * and updateDependentAttributes carry changes from a newly prepared row into a row already held in
 * memory. Most methods catch their own exceptions and log them, then return null, an empty string
 * or a partly filled row.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

#endregion

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules;

public partial class PuRuleExecution
{
    /// <summary>
    /// Copies each named attribute from newRow into memoryTableExistingRow. Property names are
    /// matched ignoring case. If the rule-table attribute has a value transformer, the transformed
    /// value is stored instead of the raw one; the transformer gets null for the audit row and its
    /// type because only the new row is available here. Names with no property on the row type are
    /// logged and skipped.
    /// </summary>
    public static void updateDependentAttributes(object memoryTableExistingRow, object newRow, List<string> dependentAttributes, PropertyDescriptorCollection propertyDescriptorCollection, PuRule puRule)
    {
        foreach(var attributeName in dependentAttributes)
        {
            PropertyDescriptor attrPropDescr = propertyDescriptorCollection.Find(attributeName, true);

            // The lookup is keyed by the rule's table name first and the attribute name second, so
            // the same attribute name can have different settings in different rule tables.
            PuRuleTableAttributes puRuleTableAttribute = PuRulesCache.puRuleTableNameByRuleAttributes[puRule.puRuleTableName][attributeName];

            if(puRuleTableAttribute != null && puRuleTableAttribute.valueTransformer != null && attrPropDescr != null)
            {
                object transformedValue = PuRuleExecution.InvokeValueTransformer(attrPropDescr.GetValue(newRow), newRow, puRuleTableAttribute, null, puRule, null);
                attrPropDescr.SetValue(memoryTableExistingRow, transformedValue);
                continue;
            } else if(attrPropDescr != null) {
                attrPropDescr.SetValue(memoryTableExistingRow, attrPropDescr.GetValue(newRow));
                continue;
            }
            else 
            {
                Log.PuruleError($"PuRule Table {newRow.GetType().Name} does not contain attribute {attributeName}");
            }
        }
    }

    /// <summary>
    /// Runs the per-rule comparison for every rule already executed for this table and identifier,
    /// skipping Publish recording types. Returns a one-element list holding the ids of the rules
    /// that changed something and the union of their modified attributes, or null when nothing
    /// changed, when either row is null, when advanceDroidAuditData is set, or when the table has
    /// no executed rules.
    /// </summary>
    public static List<Tuple<List<int>, List<string>>> CompareAndModify(object tableExistingRow, object memoryRow, string tableName, string identifiersValue, bool tableResultComparision, ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>> executedRules, bool advanceDroidAuditData = false)
        {
            
            bool isPropertyModified = false;
            List<string> modifiedAttributes = new List<string>();
            List<int> puRules = new List<int>();
            try
            {
                if(tableExistingRow == null || memoryRow == null)
                {
                    Log.PuruleError($"Either tableExistingRow:{tableExistingRow?.ToJsonString()} or memoryRow:{memoryRow?.ToJsonString()} is NULL so not doing compare and modify");
                    return null;
                }
                if(advanceDroidAuditData)
                {
                    
                    return null;
                    
                }
                
                HashSet<int> PuRuleIdSet = null;
                // executedRules maps table name to identifier value to the set of rule ids run for
                // that row.
                if(executedRules.ContainsKey(tableName))
                {
                    executedRules[tableName].TryGetValue(identifiersValue, out PuRuleIdSet);

                    PropertyDescriptorCollection propertyDescriptorCollection = PropertyDescriptorCollectionCache.Get(tableExistingRow.GetType());
                    // An exception anywhere in this loop goes to the catch below, which logs it;
                    // rule ids collected before the failure are still returned.
                    foreach(int puRuleId in PuRuleIdSet)
                    {
                        PuRule puRule = PuRulesCache.puRules[puRuleId];
                        Log.PuruleInfo($"for PuRule:{puRuleId}");
                        foreach(PURecordingTypes recordingType in puRule.dataRecordingTypes)
                        {
                            if(recordingType == PURecordingTypes.Publish) continue;
                            // This overload, which takes a single rule and recording type, returns
                            // whether the row was modified (Item1) and which attributes changed
                            // (Item2).
                            var compareAndResult = CompareAndModify(tableExistingRow, memoryRow, puRule, recordingType, tableResultComparision);
                            
                            if(compareAndResult.Item1)
                            {
                                isPropertyModified = true;
                                puRules.Add(puRuleId);
                                // Union removes duplicates, so an attribute changed by two
                                // recording types or two rules appears once.
                                modifiedAttributes = modifiedAttributes.Union(compareAndResult.Item2).ToList();
                            }
                        }
                        // Once a rule has modified the row, the remaining rules are skipped unless
                        // that rule also records UniqueAggregation. For example, if rules 5 and 9
                        // are in the set and rule 5 changes the row without UniqueAggregation,
                        // rule 9 is never compared.
                        if(isPropertyModified && !puRule.dataRecordingTypes.Contains(PURecordingTypes.UniqueAggregation)) break;
                        
                    }
                
                }
            }
            catch(Exception ex)
            {
                Log.PuruleError($"{tableName}-{identifiersValue}"+ex.StackTrace);
                Log.Exception(ex);
            }
            if(puRules.Count>0)
                return new List<Tuple<List<int>, List<string>>>{Tuple.Create(puRules, modifiedAttributes)};
            else 
                return null;
        }

    /// <summary>
    /// Creates a new row of puTableType and fills each configured column from the audit record,
    /// from fixed starting values for the common columns, or from configured defaults. The
    /// puTableType needs a parameterless constructor. On any exception the error is logged and the
    /// row is returned as filled so far, or null if creation itself failed. subPuRuleStatus is
    /// shared across calls so that each sub-rule's conditions are evaluated only once.
    /// </summary>
    public static object PreparePuTableRow(Type puTableType, Type auditLogRecordType, object auditRowObject, PuRule puRule, PURecordingTypes puRuleDataRecordingType, ref Dictionary<int, bool> subPuRuleStatus, out PropertyInfo splitValuesToRowsPropInfo, string attributeName = null, PuRule originalPuRule = null)
    {
        object puTableRow = null;
        splitValuesToRowsPropInfo = null;
        try
        {
            var auditTableProperties = PropertyDescriptorCollectionCache.Get(auditLogRecordType);
            
            puTableRow = Activator.CreateInstance(puTableType);
            
            string puRuleTableName = puRule.puRuleTableName;

            List<PuRuleTableAttributes> puRuleTableAttributes = null;
            // UniqueAggregation rules use their own attribute set; every other recording type uses
            // the rule's general table attributes.
            if(puRuleDataRecordingType == PURecordingTypes.UniqueAggregation)
                puRuleTableAttributes = PuRulesCache.uniqueAggregationAttributesByPuRuleId[puRule.id].Values.ToList();
            else
                puRuleTableAttributes = PuRulesCache.puRuleIdByRuleTableAttribute[puRule.id].Values.ToList();

            // When any column splits values into rows, value transformers are not applied here.
            // RetrieveAttributeValue also stays quiet about missing source properties in that
            // case.
            bool splitValuesToRowsExist = puRuleTableAttributes.Any(attr => attr.splitValuesToRows);

            foreach(var puRuleTableAttribute in puRuleTableAttributes)
            {
                var puTableAttribute = puRuleTableAttribute;
                var attribute = AttributesCache.GetAttributeObj(puTableAttribute.attributeId);
                // The column name on the rule table is derived from the audit type's full name and
                // the attribute name. The result is null when the table type has no such property,
                // which is handled further down.
                var puTableTypePropertyInfo = puTableType.GetProperty(ChangeTrack.SnapshotConfig.GetPuRuleTableAttributeName(auditLogRecordType.FullName, attribute.attributeName));

                if(puTableAttribute.splitValuesToRows)
                {
                    // If several attributes are marked this way, the last one in the list is the
                    // one reported through the out parameter.
                    splitValuesToRowsPropInfo = puTableTypePropertyInfo;
                }
                if(originalPuRule != null)
                {
                    // The cached attribute is cloned through JSON before its mapping is changed,
                    // so the remapping applies to this row only and the shared cache entry stays
                    // unchanged.
                    puTableAttribute = puRuleTableAttribute.CloneByJson<PuRuleTableAttributes>();

                    string associatedAttributeName = AssociatedRuleAttributeMapping.Get(puTableAttribute.mappedSourceDataModelIdentifier, puTableAttribute.sourceAttributeName, originalPuRule.sourceDataModelIdentifier.First());

                    Log.PuruleInfo($"Associated Source Attribute Name: "+ associatedAttributeName);
                    // Common attributes keep their marker identifier so they still reach the
                    // common-column branch below. Other attributes are pointed at the current
                    // audit type instead.
                    if(!puTableAttribute.mappedSourceDataModelIdentifier.Equals(PuRuleTableCreator.PURULE_COMMON_ATTRIBUTES, StringComparison.OrdinalIgnoreCase))
                    {
                        puTableAttribute.mappedSourceDataModelIdentifier = auditLogRecordType.Name;
                    }
                    if(associatedAttributeName != null)
                    {
                        puTableAttribute.sourceAttributeName = associatedAttributeName;
                        Log.PuruleInfo($"Associated atribute name:"+associatedAttributeName);
                    }
                }
                //Checking Sub PuRule
                if(puTableAttribute.subPuRuleId > 0)
                {
                    if(subPuRuleStatus.ContainsKey(puTableAttribute.subPuRuleId))
                    {
                        if(!subPuRuleStatus[puTableAttribute.subPuRuleId])
                        {
                            continue;
                        }
                    } else {
                        // A sub-rule that cannot be found, or one with no conditions set, is
                        // recorded as true, so its attributes are filled.
                        SubPuRule subpuRule = SubPuRule.Get(puRule.id, puTableAttribute.subPuRuleId);
                        if(subpuRule != null)
                        {
                            if(!subpuRule.highLevelConditionKey.IsNullOrEmpty() && !subpuRule.highLevelConditionValue.IsNullOrEmpty())
                            {
                                if(!puRule.BasicConditionFilter(subpuRule.highLevelConditionKey,subpuRule.highLevelConditionValue, auditRowObject, auditLogRecordType, subpuRule.highLevelCondition))
                                {
                                    subPuRuleStatus.TryAdd(puTableAttribute.subPuRuleId, false);
                                    continue;
                                }
                            }
                            if(subpuRule.matchingConditions != null && !puRule.ExecuteConditions(auditRowObject, auditLogRecordType, subpuRule.matchingConditions))
                            {
                                subPuRuleStatus.TryAdd(puTableAttribute.subPuRuleId, false);
                                continue;
                            }
                        }
                        subPuRuleStatus.TryAdd(puTableAttribute.subPuRuleId, true);
                    }
                }

                // The sub-rule check above runs before this null check, so a sub-rule's status can
                // be recorded even for a column that the table type lacks.
                if(puTableTypePropertyInfo == null)
                {
                    Log.PuruleError($"ConfigERROR - PuRuleTableName {puRuleTableName} PuRuleId:{puRule.id} not created with this attributeName:{attribute.attributeName}"); 
                    continue;
                }
                else if(PuRuleTableCreator.PURULE_COMMON_ATTRIBUTES.Equals(puTableAttribute.mappedSourceDataModelIdentifier, StringComparison.OrdinalIgnoreCase))
                {
                    if(PuRuleTableCreator.UNITS_COLUMN_NAME.Equals(puTableAttribute.sourceAttributeName,StringComparison.Ordinal))
                    {
                        puTableTypePropertyInfo.SetValue(puTableRow,0);
                    }
                    else if(PuRuleTableCreator.NO_OF_UNITS_COLUMN_NAME.Equals(puTableAttribute.sourceAttributeName,StringComparison.Ordinal))
                    {
                        puTableTypePropertyInfo.SetValue(puTableRow,0);
                    }

                    else if(PuRuleTableCreator.SCOPE_COMBINATIONS_COLUMN_NAME.Equals(puTableAttribute.sourceAttributeName, StringComparison.Ordinal) 
                        || (UniqueAggregation.UniqueAggregationPuRule.UA_SCOPE_KEY.Equals(puTableAttribute.sourceAttributeName,StringComparison.Ordinal) && puRuleDataRecordingType == PURecordingTypes.UniqueAggregation))
                    {
                        puTableTypePropertyInfo.SetValue(puTableRow,"");
                    }
                    else if(PuRuleTableCreator.COUNT_COLUMN_NAME.Equals(puTableAttribute.sourceAttributeName,StringComparison.Ordinal))
                    {
                        puTableTypePropertyInfo.SetValue(puTableRow, 1);
                    }
                    else if(PuRuleTableCreator.YES_OR_NO_COLUMN_NAME.Equals(puTableAttribute.sourceAttributeName,StringComparison.Ordinal))
                    {
                        puTableTypePropertyInfo.SetValue(puTableRow, true);
                    } else if(PuRuleTableCreator.DECOUNT_COLUMN_NAME.Equals(puTableAttribute.sourceAttributeName,StringComparison.Ordinal))
                    {
                        puTableTypePropertyInfo.SetValue(puTableRow, -1);
                    } 
                    else if(PuRuleTableCreator.UA_UNIT.Equals(puTableAttribute.sourceAttributeName, StringComparison.Ordinal))
                    {
                        // For UniqueAggregation the unit column is left at its type default.
                        // Otherwise the value is read from the audit type property with the same
                        // name, looked up case-sensitively.
                        if(puRuleDataRecordingType == PURecordingTypes.UniqueAggregation) continue;
                        var unitValue = auditLogRecordType.GetProperty(puTableAttribute.sourceAttributeName).GetValue(auditRowObject);
                        puTableTypePropertyInfo.SetValue(puTableRow, unitValue);
                    } else if(UniqueAggregation.UniqueAggregationPuRule.UA_SCOPE_KEY.Equals(puTableAttribute.sourceAttributeName,StringComparison.Ordinal))
                    {
                       var attrValue = RetrieveAttributeValue(puTableType, auditLogRecordType, auditRowObject, puTableAttribute, puTableTypePropertyInfo, splitValuesToRowsExist);
                        puTableTypePropertyInfo.SetValue(puTableRow, attrValue);
                    }
                    else if(PuRuleTableCreator.UNIQUE_ID.Equals(puTableAttribute.sourceAttributeName, StringComparison.Ordinal)) 
                        continue;
                    else
                    {
                        Log.PuruleError($"ConfigERROR - Unknown PuRuleCommonAttributes is included!"+ puTableAttribute.attributeName);
                    }
                }
                else 
                {
                    // Row identifier columns are skipped here; nothing in this method sets them.
                    if(PuRuleTableCreator.ROW_IDENTIFIERS_NAMES_LIST.Contains(puTableAttribute.sourceAttributeName))
                    {
                        continue;
                    }
                    else if(!puTableAttribute.defaultValue.IsNullOrEmpty())
                    {
                        object value = null;
                        try
                        {
                            // The literal "Empty" stands for an empty string, because an empty
                            // defaultValue would fail the check above and send the column to the
                            // source lookup instead.
                            if(puTableAttribute.defaultValue.ToString().Equals("Empty", StringComparison.Ordinal))
                            {
                                value = string.Empty;
                            }
                            else
                            {
                                // If the default cannot be converted to the column's type, for
                                // example "abc" for an int column, null is stored instead.
                                value = Convert.ChangeType(puTableAttribute.defaultValue, puTableTypePropertyInfo.PropertyType);
                            }
                        }
                        catch
                        {
                            value = null;
                        }
                        puTableTypePropertyInfo.SetValue(puTableRow, value);
                    }
                    else
                    {
                        var attrValue = RetrieveAttributeValue(puTableType, auditLogRecordType, auditRowObject, puTableAttribute, puTableTypePropertyInfo, splitValuesToRowsExist);
                        //Value Transfomer logic
                        if(!puTableAttribute.valueTransformer.IsNullOrEmpty() && !splitValuesToRowsExist)
                        {
                            attrValue = InvokeValueTransformer(attrValue, puTableRow, puTableAttribute, auditRowObject, puRule, auditLogRecordType);
                        }
                        puTableTypePropertyInfo.SetValue(puTableRow, attrValue);
                    }
                    
                }
            }
        }
        catch(Exception ex)
        {
            Log.PuruleError($"PuTableRow preparation failed for PuRule {puRule.id} . reason :{ex.ToString()}");
            Log.Exception(ex);
        }

        return puTableRow;
    }

    /// <summary>
    /// Reads one source attribute from the audit row and converts it to the column's property type.
    /// A missing source property yields the column type's default, or an empty string when that
    /// default is null. Any exception, such as a value that is not a Dictionary&lt;string,
    /// object&gt; while a sub-source attribute is set, is logged and yields an empty string.
    /// </summary>
    public static object RetrieveAttributeValue(Type puTableType,Type auditLogRecordType, object auditRowObject, PuRuleTableAttributes puRuleTableAttributes, PropertyInfo puTablePropertyInfo, bool splitValueToRows = false)
    {
        try{
            var auditTableProperties = PropertyDescriptorCollectionCache.Get(auditLogRecordType);

            PropertyDescriptor  auditLogTypePropertyInfo = auditTableProperties.Find(puRuleTableAttributes.sourceAttributeName, true);
            if(auditLogTypePropertyInfo == null)
            {
                // The missing-property error is not logged for partitionId or scope-combination
                // columns, nor when a transformer or row splitting is configured.
                if(!puRuleTableAttributes.attributeName.Equals("partitionId",StringComparison.OrdinalIgnoreCase) && !puRuleTableAttributes.attributeName.Equals(PuRuleTableCreator.SCOPE_COMBINATIONS_COLUMN_NAME,StringComparison.OrdinalIgnoreCase))
                   if(puRuleTableAttributes.valueTransformer.IsNullOrEmpty() && !splitValueToRows) Log.PuruleError($"ConfigERROR - Type received in PuRuleExecution {auditLogRecordType.Name} does not have attributeName:{puRuleTableAttributes.sourceAttributeName} and attributeName:{puRuleTableAttributes.attributeName}");
                var defaultValue = puTablePropertyInfo.PropertyType.GetDefaultValue();
                return defaultValue == null ? string.Empty : defaultValue;
            }
            object newValue = auditLogTypePropertyInfo.GetValue(auditRowObject);

            // With a sub-source attribute set, the source value must be a dictionary, and only the
            // entry with that key is used. If the key is absent, the whole dictionary stays as the
            // value.
            if(!puRuleTableAttributes.subSourceAttributeName.IsNullOrEmpty())
            {
                var newValueDictionary = (Dictionary<string,object>)newValue;
                if(newValueDictionary != null)
                    if(newValueDictionary.ContainsKey(puRuleTableAttributes.subSourceAttributeName)) 
                        newValue = newValueDictionary[puRuleTableAttributes.subSourceAttributeName];
            }      
            // The conversion runs inside JustTry, with the unconverted value passed as the second
            // argument.
            newValue = Zalmevan.Common.Utils.ExceptionUtil.JustTry<object>(() => {
               object _newValue = null;
                if(auditLogTypePropertyInfo.PropertyType.IsGuidOrNullableGuid())
                {
                    // A null Guid source becomes Guid.Empty for a Guid column; otherwise the value
                    // is parsed from its string form.
                    if(puTablePropertyInfo.PropertyType == typeof(Guid)) _newValue = newValue == null ? Guid.Empty : new Guid(newValue.ToString());
                    else _newValue = newValue;
                }
                else if(puTablePropertyInfo.PropertyType == typeof(string))
                {
                    // Generic collections, such as a List<string>, are stored as JSON text in
                    // string columns. Other values use ToString, and null becomes an empty string.
                    if(newValue is System.Collections.IEnumerable && newValue.GetType().IsGenericType)
                    {
                        _newValue = newValue.ToJsonString();
                    }
                    else
                    {
                        _newValue = newValue == null ? string.Empty : newValue.ToString();
                    }
                }
                else 
                {
                    var conversionType = puTablePropertyInfo.PropertyType;
                    if(conversionType == typeof(Guid))
                    {
                        _newValue = Guid.Parse(newValue.ToString());
                    }
                    else if(newValue != null && conversionType != null && !newValue.Equals(string.Empty))
                    _newValue = Convert.ChangeType(newValue, conversionType);
                }
                return _newValue; }, newValue);

                if(newValue == null)
                {
                    // This default comes from the source property's type, not from the column's
                    // type.
                    if(auditLogTypePropertyInfo.PropertyType == typeof(Guid)) newValue = Guid.Empty;
                    else newValue = auditLogTypePropertyInfo.PropertyType.GetDefaultValue();
                }
                else if(puRuleTableAttributes.aggregation == AggregationOperation.UniqueDayWise && puTablePropertyInfo.PropertyType == typeof(DateTime))
                {
                    System.DateTime temp = (System.DateTime)newValue;
                    newValue = temp.Date;
                }
                return newValue;
        }
        catch(Exception ex)
        {
            Log.PuruleError($"attributeValue prepartion failed for puRuleAttribute {puRuleTableAttributes.attributeId}:{puRuleTableAttributes.attributeName} {ex.ToJsonString()}"); 
            Log.Exception(ex);
        }
        return string.Empty;
    }
    /// <summary>
    /// Returns the rules whose conditions all hold for the audit record, or null when none match.
    /// Each classified candidate must pass the high-level, internal, external and complex filters
    /// in that order, and evaluation stops at the first filter that fails.
    /// </summary>
    public static HashSet<PuRule> CanExecute(PuRuleTriggerParams Params) 
    {
        HashSet<PuRule> puRules = HighLevelFilter(Params);
        HashSet<PuRule> matchingPuRules = new HashSet<PuRule>();

        if(puRules != null)
        {
            foreach(var puRule in puRules)
            {
                if (puRule.BasicConditionFilter(puRule.highLevelConditionKey, puRule.highLevelConditionValue,  Params.AuditRowObject, Params.AuditLogRecordType, puRule.highLevelCondition) 
                    && puRule.InternalConditionFilter(Params.AuditRowObject, Params.AuditLogRecordType)
                    && puRule.ExternalConditionFilter(Params.AuditRowObject, Params.AuditLogRecordType)
                    && puRule.ComplexConditionFilter(puRule, Params.AuditRowObject, Params.AuditLogRecordType))
                    {
                        matchingPuRules.Add(puRule);
                    }
            }
        }

        return matchingPuRules.Count > 0 ? matchingPuRules : null;
    }

    /// <summary>
    /// Returns null, never an empty set, when the classified lookup finds no rules.
    /// </summary>
    public static HashSet<PuRule> HighLevelFilter(PuRuleTriggerParams Params)
    {
        HashSet<PuRule> classifiedPuRules = PuRulesCache.GetPuRuleFromClassified(Params);
        if (classifiedPuRules != null && classifiedPuRules.Count > 0)
        {
            return classifiedPuRules;
        }
        return null;
    }

    /// <summary>
    /// Counts processed rows per recording type in the cache. ChangeTrack and History share one
    /// counter, and the identifier counter moves only when newIdentifier is true. Any other
    /// recording type is not counted.
    /// </summary>
    public static void IncrementProcessedRowCount(PURecordingTypes puRecordingTypes, bool newIdentifier = false) {
        if(PURecordingTypes.Trend == puRecordingTypes)
        {
            PuRulesCache.trendRowCount ++;
        } else if(PURecordingTypes.ChangeTrack == puRecordingTypes || PURecordingTypes.History == puRecordingTypes) {
            PuRulesCache.changeTrackRowCount ++;
            if(newIdentifier) PuRulesCache.changeTrackIdentifierCount ++;
        } else if(puRecordingTypes == PURecordingTypes.Aggregation) {
            PuRulesCache.aggregationRowCount ++;
        } else if(PURecordingTypes.UniqueAggregation == puRecordingTypes)
            PuRulesCache.UARowCount++;
    }

    /// <summary>
    /// valueTransformer holds a type name and a method name separated by a comma, for example
    /// "SomeRepo,SomeMethod". The type is resolved through ReportConfigCache, a new instance is
    /// created for each call, and the public method is invoked with the value, the row, the rule,
    /// the audit row and its type, in that order. If any step fails, the error is logged and the
    /// input value is returned unchanged.
    /// </summary>
    public static object InvokeValueTransformer(object newValue, object puTableRow, PuRuleTableAttributes puRuleTableAttributes, object auditRowObject, PuRule puRule, Type auditLogRecordType)
    {
        try
        {
            List<string> valueTransformerAttributes = puRuleTableAttributes.valueTransformer.Split(',').ToList();

            Type valueTransformerRepoType = ReportConfigCache.GetPersistentModelType(valueTransformerAttributes[0], true);

            object valueTransformerRepo = Activator.CreateInstance(valueTransformerRepoType);

            MethodInfo methodInfo = valueTransformerRepoType.GetMethod(valueTransformerAttributes[1]);

            newValue = methodInfo.Invoke(valueTransformerRepo,  new Object[] { newValue, puTableRow, puRule,  auditRowObject, auditLogRecordType });
            return newValue;
        }
        catch(Exception ex)
        {
            Log.PuruleError($"valueTransformer for {puRuleTableAttributes} method invoke failed {ex.ToJsonString()}");
        }
        return newValue;
    }

    /// <summary>
    /// Finds the attribute on the audit type with a case-sensitive match, unlike the other lookups
    /// in this class, and reads its value from the audit row. It then hands the value to the
    /// overload that takes it as an argument. Returns null without preparing a row when the
    /// attribute does not exist.
    /// </summary>
    public static object PreparePuTableRowForChangeTrack(Type puTableType, Type auditLogRecordType, object auditRowObject, PuRule puRule, PURecordingTypes puRuleDataRecordingType, Dictionary<string, object> identifiersValueDict, string attributeName, Type objectType)
    {  
        var auditTableProperties = PropertyDescriptorCollectionCache.Get(auditLogRecordType);
        PropertyDescriptor  auditLogTypePropertyInfo = auditTableProperties.Find(attributeName, false);
        
        if(auditLogTypePropertyInfo == null)
        {
            Log.PuruleError($"Persistent {auditLogRecordType.Name} is not contains the attribute : {attributeName} ******* Important need to fix this");
            return null;
        }
        object value = auditLogTypePropertyInfo.GetValue(auditRowObject);

        return PreparePuTableRowForChangeTrack(puTableType, auditLogRecordType, auditRowObject, puRule, puRuleDataRecordingType, identifiersValueDict, attributeName, value, objectType);
    }
}
