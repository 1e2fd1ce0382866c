/*
 * Loads Azure sign-in error codes and their descriptions from AzureErrorCodes.xls into the static
 * SignInErrorCode map, one entry per sheet row through Prepare. Get turns a code into its
 * description, or returns an empty string when the code is absent.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.ExcelToTable;

namespace Zalmevan.Office365.Configurations;

public class AzureErrorCodesCollection
{
	public static Dictionary<int, string> SignInErrorCode = new Dictionary<int, string>();

	private int ErrorCode { get; set; }

	private string ErrorDescription { get; set; }

	public static void Initialize()
	{
		Load(Plugin.Office365.configDirectory + "/AzureErrorCodes.xls", "AzureErrorCodes");
	}

	public static string Get(int errorCode)
	{
		if (SignInErrorCode.ContainsKey(errorCode))
		{
			return SignInErrorCode[errorCode];
		}
		return "";
	}

	internal static void Load(string fileLocation, string sheetName)
	{
		ExcelLoader.LoadExcelSheet1<AzureErrorCodesCollection>(fileLocation, sheetName, Prepare);
	}

	/// <summary>
	/// A code that is already in the map makes Add throw. The exception is logged, the first
	/// description stays in place, and the row yields false.
	/// </summary>
	private static bool Prepare(AzureErrorCodesCollection azureErrorCodesCollection)
	{
		try
		{
			if (azureErrorCodesCollection != null)
			{
				SignInErrorCode.Add(azureErrorCodesCollection.ErrorCode, azureErrorCodesCollection.ErrorDescription);
			}
			return true;
		}
		catch (Exception exception)
		{
			Log.Exception(exception);
		}
		return false;
	}
}
