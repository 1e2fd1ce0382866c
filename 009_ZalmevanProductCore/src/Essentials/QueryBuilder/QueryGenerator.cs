/*
 * Evaluates nested JSON query rules in two ways: in memory against live objects, yielding a
 * System.Linq.Expressions tree of bool constants, and as NHibernate ICriterion restrictions for
 * database queries. A rule is either a group (AND or OR, with an optional not flag and an array of
 * child rules) or a SIMPLE leaf holding a property, a condition and a value. The parsers recurse
 * through groups, hand each leaf to GetRestriction, and join the results with bind. CompileQuery
 * compiles and runs those small expressions to get plain bools. The remaining helpers build,
 * split, compare, prune and flatten QueryRule trees by reading or editing their JToken expressions
 * in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Newtonsoft.Json.Linq;
using NHibernate;
using NHibernate.Criterion;
using Expression = System.Linq.Expressions.Expression;
using BitArrayLength = Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType.BitArrayLength;

namespace Zalmevan.ProductCore.Essentials.QueryBuilder
{
    /**
     * QueryRule example
     * {
     * "type": 1,
     * "not": true,
     * "expression":
     *      [{               
     *      "type": 0,
     *      "expression": { "id": 778,"propertyName": "mailboxSettings.timezone","condition": 2,"value": "India Standard Time" }
     * },{
     *      "type": 0,
     *      "expression": { "id": 758,"propertyName": "createdDateTime","condition": 7,"value": "2019-09-11T06:28:03Z" }
     *}]
     *}
     */
    public class QueryGenerator
    {

        public static Expression ParseExpression(string querystr, Dictionary<string, object> objectValues, CriteriaType operation = CriteriaType.AND)
        {

            JObject jsonObj = JObject.Parse(querystr);
            // The cast through int maps the JSON number straight onto CriteriaType, so the numbers
            // in the JSON must match the enum's values; in the sample above the root group has
            // type 1 and each leaf has type 0.
            CriteriaType rootCriteriaGroupType = (CriteriaType)(int)jsonObj["type"];
            // A missing not key counts as false.
            bool rootCriteriaGroupNotType = jsonObj["not"] != null ? (bool)jsonObj["not"] : false;
            // Add "Not" condition only for group
            if (rootCriteriaGroupNotType)
            {
                // Negation wraps the combined child expression, so not on the root inverts the
                // group as a unit, as in NOT(a AND b), rather than negating each child.
                return Expression.Not(ParseExpressionForListQueryRule(jsonObj["expression"].ToJsonString(), objectValues, rootCriteriaGroupType));
            }
            else
                return ParseExpressionForListQueryRule(jsonObj["expression"].ToJsonString(), objectValues, rootCriteriaGroupType);
        }

        /// <summary>
        /// Evaluates one JSON array of rules against objectValues and joins the results with
        /// operation. Group entries recurse with their own type as the joining operator. SIMPLE
        /// entries are resolved to a bool through GetRestriction and wrapped as a constant. Any
        /// exception raised while walking this array is logged, and the method then returns null
        /// instead of a partial expression.
        /// </summary>
        public static Expression ParseExpressionForListQueryRule(string querystr, Dictionary<string, object> objectValues, CriteriaType operation = CriteriaType.AND)
        {
            // Stays null until the first term is bound, so an empty array returns null.
            Expression expression = null;
            try
            {
                // querystr must be a JSON array; any other JSON throws here and lands in the
                // catch.
                JArray jsonObj = JArray.Parse(querystr);

                foreach (var jsonQueryRule in jsonObj)
                {
                    // Each element is re-parsed from its text so that it can be read as a JObject.
                    var query = JObject.Parse(jsonQueryRule.ToString());
                    CriteriaType criteratype = (CriteriaType)(int)query["type"];
                    JToken querys = query["expression"];
                    bool negate = query["not"] != null ? (bool)query["not"] : false;

                    // Groups are handled first and skip the leaf logic through continue, so the
                    // early-exit check further down only ever sees leaf results.
                    if (criteratype != CriteriaType.SIMPLE)
                    {
                        if (negate)
                        {
                            // The child group's own type joins its members, while operation joins
                            // the group's result to this array's running expression.
                            expression = bind(expression, Expression.Not(ParseExpressionForListQueryRule(querys.ToString(), objectValues, criteratype)), operation);
                        }
                        else
                        {
                            expression = bind(expression, ParseExpressionForListQueryRule(querys.ToString(), objectValues, criteratype), operation);
                        }

                        continue;
                    }

                    Attributes attributeReal = null;
                    // When id is an integer, the attribute definition is fetched from
                    // AttributesCache. It supplies a fallback property name and, further down, the
                    // jsonStoredType used to remap null checks.
                    if (querys["id"].Type == JTokenType.Integer)
                    {
                        attributeReal = AttributesCache.GetAttributeObj((int)querys["id"]);
                    }
                    // A non-blank propertyName wins. Otherwise the attribute's attributeName is
                    // used, which needs the id lookup above to have found an attribute.
                    var propertyName = querys["propertyName"] != null && !string.IsNullOrWhiteSpace((querys["propertyName"]).ToString())
                       ? (string)querys["propertyName"]
                       : attributeReal.attributeName;

                    var condition = (int)querys["condition"];
                    var value = querys["value"];

                    // objectName selects where in objectValues the property is read from.
                    // SplittingObjectNameForConfig fills it in from dotted names such as
                    // mailboxSettings.timezone.
                    string objectName = (string)querys["objectName"];

                    var property = propertyName;
                    // GetValueforCustomMacro resolves the target object from objectName and
                    // objectValues, and every later lookup in this iteration is made on that
                    // object.
                    var objectValue = EmailTemplateHandler.GetValueforCustomMacro(objectName, objectValues);
                    bool? filterSimpleCondition = null;
                    // The property's declared type decides which branch below handles the value;
                    // null means the property has not been found yet.
                    Type generalPropertyType = objectValue.GetType().GetProperty(property)?.PropertyType;

                    // For a Dictionary<string, object> target, reflection on the dictionary type
                    // says nothing about a key, so the type is taken from the stored value at run
                    // time. A key holding null leaves the type null.
                    if (objectValue.GetType() == typeof(Dictionary<string, object>))
                    {
                        Dictionary<string, object> customAttributesDictionary = (Dictionary<string, object>)objectValue;
                        if (customAttributesDictionary.TryGetValue(property, out object customPropertyValue))
                        {
                            generalPropertyType = customPropertyValue?.GetType();
                        }
                    }
                    else
                    {
                        if (generalPropertyType == null)
                        {
                            // Retries with the first letter upper-cased so a camelCase rule name
                            // such as createdDateTime finds a PascalCase property CreatedDateTime.
                            // property keeps the new spelling, so GetRestriction reads the same
                            // property.
                            property = char.ToUpper(property[0]) + property.Substring(1);
                            generalPropertyType = objectValue.GetType().GetProperty(property)?.PropertyType;
                        }
                    }

                    // Last resort: use the attribute's managementAttributeName, trying it first as
                    // written and then with an upper-case first letter. property is changed only
                    // when one of those spellings finds a property.
                    if (generalPropertyType == null)
                    {
                        // try based on managementAttributeName
                        if (querys["id"] != null && int.TryParse(querys["id"]?.ToString(), out int requestId))
                        {
                            Attributes attribute = AttributesCache.GetAttributeObj(requestId);
                            if (attribute != null && attribute.managementAttributeName != null)
                            {
                                generalPropertyType = objectValue.GetType().GetProperty(attribute.managementAttributeName)?.PropertyType;
                                // Attempt 2 with upper case for first letter
                                if (generalPropertyType == null)
                                {
                                    var managementName = char.ToUpper(attribute.managementAttributeName[0]) + attribute.managementAttributeName.Substring(1);
                                    generalPropertyType = objectValue.GetType().GetProperty(managementName)?.PropertyType;
                                    if (generalPropertyType != null)
                                    {
                                        property = managementName;
                                    }
                                }
                                else
                                {
                                    property = attribute.managementAttributeName;
                                }
                            }
                        }
                    }

                    // Date-typed properties, nullable or not, get date parsing and period ranges
                    // before any comparison.
                    if (generalPropertyType == typeof(DateTime) || generalPropertyType == typeof(DateTimeOffset) || generalPropertyType == typeof(DateTimeOffset?) || generalPropertyType == typeof(DateTime?))
                    {
                        // BETWEEN accepts three value shapes, tried in this order: a DatePeriod
                        // number, a DynamicNValue pair written as n:m, and an explicit start,end
                        // pair of date strings.
                        if (condition == (int)ComparisonOperator.BETWEEN)
                        {
                            // Enum.IsDefined guards the cast, so a number outside DatePeriod falls
                            // through to the next shape.
                            if (int.TryParse(value.ToString(), out int datePeriod) && Enum.IsDefined(typeof(DatePeriod), datePeriod))
                            {
                                if (datePeriod != (int)DatePeriod.NONE)
                                {
                                    // DateRangeUtil.Compute yields a table of [start, end] pairs
                                    // keyed by DatePeriod; both DateTime arguments passed here are
                                    // default values.
                                    var dateRanges = DateRangeUtil.Compute(new DateTime(), new DateTime(), isUtc: true);
                                    var startDate = dateRanges.duration[(DatePeriod)datePeriod][0];
                                    var endDate = dateRanges.duration[(DatePeriod)datePeriod][1];

                                    // Each bound is shifted from local time to UTC by subtracting
                                    // the local offset. With an offset of +05:30, a start of
                                    // 2019-09-11 00:00 becomes 2019-09-10 18:30. A bound equal to
                                    // default(DateTime) is left as it is.
                                    if (startDate != default(DateTime))
                                    {
                                        startDate = startDate.Subtract(TimeZoneInfo.Local.GetUtcOffset(startDate));
                                    }

                                    if (endDate != default(DateTime))
                                    {
                                        endDate = endDate.Subtract(TimeZoneInfo.Local.GetUtcOffset(endDate));
                                    }


                                    // The range is two GetRestriction calls, at least start and at
                                    // most end, so both bounds are inclusive. Each result becomes
                                    // a constant, the two are ANDed, and CompileQuery evaluates
                                    // the pair at once. If either call returns null, building the
                                    // bool constant throws into the catch.
                                    var startDateExpression = Expression.Constant(GetRestriction(objectValue, property, ComparisonOperator.GREAT_THAN_EQUALS, startDate), typeof(bool));
                                    var endDateExpression = Expression.Constant(GetRestriction(objectValue, property, ComparisonOperator.LESS_THAN_EQUALS, endDate), typeof(bool));
                                    filterSimpleCondition = CompileQuery(bind(startDateExpression, endDateExpression, CriteriaType.AND));
                                }
                                else
                                {
                                    // DatePeriod.NONE means no date limit, so the leaf passes.
                                    filterSimpleCondition = true;
                                }
                            }

                            else if (int.TryParse((value.ToString()).Split(":")[0], out datePeriod) && Enum.IsDefined(typeof(DynamicNValue), datePeriod))
                            {
                                // value -->  "5:5"   (startDay:endDay)
                                int parsedVal;
                                // For a value such as "5:5", the first part picks the
                                // DynamicNValue kind and the second part is the count given to
                                // GetDynamicNValues, with 1 used when it is not an integer. The
                                // returned list holds the start at index 0 and the end at index 1.
                                List<DateTime> dynamicRange = DateRangeUtil.GetDynamicNValues(datePeriod, int.TryParse(value.ToString().Split(":")[1], out parsedVal) ? parsedVal : 1);
                                var startDate = dynamicRange[0];
                                var endDate = dynamicRange[1];

                                // Same local-to-UTC shift as for fixed periods, again skipping
                                // default bounds.
                                if (startDate != default(DateTime))
                                    startDate = startDate.Subtract(TimeZoneInfo.Local.GetUtcOffset(startDate));

                                if (endDate != default(DateTime))
                                    endDate = endDate.Subtract(TimeZoneInfo.Local.GetUtcOffset(endDate));

                                var startDateExpression = Expression.Constant(GetRestriction(objectValue, property, ComparisonOperator.GREAT_THAN_EQUALS, startDate), typeof(bool));
                                var endDateExpression = Expression.Constant(GetRestriction(objectValue, property, ComparisonOperator.LESS_THAN_EQUALS, endDate), typeof(bool));
                                filterSimpleCondition = CompileQuery(bind(startDateExpression, endDateExpression, CriteriaType.AND));
                            }
                            else
                            {
                                // An explicit range such as
                                // 2019-09-01T00:00:00Z,2019-09-30T23:59:59Z is split on the comma.
                                // RoundtripKind keeps the Z or offset, so the parsed DateTime's
                                // kind follows the text.
                                DateTime startDate = DateTime.Parse(value.ToString().Split(',')[0], null, System.Globalization.DateTimeStyles.RoundtripKind);
                                var startDateExpression = Expression.Constant(GetRestriction(objectValue, property, ComparisonOperator.GREAT_THAN_EQUALS, startDate), typeof(bool));

                                // The variable is reused for the end bound; the start comparison
                                // has already been evaluated into its constant.
                                startDate = DateTime.Parse(value.ToString().Split(',')[1], null, System.Globalization.DateTimeStyles.RoundtripKind);
                                var endDateExpression = Expression.Constant(GetRestriction(objectValue, property, ComparisonOperator.LESS_THAN_EQUALS, startDate), typeof(bool));

                                filterSimpleCondition = CompileQuery(bind(startDateExpression, endDateExpression, CriteriaType.AND));
                            }
                        }
                        else
                        {
                            // Non-BETWEEN date conditions compare against a single date. An empty
                            // value is passed through unparsed, so emptiness operators such as
                            // IS_EMPTY can run without a date.
                            object typedValue = value;

                            if (value != null && !value.ToString().IsNullOrEmpty())
                            {
                                typedValue = DateTime.Parse(value.ToString(), null, System.Globalization.DateTimeStyles.RoundtripKind);
                            }
                            filterSimpleCondition = GetRestriction(objectValue, property, (ComparisonOperator)condition, typedValue);
                        }

                    }
                    else if (generalPropertyType == typeof(bool?))
                    {
                        // Nullable bool properties receive numbers: 1 for true, 0 for false and -1
                        // for empty.
                        if (condition == (int)ComparisonOperator.IN_LIST || condition == (int)ComparisonOperator.NOT_IN_LIST)
                        {
                            List<object> inListValues = new List<object>();
                            bool withEmptyValue = false;
                            // For a list value like [1,0,-1], the loop yields [true,false] and
                            // sets withEmptyValue, because -1 is turned into a null check rather
                            // than a bool.
                            foreach (var valueset in value.ToString().DeserializeFromJson<List<int>>())
                            {
                                // Convert.ChangeType turns any non-zero number into true, so 2
                                // counts as true as well.
                                if (valueset == -1) withEmptyValue = true; else inListValues.Add(Convert.ChangeType(valueset, typeof(bool)));
                            }

                            // The bools are passed as JSON text because GetRestriction's list
                            // operators deserialize their value from a string.
                            filterSimpleCondition = GetRestriction(objectValue, property, (ComparisonOperator)condition, inListValues.ToArray().ToJsonString());
                            // With -1 in the list, the result is ORed with a null check, so [1,-1]
                            // matches true or null.
                            if (withEmptyValue)
                            {
                                var filterSimpleConditionExpression = Expression.Constant(filterSimpleCondition, typeof(bool));
                                var comparisonWithEmpty = Expression.Constant(GetRestriction(objectValue, property, ComparisonOperator.NULL_OR_EMPTY_ARRAY_CHECK, null), typeof(bool));
                                filterSimpleCondition = CompileQuery(bind(filterSimpleConditionExpression, comparisonWithEmpty, CriteriaType.OR));
                            }
                        }
                        else
                        {
                            // Scalar form: -1 maps to null, 0 to false and any other integer to
                            // true; for example, 3 becomes true.
                            int boolValueAsInt = (int)Convert.ChangeType(value, typeof(int));

                            bool? boolValue = true;
                            if (boolValueAsInt == -1) boolValue = null;
                            if (boolValueAsInt == 0) boolValue = false;
                            filterSimpleCondition = GetRestriction(objectValue, property, (ComparisonOperator)condition, boolValue);
                        }

                    }
                    else
                    {
                        // All other property types pass the raw JToken to GetRestriction, which
                        // converts it to the property type itself.
                        ComparisonOperator conditionComparison = (ComparisonOperator)condition;
                        // For attributes stored as a list of strings, NULL and NOT_NULL are
                        // swapped for the list-emptiness checks. GetRestriction's NULL only tests
                        // for null or an empty string, so it would not treat the text [] as empty.
                        if (attributeReal != null ? attributeReal.jsonStoredType == JsonStoredType.ListOfString : false)
                        {
                            switch (conditionComparison)
                            {
                                case ComparisonOperator.NULL:
                                    conditionComparison = ComparisonOperator.ISEMPTY_LIST;
                                    break;
                                case ComparisonOperator.NOT_NULL:
                                    conditionComparison = ComparisonOperator.NOTEMPTY_LIST;
                                    break;
                            }
                        }
                        filterSimpleCondition = GetRestriction(objectValue, property, conditionComparison, (object)value);
                    }

                    // A null from GetRestriction means its evaluation failed. Throwing here turns
                    // that into a null result for the whole array through the catch.
                    if (!filterSimpleCondition.HasValue)
                    {
                        throw new Exception("Expected boolean but received null");
                    }

                    // The leaf's answer becomes a typed bool constant so it can be joined by bind.
                    Expression term = Expression.Constant(filterSimpleCondition, typeof(bool));
                    expression = bind(expression, term, operation);

                    // Once the running result is settled, by a false under AND or a true under OR,
                    // the remaining entries are skipped. Only leaf results can trigger this,
                    // because group results continue before reaching it.
                    if (operation == CriteriaType.AND && filterSimpleCondition == false || operation == CriteriaType.OR && filterSimpleCondition == true) // optimization
                    {
                        break;
                    }
                    continue;

                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }

            return expression;
        }

        /// <summary>
        /// Joins two expressions under AND or OR. A null left is the empty start of a fold, so the
        /// first call returns right unchanged. For example, binding true and then false with AND
        /// gives And(true, false). Any condition other than AND, SIMPLE included, produces an Or
        /// node. Expression.And and Expression.Or on bools evaluate both operands.
        /// </summary>
        public static Expression bind(Expression left, Expression right, CriteriaType condition = CriteriaType.AND)
        {
            if (left == null)
            {
                left = right;
            }
            else
            {
                if (condition == CriteriaType.AND)
                {
                    left = Expression.And(left, right);
                }
                else
                {
                    left = Expression.Or(left, right);
                }
            }

            return left;
        }

        /// <summary>
        /// Evaluates one comparison between the value of property on obj and value. It returns true
        /// or false, or null when an exception was caught and logged. Each operator is either built
        /// as a small expression run through CompileQuery, or computed directly with regexes, list
        /// intersections or bit masks. For scalar operators the right operand is first converted to
        /// the property's type through GetValueByValue.
        /// </summary>
        public static bool? GetRestriction(object obj, string property, ComparisonOperator operation, object value)
        {
            bool? result = null;

            try
            {
                // Declared type by reflection; for a dictionary target this is null and is
                // replaced below.
                Type propertyType = obj.GetType().GetProperty(property)?.PropertyType;
                object realValue = GetValueFromObject(obj, property);

                // A key missing from a custom-attributes dictionary fails every operator,
                // including the negative ones that would pass on a null value.
                if (realValue == "KEY_NOT_PRESENT_IN_CUSTOM_ATTRIBUTES_DICTIONARY")
                {
                    return false;
                }

                // As in the parsers, a dictionary entry's type comes from its stored value.
                if (obj.GetType() == typeof(Dictionary<string, object>))
                {
                    Dictionary<string, object> customAttributesDictionary = (Dictionary<string, object>)obj;
                    if (customAttributesDictionary.TryGetValue(property, out object customPropertyValue))
                    {
                        propertyType = customPropertyValue?.GetType();
                    }
                }

                // Null is handled before MakeGenericMethod and the typed constants, which need
                // propertyType; a dictionary entry holding null leaves propertyType null.
                if (realValue == null)
                {
                    // Negative and emptiness conditions hold when the value is null
                    if (operation == ComparisonOperator.NOT_EQUALS || operation == ComparisonOperator.NOT_EQUALS_CI
                        || operation == ComparisonOperator.NOT_IN_LIST || operation == ComparisonOperator.NOT_LIKE
                        || operation == ComparisonOperator.NOT_LIKE_CI || operation == ComparisonOperator.BIT_DOESNOT_CONTAIN
                        || operation == ComparisonOperator.BIT_ZERO_OR_NULL || operation == ComparisonOperator.STRICT_NOT_EQUALS
                        || operation == ComparisonOperator.NULL || operation == ComparisonOperator.NULL_OR_EMPTY_ARRAY_CHECK
                        || operation == ComparisonOperator.NULL_OR_ANYIN_EMPTY_ARRAY_CHECK || operation == ComparisonOperator.IS_EMPTY)
                        return true;
                    else
                        return false;
                }

                // Gives us generic method which we can resolve with given value type using reflection, code inside this method can be changed.
                MethodInfo method = typeof(QueryGenerator).GetMethod(nameof(GetValueByValue));


                // GetValueByValue is closed over the property type, so generic.Invoke converts a
                // value to exactly that type. For an int? property, a JSON 5 or the string "5"
                // becomes the int 5.
                MethodInfo generic = method.MakeGenericMethod(propertyType);

                // left holds the current value typed as the property type, so Expression.Equal and
                // the ordering operators use that type's comparison.
                ConstantExpression left = Expression.Constant(realValue, propertyType);
                ConstantExpression right = Expression.Constant(null);


                // A typed right operand is built only where a single scalar comparison value is
                // expected. List operators, BETWEEN and BitArrayDynamic properties parse value
                // themselves, and right stays a null constant for them.
                if (!(operation == ComparisonOperator.IN_LIST || operation == ComparisonOperator.NOT_IN_LIST
                    || (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(BitArrayDynamic<>))
                    || operation == ComparisonOperator.BETWEEN))
                {
                    // A null value gives a typed null constant instead of a conversion.
                    right = Expression.Constant(value == null ? null : generic.Invoke(null, new object[] { value }), propertyType);
                }

                switch (operation)
                {
                    case ComparisonOperator.EQUALS:
                        // BitArrayDynamic values are compared bit by bit. The stored array is read
                        // through its bitArray property, and the string value is turned by
                        // Int64StringToBitString into a bit string of the type's configured length
                        // and then into a BitArray.
                        if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(BitArrayDynamic<>))
                        {
                            BitArray rleft = (BitArray)realValue.GetType().GetProperty("bitArray").GetValue(realValue);
                            BitArray rright = Zalmevan.Common.Extensions.BitArrayExtension.StrToBitArray(Zalmevan.Common.Utils.BitArrayUtil.Int64StringToBitString((string)value, BitArrayLength.GetBitArrayLength(propertyType.AssemblyQualifiedName)));

                            result = Zalmevan.Common.Extensions.BitArrayExtension.CheckBitArrayEquality(rleft, rright);
                        }
                        else
                        {
                            // Other types use Expression.Equal on the two typed constants,
                            // compiled and run.
                            result = CompileQuery(Expression.Equal(left, right));
                        }

                        break;
                    case ComparisonOperator.NOT_EQUALS:
                        // Bit arrays count as not equal when CheckBitArrayEquality reports a
                        // difference; other types use Expression.NotEqual.
                        if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(BitArrayDynamic<>))
                        {
                            BitArray rleft = (BitArray)realValue.GetType().GetProperty("bitArray").GetValue(realValue);
                            BitArray rright = Zalmevan.Common.Extensions.BitArrayExtension.StrToBitArray(Zalmevan.Common.Utils.BitArrayUtil.Int64StringToBitString((string)value, BitArrayLength.GetBitArrayLength(propertyType.AssemblyQualifiedName)));

                            result = !Zalmevan.Common.Extensions.BitArrayExtension.CheckBitArrayEquality(rleft, rright);
                        }
                        else
                        {
                            result = CompileQuery(Expression.NotEqual(left, right));
                        }

                        break;
                    case ComparisonOperator.GREATER_THAN:
                        // For BitArrayDynamic, GREATER_THAN ignores value and is true when any bit
                        // is set. This is found by comparing the stored bits with a cleared array
                        // of the same length.
                        if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(BitArrayDynamic<>))
                        {
                            BitArray rleft = (BitArray)realValue.GetType().GetProperty("bitArray").GetValue(realValue);
                            BitArray rright = Zalmevan.Common.Extensions.BitArrayExtension.StrToBitArray(Zalmevan.Common.Utils.BitArrayUtil.Int64StringToBitString((string)value, BitArrayLength.GetBitArrayLength(propertyType.AssemblyQualifiedName)));
                            BitArray emptyBitArray = new BitArray(BitArrayLength.GetBitArrayLength(propertyType.AssemblyQualifiedName));

                            result = !Zalmevan.Common.Extensions.BitArrayExtension.CheckBitArrayEquality(rleft, emptyBitArray);
                        }
                        else
                        {
                            result = CompileQuery(Expression.GreaterThan(left, right));
                        }

                        break;
                    case ComparisonOperator.GREAT_THAN_EQUALS:
                        // GREAT_THAN_EQUALS and LESS_THAN_EQUALS are the operators the BETWEEN
                        // ranges use. The type must define ordering; otherwise Expression throws
                        // and the result is null.
                        result = CompileQuery(Expression.GreaterThanOrEqual(left, right));
                        break;
                    case ComparisonOperator.LESS_THAN:
                        result = CompileQuery(Expression.LessThan(left, right));
                        break;
                    case ComparisonOperator.LESS_THAN_EQUALS:
                        result = CompileQuery(Expression.LessThanOrEqual(left, right));
                        break;
                    case ComparisonOperator.LIKE:
                        // LIKE is a substring test: the escaped value is wrapped in ^.* and .*$,
                        // so "Standard" matches "India Standard Time", and regex characters in
                        // value are taken literally.
                        result = Regex.Match(left.Value.ToString(), "^.*" + Regex.Escape(right.Value.ToString()) + ".*$").Success;
                        break;
                    case ComparisonOperator.LIKE_CI:
                        // Same substring test, with RegexOptions.IgnoreCase.
                        result = Regex.Match(left.Value.ToString(), "^.*" + Regex.Escape(right.Value.ToString()) + ".*$", RegexOptions.IgnoreCase).Success;
                        break;
                    case ComparisonOperator.NOT_LIKE:
                        // The match is negated by compiling Expression.Not over a constant.
                        result = CompileQuery(Expression.Not(Expression.Constant(Regex.Match(left.ToString(), "^.*" + Regex.Escape(right.Value.ToString()) + ".*$").Success)));
                        break;
                    case ComparisonOperator.NOT_LIKE_CI:
                        result = CompileQuery(Expression.Not(Expression.Constant(Regex.Match(left.ToString(), "^.*" + Regex.Escape(right.Value.ToString()) + ".*$", RegexOptions.IgnoreCase).Success)));
                        break;
                    case ComparisonOperator.START_WITH:
                        // Prefix test: ^ anchors the escaped value, so "Ind" matches "India
                        // Standard Time".
                        result = Regex.Match(left.Value.ToString(), "^" + Regex.Escape(right.Value.ToString())).Success;
                        break;
                    case ComparisonOperator.START_WITH_CI:
                        result = Regex.Match(left.Value.ToString(), "^" + Regex.Escape(right.Value.ToString()), RegexOptions.IgnoreCase).Success;
                        break;
                    case ComparisonOperator.END_WITH:
                        // Suffix test: the escaped value is anchored with $, so "Time" matches
                        // "India Standard Time".
                        result = Regex.Match(left.Value.ToString(), Regex.Escape(right.Value.ToString()) + "$").Success;
                        break;
                    case ComparisonOperator.END_WITH_CI:
                        result = Regex.Match(left.Value.ToString(), Regex.Escape(right.Value.ToString()) + "$", RegexOptions.IgnoreCase).Success;
                        break;
                    case ComparisonOperator.BIT_CONTAINED_EQ:
                        // For int and long, this is true when every bit of value is set in the
                        // stored number. With a stored 13 (1101) and a value of 5 (0101), 13 & 5 =
                        // 5, so the result is true; with a value of 2, 13 & 2 = 0, so it is false.
                        if (propertyType == typeof(int) || propertyType == typeof(long))
                        {
                            long rleft = Convert.ToInt64(realValue);
                            long rright = Convert.ToInt64(value);

                            result = (rleft & rright) == rright;
                        }
                        else if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(BitArrayDynamic<>))
                        {
                            BitArray rleft = (BitArray)realValue.GetType().GetProperty("bitArray").GetValue(realValue);
                            BitArray rright = Zalmevan.Common.Extensions.BitArrayExtension.StrToBitArray(Zalmevan.Common.Utils.BitArrayUtil.Int64StringToBitString((string)value, BitArrayLength.GetBitArrayLength(propertyType.AssemblyQualifiedName)));

                            // Bit array form of the same test: the stored bits ANDed with the mask
                            // must equal the mask.
                            result = Zalmevan.Common.Extensions.BitArrayExtension.CheckBitArrayEquality(rleft.And(rright), rright);
                        }
                        else
                        {
                            // Other types fall back to an And expression over the two constants;
                            // for two bools this is a logical and.
                            result = CompileQuery(Expression.And(left, right));
                        }
                        break;
                    case ComparisonOperator.BIT_OR_NOT_ZERO:
                        if (propertyType == typeof(int) || propertyType == typeof(long))
                        {
                            long rleft = Convert.ToInt64(realValue);
                            long rright = Convert.ToInt64(value);

                            // True when value and the stored number share at least one set bit: 13
                            // & 6 = 4, so true; 13 & 2 = 0, so false.
                            result = (rleft & rright) >= 1;

                        }
                        else if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(BitArrayDynamic<>))
                        {
                            BitArray rleft = (BitArray)realValue.GetType().GetProperty("bitArray").GetValue(realValue);
                            BitArray rright = Zalmevan.Common.Extensions.BitArrayExtension.StrToBitArray(Zalmevan.Common.Utils.BitArrayUtil.Int64StringToBitString((string)value, BitArrayLength.GetBitArrayLength(propertyType.AssemblyQualifiedName)));
                            BitArray emptyBitArray = new BitArray(BitArrayLength.GetBitArrayLength(propertyType.AssemblyQualifiedName));

                            result = !Zalmevan.Common.Extensions.BitArrayExtension.CheckBitArrayEquality(rleft.And(rright), emptyBitArray);
                        }
                        else
                        {
                            result = false;
                        }
                        break;
                    case ComparisonOperator.OR:
                        // OR evaluates Expression.Or over the two typed constants.
                        result = CompileQuery(Expression.Or(left, right));
                        break;
                    case ComparisonOperator.IN_LIST:
                        // IN_LIST tries four shapes of the stored value in order: text that
                        // StringUtil.TryParseStringList accepts, a JArray, a List<string>, and
                        // finally a scalar. The list forms are true when any item is shared with
                        // value's JSON list. The scalar form checks whether value's list,
                        // converted to the property type, contains the stored value.
                        List<string> inListOfString = null;
                        if (StringUtil.TryParseStringList<string>(realValue?.ToString(), ref inListOfString))
                        {
                            var typedValue = value.ToString().DeserializeFromJson<List<string>>();
                            // A stored ["a","b"] against a value of ["b","c"] intersects on "b",
                            // so the result is true.
                            result = inListOfString.Intersect(typedValue).Any();
                        }
                        else if (propertyType == typeof(JArray))
                        {
                            var typedValue = value.ToString().DeserializeFromJson<List<object>>();

                            result = realValue?.ToString().DeserializeFromJson<List<object>>().Intersect(typedValue).Any();
                        }
                        else if (propertyType == typeof(List<string>))
                        {
                            var typedValue = value.ToString().DeserializeFromJson<List<string>>();
                            var typedValue2 = realValue as List<string>;
                            result = typedValue.Any(item => typedValue2.Contains(item));
                        }
                        else
                        {
                            // Each element is converted with GetValueByValue so that Contains
                            // compares like types. A boxed long from JSON would not equal a boxed
                            // int stored value.
                            var typedValue = value.ToString().DeserializeFromJson<List<object>>().Select(x => generic.Invoke(null, new object[] { x })).ToArray();

                            result = typedValue.Contains(realValue);
                        }

                        break;
                    case ComparisonOperator.NULL:
                        // NULL matches null or an empty string. A null stored value already
                        // returned true above, so here only an empty string passes.
                        BinaryExpression rNullLeft = Expression.Equal(left, Expression.Constant(null));
                        BinaryExpression rEmptyRight = Expression.Equal(left, Expression.Constant(String.Empty));

                        result = CompileQuery(Expression.Or(rNullLeft, rEmptyRight));
                        break;
                    case ComparisonOperator.NOT_NULL:
                        // NOT_NULL requires the value to be neither null nor an empty string.
                        BinaryExpression rNotNullLeft = Expression.NotEqual(left, Expression.Constant(null));
                        BinaryExpression rNotEmptyRight = Expression.NotEqual(left, Expression.Constant(String.Empty));

                        result = CompileQuery(Expression.And(rNotNullLeft, rNotEmptyRight));
                        break;
                    case ComparisonOperator.NOT_IN_LIST:
                        // A null value list excludes nothing, so the stored value passes.
                        if (value == null)
                        {
                            result = true;
                            break;
                        }
                        List<string> notInListOfString = null;
                        if (StringUtil.TryParseStringList<string>(realValue?.ToString(), ref notInListOfString))
                        {
                            var typedValue = value.ToString().DeserializeFromJson<List<string>>();
                            // Negation of the IN_LIST shapes: true when no item is shared.
                            result = !notInListOfString.Intersect(typedValue).Any();
                        }
                        else if (propertyType == typeof(JArray))
                        {
                            var typedValue = value.ToString().DeserializeFromJson<List<object>>();

                            result = !realValue?.ToString().DeserializeFromJson<List<object>>().Intersect(typedValue).Any();
                        }
                        else if (propertyType == typeof(List<string>))
                        {
                            var typedValue = value.ToString().DeserializeFromJson<List<string>>();
                            var typedValue2 = realValue as List<string>;
                            result = !typedValue.Any(item => typedValue2.Contains(item));
                        }
                        else
                        {
                            var typedValue = value.ToString().DeserializeFromJson<List<object>>().Select(x => generic.Invoke(null, new object[] { x })).ToArray();

                            result = CompileQuery(Expression.Not(Expression.Constant(typedValue.Contains(realValue))));
                        }
                        break;
                    case ComparisonOperator.NULL_OR_EMPTY_ARRAY_CHECK:
                        // A null stored value already returned true for this operator above; here
                        // the stored value is compared with a null constant.
                        result = CompileQuery(Expression.Equal(left, Expression.Constant(null)));
                        break;
                    case ComparisonOperator.IS_EMPTY:
                        // IS_EMPTY treats a value as empty when it is null, does not parse as a
                        // date, or is DateTime.MinValue. So "" and "abc" are empty, and so is
                        // 0001-01-01.
                        if (realValue == null)
                        {
                            result = true;
                            break;
                        }
                        DateTime? valueDateConverted;
                        if (realValue is DateTime realDate)
                        {
                            valueDateConverted = realDate;
                        }
                        else if (!DateTime.TryParse(realValue.ToString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime parsedDate))
                        {
                            result = true;
                            break;
                        }
                        else
                        {
                            valueDateConverted = parsedDate;
                        }
                        // The date is wrapped as DateTime? so it can be compared with a typed
                        // null.
                        left = Expression.Constant(valueDateConverted, typeof(DateTime?));
                        BinaryExpression rNewNullCondition = Expression.Equal(left, Expression.Constant(null, typeof(DateTime?)));
                        BinaryExpression rNewMinDateCondition = Expression.Equal(left, Expression.Constant(DateTime.MinValue, typeof(DateTime?)));
                        result = CompileQuery(Expression.Or(rNewNullCondition, rNewMinDateCondition));
                        break;
                    case ComparisonOperator.IS_NOT_EMPTY:
                        // IS_NOT_EMPTY is the mirror image: the value must be a date that parses
                        // and is not DateTime.MinValue.
                        if (realValue == null)
                        {
                            result = false;
                            break;
                        }
                        DateTime? valueNotDateConverted;
                        if (realValue is DateTime notEmptyRealDate)
                        {
                            valueNotDateConverted = notEmptyRealDate;
                        }
                        else if (!DateTime.TryParse(realValue.ToString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime notEmptyParsedDate))
                        {
                            result = false;
                            break;
                        }
                        else
                        {
                            valueNotDateConverted = notEmptyParsedDate;
                        }
                        left = Expression.Constant(valueNotDateConverted, typeof(DateTime?));
                        BinaryExpression rNewNotNullCondition = Expression.NotEqual(left, Expression.Constant(null, typeof(DateTime?)));
                        BinaryExpression rNewNotMinDateCondition = Expression.NotEqual(left, Expression.Constant(DateTime.MinValue, typeof(DateTime?)));
                        result = CompileQuery(Expression.And(rNewNotNullCondition, rNewNotMinDateCondition));
                        break;
                    case ComparisonOperator.NOT_NULL_OR_NOT_EMPTY_ARRAY_CHECK:
                        // True when the stored value does not equal null.
                        result = !CompileQuery(Expression.Equal(left, Expression.Constant(null)));
                        break;
                    case ComparisonOperator.EQUALS_CI:
                        // Case-insensitive equality by lowering both string forms, so "ABC" equals
                        // "abc".
                        result = left.Value.ToString().ToLower().Equals(right.Value.ToString().ToLower());
                        break;
                    case ComparisonOperator.NOT_EQUALS_CI:
                        result = !left.Value.ToString().ToLower().Equals(right.Value.ToString().ToLower());
                        break;
                    case ComparisonOperator.BIT_CONTAINS:
                        // For int and long, this is the same mask test as BIT_CONTAINED_EQ. Types
                        // that are neither numbers nor bit arrays give false.
                        if (propertyType == typeof(int) || propertyType == typeof(long))
                        {
                            long rleft = Convert.ToInt64(realValue);
                            long rright = Convert.ToInt64(value);

                            result = (rleft & rright) == rright;
                        }
                        else if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(BitArrayDynamic<>))
                        {
                            BitArray rleft = (BitArray)realValue.GetType().GetProperty("bitArray").GetValue(realValue);
                            BitArray rright = Zalmevan.Common.Extensions.BitArrayExtension.StrToBitArray(Zalmevan.Common.Utils.BitArrayUtil.Int64StringToBitString((string)value, BitArrayLength.GetBitArrayLength(propertyType.AssemblyQualifiedName)));

                            result = Zalmevan.Common.Extensions.BitArrayExtension.CheckBitArrayEquality(rleft.And(rright), rright);
                        }
                        else
                        {
                            result = false;
                        }
                        break;
                    case ComparisonOperator.BIT_DOESNOT_CONTAIN:
                        if (propertyType == typeof(int) || propertyType == typeof(long))
                        {
                            long rleft = Convert.ToInt64(realValue);
                            long rright = Convert.ToInt64(value);

                            // True when at least one bit of the mask is missing: 13 & 6 = 4, which
                            // is not 6, so true; 13 & 5 = 5, so false.
                            result = (rleft & rright) != rright;
                        }
                        else if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(BitArrayDynamic<>))
                        {
                            BitArray rleft = (BitArray)realValue.GetType().GetProperty("bitArray").GetValue(realValue);
                            BitArray rright = Zalmevan.Common.Extensions.BitArrayExtension.StrToBitArray(Zalmevan.Common.Utils.BitArrayUtil.Int64StringToBitString((string)value, BitArrayLength.GetBitArrayLength(propertyType.AssemblyQualifiedName)));

                            result = !Zalmevan.Common.Extensions.BitArrayExtension.CheckBitArrayEquality(rleft.And(rright), rright);
                        }
                        else
                        {
                            result = false;
                        }
                        break;
                    case ComparisonOperator.BIT_ZERO_OR_NULL:
                        if (propertyType == typeof(int) || propertyType == typeof(long))
                        {
                            long rleft = Convert.ToInt64(realValue);
                            long rright = Convert.ToInt64(value);
                            // True when no mask bit is set: 13 & 2 = 0, so true. A null stored
                            // value was already accepted above.
                            result = (rleft & rright) == 0;
                        }
                        else if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(BitArrayDynamic<>))
                        {
                            BitArray rleft = (BitArray)realValue.GetType().GetProperty("bitArray").GetValue(realValue);
                            BitArray rright = Zalmevan.Common.Extensions.BitArrayExtension.StrToBitArray(Zalmevan.Common.Utils.BitArrayUtil.Int64StringToBitString((string)value, BitArrayLength.GetBitArrayLength(propertyType.AssemblyQualifiedName)));
                            BitArray emptyBitArray = new BitArray(BitArrayLength.GetBitArrayLength(propertyType.AssemblyQualifiedName));

                            result = Zalmevan.Common.Extensions.BitArrayExtension.CheckBitArrayEquality(rleft.And(rright), emptyBitArray);
                        }
                        else
                        {
                            result = false;
                        }
                        break;
                    case ComparisonOperator.STRICT_EQUALS:
                        // STRICT_EQUALS compares string forms for int and long, so a value of "5"
                        // equals a stored 5. A null stored value already returned false before the
                        // switch.
                        if (realValue == null)
                        {
                            result = false;
                        }
                        else if(propertyType == typeof(int) || propertyType == typeof(long))
                        {
                            result = value.ToString() == realValue.ToString();
                        }
                        else if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(BitArrayDynamic<>))
                        {
                            // For bit arrays, the stored bits are turned back into an Int64 string
                            // and compared with value as text.
                            BitArray rleft = (BitArray)realValue.GetType().GetProperty("bitArray").GetValue(realValue);
                            string rright = (string)value;
                            if (rleft == null)
                            {
                                if (value == null)
                                {
                                    result = true;
                                } else
                                {
                                    result = false;
                                }
                            }
                            else
                            {
                                result = Zalmevan.Common.Utils.BitArrayUtil.BitStringToInt64String(rleft.ToBitString()) == rright;
                            }
                        }
                        else
                        {
                            result = false;
                        }
                        break;
                    case ComparisonOperator.STRICT_NOT_EQUALS:
                        // STRICT_NOT_EQUALS is the opposite of STRICT_EQUALS, and a missing bit
                        // array counts as not equal.
                        if (realValue == null)
                        {
                            result = true;
                        } else
                        if (propertyType == typeof(int) || propertyType == typeof(long))
                        {
                            result = value.ToString() != realValue.ToString();
                        }
                        else if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(BitArrayDynamic<>))
                        {
                            BitArray rleft = (BitArray)realValue.GetType().GetProperty("bitArray").GetValue(realValue);
                            string rright = (string)value;
                            if (rleft == null)
                            {
                                result = true;
                            } else
                            {
                                result = Zalmevan.Common.Utils.BitArrayUtil.BitStringToInt64String(rleft.ToBitString()) != rright;
                            }
                        }
                        else
                        {
                            result = false;
                        }
                        break;
                    case ComparisonOperator.NULL_OR_ANYIN_EMPTY_ARRAY_CHECK:
                        // With no list, this operator passes. Otherwise it is true when the
                        // converted list holds the stored value. A null stored value was already
                        // accepted above.
                        if (value == null)
                        {
                            result = true;
                            break;
                        }
                        var inListConvertedDynamicType = value.ToString().DeserializeFromJson<List<object>>().Select(x => generic.Invoke(null, new object[] { x })).ToArray();
                        result = inListConvertedDynamicType.Contains(realValue);
                        break;
                    case ComparisonOperator.EXPIRED:
                        // The stored value is read as a date, and DateTime.MinValue counts as
                        // unset, so it is neither expired nor unexpired. Expired means earlier
                        // than the current UTC time.
                        realValue = Convert.ToDateTime(realValue);
                        result = ((DateTime)realValue != DateTime.MinValue) && ((DateTime)realValue < DateTime.UtcNow);
                        break;
                    case ComparisonOperator.NOT_EXPIRED:
                        realValue = Convert.ToDateTime(realValue);
                        // Not expired means later than now, so a date exactly equal to now is
                        // neither expired nor unexpired.
                        result = ((DateTime)realValue != DateTime.MinValue) && ((DateTime)realValue > DateTime.UtcNow);
                        break;
                    case ComparisonOperator.NOTIN_LIST_NO_CASE:
                        // This operator is true when the lowered stored value and the lowered
                        // value list share an item, using the same four shapes as IN_LIST. A null
                        // stored value gives false.
                        if (realValue == null)
                        {
                            result = false;
                            break;
                        }
                        List<string> notInListStringnocase = null;
                        string nicvalues = value?.ToString().ToLower();
                        if (StringUtil.TryParseStringList<string>(realValue?.ToString().ToLower(), ref notInListStringnocase))
                        {
                            var typedValue = nicvalues.DeserializeFromJson<List<string>>();
                            result = notInListStringnocase.Intersect(typedValue).Any();
                        }
                        else if (propertyType == typeof(JArray))
                        {
                            var typedValue = nicvalues.DeserializeFromJson<List<object>>();

                            result = realValue?.ToString().ToLower().DeserializeFromJson<List<object>>().Intersect(typedValue).Any();
                        }
                        else if (propertyType == typeof(List<string>))
                        {
                            var typedValue = nicvalues.DeserializeFromJson<List<string>>();
                            var typedValue2 = realValue != null ? ((realValue.ToString().ToLower()).DeserializeFromJson<List<string>>()) : null;
                            result = typedValue.Any(item => typedValue2.Contains(item));
                        }
                        else
                        {
                            var typedValue = value.ToString().ToLower().DeserializeFromJson<List<object>>().Select(x => generic.Invoke(null, new object[] { x })).ToArray();
                            // Scalar form compares lowered string forms, so "ABC" in the list
                            // matches a stored "abc".
                            result = typedValue.Select(x => x?.ToString().ToLower()).Contains(realValue.ToString().ToLower());
                        }

                        break;
                    case ComparisonOperator.NOT_INLIST_NO_CASE:
                        // NOT_INLIST_NO_CASE lowers both sides and is true when they share no
                        // item.
                        List<string> includeListValues = null;
                        if (StringUtil.TryParseStringList<string>(realValue?.ToString().ToLower(), ref includeListValues))
                        {
                            var excludeListValues = value.ToString().ToLower().DeserializeFromJson<List<string>>();
                            result = !includeListValues.Intersect(excludeListValues).Any();
                        }
                        else if (propertyType == typeof(JArray))
                        {
                            var typedValue = value.ToString().ToLower().DeserializeFromJson<List<object>>();
                            result = !realValue?.ToString().ToLower().DeserializeFromJson<List<object>>().Intersect(typedValue).Any();
                        }
                        else if (propertyType == typeof(List<string>))
                        {
                            var typedValue = value.ToString().ToLower().DeserializeFromJson<List<string>>();
                            var typedValue2 = realValue as List<string>;
                            result = !typedValue.Any(item => typedValue2.Contains(item));
                        }
                        else
                        {
                            var typedValue = value.ToString().ToLower().DeserializeFromJson<List<object>>().Select(x => generic.Invoke(null, new object[] { x })).ToArray();
                            result = CompileQuery(Expression.Not(Expression.Constant(typedValue.Contains(realValue))));
                        }
                        break;
                    case ComparisonOperator.STRICT_IN_LIST:
                        // STRICT_IN_LIST gives false when either side is null, unlike IN_LIST.
                        // Only list-shaped stored values are handled; a scalar stored value leaves
                        // result null.
                        if (value == null || realValue == null)
                        {
                            result = false;
                            break;
                        }
                        List<string> inStrictListOfString = null;
                        if (StringUtil.TryParseStringList<string>(realValue?.ToString(), ref inStrictListOfString))
                        {
                            var typedValue = value.ToString().DeserializeFromJson<List<string>>();
                            result = inStrictListOfString.Intersect(typedValue).Any();
                        }
                        else if (propertyType == typeof(JArray))
                        {
                            var typedValue = value.ToString().DeserializeFromJson<List<object>>();
                            result = realValue?.ToString().DeserializeFromJson<List<object>>().Intersect(typedValue).Any();
                        }
                        else if (propertyType == typeof(List<string>))
                        {
                            var typedValue = value.ToString().DeserializeFromJson<List<string>>();
                            var typedValue2 = realValue as List<string>;
                            result = typedValue.Any(item => typedValue2.Contains(item));
                        }
                        else
                        {
                            break;
                        }
                        break;
                    case ComparisonOperator.STRICT_NOT_IN_LIST:
                        // STRICT_NOT_IN_LIST passes when either side is null. Like STRICT_IN_LIST,
                        // it leaves result null for a scalar stored value.
                        if (value == null || realValue == null)
                        {
                            result = true;
                            break;
                        }
                        List<string> notinStrictListOfString = null;
                        if (StringUtil.TryParseStringList<string>(realValue?.ToString(), ref notinStrictListOfString))
                        {
                            var typedValue = value.ToString().DeserializeFromJson<List<string>>();
                            result = !notinStrictListOfString.Intersect(typedValue).Any();
                        }
                        else if (propertyType == typeof(JArray))
                        {
                            var typedValue = value.ToString().DeserializeFromJson<List<object>>();
                            result = !realValue?.ToString().DeserializeFromJson<List<object>>().Intersect(typedValue).Any();
                        }
                        else if (propertyType == typeof(List<string>))
                        {
                            var typedValue = value.ToString().DeserializeFromJson<List<string>>();
                            var typedValue2 = realValue as List<string>;
                            result = !typedValue.Any(item => typedValue2.Contains(item));
                        }
                        else
                        {
                            break;
                        }
                        break;
                    case ComparisonOperator.STRICT_IN_LIST_INSENSITIVE:
                        // Case-insensitive STRICT_IN_LIST: both sides are lowered before
                        // intersecting.
                        if (realValue == null)
                        {
                            result = false;
                            break;
                        }
                        List<string> inStrictListOfStringInsensitive = null;
                        string insensitivevalues = value != null ? value.ToString().ToLower() : null;
                        if (StringUtil.TryParseStringList<string>(realValue?.ToString().ToLower(), ref inStrictListOfStringInsensitive))
                        {
                            var typedValue = insensitivevalues.DeserializeFromJson<List<string>>();
                            result = inStrictListOfStringInsensitive.Intersect(typedValue).Any();
                        }
                        else if (propertyType == typeof(JArray))
                        {
                            var typedValue = insensitivevalues.DeserializeFromJson<List<object>>();
                            result = realValue?.ToString().ToLower().DeserializeFromJson<List<object>>().Intersect(typedValue).Any();
                        }
                        else if (propertyType == typeof(List<string>))
                        {
                            var typedValue = insensitivevalues.DeserializeFromJson<List<string>>();
                            var typedValue2 = realValue != null ? ((realValue.ToString().ToLower()).DeserializeFromJson<List<string>>()) : null;
                            result = typedValue.Any(item => typedValue2.Contains(item));
                        }
                        else
                        {
                            break;
                        }
                        break;
                    case ComparisonOperator.STRICT_NOT_IN_LIST_INSENSITIVE:
                        // Case-insensitive STRICT_NOT_IN_LIST: true when the lowered lists share
                        // nothing.
                        List<string> notinStrictListOfStringInsensitive = null;
                        string notinsensitivevalues = value != null ? value.ToString().ToLower() : null;
                        if (StringUtil.TryParseStringList<string>(realValue?.ToString().ToLower(), ref notinStrictListOfStringInsensitive))
                        {
                            var typedValue = notinsensitivevalues.DeserializeFromJson<List<string>>();
                            result = !notinStrictListOfStringInsensitive.Intersect(typedValue).Any();
                        }
                        else if (propertyType == typeof(JArray))
                        {
                            var typedValue = notinsensitivevalues.DeserializeFromJson<List<object>>();
                            result = !realValue?.ToString().ToLower().DeserializeFromJson<List<object>>().Intersect(typedValue).Any();
                        }
                        else if (propertyType == typeof(List<string>))
                        {
                            var typedValue = notinsensitivevalues.DeserializeFromJson<List<string>>();
                            var typedValue2 = realValue as List<string>;
                            result = !typedValue.Any(item => typedValue2.Contains(item));
                        }
                        else
                        {
                            break;
                        }
                        break;
                    case ComparisonOperator.ISEMPTY_LIST:
                        // ISEMPTY_LIST treats null, whitespace and the literal text [] as empty.
                        // The parser maps NULL to this operator for list-of-string attributes.
                        if (realValue == null)
                        {
                            result = true;
                            break;
                        }
                        result = (realValue.ToString().IsNullOrWhiteSpace() || realValue.ToString().Equals("[]"));
                        break;
                    case ComparisonOperator.NOTEMPTY_LIST:
                        // NOTEMPTY_LIST requires non-blank text other than [].
                        if (realValue == null)
                        {
                            result = false;
                            break;
                        }
                        result = (!realValue.ToString().IsNullOrWhiteSpace() && !realValue.ToString().Equals("[]"));
                        break;
                    default:
                        // Operators with no case here are logged and evaluate to false rather than
                        // null, so they do not trigger the parser's null exception.
                        Log.Info($"No cases found..!, Add {operation} support");
                        result = false;
                        break;
                }
            }
            catch (Exception e)
            {
                // result stays null after a caught exception, including conversion failures raised
                // through generic.Invoke.
                Log.Exception(e, "Query Generator Exception");
            }
            return result;
        }

        /// <summary>
        /// Reads property from obj. For a Dictionary&lt;string, object&gt; this is a key lookup,
        /// and a missing key returns the marker string
        /// KEY_NOT_PRESENT_IN_CUSTOM_ATTRIBUTES_DICTIONARY, which GetRestriction checks for. For
        /// other objects it reads the named public property by reflection and throws when there is
        /// none, which GetRestriction's catch turns into a null result.
        /// </summary>
        public static object GetValueFromObject(object obj, string propertyName)
        {
            if (obj.GetType() == typeof(Dictionary<string, object>))
            {
                Dictionary<string, object> customAttributesDictionary = (Dictionary<string, object>)obj;
                if (customAttributesDictionary.TryGetValue(propertyName, out object customPropertyValue))
                {
                    return customPropertyValue;
                }
                else
                    return "KEY_NOT_PRESENT_IN_CUSTOM_ATTRIBUTES_DICTIONARY";
            }
            else
            {

                PropertyInfo property = obj.GetType().GetProperty(propertyName);

                if (property == null)
                {
                    throw new Exception($"Expected property: {propertyName} not found in {obj.GetType().FullName}, so condition will return false by default");
                }

                return property.GetValue(obj);
            }
        }


        /// <summary>
        /// Converts value to T with Convert.ChangeType, unwrapping Nullable&lt;T&gt; first so an
        /// int? target converts as int; "42" with T = int? yields 42. An InvalidCastException is
        /// logged and rethrown. Any other failure, such as a FormatException for "abc" to int, is
        /// logged and default(T) is returned. GetRestriction calls this through reflection, where a
        /// rethrown exception arrives wrapped in TargetInvocationException.
        /// </summary>
        public static T GetValueByValue<T>(object value)
        {
            try
            {
                return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
            }
            catch (InvalidCastException ex)
            {
                Log.Error(ex.Message);
                Log.PuruleError($"Exception occurred converting to type: {typeof(T).Name} {typeof(T).DeclaringType} {ex.StackTrace}");
                throw ex;
            }
            catch (Exception ex)
            {
                Log.Error($"Exception occurred converting to type: {typeof(T).Name} {typeof(T).DeclaringType} {ex.StackTrace} ");
                Log.PuruleError($"Exception occurred converting to type: {typeof(T).Name} {typeof(T).DeclaringType} ");
                Log.Exception(ex);
            }
            return default;
        }

        /// <summary>
        /// Runs a constant-only expression by wrapping it as a parameterless Func&lt;bool&gt;
        /// lambda, compiling it and invoking it once. The expression must be of type bool, or
        /// Expression.Lambda throws. Each call compiles a new delegate.
        /// </summary>
        public static bool CompileQuery(Expression expression)
        {
            Expression<Func<bool>> compiledQuery = Expression.Lambda<Func<bool>>(expression);
            return compiledQuery.Compile().Invoke();
        }

        /// <summary>
        /// Parses the JSON rule tree and converts it into one NHibernate ICriterion, using
        /// reportInfo for the entity's properties and class type. Returns null for empty groups,
        /// unknown types or caught failures.
        /// </summary>
        public static ICriterion GenerateCriterionFromJson(string jsonString, ReportConfig reportInfo, Junction criterion)
        {
            JObject jsonObj = JObject.Parse(jsonString);
            ICriterion expr = GenerateCriterionFromJsonObject(jsonObj, reportInfo, criterion);

            return expr;
        }

        /// <summary>
        /// Recursive converter: AND groups become a Conjunction and OR groups a Disjunction of
        /// their children's criteria, with Restrictions.Not applied when not is true. SIMPLE leaves
        /// become single restrictions. Any exception is logged and yields null, which the parent
        /// then skips.
        /// </summary>
        private static ICriterion GenerateCriterionFromJsonObject(JObject jsonObj, ReportConfig reportInfo, Junction criterion)
        {
            try
            {
                // type is read as nullable, so a missing key matches none of the branches and the
                // method returns null.
                var type = (int?)jsonObj["type"];
                var res = jsonObj["expression"];
                bool? notflag = (bool?)jsonObj["not"];

                if (type == (int)CriteriaType.AND) // AND type includes group connection
                {
                    // An empty or missing child array returns null, adding no restriction rather
                    // than an empty conjunction.
                    if (res == null || !res.HasValues)
                    {
                        return null;
                    }

                    Conjunction conjunction = new Conjunction();
                    foreach (var item in res)
                    {
                        // Null child results are skipped.
                        ICriterion child = GenerateCriterionFromJsonObject(item.Value<JObject>(), reportInfo, criterion);
                        if (child != null)
                            conjunction.Add(child);
                    }

                    if (notflag.Value)
                    {
                        return Restrictions.Not(conjunction);
                    }
                    return conjunction;

                }
                else if (type == (int)CriteriaType.OR) // OR type includes group connection
                {
                    if (res == null || !res.HasValues)
                    {
                        return null;
                    }

                    Disjunction disjunction = new Disjunction();
                    foreach (var item in res)
                    {
                        ICriterion child = GenerateCriterionFromJsonObject(item.Value<JObject>(), reportInfo, criterion);
                        if (child != null)
                            disjunction.Add(child);
                    }

                    if (notflag.Value)
                    {
                        return Restrictions.Not(disjunction);
                    }
                    return disjunction;
                }
                else if (type == (int)CriteriaType.SIMPLE) // simple rule connection where using the report rule class
                {
                    // The leaf's fields are read from its expression object; condition and value
                    // are required.
                    var propertyName = (string)jsonObj["expression"]?["propertyName"];
                    int condition = (int)jsonObj["expression"]?["condition"];
                    var attributeId = jsonObj["expression"]?["id"]?.Value<int>();
                    string valueStr = jsonObj["expression"]?["value"].Value<string>();
                    // When valueMask is present, it replaces the literal value with one computed
                    // by ReportRule.GetValueByMask for the current impersonated or logged-in
                    // product user.
                    string mask = jsonObj["expression"]?["valueMask"]?.Value<string>();
                    object value= valueStr;
                    if (mask != null)
                    {
                        value = ReportRule.GetValueByMask(mask, DelegationContext.GetCurrentContext().GetImpersonatedOrLoggedInProductUser());
                    }

                    try
                    {
                        // Only properties known to reportInfo go through ReportRuleToCriterion,
                        // which does type-aware conversion. An unknown property is logged and
                        // falls back to the generic restriction below.
                        var validProperty = reportInfo.propertyInfo[propertyName];
                        if (validProperty != null)
                        {
                            // The rule is rebuilt as a typed ReportRule for reportInfo's class
                            // before conversion.
                            ReportRule reportRule = ReportRule.CreateWithType(reportInfo.classType, propertyName, (ComparisonOperator)condition, (string)value);

                            // Its result is returned as it is, even when null; for example,
                            // OPTIONAL_EQUALS with an empty value adds no restriction.
                            return ReportRuleToCriterion(reportRule, reportInfo.propertyInfo, reportInfo.classType);
                        }
                        else
                        {
                            Log.Enabled(string.Format("Filter Error : property '{0}' not found in type '{1}'", propertyName, reportInfo.persistentModel));
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e, jsonObj.ToJsonString());
                    }
                    // Reached after an unknown property or an exception during conversion.
                    // ReportHelper.GetRestriction builds the restriction from the raw name,
                    // condition and value.
                    return ReportHelper.GetRestriction(propertyName, (ComparisonOperator)condition, value);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }

        public static ICriterion GenerateCriterionFromQueryRule(QueryRule queryRule, ReportConfig reportInfo,
            Junction criterion, bool firstLevel = true)
        {
            // Only acts when firstLevel is true: it converts the whole rule and adds the result to
            // criterion. The return value is null on every path, so the effect is the addition to
            // criterion.
            if (firstLevel)
            {
                ICriterion junction = GenerateCriterionFromJson(queryRule.ToJsonString(), reportInfo, criterion);

                if (junction != null)
                    criterion.Add(junction);
            }
            return null;
        }


        public static Expression ParseExpressionForListQueryRule(List<QueryRule> queryRulesList, Dictionary<string, object> objectValues, CriteriaType operation = CriteriaType.AND)
        {
            try
            {
                // operation is reassigned from each rule's own type. The loop returns on the first
                // rule whose expression is a JArray, evaluated by
                // ParseExpressionForListQueryRuleJArray and negated when not is set, so later
                // rules are not looked at. Returns null when no rule has an array expression or an
                // exception is caught.
                foreach (QueryRule jsonQueryRule in queryRulesList)
                {
                    var query = jsonQueryRule;
                    operation = (CriteriaType)query.type;
                    bool negate = query.not ? query.not : false;
                    if (query.expression.GetType() == typeof(JArray))
                    {
                        if (negate)
                        {
                            return Expression.Not(ParseExpressionForListQueryRuleJArray((JArray)query.expression, objectValues, operation));
                        }
                        else
                        {
                            return ParseExpressionForListQueryRuleJArray((JArray)query.expression, objectValues, operation);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }


        /// <summary>
        /// The JArray form of ParseExpressionForListQueryRule. There is no early exit, objectName
        /// is looked up directly in objectValues, and there is no managementAttributeName fallback.
        /// On an exception it logs and returns null.
        /// </summary>
        public static Expression ParseExpressionForListQueryRuleJArray(JArray querys, Dictionary<string, object> objectValues, CriteriaType operation = CriteriaType.AND)
        {
            Expression expression = null;
            try
            {
                foreach (var query in querys)
                {
                    // Each element is used directly as a token; no re-parse is needed.
                    CriteriaType criteratype = (CriteriaType)(int)query["type"];
                    JToken querytoken = query["expression"];
                    bool negate = query["not"] != null ? (bool)query["not"] : false;
                    if (criteratype != CriteriaType.SIMPLE)
                    {
                        if (negate)
                        {
                            // Nested groups must hold a JArray expression, or the cast throws into
                            // the catch.
                            expression = bind(expression, Expression.Not(ParseExpressionForListQueryRuleJArray((JArray)querytoken, objectValues, criteratype)), operation);
                        }
                        else
                        {
                            expression = bind(expression, ParseExpressionForListQueryRuleJArray((JArray)querytoken, objectValues, criteratype), operation);
                        }
                        continue;
                    }

                    Attributes attributeReal = null;
                    // As in the string parser, an integer id fetches the attribute that supplies
                    // the fallback property name.
                    if (querytoken["id"].Type == JTokenType.Integer)
                    {
                        attributeReal = AttributesCache.GetAttributeObj((int)querytoken["id"]);
                    }

                    var propertyName = querytoken["propertyName"] != null && !string.IsNullOrWhiteSpace((querytoken["propertyName"]).ToString())
                        ? (string)querytoken["propertyName"]
                        : attributeReal.attributeName;

                    var condition = (int)querytoken["condition"];
                    var value = querytoken["value"];

                    string objectName = (string)querytoken["objectName"];

                    var property = propertyName;
                    // Direct indexer lookup: an objectName that is not a key throws
                    // KeyNotFoundException, and the whole list returns null.
                    var objectValue = objectValues[objectName];
                    bool? filterSimpleCondition = null;
                    Type generalPropertyType = objectValue.GetType().GetProperty(property)?.PropertyType;

                    if (objectValue.GetType() == typeof(Dictionary<string, object>))
                    {
                        Dictionary<string, object> customAttributesDictionary = (Dictionary<string, object>)objectValue;
                        if (customAttributesDictionary.TryGetValue(property, out object customPropertyValue))
                        {
                            generalPropertyType = customPropertyValue?.GetType();
                        }
                    }

                    // Unlike the string parser, the upper-case retry also runs for dictionary
                    // targets that lacked the key, using the dictionary type's reflected
                    // properties.
                    if (generalPropertyType == null)
                    {
                        property = char.ToUpper(property[0]) + property.Substring(1);
                        generalPropertyType = objectValue.GetType().GetProperty(property)?.PropertyType;
                    }

                    if (generalPropertyType == typeof(DateTime) || generalPropertyType == typeof(DateTimeOffset) || generalPropertyType == typeof(DateTimeOffset?) || generalPropertyType == typeof(DateTime?))
                    {
                        // Same three BETWEEN shapes as the string parser: a period number, an n:m
                        // dynamic pair, and an explicit start,end pair.
                        if (condition == (int)ComparisonOperator.BETWEEN)
                        {
                            if (int.TryParse(value.ToString(), out int datePeriod) && Enum.IsDefined(typeof(DatePeriod), datePeriod))
                            {
                                if (datePeriod != (int)DatePeriod.NONE)
                                {
                                    var dateRanges = DateRangeUtil.Compute(new DateTime(), new DateTime(), isUtc: true);
                                    var startDate = dateRanges.duration[(DatePeriod)datePeriod][0];
                                    var endDate = dateRanges.duration[(DatePeriod)datePeriod][1];

                                    // Bounds are shifted from local time to UTC by subtracting the
                                    // local offset, as in the string parser.
                                    if (startDate != default(DateTime))
                                    {
                                        startDate = startDate.Subtract(TimeZoneInfo.Local.GetUtcOffset(startDate));
                                    }

                                    if (endDate != default(DateTime))
                                    {
                                        endDate = endDate.Subtract(TimeZoneInfo.Local.GetUtcOffset(endDate));
                                    }


                                    var startDateExpression = Expression.Constant(GetRestriction(objectValue, property, ComparisonOperator.GREAT_THAN_EQUALS, startDate), typeof(bool));
                                    var endDateExpression = Expression.Constant(GetRestriction(objectValue, property, ComparisonOperator.LESS_THAN_EQUALS, endDate), typeof(bool));
                                    filterSimpleCondition = CompileQuery(bind(startDateExpression, endDateExpression, CriteriaType.AND));
                                }
                                else
                                {
                                    filterSimpleCondition = true;
                                }
                            }

                            else if (int.TryParse((value.ToString()).Split(":")[0], out datePeriod) && Enum.IsDefined(typeof(DynamicNValue), datePeriod))
                            {
                                // value -->  "5:5"   (startDay:endDay)
                                int parsedVal;
                                List<DateTime> dynamicRange = DateRangeUtil.GetDynamicNValues(datePeriod, int.TryParse(value.ToString().Split(":")[1], out parsedVal) ? parsedVal : 1);
                                var startDate = dynamicRange[0];
                                var endDate = dynamicRange[1];

                                if (startDate != default(DateTime))
                                    startDate = startDate.Subtract(TimeZoneInfo.Local.GetUtcOffset(startDate));

                                if (endDate != default(DateTime))
                                    endDate = endDate.Subtract(TimeZoneInfo.Local.GetUtcOffset(endDate));

                                var startDateExpression = Expression.Constant(GetRestriction(objectValue, property, ComparisonOperator.GREAT_THAN_EQUALS, startDate), typeof(bool));
                                var endDateExpression = Expression.Constant(GetRestriction(objectValue, property, ComparisonOperator.LESS_THAN_EQUALS, endDate), typeof(bool));
                                filterSimpleCondition = CompileQuery(bind(startDateExpression, endDateExpression, CriteriaType.AND));
                            }
                            else
                            {
                                DateTime startDate = DateTime.Parse(value.ToString().Split(',')[0], null, System.Globalization.DateTimeStyles.RoundtripKind);
                                var startDateExpression = Expression.Constant(GetRestriction(objectValue, property, ComparisonOperator.GREAT_THAN_EQUALS, startDate), typeof(bool));

                                startDate = DateTime.Parse(value.ToString().Split(',')[1], null, System.Globalization.DateTimeStyles.RoundtripKind);
                                var endDateExpression = Expression.Constant(GetRestriction(objectValue, property, ComparisonOperator.LESS_THAN_EQUALS, startDate), typeof(bool));

                                filterSimpleCondition = CompileQuery(bind(startDateExpression, endDateExpression, CriteriaType.AND));
                            }
                        }
                        else
                        {


                            DateTime realDateValue = DateTime.Parse(value.ToString(), null, System.Globalization.DateTimeStyles.RoundtripKind);
                            // The raw JToken value is passed on, and GetRestriction converts it to
                            // the property's date type.
                            filterSimpleCondition = GetRestriction(objectValue, property, (ComparisonOperator)condition, value);
                        }
                    }
                    else if (generalPropertyType == typeof(bool?))
                    {
                        // Nullable bool handling matches the string parser: 1, 0 and -1 stand for
                        // true, false and empty.
                        if (condition == (int)ComparisonOperator.IN_LIST || condition == (int)ComparisonOperator.NOT_IN_LIST)
                        {
                            List<object> inListValues = new List<object>();
                            bool withEmptyValue = false;
                            foreach (var valueset in value.ToString().DeserializeFromJson<List<int>>())
                            {
                                if (valueset == -1) withEmptyValue = true; else inListValues.Add(Convert.ChangeType(valueset, typeof(bool)));
                            }
                            filterSimpleCondition = GetRestriction(objectValue, property, (ComparisonOperator)condition, inListValues.ToArray().ToJsonString());
                            if (withEmptyValue)
                            {
                                var filterSimpleConditionExpression = Expression.Constant(filterSimpleCondition, typeof(bool));
                                var comparisonWithEmpty = Expression.Constant(GetRestriction(objectValue, property, ComparisonOperator.NULL_OR_EMPTY_ARRAY_CHECK, null), typeof(bool));
                                filterSimpleCondition = CompileQuery(bind(filterSimpleConditionExpression, comparisonWithEmpty, CriteriaType.OR));
                            }
                        }
                        else
                        {
                            int boolValueAsInt = (int)Convert.ChangeType(value, typeof(int));

                            bool? boolValue = true;
                            if (boolValueAsInt == -1) boolValue = null;
                            if (boolValueAsInt == 0) boolValue = false;
                            filterSimpleCondition = GetRestriction(objectValue, property, (ComparisonOperator)condition, boolValue);
                        }
                    }
                    else
                    {
                        // This overload does not remap NULL to ISEMPTY_LIST for list-of-string
                        // attributes.
                        filterSimpleCondition = GetRestriction(objectValue, property, (ComparisonOperator)condition, value);
                    }

                    // A null result throws when it is made into a bool constant and is caught
                    // below. The whole list then returns null.
                    Expression term = Expression.Constant(filterSimpleCondition, typeof(bool));
                    expression = bind(expression, term, operation);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
            return expression;
        }

        public static Expression ParseExpressionForQueryRule(QueryRule queryRule, Dictionary<string, object> objectValues, CriteriaType operation = CriteriaType.AND)
        {
            try
            {
                // Single-rule form of the list overload: the rule's type joins its JArray
                // children, and not negates the combined result. A rule whose expression is not a
                // JArray returns null.
                operation = (CriteriaType)queryRule.type;
                bool negate = queryRule.not ? queryRule.not : false;
                if (queryRule.expression.GetType() == typeof(JArray))
                {
                    if (negate)
                    {
                        return Expression.Not(ParseExpressionForListQueryRuleJArray((JArray)queryRule.expression, objectValues, operation));
                    }
                    else
                    {
                        return ParseExpressionForListQueryRuleJArray((JArray)queryRule.expression, objectValues, operation);
                    }
                }

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }

        public static void SetCustomFilterCriteria(PropertyDescriptorCollection propsOfclassType,
            Junction conjunctCriteria, Type type = null, QueryRule queryRule = null)
        {
            // Converts queryRule to NHibernate criteria for the given type and adds the result to
            // conjunctCriteria. If conversion throws, the SQL restriction 1=0 is added instead; no
            // row satisfies it, so a failing rule filters out all rows rather than none.
            try
            {
                // JObject.FromObject serializes the QueryRule so that the converter can walk plain
                // JSON tokens.
                JObject jsonObj = JObject.FromObject(queryRule);
                ICriterion criteria = CreateCustomFilterCriteria(jsonObj,
                        propsOfclassType, conjunctCriteria, type);

                if (criteria != null)
                    conjunctCriteria.Add(criteria);
            }
            catch (Exception)
            {
                conjunctCriteria.Add(NHibernate.Criterion.Expression.Sql("1=0"));
            }
        }

        public static ICriterion CreateCustomFilterCriteria(JObject jsonObj,
            PropertyDescriptorCollection propsOfclassType, dynamic conjunctCriteria, Type type = null)
        {
            // Recursive JSON-to-criteria converter for a given class. AND and OR groups become a
            // Conjunction or Disjunction of their children, skipping null children and negating
            // when not is true. SIMPLE leaves go through ReportRule.CreateWithType and
            // ReportRuleToCriterion. There is no catch, so errors reach SetCustomFilterCriteria.
            // Unlike GenerateCriterionFromJsonObject, an empty array yields an empty junction, and
            // no valueMask is applied.
            var queryType = (int?)jsonObj["type"];
            var res = jsonObj["expression"];
            // A missing not key counts as false.
            bool notflag = jsonObj["not"] != null ? (bool)jsonObj["not"] : false;

            if (queryType == (int)CriteriaType.AND) // AND type includes group connection
            {
                if (res == null)
                {
                    return null;
                }

                Conjunction conjunction = new Conjunction();
                foreach (var item in res)
                {
                    dynamic criteria =
                        CreateCustomFilterCriteria(item.Value<JObject>(), propsOfclassType, conjunctCriteria, type);
                    if (criteria != null)
                        conjunction.Add(criteria);
                }

                if (notflag)
                {
                    return Restrictions.Not(conjunction);
                }
                else
                    return conjunction;

            }
            else if (queryType == (int)CriteriaType.OR) // OR type includes group connection
            {
                if (res == null)
                {
                    return null;
                }

                Disjunction disjunction = new Disjunction();
                foreach (var item in res)
                {
                    dynamic criteria =
                        CreateCustomFilterCriteria(item.Value<JObject>(), propsOfclassType, conjunctCriteria, type);
                    if (criteria != null)
                        disjunction.Add(criteria);
                }

                if (notflag)
                {
                    return Restrictions.Not(disjunction);
                }
                else
                    return disjunction;

            }
            else if (queryType == (int)CriteriaType.SIMPLE)
            {
                var propertyName = (string)jsonObj["expression"]?["propertyName"];
                int condition = (int)jsonObj["expression"]?["condition"];
                // The value is read as a string; conversion to the property type happens in
                // ReportRuleToCriterion.
                string value = jsonObj["expression"]?["value"].Value<string>();

                ReportRule reportRule = ReportRule.CreateWithType(type, propertyName, (ComparisonOperator)condition, value);
                return ReportRuleToCriterion(reportRule, propsOfclassType, type);
            }
            else
            {
                // Unknown type values add no restriction.
                return null;
            }

        }

        public static ICriterion ReportRuleToCriterion(ReportRule reportRule, PropertyDescriptorCollection propsOfclassType, Type type = null)
        {
            // Turns one ReportRule into an NHibernate restriction, converting the string value to
            // the mapped property's type. The property name comes from AttributesCache by the
            // rule's id and the type's name, and it must exist in propsOfclassType; otherwise the
            // method logs and returns null. Branches cover null checks, dates with period ranges,
            // nullable bools, list operators, Guid, bit arrays and plain Convert.ChangeType.
            // Exceptions are logged with the rule's JSON and rethrown.
            try
            {

                int id = reportRule.id;
                int condition = reportRule.condition;
                var value = reportRule.value;
                string propertyName = AttributesCache.GetAttributeseName(id, type?.Name);
                Attributes attrebute = AttributesCache.GetAttributeObj(id);

                var validProperty = propsOfclassType[propertyName];
                if (validProperty != null)
                {
                    // Nullable<T> is unwrapped so that DateTime? and Guid? take the same branches
                    // as DateTime and Guid.
                    Type propertyType = Nullable.GetUnderlyingType(validProperty.PropertyType) ?? validProperty.PropertyType;
                    ComparisonOperator cond = (ComparisonOperator)condition;
                    AbstractCriterion filterCondition = null;

                    switch (cond)
                    {
                        // Operators that need no value are passed to ReportHelper unchanged.
                        case ComparisonOperator.NULL_OR_EMPTY_ARRAY_CHECK:
                        case ComparisonOperator.NOT_NULL_OR_NOT_EMPTY_ARRAY_CHECK:
                        case ComparisonOperator.NULL:
                        case ComparisonOperator.NOT_NULL:
                        case ComparisonOperator.IS_EMPTY:
                            filterCondition = (ReportHelper.GetRestriction(propertyName, cond, value));
                            return filterCondition;
                        default:

                            // OPTIONAL_EQUALS with an empty value means no filter, so null is
                            // returned and no restriction is added.
                            if (cond == ComparisonOperator.OPTIONAL_EQUALS && value.IsNullOrEmpty())
                            {
                                return null;
                            }
                            if (propertyType == typeof(DateTime))
                            {
                                // LessThanEqual and GreaterThanEqual parse a single date with
                                // RoundtripKind and compare against it directly.
                                if (condition == (int)ComparisonOperator.LessThanEqual || condition == (int)ComparisonOperator.GreaterThanEqual)
                                {
                                    DateTime dateValue = DateTime.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind);
                                    filterCondition = ReportHelper.GetRestriction(propertyName, cond, dateValue);
                                    return filterCondition;
                                }
                                else if (condition == (int)ComparisonOperator.BETWEEN)
                                {
                                    // A DatePeriod number. NONE skips the inner block, leaves the
                                    // switch and returns null, which means no date restriction.
                                    if (int.TryParse(value, out int datePeriod) && Enum.IsDefined(typeof(DatePeriod), datePeriod))
                                    {
                                        if (datePeriod != (int)DatePeriod.NONE)
                                        {
                                            DateRangeUtil dateRanges = null;
                                            DateTime startDate = default(DateTime);
                                            DateTime endDate = default(DateTime);

                                            // For datetime-local attributes the computed bounds
                                            // are used as they are. Other date attributes are
                                            // shifted from local time to UTC by subtracting the
                                            // local offset, as the in-memory parser does.
                                            if ("datetime-local".Equals(attrebute.dataType, StringComparison.OrdinalIgnoreCase))
                                            {
                                                dateRanges= DateRangeUtil.Compute(new DateTime(), new DateTime(),
                                                    true);
                                                startDate = dateRanges.duration[(DatePeriod)datePeriod][0];
                                                endDate = dateRanges.duration[(DatePeriod)datePeriod][1];
                                            }
                                            else
                                            {
                                                dateRanges= DateRangeUtil.Compute(new DateTime(), new DateTime(),
                                                    true);
                                                startDate = dateRanges.duration[(DatePeriod)datePeriod][0];
                                                endDate = dateRanges.duration[(DatePeriod)datePeriod][1];

                                                if (startDate != default(DateTime))
                                                {
                                                    startDate = startDate.Subtract(TimeZoneInfo.Local.GetUtcOffset(startDate));
                                                }

                                                if (endDate != default(DateTime))
                                                {
                                                    endDate = endDate.Subtract(TimeZoneInfo.Local.GetUtcOffset(endDate));
                                                }
                                            }

                                            Log.Enabled("StartDate " + startDate.ToJsonString() + " endDate " + endDate.ToJsonString());
                                            // Both bounds are inclusive (Ge start, Le end), with
                                            // the column cast to an NHibernate DateTime.
                                            filterCondition = Restrictions.And(Restrictions.Ge(Projections.Cast(NHibernateUtil.DateTime,Projections.Property(propertyName)), startDate), Restrictions.Le(Projections.Cast(NHibernateUtil.DateTime,Projections.Property(propertyName)), endDate));
                                            return filterCondition;
                                        }
                                    }
                                    else if (int.TryParse(value?.Split(":")[0], out datePeriod) && Enum.IsDefined(typeof(DynamicNValue), datePeriod))
                                    {
                                        // value -->  "5:5"   (startDay:endDay)
                                        List<DateTime> dynamicRange = DateRangeUtil.GetDynamicNValues(datePeriod, int.TryParse(value?.Split(":")[1], out int parsedVal) ? parsedVal : 1);
                                        // The n:m pair is read as in the in-memory parser, and the
                                        // datetime-local exception to the UTC shift applies here
                                        // too.
                                        var startDate = dynamicRange[0];
                                        var endDate = dynamicRange[1];
                                        if (!"datetime-local".Equals(attrebute.dataType, StringComparison.OrdinalIgnoreCase))
                                        {
                                            if (startDate != default(DateTime))
                                                startDate = startDate.Subtract(TimeZoneInfo.Local.GetUtcOffset(startDate));

                                            if (endDate != default(DateTime))
                                                endDate = endDate.Subtract(TimeZoneInfo.Local.GetUtcOffset(endDate));
                                        }
                                        filterCondition = Restrictions.And(Restrictions.Ge(Projections.Cast(NHibernateUtil.DateTime,Projections.Property(propertyName)), startDate), Restrictions.Le(Projections.Cast(NHibernateUtil.DateTime,Projections.Property(propertyName)), endDate));
                                        return filterCondition;
                                    }
                                    else
                                    {
                                        // Explicit start,end range: a side that fails to parse
                                        // becomes default(DateTime). For example,
                                        // "2019-09-01T00:00:00Z,abc" gives an end of 0001-01-01.
                                        string startDateStr = value.Split(',')[0];
                                        if (!DateTime.TryParse(startDateStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var startDate))
                                        {
                                            startDate = default(DateTime);
                                        }
                                        string endDateStr = value.Split(',')[1];
                                        if (!DateTime.TryParse(endDateStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var endDate))
                                        {
                                            endDate = default(DateTime);
                                        }
                                        filterCondition = Restrictions.And(Restrictions.Ge(Projections.Cast(NHibernateUtil.DateTime,Projections.Property(propertyName)), startDate), Restrictions.Le(Projections.Cast(NHibernateUtil.DateTime,Projections.Property(propertyName)), endDate));
                                        return filterCondition;
                                    }
                                }
                                else
                                {
                                    // Other date operators parse a non-empty value; an empty one
                                    // is passed through for the restriction to handle.
                                    object parseDateValue = null;
                                    if (!value.IsNullOrEmpty())
                                        parseDateValue = DateTime.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind);
                                    else
                                        parseDateValue = value;

                                    filterCondition = ReportHelper.GetRestriction(propertyName, cond, parseDateValue);
                                    return filterCondition;
                                }
                            }
                            else if (validProperty.PropertyType == typeof(bool?))
                            {
                                // Nullable bool list: as in memory, -1 adds an OR with a null
                                // check, so [0,-1] matches false or null.
                                if (condition == (int)ComparisonOperator.IN_LIST || condition == (int)ComparisonOperator.NOT_IN_LIST)
                                {
                                    List<object> inListValues = new List<object>();
                                    bool withEmptyValue = false;
                                    foreach (var valueset in value.ToString().DeserializeFromJson<List<int>>())
                                    {
                                        if (valueset == -1) withEmptyValue = true; else inListValues.Add(Convert.ChangeType(valueset, typeof(bool)));
                                    }
                                    filterCondition = ReportHelper.GetRestriction(propertyName, cond, inListValues.ToArray(), null);
                                    if (withEmptyValue)
                                        filterCondition = Restrictions.Or(filterCondition, ReportHelper.GetRestriction(propertyName, ComparisonOperator.NULL_OR_EMPTY_ARRAY_CHECK, null));
                                }
                                else
                                {
                                    // Scalar: -1 means null, 0 means false, and anything else
                                    // means true.
                                    int boolValueAsInt = (int)Convert.ChangeType(value, typeof(int));
                                    bool? boolValue = true;
                                    if (boolValueAsInt == -1) boolValue = null;
                                    if (boolValueAsInt == 0) boolValue = false;
                                    filterCondition = ReportHelper.GetRestriction(propertyName, cond, boolValue, null);
                                }
                                return filterCondition;
                            }
                            else
                            {
                                // These list operators expect a JSON array in value.
                                if (cond == ComparisonOperator.IN_LIST
                                    || cond == ComparisonOperator.NOT_IN_LIST
                                    || cond == ComparisonOperator.STRICT_IN_LIST
                                    || cond == ComparisonOperator.STRICT_NOT_IN_LIST
                                    || cond == ComparisonOperator.NOTIN_LIST_NO_CASE
                                    || cond == ComparisonOperator.NOT_INLIST_NO_CASE
                                    || cond == ComparisonOperator.STRICT_IN_LIST_INSENSITIVE
                                    || cond == ComparisonOperator.STRICT_NOT_IN_LIST_INSENSITIVE
                                   )
                                {
                                    if (!value.IsNullOrEmpty())
                                    {
                                        object[] values = null;
                                        // Guids are parsed from their string form through the Guid
                                        // TypeConverter, keeping null items null. Other types go
                                        // through Convert.ChangeType to the unwrapped property
                                        // type.
                                        if (propertyType == typeof(System.Guid))
                                        {
                                            values = value.DeserializeFromJson<List<object>>().
                                                Select(x => x == null ? null : System.ComponentModel.TypeDescriptor.GetConverter(typeof(Guid)).ConvertFromString(x.ToString())).ToArray();
                                        }
                                        else
                                        {
                                            values = value.DeserializeFromJson<List<object>>().
                                                Select(x => Convert.ChangeType(x, propertyType)).ToArray();
                                        }
                                        // A null item in an IN_LIST switches the operator to
                                        // NULL_OR_ANYIN_EMPTY_ARRAY_CHECK, with the same values
                                        // passed on.
                                        if (cond == ComparisonOperator.IN_LIST)
                                        {
                                            foreach (object val in values)
                                            {
                                                if (val == null)
                                                {
                                                    cond = ComparisonOperator.NULL_OR_ANYIN_EMPTY_ARRAY_CHECK;
                                                    break;
                                                }
                                            }
                                        }
                                        filterCondition = ReportHelper.GetRestriction(propertyName, cond,
                                            values, null);
                                        return filterCondition;
                                    }
                                    else
                                    {
                                        // An empty value adds no restriction: control leaves the
                                        // switch and null is returned.
                                        Log.Enabled("In and IsNot condition will accept only array, now it received empty/null value so it will not apply to criteria.");
                                    }
                                }
                                else
                                {
                                    if (propertyType == typeof(Guid))
                                    {
                                        // new Guid throws on malformed text; the exception is
                                        // logged and rethrown by the catch below.
                                        Guid guidValue = new Guid(value);
                                        filterCondition = ReportHelper.GetRestriction(propertyName, cond, guidValue, null);
                                        return filterCondition;
                                    }
                                    else if (propertyType == typeof(BitArray) || propertyType == typeof(BitArray128) || propertyType == typeof(BitArray256) || propertyType == typeof(BitArray512))
                                    {
                                        // The bit length comes from the fixed-size type's static
                                        // Length or, for a plain BitArray, from BitArrayLength by
                                        // property name.
                                        int length = 0;
                                        if (propertyType == typeof(BitArray128))
                                        {
                                            length = BitArray128.Length;
                                        }
                                        else if (propertyType == typeof(BitArray256))
                                        {
                                            length = BitArray256.Length;
                                        }
                                        else if (propertyType == typeof(BitArray512))
                                        {
                                            length = BitArray512.Length;
                                        }
                                        else
                                        {
                                            length = BitArrayLength.GetBitArrayLength(propertyName);
                                        }
                                        // The string value is turned by Int64StringToBitString
                                        // into a bit string of that length, and then into a
                                        // BitArray for the restriction.
                                        string value_string = BitArrayUtil.Int64StringToBitString(value, length);
                                        BitArray value_bitarray = Zalmevan.Common.Extensions.BitArrayExtension.StrToBitArray(value_string);

                                        filterCondition = ReportHelper.GetRestriction(propertyName, cond, value_bitarray, null);
                                        return filterCondition;
                                    }
                                    else if (propertyType.IsGenericType && (propertyType.GetGenericTypeDefinition() == typeof(BitArrayEnum<>) || propertyType.GetGenericTypeDefinition() == typeof(BitArrayDynamic<>)))
                                    {
                                        // Generic bit array types expose a static GetLength,
                                        // called here by reflection with no target.
                                        int length = (int)propertyType.GetMethod("GetLength").Invoke(null, null);
                                        BitArray value_bitarray = Zalmevan.Common.Extensions.BitArrayExtension.StrToBitArray(BitArrayUtil.Int64StringToBitString(value, length));
                                        filterCondition = ReportHelper.GetRestriction(propertyName, cond, value_bitarray, null);
                                        return filterCondition;
                                    }
                                    else
                                    {
                                        // Everything else is converted from the string with
                                        // Convert.ChangeType; for an int? property, "42" becomes
                                        // the int 42.
                                        object valueInTargetType = Convert.ChangeType(value, propertyType);

                                        filterCondition = ReportHelper.GetRestriction(propertyName, cond, valueInTargetType, null);
                                        return filterCondition;
                                    }
                                }
                            }
                            break;
                    }

                }
                else
                {
                    Log.Enabled($"CustomFilter Error : property '{id}' not found in type");
                }
            }
            catch (Exception e)
            {
                // Logged with the rule's JSON and then rethrown, so SetCustomFilterCriteria can
                // fall back to its 1=0 restriction.
                Log.Exception(e, reportRule.ToJsonString());
                throw e;
            }
            return null;
        }

        // Combines a list of QueryRule into a single QueryRule
        public static QueryRule CombineQueryRulesListToSingleQueryRule(List<QueryRule> queryRulesList, CriteriaType operation = CriteriaType.AND, bool not = false)
        {
            // The new rule gets the given operator and not flag. Its children sit in a new list
            // holding the same QueryRule objects, so editing a child still affects the caller's
            // rule, but later changes to the input list do not.
            QueryRule queryRule = new QueryRule((int)operation, not);
            List<QueryRule> newList = new List<QueryRule>();
            foreach (QueryRule qR in queryRulesList)
            {
                newList.Add(qR);
            }
            queryRule.expression = newList;

            return queryRule;
        }

        // Converts a list of ReportRules into a single QueryRule
        public static QueryRule CreateQueryRuleFromReportRulesList(List<ReportRule> reportRules, CriteriaType criteriaGroupType = CriteriaType.AND, bool not = false)
        {
            // Each ReportRule becomes a non-negated SIMPLE rule with the ReportRule as its
            // expression, kept in input order under one group of criteriaGroupType.
            QueryRule queryRule = new QueryRule((int)criteriaGroupType, not);

            // Convert ReportRules into QueryRule objects
            List<QueryRule> internalQueryRules = new List<QueryRule>();
            foreach (ReportRule rule in reportRules)
            {
                QueryRule queryrule = new QueryRule((int)CriteriaType.SIMPLE, false);
                queryrule.expression = rule;
                internalQueryRules.Add(queryrule);
            }
            
            // Assign the list of QueryRule objects to QueryRule expression
            queryRule.expression = internalQueryRules;

            return queryRule;
        }

        public static void SplittingObjectNameForConfig(QueryRule queryRule)
        {
            // Rewrites every dotted propertyName in the tree in place; the root expression must be
            // a JArray.
            SplittingObjectNameForConfig((JToken)(JArray)queryRule.expression, queryRule.type);
            Log.Info("ReplaceFullNameWithId - Final: " + queryRule.ToJsonString());
        }

        public static void SplittingObjectNameForConfig(JToken queryRule, int type)
        {
            try
            {
                // Walks the rules recursively. For a SIMPLE expression, a propertyName such as
                // mailboxSettings.timezone becomes propertyName timezone with objectName
                // mailboxSettings. With several dots only the last one splits, so a.b.c gives
                // objectName a.b and propertyName c. Errors are logged and end the walk of the
                // current array.
                if (type == (int)CriteriaType.SIMPLE)
                {
                    Log.Info("ReplaceFullNameWithId: " + queryRule["propertyName"].ToJsonString());
                    string propertyName = (string)queryRule["propertyName"];
                    // Find the last occurrence of the dot
                    int lastIndexOfDot = propertyName.LastIndexOf('.');

                    // Check if a dot was found and the property name contains multiple nested properties
                    if (lastIndexOfDot > 0)
                    {
                        // The lastIndexOfDot > 0 check leaves names without a dot, or with only a
                        // leading dot, unchanged.
                        queryRule["propertyName"] = propertyName.Substring(lastIndexOfDot + 1);
                        queryRule["objectName"] = propertyName.Substring(0, lastIndexOfDot);
                    }
                    return;
                }
                foreach (var qR in (JArray)queryRule)
                {
                    if (type == (int)CriteriaType.AND || type == (int)CriteriaType.OR)
                    {
                        // SIMPLE children pass their expression object, where the split happens.
                        // Group children pass their array, or the child itself when it has no
                        // expression.
                        if ((int)qR["type"] == (int)CriteriaType.SIMPLE)
                        {
                            SplittingObjectNameForConfig(qR["expression"], (int)qR["type"]);
                        }
                        else
                        {
                            if (qR["expression"] != null)
                            {
                                SplittingObjectNameForConfig((JToken)(JArray)qR["expression"], (int)qR["type"]);
                            }
                            else
                            {
                                SplittingObjectNameForConfig(qR, (int)qR["type"]);
                            }
                        }
                    }
                    else if (type == (int)CriteriaType.SIMPLE)
                    {
                        Log.Info("ReplaceFullNameWithId - 2: " + queryRule["propertyName"].ToJsonString());
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }


        // Converts a list of ReportRules into a single QueryRule
        public static QueryRule CreateQueryRuleFromReportRuleDictionaryList(List<Dictionary<string, object>> reportRules, CriteriaType criteriaGroupType = CriteriaType.AND, bool not = false)
        {
            // Same as CreateQueryRuleFromReportRulesList, except that each SIMPLE rule holds a
            // dictionary of rule fields.
            QueryRule queryRule = new QueryRule((int)criteriaGroupType, not);

            // Convert ReportRules into QueryRule objects
            List<QueryRule> internalQueryRules = new List<QueryRule>();
            foreach (Dictionary<string, object> rule in reportRules)
            {
                QueryRule queryrule = new QueryRule((int)CriteriaType.SIMPLE, false);
                queryrule.expression = rule;
                internalQueryRules.Add(queryrule);
            }

            // Assign the list of QueryRule objects to QueryRule expression
            queryRule.expression = internalQueryRules;

            return queryRule;
        }



        public static bool CompareQueryRules(QueryRule queryRule1, QueryRule queryRule2)
        {


            // Structural equality of two rule trees: two nulls are equal; after that, type, the
            // presence of an expression, and not must match. Groups compare their arrays position
            // by position, so [A,B] and [B,A] differ. Leaves match on the JSON text of id,
            // condition and value only, and nested groups recurse. A SIMPLE root is decided by the
            // checks before the array walk.
            if (queryRule1 == null && queryRule2 == null)
                return true;

            // If one of the QueryRules is null, they are not equal
            if (queryRule1 == null || queryRule2 == null)
                return false;

            // Compare type
            if (queryRule1.type != queryRule2.type)
                return false;

            // Compare expression recursively (if needed)
            if (queryRule1.expression == null && queryRule2.expression == null)
            {
                return true;
            }
                

            if (queryRule1.expression == null || queryRule2.expression == null)
            {
                return false;
            }

            if (queryRule1.not != queryRule2.not)
                return false;

            if (queryRule1.type != (int)CriteriaType.SIMPLE)
            {
                JArray expressionArray1 = (JArray)queryRule1.expression;
                JArray expressionArray2 = (JArray)queryRule2.expression;

                if (expressionArray1.Count != expressionArray2.Count)
                {
                    return false;
                }

                for (int i = 0; i < expressionArray1.Count; i++)
                {
                    JToken internalQueryRule1 = expressionArray1[i];
                    JToken internalQueryRule2 = expressionArray2[i];
                    // Both children are leaves.
                    if (!(internalQueryRule1["expression"] is JArray) && !(internalQueryRule2["expression"] is JArray))
                    {
                        if (internalQueryRule1["expression"]["id"].ToJsonString() != internalQueryRule2["expression"]["id"].ToJsonString()
                            || internalQueryRule1["expression"]["condition"].ToJsonString() != internalQueryRule2["expression"]["condition"].ToJsonString()
                            || internalQueryRule1["expression"]["value"].ToJsonString() != internalQueryRule2["expression"]["value"].ToJsonString())
                        {
                            return false;
                        }
                        continue;
                    }
                    else if (!((internalQueryRule1["expression"] is JArray) && (internalQueryRule2["expression"] is JArray)))
                    {
                        return false;
                    }
                    // Child groups are wrapped in new QueryRule objects so the same checks run on
                    // them. Each child needs a not key for the bool cast.
                    if (!CompareQueryRules(new QueryRule((int)internalQueryRule1["type"], internalQueryRule1["expression"], (bool)internalQueryRule1["not"]),
                        new QueryRule() { type = (int)internalQueryRule2["type"], expression = internalQueryRule2["expression"], not = (bool)internalQueryRule2["not"] }))
                    {
                        return false;
                    }
                }
            }
            return true; // Both QueryRule objects are equal
        }

        public static void RemoveSpecificSimpleRules(QueryRule queryRule, Func<JToken, bool> shouldRemove)
        {
            // Prunes the tree in place, deleting SIMPLE rules for which shouldRemove returns true;
            // the root expression must be a JArray.
            RemoveSpecificSimpleRules((JToken)(JArray)queryRule.expression, queryRule.type, shouldRemove);
        }


        public static void RemoveSpecificSimpleRules(JToken queryRule, int type, Func<JToken, bool> shouldRemove)
        {
            try
            {
                // Recursive worker that iterates backwards, so RemoveAt shifts only entries
                // already visited. With [A,B,C], removing C and then B keeps A's index valid.
                // Groups left empty by pruning are removed as well, though the root array itself
                // is kept. Exceptions are logged and end the pruning of the current array.
                JArray jsonQueryRules = queryRule as JArray;
                if (jsonQueryRules == null) return;
                for (int i = jsonQueryRules.Count - 1; i >= 0; i--)
                {
                    JToken qR = jsonQueryRules[i];
                    int qRType = (int)qR["type"];

                    JToken expressionToken = qR["expression"];
                    if (qRType == (int)CriteriaType.SIMPLE)
                    {
                        // shouldRemove sees the leaf's expression object, not the rule that wraps
                        // it.
                        if (shouldRemove(expressionToken))
                        {
                            jsonQueryRules.RemoveAt(i);
                            continue;
                        }
                    }

                    // Group children recurse with their own type. For [A, group[B]] where B
                    // matches, the inner group empties and is dropped, leaving [A].
                    if (expressionToken is JArray)
                    {
                        RemoveSpecificSimpleRules((JToken)(JArray)expressionToken, qRType, shouldRemove);
                        if (!(((JArray)expressionToken).Any()))
                        {
                            Log.Info("Removing Empty Group: " + qR.ToJsonString());
                            jsonQueryRules.RemoveAt(i);
                        }
                    }
                    else if (expressionToken != null)
                    {
                        // A non-array expression recurses but returns at once, since only JArray
                        // input is processed.
                        RemoveSpecificSimpleRules(expressionToken, qRType, shouldRemove);
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }


        // Function to recursively collect all ReportRule objects from QueryRule
        public static List<ReportRule> GetAllReportRules(QueryRule queryRule)
        {
            // Collects leaf rules depth-first in document order; the root expression must be a
            // JArray.
            List<ReportRule> reportRules = new List<ReportRule>();
            CollectReportRules((JArray)queryRule.expression, queryRule.type, reportRules);
            return reportRules;
        }

        // Helper method to collect ReportRules recursively
        private static void CollectReportRules(JToken queryRule, int type, List<ReportRule> reportRules)
        {
            try
            {
                // Non-array tokens, such as a leaf's expression object, end the recursion.
                JArray jsonQueryRules = queryRule as JArray;
                if (jsonQueryRules == null) return;
                for (int i = 0; i < jsonQueryRules.Count; i++)
                {
                    JToken qR = jsonQueryRules[i];
                    int qRType = (int)qR["type"];
                    JToken expressionToken = qR["expression"];

                    if (qRType == (int)CriteriaType.SIMPLE)
                    {
                        try
                        {
                            // A leaf that fails to deserialize is logged and skipped, so the
                            // remaining leaves are still collected.
                            var deserializedRule = expressionToken?.ToObject<ReportRule>();
                            if (deserializedRule != null)
                            {
                                reportRules.Add(deserializedRule);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Exception(ex, "Failed to deserialize ReportRule: " + qR["expression"].ToJsonString());
                        }
                    }

                    if (expressionToken is JArray)
                    {
                        CollectReportRules((JToken)(JArray)expressionToken, qRType, reportRules);
                    }
                    else if (expressionToken != null)
                    {
                        CollectReportRules(expressionToken, qRType, reportRules);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

    }
}
