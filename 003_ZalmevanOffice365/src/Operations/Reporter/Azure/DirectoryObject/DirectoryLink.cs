/*
 * Persists directory links between two directory objects, keyed by tenant, association type,
 * source id and target id. It also turns a change to a link into a modification row that carries
 * counting weights. DirectoryLink reads one stored link through an NHibernate criteria query, and
 * DirectoryLinkMap maps it and builds its indexes through a batch tracker.
 * DirectoryLinkModification compares a new link with the previously stored one and records +1, -1
 * or 0 for the link count and for the enabled-user count. Both mappings take their table names
 * from DirectoryObject.GetTableName.
 */
using System.Collections.Generic;
using System;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Essentials.Tracking;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
	public class DirectoryLink : DirectoryObject
	{
		/// <summary>
		/// Looks up the stored link with the given association type, source id and target id in a
		/// new session and transaction. When no row matches, List()[0] throws; the catch logs it
		/// and null is returned. Callers therefore get null both for a missing row and for a
		/// database error.
		/// </summary>
		public static DirectoryLink Get(int associationType, Guid sourceObjectId, Guid targetObjectId)
		{
			try
			{
				using (ISession session = DBService.GetSession())
				{
					using (ITransaction tx = session.BeginTransaction())
					{
						DirectoryLink dirLink = session.CreateCriteria<DirectoryLink>()
							.Add(Restrictions.Eq("associationType", associationType))
							.Add(Restrictions.Eq("sourceObjectId", sourceObjectId))
							.Add(Restrictions.Eq("targetObjectId", targetObjectId))
							.List<DirectoryLink>()[0];

						tx.Commit();
						return dirLink;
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
		/// Re-reads the stored copy of a link using its association type, source id and target id;
		/// obj must not be null.
		/// </summary>
		public static DirectoryLink Get(DirectoryLink obj)
		{
			return Get(obj.associationType, obj.sourceObjectId, obj.targetObjectId);
		}

		public virtual int associationType { get; set; }
		public virtual DateTime deletionTimestamp { get; set; }
		public virtual Guid sourceObjectId { get; set; }
		public virtual int sourceObjectType { get; set; }
		public virtual string sourceObjectUri { get; set; }
		public virtual Guid targetObjectId { get; set; }
		public virtual int targetObjectType { get; set; }
		public virtual string targetObjectUri { get; set; }
		public virtual bool isDisabledUser { get; set; }
		public virtual bool isUserStatusUpdated { get; set; }
		public virtual bool isLinkedPropertyStale { get; set; }

		/// <summary>
		/// Two links are equal when the key fields and the state flags (deleted, soft-deleted,
		/// disabled user, status updated, stale) all match. A stored link and an incoming one with
		/// the same key but a changed flag count as different. URIs, object types and the deletion
		/// timestamp are ignored.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null) return false;

			DirectoryLink that = (DirectoryLink)obj;

			if (that.tenantId == tenantId && that.associationType == associationType && that.sourceObjectId == sourceObjectId &&
				that.targetObjectId == targetObjectId && that.aad_isDeleted == aad_isDeleted && that.aad_isSoftDeleted == aad_isSoftDeleted &&
				that.isDisabledUser == isDisabledUser && that.isUserStatusUpdated == isUserStatusUpdated && that.isLinkedPropertyStale == isLinkedPropertyStale)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Hashes only the four key fields, a subset of what Equals compares, so equal links always
		/// get equal hashes.
		/// </summary>
		public override int GetHashCode()
		{
			return (tenantId.ToString() + "|" + associationType.ToString() + "|" + sourceObjectId.ToString() + "|" + targetObjectId.ToString()).GetHashCode();
		}
	}

	public class DirectoryLinkMap : ClassMapping<DirectoryLink>
	{
		public static readonly string tableName = DirectoryObject.GetTableName(typeof(DirectoryLink));

		public DirectoryLinkMap()
		{
			Table(tableName);
			// The four key columns together form the identifier, so there is one row per tenant,
			// association type, source and target.
			ComposedId(map =>
			{
				map.Property(x => x.tenantId);
				map.Property(x => x.associationType);
				map.Property(x => x.sourceObjectId);
				map.Property(x => x.targetObjectId);
			});

			Property(x => x.sourceObjectType);
			Property(x => x.sourceObjectUri);
			Property(x => x.targetObjectType);
			Property(x => x.targetObjectUri);
			Property(x => x.deletionTimestamp);
			Property(x => x.aad_isDeleted);
			Property(x => x.aad_isSoftDeleted);
			Property(x => x.isDisabledUser);
			Property(x => x.isUserStatusUpdated);
			Property(x => x.isLinkedPropertyStale);
		}

		/// <summary>
		/// Creates the table's indexes and returns true at once when the tracker has nothing
		/// pending. Each Execute call is keyed by an index name. After Done, the result is true
		/// only when no task remains pending, and that result is also logged.
		/// </summary>
		public static bool CreateIndexes()
		{
			BatchExecutionTracker exeTracker = new BatchExecutionTracker("DBIndex_DirectoryLink");
			if (!exeTracker.HasAnyPendingTask())
				return true;

			exeTracker.Execute(tableName + "_source_object_id", () => DBService.CreateIndex(tableName, new List<string>() { "sourceObjectId".CamelCaseToUnderscroreCase() }));
			exeTracker.Execute(tableName + "_target_object_id", () => DBService.CreateIndex(tableName, new List<string>() { "targetObjectId".CamelCaseToUnderscroreCase() }));
			// A composite index led by the deleted flag, then association type, source and target.
			// Its column names pass through the same underscore conversion as the single-column
			// indexes.
			exeTracker.Execute(tableName + "_aad_is_deleted_association_type_source_target", () => DBService.CreateIndex(tableName, new List<string>()
			{
				"aad_isDeleted".CamelCaseToUnderscroreCase(),
				"associationType".CamelCaseToUnderscroreCase(),
				"sourceObjectId".CamelCaseToUnderscroreCase(),
				"targetObjectId".CamelCaseToUnderscroreCase(),
			}, tableName + "_aad_is_deleted_association_type_source_target"));
			exeTracker.Done();

			bool status = !exeTracker.HasAnyPendingTask();
			Log.Info($"DBIndex Status: {status}");

			return status;
		}
	}

	/// <summary>
	/// One row per changed link, holding how the change shifts the link count (weight) and the
	/// enabled-user count (EnabledUsersWeight). Each stays 0 when the change leaves that count as
	/// it was.
	/// </summary>
	public class DirectoryLinkModification : DirectoryObject
	{
		public virtual int associationType { get; set; }
		public virtual Guid sourceObjectId { get; set; }
		public virtual Guid targetObjectId { get; set; }
		public virtual int sourceObjectType { get; set; }
		public virtual int targetObjectType { get; set; }
		public virtual int weight { get; set; }
		public virtual int EnabledUsersWeight { get; set; }
		public virtual bool isUserStatusUpdated { get; set; }
		public virtual bool isLinkedPropertyStale { get; set; }

		public DirectoryLinkModification() { }

		/// <summary>
		/// oldLink is the previously stored link or null; any object that is not a DirectoryLink is
		/// treated like null.
		/// </summary>
		public DirectoryLinkModification(DirectoryLink obj, bool isNewLink, object oldLink)
		{
			tenantId = obj.tenantId;
			associationType = obj.associationType;
			sourceObjectId = obj.sourceObjectId;
			targetObjectId = obj.targetObjectId;
			sourceObjectType = obj.sourceObjectType;
			targetObjectType = obj.targetObjectType;
			isUserStatusUpdated = obj.isUserStatusUpdated;
			isLinkedPropertyStale = obj.isLinkedPropertyStale;

			var link = oldLink as DirectoryLink;
			// A missing previous link counts as inactive, the same as a deleted one. For the user
			// check, a missing previous link counts as an enabled user.
			bool isNewInActiveLink = link?.aad_isDeleted ?? true;
			bool isPrevUserdisabled = link?.isDisabledUser ?? false;

			// Example traces: previous link active and new one deleted gives -1; no previous link
			// and new one active gives +1; active before and after leaves weight at 0.
			if (obj.aad_isDeleted && !isNewInActiveLink)
				this.weight = -1;
			else if (!obj.aad_isDeleted && (isNewLink || isNewInActiveLink))
				this.weight = 1;

			// The enabled-user weight drops by one when an existing active link to an enabled user
			// becomes deleted or its user becomes disabled. It rises by one when the link is
			// active with an enabled user after being new, inactive or disabled. For example, a
			// previous active link with isDisabledUser true and a new active link with it false
			// gives +1.
			if (!isNewLink && !isNewInActiveLink
				&& (obj.aad_isDeleted || obj.isDisabledUser) && !isPrevUserdisabled)
				this.EnabledUsersWeight = -1;
			else if (!obj.aad_isDeleted && !obj.isDisabledUser
			   && (isNewLink || isNewInActiveLink || isPrevUserdisabled))
				this.EnabledUsersWeight = 1;
		}


		/// <summary>
		/// Equality follows the mapped key, including the stale flag, so a stale and a non-stale
		/// modification for the same link are distinct rows.
		/// </summary>
		public override bool Equals(object obj)
		{
			DirectoryLinkModification that = obj as DirectoryLinkModification;
			if (that == null)
				return false;
			if (that.tenantId == this.tenantId && that.associationType == this.associationType && that.sourceObjectId == this.sourceObjectId &&
				that.targetObjectId == this.targetObjectId
				&& that.isLinkedPropertyStale == this.isLinkedPropertyStale)
				return true;

			return false;
		}

		public override int GetHashCode()
		{
			return (tenantId.ToString() + "|" + associationType.ToString() + "|" + sourceObjectId.ToString() + "|" + targetObjectId.ToString() + "|" + isLinkedPropertyStale.ToString()).GetHashCode();
		}
	}

	public class DirectoryLinkModificationMap : ClassMapping<DirectoryLinkModification>
	{
		public DirectoryLinkModificationMap()
		{
			Table(DirectoryObject.GetTableName(typeof(DirectoryLinkModification)));
			// The key adds isLinkedPropertyStale to the link key, matching what Equals and
			// GetHashCode use.
			ComposedId(map =>
			{
				map.Property(x => x.tenantId);
				map.Property(x => x.associationType);
				map.Property(x => x.sourceObjectId);
				map.Property(x => x.targetObjectId);
				map.Property(x => x.isLinkedPropertyStale);
			});

			Property(x => x.sourceObjectType);
			Property(x => x.targetObjectType);
			Property(x => x.weight);
			Property(x => x.EnabledUsersWeight);
			Property(x => x.isUserStatusUpdated);

		}
	}
}
