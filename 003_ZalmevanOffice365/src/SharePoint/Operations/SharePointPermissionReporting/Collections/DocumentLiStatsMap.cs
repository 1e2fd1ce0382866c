/*
 * Maps the DocumentLibStats entity to a relational table for NHibernate, using mapping-by-code
 * through ClassMapping. The constructor registers, in one pass, the table name, a six-part
 * composite key and every persisted property, and NHibernate reads those registrations when a
 * model mapper compiles the class mapping, so none of this runs per row. Most properties take
 * default column settings. The dictionary-valued properties are stored as JSON through the
 * JsonType user type with a json column type. Only members listed here are persisted, so this map
 * has to change in step with DocumentLibStats.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using System.Collections.Generic;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;

/// <summary>
/// Conformist mapping for DocumentLibStats; a model mapper picks up its constructor's
/// registrations, and any property of the entity not named in the constructor is neither loaded nor
/// saved.
/// </summary>
public class DocumentLiStatsMap : ClassMapping<DocumentLibStats>
{
    /// <summary>
    /// The name is built from the entity's type name, so renaming DocumentLibStats also changes the
    /// table this map targets. Before conversion the string is "spod_analytics" +
    /// "DocumentLibStats" = "spod_analyticsDocumentLibStats", which is then passed through
    /// StringUtil.CamelCaseToUnderscroreCase. The field is static and set once when the type
    /// initializes, and the constructor reads whatever value it holds at that moment.
    /// </summary>
    public static string tableName = StringUtil.CamelCaseToUnderscroreCase("spod_analytics" + typeof(DocumentLibStats).Name);

    /// <summary>
    /// Runs its registrations in a fixed order: table, then key, then the remaining columns;
    /// building the mapping once is enough, because NHibernate keeps the compiled result.
    /// </summary>
    public DocumentLiStatsMap()
    {
        // Points the entity at the table named by the static field rather than a name NHibernate
        // would derive from the class.
        Table(tableName);
        // The row key is the combination of all six properties with no generator, so every one of
        // them must be assigned before the entity is saved, and a save whose six values match an
        // existing row addresses that row.
        ComposedId(map =>
        {
            // The tenant is the first key part; two rows that differ only in tenantIdPk are
            // distinct rows.
            map.Property(x => x.tenantIdPk);
            map.Property(x => x.siteType);
            map.Property(x => x.siteIdPk);
            map.Property(x => x.driveIdPk);
            map.Property(x => x.parentIdPk);
            // id is only one part of the key: the same id under a different tenantIdPk, siteType,
            // siteIdPk, driveIdPk or parentIdPk gives a separate row, so lookups by id alone may
            // match several rows.
            map.Property(x => x.id);
        });


        // From here on, plain Property calls use NHibernate's default mapping, so each column's
        // name and type follow the property name and CLR type, plus any conventions the mapper
        // adds. Each line needs a matching column in the table.
        Property(x => x.siteId);
        Property(x => x.siteWebId);
        Property(x => x.hexFilePath);
        Property(x => x.isPreservationHoldLibrary);
        Property(x => x.fileCount);
        Property(x => x.folderCount);
        Property(x => x.fileSharedCount);
        Property(x => x.filesNotSharedCount);
        Property(x => x.folderSharedCount);
        Property(x => x.FoldersNotSharedCount);
        Property(x => x.filesSharedExternallyCount);
        Property(x => x.filesSharedInternallyCount);
        Property(x => x.foldersSharedExternallyCount);
        Property(x => x.foldersSharedInternallyCount);
        // Mapped as an ordinary column, not a version, so NHibernate neither fills it nor uses it
        // for optimistic concurrency; the value written is whatever the caller assigned.
        Property(x => x.updatedDateTime);
        Property(x => x.filesWithUniquePermission);
        Property(x => x.foldersWithOnlyRootPermission);
        Property(x => x.filesWithOnlyRootPermission);


        // The scalar counters from here down to versionSizeOfChildren are all default-mapped;
        // adding a counter to the entity without a line here leaves it unsaved, and removing a
        // line leaves its column untouched.
        Property(x => x.folderSize);
        Property(x => x.totalEmptyFolders);
        Property(x => x.totalFilesCreatedByUser);
        Property(x => x.totalFilesCreatedByApplication);
        Property(x => x.totalFilesCreatedByExternalUsers);
        Property(x => x.totalFilesCreatedByInternalUsers);
        Property(x => x.totalFoldersCreatedByUser);
        Property(x => x.totalFoldersCreatedByApplication);
        Property(x => x.totalFoldersCreatedByInternalUsers);
        Property(x => x.totalFilesNeverModified);
        Property(x => x.totalFoldersNeverModified);
        Property(x => x.totalFoldersLastModifiedByApplication);
        Property(x => x.totalFoldersLastModifiedByExternalUser);
        Property(x => x.totalFilesLastModifiedByUser);
        Property(x => x.totalFilesLastModifiedByApplication);
        Property(x => x.totalFilesLastModifiedByInternalUsers);
        Property(x => x.totalFilesLastModifiedByExternalUser);
        Property(x => x.totalFoldersLastModifiedByInternalUsers);
        Property(x => x.totalFoldersLastModifiedByUser);
        Property(x => x.TotalFilesWithOnlyAnonymousLinks);
        Property(x => x.TotalFilesWithOnlyOrganizationLinks);
        Property(x => x.TotalFilesWithOnlySpecificPeopleLinks);
        Property(x => x.TotalFilesWithBothAnonymousAndInternalLinks);
        Property(x => x.TotalFoldersWithBothAnonymousAndInternalLinks);
        Property(x => x.TotalFilesWithAnonymousLinksWithoutPassword);
        Property(x => x.TotalFilesWithAnonymousLinksWithoutBlockDownload);
        Property(x => x.TotalFoldersWithAnonymousLinksWithoutBlockDownload);
        Property(x => x.TotalFilesWithOnlyExternalUsers);
        // These counters are independent columns; the mapping keeps no rule tying totals such as
        // totalMalwareFiles to their breakdowns, so any consistency between them is up to whoever
        // sets the values.
        Property(x => x.totalMalwareFiles);
        Property(x => x.totalMalwareFilesDeleted);
        Property(x => x.totalMalwareFilesCreatedByExternalUser);
        Property(x => x.totalFilesModifiedAsMalware);
        Property(x => x.totalFilesRemovedMalwareContents);
        Property(x => x.totalFilesSharedInternallyAndExternally);
        Property(x => x.totalFoldersSharedInternallyAndExternally);
        Property(x => x.totalMalwareFilesCreatedByUser);
        Property(x => x.totalMalwareFilesCreatedByApplication);
        Property(x => x.totalMalwareFilesCreatedByInternalUser);
        Property(x => x.totalFilesSharedWithGroups);
        Property(x => x.totalFilesSharedWithSharePointGroups);
        Property(x => x.totalFilesSharedWithO365Groups);
        Property(x => x.totalFilesWithLinkExpiry);
        Property(x => x.totalFilesWithAnonymousLinks);
        Property(x => x.totalFilesWithOrganizationLinks);
        Property(x => x.totalFilesWithSpecificPeopleLinks);
        Property(x => x.totalFoldersWithSpecificPeopleLinks);
        Property(x => x.totalFoldersWithOrganizationLinks);
        Property(x => x.totalFilesWithoutLinkExpiry);
        Property(x => x.foldersWithUniquePermission);
        Property(x => x.totalFoldersWithOnlyAnonymousLinks);
        Property(x => x.totalFoldersWithOnlyExternalUsers);

        Property(x => x.totalFoldersSharedWithGroups);
        Property(x => x.totalFoldersSharedWithO365Groups);
        Property(x => x.totalFoldersSharedWithSharePointGroups);
        Property(x => x.totalFoldersWithLinkExpiry);
        Property(x => x.totalFoldersWithAnonymousLinks);
        Property(x => x.totalFoldersWithoutLinkExpiry);
        Property(x => x.totalFoldersWithoutPasswordLinks);
        Property(x => x.totalFoldersWithOnlyOrganizationLinks);
        Property(x => x.totalFoldersWithOnlySpecificPeopleLinks);

        // Expiry counters come in file and folder pairs; when one half of a pair is added to the
        // entity, both halves need lines here or only one is persisted.
        Property(x => x.totalFilesWithExternalSharingLinkNeverExpires);
        Property(x => x.totalFoldersWithExternalSharingLinkNeverExpires);
        Property(x => x.totalFilesHasOnlyExternalUsersAndNeverExpires);
        Property(x => x.totalFoldersHasOnlyExternalUsersAndNeverExpires);
        Property(x => x.totalFilesHasPassWordLinksNeverExpires);
        Property(x => x.totalFoldersHasPassWordLinksNeverExpires);
        Property(x => x.totalFilesHasLinkWithoutPasswordNeverExpires);
        Property(x => x.totalFoldersHasLinkWithoutPasswordNeverExpires);
        Property(x => x.totalFilesExternalSharingLinkExpires);
        Property(x => x.totalFoldersExternalSharingLinkExpires);
        Property(x => x.totalFilesHasOnlyExternalUsersAndExpires);
        Property(x => x.totalFoldersHasOnlyExternalUsersAndExpires);
        Property(x => x.totalFilesHasPasswordLinksExpires);
        Property(x => x.totalFoldersHasPasswordLinksExpires);
        Property(x => x.totalFilesHasLinkWithoutPasswordExpires);
        Property(x => x.totalFoldersHasLinkWithoutPasswordExpires);
        Property(x => x.totalFilesHasExternalUsersInAnonymousLinks);
        Property(x => x.totalFoldersHasExternalUsersInAnonymousLinks);
        Property(x => x.totalFilesHasExternalUsersInSpecificPeopleLinks);
        Property(x => x.totalFoldersHasExternalUsersInSpecificPeopleLinks);
        Property(x => x.totalFilesHasExternalUsersInAnonymousLinksView);
        Property(x => x.totalFoldersHasExternalUsersInAnonymousLinksView);
        Property(x => x.totalFilesHasExternalUsersInAnonymousLinksEdit);
        Property(x => x.totalFoldersHasExternalUsersInAnonymousLinksEdit);
        Property(x => x.totalFilesHasExternalUsersInAnonymousLinksReview);
        Property(x => x.totalFoldersHasExternalUsersInAnonymousLinksReview);
        Property(x => x.totalFilesHasExternalUsersInAnonymousLinksWithPassword);
        Property(x => x.totalFoldersHasExternalUsersInAnonymousLinksWithPassword);
        Property(x => x.totalFilesHasExternalUsersInAnonymousLinksWithoutPassword);
        Property(x => x.totalFoldersHasExternalUsersInAnonymousLinksWithoutPassword);
        Property(x => x.totalFilesHasExternalUsersInAnonymousLinksExpires);
        Property(x => x.totalFoldersHasExternalUsersInAnonymousLinksExpires);
        Property(x => x.totalFilesHasExternalUsersInAnonymousLinksNeverExpires);
        Property(x => x.totalFoldersHasExternalUsersInAnonymousLinksNeverExpires);
        Property(x => x.totalFilesHasExternalUsersInSpecificPeopleLinksView);
        Property(x => x.totalFoldersHasExternalUsersInSpecificPeopleLinksView);
        Property(x => x.totalFilesHasExternalUsersInSpecificPeopleLinksEdit);
        Property(x => x.totalFoldersHasExternalUsersInSpecificPeopleLinksEdit);
        Property(x => x.totalFilesHasExternalUsersInSpecificPeopleLinksReview);
        Property(x => x.totalFoldersHasExternalUsersInSpecificPeopleLinksReview);
        Property(x => x.totalFilesHasExternalUsersInSpecificPeopleLinksBlockDownload);
        Property(x => x.totalFoldersHasExternalUsersInSpecificPeopleLinksBlockDownload);
        Property(x => x.totalFilesHasExternalUsersInSpecificPeopleLinksNoBlockDownload);
        Property(x => x.totalFoldersHasExternalUsersInSpecificPeopleLinksNoBlockDownload);
        Property(x => x.totalFilesHasExternalUsersInDirectPermissions);
        Property(x => x.totalFoldersHasExternalUsersInDirectPermissions);
        Property(x => x.totalFilesHasExternalUsersInDirectPermissionsRead);
        Property(x => x.totalFoldersHasExternalUsersInDirectPermissionsRead);
        Property(x => x.totalFilesHasExternalUsersInDirectPermissionsWrite);
        Property(x => x.totalFoldersHasExternalUsersInDirectPermissionsWrite);
        Property(x => x.totalFilesHasExternalUsersInDirectPermissionsOwner);
        Property(x => x.totalFoldersHasExternalUsersInDirectPermissionsOwner);
        Property(x => x.totalFilesHasExternalUsersInDirectPermissionsExplicitly);
        Property(x => x.totalFilesHasExternalUsersInheritedFromDirectPermissions);
        Property(x => x.totalFilesHasExternalUsersInSpecificPeopleLinksExplicitly);
        Property(x => x.totalFilesHasExternalUsersInheritedFromSpecificPeopleLinks);
        Property(x => x.totalFilesHasExternalUsersInAnonymousLinksExplicitly);
        Property(x => x.totalFilesHasExternalUsersInheritedFromAnonymousLinks);
        Property(x => x.totalFoldersHasExternalUsersInheritedFromAnonymousLinks);
        Property(x => x.totalFilesHasExplicitExternalUsersReview);
        Property(x => x.totalFoldersHasExplicitExternalUsersReview);
        Property(x => x.totalFilesHasExplicitExternalUsersEdit);
        Property(x => x.totalFoldersHasExplicitExternalUsersEdit);
        Property(x => x.totalFilesHasInheritedExternalUsersView);
        Property(x => x.totalFoldersHasInheritedExternalUsersView);
        Property(x => x.totalFilesHasInheritedExternalUsers);
        Property(x => x.totalFoldersHasInheritedExternalUsers);

        // Like every other counter here, these two pairs are separate columns with no relation
        // enforced by the mapping.
        Property(x => x.totalFilesHasExternalUsersInheritedFromParent);
        Property(x => x.totalFoldersHasExternalUsersInheritedFromParent);
        Property(x => x.totalFilesHasExternalUsersInheritedFromSites);
        Property(x => x.totalFoldersHasExternalUsersInheritedFromSites);
        Property(x => x.versionSizeOfChildren);
        // Dictionary properties have no built-in NHibernate column type, so each one names an
        // explicit user type and column type instead of taking the default mapping.
        Property(x => x.fileTypes, map =>
        {
            // The generic argument is the dictionary shape this column is read into and written
            // from, and it must match the property's declared type: here string keys with int
            // values.
            map.Type<JsonType<Dictionary<string, int>>>();
            // SqlType only affects the DDL NHibernate generates for this column; at run time the
            // JsonType user type does the conversion.
            map.Column(col => col.SqlType("json"));
        });
        // Same pattern as fileTypes, but with long values; changing either the property type or
        // this type argument without the other leaves them out of step.
        Property(x => x.storageByFileTypes, map =>
        {
            map.Type<JsonType<Dictionary<string, long>>>();
            map.Column(col => col.SqlType("json"));
        });
        // Same string-to-int shape as fileTypes, stored in its own json column.
        Property(x => x.immediateChildrenTypes, map =>
        {
            map.Type<JsonType<Dictionary<string, int>>>();
            map.Column(col => col.SqlType("json"));
        });
        // Back to default-mapped scalar columns after the three JSON maps.
        Property(x => x.totalUsers);

        // The unique-link counters below are independent columns; the mapping does not derive
        // totalSharingLinks or any other total from them.
        Property(x => x.totalSharingLinks);
        Property(x => x.totalUniqueSpecificPeopleLinks);
        Property(x => x.totalUniqueSpecificPeopleLinksRead);
        Property(x => x.totalUniqueSpecificPeopleLinksWrite);
        Property(x => x.totalUniqueSpecificPeopleLinksWithExternalUsers);
        Property(x => x.totalUniqueSpecificPeopleLinksWithOnlyExternalUsers);
        Property(x => x.totalUniqueSpecificPeopleLinksReview);
        Property(x => x.totalUniqueOrganizationLinks);
        Property(x => x.totalUniqueOrganizationLinksRead);
        Property(x => x.totalUniqueOrganizationLinksWrite);
        Property(x => x.totalUniqueOrganizationLinksReview);
        Property(x => x.totalUniqueOrganizationLinksViewWithBlockDownload);
        Property(x => x.totalUniqueOrganizationLinksViewWithoutBlockDownload);
        Property(x => x.totalUniqueAnonymousLinks);
        Property(x => x.totalUniqueAnonymousLinksRead);
        Property(x => x.totalUniqueAnonymousLinksWrite);
        Property(x => x.totalUniqueAnonymousLinksReview);
        Property(x => x.totalUniqueAnonymousLinksWithPassword);
        Property(x => x.totalUniqueAnonymousLinksWithoutPassword);
        Property(x => x.totalUniqueAnonymousLinksWithExpiry);
        Property(x => x.totalUniqueAnonymousLinksWithoutExpiry);

        // Password and expiry combinations of anonymous links, each stored as its own column with
        // default mapping.
        Property(x => x.totalUniqueAnonymousLinksWithPasswordWithExpiry);
        Property(x => x.totalUniqueAnonymousLinksWithPasswordWithoutExpiry);
        Property(x => x.totalUniqueAnonymousLinksWithoutPasswordWithExpiry);
        Property(x => x.totalUniqueAnonymousLinksWithoutPasswordWithoutExpiry);
        Property(x => x.totalUniqueAnonymousLinksWithBlockDownload);
        Property(x => x.totalUniqueAnonymousLinksWithoutBlockDownload);

        // Default-mapped like the counters, so the column type follows whatever CLR type these two
        // properties declare.
        Property(x => x.contentSharedScope);
        Property(x => x.sharedScope);

        // Two more default-mapped columns; note that DeletedFolderSize keeps its capitalised
        // property name, which is the name the default mapping uses.
        Property(x => x.DeletedFolderSize);
        Property(x => x.folderSizeCalculated);

        // Unlike the maps keyed by file type, this one has int keys; the JsonType argument has to
        // keep agreeing with the property's declared Dictionary<int, int>.
        Property(x => x.LinkTypeStats, map =>
        {
            map.Type<JsonType<Dictionary<int, int>>>();
            map.Column(col => col.SqlType("json"));
        });

        //For Sharing 
        Property(x => x.fileSharedScopeStats, map =>
        {
            // The four sharing and permission statistics maps below all share the int-to-int shape
            // and JSON storage of LinkTypeStats, each in its own column.
            map.Type<JsonType<Dictionary<int, int>>>();
            map.Column(col => col.SqlType("json"));
        });
        Property(x => x.folderSharedScopeStats, map =>
        {
            map.Type<JsonType<Dictionary<int, int>>>();
            map.Column(col => col.SqlType("json"));
        });
        // Same shape as the two shared-scope maps, for file permissions.
        Property(x => x.filePermissionStats, map =>
        {
            map.Type<JsonType<Dictionary<int, int>>>();
            map.Column(col => col.SqlType("json"));
        });
        // Folder counterpart of filePermissionStats, stored the same way.
        Property(x => x.folderPermissionStats, map =>
        {
            map.Type<JsonType<Dictionary<int, int>>>();
            map.Column(col => col.SqlType("json"));
        });

        // Link-combination counters in file and folder pairs, all default-mapped; property names
        // are used exactly as declared on the entity.
        Property(x => x.TotalFilesWithAnonymousAndOrganizationLinks);
        Property(x => x.TotalFoldersWithAnonymousAndOrganizationLinks);
        Property(x => x.TotalFilesWithAnonymousAndSpecificPeopleLinks);
        Property(x => x.TotalFoldersWithAnonymousAndSpecificPeopleLinks);
        Property(x => x.TotalFilesWithOrgazitationAndSpecificPeopleLinks);
        Property(x => x.TotalFoldersWithOrgazitationAndSpecificPeopleLinks);
        Property(x => x.TotalFilesWithOnlyAnonymousAndOrganizationLinks);
        Property(x => x.TotalFoldersWithOnlyAnonymousAndOrganizationLinks);
        Property(x => x.TotalFilesWithOnlyAnonymousAndSpecificPeopleLinks);
        Property(x => x.TotalFoldersWithOnlyAnonymousAndSpecificPeopleLinks);
        Property(x => x.TotalFilesWithOnlyOrgazitationAndSpecificPeopleLinks);
        Property(x => x.TotalFoldersWithOnlyOrgazitationAndSpecificPeopleLinks);
        Property(x => x.TotalFilesWithAllTypeOfLinks);
        Property(x => x.TotalFoldersWithAllTypeOfLinks);

        // Per-scope sharing counters for files, then folders, each a separate default-mapped
        // column.
        Property(x => x.filesSharedInternally);
        Property(x => x.filesSharedExternally);
        Property(x => x.filesSharedAnonymously);
        Property(x => x.filesSharedInternallyAndAnonymously);
        Property(x => x.filesSharedExternallyAndAnonymously);
        Property(x => x.filesSharedInternallyExternallyAnonymously);
        Property(x => x.foldersSharedInternally);
        Property(x => x.foldersSharedExternally);
        Property(x => x.foldersSharedAnonymously);
        Property(x => x.foldersSharedInternallyAndAnonymously);
        Property(x => x.foldersSharedExternallyAndAnonymously);
        Property(x => x.foldersSharedInternallyExternallyAnonymously);
        // Permission-level combination counters for files, followed by the same set for folders.
        Property(x => x.filesWithRead);
        Property(x => x.filesWithWrite);
        Property(x => x.filesWithFullControl);
        Property(x => x.filesWithReadAndWrite);
        Property(x => x.filesWithReadAndFullControl);
        Property(x => x.filesWithWriteAndFullControl);

        // The folder permission counters mirror the file ones above in the same order; each pair
        // must exist on the entity for its line to compile.
        Property(x => x.filesWithReadWriteFullControl);
        Property(x => x.foldersWithRead);
        Property(x => x.foldersWithWrite);
        Property(x => x.foldersWithFullControl);
        Property(x => x.foldersWithReadAndWrite);
        Property(x => x.foldersWithReadAndFullControl);
        Property(x => x.foldersWithWriteAndFullControl);
        Property(x => x.foldersWithReadWriteFullControl);

        // Immediate per-category file counts, stored as plain columns next to
        // immediateChildrenTypes, with no link between them enforced here.
        Property(x => x.immediateAudioFileCount);
        Property(x => x.immediateDocumentFileCount);
        Property(x => x.immediateImageFileCount);
        Property(x => x.immediateOtherFileTypeCount);
        Property(x => x.immediateTextFileCount);
        Property(x => x.immediateVideoFileCount);

        // Immediate file and folder counts, then per-category counts, each default-mapped.
        Property(x => x.immediateFileCount);
        Property(x => x.immediateFolderCount);
        Property(x => x.audioFileCount);
        Property(x => x.documentFileCount);
        Property(x => x.imageFileCount);
        Property(x => x.otherFileTypeCount);
        Property(x => x.textFileCount);
        Property(x => x.videoFileCount);
        // Per-category size columns close the mapping; like the other scalars, their column type
        // follows each property's CLR type.
        Property(x => x.audioFileSize);
        Property(x => x.documentFileSize);
        Property(x => x.imageFileSize);
        Property(x => x.otherFileTypeSize);
        Property(x => x.textFileSize);
        Property(x => x.videoFileSize);
    }
}
