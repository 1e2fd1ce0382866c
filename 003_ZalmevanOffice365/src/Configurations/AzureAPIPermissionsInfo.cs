/*
 * Loads Azure API permission definitions from AzureAPIPermissionsInfo.xls into the database and
 * reads them back. Initialize hands each sheet row to Prepare, which inserts it through DBService.
 * GetPermissionInfo later fetches one row by resourceAppId and permissionId. The NHibernate
 * mapping uses those two GUIDs as a composite key, and Equals and GetHashCode are written to agree
 * with that key.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Configurations;

public class AzureAPIPermissionsInfo
{
	public class AzureAPIPermissionsInfoMap : ClassMapping<AzureAPIPermissionsInfo>
	{
		public AzureAPIPermissionsInfoMap()
		{
			// The pair permissionId and resourceAppId forms the composite identifier, and the
			// three properties mapped below are ordinary columns.
			ComposedId(delegate(NHibernate.Mapping.ByCode.IComposedIdMapper<AzureAPIPermissionsInfo> map)
			{
				map.Property((AzureAPIPermissionsInfo x) => x.permissionId);
				map.Property((AzureAPIPermissionsInfo x) => x.resourceAppId);
			});
			Property((AzureAPIPermissionsInfo x) => x.resourceAppName);
			Property((AzureAPIPermissionsInfo x) => x.permissionType);
			Property((AzureAPIPermissionsInfo x) => x.permissionName);
		}
	}

	public virtual int tenantId { get; set; }

	public virtual Guid resourceAppId { get; set; }

	public virtual string resourceAppName { get; set; }

	public virtual Guid permissionId { get; set; }

	public virtual string permissionType { get; set; }

	public virtual string permissionName { get; set; }

	public static void Initialize()
	{
		// A failure while opening or reading the sheet is logged here rather than thrown, so the
		// caller carries on without the rows.
		try
		{
			string fileLocation = Plugin.Office365.configDirectory + "/AzureAPIPermissionsInfo.xls";
			ExcelLoader.LoadExcelSheet1<AzureAPIPermissionsInfo>(fileLocation, "AzureAPIPermissionsInfo", Prepare);
		}
		catch (Exception exception)
		{
			Log.Exception(exception, "Error while loading AzureAPIPermissionsInfo");
		}
	}

	/// <summary>
	/// Each row is inserted as soon as it is read. A failed insert is logged together with the row
	/// serialised as JSON, and the row is reported as false.
	/// </summary>
	private static bool Prepare(AzureAPIPermissionsInfo info)
	{
		try
		{
			DBService.Insert(info);
			return true;
		}
		catch (Exception exception)
		{
			Log.Exception(exception, info.ToJsonString());
		}
		return false;
	}

	/// <summary>
	/// Filters on resourceAppId and permissionId only, and returns the first row that
	/// FetchDatabaseFirstItem yields.
	/// </summary>
	public static AzureAPIPermissionsInfo GetPermissionInfo(int tenantId, Guid resourceAppId, Guid permissionId)
	{
		AzureAPIPermissionsInfo result = DBService.FetchDatabaseFirstItem<AzureAPIPermissionsInfo>(Restrictions.And(Restrictions.Eq("resourceAppId", resourceAppId), Restrictions.Eq("permissionId", permissionId)));
		return result;
	}

	public override bool Equals(object obj)
	{
		AzureAPIPermissionsInfo azureAPIPermissionsInfo = (AzureAPIPermissionsInfo)obj;
		if (azureAPIPermissionsInfo != null && azureAPIPermissionsInfo.permissionId == permissionId && azureAPIPermissionsInfo.resourceAppId == resourceAppId)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Hashes only resourceAppId, so two rows that differ just in permissionId share a hash code.
	/// This still agrees with Equals, which needs both fields to match.
	/// </summary>
	public override int GetHashCode()
	{
		return string.Join("|", new List<object>
		{
			resourceAppId
		}).GetHashCode();
	}
}
