/*
 * Holds the fields of one drive item as read and derived during permission reporting. These are
 * values from the JSON item, with Graph annotation names bound through JsonProperty, plus
 * flattened copies of nested facets and computed flags, paths and counts. Most properties carry
 * the MetaDataProps marker, and some of the permission timestamps in the base class carry the
 * dateTime marker. Neither marker holds data, so code reading them can only test whether a
 * property has one. Every property is virtual and plain except sharepointIdsWebIdString, which is
 * derived from sharepointIdsWebId.
 */
using Newtonsoft.Json;
using System;
using Zalmevan.Office365.Mgmt.ManagementObjects;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
    /// <summary>
    /// Inherits the permission timestamp properties from permissionRelatedProps, so one instance
    /// carries both item metadata and permission-related times.
    /// </summary>
    public class DriveItemMetaData : permissionRelatedProps
    {
        [MetaDataProps]
        public virtual string driveId { get; set; }

        [MetaDataProps]
        public virtual string cTag { get; set; }

        [MetaDataProps]
        public virtual string description { get; set; }

        [MetaDataProps]
        public virtual string eTag { get; set; }

        [MetaDataProps]
        public virtual string name { get; set; }

        [MetaDataProps]
        public virtual Int64 size { get; set; }

        /// <summary>
        /// webDavUrl has no MetaDataProps marker, unlike webUrl, so code that selects properties by
        /// that marker passes it over.
        /// </summary>
        public virtual string webDavUrl { get; set; }

        [MetaDataProps]
        public virtual string webUrl { get; set; }

        [MetaDataProps]
        public virtual string fileMimeType { get; set; }

        /// <summary>
        /// The file-system timestamps are non-nullable DateTime, so an unset value is
        /// DateTime.MinValue, not null.
        /// </summary>
        [MetaDataProps]
        public virtual DateTime fileSystemInfoCreatedDateTime { get; set; }

        [MetaDataProps]
        public virtual DateTime fileSystemInfoLastAccessedDateTime { get; set; }

        [MetaDataProps]
        public virtual DateTime fileSystemInfoLastModifiedDateTime { get; set; }

        /// <summary>
        /// Obsolete without a message or error flag only makes the compiler warn where the property
        /// is used; the MetaDataProps marker stays, so reflection still finds it.
        /// </summary>
        [MetaDataProps]
        [Obsolete]
        public virtual int? folderChildCount { get; set; }

        [MetaDataProps]
        [Obsolete]
        public virtual string deletedstate { get; set; }

        public virtual string packageType { get; set; }

        [MetaDataProps]
        [Obsolete]
        public virtual string parentReferencePath { get; set; }

        [MetaDataProps]
        [Obsolete]
        public virtual string fileReferencePath { get; set; }

        [MetaDataProps]
        [Obsolete]
        public virtual string sharedScope { get; set; }

        [MetaDataProps]
        [Obsolete]
        public virtual string sharepointIdsListId { get; set; }

        [MetaDataProps]
        [Obsolete]
        public virtual string sharepointIdsListItemUniqueId { get; set; }

        [MetaDataProps]
        [Obsolete]
        public virtual Guid? sharepointIdsSiteId { get; set; }

        /// <summary>
        /// The getter formats sharepointIdsWebId and the empty setter discards any assigned value,
        /// so a deserializer or mapper writing here changes nothing. When sharepointIdsWebId has no
        /// value, Nullable ToString gives an empty string.
        /// </summary>
        [MetaDataProps]
        [Obsolete]
        public virtual string sharepointIdsWebIdString { get { return sharepointIdsWebId.ToString(); } set { } }

        public virtual Guid? sharepointIdsWebId { get; set; }
        
        /// <summary>
        /// Nullable, so null can be told apart from a count of zero.
        /// </summary>
        [MetaDataProps]
        public virtual Int64? cTagCount { get; set; }

        [MetaDataProps]
        public virtual Int64? eTagCount { get; set; }

        [MetaDataProps]
        public virtual string filePath { get; set; }

        /// <summary>
        /// hexFilePath and hexParentPath are separate strings beside filePath and parentPath;
        /// nothing here derives one from the other.
        /// </summary>
        [MetaDataProps]
        public virtual string hexFilePath { get; set; }

        [MetaDataProps]
        public virtual string hexParentPath { get; set; }

        [MetaDataProps]
        public virtual int level { get; set; }

        [MetaDataProps]
        public virtual DateTime logData { get; set; }

        [MetaDataProps]
        public virtual string parentPath { get; set; }


        public virtual Audio audio { get; set; }

        public virtual Malware malware { get; set; }

        public virtual Content content { get; set; }

        /// <summary>
        /// createdBy keeps the whole IdentitySet, while the obsolete createdByDisplayName,
        /// createdByEmail and createdById hold flat strings beside it.
        /// </summary>
        [MetaDataProps]
        public virtual IdentitySet createdBy { get; set; }

        [MetaDataProps]
        [Obsolete]
        public virtual string createdByDisplayName { get; set; }

        [MetaDataProps]
        [Obsolete]
        public virtual string createdByEmail { get; set; }

        [MetaDataProps]
        public virtual int createdByFlag { get; set; }

        [MetaDataProps]
        [Obsolete]
        public virtual string createdById { get; set; }

        [MetaDataProps]
        public virtual bool createdByExternalUser { get; set; }

        [MetaDataProps]
        public virtual Deleted deleted { get; set; }

        public virtual File file { get; set; }

        [MetaDataProps]
        public virtual FileSystemInfo fileSystemInfo { get; set; }

        [MetaDataProps]
        public virtual Folder folder { get; set; }

        [MetaDataProps]
        [JsonProperty("id")]
        public virtual string id { get; set; }

        public virtual Image image { get; set; }

        [MetaDataProps]
        public virtual IdentitySet lastModifiedBy { get; set; }

        [MetaDataProps]
        [Obsolete]
        public virtual string lastModifiedByDisplayName { get; set; }

        [MetaDataProps]
        [Obsolete]
        public virtual string lastModifiedByEmail { get; set; }

        [MetaDataProps]
        public virtual int lastModifiedByFlag { get; set; }

        [MetaDataProps]
        [Obsolete]
        public virtual string lastModifiedById { get; set; }

        /// <summary>
        /// lastModifiedDateTime is held as a string, unlike the DateTime file-system timestamps, so
        /// any parsing or ordering by time is left to the code that reads it.
        /// </summary>
        [MetaDataProps]
        public virtual string lastModifiedDateTime { get; set; }

        public virtual Location location { get; set; }

        /// <summary>
        /// These JSON keys start with @, which a C# identifier cannot, so JsonProperty binds each
        /// Graph annotation key to a plain property name.
        /// </summary>
        [JsonProperty("@microsoft.graph.conflictBehavior")]
        public virtual string microsoftGraphConflictBehavior { get; set; }

        [JsonProperty("@microsoft.graph.downloadUrl")]
        public virtual string microsoftGraphDownloadUrl { get; set; }

        [JsonProperty("@microsoft.graph.sourceUrl")]
        public virtual string microsoftGraphSourceUrl { get; set; }

        public virtual Package package { get; set; }

        [MetaDataProps]
        public virtual ItemReference parentReference { get; set; }

        public virtual PendingOperations pendingOperations { get; set; }

        public virtual Photo photo { get; set; }

        public virtual Publication publication { get; set; }

        public virtual RemoteItem remoteItem { get; set; }

        public virtual Root root { get; set; }

        public virtual SearchResult searchResult { get; set; }

        public virtual Shared shared { get; set; }

        /// <summary>
        /// A plain bool, so when the JSON lacks this key the property keeps its default of false.
        /// </summary>
        [JsonProperty("@microsoft.graph.sharedChanged")]
        public virtual bool sharedChanged { get; set; }

        [MetaDataProps]
        public virtual SharepointIds sharepointIds { get; set; }

        public virtual SpecialFolder specialFolder { get; set; }

        public virtual Video video { get; set; }

        /// <summary>
        /// The flat hash, folder view, image, location and pending-operation values sit beside the
        /// nested file, folder, image, location and pendingOperations objects; none of them carries
        /// MetaDataProps.
        /// </summary>
        public virtual string fileHashescrc32Hash { get; set; }

        public virtual string fileHashesQuickXorHash { get; set; }

        public virtual string fileHashesSha1Hash { get; set; }

        public virtual string fileHashesSha256Hash { get; set; }

        public virtual string folderViewSortBy { get; set; }

        public virtual string folderViewSortOrder { get; set; }

        public virtual string folderViewViewType { get; set; }

        public virtual int imageHeight { get; set; }

        public virtual int imageWidth { get; set; }

        public virtual double locationAltitude { get; set; }

        public virtual double locationLatitude { get; set; }

        public virtual double locationLongitude { get; set; }

        public virtual string pendingOperationsQueuedDateTime { get; set; }

        public virtual string SearchResult_onClickTelemetryUrl { get; set; }

        [MetaDataProps]
        public virtual string driveName { get; set; }

        [MetaDataProps]
        public virtual int fileType { get; set; }

        [MetaDataProps]
        public virtual bool isCopied { get; set; }
        
        [MetaDataProps]
        public virtual bool isFile { get; set; }

        [MetaDataProps]
        public virtual bool isFolder { get; set; }

        [MetaDataProps]
        public virtual bool isMoved { get; set; }

        [MetaDataProps]
        public virtual bool movedAtleastOneTime { get; set; }

        [MetaDataProps]
        public virtual bool isMovedTo { get; set; }

        
        [MetaDataProps]
        public virtual bool isDeleted { get; set; }
         
        [MetaDataProps]
        public virtual bool isRestrored { get; set; }

        [MetaDataProps]
        public virtual bool isRenamed { get; set; }

        [MetaDataProps]
        public virtual bool isNewFile { get; set; }

        [MetaDataProps]
        public virtual bool isRoot { get; set; }

        [MetaDataProps]
        public virtual bool isSystemCreatedFile { get; set; }

        [MetaDataProps]
        public virtual bool isSystemModifiedFile { get; set; }


        [MetaDataProps]
        public virtual string movedFrom { get; set; }

        [MetaDataProps]
        public virtual string siteName { get; set; }

        [MetaDataProps]
        public virtual bool isMalware { get; set; }

        /// <summary>
        /// DriveItemVersion.Transform adds a version's size and a count of one to same-named fields
        /// on a DriveItem, so these hold running totals across versions.
        /// </summary>
        [MetaDataProps]
        public virtual Int64 versionSize { get; set; }

        [MetaDataProps]
        public virtual Int64 totalVersions { get; set; }
        
        [MetaDataProps]
        public virtual bool createdByUser { get; set; }

        [MetaDataProps]
        public virtual bool createdByApplication { get; set; }

        [MetaDataProps]
        public virtual String DBid { get; set; }

        /// <summary>
        /// None of the flags from here to the end of the class carries the MetaDataProps marker.
        /// </summary>
        public virtual Boolean ShouldGetPermissions { get; set; }
        public virtual Boolean hasChildObjects { get; set; }

        public virtual Boolean hasNonFolderParent { get; set; }
        public virtual Boolean forceFalse { get; set; }

        public virtual Boolean lastModifiedByApplication { get; set; }

        public virtual Boolean lastModifiedByUser { get; set; }

        public virtual Boolean lastModifiedByExternalUser { get; set; }

        public virtual Boolean neverModified { get; set; }

        public virtual Boolean isEmptyFolder { get; set; }

        /// <summary>
        /// The empty constructor and lack of members mean this attribute records nothing beyond its
        /// presence, and AttributeUsage limits it to properties.
        /// </summary>
        [AttributeUsage(AttributeTargets.Property)]
        public class MetaDataProps : Attribute
        {
            public MetaDataProps()
            {

            }
        }
    }

    /// <summary>
    /// Holds permission and sharing timestamps as non-nullable DateTime, so an event that never
    /// happened reads as DateTime.MinValue.
    /// </summary>
    public class permissionRelatedProps
    {
        [dateTime]
        public virtual DateTime addedAnonymousLinkDateTime { get; set; }

        [dateTime]
        public virtual DateTime addedPermissionDateTime { get; set; }

        [dateTime]
        public virtual DateTime deletedAnonymousLinkDateTime { get; set; }

        [dateTime]
        public virtual DateTime deletedPermissionModifiedDateTime { get; set; }

        /// <summary>
        /// The organizationLink, reshared, restored and userLink times lack the dateTime marker, so
        /// code selecting by that marker skips them.
        /// </summary>
        public virtual DateTime organizationLinkAddedDateTime { get; set; }

        public virtual DateTime organizationLinkDeletedDateTime { get; set; }

        public virtual DateTime resharedDateTime { get; set; }

        public virtual DateTime restoredTime { get; set; }

        [dateTime]
        public virtual DateTime sharedForTheFirstTime { get; set; }

        [dateTime]
        public virtual DateTime sharingModifiedDateTime { get; set; }

        [dateTime]
        public virtual DateTime stoppedExternalSharingDateTime { get; set; }

        [dateTime]
        public virtual DateTime stoppedSharingDateTime { get; set; }

        [dateTime]
        public virtual DateTime userAddedDateTime { get; set; }

        [dateTime]
        public virtual DateTime userDeletedDateTime { get; set; }

        public virtual DateTime userLinkAddedDateTime { get; set; }

        public virtual DateTime userLinkDeletedDateTime { get; set; }

        [dateTime]
        public virtual DateTime externallyResharedDateTime { get; set; }

        [dateTime]
        public virtual DateTime externallySharedForTheFirstTime { get; set; }

        /// <summary>
        /// An empty marker like MetaDataProps, also limited to properties.
        /// </summary>
        [AttributeUsage(AttributeTargets.Property)]
        public class dateTime : Attribute
        {
            public dateTime()
            {
            }
        }
    }

}
