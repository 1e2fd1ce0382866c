/*
 * Builds the static AppIdName map from application GUID to display name and answers lookups from
 * it. Initialize fills the map from three sources in turn: the ApplicationIdName.xls sheet through
 * Load and Prepare, then ServicePrincipal.GetAppInfo, then
 * SignInApplicationName.getApplicationName. A GUID that is already present is never replaced, so
 * an earlier source wins over a later one. Get returns an empty string for a GUID it does not
 * know.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using NHibernate;

namespace Zalmevan.Office365.Configurations;

public class ApplicationNameCollection
{
	/// <summary>
	/// Shared by every caller and only ever appended to; Initialize has no step that clears it.
	/// </summary>
	public static Dictionary<Guid, string> AppIdName = new Dictionary<Guid, string>();

	public string applicationId { get; set; }

	public string applicationName { get; set; }

	public static void Initialize()
	{
		Load(Plugin.Office365.configDirectory + "/ApplicationIdName.xls", "ApplicationNameInfo");
		foreach (KeyValuePair<Guid, string> appInfo in ServicePrincipal.GetAppInfo())
		{
			if (!AppIdName.ContainsKey(appInfo.Key))
			{
				AppIdName.Add(new Guid(appInfo.Key.ToString()), appInfo.Value);
			}
		}
		Dictionary<Guid, string> applicationName = SignInApplicationName.getApplicationName();
		foreach (KeyValuePair<Guid, string> item in applicationName)
		{
			if (!AppIdName.ContainsKey(item.Key))
			{
				AppIdName.Add(item.Key, item.Value);
			}
		}
	}

	public static string Get(Guid appId)
	{
		if (AppIdName.ContainsKey(appId))
		{
			return AppIdName[appId];
		}
		return "";
	}

	internal static void Load(string fileLocation, string sheetName)
	{
		ExcelLoader.LoadExcelSheet1<ApplicationNameCollection>(fileLocation, sheetName, Prepare);
	}

	/// <summary>
	/// Runs once per sheet row. A row is skipped when its name is already a value in the map, even
	/// under another GUID. A malformed applicationId, or a GUID already used as a key, makes the
	/// call throw; the exception is logged and the row yields false.
	/// </summary>
	private static bool Prepare(ApplicationNameCollection ApplicationNames)
	{
		try
		{
			if (ApplicationNames != null && !AppIdName.ContainsValue(ApplicationNames.applicationName))
			{
				AppIdName.Add(new Guid(ApplicationNames.applicationId), ApplicationNames.applicationName);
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
