using System;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
    /// <summary>
    /// One document library (drive) of a site or OneDrive. The Graph drive payload fills the facet
    /// members (createdBy, owner, quota, sharepointIds, system, deleted); Transform flattens them
    /// into the stored columns and ties the drive to its site row.
    /// </summary>
    public class DriveCollection
    {
        /// <summary>
        /// Derived from tenant, site and drive keys; DrivesDelta keeps it as its cache key.
        /// </summary>
        public virtual string hexPath { get { return getPath('/'); } set { } }

        public virtual int tenantId { get; set; }

        public virtual bool isOneDrive { get; set; }

        public virtual int siteType { get; set; }

        /// <summary>
        /// Primary key of the owning SiteCollection row.
        /// </summary>
        public virtual int siteId { get; set; }

        /// <summary>
        /// The owning site's "siteGuid,webGuid" id.
        /// </summary>
        public virtual string siteIdString { get; set; }

        /// <summary>
        /// Graph drive id.
        /// </summary>
        public virtual string id { get; set; }

        /// <summary>
        /// Database-generated key.
        /// </summary>
        public virtual int driveId { get; set; }

        public virtual string hexId { get { return driveId.ToSpodHexConversion(); } set { } }

        public virtual string siteHexId { get { return siteId.ToSpodHexConversion(); } set { } }

        public virtual IdentitySet createdBy { get; set; }

        public virtual int CreatedBy { get; set; }

        public virtual string createByDisplayName { get; set; }

        public virtual string createdByEmail { get; set; }

        public virtual string createdById { get; set; }

        public virtual DateTime createdDateTime { get; set; }

        public virtual string driveType { get; set; }

        public virtual string description { get; set; }

        public virtual DateTime lastModifiedDateTime { get; set; }

        public virtual string name { get; set; }

        public virtual IdentitySet lastModifiedBy { get; set; }

        public virtual int LastModifiedBy { get; set; }

        public virtual string lastModifiedByDisplayName { get; set; }

        public virtual string lastModifiedByEmail { get; set; }

        public virtual string lastModifiedById { get; set; }

        public virtual IdentitySet owner { get; set; }

        public virtual int Owner { get; set; }

        public virtual string ownerDisplayName { get; set; }

        public virtual string ownerEmail { get; set; }

        public virtual string ownerId { get; set; }

        public virtual Quota quota { get; set; }

        public virtual long quotaRemaining { get; set; }

        public virtual string quotaState { get; set; }

        public virtual long quotaTotal { get; set; }

        public virtual long quotaUsed { get; set; }

        public virtual long quotaDeleted { get; set; }

        public virtual SharepointIds sharepointIds { get; set; }

        public virtual string sharepointIdsListId { get; set; }

        public virtual string sharepointIdsSiteUrl { get; set; }

        public virtual Guid sharepointIdsWebId { get; set; }

        public virtual Guid sharepointIdsSiteId { get; set; }

        public virtual SystemClass system { get; set; }

        /// <summary>
        /// Set when Graph sends the system facet, which marks a library hidden from users.
        /// </summary>
        public virtual string SystemClasSystem { get; set; }

        public virtual string webUrl { get; set; }

        public virtual Deleted deleted { get; set; }

        public virtual string deletedState { get; set; }

        public virtual string odataDeltaLink { get; set; }

        public virtual bool isDeleted { get; set; }

        /// <summary>
        /// The stored drive was deleted and Graph lists it again.
        /// </summary>
        public virtual bool isRestored { get; set; }

        public virtual bool isPersonalCacheLibrary { get; set; }

        public virtual bool isPreservationHoldLibrary { get; set; }

        public virtual string uniqueDriveName { get; set; }

        /// <summary>
        /// No stored row matched this drive when Transform ran, so it is inserted, not updated.
        /// </summary>
        public virtual bool IsNewDrive { get; set; }

        public virtual DateTime syncedTime { get; set; }

        /// <summary>
        /// Percentage of the site's drives started when this one began syncing.
        /// </summary>
        public virtual float syncp { get; set; }

        public virtual string getPath(char separator)
        {
            return $"{tenantId}{separator}{siteHexId}{separator}{hexId}";
        }

        public static int getflag<T>(string data)
        {
            return SpodUtil.getflag<T>(data);
        }

        /// <summary>
        /// Ties the drive fetched from Graph to its site and to the stored row of the same drive
        /// (null for a new drive), and flattens the facets into the stored columns.
        /// </summary>
        public virtual void Transform(SiteCollection siteObj, DriveCollection cachedDrive)
        {
            tenantId = siteObj.tenantId;
            siteId = siteObj.siteId;
            siteIdString = siteObj.id;
            isOneDrive = siteObj.isOneDrive;
            siteType = siteObj.siteType;

            IsNewDrive = cachedDrive == null;
            if (cachedDrive != null)
            {
                driveId = cachedDrive.driveId;
                odataDeltaLink = cachedDrive.odataDeltaLink;
                isRestored = cachedDrive.isDeleted && deleted == null;
            }

            Identity identity;
            CreatedBy = GetEnumOf(createdBy, out identity);
            createByDisplayName = identity?.displayName;
            createdByEmail = identity?.email;
            createdById = identity?.id;

            LastModifiedBy = GetEnumOf(lastModifiedBy, out identity);
            lastModifiedByDisplayName = identity?.displayName;
            lastModifiedByEmail = identity?.email;
            lastModifiedById = identity?.id;

            Owner = GetEnumOf(owner, out identity);
            ownerDisplayName = identity?.displayName;
            ownerEmail = identity?.email;
            ownerId = identity?.id;

            if (quota != null)
            {
                quotaRemaining = quota.remaining;
                quotaState = quota.state;
                quotaTotal = quota.total;
                quotaUsed = quota.used;
                quotaDeleted = quota.deleted;
            }

            if (sharepointIds != null)
            {
                sharepointIdsListId = sharepointIds.listId;
                sharepointIdsSiteUrl = sharepointIds.siteUrl;
                sharepointIdsSiteId = sharepointIds.siteId;
                sharepointIdsWebId = sharepointIds.webId;
            }

            SystemClasSystem = system != null ? nameof(system) : null;
            deletedState = deleted?.state;
            isDeleted = deleted != null;
            isPersonalCacheLibrary = name == "PersonalCacheLibrary";
            isPreservationHoldLibrary = name == "Preservation Hold Library";
            uniqueDriveName = $"{siteObj.displayName}/{name}";
        }

        /// <summary>
        /// ORs the flag of each identity present in the set and returns the last one found, in the
        /// order the set declares them, as DriveItem does for its items.
        /// </summary>
        private static int GetEnumOf(IdentitySet data, out Identity identity)
        {
            identity = null;
            var flags = 0;
            if (data == null)
                return flags;
            foreach (var prop in typeof(IdentitySet).GetProperties())
            {
                if (prop.GetValue(data) is Identity value)
                {
                    flags |= getflag<SPIdentitySetEnum>(prop.Name.FirstCharacterToUpper());
                    identity = value;
                }
            }
            return flags;
        }
    }
}
