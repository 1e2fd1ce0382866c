/*
 * Defines report filter rules, each holding an attribute id, an operator code and a value kept as
 * text, and tests objects against them. It also has static helpers that read report ids out of
 * links and pick a small set of reports covering the interlinked attributes. Rules are built from
 * a type and property name through AttributesCache. Satisfies finds the property by name, or by id
 * when no name is set, and reads it through cached property descriptors. It then parses the stored
 * text as the property's type and applies the operator. UpdateValueByMask can first fill the value
 * from another object, and it clears the mask so this happens once per rule.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;
using Newtonsoft.Json;
using BitArrayCustomUserType = Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    public class InterLinkReturnClass
    {
        public object interLinks {get;set;}
        public bool returnValue {get;set;}
        public bool isValueModified {get;set;}
    }
    public class TestingHelper {
        /// <summary>
        /// Picks the id by its position among the '/'-separated parts. A "report-group" link uses
        /// the ninth part, a "reportboard" link the eighth, and any other link the third. For
        /// example "/reports/42" splits into "", "reports", "42", giving 42. A part that is missing
        /// or not numeric throws.
        /// </summary>
        public static int GetReportIdFromLink(string url){
            int value=0;
            if(url.Contains("report-group")){
                value  = int.Parse(url.Split('/')[8]);
            }
            else if(url.Contains("reportboard")){
                value  = int.Parse(url.Split('/')[7]);
            }
            else value  = int.Parse(url.Split('/')[2]);
            return value;
        }
        /// <summary>
        /// Appends to the caller's list, which must already exist, and never clears it. The output
        /// follows the order of selectedReportId, and within each id the order of urls. A url whose
        /// id appears twice in selectedReportId is added twice.
        /// </summary>
        public static void LoadReportBasedonReportId(List<string> urls,List<int>selectedReportId,ref List<string>finalReport){
            foreach(int selReportId in selectedReportId) {
                foreach(string url in urls){
                    int id = GetReportIdFromLink(url);
                    if(id==selReportId){
                        finalReport.Add(url);
                    }
                }
            }
        }

        /// <summary>
        /// Greedy set cover. The targets are the ids of attributes in persistentModel that have
        /// non-empty interLinks. Each pass takes the report whose attribute list holds the most
        /// targets still uncovered. For example, with targets {1,2,3}, report 10 covering {1,2} and
        /// report 20 covering {3}, pass one picks 10 and pass two picks 20. finalReport is replaced
        /// by the chosen ids in set order.
        /// </summary>
        public static void LoadBestReport(string persistentModel,List<string> reports, ref List<int> finalReport) {
            List<int> intreportlist=new();
            foreach (var report in reports) {
                int id=GetReportIdFromLink(report);
                intreportlist.Add(id);
            }
            Dictionary<long, Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes> attrToCompareById =
                AttributesCache.GetAttributesesByIdMap(persistentModel);
            // The JSON round trip turns the int attribute ids into a set of longs so they match
            // the long lists from LoadInterLinkForReport.
            var interLinkAttrIdList = attrToCompareById.Values.Where(attribute => !attribute.interLinks.IsNullOrEmpty())
				    .Select(attribute => attribute.attributeId).ToList().ToJsonString().DeserializeFromJson<HashSet<long>>(true, false);
                
            HashSet <long> remainingLinks = new HashSet<long>(interLinkAttrIdList);
            HashSet<int> selectedReports = new HashSet<int>();
            HashSet<int> remainingReports = new HashSet<int>(intreportlist);
            // Iteratively select reports that cover the most uncovered links
            while (remainingLinks.Count > 0) {
                int bestReportId = 0;
                int maxNewLinksCovered = 0;
                
                // Find the report that covers the most uncovered links
                foreach (int reportId in remainingReports) {
                    List<long> interLinks = new List<long>();
                    LoadInterLinkForReport(reportId, ref interLinks);
                    
                    // Count how many previously uncovered links this report covers
                    int newLinksCovered = interLinks.Count(link => remainingLinks.Contains(link));
                    
                    // Needs a strictly larger count, so on a tie the report met first in set order
                    // is kept.
                    if (newLinksCovered > maxNewLinksCovered) {
                        maxNewLinksCovered = newLinksCovered;
                        bestReportId = reportId;
                    }
                }
                
                // If no report covers any new links, stop
                if (bestReportId <= 0)
                    break;
                
                // Add the best report to our selection
                List<long> bestReportLinks = new List<long>();
                // The list is loaded again here because the loop above keeps only the best count,
                // not that report's list.
                LoadInterLinkForReport(bestReportId, ref bestReportLinks);
                selectedReports.Add(bestReportId);

                // Remove these links from our remaining set
                foreach (long link in bestReportLinks) {
                    remainingLinks.Remove(link);
                }
                
                // Dropping the picked report stops it being counted in later passes.
                remainingReports.Remove(bestReportId);
                
            }
            finalReport = selectedReports.ToList();
        }

        /// <summary>
        /// Appends the ids of every attribute in the report's model, except those in the report's
        /// entry of ReportAttributesConstraintCache. An unknown report id adds nothing. The list is
        /// appended to, not replaced.
        /// </summary>
        public static void LoadInterLinkForReport (int reportId, ref List<long> interLinkAttributes) {
            ReportConfig report = ReportConfigCache.Get(reportId);
			if (report != null) {

				string persistentModel = report.persistentModel;

				Dictionary<long, Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes> attrToCompareById =
					AttributesCache.GetAttributesesByIdMap(persistentModel);

				List<long> interLinksJustForHours = new List<long>();
				// With no entry for the report, the exclusion list stays empty and every attribute
				// is kept.
				if(ReportAttributesConstraintCache.items.ContainsKey(reportId))
                    interLinksJustForHours = ReportAttributesConstraintCache.items[reportId].ToJsonString().DeserializeFromJson<List<long>>(true, false);
				foreach (KeyValuePair<long, Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes> keyAttributesPair in attrToCompareById) {
                    if(interLinksJustForHours.IsNullOrEmpty() || !interLinksJustForHours.Contains(keyAttributesPair.Value.attributeId))
                        interLinkAttributes.Add(keyAttributesPair.Value.attributeId);
				}
			}
        }

        /// <summary>
        /// Returns the ids of the report model's attributes that have non-empty interLinks. It
        /// returns null when the report is not in the cache, or when any step throws, in which case
        /// the error is logged first.
        /// </summary>
        public static List<int>? GetInterLinkAttributesForReportId (int reportId) {
            try {
                ReportConfig? report = ReportConfigCache.Get(reportId);
                if(report==null)return null;
                string persistentModel = report.persistentModel;

                Dictionary<long, Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes> attrToCompareById =
                    AttributesCache.GetAttributesesByIdMap(persistentModel);
                List<int> interLinkAttrIdList = attrToCompareById.Values.Where(attribute => !attribute.interLinks.IsNullOrEmpty())
                    .Select(attribute => attribute.attributeId).ToList();
                return interLinkAttrIdList;
            }
            catch (Exception ex) {
                Log.Exception(ex);
                return null;
            }
        }
    }
    public partial class ReportRule
    {
        /// <summary>
        /// A single rule with this condition takes the first bucket that passes instead of summing them.
        /// </summary>
        public static class Condition
        {
            /// <summary>
            /// The operator value stored as an int, so it can be compared directly with a rule's
            /// condition field.
            /// </summary>
            public const int GroupByAll = (int)Zalmevan.Common.Constants.ComparisonOperator.GroupByAll;
        }

        /// <summary>
        /// Handles on the open generic factories; CreateWithType closes Create over a Type that is
        /// known only at run time.
        /// </summary>
        public static readonly MethodInfo CreateMethodInfo =
            typeof(ReportRule).GetMethod("Create", BindingFlags.Static | BindingFlags.Public);

        public static readonly MethodInfo CreateRuleToStoreMethodInfo =
            typeof(ReportRule).GetMethod("CreateRuleToStore", BindingFlags.Static | BindingFlags.Public);
        /// <summary>
        /// Selects the three-parameter Enumerable.Contains overload (source, item, comparer). With
        /// a null comparer it uses default equality.
        /// </summary>
        private static MethodInfo ContainsMethodInfo = typeof(Enumerable).GetMethods().Where(method =>
            method.Name == nameof(Enumerable.Contains) && method.GetParameters().Count() == 3).First();

        Zalmevan.Common.Constants.ComparisonOperator[] OpsOnlyCheckObjValue = new [] {
            ComparisonOperator.IsNotNull
		};
        /// <summary>
        /// The attribute id from AttributesCache. Satisfies uses it to find the property name when
        /// propertyName is empty.
        /// </summary>
        public int id {set;get;}
        /// <summary>
        /// A ComparisonOperator value stored as an int.
        /// </summary>
        public int condition {set;get;}
        /// <summary>
        /// The operand as text; ReadValueAs or a JSON reader turns it back into the property's
        /// type.
        /// </summary>
        public string value {set;get;}
        /// <summary>
        /// Name of a property on another object whose value UpdateValueByMask copies into value.
        /// </summary>
        public string valueMask {set;get;}
        public string displayValue {set;get;}
        public string propertyName {set;get;}
        public string objectName {set;get;}
        public string valuePropertyName {set;get;}
        /// <summary>
        /// Create catches its own exceptions, so a failure here comes back as null, not as an
        /// exception.
        /// </summary>
        public static ReportRule CreateWithType(Type type, string propertyName, Zalmevan.Common.Constants.ComparisonOperator condition, object value)
        {
            return (ReportRule)CreateMethodInfo.MakeGenericMethod(type).Invoke(null, new [] {propertyName,
                condition, value});
        }
        /// <summary>
        /// Returns null, after logging, when the attribute lookup or the conversion throws. A null
        /// value with ArrayEquals or NotContains is one such case, since GetType is called on it.
        /// </summary>
        public static ReportRule Create<T>(string propertyName, Zalmevan.Common.Constants.ComparisonOperator condition, object value) {
            Log.GetParamInfo(new object[] { propertyName, condition, value });
            try {
                int id = AttributesCache.GetAttributeInfo(typeof(T).FullName, propertyName).attributeId;
                // For ArrayEquals and NotContains a non-string value is stored as JSON, such as an
                // int array becoming a JSON array. Every other value is stored with ToString.
                var rule = new ReportRule()
                {
                    id = id,
                    condition = (int)condition,
                    value = condition.EqualsAnyOf(ComparisonOperator.ArrayEquals, ComparisonOperator.NotContains) && value.GetType() != typeof(string) ? value.ToJsonString() : value?.ToString()
                };
                return rule;
            }
            catch (Exception ex) {
                Log.Exception(ex, Log.GetParamInfo(new object[] { propertyName, condition, value }));
                return null;
            }
            
        }
        public static Boolean IsDateTimeInput(string inputType) {
            if(inputType ==  Configurations.Attributes.Attributes.DateTimeInputTypeName || inputType ==  Configurations.Attributes.Attributes.DateTime2DaysDelayInputTypeName
            || inputType == Configurations.Attributes.Attributes.DateTimeFutureOptionsInputTypeName)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Like Create, but for date-time input types it first writes the value in the "o"
        /// round-trip format, which ReadValueAs later parses with RoundtripKind. A value that is
        /// not formattable, such as a string, passes through unchanged. Only ArrayEquals stores
        /// JSON here.
        /// </summary>
        public static ReportRule CreateRuleToStore<T>(string propertyName, Zalmevan.Common.Constants.ComparisonOperator condition, object value) {
            Log.GetParamInfo(new object[] { propertyName, condition, value });
            try {
                var attr = AttributesCache.GetAttributeInfo(typeof(T).FullName, propertyName);
                int id = attr.attributeId;
                if(IsDateTimeInput(attr.inputType))
                {
                    value = $"{value:o}";
                }
                var rule = new ReportRule()
                {
                    id = id,
                    condition = (int)condition,
                    value = condition == ComparisonOperator.ArrayEquals ? value.ToJsonString() : value?.ToString()
                };
                return rule;
            }
            catch (Exception ex) {
                Log.Exception(ex, Log.GetParamInfo(new object[] { propertyName, condition, value }));
                return null;
            }
            
        }
        /// <summary>
        /// Leaves propertyName empty, so Satisfies looks the name up from id.
        /// </summary>
        public static ReportRule CreateReportRule(int id, int condition, string value)
		{
			return new ReportRule { id = id, condition = condition, value = value };
		}
        /// <summary>
        /// Chooses the default operator for filtering an attribute. An empty filter on a text-input
        /// or ps-ds input, or on a "date-time" data type, gives IsNotNull. Otherwise the data type
        /// is looked up first and the input type second, and Equal is the fallback. For example
        /// data type "bit-mask" gives BitWiseAndOnValuesNotEmpty. An unknown data type with input
        /// "ps-ds" and a non-empty filter gives Equal.
        /// </summary>
        public static ComparisonOperator GetEqualConditionByDataType(Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes attribute, string filterValue) {
            string dataType = attribute.dataType;
            string inputType = attribute.inputType;
            Dictionary<string, int> cond = new Dictionary<string, int>{{ "string", (int) ComparisonOperator.Equal },
                                                                        {"int", (int) ComparisonOperator.Equal }, 
                                                                        {"guid", (int) ComparisonOperator.Equal }, 
                                                                        {"guid-input", (int) ComparisonOperator.Equal }, 
                                                                        {"bool", (int) ComparisonOperator.Equal }, 
                                                                        {"bit-mask", (int) ComparisonOperator.BitWiseAndOnValuesNotEmpty  }, 
                                                                        {"bit-mask-long", (int) ComparisonOperator.BitWiseAndOnValuesNotEmpty }, 
                                                                        {"bit-mask-bitarray", (int) ComparisonOperator.BitWiseAndOnValuesNotEmpty }, 
                                                                        {"datetime", (int) ComparisonOperator.DateRange }, 
                                                                        {"datetime-local", (int) ComparisonOperator.DateRange },
                                                                        {"ps-enums", (int) ComparisonOperator.Equal},
                                                                        {"ps-ds", (int) ComparisonOperator.Equal},
                                                                    }; 
            try{
                if(filterValue.IsNullOrEmpty()){
                    if(inputType == "text-input" || inputType == "ps-ds" || dataType == "date-time"){
                        return ComparisonOperator.IsNotNull;
                    }
                }
                if(cond.ContainsKey(dataType)){
                    return (ComparisonOperator) cond[dataType];
                }
                if(cond.ContainsKey(inputType)){
                    return (ComparisonOperator) cond[inputType];
                }
                return ComparisonOperator.Equal;
            }
            catch(Exception){
                return ComparisonOperator.Equal;
            }
        }

	/// <summary>
	/// obj must not be null. The name found from id is stored in propertyName, so later calls skip
	/// the attribute lookup. This overload has no try block of its own, so only errors inside the
	/// two-argument overload are caught and logged.
	/// </summary>
	public bool Satisfies(object obj)
		{
			Type objType = obj.GetType();

			if (propertyName.IsNullOrEmpty())
				propertyName = AttributesCache.GetAttributeInfo(objType.FullName, id).attributeName;

			PropertyDescriptorCollection props = PropertyDescriptorCollectionCache.Get(objType);
			Type propertyType = props[propertyName].PropertyType;
			object objValue = props[propertyName].GetValue(obj);

			return Satisfies(objValue, propertyType);
		}

		/// <summary>
		/// Whether objValue, a value of propertyType, meets this rule. The rule's value is read as
		/// the property's type; list operators read it as a JSON array and bit-array wrappers are
		/// compared bit by bit. A value that can't be read, and an operator not handled here, fail.
		/// </summary>
		public bool Satisfies(object objValue, Type propertyType)
		{
			ComparisonOperator operation = (ComparisonOperator)condition;
			try
			{
				// Bit-array wrappers are checked before any operator. IsNull and the other null
				// operators therefore also go to CompareBitArrays, which fails them through its
				// default branch.
				if (typeof(Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers.BitArrayX).IsAssignableFrom(propertyType))
					return CompareBitArrays(objValue, value, operation);

				// Null and empty tests are answered from objValue alone. Empty means a ToString of
				// length zero.
				switch (operation)
				{
					case ComparisonOperator.IsNull:
						return objValue == null;
					case ComparisonOperator.IsNotNull:
						return objValue != null;
					case ComparisonOperator.IsEmpty:
						return objValue == null || objValue.ToString().Length == 0;
					case ComparisonOperator.IsNotEmpty:
						return objValue != null && objValue.ToString().Length > 0;
				}

				// A missing value meets only the negative operators.
				if (objValue == null)
					return operation.EqualsAnyOf(ComparisonOperator.NotEqual, ComparisonOperator.NotEquals, ComparisonOperator.NotEqualInSensitive,
						ComparisonOperator.NotContains, ComparisonOperator.NotContainsInSensitive, ComparisonOperator.NotIn,
						ComparisonOperator.NotInInsensitive, ComparisonOperator.NotEndsWith, ComparisonOperator.IsNot);

				// Unwraps Nullable<T>, so an int? property reads the rule value as int.
				Type type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
				string text = objValue.ToString();
				switch (operation)
				{
					// value is read as a JSON array of the property type. For example "[1,2,3]"
					// against objValue 2 gives true.
					case ComparisonOperator.IN:
						return Contains(type, value, objValue);
					case ComparisonOperator.NotIn:
						return !Contains(type, value, objValue);
					// The list is read as strings and compared with the object's text, ignoring
					// case.
					case ComparisonOperator.InInsensitive:
						return Contains(typeof(string), value, text, StringComparer.OrdinalIgnoreCase);
					case ComparisonOperator.NotInInsensitive:
						return !Contains(typeof(string), value, text, StringComparer.OrdinalIgnoreCase);
					// A null rule value acts as "", so Contains and StartsWith pass and the Not
					// forms fail.
					case ComparisonOperator.Contains:
						return text.Contains(value ?? "", StringComparison.Ordinal);
					case ComparisonOperator.ContainsInSensitive:
						return text.Contains(value ?? "", StringComparison.OrdinalIgnoreCase);
					case ComparisonOperator.NotContains:
						return !text.Contains(value ?? "", StringComparison.Ordinal);
					case ComparisonOperator.NotContainsInSensitive:
						return !text.Contains(value ?? "", StringComparison.OrdinalIgnoreCase);
					case ComparisonOperator.StartsWith:
						return text.StartsWith(value ?? "", StringComparison.Ordinal);
					case ComparisonOperator.StartsWithInSensitive:
						return text.StartsWith(value ?? "", StringComparison.OrdinalIgnoreCase);
					case ComparisonOperator.EndsWith:
						return text.EndsWith(value ?? "", StringComparison.Ordinal);
					case ComparisonOperator.EndsWithInSensitive:
						return text.EndsWith(value ?? "", StringComparison.OrdinalIgnoreCase);
					case ComparisonOperator.NotEndsWith:
						return !text.EndsWith(value ?? "", StringComparison.Ordinal);
					case ComparisonOperator.EqualInSensitive:
						return string.Equals(text, value, StringComparison.OrdinalIgnoreCase);
					case ComparisonOperator.NotEqualInSensitive:
						return !string.Equals(text, value, StringComparison.OrdinalIgnoreCase);
				}

				// A JSON list (the tracking rules' object ids) is equalled by any of its members.
				if (operation == ComparisonOperator.Equal && value != null && value.TrimStart().StartsWith("["))
					return Contains(type, value, objValue);
				// Parse failures throw and land in the catch below, so the rule fails.
				object ruleValue = ReadValueAs(type);
				switch (operation)
				{
					case ComparisonOperator.Equal:
					case ComparisonOperator.Is:
						// object.Equals on the boxed values. For example an int property 5 and
						// value "5" read as int 5 are equal.
						return Equals(objValue, ruleValue);
					case ComparisonOperator.NotEqual:
					case ComparisonOperator.NotEquals:
					case ComparisonOperator.IsNot:
						return !Equals(objValue, ruleValue);
					case ComparisonOperator.GreaterThan:
						// Both sides have the same type after ReadValueAs. For example objValue 7
						// against value "5" gives 7 > 5, so GreaterThan is true.
						return Comparer.Default.Compare(objValue, ruleValue) > 0;
					case ComparisonOperator.GreaterThanEqual:
						return Comparer.Default.Compare(objValue, ruleValue) >= 0;
					case ComparisonOperator.LessThan:
						return Comparer.Default.Compare(objValue, ruleValue) < 0;
					case ComparisonOperator.LessThanEqual:
						return Comparer.Default.Compare(objValue, ruleValue) <= 0;
					default:
						return false;
				}
			}
			catch (Exception ex)
			{
				Log.Exception(ex, $"rule id:{id} condition:{condition} value:{value}");
				return false;
			}
		}

		/// <summary>
		/// The rule's value as the given type: enums by number or name, dates in round-trip form.
		/// </summary>
		private object ReadValueAs(Type type)
		{
			if (value == null)
				return null;
			if (type == typeof(string))
				return value;
			// A numeric string is taken as the enum's number, for example "3"; any other text is
			// parsed as a name, ignoring case.
			if (type.IsEnum)
				return long.TryParse(value, out long number) ? Enum.ToObject(type, number) : Enum.Parse(type, value, true);
			if (type == typeof(Guid))
				return Guid.Parse(value);
			if (type == typeof(DateTime))
				return DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
			// The invariant culture makes "1.5" read as 1.5 for a double on any machine locale.
			return Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Order-insensitive match of two rule lists. The counts must be equal, and each left rule
		/// must pair with a distinct right rule. A pair needs the same id and condition, the same
		/// number of split values, and every right value present on the left. Two empty lists
		/// return true.
		/// </summary>
		public static bool CompareReportRuleLists(List<ReportRule> lhsReportRules, List<ReportRule> rhsReportRules, ReportConfig reportInfo)
		{
			var rulesInfoBool = false;
			ReportRule ruleToRemove = new ReportRule();

			// The right list is cloned so that removing matched rules does not change the caller's
			// list.
			List<ReportRule> rhsRuleToWhereUsedInLhs = rhsReportRules.CloneByJson();

			if (rhsRuleToWhereUsedInLhs.Count == lhsReportRules.Count)
			{
				rulesInfoBool = true;

				foreach (ReportRule ruleInLhs in lhsReportRules)
				{
					// Reset for each left rule; it becomes true only when some right rule matches
					// it.
					rulesInfoBool = false;
					Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes attribute = AttributesCache.GetAttributeObj(ruleInLhs.id);

					List<object> ruleInLhsValueAsList = IntermediateViewGenerator.SplitStringToListOfObject(ruleInLhs.value);

					foreach (ReportRule ruleInRhs in rhsRuleToWhereUsedInLhs)
					{

						if (ruleInLhs.id == ruleInRhs.id && ruleInLhs.condition == ruleInRhs.condition)
						{
							List<object> ruleInRhsValueAsList = IntermediateViewGenerator.SplitStringToListOfObject(ruleInRhs.value);

							if (ruleInLhsValueAsList.Count == ruleInRhsValueAsList.Count)
							{
								rulesInfoBool = true;
								foreach (var rhsValue in ruleInRhsValueAsList)
								{
									if (!ruleInLhsValueAsList.Contains(rhsValue))
									{
										rulesInfoBool = false;
										break;
									}
								}
							}
						}

						if (rulesInfoBool)
						{
							ruleToRemove = ruleInRhs;
							break;
						}
					}

					// One unmatched left rule decides the result, so the remaining rules are
					// skipped.
					if (!rulesInfoBool)
					{
						break;
					}
					// Removing the matched right rule lets each right rule pair only once when two
					// left rules are alike.
					rhsRuleToWhereUsedInLhs.Remove(ruleToRemove);
				}
			}

			return rulesInfoBool;
		}

		/// <summary>
		/// A string in values is read as a JSON array of type; anything else goes through
		/// Convert.ChangeType to IEnumerable of type. Then Enumerable.Contains of that type is
		/// called with objValue and the optional comparer, so objValue must be of that type.
		/// </summary>
		private static bool Contains(Type type, object values, object objValue, object comparer = null)
		{
			Type typeGenEnumType = typeof(IEnumerable<>).MakeGenericType(type);

			values = values.GetType() == typeof(string) ? (values as string).DeserializeFromJsonUsingType(typeGenEnumType, true, false) : Convert.ChangeType(values, typeGenEnumType);

			return (bool)GenericUtil.InvokeGenericMethod(ContainsMethodInfo, type, null, new [] { values, objValue, comparer });
		}

		/// <summary>
		/// An all-false array with the bit length registered for the wrapper type, used to test for
		/// no common bits.
		/// </summary>
		private static BitArray ZeroBitArray(Type type) =>
			new BitArray(BitArrayCustomUserType.BitArrayLength.GetBitArrayLength(type.AssemblyQualifiedName));

		private static bool CompareBitArrays(object objValue, object ruleValue, ComparisonOperator operation)
		{
			if (objValue == null)
				return false;

			Type objValueType = objValue.GetType();
			// The wrapper's bits are read through its "bitArray" property by reflection. A wrapper
			// with no bits fails every operator.
			BitArray bitArray = (BitArray)objValue.GetType().GetProperty("bitArray").GetValue(objValue);

			if (bitArray == null)
				return false;

			// BitArray.And and Or change the array they are called on. The copy keeps the object's
			// own bits unchanged.
			BitArray bitArrayCloned = new BitArray(bitArray);

			// The rule value holds a 64-bit integer as text. It is expanded to a bit string of the
			// wrapper's length and then to a BitArray.
			BitArray matchingBitStr = BitArrayUtil.Int64StringToBitString((string)ruleValue, BitArrayCustomUserType.BitArrayLength.GetBitArrayLength(objValueType.AssemblyQualifiedName)).StrToBitArray();

			switch (operation)

			{
				case ComparisonOperator.Equal:
					return bitArrayCloned.CheckBitArrayEquality(matchingBitStr);
				case ComparisonOperator.NotEquals:
					return !bitArrayCloned.CheckBitArrayEquality(matchingBitStr);
				case ComparisonOperator.BitWiseAndOnObjValue:
					// True when every rule bit is set in the object. For example object 1101 AND
					// rule 0101 gives 0101, which equals the rule.
					return bitArrayCloned.And(matchingBitStr).CheckBitArrayEquality(matchingBitStr);
				case ComparisonOperator.BitWiseOrOnObjValue:
					// True when the object has no bits outside the rule, because OR adds nothing
					// to the rule only then.
					return bitArrayCloned.Or(matchingBitStr).CheckBitArrayEquality(matchingBitStr);
				case ComparisonOperator.BitWiseAndOnValuesNotEmpty:
					// True when the object and the rule share at least one set bit.
					return !bitArrayCloned.And(matchingBitStr).CheckBitArrayEquality(ZeroBitArray(objValueType));
				case ComparisonOperator.BitWiseAndOnValuesMustMatch:
					return bitArrayCloned.And(matchingBitStr).CheckBitArrayEquality(matchingBitStr);
				case ComparisonOperator.BitWiseAndOnValueNotMatch:
					return !bitArrayCloned.And(matchingBitStr).CheckBitArrayEquality(matchingBitStr);
				case ComparisonOperator.BitWiseAndOnValuesIsEmpty:
					// True when the object and the rule share no set bit.
					return bitArrayCloned.And(matchingBitStr).CheckBitArrayEquality(ZeroBitArray(objValueType));
				default:
					return false;
			}
		}
		/// <summary>
		/// Copies the property named by valueMask from sourceObject into value as text. Nothing
		/// happens when either is missing. With descriptors given, a name they lack sets value to
		/// null; without them, a missing property leaves value unchanged.
		/// </summary>
		public void UpdateValueByMask(object sourceObject, PropertyDescriptorCollection objectProps = null) {
			if (sourceObject == null || string.IsNullOrEmpty(valueMask))
				return;

			if (objectProps != null)
				value = objectProps[valueMask]?.GetValue(sourceObject)?.ToString();
			else
			{
				PropertyInfo prop = sourceObject?.GetType().GetProperty(valueMask);
				if (prop != null)
				{
					value = prop.GetValue(sourceObject)?.ToString();
				}
			}

			// With no value to compare, Equal and Contains become IsNull. For example an Equal
			// rule whose masked property is null then matches objects where the property is null.
			if (value == null)
			{
				object conditionEnum = Enum.Parse(typeof(ComparisonOperator), condition.ToString());
				if (conditionEnum.EqualsAnyOf(ComparisonOperator.Equal, ComparisonOperator.Contains)) condition = (int)ComparisonOperator.IsNull;
			}

			// Clearing the mask makes later calls do nothing, so the value is filled only once for
			// this rule.
			valueMask = null;
		}
		/// <summary>
		/// Returns the named property of sourceObject as text, or null when the type has no such
		/// property. sourceObject must not be null.
		/// </summary>
		public static object GetValueByMask(string  valueMask, object sourceObject ) {
		
			PropertyInfo prop = sourceObject.GetType().GetProperty(valueMask);
				
			if (prop != null)
			{
				return  prop.GetValue(sourceObject).ToString();
			}
			return null;
		}

		/// <summary>
		/// All rules must pass; evaluation stops at the first failure, and an empty set passes.
		/// </summary>
		public static bool Satisfies(IEnumerable<ReportRule> rules, object obj)
		{
			foreach (ReportRule pair in rules) if (!pair.Satisfies(obj)) return false;
			return true;
		}
		/// <summary>
		/// Lazy: each enumeration tests the rules again against obj.
		/// </summary>
		public static IEnumerable<ReportRule> GetSatisfyingRules(IEnumerable<ReportRule> rules, object obj)
		{
			foreach (ReportRule rule in rules) if(rule.Satisfies(obj)) yield return rule;
		}
    }
}
