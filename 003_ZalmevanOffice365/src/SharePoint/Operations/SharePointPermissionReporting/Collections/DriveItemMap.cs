/*
 * Maps the DriveItem entity onto one relational table through NHibernate's code-based mapping, and
 * creates lookup indexes on that table. The constructor names the table and declares a six-column
 * composite key. It then folds nested objects into prefixed columns, maps a long list of scalar
 * columns, and stores string sets and one string-to-count dictionary as JSON columns.
 * CreateIndexes is a separate static call that reads the same static table name, so the mapping
 * and the indexes target one table. It sends each index through a batch tracker under its own key
 * and reports whether any index task is still pending.
 */
namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
    using Zalmevan.Common.Utils;
    using Zalmevan.ProductCore.Essentials.Tracking;
    using Zalmevan.ProductCore.Persistence;
    using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
    using NHibernate.Mapping.ByCode.Conformist;

    /// <summary>
    /// NHibernate builds the mapping by running this constructor. Every column the table holds for
    /// a DriveItem is declared here, and a DriveItem property not named below is neither written
    /// nor read.
    /// </summary>
    public class DriveItemMap : ClassMapping<DriveItem>
    {
        /// <summary>
        /// Set before first use from the fixed text joined with the DriveItem class name, then
        /// passed through the naming helper. Renaming the DriveItem class therefore changes the
        /// table that both the mapping and the indexes target. The field is public, static and
        /// writable, so a value assigned before the mapper is built changes the table for the
        /// constructor and for CreateIndexes alike.
        /// </summary>
        public static string tableName = Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase("spod_analytics" + (typeof(DriveItem)).Name);
       
        public DriveItemMap() {
            // First part of every component column prefix. Each component appends its own property
            // name, so columns from different nested objects get different prefixes.
            string prefixName = "Component";
            // Must name the table that CreateIndexes indexes; both read tableName, which keeps
            // them in step.
            Table(tableName);
            // The key is the combination of all six values. The same id under a different parent,
            // drive, site, site type or tenant is a separate row, and loading by key needs all six
            // values.
            ComposedId(map =>
            {
                map.Property(x => x.tenantIdPk);
                map.Property(x => x.siteType);
                map.Property(x => x.siteIdPk);
                map.Property(x => x.driveIdPk);
                // parentId is part of the key, and NHibernate does not allow a key value of a
                // loaded entity to be altered. Moving an item under another parent therefore
                // cannot be stored by editing parentId on the loaded entity; it is a row with a
                // different key.
                map.Property(x => x.parentId);
                map.Property(x => x.id);
            });
                //Complex types
                Component(x => x.sharepointIds, SharepointIds.GetComponentMapAction(prefixName + Zalmevan.Common.Utils.StringUtil.FirstCharToUpper("sharepointIds")));
                // Components are mapped inline, so they add columns to this row rather than
                // creating joined tables. Each component's columns use a prefix of "Component"
                // followed by the property name passed through FirstCharToUpper; here the helper
                // receives "fileSystemInfo". The flat fileSystemInfo date properties further down
                // are mapped as their own properties, apart from this component.
                Component(x => x.fileSystemInfo, FileSystemInfo.GetComponentMapAction(prefixName + Zalmevan.Common.Utils.StringUtil.FirstCharToUpper("fileSystemInfo")));
                // createdBy and lastModifiedBy share the IdentitySet component mapping. The prefix
                // is the only argument that differs between the two calls, and it is what keeps
                // their columns apart in one table, so the two prefix strings must stay distinct.
                Component(x => x.createdBy, IdentitySet.GetComponentMapAction(prefixName + Zalmevan.Common.Utils.StringUtil.FirstCharToUpper("createdBy")));
                Component(x => x.lastModifiedBy, IdentitySet.GetComponentMapAction(prefixName + Zalmevan.Common.Utils.StringUtil.FirstCharToUpper("lastModifiedBy")));
                // parentReference is inline as well, and it sits beside the flat
                // parentReferencePath and parentId columns. The mapping does not tie these values
                // to each other, so the code that fills the entity sets each one.
                Component(x => x.parentReference, ItemReference.GetComponentMapAction(prefixName + Zalmevan.Common.Utils.StringUtil.FirstCharToUpper("parentReference")));
                Component(x => x.folder, Folder.GetComponentMapAction(prefixName + Zalmevan.Common.Utils.StringUtil.FirstCharToUpper("folder")));
                Component(x => x.shared, Shared.GetComponentMapAction(prefixName + Zalmevan.Common.Utils.StringUtil.FirstCharToUpper("shared")));
                
                //Primitive Types
                Property(x => x.fileSystemInfoCreatedDateTime);
                Property(x => x.fileSystemInfoLastModifiedDateTime);
                Property(x => x.fileSystemInfoLastAccessedDateTime);
                // A length of 4001 is set on the path, name, tag, URL and identity text columns.
                // String properties listed without a length keep the mapping's default, so a
                // string that must hold longer values needs this setting added to its line.
                Property(x => x.hexParentPath, mapping =>mapping.Length(4001));
                Property(x => x.driveId, mapping =>mapping.Length(4001));
                Property(x => x.parentReferencePath, mapping =>mapping.Length(4001));
                Property(x => x.fileReferencePath, mapping =>mapping.Length(4001));
                // The sharepointIds values are mapped twice: through the component above and as
                // these flat properties. Each mapping stores what its own property holds, and
                // neither copies its value into the other.
                Property(x => x.sharepointIdsListId);
                Property(x => x.sharepointIdsListItemUniqueId);
                Property(x => x.sharepointIdsSiteId);
                Property(x => x.sharepointIdsWebId);
                Property(x => x.sharepointIdsWebIdString);
                Property(x => x.isDeleted);
                Property(x => x.cTag, mapping =>mapping.Length(4001));
                Property(x => x.eTag, mapping =>mapping.Length(4001));
                // CreateIndexes indexes this column under the literal name "size". Renaming the
                // property changes the mapped column, and the index call would then no longer
                // match it.
                Property(x => x.size);
                Property(x => x.deletedstate, mapping =>mapping.Length(4001));
                Property(x => x.description, mapping =>mapping.Length(4001));
                Property(x => x.fileMimeType, mapping =>mapping.Length(4001));
                Property(x => x.createdByFlag);
                Property(x => x.createdByDisplayName, mapping =>mapping.Length(4001));
                Property(x => x.createdByEmail, mapping =>mapping.Length(4001));
                Property(x => x.createdById, mapping =>mapping.Length(4001));
                Property(x => x.createdByExternalUser);
                Property(x => x.lastModifiedByFlag);
                Property(x => x.lastModifiedByDisplayName, mapping =>mapping.Length(4001));
                Property(x => x.lastModifiedByEmail, mapping =>mapping.Length(4001));
                Property(x => x.lastModifiedById, mapping =>mapping.Length(4001));
                Property(x => x.folderChildCount);
                Property(x => x.sharedScope, mapping =>mapping.Length(4001));
                // name and hexParentPath are indexed by CreateIndexes on lower(column). A lookup
                // uses such an index only when its filter applies the same lower() expression.
                Property(x => x.name, mapping =>mapping.Length(4001));
                Property(x => x.isRoot);
                Property(x => x.webUrl, mapping =>mapping.Length(4001));
                Property(x => x.isShared);
                Property(x => x.isSharedExternally);
                Property(x => x.usersCount);
                Property(x => x.externalUsersCount);
                Property(x => x.isSharedExternallyBefore);
                Property(x => x.groupsCount);
                Property(x => x.sharedWithType);
                Property(x => x.logData);
                Property(x => x.totalSharingLinks);
                Property(x => x.totalAnonymousLinks);
                Property(x => x.assignedRoles);
                Property(x => x.permissionClassification);
                Property(x => x.hasInheritedPermissions);
                Property(x => x.isRestrored);
                Property(x => x.filePath, mapping =>mapping.Length(4001));
                Property(x => x.hasUniquePermissions);
                Property(x => x.sharedSources);
                Property(x => x.externallySharedSources);
                Property(x => x.level);
                Property(x => x.hexFilePath, mapping =>mapping.Length(4001));
                Property(x => x.hasExternallySharedChildren);
                Property(x => x.movedFrom, mapping =>mapping.Length(4001));
                Property(x => x.isMoved);
                Property(x => x.movedAtleastOneTime);
                Property(x => x.isMovedTo);
                Property(x => x.isFolder);
                Property(x => x.parentPath, mapping =>mapping.Length(4001));
                Property(x => x.siteName, mapping =>mapping.Length(4001));
                Property(x => x.driveName, mapping =>mapping.Length(4001));
                Property(x => x.sharedForTheFirstTime);
                Property(x => x.externallySharedForTheFirstTime);
                Property(x => x.sharingModifiedDateTime);
                Property(x => x.isSystemCreatedFile);
                Property(x => x.isSystemModifiedFile);
                Property(x => x.isUnknownOrHidden);
                Property(x => x.cTagCount);
                Property(x => x.eTagCount);
                Property(x => x.hasOnlyAnonymousLink);
                Property(x => x.hasOnlyExternalUsers);
                Property(x => x.fileType);
                Property(x => x.totalExternalUsersInheritedFromParent);
                Property(x => x.TotalInheritedUser);
                Property(x => x.TotalInheritedPermissions);
                Property(x => x.TotalInheritedLinks);
                Property(x => x.TotalInheritedGroups);
                // These counts are plain columns. The mapping neither computes them nor checks
                // them against the JSON sets at the end of this list, so the code that fills a
                // DriveItem decides their values.
                Property(x => x.totalPermissions);
                Property(x => x.TotalUniquePermissions);
                Property(x => x.TotalUniqueSharingLinks);
                Property(x => x.onlyHasLinkWithScope);
                Property(x => x.externalPermissionCount);
                Property(x => x.externalSharingLinkCount);
                Property(x => x.nonInheritedExternalSharingLinkCount);
                Property(x => x.hasInternalAndExternalPermissions);
                Property(x => x.hasInternalAndExternalUsers);
                Property(x => x.isFile);
                Property(x => x.HasUniqueInheritedPermissions);
                Property(x => x.isMalware);
                Property(x => x.isRenamed);
                Property(x => x.sharedWithMemberType);
                Property(x => x.hasLinksWhichExpires);
                Property(x => x.hasLinkTypePermission);
                Property(x => x.hasAnonymousLinks);
                Property(x => x.hasLinkNeverExpires);
                Property(x => x.hasLinkWithPassword);
                Property(x => x.hasLinkWithoutPassword);
                Property(x => x.isModifiedByOtherUser);
                Property(x => x.versionSize);
                Property(x => x.totalVersions);
                Property(x => x.hasExternalSharingLinkNeverExpires);
                Property(x => x.hasExternalSharingLinkExpires);
                Property(x => x.hasExternalUsersInAnonymousLinks);
                Property(x => x.hasPassWordLinksExpires);
                Property(x => x.hasLinkWithoutPasswordExpires);
                Property(x => x.hasOnlyExternalUsersAndExpires);
                Property(x => x.hasPassWordLinksNeverExpires);
                Property(x => x.hasLinkWithoutPasswordNeverExpires);
                Property(x => x.hasOnlyExternalUsersAndNeverExpires);
                Property(x => x.hasBothAnonymousAndOrganizationLinks);
                Property(x => x.hasLinksWithScope);
                Property(x => x.internalUsersCount);
                Property(x => x.externalDomainsCount);
                Property(x => x.totalInheritedInternalUsers);
                Property(x => x.hasExternalUsersInSpecificPeopleLinks);
                Property(x => x.RenamedCount);
                Property(x => x.hasExternalUsersInheritedFromAnonymousLinks);
                Property(x => x.hasExternalUsersInAnonymousLinksExplicitly);
                Property(x => x.hasExternalUsersInAnonymousLinksView);
                Property(x => x.hasExternalUsersInAnonymousLinksEdit);
                Property(x => x.hasExternalUsersInAnonymousLinksReview);
                Property(x => x.hasExternalUsersInAnonymousLinksWithPassword);
                Property(x => x.hasExternalUsersInAnonymousLinksWithoutPassword);
                Property(x => x.hasExternalUsersInAnonymousLinksExpires);
                Property(x => x.hasExternalUsersInAnonymousLinksNeverExpires);
                Property(x => x.totalExternalUsersInvitedFromAnonymousLinks);
                Property(x => x.hasExternalUsersInAnonymousLinksViewAndEdit);
                Property(x => x.hasOnlySpecificPeopleLinks);
                Property(x => x.hasExternalUsersInSpecificPeopleLinksView);
                Property(x => x.hasExternalUsersInSpecificPeopleLinksEdit);
                Property(x => x.hasExternalUsersInSpecificPeopleLinksReview);
                Property(x => x.hasExternalUsersInSpecificPeopleLinksBlockDownload);
                Property(x => x.hasExternalUsersInSpecificPeopleLinksNoBlockDownload);
                Property(x => x.hasExternalUsersInSpecificPeopleLinksViewAndEdit);
                Property(x => x.hasExternalUsersInheritedFromSpecificPeopleLinks);
                Property(x => x.hasExternalUsersInSpecificPeopleLinksExplicitly);
                Property(x => x.hasOnlyOrganizationLinks);
                Property(x => x.totalExternalUsersAccessFromUserLinks);
                Property(x => x.hasOnlyRootPermissions);
                Property(x => x.sharedWithGroups);
                Property(x => x.sharedWithSharepointGroups);
                Property(x => x.sharedWithO365Groups);
                Property(x => x.hasExternalUsersInDirectPermissions);
                Property(x => x.hasExternalUsersInDirectPermissionsRead);
                Property(x => x.hasExternalUsersInDirectPermissionsWrite);
                Property(x => x.hasExternalUsersInDirectPermissionsOwner);
                Property(x => x.hasExternalUsersInheritedFromSites);
                Property(x => x.hasExternalUsersInheritedFromParent);
                Property(x => x.hasInheritedExternalUsers);
                Property(x => x.hasInheritedExternalUsersView);
                Property(x => x.hasInheritedExternalUsersEdit);
                Property(x => x.hasInheritedExternalUsersReview);
                Property(x => x.hasExplicitExternalUsersView);
                Property(x => x.hasExplicitExternalUsersEdit);
                Property(x => x.hasExplicitExternalUsersReview);
                Property(x => x.hasExternalUsersInheritedFromDirectPermissions);
                Property(x => x.hasExternalUsersInDirectPermissionsExplicitly);
                Property(x => x.sharedChanged);
                Property(x => x.isCopied);
                Property(x => x.createdByUser);
                Property(x => x.createdByApplication);
                Property(x => x.hasChildObjects);
                Property(x => x.hasNonFolderParent);
                Property(x => x.lastModifiedByApplication);
                Property(x => x.lastModifiedByExternalUser);
                Property(x => x.lastModifiedByUser);
                Property(x => x.neverModified);
                Property(x => x.isEmptyFolder);
                Property(x => x.totalExplicitInternalUsers);
                // The anonymous link counts come as overall totals and as explicit and inherited
                // groups that run through the lines below. Each is a separate column with no
                // relation declared between them, so explicit plus inherited equalling the total
                // is not enforced here.
                Property(x => x.TotalAnonymousLinksWithWrite);
                Property(x => x.TotalAnonymousLinksWithRead);
                Property(x => x.TotalAnonymousLinksWithExpiry);
                Property(x => x.TotalAnonymousLinksWithoutExpiry);
                Property(x => x.TotalAnonymousLinkWithPassword);
                Property(x => x.TotalAnonymousLinksWithoutPassword);
                Property(x => x.TotalAnonymousLinksWithBLockDownload);
                Property(x => x.TotalAnonymousLinksWithoutBlockDownload);
                Property(x => x.TotalAnonymousLinksWithReadWithPassWord);
                Property(x => x.TotalAnonymousLinksWithReadWihtoutPassword);
                Property(x => x.TotalAnonymousLinksWithReadWithExpiry);
                Property(x => x.TotalAnonymousLinksWithReadWithoutExpiry);
                Property(x => x.TotalAnonymousLinksWithEditWithPassWord);
                Property(x => x.TotalAnonymousLinksWithEditWithoutPassWord);
                Property(x => x.TotalAnonymousLinksWithEditWithExpiry);
                Property(x => x.TotalAnonymousLinksWithEditWithoutExpiry);
                Property(x => x.TotalAnonymousLinskWithReview);
                Property(x => x.TotalAnonymousLinksWithoutPasswordWithoutExpiry);
                Property(x => x.TotalAnonymousLinksWithoutPasswordWithExpiry);
                Property(x => x.TotalAnonymousLinksWithPasswordWithoutExpiry);
                Property(x => x.TotalAnonymousLinksWithPasswordWithExpiry);
                Property(x => x.totalExplicitAnonymousLinks);
                Property(x => x.totalExplicitAnonymousLinksRead);
                Property(x => x.totalExplicitAnonymousLinksWrite);
                Property(x => x.totalExplicitAnonymousLinksReview);
                Property(x => x.totalExplicitAnonymousLinksWithExpiry);
                Property(x => x.totalExplicitAnonymousLinksWithoutExpiry);
                Property(x => x.TotalExplicitAnonymousLinkWithPassword);
                Property(x => x.TotalExplicitAnonymousLinksWithoutPassword);
                Property(x => x.TotalExplicitAnonymousLinksWithPasswordWithExpiry);
                Property(x => x.TotalExplicitAnonymousLinksWithPasswordWithoutExpiry);
                Property(x => x.TotalExplicitAnonymousLinksWithoutPasswordWithExpiry);
                Property(x => x.TotalExplicitAnonymousLinksWithoutPasswordWithoutExpiry);
                Property(x => x.TotalExplicitAnonymousLinksWithBLockDownload);
                Property(x => x.TotalExplicitAnonymousLinksWithoutBlockDownload);
                Property(x => x.totalInheritedAnonymousLinks);
                Property(x => x.totalInheritedAnonymousLinksRead);
                Property(x => x.totalInheritedAnonymousLinksWrite);
                Property(x => x.totalInheritedAnonymousLinksReview);
                Property(x => x.totalInheritedAnonymousLinksWithExpiry);
                Property(x => x.totalInheritedAnonymousLinksWithoutExpiry);
                Property(x => x.TotalInheritedAnonymousLinkWithPassword);
                Property(x => x.TotalInheritedAnonymousLinksWithoutPassword);
                Property(x => x.TotalInheritedAnonymousLinksWithPasswordWithExpiry);
                Property(x => x.TotalInheritedAnonymousLinksWithPasswordWithoutExpiry);
                Property(x => x.TotalInheritedAnonymousLinksWithoutPasswordWithExpiry);
                Property(x => x.TotalInheritedAnonymousLinksWithoutPasswordWithoutExpiry);
                Property(x => x.TotalInheritedAnonymousLinksWithBLockDownload);
                Property(x => x.TotalInheritedAnonymousLinksWithoutBlockDownload);
                // The organization and specific-people link counts follow the same pattern as the
                // anonymous ones: an overall total, then explicit and inherited variants. Each
                // variant adds one column.
                Property(x => x.totalOrganizationLinks);
                Property(x => x.TotalOrganizationLinksWithRead);
                Property(x => x.TotalOrganizationLinksWithWrite);
                Property(x => x.TotalOrganizationLinksWithReview);
                Property(x => x.TotalOrganizationLinksViewWithBlockDownload);
                Property(x => x.TotalOrganizationLinksViewWithoutBlockDownload);
                Property(x => x.totalExplicitOrganizationLinks);
                Property(x => x.totalExplicitOrganizationLinksRead);
                Property(x => x.totalExplicitOrganizationLinksWrite);
                Property(x => x.totalExplicitOrganizationLinksReview);
                Property(x => x.totalExplicitOrganizationLinksViewWithBlockDownload);
                Property(x => x.totalExplicitOrganizationLinksViewWithoutBlockDownload);
                Property(x => x.totalInheritedOrganizationLinks);
                Property(x => x.totalInheritedOrganizationLinksRead);
                Property(x => x.totalInheritedOrganizationLinksWrite);
                Property(x => x.totalInheritedOrganizationLinksReview);
                Property(x => x.totalInheritedOrganizationLinksViewWithBlockDownload);
                Property(x => x.totalInheritedOrganizationLinksViewWithoutBlockDownload);
                Property(x => x.totalSpecificPeopleLink);
                Property(x => x.TotalSpecificPeopleLinkWithRead);
                Property(x => x.TotalSPecificPeopleLinkWithWrite);
                Property(x => x.TotalSpecificPeopleLinkWithReview);
                Property(x => x.TotalSpecificPeopleLinkViewWithBlockDownload);
                Property(x => x.TotalSpecificPeopleLinkViewWithoutBlockDownload);
                Property(x => x.TotalSpecificPeopleLinksWithExternalUsers);
                Property(x => x.TotalSpecificPeopleLinksWithOnlyExternalUsers);
                Property(x => x.totalExplicitSpecificPeopleLinks);
                Property(x => x.totalExplicitSpecificPeopleLinksRead);
                Property(x => x.totalExplicitSpecificPeopleLinksWrite);
                Property(x => x.totalExplicitSpecificPeopleLinksReview);
                Property(x => x.totalExplicitSpecificPeopleLinksWithOnlyExternalUsers);
                Property(x => x.totalExplicitSpecificPeopleLinksWithExternalUsers);
                Property(x => x.totalInheritedSpecificPeopleLinks);
                Property(x => x.totalInheritedSpecificPeopleLinksRead);
                Property(x => x.totalInheritedSpecificPeopleLinksWrite);
                Property(x => x.totalInheritedSpecificPeopleLinksReview);
                Property(x => x.totalInheritedSpecificPeopleLinksWithExternalUsers);
                Property(x => x.totalInheritedSpecificPeopleLinksWithOnlyExternalUsers);
                // The JsonType custom type serializes each set into a column whose SQL type is
                // declared as json. A HashSet holds each string once, so a value added twice in
                // memory is stored once. Changing the element type here means the stored JSON must
                // fit the new type when rows are loaded.
                Property(x => x.hashGroups, map => { map.Type<JsonType<System.Collections.Generic.HashSet<string>>>(); map.Column(col => col.SqlType("json")); });
                Property(x => x.hashUsers, map => { map.Type<JsonType<System.Collections.Generic.HashSet<string>>>(); map.Column(col => col.SqlType("json")); });
                Property(x => x.hashExternalDomains, map => { map.Type<JsonType<System.Collections.Generic.HashSet<string>>>(); map.Column(col => col.SqlType("json")); });
                Property(x => x.hashExternalUsers, map => { map.Type<JsonType<System.Collections.Generic.HashSet<string>>>(); map.Column(col => col.SqlType("json")); });
                Property(x => x.hashUniquePermissionUsers, map => { map.Type<JsonType<System.Collections.Generic.HashSet<string>>>(); map.Column(col => col.SqlType("json")); });
                Property(x => x.hashUniquePermissionGroups, map => { map.Type<JsonType<System.Collections.Generic.HashSet<string>>>(); map.Column(col => col.SqlType("json")); });
                Property(x => x.hashUsersInherited, map => { map.Type<JsonType<System.Collections.Generic.HashSet<string>>>(); map.Column(col => col.SqlType("json")); });
                // domainTypesStat is the only dictionary among the JSON columns; the others are
                // string sets. Its JSON holds string keys with integer values, and each key
                // appears once because dictionary keys are unique.
                Property(x => x.domainTypesStat, map => { map.Type<JsonType<System.Collections.Generic.Dictionary<string, int>>>(); map.Column(col => col.SqlType("json")); });
                Property(x => x.hashExternalUsersInvitedFromAnonymousLinks, map => { map.Type<JsonType<System.Collections.Generic.HashSet<string>>>(); map.Column(col => col.SqlType("json")); });
                Property(x => x.usersInvitedFromAnonymousLinks, map => { map.Type<JsonType<System.Collections.Generic.HashSet<string>>>(); map.Column(col => col.SqlType("json")); });
                Property(x => x.hashUniquePermissionExternalUsers, map => { map.Type<JsonType<System.Collections.Generic.HashSet<string>>>(); map.Column(col => col.SqlType("json")); });
                Property(x => x.hashExternalUsersInherited, map => { map.Type<JsonType<System.Collections.Generic.HashSet<string>>>(); map.Column(col => col.SqlType("json")); });
                Property(x => x.hashGroupsInherited, map => { map.Type<JsonType<System.Collections.Generic.HashSet<string>>>(); map.Column(col => col.SqlType("json")); });
                Property(x => x.hashInheritedPermissions, map => { map.Type<JsonType<System.Collections.Generic.HashSet<string>>>(); map.Column(col => col.SqlType("json")); });
                Property(x => x.hashInternalUsersInherited, map => { map.Type<JsonType<System.Collections.Generic.HashSet<string>>>(); map.Column(col => col.SqlType("json")); });
                Property(x => x.hashUniquePermissions, map => { map.Type<JsonType<System.Collections.Generic.HashSet<string>>>(); map.Column(col => col.SqlType("json")); });
                Property(x => x.hashExternalUsersAccessFromUserLinks, map => { map.Type<JsonType<System.Collections.Generic.HashSet<string>>>(); map.Column(col => col.SqlType("json")); });
        }

        /// <summary>
        /// Creates five single-column indexes and one two-column index on the mapped table, each
        /// through a BatchExecutionTracker task. Returns true when the tracker reports nothing
        /// pending. This is a separate call from the mapping, and the index statements can only
        /// apply once the table exists.
        /// </summary>
        public static bool CreateIndexes() {
            // The tracker name is "DBIndex_" plus nameof(DriveItem), which is "DBIndex_DriveItem".
            // Renaming the class changes the name passed to the tracker.
            BatchExecutionTracker trackerInfo = new BatchExecutionTracker("DBIndex_" + nameof(DriveItem), false);
            // If the tracker reports no pending task, the method returns true at once without
            // calling DBService and without logging.
            if (!trackerInfo.HasAnyPendingTask()) return true;

            // A two-column expression index on lower(parentId) and lower(id), so lookups that
            // lower both sides of the comparison can use it. The tracker key ends in
            // "_parentid_id" while the index is named with "_toLower". This entry is the only one
            // whose key and index name differ.
            trackerInfo.Execute(tableName + "_parentid_id", () => DBService.CreateIndex(tableName, new System.Collections.Generic.List<string> { "lower(" + StringUtil.CamelCaseToUnderscroreCase("parentId") + ")", "lower(" + StringUtil.CamelCaseToUnderscroreCase("id") + ")" }, tableName + "_toLower", false, null));
            // For example, a filter written as lower(name) = 'report.docx' can use this index, but
            // a filter on name = 'Report.docx' compares the raw column and cannot.
            trackerInfo.Execute(tableName + "_lowername", () => DBService.CreateIndex(tableName, new System.Collections.Generic.List<string> { "lower(" + StringUtil.CamelCaseToUnderscroreCase("name") + ")" }, tableName + "_lowername", false, null));
            // Same pattern for hexParentPath: a single-column index on its lowered value, with the
            // tracker key and the index name built from the same suffix.
            trackerInfo.Execute(tableName + "_lowerhexparentpath", () => DBService.CreateIndex(tableName, new System.Collections.Generic.List<string> { "lower(" + StringUtil.CamelCaseToUnderscroreCase("hexParentPath") + ")" }, tableName + "_lowerhexparentpath", false, null));
            // The column is given as the literal "size" rather than through the naming helper. It
            // is indexed as is, without lower().
            trackerInfo.Execute(tableName + "_size", () => DBService.CreateIndex(tableName, new System.Collections.Generic.List<string> { "size" }, tableName + "_size", false, null));
            // The tracker key and the index name spell the column in underscore form by hand,
            // while the indexed column comes from the helper. Because they are built separately, a
            // change in the helper's output changes the indexed column but not the key or the
            // index name.
            trackerInfo.Execute(tableName + "_file_system_info_created_date_time", () => DBService.CreateIndex(tableName, new System.Collections.Generic.List<string> { StringUtil.CamelCaseToUnderscroreCase("fileSystemInfoCreatedDateTime") }, tableName + "_file_system_info_created_date_time", false, null));
            trackerInfo.Execute(tableName + "_file_system_info_last_modified_date_time", () => DBService.CreateIndex(tableName, new System.Collections.Generic.List<string> { StringUtil.CamelCaseToUnderscroreCase("fileSystemInfoLastModifiedDateTime") }, tableName + "_file_system_info_last_modified_date_time", false, null));

            // Done runs after all six Execute calls and before pending tasks are checked again, so
            // the status below reflects this run's six attempts.
            trackerInfo.Done(false, false);

            // True only if no task is still pending after this run. A task left pending makes it
            // false, and the next call to CreateIndexes gets past the early return and reaches the
            // Execute calls again.
            bool status = !trackerInfo.HasAnyPendingTask();
            // Logged only on calls that get past the early return.
            Log.Info($"DBIndex Status: {status}");

            return status;
        }
    }
}
