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
		ListOfString_IsNotEmpty = 52
	}
}
