using Zalmevan.Common.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Zalmevan.Common.Constants
{
	/// <summary>
	/// Values are stored and matched by number; gaps such as 36 to 40 are unused and new members
	/// should keep existing numbers unchanged.
	/// </summary>
	public enum ComparisonOperator
	{
		/// <summary>
		/// EQUAL=
		/// </summary>
		[Description("EQUAL")]
		[ComparisonOperatorMeta(Name = "Is Equal")]
		Equal = 0,

		/// <summary>
		/// NOT EQUAL or !=
		/// </summary>
		[Description("NOT EQUAL")]
		[ComparisonOperatorMeta(Name = "Is Not Equal")]
		NotEqual = 1,

		/// <summary>
		/// GREATER THAN>
		/// </summary>
		[Description("GREATER THAN")]
		[ComparisonOperatorMeta(Name = "More Than")]
		GreaterThan = 2,

		/// <summary>
		/// GREATER THEN & EQUAL >=
		/// </summary>
		[Description("GREATER THEN & EQUAL")]
		[ComparisonOperatorMeta(Name = "More Than or Equal To")]
		GreaterThanEqual = 3,

		/// <summary>
		/// LESS THAN <
		/// </summary>
		[Description("LESS THAN")]
		[ComparisonOperatorMeta(Name = "Less Than")]
		LessThan = 4,

		/// <summary>
		/// LESS THAN & EQUAL <=
		/// </summary>
		[Description("LESS THAN & EQUAL")]
		[ComparisonOperatorMeta(Name = "Less Than or Equal To")]
		LessThanEqual = 5,

		/// <summary>
		/// CONTAINS
		/// </summary>
		[Description("CONTAINS")]
		[ComparisonOperatorMeta(Name = "Contains")]
		Contains = 6,

		/// <summary>
		/// STARTSWITH
		/// </summary>
		[Description("STARTSWITH")]
		[ComparisonOperatorMeta(Name = "Starts With")]
		StartsWith = 7,

		/// <summary>
		/// ENDSWITH
		/// </summary>
		[Description("ENDSWITH")]
		[ComparisonOperatorMeta(Name = "Ends With")]
		EndsWith = 8,

		/// <summary>
		/// AND
		/// </summary>
		[Description("AND")]
		[ComparisonOperatorMeta(Name = "AND")]
		AND = 9,

		/// <summary>
		/// OR
		/// </summary>
		[Description("OR")]
		[ComparisonOperatorMeta(Name = "OR")]
		OR = 10,

		/// <summary>
		/// IN
		/// </summary>
		[Description("IN")]
		[ComparisonOperatorMeta(Name = "Is In")]
		IN = 11,

		/// <summary>
		/// NOT CONTAINS
		/// </summary>
		[Description("NOT CONTAINS")]
		[ComparisonOperatorMeta(Name = "Not Contains")]
		NotContains = 12,

		/// <summary>
		/// IsEmpty
		/// </summary>
		[Description("IsEmpty")]
		[ComparisonOperatorMeta(Name = "He is Empty")]
		IsEmpty = 13,

		/// <summary>
		/// IsNotEmpty
		/// </summary>
		[Description("IsNotEmpty")]
		[ComparisonOperatorMeta(Name = "He is not Empty")]
		IsNotEmpty = 14,

		/// <summary>
		/// IsNull
		/// </summary>
		[Description("IsNull")]
		[ComparisonOperatorMeta(Name = "Is Null")]
		IsNull = 15,

		/// <summary>
		/// IsNotNull
		/// </summary>
		[Description("IsNotNull")]
		[ComparisonOperatorMeta(Name = "Is not Null")]
		IsNotNull = 16,

		/// <summary>
		/// indicates and requires full check in and conditions (All to be true) (added at run time)
		/// </summary>
		[Description("PARTIAL AND")]
		[ComparisonOperatorMeta(Name = "Partial AND")]
		PartialAND = 17,

		/// <summary>
		/// Contains All Bitwise check (added at run time)
		/// </summary>
		[Description("Contains With All Bitwise On")]
		[ComparisonOperatorMeta(Name = "Contains With All Bitwise On")]
		ContainsAllBitwise = 18,

		/// <summary>
		/// CONTAINS INSENSITIVE
		/// </summary>
		[Description("CONTAINS INSENSITIVE")]
		[ComparisonOperatorMeta(Name = "Contains Insensitive")]
		ContainsInSensitive = 19,

		/// <summary>
		/// NOT CONTAINS INSENSITIVE
		/// </summary>
		[Description("NOT CONTAINS INSENSITIVE")]
		[ComparisonOperatorMeta(Name = "Not Contains Insensitive")]
		NotContainsInSensitive = 20,

		/// <summary>
		/// STARTSWITH  INSENSITIVE
		/// </summary>
		[Description("STARTSWITH INSENSITIVE")]
		[ComparisonOperatorMeta(Name = "Starts With Insensitive")]
		StartsWithInSensitive = 21,

		/// <summary>
		/// ENDSWITH INSENSITIVE
		/// </summary>
		[Description("ENDSWITH INSENSITIVE")]
		[ComparisonOperatorMeta(Name = "Ends With Insensitive")]
		EndsWithInSensitive = 22,

		/// <summary>
		/// Is
		/// </summary>
		[Description("Is")]
		[ComparisonOperatorMeta(Name = "Is")]
		Is = 23,

		/// <summary>
		/// EQUAL INSENSITIVE
		/// </summary>
		[Description("EQUAL INSENSITIVE")]
		[ComparisonOperatorMeta(Name = "Is Equal Insensitive")]
		EqualInSensitive = 24,

		/// <summary>
		/// NotEqual INSENSITIVE
		/// </summary>
		[Description("NOT EQUAL INSENSITIVE")]
		[ComparisonOperatorMeta(Name = "Is Not Equal Insensitive")]
		NotEqualInSensitive = 25,

		/// <summary>
		/// Is Not
		/// </summary>
		[Description("Is Not")]
		[ComparisonOperatorMeta(Name = "Is Not")]
		IsNot = 26,

		/// <summary>
		/// indicates and requires full check NOT CONTAINS (added at run time)
		/// </summary>
		[Description("NOT CONTAINS WIITH ALL BITWISE")]
		[ComparisonOperatorMeta(Name = "NOT CONTAINS WIITH ALL BITWISE")]
		NotContainsAllBitwise = 27,

		/// <summary>
		///Not Contains Any Bitwise
		/// </summary>
		[Description("NOT CONTAINS ANY BITWISE")]
		[ComparisonOperatorMeta(Name = "NOT CONTAINS ANY BITWISE")]
		NotContainsAnyBitwise = 28,

		/// <summary>
		/// indicates and requires full check DateNotSet (added at run time)
		/// </summary>
		[Description("DateNotSet")]
		[ComparisonOperatorMeta(Name = "DateNotSet")]
		DateNotSet = 29,

		/// <summary>
		/// indicates and requires full check DateSet (added at run time)
		/// </summary>
		[Description("DateSet")]
		[ComparisonOperatorMeta(Name = "DateSet")]
		DateSet = 30,

		/// <summary>
		/// indicates IN OR NULL
		/// </summary>
		[Description("InOrNull")]
		[ComparisonOperatorMeta(Name = "InOrNull")]
		InOrNull = 31,

		/// <summary>
		/// indicates IN INSENSITIVE
		/// </summary>
		[Description("InInsensitive")]
		[ComparisonOperatorMeta(Name = "InInsensitive")]
		InInsensitive = 32,

		/// <summary>
		/// indicates NOT IN INSENSITIVE
		/// </summary>
		[Description("NotInInsensitive")]
		[ComparisonOperatorMeta(Name = "NotInInsensitive")]
		NotInInsensitive = 33,

		/// <summary>
		/// Contains Only Bitwise check (added at run time)
		/// </summary>
		[Description("CONTAINS WIITH Only Bitwise")]
		[ComparisonOperatorMeta(Name = "CONTAINS WIITH Only Bitwise")]
		ContainsOnlyBitwise = 34,

		/// <summary>
		/// Not Contains Only Bitwise check (added at run time)
		/// </summary>
		[Description("Not Contains WIITH Only Bitwise")]
		[ComparisonOperatorMeta(Name = "Not Contains WIITH Only Bitwise")]
		NotContainsOnlyBitwise = 35,

		/// <summary>
		/// indicates NOT IN
		/// </summary>
		[Description("NOT IN")]
		[ComparisonOperatorMeta(Name = "NOT IN")]
		NotIn = 41,

		/// <summary>
		/// Compares a date with the current time; no operand value is needed.
		/// </summary>
		[Description("DATE BEFORE NOW")]
		[ComparisonOperatorMeta(Name = "DATE BEFORE NOW")]
		DateBeforeNow = 42,

		/// <summary>
		/// Compares a date with the current time; no operand value is needed.
		/// </summary>
		[Description("DATE AFTER NOW")]
		[ComparisonOperatorMeta(Name = "DATE AFTER NOW")]
		DateAfterNow = 43,

		/// <summary>
		/// NOT ENDSWITH
		/// </summary>
		[Description("NOT ENDSWITH")]
		[ComparisonOperatorMeta(Name = "NOT ENDSWITH")]
		NotEndsWith = 44,

		/// <summary>
		/// Array contains
		/// </summary>
		[Description("ARRAY CONTAINS")]
		[ComparisonOperatorMeta(Name = "ARRAY CONTAINS")]
		ArrayContains = 45,

		/// <summary>
		/// Not contains Required Bit wise
		/// </summary>
		[Description("NOTCONTAINSREQUIREDBITWISE")]
		[ComparisonOperatorMeta(Name = "NOTCONTAINSREQUIREDBITWISE")]
		NotContainsRequiredBitWise = 46,

		/// <summary>
		/// ListOfString_IN
		/// </summary>
		[Description("LIST OF STRING_IN")]
		[ComparisonOperatorMeta(Name = "LIST OF STRING_IN")]
		ListOfString_IN = 47,

		/// <summary>
		/// List of string_IS NOT
		/// </summary>
		[Description("LIST OF STRING_IS NOT")]
		[ComparisonOperatorMeta(Name = "LIST OF STRING_IS NOT")]
		ListOfString_IsNot = 48,

		/// <summary>
		/// List of String_IN INSENSITIVE
		/// </summary>
		[Description("LIST OF STRING_IN INSENSITIVE")]
		[ComparisonOperatorMeta(Name = "LIST OF STRING_IN INSENSITIVE")]
		ListOfString_InInsensitive = 49,

		/// <summary>
		/// List of String_Not IN INSENSITIVE
		/// </summary>
		[Description("LIST OF STRING_NOT IN INSENSITIVE")]
		[ComparisonOperatorMeta(Name = "LIST OF STRING_NOT IN INSENSITIVE")]
		ListOfString_NotInInsensitive = 50,

		/// <summary>
		/// List of string isempty
		/// </summary>
		[Description("LIST OF STRING ISEMPTY")]
		[ComparisonOperatorMeta(Name = "LIST OF STRING ISEMPTY")] //Name to show in Filter in UI
		ListOfString_IsEmpty = 51,

		/// <summary>
		/// List of string isnotempty
		/// </summary>
		[Description("LIST OF STRING ISNOTEMPTY")]
		[ComparisonOperatorMeta(Name = "LIST OF STRING ISNOTEMPTY")]
		ListOfString_IsNotEmpty = 52,
		AreEqual = 53,
		AreNotEqual = 54,
		ArrayEquals = 55,
		BETWEEN = 56,
		BIT_CONTAINED_EQ = 57,
		BIT_CONTAINS = 58,
		BIT_DOESNOT_CONTAIN = 59,
		BIT_OR_NOT_ZERO = 60,
		BIT_ZERO_OR_NULL = 61,
		BitWiseAndOnObjValue = 62,
		BitWiseAndOnValueNotMatch = 63,
		BitWiseAndOnValuesIsEmpty = 64,
		BitWiseAndOnValuesMustMatch = 65,
		BitWiseAndOnValuesNotEmpty = 66,
		BitWiseOrOnObjValue = 67,
		BitwiseAnd = 68,
		BitwiseIn = 69,
		BitwiseOr = 70,
		CONTAIN = 71,
		CONTAINS_JSON = 72,
		CONTAIN_IC = 73,
		ContainsAny = 74,
		CriteriaNotMet = 75,
		DATE_EMPTY = 76,
		DATE_NOT_EMPTY = 77,
		DATE_NOT_EMPTY_AND_IS_FUTURE = 78,
		DATE_NOT_EMPTY_AND_IS_PAST = 79,
		DateRange = 80,
		EMPTY = 81,
		EMPTY_JSON_ARRAY = 82,
		END_WITH = 83,
		END_WITH_CI = 84,
		END_WITH_IC = 85,
		EQ = 86,
		EQUALS = 87,
		EQUALS_CI = 88,
		EQUAL_TO = 89,
		EXPIRED = 90,
		Empty = 91,
		EqualTo = 92,
		EqualsIn = 93,
		EqualsTo = 94,
		Equals_Boolean = 95,
		Exceeding = 96,
		GE = 97,
		GREATER_THAN = 98,
		GREAT_THAN_EQUALS = 99,
		GT = 100,
		GT_EQ = 101,
		Greater = 102,
		GreaterThanEqualTo = 103,
		GreaterThanEquals = 104,
		GreaterThanOrEqualTo = 105,
		Greater_Than = 106,
		HAS_NO_ANY = 107,
		HAS_NO_ANY_FROM = 108,
		HAS_NO_ANY_FROM_IGNORE_APPENDING = 109,
		HasAny = 110,
		ILIKE = 111,
		INN = 112,
		IN_JSON = 113,
		IN_JSON_IC = 114,
		IN_JSON_STRING = 115,
		IN_JSON_STRING_IC = 116,
		IN_LIST = 117,
		ISEMPTY_LIST = 118,
		IS_ANYDAY = 119,
		IS_EMPTY = 120,
		IS_FALSE = 121,
		IS_IN_LIST = 122,
		IS_NOT_EMPTY = 123,
		IS_TODAY = 124,
		IS_TRUE = 125,
		IS_YESTERDAY = 126,
		I_Y_GreaterThan = 127,
		I_Y_LessOrEqual = 128,
		I_Y_LessThan = 129,
		In = 130,
		InOperator = 131,
		IncludedIn = 132,
		IsAfter = 133,
		IsAnyOf = 134,
		IsEmptyArray = 135,
		IsEmptyOrExist = 136,
		IsExist = 137,
		IsNoneOf = 138,
		IsNotEmptyArray = 139,
		IsNotExist = 140,
		IsNotNullOrEmpty = 141,
		IsNullOrEmpty = 142,
		LE = 143,
		LESS_THAN = 144,
		LESS_THAN_EQUALS = 145,
		LIKE = 146,
		LIKE_CI = 147,
		LT = 148,
		LT_EQ = 149,
		LessThanEqualTo = 150,
		LessThanEquals = 151,
		LessThanOrEqualTo = 152,
		Less_Than = 153,
		LesserThan = 154,
		LesserThanOrEqualTo = 155,
		Like = 156,
		NE = 157,
		NEVER_RESET = 158,
		NIN = 159,
		NOTEMPTY_LIST = 160,
		NOTIN_LIST_NO_CASE = 161,
		NOT_CONTAIN_IC = 162,
		NOT_EMPTY = 163,
		NOT_EMPTY_JSON_ARRAY = 164,
		NOT_ENDWITH = 165,
		NOT_EQ = 166,
		NOT_EQUALS = 167,
		NOT_EQUALS_CI = 168,
		NOT_EXPIRED = 169,
		NOT_IN = 170,
		NOT_INLIST_NO_CASE = 171,
		NOT_IN_ANY = 172,
		NOT_IN_JSON_IC = 173,
		NOT_IN_JSON_STRING = 174,
		NOT_IN_JSON_STRING_IC = 175,
		NOT_IN_LIST = 176,
		NOT_LIKE = 177,
		NOT_LIKE_CI = 178,
		NOT_NULL = 179,
		NOT_NULL_OR_NOT_EMPTY_ARRAY_CHECK = 180,
		NOT_SPECIFIED = 181,
		NOT_START_WITH = 182,
		NOT_START_WITH_IC = 183,
		NOT_TODAY = 184,
		NULL = 185,
		NULL_OR_ANYIN_EMPTY_ARRAY_CHECK = 186,
		NULL_OR_EMPTY_ARRAY_CHECK = 187,
		NotContainsAny = 188,
		NotEquals = 189,
		OPTIONAL_EQUALS = 190,
		Remaining = 191,
		SPECIFIED = 192,
		START_WITH = 193,
		START_WITH_CI = 194,
		START_WITH_IC = 195,
		STRICT_EQUALS = 196,
		STRICT_IN_LIST = 197,
		STRICT_IN_LIST_INSENSITIVE = 198,
		STRICT_NOT_EQUALS = 199,
		STRICT_NOT_IN_LIST = 200,
		STRICT_NOT_IN_LIST_INSENSITIVE = 201,
		WAS_RESET = 202,
		eq = 203,
		GroupByAll = 204,
		GreaterThanOrEqualsTo = 205,
		LessThanOrEqualsTo = 206,
		OneOfThese = 207,
		contains_one_of_multiple = 208,
		equal = 209,
	}
}
