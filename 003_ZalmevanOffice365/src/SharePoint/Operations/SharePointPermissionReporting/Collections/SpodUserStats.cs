/*
 * Per-user statistics row for one drive of a site within a tenant. Identity is the tuple tenantId,
 * siteType, siteId, driveId and userId, which Equals and GetHashCode both use. The id string is
 * derived from part of that tuple.
 */
using System;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;

public class SpodUserStats
{
	public virtual int tenantId { get; set; }
	public virtual int siteType { get; set; }
	public virtual int siteId { get; set; }
	public virtual int driveId { get; set; }
	public virtual string userId { get; set; }
	/// <summary>
	/// Built from the key fields, for example tenantId 7, siteId 3, driveId 0 and userId "u1" give
	/// "7:3:0:u1". siteType is not included. The setter discards the value, so a value loaded from
	/// storage never overrides the computed string.
	/// </summary>
	public virtual string id
	{
		get { return $"{tenantId}:{siteId}:{driveId}:{userId}"; }
		set { }
	}
	public virtual Guid sharepointIdsSiteId { get; set; }
	public virtual Guid sharepointIdsWebId { get; set; }
	
	public virtual int fileUploadCount { get; set; }
	public virtual int folderUploadCount { get; set; }
	public virtual long storage { get; set; }


	public virtual int liveFileCount { get; set; }
	public virtual int liveFolderCount { get; set; }
	public virtual long liveStorage { get; set; }
	public virtual long filesWithAccess { get; set; }
	public virtual long folderWithAccess { get; set; }
	public virtual long filesWithInheritedAccess{ get; set; }
	public virtual long foldersWithInheritedAccess{ get; set; }
	public virtual long filesWithUniquePermissionAccess{ get; set; }
	public virtual long foldersWithUniquePermissionAccess{ get; set; }
	public virtual long filesWithReadPermision{ get; set; }
	public virtual long filesWithWritePermission{ get; set; }
	public virtual long filesWithFullControlPermission{ get; set; }
	public virtual bool isNewData{ get; set; }
	
	
	/// <summary>
	/// The cast throws for objects of another type. A null obj makes every lifted comparison false,
	/// so the method returns false.
	/// </summary>
	public override bool Equals(object obj)
	{
		var item = (SpodUserStats)obj;
		if (item?.tenantId == tenantId &&
			item?.siteId == siteId &&
			item?.driveId == driveId &&
			item?.userId == userId && 
			item?.siteType == siteType) return true;
		return false;
	}

	/// <summary>
	/// Hashes the same five fields that Equals compares, so equal objects always share a hash code.
	/// </summary>
	public override int GetHashCode()
	{
		return $"{tenantId}|{siteId}|{driveId}|{userId}|{siteType}".GetHashCode();
	}

}
