using System;
using System.Text.RegularExpressions;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Common.Utils;

public static class EnumUtil
{
	/// <summary>
	/// This method returns the default value if the input data is null, empty or can't be parsed.
	/// </summary>
	public static int intEnumParser<T>(string data, T defaultUnknownValue, bool printException = true, bool allowAllChar = false)
	{
		int value;
		try
		{
			if (data.IsNullOrEmpty())
				value = Convert.ToInt32(defaultUnknownValue);
			else
			{
				if (allowAllChar)
					value = (int)Enum.Parse(typeof(T), data);
				else
					value = (int)Enum.Parse(typeof(T), Regex.Replace(data.ToString(), "[^0-9a-zA-Z]+", ""), true);
			}
		}
		catch (Exception e)
		{
			value = Convert.ToInt32(defaultUnknownValue);
			if (printException)
			{
				Log.Info($"Missing  {data.ToString()} in the enums {typeof(T)}  ");
				Log.Warn($"Exception : {e.GetBaseException()}");
			}
			// Every unparsed value, including a null data, is recorded as an unknown enum whether
			// or not printException is set.
			DataDiscoveryHandler.SaveDiscoveredData(typeof(T).ToString(), data,
			Purpose.UnKnownEnum, ProductName.Office365.ToString(), FeatureName.Tracker.ToString());
		}
		return value;
	}

	/// <summary>
	/// This static field is shared across calls and threads, so concurrent calls can return each
	/// other's result.
	/// </summary>
	private static long flagEnumValue;

	/// <summary>
	/// This method returns the default value if the input data is null, empty or can't be parsed.
	/// </summary>
	public static long longEnumParser<T>(this string data, T defaultUnknownValue = default, bool printException = true, bool ignoreCase = true)
	{
		try
		{
			if (data.IsNullOrEmpty()) flagEnumValue = Convert.ToInt64(defaultUnknownValue);
			else flagEnumValue = (long)Enum.Parse(typeof(T), Regex.Replace(data.ToString(), "[^0-9a-zA-Z]+", ""), ignoreCase);
		}
		catch (Exception e)
		{
			flagEnumValue = Convert.ToInt64(defaultUnknownValue);
			if (printException)
			{
				Log.Info($"Missing  {data.ToString()} in the enums {typeof(T)}  ");
				Log.Warn($"Exception : {e.GetBaseException()}");
			}
			DataDiscoveryHandler.SaveDiscoveredData(typeof(T).ToString(), data,
			Purpose.UnKnownEnum, ProductName.Office365.ToString(), FeatureName.Tracker.ToString());
		}

		return flagEnumValue;
	}

	/// <summary>
	/// This method returns the default value if the input data is null, empty or can't be parsed.
	/// </summary>
	public static T EnumParser<T>(string data, T defaultUnknownValue, bool printException = true) where T : struct
	{
		T value;
		try
		{
			if (data.IsNullOrEmpty())
				value = defaultUnknownValue;
			else
				value = (T)Enum.Parse(typeof(T), Regex.Replace(data.ToString(), "[^0-9a-zA-Z]+", ""), true);
		}
		catch (Exception e)
		{
			value = defaultUnknownValue;
			if (printException)
			{
				Log.Info($"Missing  {data.ToString()} in the enums {typeof(T)}  ");
				Log.Warn($"Exception : {e.GetBaseException()}");
			}
			DataDiscoveryHandler.SaveDiscoveredData(typeof(T).ToString(), data,
			Purpose.UnKnownEnum, ProductName.Office365.ToString(), FeatureName.Tracker.ToString());
		}

		return value;
	}
}
