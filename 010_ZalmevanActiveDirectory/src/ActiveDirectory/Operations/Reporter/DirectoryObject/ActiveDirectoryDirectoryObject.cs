/*
 * Holds the key fields shared by reporter directory objects and derives their table names. Two
 * objects are equal when tenantId and objectguid both match. The hash code is built from the same
 * pair, so equal objects hash alike.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Util;

namespace ActiveDirectory.Operations.Reporter.DirectoryObject
{
    public class ActiveDirectoryDirectoryObject
	{
		[SubPartitionId]
		public virtual int tenantId { get; set; }
		public virtual Guid objectguid { get; set; }
		public virtual int objectType { get; set; }
		public virtual bool aad_isDeleted { get; set; }
		public virtual bool aad_isSoftDeleted { get; set; }

		public static string tablePrefix = "ad_";
		public static List<String> computedProperties = new List<String>() { "manager", "directReports", "members", "memberOf", "roleFlags", "managementRoleFlags", "nonManagementRoleFlags" };

		public static String GetTableName(Type type)
		{
			return tablePrefix + StringUtil.CamelCaseToUnderscroreCase(type.Name);
		}

		/// <summary>
		/// A null argument gives false, because key?.tenantId is null and the &amp;&amp; stops
		/// there; an argument of another type throws on the cast.
		/// </summary>
		public override bool Equals(object obj)
		{
			var key = (ActiveDirectoryDirectoryObject)obj;
			return key?.tenantId == tenantId && key.objectguid == objectguid;
		}

        public override int GetHashCode()
        {
			return string.Join("|", new List<Object>() { tenantId, objectguid }).GetHashCode();
        }
    }
}
