/*
 * An abstract record of aggregated statistics for one SharePoint storage location, built mostly
 * from virtual auto-properties. Its members are sharing-link, permission, external-user, malware,
 * authorship and file-type counters, long size totals, and a few tally maps. Only cacheId has
 * logic. It builds a colon-joined key from the integer and string identifiers each time it is
 * read. Nothing else is derived or validated, so callers decide every value and every relation
 * between counters. The identifier properties should be assigned before cacheId is read or stored,
 * because the key reflects whatever they hold at that moment.
 */
namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;


using System;
using System.Collections.Generic;


/// <summary>
/// Because the class is abstract, instances come only from subclasses, and every member can be
/// overridden there. Unassigned members keep their type defaults: 0 for counters and sizes, false
/// for flags, and null for strings, maps and the set.
/// </summary>
public abstract class statsCollection {
    /// <summary>
    /// When id is non-null, the getter joins tenantIdPk, siteIdPk, driveIdPk, parentIdPk and id
    /// with colons. For example, 4, 17, 9, "p1" and "a7" give "4:17:9:p1:a7", and a null parentIdPk
    /// renders as nothing, giving "4:17:9::a7". When id is null, driveIdPk is an int and is never
    /// null, so the result is "4:17:9", or "4:17:0" if driveIdPk was never set. The setter discards
    /// its value, so assigning cacheId, for instance during deserialization, changes nothing; a
    /// subclass must override the property to change the key.
    /// </summary>
    public virtual string cacheId { get { if (id != null) { return $"{tenantIdPk}:{siteIdPk}:{driveIdPk}:{parentIdPk}:{id}"; } else { if (driveIdPk != null) { return $"{tenantIdPk}:{siteIdPk}:{driveIdPk}"; } else { return $"{tenantIdPk}:{siteIdPk}"; } } } set { } }
    /// <summary>
    /// isDeleted plays no part in cacheId, so a deleted record and a live one with the same
    /// identifiers produce the same key.
    /// </summary>
    public virtual bool isDeleted { get; set; }
    public virtual string hexFilePath { get; set; }
    /// <summary>
    /// tenantIdPk, siteIdPk and driveIdPk all feed cacheId. Left unset they stay 0 and still appear
    /// in the key, as in "0:0:0".
    /// </summary>
    public virtual int tenantIdPk { get; set; }
    /// <summary>
    /// siteType is a plain int, and no range or allowed set of values is checked here.
    /// </summary>
    public virtual int siteType { get; set; }
    public virtual int siteIdPk { get; set; }
    public virtual int driveIdPk { get; set; }
    public virtual bool isPreservationHoldLibrary { get; set; }
    /// <summary>
    /// siteId and siteWebId are Guids that cacheId never uses. Two records with different siteId
    /// values but equal siteIdPk therefore share a key.
    /// </summary>
    public virtual System.Guid siteId { get; set; }
    public virtual System.Guid siteWebId { get; set; }
    /// <summary>
    /// driveId is a string that is kept apart from driveIdPk, and only the int driveIdPk enters
    /// cacheId.
    /// </summary>
    public virtual string driveId { get; set; }
    public virtual string parentIdPk { get; set; }
    /// <summary>
    /// A null id switches cacheId from the five-part form to the three-part form.
    /// </summary>
    public virtual string id { get; set; }
    /// <summary>
    /// Nothing here keeps totalItemCount equal to folderCount plus fileCount. With 3 folders and 5
    /// files, the code that fills the record must set 8 itself.
    /// </summary>
    public virtual int totalItemCount { get; set; }
    public virtual int folderCount { get; set; }
    public virtual int fileCount { get; set; }
    /// <summary>
    /// The shared and not-shared counters for folders and files are independent properties. Raising
    /// folderSharedCount does not lower FoldersNotSharedCount, and the same holds for
    /// fileSharedCount and filesNotSharedCount.
    /// </summary>
    public virtual int folderSharedCount { get; set; }
    public virtual int FoldersNotSharedCount { get; set; }
    public virtual int fileSharedCount { get; set; }
    public virtual int filesNotSharedCount { get; set; }
    /// <summary>
    /// Each counter from here on is an int with no overflow check in this class, so its bound is
    /// int.MaxValue, which is 2,147,483,647.
    /// </summary>
    public virtual int totalFilesCreatedByExternalUsers { get; set; }
    public virtual int totalFoldersCreatedByExternalUsers { get; set; }
    public virtual int filesSharedExternallyCount { get; set; }
    public virtual int filesSharedInternallyCount { get; set; }
    public virtual int foldersSharedExternallyCount { get; set; }
    public virtual int foldersSharedInternallyCount { get; set; }
    public virtual System.DateTime updatedDateTime { get; set; }
    /// <summary>
    /// folderSize, DeletedFolderSize, folderSizeCalculated and versionSizeOfChildren are long, so
    /// totals past int.MaxValue fit. None of them is computed from another here, so folderSize and
    /// folderSizeCalculated can disagree.
    /// </summary>
    public virtual long folderSize { get; set; }
    public virtual long DeletedFolderSize { get; set; }
    public virtual long folderSizeCalculated { get; set; }
    public virtual long versionSizeOfChildren { get; set; }
    public virtual int filesWithUniquePermission { get; set; }
    public virtual int filesWithOnlyRootPermission { get; set; }
    public virtual int foldersWithOnlyRootPermission { get; set; }
    public virtual int totalFoldersSharedInternallyAndExternally { get; set; }
    public virtual int totalFilesSharedInternallyAndExternally { get; set; }
    public virtual int totalFilesSharedWithGroups { get; set; }
    public virtual int totalFilesSharedWithSharePointGroups { get; set; }
    public virtual int totalFilesSharedWithO365Groups { get; set; }
    /// <summary>
    /// The malware counters are stored side by side, and the class does not require the per-creator
    /// values to add up to totalMalwareFiles.
    /// </summary>
    public virtual int totalMalwareFiles { get; set; }
    public virtual int totalMalwareFilesDeleted { get; set; }
    public virtual int totalMalwareFilesCreatedByExternalUser { get; set; }
    public virtual int totalFilesModifiedAsMalware { get; set; }
    public virtual int totalFilesRemovedMalwareContents { get; set; }
    public virtual int totalMalwareFilesCreatedByUser { get; set; }
    public virtual int totalMalwareFilesCreatedByApplication { get; set; }
    public virtual int totalMalwareFilesCreatedByInternalUser { get; set; }
    /// <summary>
    /// The exclusive-looking combination counters for internal, external and anonymous sharing are
    /// separate fields. Nothing makes them sum to fileSharedCount or folderSharedCount.
    /// </summary>
    public virtual int filesSharedInternally { get; set; }
    public virtual int filesSharedExternally { get; set; }
    public virtual int filesSharedAnonymously { get; set; }
    public virtual int filesSharedInternallyAndAnonymously { get; set; }
    public virtual int filesSharedExternallyAndAnonymously { get; set; }
    public virtual int filesSharedInternallyExternallyAnonymously { get; set; }
    public virtual int foldersSharedInternally { get; set; }
    public virtual int foldersSharedExternally { get; set; }
    public virtual int foldersSharedAnonymously { get; set; }
    public virtual int foldersSharedInternallyAndAnonymously { get; set; }
    public virtual int foldersSharedExternallyAndAnonymously { get; set; }
    public virtual int foldersSharedInternallyExternallyAnonymously { get; set; }
    /// <summary>
    /// fileSharedScopeStats and folderSharedScopeStats map int keys to int tallies and are null
    /// until a caller assigns an instance. Adding to them before that throws a
    /// NullReferenceException.
    /// </summary>
    public virtual Dictionary<int, int> fileSharedScopeStats { get; set; }
    public virtual Dictionary<int, int> folderSharedScopeStats { get; set; }
    /// <summary>
    /// The link-combination counters are each set on their own. For example,
    /// TotalFilesWithAllTypeOfLinks is not derived from the pairwise counters above or below it.
    /// </summary>
    public virtual int TotalFilesWithOnlyAnonymousLinks { get; set; }
    public virtual int TotalFilesWithOnlyOrganizationLinks { get; set; }
    public virtual int TotalFilesWithOnlySpecificPeopleLinks { get; set; }
    public virtual int TotalFilesWithOnlyExternalUsers { get; set; }
    public virtual int TotalFilesWithBothAnonymousAndInternalLinks { get; set; }
    public virtual int TotalFoldersWithBothAnonymousAndInternalLinks { get; set; }
    public virtual int TotalFilesWithAnonymousLinksWithoutPassword { get; set; }
    public virtual int TotalFilesWithAnonymousLinksWithoutBlockDownload { get; set; }
    public virtual int TotalFoldersWithAnonymousLinksWithoutBlockDownload { get; set; }
    public virtual int TotalFilesWithAnonymousAndOrganizationLinks { get; set; }
    public virtual int TotalFilesWithOnlyAnonymousAndOrganizationLinks { get; set; }
    public virtual int TotalFoldersWithAnonymousAndOrganizationLinks { get; set; }
    public virtual int TotalFoldersWithOnlyAnonymousAndOrganizationLinks { get; set; }
    public virtual int TotalFilesWithAnonymousAndSpecificPeopleLinks { get; set; }
    public virtual int TotalFilesWithOnlyAnonymousAndSpecificPeopleLinks { get; set; }
    public virtual int TotalFoldersWithAnonymousAndSpecificPeopleLinks { get; set; }
    public virtual int TotalFoldersWithOnlyAnonymousAndSpecificPeopleLinks { get; set; }
    public virtual int TotalFilesWithOrgazitationAndSpecificPeopleLinks { get; set; }
    public virtual int TotalFilesWithOnlyOrgazitationAndSpecificPeopleLinks { get; set; }
    public virtual int TotalFoldersWithOrgazitationAndSpecificPeopleLinks { get; set; }
    public virtual int TotalFoldersWithOnlyOrgazitationAndSpecificPeopleLinks { get; set; }
    public virtual int TotalFilesWithAllTypeOfLinks { get; set; }
    public virtual int TotalFoldersWithAllTypeOfLinks { get; set; }
    /// <summary>
    /// LinkTypeStats is another int-to-int map that is null until assigned. It is not synchronized
    /// with the link counters around it, so updating one leaves the other unchanged.
    /// </summary>
    public virtual Dictionary<int, int> LinkTypeStats { get; set; }
    /// <summary>
    /// The read, write and full-control counters cover each single right and each combination as
    /// separate fields. The class does not require them to total fileCount or folderCount.
    /// </summary>
    public virtual int filesWithRead { get; set; }
    public virtual int filesWithWrite { get; set; }
    public virtual int filesWithFullControl { get; set; }
    public virtual int filesWithReadAndWrite { get; set; }
    public virtual int filesWithReadAndFullControl { get; set; }
    public virtual int filesWithWriteAndFullControl { get; set; }
    public virtual int filesWithReadWriteFullControl { get; set; }
    public virtual int foldersWithRead { get; set; }
    public virtual int foldersWithWrite { get; set; }
    public virtual int foldersWithFullControl { get; set; }
    public virtual int foldersWithReadAndWrite { get; set; }
    public virtual int foldersWithReadAndFullControl { get; set; }
    public virtual int foldersWithWriteAndFullControl { get; set; }
    public virtual int foldersWithReadWriteFullControl { get; set; }
    /// <summary>
    /// filePermissionStats and folderPermissionStats are null until assigned, and they are kept
    /// apart from the filesWithRead and foldersWithRead counters. A caller that updates one must
    /// update the other itself.
    /// </summary>
    public virtual Dictionary<int, int> filePermissionStats { get; set; }
    public virtual Dictionary<int, int> folderPermissionStats { get; set; }
    public virtual int totalFilesCreatedByUser { get; set; }
    public virtual int totalFilesCreatedByApplication { get; set; }
    public virtual int totalFilesCreatedByInternalUsers { get; set; }
    public virtual int totalFoldersCreatedByInternalUsers { get; set; }
    public virtual int totalFilesLastModifiedByInternalUsers { get; set; }
    /// <summary>
    /// Link-expiry counters come in with-expiry and without-expiry pairs. The class does not check
    /// that a pair adds up to any total.
    /// </summary>
    public virtual int totalFilesWithLinkExpiry { get; set; }
    public virtual int totalFilesWithAnonymousLinks { get; set; }
    public virtual int totalFilesWithOrganizationLinks { get; set; }
    public virtual int totalFilesWithSpecificPeopleLinks { get; set; }
    public virtual int totalFoldersWithSpecificPeopleLinks { get; set; }
    public virtual int totalFoldersWithOrganizationLinks { get; set; }
    public virtual int totalFilesWithoutLinkExpiry { get; set; }
    public virtual int foldersWithUniquePermission { get; set; }
    public virtual int totalFoldersWithOnlyAnonymousLinks { get; set; }
    public virtual int totalFoldersWithOnlyExternalUsers { get; set; }
    public virtual int totalFoldersSharedWithGroups { get; set; }
    public virtual int totalFoldersSharedWithO365Groups { get; set; }
    public virtual int totalFoldersSharedWithSharePointGroups { get; set; }
    public virtual int totalFoldersCreatedByUser { get; set; }
    public virtual int totalFoldersCreatedByApplication { get; set; }
    public virtual int totalFoldersWithLinkExpiry { get; set; }
    public virtual int totalFoldersWithAnonymousLinks { get; set; }
    public virtual int totalFoldersWithoutLinkExpiry { get; set; }
    public virtual int totalFoldersWithoutPasswordLinks { get; set; }
    public virtual int totalFoldersWithOnlyOrganizationLinks { get; set; }
    public virtual int totalFoldersWithOnlySpecificPeopleLinks { get; set; }
    public virtual int totalFilesLastModifiedByExternalUser { get; set; }
    public virtual int totalFilesLastModifiedByUser { get; set; }
    public virtual int totalFoldersLastModifiedByUser { get; set; }
    public virtual int totalFoldersLastModifiedByInternalUsers { get; set; }
    public virtual int totalFilesNeverModified { get; set; }
    public virtual int totalFoldersNeverModified { get; set; }
    public virtual int totalFilesLastModifiedByApplication { get; set; }
    public virtual int totalFoldersLastModifiedByApplication { get; set; }
    public virtual int totalFoldersLastModifiedByExternalUser { get; set; }
    /// <summary>
    /// totalEmptyFolders is stored independently of immediateFileCount and immediateFolderCount,
    /// and nothing here sets it from them.
    /// </summary>
    public virtual int totalEmptyFolders { get; set; }
    public virtual int tempStatForDummyPurpose { get; set; }
    /// <summary>
    /// The never-expires and expires counters for external sharing, password and no-password links
    /// are independent values with no enforced sum.
    /// </summary>
    public virtual int totalFilesWithExternalSharingLinkNeverExpires { get; set; }
    public virtual int totalFoldersWithExternalSharingLinkNeverExpires { get; set; }
    public virtual int totalFilesHasOnlyExternalUsersAndNeverExpires { get; set; }
    public virtual int totalFoldersHasOnlyExternalUsersAndNeverExpires { get; set; }
    public virtual int totalFilesHasPassWordLinksNeverExpires { get; set; }
    public virtual int totalFoldersHasPassWordLinksNeverExpires { get; set; }
    public virtual int totalFilesHasLinkWithoutPasswordNeverExpires { get; set; }
    public virtual int totalFoldersHasLinkWithoutPasswordNeverExpires { get; set; }
    public virtual int totalFilesExternalSharingLinkExpires { get; set; }
    public virtual int totalFoldersExternalSharingLinkExpires { get; set; }
    public virtual int totalFilesHasOnlyExternalUsersAndExpires { get; set; }
    public virtual int totalFoldersHasOnlyExternalUsersAndExpires { get; set; }
    public virtual int totalFilesHasPasswordLinksExpires { get; set; }
    public virtual int totalFoldersHasPasswordLinksExpires { get; set; }
    public virtual int totalFilesHasLinkWithoutPasswordExpires { get; set; }
    public virtual int totalFoldersHasLinkWithoutPasswordExpires { get; set; }
    /// <summary>
    /// These counters split external-user exposure by link kind, access level, password, expiry and
    /// download blocking. Each is assigned on its own, and no relation between a parent counter and
    /// its breakdowns is kept here.
    /// </summary>
    public virtual int totalFilesHasExternalUsersInAnonymousLinks { get; set; }
    public virtual int totalFoldersHasExternalUsersInAnonymousLinks { get; set; }
    public virtual int totalFilesHasExternalUsersInSpecificPeopleLinks { get; set; }
    public virtual int totalFoldersHasExternalUsersInSpecificPeopleLinks { get; set; }
    public virtual int totalFilesHasExternalUsersInAnonymousLinksView { get; set; }
    public virtual int totalFoldersHasExternalUsersInAnonymousLinksView { get; set; }
    public virtual int totalFilesHasExternalUsersInAnonymousLinksEdit { get; set; }
    public virtual int totalFoldersHasExternalUsersInAnonymousLinksEdit { get; set; }
    public virtual int totalFilesHasExternalUsersInAnonymousLinksReview { get; set; }
    public virtual int totalFoldersHasExternalUsersInAnonymousLinksReview { get; set; }
    public virtual int totalFilesHasExternalUsersInAnonymousLinksWithPassword { get; set; }
    public virtual int totalFoldersHasExternalUsersInAnonymousLinksWithPassword { get; set; }
    public virtual int totalFilesHasExternalUsersInAnonymousLinksWithoutPassword { get; set; }
    public virtual int totalFoldersHasExternalUsersInAnonymousLinksWithoutPassword { get; set; }
    public virtual int totalFilesHasExternalUsersInAnonymousLinksExpires { get; set; }
    public virtual int totalFoldersHasExternalUsersInAnonymousLinksExpires { get; set; }
    public virtual int totalFilesHasExternalUsersInAnonymousLinksNeverExpires { get; set; }
    public virtual int totalFoldersHasExternalUsersInAnonymousLinksNeverExpires { get; set; }
    public virtual int totalFilesHasExternalUsersInSpecificPeopleLinksView { get; set; }
    public virtual int totalFoldersHasExternalUsersInSpecificPeopleLinksView { get; set; }
    public virtual int totalFilesHasExternalUsersInSpecificPeopleLinksEdit { get; set; }
    public virtual int totalFoldersHasExternalUsersInSpecificPeopleLinksEdit { get; set; }
    public virtual int totalFilesHasExternalUsersInSpecificPeopleLinksReview { get; set; }
    public virtual int totalFoldersHasExternalUsersInSpecificPeopleLinksReview { get; set; }
    public virtual int totalFilesHasExternalUsersInSpecificPeopleLinksBlockDownload { get; set; }
    public virtual int totalFoldersHasExternalUsersInSpecificPeopleLinksBlockDownload { get; set; }
    public virtual int totalFilesHasExternalUsersInSpecificPeopleLinksNoBlockDownload { get; set; }
    public virtual int totalFoldersHasExternalUsersInSpecificPeopleLinksNoBlockDownload { get; set; }
    /// <summary>
    /// The direct-permission external-user counters follow the same pattern, with a general count
    /// and read, write and owner breakdowns that are not derived from one another.
    /// </summary>
    public virtual int totalFilesHasExternalUsersInDirectPermissions { get; set; }
    public virtual int totalFoldersHasExternalUsersInDirectPermissions { get; set; }
    public virtual int totalFilesHasExternalUsersInDirectPermissionsRead { get; set; }
    public virtual int totalFoldersHasExternalUsersInDirectPermissionsRead { get; set; }
    public virtual int totalFilesHasExternalUsersInDirectPermissionsWrite { get; set; }
    public virtual int totalFoldersHasExternalUsersInDirectPermissionsWrite { get; set; }
    public virtual int totalFilesHasExternalUsersInDirectPermissionsOwner { get; set; }
    public virtual int totalFoldersHasExternalUsersInDirectPermissionsOwner { get; set; }
    /// <summary>
    /// The explicit and inherited variants are separate fields. A file counted as explicit is not
    /// removed from an inherited counter by this class.
    /// </summary>
    public virtual int totalFilesHasExternalUsersInDirectPermissionsExplicitly { get; set; }
    public virtual int totalFilesHasExternalUsersInheritedFromDirectPermissions { get; set; }
    public virtual int totalFilesHasExternalUsersInSpecificPeopleLinksExplicitly { get; set; }
    public virtual int totalFilesHasExternalUsersInheritedFromSpecificPeopleLinks { get; set; }
    public virtual int totalFilesHasExternalUsersInAnonymousLinksExplicitly { get; set; }
    public virtual int totalFilesHasExternalUsersInheritedFromAnonymousLinks { get; set; }
    public virtual int totalFoldersHasExternalUsersInheritedFromAnonymousLinks { get; set; }
    public virtual int totalFilesHasExplicitExternalUsersReview { get; set; }
    public virtual int totalFoldersHasExplicitExternalUsersReview { get; set; }
    public virtual int totalFilesHasExplicitExternalUsersEdit { get; set; }
    public virtual int totalFoldersHasExplicitExternalUsersEdit { get; set; }
    public virtual int totalFilesHasInheritedExternalUsersView { get; set; }
    public virtual int totalFoldersHasInheritedExternalUsersView { get; set; }
    public virtual int totalFilesHasInheritedExternalUsers { get; set; }
    public virtual int totalFoldersHasInheritedExternalUsers { get; set; }
    public virtual int totalFilesHasExternalUsersInheritedFromParent { get; set; }
    public virtual int totalFoldersHasExternalUsersInheritedFromParent { get; set; }
    public virtual int totalFilesHasExternalUsersInheritedFromSites { get; set; }
    public virtual int totalFoldersHasExternalUsersInheritedFromSites { get; set; }
    /// <summary>
    /// sharedScope and contentSharedScope are distinct ints, and neither is derived from the scope
    /// maps.
    /// </summary>
    public virtual int sharedScope { get; set; }
    /// <summary>
    /// fileTypes, storageByFileTypes and immediateChildrenTypes are string-keyed maps, and all
    /// three are null until assigned. The assigned instance's comparer decides whether ".PDF" and
    /// ".pdf" count as one key, and the default Dictionary comparer is ordinal and case-sensitive.
    /// storageByFileTypes holds long values so large totals fit.
    /// </summary>
    public virtual Dictionary<string, int> fileTypes { get; set; }
    public virtual Dictionary<string, long> storageByFileTypes { get; set; }
    public virtual Dictionary<string, int> immediateChildrenTypes { get; set; }
    /// <summary>
    /// Because this is a HashSet, adding the same string twice leaves one entry.
    /// </summary>
    public virtual HashSet<string> testSet { get; set; }
    /// <summary>
    /// totalUsers and totalSharingLinks are plain counters, and neither is computed from the other
    /// fields.
    /// </summary>
    public virtual int totalUsers { get; set; }
    public virtual int totalSharingLinks { get; set; }
    /// <summary>
    /// The unique anonymous-link counters break totalUniqueAnonymousLinks down by access, password,
    /// expiry and download blocking. The class does not require, for example, WithPassword plus
    /// WithoutPassword to equal the total.
    /// </summary>
    public virtual int totalUniqueAnonymousLinks { get; set; }
    public virtual int totalUniqueAnonymousLinksRead { get; set; }
    public virtual int totalUniqueAnonymousLinksWrite { get; set; }
    public virtual int totalUniqueAnonymousLinksReview { get; set; }
    public virtual int totalUniqueAnonymousLinksWithPassword { get; set; }
    public virtual int totalUniqueAnonymousLinksWithoutPassword { get; set; }
    public virtual int totalUniqueAnonymousLinksWithExpiry { get; set; }
    public virtual int totalUniqueAnonymousLinksWithoutExpiry { get; set; }
    public virtual int totalUniqueAnonymousLinksWithPasswordWithExpiry { get; set; }
    public virtual int totalUniqueAnonymousLinksWithPasswordWithoutExpiry { get; set; }
    public virtual int totalUniqueAnonymousLinksWithoutPasswordWithExpiry { get; set; }
    public virtual int totalUniqueAnonymousLinksWithoutPasswordWithoutExpiry { get; set; }
    public virtual int totalUniqueAnonymousLinksWithBlockDownload { get; set; }
    public virtual int totalUniqueAnonymousLinksWithoutBlockDownload { get; set; }
    /// <summary>
    /// The organization-link and specific-people-link breakdowns have the same shape. Each value is
    /// stored exactly as assigned, with no cross-check against its total.
    /// </summary>
    public virtual int totalUniqueOrganizationLinks { get; set; }
    public virtual int totalUniqueOrganizationLinksRead { get; set; }
    public virtual int totalUniqueOrganizationLinksWrite { get; set; }
    public virtual int totalUniqueOrganizationLinksReview { get; set; }
    public virtual int totalUniqueOrganizationLinksViewWithBlockDownload { get; set; }
    public virtual int totalUniqueOrganizationLinksViewWithoutBlockDownload { get; set; }
    public virtual int totalUniqueSpecificPeopleLinks { get; set; }
    public virtual int totalUniqueSpecificPeopleLinksRead { get; set; }
    public virtual int totalUniqueSpecificPeopleLinksWrite { get; set; }
    public virtual int totalUniqueSpecificPeopleLinksWithExternalUsers { get; set; }
    public virtual int totalUniqueSpecificPeopleLinksWithOnlyExternalUsers { get; set; }
    public virtual int totalUniqueSpecificPeopleLinksReview { get; set; }
    public virtual int contentSharedScope { get; set; }
    /// <summary>
    /// The immediate counters are kept apart from the per-type counters further down. Incrementing
    /// immediateImageFileCount does not touch imageFileCount, so each must be updated separately.
    /// </summary>
    public virtual int immediateAudioFileCount { get; set; }
    public virtual int immediateDocumentFileCount { get; set; }
    public virtual int immediateImageFileCount { get; set; }
    public virtual int immediateOtherFileTypeCount { get; set; }
    public virtual int immediateTextFileCount { get; set; }
    public virtual int immediateVideoFileCount { get; set; }
    public virtual int immediateFileCount { get; set; }
    public virtual int immediateFolderCount { get; set; }
    /// <summary>
    /// Per-type counts are ints, and the matching per-type sizes below are longs. Changing a count
    /// never changes its size.
    /// </summary>
    public virtual int audioFileCount { get; set; }
    public virtual int documentFileCount { get; set; }
    public virtual int imageFileCount { get; set; }
    public virtual int otherFileTypeCount { get; set; }
    public virtual int textFileCount { get; set; }
    public virtual int videoFileCount { get; set; }
    /// <summary>
    /// The per-type sizes are long, so a single category can exceed int.MaxValue. The class does
    /// not require them to add up to folderSize.
    /// </summary>
    public virtual long audioFileSize { get; set; }
    public virtual long documentFileSize { get; set; }
    public virtual long imageFileSize { get; set; }
    public virtual long otherFileTypeSize { get; set; }
    public virtual long textFileSize { get; set; }
    public virtual long videoFileSize { get; set; }
}
