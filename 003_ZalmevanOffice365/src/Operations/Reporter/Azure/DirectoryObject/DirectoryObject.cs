/*
 * Base class for directory objects stored per tenant and keyed by objectId. It gives subclasses
 * the shared columns, the table naming rule and no-op hooks that they override. A table name is
 * tablePrefix plus the type name passed through CamelCaseToUnderscroreCase, and id is an alias of
 * objectId.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.CommonSettings.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.Configurations.Entities;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System.Linq;
using System.Collections.Generic;
using System;
using Zalmevan.Office365.Constants;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
	public abstract class DirectoryObject : ITransformRecord
	{		
		[SubPartitionId]
		[CommonAlias("DataSourceTypeId")]
		public virtual int tenantId { get; set; }

		[CommonAlias("ObjectId")]
		[BaseProperty]
		[UniqueProperty]
		public virtual Guid objectId { get; set; }
		public virtual int objectType { get; set; }
		[CommonAlias("IsDeleted")]
		public virtual bool aad_isDeleted { get; set; }
		public virtual bool aad_isSoftDeleted { get; set; }
		public virtual bool isRestored { get; set; }
		public static string tablePrefix = "office365_do_"; //NOSONAR

		/// <summary>
		/// Does nothing here; DirectoryRole, for example, overrides it to apply member changes from
		/// a change dictionary.
		/// </summary>
		public virtual void HandleDirObjProperties(Dictionary<string, object> changes, DirectoryObject oldDirectoryObject = null,
			DirectoryObject newDirectoryObject = null, DirectoryObjectType objectType = null, bool isNew = false, params object[] extraProps)
		{
			//should be overridden
		}

		/// <summary>
		/// tablePrefix is a writable static, so changing it affects only names computed afterwards.
		/// The map classes keep the name they computed in their own static fields.
		/// </summary>
		public static string GetTableName(Type type)
		{
			return tablePrefix + type.Name.CamelCaseToUnderscroreCase();
		}

		/// <summary>
		/// Reads and writes objectId, so setting id changes the key field.
		/// </summary>
		public virtual Guid id
		{
			get {
				return this.objectId;
			}
			set {
				this.objectId = value;
			}
		}

		public override bool Equals(object obj)
		{
			if (obj.GetType() != typeof(DirectoryObject)) return false;

			DirectoryObject that = (DirectoryObject)obj;

			if (that?.tenantId == tenantId && that.objectId == objectId)
				return true;
			else
				return false;
		}

		public override int GetHashCode()
		{
			// Hashes tenantId and objectId joined with '|'; for example, tenant 5 gives the string
			// "5|" followed by the Guid.
			return string.Join("|", new List<object>() { tenantId, objectId }).GetHashCode();
		}

		public static List<string> computedProperties = new List<string>() { "manager", "directReports", "members", "memberOf", "ownersCount", "roleFlags", "managementRoleFlags", "nonManagementRoleFlags", "activeOwners", "activeMembers" };
		public virtual void Transform(){}
	}
}
