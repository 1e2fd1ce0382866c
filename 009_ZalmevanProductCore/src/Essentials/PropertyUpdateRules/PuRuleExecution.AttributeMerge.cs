/*
 * Merges a newly arrived row into an existing row, held in memory or loaded from a table, one
 * attribute at a time. Each attribute's aggregation operation decides how the two values combine:
 * add, keep the larger or smaller, replace on change, copy, fill once, OR flags, or set a yes/no
 * flag. The attribute list comes from one of several PuRulesCache dictionaries, chosen by
 * recording type, by the existing row's type name and by the table config flags. The existing row
 * is changed in place through property descriptors cached for its type, and those same descriptors
 * read the new row. The caller gets back whether anything changed, plus the yes/no columns that
 * were newly set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using System.ComponentModel;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    public partial class PuRuleExecution
    {
        public static Tuple<bool, List<string>> CompareAndModify(object memoryOrTableExistingRow, object newRow, PuRule puRuleForNewRow, PURecordingTypes puRecordingTypes, bool tableResultComparision)
        {
            // This lookup sits outside the try block, so any exception it raises reaches the
            // caller instead of being logged.
            PuRuleTableConfig puRuleTableConfig = PuRulesCache.puRuleTableConfigs[puRuleForNewRow.puRuleTableName];
            bool columnExpand = puRuleTableConfig.columnExpand;


            // This flag is set by every branch that writes a value except the Same branch, so a
            // plain copy alone never reports a change.
            bool changeIdentified = false;
            // Only the unique-aggregation yes/no branch adds to this list; every other path
            // returns it empty.
            List<string> yesOrNoObjectsToColumnName = new List<string>();

            try
            {
                // Change tracking skips merging entirely and leaves both rows untouched.
                if (puRecordingTypes == PURecordingTypes.ChangeTrack)
                {
                    return new Tuple<bool, List<string>>(false, yesOrNoObjectsToColumnName);
                }

                // The descriptors come from the existing row's type but are also used to read
                // newRow; a property newRow lacks only yields null, because every read is wrapped
                // in ExceptionUtil.Try.
                System.ComponentModel.PropertyDescriptorCollection propInfosEx = PropertyDescriptorCollectionCache.Get(memoryOrTableExistingRow.GetType());

                bool isUniqueAggregationThread = false;
                List<PuRuleTableAttributes> pURuleForAttributeEvaluating = null;

                // The unique-aggregation list applies only when the existing row's type full name
                // equals the configured details table name. Realtime rows of a type other than the
                // rule's table use that type's table attributes. Every other case uses the
                // attributes registered for the rule id.
                if (puRecordingTypes == PURecordingTypes.UniqueAggregation && memoryOrTableExistingRow.GetType().FullName.Equals(puRuleTableConfig.GetOtherSettings<string>("UniqueAggregationDetailsTableName")))
                {
                    pURuleForAttributeEvaluating = PuRulesCache.uniqueAggregationAttributesByPuRuleId[puRuleForNewRow.id].Values.ToList();
                    isUniqueAggregationThread = true;
                }
                else if (puRecordingTypes == PURecordingTypes.Realtime && !memoryOrTableExistingRow.GetType().FullName.Equals(puRuleForNewRow.puRuleTableName))
                {
                    pURuleForAttributeEvaluating = PuRulesCache.puRuleTableNameByRuleAttributes[memoryOrTableExistingRow.GetType().FullName].Values.ToList();
                }
                else
                {
                    pURuleForAttributeEvaluating = PuRulesCache.puRuleIdByRuleTableAttribute[puRuleForNewRow.id].Values.ToList();
                }
                // This overrides the choice above. Column expansion forces the table-wide list
                // even for a unique-aggregation row, though isUniqueAggregationThread then stays
                // true.
                if ((tableResultComparision && !isUniqueAggregationThread) || columnExpand)
                {
                    pURuleForAttributeEvaluating = PuRulesCache.puRuleTableNameByRuleAttributes[memoryOrTableExistingRow.GetType().FullName].Values.ToList();//in case of table result comparison or Column expansion , all attributes of PuRuleTableAttribute needs to be checked
                }

                foreach (PuRuleTableAttributes puRuleTableAttributes in pURuleForAttributeEvaluating)
                {
                    // Aggregations configured as depending on other attributes are not merged here
                    // and are skipped before any property lookup.
                    if (PuRuleTableCreator.AggregationOperationConfiguration.ContainsKey(puRuleTableAttributes.aggregation) && (bool)PuRuleTableCreator.AggregationOperationConfiguration[puRuleTableAttributes.aggregation]["DependsOnOthers"]) //Type-of-History Calculation depends on Other PuRule attribute like Count-of-History
                    {
                        continue;
                    }
                    System.ComponentModel.PropertyDescriptor existingCountPropertyInfo = propInfosEx.Find(puRuleTableAttributes.attributeName, true);


                    // A missing property is logged and skipped, so the remaining attributes are
                    // still merged.
                    if (existingCountPropertyInfo == null)
                    {
                        Common.Utils.Log.PuruleError($"Existing count property not found for attributeName:{puRuleTableAttributes.attributeName}");
                        continue;
                    }


                    if (puRuleTableAttributes.aggregation == AggregationOperation.Sum) //Count of History
                    {
                        // A value that cannot be read becomes null. With existing 5 and new 3 the
                        // property becomes 8; with existing null the new value is written as is,
                        // even if it is null.
                        object memoryOrTableExistingRowValue = ExceptionUtil.Try(() => existingCountPropertyInfo.GetValue(memoryOrTableExistingRow), null);
                        object newRowValue = ExceptionUtil.Try(() => existingCountPropertyInfo.GetValue(newRow), null);

                        if (memoryOrTableExistingRowValue != null)
                        {
                            if (newRowValue != null)
                            {
                                // The addition is resolved at runtime for the actual boxed types;
                                // an unsupported pair throws, and the outer catch then stops the
                                // loop.
                                newRowValue = (dynamic)newRowValue + (dynamic)memoryOrTableExistingRowValue;
                            }
                            else
                            {
                                newRowValue = memoryOrTableExistingRowValue;
                            }
                        }

                        // Sum always counts as a change, even when the added value is zero or
                        // null.
                        existingCountPropertyInfo.SetValue(memoryOrTableExistingRow, newRowValue);
                        changeIdentified = true;
                    }
                    else if (puRuleTableAttributes.aggregation == AggregationOperation.Max)
                    {
                        Type propertyType = existingCountPropertyInfo.PropertyType;
                        // Nullable<T> implements no interfaces, so DateTime? needs its own clause;
                        // other nullable types fail the test and their attributes are never merged
                        // here.
                        if ((typeof(IComparable).IsAssignableFrom(propertyType) &&
                                propertyType != typeof(string) &&
                                propertyType != typeof(char) &&
                                !propertyType.IsEnum) ||
                                propertyType == typeof(Nullable<DateTime>))
                        {
                            object oldValue = ExceptionUtil.Try(() => existingCountPropertyInfo.GetValue(memoryOrTableExistingRow), null);
                            object newValue = ExceptionUtil.Try(() => existingCountPropertyInfo.GetValue(newRow), null);
                            // For a value type this is its zero value, such as 0 or
                            // DateTime.MinValue; for DateTime? CreateInstance returns null.
                            object defaultValue = Activator.CreateInstance(propertyType);
                            // The first non-null value always wins over a null existing value.
                            if ((dynamic)oldValue == null && (dynamic)newValue != null)
                            {
                                existingCountPropertyInfo.SetValue(memoryOrTableExistingRow, newValue);
                                changeIdentified = true;

                                if (puRuleTableAttributes.aggregationChangeDrivenAttributes != null && puRuleTableAttributes.aggregationChangeDrivenAttributes.Count > 0)
                                {
                                    // Dependent attributes are handed to updateDependentAttributes
                                    // only after the extreme value has actually been replaced.
                                    updateDependentAttributes(memoryOrTableExistingRow, newRow, puRuleTableAttributes.aggregationChangeDrivenAttributes, propInfosEx, puRuleForNewRow);
                                }
                            }
                            else
                            {
                                // The default value counts as "unset". With old 10 and new 15 the
                                // result is 15. With old 0 and new -3 the result is -3, because 0
                                // is the default. A new 0 never replaces anything, and a null new
                                // value fails both comparisons, so the old value stays.
                                if (((dynamic)newValue > (dynamic)oldValue && (dynamic)newValue != (dynamic)defaultValue) || ((dynamic)oldValue == (dynamic)defaultValue && (dynamic)newValue != (dynamic)defaultValue))
                                {
                                    existingCountPropertyInfo.SetValue(memoryOrTableExistingRow, newValue);
                                    changeIdentified = true;
                                    if (puRuleTableAttributes.aggregationChangeDrivenAttributes != null && puRuleTableAttributes.aggregationChangeDrivenAttributes.Count > 0)
                                    {
                                        updateDependentAttributes(memoryOrTableExistingRow, newRow, puRuleTableAttributes.aggregationChangeDrivenAttributes, propInfosEx, puRuleForNewRow);
                                    }
                                }
                                else
                                {
                                    //No action needed
                                }
                            }
                        }
                    }
                    else if (puRuleTableAttributes.aggregation == AggregationOperation.Min)
                    {
                        Type propertyType = existingCountPropertyInfo.PropertyType;
                        // Same type filter as Max, but Guid is also excluded.
                        if ((typeof(IComparable).IsAssignableFrom(propertyType) &&
                                propertyType != typeof(string) &&
                                propertyType != typeof(char) &&
                                !propertyType.IsEnum &&
                                propertyType != typeof(Guid)) ||
                                propertyType == typeof(Nullable<DateTime>))
                        {
                            object oldValue = ExceptionUtil.Try(() => existingCountPropertyInfo.GetValue(memoryOrTableExistingRow), null);
                            object newValue = ExceptionUtil.Try(() => existingCountPropertyInfo.GetValue(newRow), null);
                            object defaultValue = Activator.CreateInstance(propertyType);
                            if ((dynamic)oldValue == null && (dynamic)newValue != null)
                            {
                                existingCountPropertyInfo.SetValue(memoryOrTableExistingRow, newValue);
                                changeIdentified = true;
                                if (puRuleTableAttributes.aggregationChangeDrivenAttributes != null && puRuleTableAttributes.aggregationChangeDrivenAttributes.Count > 0)
                                {
                                    updateDependentAttributes(memoryOrTableExistingRow, newRow, puRuleTableAttributes.aggregationChangeDrivenAttributes, propInfosEx, puRuleForNewRow);
                                }
                            }
                            else
                            {
                                // With old 7 and new 4 the result is 4. With old 0 and new 9 the
                                // result is 9, because 0 is treated as unset rather than as the
                                // minimum. A default new value never replaces an existing one.
                                if (((dynamic)newValue < (dynamic)oldValue && (dynamic)newValue != (dynamic)defaultValue) || ((dynamic)oldValue == (dynamic)defaultValue && (dynamic)newValue != (dynamic)defaultValue))
                                {
                                    existingCountPropertyInfo.SetValue(memoryOrTableExistingRow, newValue);
                                    changeIdentified = true;
                                    if (puRuleTableAttributes.aggregationChangeDrivenAttributes != null && puRuleTableAttributes.aggregationChangeDrivenAttributes.Count > 0)
                                    {
                                        updateDependentAttributes(memoryOrTableExistingRow, newRow, puRuleTableAttributes.aggregationChangeDrivenAttributes, propInfosEx, puRuleForNewRow);
                                    }
                                }
                                else
                                {
                                    //No action needed
                                }
                            }
                        }
                    }
                    else if (puRuleTableAttributes.aggregation == AggregationOperation.ValueChange) //Change of Value
                    {
                        // Both values are converted to the property type; a failed conversion
                        // yields null, which then counts as a missing value below.
                        object oldValue = ExceptionUtil.Try(() => Convert.ChangeType(existingCountPropertyInfo.GetValue(memoryOrTableExistingRow), existingCountPropertyInfo.PropertyType), null);
                        object newValue = ExceptionUtil.Try(() => Convert.ChangeType(existingCountPropertyInfo.GetValue(newRow), existingCountPropertyInfo.PropertyType), null);
                        object defaultValue = existingCountPropertyInfo.PropertyType.GetDefaultValue();
                        bool shouldModifyRow = false;
                        // A write happens when the values differ by Equals or exactly one is null.
                        // With old "A" and new "B", "B" is written; with old 3 and new null, null
                        // is written; two nulls change nothing.
                        if (newValue != null && oldValue != null)
                        {
                            if (!newValue.Equals(oldValue))
                                shouldModifyRow = true;
                        }
                        if (newValue != null && oldValue == null)
                        {
                            shouldModifyRow = true;
                        }
                        if (newValue == null && oldValue != null)
                        {
                            shouldModifyRow = true;
                        }
                        if (shouldModifyRow)
                        {
                            existingCountPropertyInfo.SetValue(memoryOrTableExistingRow, newValue);
                            changeIdentified = true;
                        }
                        else
                        {
                            //No action needed
                        }
                    }
                    else if (puRuleTableAttributes.aggregation == AggregationOperation.Same) //Type of History and Current value
                    {
                        object oldValue = ExceptionUtil.Try(() => existingCountPropertyInfo.GetValue(memoryOrTableExistingRow), null);
                        object newValue = ExceptionUtil.Try(() => existingCountPropertyInfo.GetValue(newRow), null);
                        // The new value overwrites the existing one unconditionally, null
                        // included.
                        existingCountPropertyInfo.SetValue(memoryOrTableExistingRow, newValue);
                    }
                    else if (isUniqueAggregationThread && puRuleTableAttributes.mappedSourceDataModelIdentifier.Equals(PuRuleTableCreator.PURULE_COMMON_ATTRIBUTES) && puRuleTableAttributes.sourceAttributeName.Equals(PuRuleTableCreator.YES_OR_NO_COLUMN_NAME))
                    {

                        // This branch is reached only when the aggregation matched none of the
                        // operations tested above. The new row's value is read but not used: an
                        // existing false, or an unreadable one, becomes true and the column name
                        // is reported. A column that is already true stays true without being
                        // reported again.
                        bool oldValue =  ExceptionUtil.Try(() => (bool)existingCountPropertyInfo.GetValue(memoryOrTableExistingRow), false);
                        bool newValue = ExceptionUtil.Try(() => (bool)existingCountPropertyInfo.GetValue(newRow), false);
                        if (!oldValue)
                        {
                            changeIdentified = true;
                            existingCountPropertyInfo.SetValue(memoryOrTableExistingRow, true);
                            yesOrNoObjectsToColumnName.Add(puRuleTableAttributes.attributeName);
                        }
                    }

                    else if (puRuleTableAttributes.aggregation == AggregationOperation.FirstValue) //Current value
                    {
                        object oldValue = ExceptionUtil.Try(() => existingCountPropertyInfo.GetValue(memoryOrTableExistingRow), null);
                        object newValue = ExceptionUtil.Try(() => existingCountPropertyInfo.GetValue(newRow), null);
                        // Reference types get a null default; value types get their zero value.
                        object defaultValue = existingCountPropertyInfo.PropertyType.IsValueType ? Activator.CreateInstance(existingCountPropertyInfo.PropertyType) : null;
                        // The existing value is filled only while it is null, the type's default
                        // or an empty string. With existing 0 and new 5 the result is 5; with
                        // existing 2 and new 5 it stays 2.
                        if ((oldValue == null || oldValue.Equals((dynamic)defaultValue) || oldValue.Equals(string.Empty)) && newValue != null)
                        {
                            changeIdentified = true;
                            existingCountPropertyInfo.SetValue(memoryOrTableExistingRow, newValue);
                        }
                    }
                    else if (puRuleTableAttributes.aggregation == AggregationOperation.BitwiseOR) //Type of History with flags
                    {
                        object oldValue = ExceptionUtil.Try(() => existingCountPropertyInfo.GetValue(memoryOrTableExistingRow), null);
                        object newValue = ExceptionUtil.Try(() => existingCountPropertyInfo.GetValue(newRow), null);
                        // Flags are combined only when both values are present; if either one is
                        // null the existing value is left as is.
                        if (oldValue != null)
                        {
                            if (newValue != null)
                            {
                                changeIdentified = true;

                                // For example, 0b0101 | 0b0011 gives 0b0111. A change is reported
                                // even when the OR equals the old value.
                                existingCountPropertyInfo.SetValue(memoryOrTableExistingRow, (dynamic)oldValue | (dynamic)newValue);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure stops the remaining attributes, but writes already made stay in place
                // and are reflected in the returned flag and list.
                Common.Utils.Log.PuruleError($"compareAndModify failed for puRule id {puRuleForNewRow.id}..{ex.StackTrace}");
                Common.Utils.Log.Exception(ex);
            }

            return new Tuple<bool, List<string>>(changeIdentified, yesOrNoObjectsToColumnName);
        }
    }
}
