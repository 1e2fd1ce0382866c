/*
 * Turns saved report filter rules into NHibernate criteria for a persistent model.
 * SetCustomFilterCriteria is the main path. For each ReportRule it resolves the attribute by id or
 * property name, finds the matching property and converts the string value to that property's
 * type. It then adds a restriction to the caller's junction, and finally passes any QueryRule to
 * QueryGenerator against the same junction. UpdateCriteria wraps that call for an ICriteria, and
 * GetMatchingFilterForType keeps only the rules a type can satisfy. GetRestriction builds a
 * standalone AND of rules and can be reached by a runtime Type through GetRestrictionForType.
 * Rules are changed in place, because resolved ids and masked values are written back onto them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.QueryBuilder;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using NHibernate.Criterion;

using NHibernate;
using BitArrayCustomUserType = Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;


namespace Zalmevan.ProductCore.Essentials.Reporting.Filter
{
    /// <summary>
    /// Every member is static, and the only state kept between calls is the cached
    /// GetRestrictionMethodInfo.
    /// </summary>
    public class CustomFilterHelper
    {
        /// <summary>
        /// This method will set the criteria based on the where conditions
        /// </summary>
        /// <param name="customFilters"></param>
        public static void SetCustomFilterCriteria(List<ReportRule> customFilters, PropertyDescriptorCollection propsOfclassType, Junction conjunctCriteria, Type type = null, QueryRule queryRule = null, bool throwException = true)
        {
            // The method returns at once only when both inputs are null; an empty list with no
            // query rule also adds nothing. propsOfclassType must hold at least one descriptor,
            // because its first entry supplies the model type.
            if(customFilters == null && queryRule == null) return;
            /* Check whether the given filter is equal to the list of properties,
            * and set the properties type for given listed filter.
            */
            if(customFilters != null)
            {
                // Each rule runs in its own try block, so with throwException false a failing rule
                // is logged and the loop moves on to the next rule.
                foreach(ReportRule filterRule_ in customFilters)
                {
                    try
                    {
                        // A rule that names its property but has id 0 gets its attribute id looked
                        // up under the model type and written back onto the rule object.
                        if(filterRule_.id==0 && !filterRule_.propertyName.IsNullOrEmpty())
                        {
                            Type type_ = propsOfclassType[0].ComponentType;
                            filterRule_.id = AttributesCache.GetAttributeInfoByName(type_.FullName, filterRule_.propertyName).attributeId;
                        }
                        if(!filterRule_.valueMask.IsNullOrEmpty())
                        {
                            // The mask is applied with the user taken from the current delegation
                            // context. This runs before value is copied out below, so any change
                            // it makes to the rule is the value that gets filtered on.
                            filterRule_.UpdateValueByMask(DelegationContext.GetCurrentContext().GetImpersonatedOrLoggedInProductUser(), null);
                        }
                        // type is a parameter, so once it is defaulted here it stays set for the
                        // later rules and for the QueryRule call at the end.
                        if(type==null)
                        {
                            type = propsOfclassType[0].ComponentType;
                        }
                        int id = filterRule_.id;
                        var comparison = (ComparisonOperator)filterRule_.condition;
                        string value = filterRule_.value;
                        string valuePropertyName = filterRule_.valuePropertyName;
                        // The column name comes from attribute metadata, not from the rule. A
                        // missing or deprecated attribute raises an error, which the catch below
                        // logs and, by default, rethrows.
                        var attribute = AttributesCache.GetAttributeInfo(type?.FullName, id);
                        if(attribute == null)
                        {
                            throw new Exception($"Unable to retrieve attributeId {id} in persistentmodel {type?.FullName}");
                        }
                        string columnName = attribute.attributeName;
                        if(attribute.isDeprecated == true) throw new Exception("Deprecated attribute involved in filters");

                        // The attribute name must also be a property of the described class; if it
                        // is not, the else branch at the end throws.
                        var prop = propsOfclassType[columnName];
                        if(prop != null)
                        {
                            // Nullable<T> is unwrapped so that, for example, a DateTime? property
                            // lands in the DateTime branch. The bool? branch below tests the raw
                            // property type instead, so a plain bool property falls through to the
                            // generic conversion.
                            Type propertyType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                            AbstractCriterion restriction = null;
                            // The null and emptiness operators take no typed value, so they are
                            // tested first and take precedence over every type-specific branch.
                            if(comparison == ComparisonOperator.IsEmpty || comparison == ComparisonOperator.IsNotEmpty || comparison == ComparisonOperator.IsNull || comparison == ComparisonOperator.IsNotNull || comparison == ComparisonOperator.IsNullOrEmpty || comparison == ComparisonOperator.IsNotNullOrEmpty)
                            {
                                //So adding value to all json_array field for the operator IsEmpty/IsNotEmpty to get the expected result
                                if(attribute.jsonStoredType == JsonStoredType.ListOfString)
                                {
                                    // For attributes stored as a JSON list of strings, IsEmpty and
                                    // IsNotEmpty become their array forms, while the null-based
                                    // operators are passed on unchanged.
                                    if(comparison == ComparisonOperator.IsEmpty) comparison = ComparisonOperator.IsEmptyArray;
                                    else if(comparison == ComparisonOperator.IsNotEmpty) comparison = ComparisonOperator.IsNotEmptyArray;
                                }
                                restriction = ReportHelper.GetRestriction(columnName, comparison, value, valuePropertyName);
                                conjunctCriteria.Add(restriction);
                            }
                            else if(propertyType == typeof(DateTime))
                            {
                                // Is and IsAfter expect a single timestamp. RoundtripKind keeps a
                                // trailing Z or offset in the parsed Kind instead of assuming
                                // local time, and a value that does not parse throws.
                                if(filterRule_.condition == (int)ComparisonOperator.Is || filterRule_.condition == (int)ComparisonOperator.IsAfter)
                                {
                                    DateTime dt = DateTime.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind);
                                    restriction = ReportHelper.GetRestriction(columnName, comparison, dt, valuePropertyName);
                                    conjunctCriteria.Add(restriction);
                                }
                                else if(filterRule_.condition == (int)ComparisonOperator.BETWEEN)
                                {
                                    // BETWEEN accepts three value shapes, tried in this order: a
                                    // defined DatePeriod number, a "code:count" DynamicNValue
                                    // pair, or a "start,end" pair of timestamps.
                                    if(Int32.TryParse(value, out int datePeroid) && Enum.IsDefined(typeof(DatePeriod), datePeroid))
                                    {
                                        // DatePeriod.All adds no restriction, which leaves the
                                        // column unbounded.
                                        if(datePeroid != (int)DatePeriod.All)
                                        {
                                            DateRangeUtil dateUtil = null;

                                            DateTime startDate = new DateTime();
                                            DateTime endDate = new DateTime();
                                            // Both branches compute the same preset range.
                                            // datetime-local attributes use the bounds as
                                            // computed, while other date attributes have them
                                            // shifted from local time to UTC.
                                            if("datetime-local".Equals(attribute.dataType, StringComparison.OrdinalIgnoreCase))
                                            {
                                                dateUtil = DateRangeUtil.Compute(new DateTime(), new DateTime(), true);
                                                startDate = dateUtil.duration[(DatePeriod)datePeroid][0];
                                                endDate = dateUtil.duration[(DatePeriod)datePeroid][1];
                                            }
                                            else
                                            {
                                                dateUtil = DateRangeUtil.Compute(new DateTime(), new DateTime(), true);
                                                startDate = dateUtil.duration[(DatePeriod)datePeroid][0];
                                                // A bound left at default(DateTime) is not shifted,
                                                // because subtracting a positive offset from
                                                // DateTime.MinValue would throw. Example: with a
                                                // local offset of +02:00, a bound of 00:00 becomes
                                                // 22:00 on the previous day.
                                                if(startDate != new DateTime()) startDate = startDate.Subtract(TimeZoneInfo.Local.GetUtcOffset(startDate));
                                                endDate = dateUtil.duration[(DatePeriod)datePeroid][1];
                                                if(endDate != new DateTime()) endDate = endDate.Subtract(TimeZoneInfo.Local.GetUtcOffset(endDate));
                                            }

                                            Log.Enabled("StartDate " + startDate.ToJsonString() + " endDate " + endDate.ToJsonString());

                                            // The property projection is cast to NHibernate's
                                            // DateTime type so the database compares it as a
                                            // timestamp, and Ge and Le make both ends of the range
                                            // inclusive.
                                            restriction = Restrictions.Ge(Projections.Cast(NHibernateUtil.DateTime, Projections.Property(columnName)), startDate);

                                            conjunctCriteria.Add(restriction);

                                            restriction = Restrictions.Le(Projections.Cast(NHibernateUtil.DateTime, Projections.Property(columnName)), endDate);

                                            conjunctCriteria.Add(restriction);
                                        }

                                    }
                                    else if(Int32.TryParse(value?.Split(":")[0], out datePeroid) && Enum.IsDefined(typeof(DynamicNValue), datePeroid))
                                    {
                                        // The value has the form code:count; for "2:7", with 2 a
                                        // defined DynamicNValue, the count is 7, and a count that
                                        // does not parse falls back to 1. values[0] is the start
                                        // and values[1] the end.
                                        var values = DateRangeUtil.GetDynamicNValues(datePeroid, Int32.TryParse(value?.Split(":")[1], out int value_) ? value_ : 1);
                                        var startDate = values[0];
                                        var endDate = values[1];

                                        // This applies the same UTC shift as the preset branch,
                                        // skipped for datetime-local attributes and for default
                                        // bounds.
                                        if(!"datetime-local".Equals(attribute.dataType, StringComparison.OrdinalIgnoreCase))
                                        {
                                            if(startDate != new DateTime()) startDate = startDate.Subtract(TimeZoneInfo.Local.GetUtcOffset(startDate));
                                            if(endDate != new DateTime()) endDate = endDate.Subtract(TimeZoneInfo.Local.GetUtcOffset(endDate));
                                        }

                                        restriction = Restrictions.Ge(Projections.Cast(NHibernateUtil.DateTime, Projections.Property(columnName)), startDate);

                                        conjunctCriteria.Add(restriction);

                                        restriction = Restrictions.Le(Projections.Cast(NHibernateUtil.DateTime, Projections.Property(columnName)), endDate);

                                        conjunctCriteria.Add(restriction);
                                    }
                                    else
                                    {
                                        // In the "start,end" form each half is parsed on its own,
                                        // and a half that fails to parse becomes
                                        // default(DateTime).
                                        string dateString = value.Split(',')[0];
                                        if(!DateTime.TryParse(dateString, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime startDate))
                                        {
                                            startDate = default(DateTime);
                                        }

                                        restriction = Restrictions.Ge(Projections.Cast(NHibernateUtil.DateTime, Projections.Property(columnName)), startDate);

                                        conjunctCriteria.Add(restriction);

                                        // The startDate variable is reused here to hold the upper
                                        // bound.
                                        dateString = value.Split(',')[1];
                                        if(!DateTime.TryParse(dateString, null, System.Globalization.DateTimeStyles.RoundtripKind, out startDate))
                                        {
                                            startDate = default(DateTime);
                                        }

                                        restriction = Restrictions.Le(Projections.Cast(NHibernateUtil.DateTime, Projections.Property(columnName)), startDate);

                                        conjunctCriteria.Add(restriction);
                                    }
                                }
                                else
                                {
                                    // Other date operators take a single timestamp; an empty or
                                    // null value is passed through unparsed instead of being sent
                                    // to DateTime.Parse.
                                    object val = null;
                                    if(!value.IsNullOrEmpty()) val = DateTime.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind);
                                    else val = value;
                                    restriction = ReportHelper.GetRestriction(columnName, comparison, val, valuePropertyName);
                                    conjunctCriteria.Add(restriction);
                                }
                            }
                            else if(prop.PropertyType == typeof(bool?))
                            {
                                // For bool? columns, IsExist and IsNotExist take a JSON array of
                                // ints. -1 stands for null, and any other number converts to a
                                // bool (0 false, nonzero true). Example: "[1,-1]" gives the set
                                // {true}, ORed with an IsNull check on the column.
                                if(comparison == ComparisonOperator.IsExist || comparison == ComparisonOperator.IsNotExist)
                                {
                                    var boolVals = new List<object>();
                                    bool isNullRequired = false;
                                    List<int> intBools = value.DeserializeFromJson<List<int>>(true);
                                    foreach(int intVal in intBools)
                                    {
                                        if(intVal == -1) isNullRequired = true;
                                        else boolVals.Add((bool)Convert.ChangeType(intVal, typeof(bool)));
                                    }
                                    restriction = ReportHelper.GetRestriction(columnName, comparison, boolVals.ToArray(), null);
                                    if(isNullRequired)
                                        restriction = Restrictions.Or(restriction, ReportHelper.GetRestriction(columnName, ComparisonOperator.IsNull, null, valuePropertyName));
                                }
                                else
                                {
                                    // In the single-value form the string is converted to an int,
                                    // with -1 mapping to null, 0 to false and any other number to
                                    // true, so "2" filters for true.
                                    int boolVal = (int)Convert.ChangeType(value, typeof(int));
                                    bool? boolData = true;
                                    if(boolVal == -1) boolData = null;
                                    if(boolVal == 0) boolData = false;
                                    restriction = ReportHelper.GetRestriction(columnName, comparison, boolData, valuePropertyName);
                                }
                                conjunctCriteria.Add(restriction);
                            }
                            else if(comparison == ComparisonOperator.IsExist || comparison == ComparisonOperator.IsNotExist || comparison == ComparisonOperator.In || comparison == ComparisonOperator.NotIn || comparison == ComparisonOperator.IsAnyOf || comparison == ComparisonOperator.IsNoneOf || comparison == ComparisonOperator.ContainsAny || comparison == ComparisonOperator.NotContainsAny)
                            {
                                // Set operators take a JSON array. An empty or null value is only
                                // logged, so the rule adds nothing to the junction.
                                if(!value.IsNullOrEmpty())
                                {
                                    object[] values;
                                    // Guid elements go through the Guid type converter and JSON
                                    // nulls are kept as null; other element types are converted by
                                    // ObjectUtil.ConvertToType to the unwrapped property type.
                                    if(propertyType == typeof(Guid))
                                    {
                                        values = value.DeserializeFromJson<List<object>>(true).Select(x => x == null ? null : TypeDescriptor.GetConverter(typeof(Guid)).ConvertFromString(x.ToString())).ToArray();
                                    }
                                    else
                                    {
                                        values = value.DeserializeFromJson<List<object>>(true).Select(x => ObjectUtil.ConvertToType(x, propertyType)).ToArray();
                                    }
                                    // A null anywhere in an IsExist list switches the whole rule
                                    // to IsEmptyOrExist, and the null stays in the array passed
                                    // on, e.g. [5, null].
                                    if(comparison == ComparisonOperator.IsExist)
                                    {
                                        foreach(var id_ in values)
                                        {
                                            if(id_ == null)
                                            {
                                                comparison = ComparisonOperator.IsEmptyOrExist;
                                                break;
                                            }
                                        }
                                    }
                                    restriction = ReportHelper.GetRestriction(columnName, comparison, values, valuePropertyName);
                                    conjunctCriteria.Add(restriction);
                                }
                                else
                                {
                                    Log.Enabled("In and IsNot condition will accept only array, now it received empty/null value so it will not apply to criteria.");
                                }
                            }
                            else
                            {
                                if(propertyType == typeof(Guid))
                                {
                                    // new Guid throws on a malformed or null string, and the catch
                                    // below logs the error.
                                    var _val = new Guid(value);
                                    restriction = ReportHelper.GetRestriction(columnName, comparison, _val, null);
                                    conjunctCriteria.Add(restriction);
                                }
                                else if(propertyType == typeof(BitArray) || propertyType == typeof(BitArray128) || propertyType == typeof(BitArray256) || propertyType == typeof(BitArray512))
                                {
                                    // The bit length comes from the fixed-size wrapper's Length
                                    // or, for a plain BitArray, from the length registered for
                                    // this column name. The value is an Int64 number string,
                                    // expanded to a bit string of that length before it becomes a
                                    // bit array.
                                    int bitLength =  0;
                                    if(propertyType == typeof(BitArray128))
                                    {
                                        bitLength = BitArray128.Length;
                                    }
                                    else if(propertyType == typeof(BitArray256))
                                    {
                                        bitLength = BitArray256.Length;
                                    }
                                    else if(propertyType == typeof(BitArray512))
                                    {
                                        bitLength = BitArray512.Length;
                                    }
                                    else
                                    {
                                        bitLength = BitArrayCustomUserType.BitArrayLength.GetBitArrayLength(columnName);
                                    }
                                    var bitString = BitArrayUtil.Int64StringToBitString(value, bitLength);
                                    var bitArray = bitString.StrToBitArray();
                                    restriction = ReportHelper.GetRestriction(columnName, comparison, bitArray, null);
                                    conjunctCriteria.Add(restriction);
                                }
                                else if(propertyType.IsGenericType && (propertyType.GetGenericTypeDefinition() == typeof(BitArrayEnum<>) || propertyType.GetGenericTypeDefinition() == typeof(BitArrayDynamic<>)))
                                {
                                    // Invoke with a null target calls GetLength as a static
                                    // parameterless method on the closed generic type, and its
                                    // result sets the bit count for the conversion.
                                    int length = (int)propertyType.GetMethod("GetLength").Invoke(null, null);
                                    var bitString = BitArrayUtil.Int64StringToBitString(value, length);
                                    var bitArray = bitString.StrToBitArray();
                                    restriction = ReportHelper.GetRestriction(columnName, comparison, bitArray, null);
                                    conjunctCriteria.Add(restriction);
                                }
                                else
                                {
                                    // For any other scalar type, an empty value becomes null;
                                    // otherwise the string is converted to the unwrapped property
                                    // type.
                                    object _val = value.IsNullOrEmpty() ? null : ObjectUtil.ConvertToType(value, propertyType);
                                    restriction = ReportHelper.GetRestriction(columnName, comparison, _val, valuePropertyName);
                                    conjunctCriteria.Add(restriction);
                                }
                            }
                        }
                        else
                        {
                            // Unlike GetRestriction<T>, which skips rules whose property is
                            // missing, this path treats a missing property as an error.
                            Log.Enabled($"CustomFilter Error : property '{id}' not found in type");
                            throw new Exception("propertyName not available in type");
                        }
                    }
                    catch(Exception ex)
                    {
                        // The failing rule is logged as JSON. Rethrowing ends the whole call, so
                        // later rules and the QueryRule step do not run.
                        Log.Exception(ex, filterRule_.ToJsonString());
                        if(throwException) throw ex;
                    }
                }
            }

            if(queryRule != null)
            {
                // The query rule adds to the same junction the caller passed in. type is still
                // null here if no rule reached the default above.
                QueryGenerator.SetCustomFilterCriteria(propsOfclassType, conjunctCriteria, type, queryRule);
            }
        }

        /// <summary>
        /// Method for getting matching filters and entity type
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="customFilters"></param>
        /// <returns></returns>
        public static List<ReportRule> GetMatchingFilterForType<T>(List<ReportRule> customFilters)
        {
            List<ReportRule> matchingFilter = new List<ReportRule>();
            try
            {
                // A rule matches when the attribute name found for its id, with an empty-string
                // default, is a property of T.
                PropertyDescriptorCollection propsInType = TypeDescriptor.GetProperties(typeof(T));

                foreach(ReportRule filter in customFilters)
                {
                    string propertyName =  AttributesCache.GetAttributeseName(filter.id, "");
                    if(propsInType[propertyName] != null) matchingFilter.Add(filter);
                }
            }
            catch(Exception ex)
            {
                // On any error the rules matched so far are returned instead of an exception, so
                // the result can be a partial list.
                Log.Exception(ex, Log.GetParamInfo(customFilters.ToJsonString()));
            }

            return matchingFilter;
        }

        /// <summary>
        /// Prepared based query criteria which return the object for the query with values.
        /// </summary>
        /// <param name="criteria"></param>
        /// <param name="customFilters"></param>
        /// <param name="filterType"></param>
        /// <param name="queryRuleFilters"></param>
        /// <returns></returns>
        public static ICriteria UpdateCriteria(ICriteria criteria, List<ReportRule> customFilters, Type filterType, QueryRule queryRuleFilters = null)
        {
            // Errors are logged and rethrown, so the caller never gets the criteria back
            // without its filters.
            try
            {
                // A fresh Conjunction ANDs every generated restriction, and the whole group is
                // added to criteria as one criterion; the same criteria instance is returned.
                Conjunction conjunctCriteria = new Conjunction();
                // No type is passed, so attribute lookups use the component type of the first
                // property descriptor of filterType.
                SetCustomFilterCriteria(customFilters, TypeDescriptor.GetProperties(filterType), conjunctCriteria, queryRule: queryRuleFilters);
                criteria.Add(conjunctCriteria);
            }
            catch(Exception ex)
            {
                Log.Exception(ex, $"type:{filterType} filter:{customFilters}");
                throw;
            }

            return criteria;
        }

        /// <summary>
        /// The lookup runs once, when the class is first used. Lookup by name works because
        /// GetRestriction&lt;T&gt; is the only public static method of that name in this class.
        /// </summary>
        public static MethodInfo GetRestrictionMethodInfo = typeof(CustomFilterHelper).GetMethod("GetRestriction", BindingFlags.Public | BindingFlags.Static);
        public static ICriterion GetRestrictionForType(Type type, List<ReportRule> reportRules)
        {
            // This closes GetRestriction<T> over a Type known only at run time. Exceptions thrown
            // inside it arrive wrapped in TargetInvocationException, as with any reflected Invoke.
            MethodInfo methodInfo = GetRestrictionMethodInfo.MakeGenericMethod(type);
            object[] parametersArray = new object[] { reportRules };
            return (ICriterion)methodInfo.Invoke(null, parametersArray);
        }

        /// <summary>
        /// ANDs all rules that map to a property of T into one criterion. Returns null when no rule
        /// applies; errors are logged and rethrown, so no criterion missing a rule is returned.
        /// </summary>
        public static ICriterion GetRestriction<T>(List<ReportRule> reportRules)
        {
            if(reportRules == null) return null;
            AbstractCriterion abstractCriteria = null;
            try
            {
                foreach(ReportRule filterRule_ in reportRules)
                {
                    // Uses the same id-from-name resolution as SetCustomFilterCriteria, but
                    // against T instead of a descriptor's component type.
                    if(filterRule_.id==0 && !filterRule_.propertyName.IsNullOrEmpty()) filterRule_.id = AttributesCache.GetAttributeInfoByName(typeof(T).FullName, filterRule_.propertyName).attributeId;
                    string columnName = AttributesCache.GetAttributeInfo<T>(filterRule_.id).attributeName;
                    // A rule whose column has no property on T is skipped without an error.
                    var prop = PropertyDescriptorCollectionCache.Get(typeof(T))[columnName];
                    if(prop != null)
                    {
                        Type propertyType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                        var comparison = (ComparisonOperator)filterRule_.condition;
                        object value = filterRule_.value;
                        // Operators in NonValueOperators keep the raw string. Other values are
                        // converted with the property type's converter in the invariant culture,
                        // and IsExist converts each element of a JSON array. Example: for an int
                        // property, "[3,4]" under IsExist becomes object[] {3, 4}.
                        if(!ReportHelper.NonValueOperators.Contains(comparison))
                        {
                            value = comparison == ComparisonOperator.IsExist ? value.ToString().DeserializeFromJson<List<object>>(true).Cast<object>().Select(x => TypeDescriptor.GetConverter(propertyType).ConvertFromInvariantString(x.ToString())).ToArray() : TypeDescriptor.GetConverter(propertyType).ConvertFromInvariantString(value.ToString());
                        }
                        // Rules are chained left to right, so three rules give And(And(r1, r2),
                        // r3).
                        if(abstractCriteria != null) abstractCriteria = Restrictions.And(abstractCriteria, ReportHelper.GetRestriction(columnName, comparison, value, filterRule_.valuePropertyName));
                        else abstractCriteria = ReportHelper.GetRestriction(columnName, comparison, value, filterRule_.valuePropertyName);
                    }
                }
            }
            catch(Exception ex)
            {
                Log.Exception(ex, reportRules.ToJsonString() ?? "");
                throw;
            }

            return abstractCriteria;
        }
    }
}
