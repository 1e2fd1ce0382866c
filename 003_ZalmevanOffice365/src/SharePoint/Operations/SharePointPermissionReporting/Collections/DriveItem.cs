/*
 * Models one drive item fetched from the Graph drive API as a stored record that carries tenant,
 * site and drive keys plus many sharing and permission counters and flags. Processing runs in
 * stages. PreTransform fills keys and the file or folder kind from the sync cache. transform
 * compares the fetched item with its stored row to derive new, renamed, moved and restored state
 * and paths, and PostTransform decides whether permissions must be fetched. The permission methods
 * then fill counters from permission collections and hash sets, and AssignPermissionProperties
 * must run before AssignUsersAndGroups. Equals and GetHashCode key items by tenant, site, drive,
 * site type, parent and id.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using NHibernate;
using NHibernate.Criterion;
using Newtonsoft.Json;
using Microsoft.Graph;
using Zalmevan.ProductCore.Persistence;
using static Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main.SpodUtil;
using System.ComponentModel.DataAnnotations;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Cache;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.Common;
using System.Xml.Linq;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;
using Zalmevan.Office365.SharePoint.Operations;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
    /// <summary>
    /// Extends the base metadata type. Most members are public virtual auto properties, and the
    /// stage methods below read and write them in place, so one instance passes through every
    /// stage.
    /// </summary>
    public class DriveItem : DriveItemMetaData
    {
        #region DB Related Props
        /// <summary>
        /// Copied from the sync cache's TenantId in PreTransform; it is part of equality, the hash
        /// code and docLibStatCacheId.
        /// </summary>
        public virtual int tenantIdPk { get; set; }
        /// <summary>
        /// siteIdPk and driveIdPk are copied from the DriveCollection in transform, so before that
        /// call they are 0 and equality compares them as 0.
        /// </summary>
        public virtual int siteIdPk { get; set; }
        public virtual int driveIdPk { get; set; }
        #endregion

        #region MetaData Related Props
        /// <summary>
        /// Filled from parentReference.id in PreTransform. A missing parent id becomes "0", and
        /// transform sets "0" again for root items, so every root item has that parent key.
        /// </summary>
        [MetaDataProps]
        public virtual string parentId { get; set; }
        #endregion

        /// <summary>
        /// Starts at 0 on a new instance and is incremented once per transform call in which the
        /// item is not new and its stored name differs from the fetched name.
        /// </summary>
        public virtual int RenamedCount { get; set; } = 0;

        /// <summary>
        /// Used for knowing the specific cache A/c to the task.
        /// </summary>
        public virtual string docLibStatCacheId
        {
            // Builds a colon-joined key: tenant 1, site 2, drive 3, parent "p" and id "i" give
            // "1:2:3:p:i". If either parentId or id is null, the key is "1:2:3". The empty setter
            // discards assigned values, so the key always follows the current fields.
            get { if(this.parentId != null && this.id != null) return $"{this.tenantIdPk}:{this.siteIdPk}:{this.driveIdPk}:{this.parentId}:{this.id}"; else return $"{this.tenantIdPk}:{this.siteIdPk}:{this.driveIdPk}"; }
            set {}
        }
        /// <summary>
        /// Set in transform from the drive's isOneDrive flag; siteType holds the same value as an
        /// int.
        /// </summary>
        public virtual SPSiteType ESiteType { get; set; }
        public virtual bool isPreservationHoldLibraryItem { get; set; }
        public virtual int siteType { get; set; }

        #region SPOD Related

        #region web Related Props

        public virtual DateTime deletedTime { get; set; }
        public virtual string domains { get; set; }
        public virtual int externallySharedSources { get; set; }
        public virtual int externalUsersCount { get; set; }
        public virtual string externalUsersString { get; set; }
        /// <summary>
        /// Copied from the PreTransform argument. When true, both hasPermissionChanges and
        /// ShouldGetPermissions are true whatever the other change flags hold.
        /// </summary>
        public virtual bool forceGetPermission { get; set; }
        /// <summary>
        /// Nullable because AssignUsersAndGroups takes it from hashGroups?.Count. It counts the
        /// whole set before hashGroups is cut to five entries.
        /// </summary>
        public virtual int? groupsCount { get; set; }
        public virtual string groupsString { get; set; }
        public virtual bool hasExternallySharedChildren { get; set; }
        public virtual bool hasInheritedPermissions { get; set; }
        public virtual bool HasRootOnlyInheritedPermissions { get; set; }
        public virtual bool HasUniqueInheritedPermissions { get; set; }
        public virtual bool hasUniquePermissions { get; set; }
        /// <summary>
        /// Scratch slot written by GetEnumOf: it is reset to null there and then holds the last
        /// non-null identity found, so transform reads it right after each GetEnumOf call.
        /// </summary>
        public virtual Identity identity { get; set; }
        public virtual bool isShared { get; set; }
        public virtual bool isSharedExternally { get; set; }
        /// <summary>
        /// Sticky: AssignUsersAndGroups sets it once isSharedExternally is true and nothing here
        /// sets it back to false; GetFromDB reloads it from the stored row.
        /// </summary>
        public virtual bool isSharedExternallyBefore { get; set; }
        public virtual IList permissions { get; set; }
        public virtual int sharedWithType { get; set; }
        /// <summary>
        /// AssignPermissionProperties copies these two enums into the int fields
        /// externallySharedSources and sharedSources.
        /// </summary>
        public virtual SPFileExternallySharedScope SharedExternallyScope { get; set; }
        public virtual SPFileSharedScope SharedFromSources { get; set; }
        public virtual int sharedSources { get; set; }
        public virtual int totalSharingLinks { get; set; }
        public virtual int usersCount { get; set; }
        public virtual string usersString { get; set; }
        public virtual Dictionary<string, int> domainTypesStat { get; set; }
        public virtual int totalExplicitInternalUsers { get; set; }

        #region Anonymous Link related Perm Props
        // Anonymous links related to onedrive
        public virtual int totalAnonymousLinks { get; set; }
        /// <summary>
        /// Roles and PermissionClassification start as empty sets on every new instance.
        /// </summary>
        public virtual HashSet<string> Roles { get; set; } = new HashSet<string>();
        public virtual HashSet<string> PermissionClassification { get; set; } = new HashSet<string>();
        public virtual int TotalAnonymousLinksWithRead { get; set; }
        public virtual int TotalAnonymousLinksWithWrite { get; set; }
        public virtual int TotalAnonymousLinskWithReview { get; set; }
        public virtual int TotalAnonymousLinksWithExpiry { get; set; }
        public virtual int TotalAnonymousLinksWithoutExpiry { get; set; }
        public virtual int TotalAnonymousLinkWithPassword { get; set; }
        /// <summary>
        /// Not counted directly: AssignPermissionProperties derives it as totalAnonymousLinks minus
        /// TotalAnonymousLinkWithPassword.
        /// </summary>
        public virtual int TotalAnonymousLinksWithoutPassword { get; set; }
        public virtual int TotalAnonymousLinksWithPasswordWithExpiry { get; set; }
        public virtual int TotalAnonymousLinksWithPasswordWithoutExpiry { get; set; }
        public virtual int TotalAnonymousLinksWithoutPasswordWithExpiry { get; set; }
        public virtual int TotalAnonymousLinksWithoutPasswordWithoutExpiry { get; set; }
        public virtual int TotalAnonymousLinksWithBLockDownload { get; set; }
        public virtual int TotalAnonymousLinksWithoutBlockDownload { get; set; }
        public virtual int TotalAnonymousLinksWithReadWithPassWord { get; set; }
        public virtual int TotalAnonymousLinksWithReadWihtoutPassword { get; set; }
        public virtual int TotalAnonymousLinksWithReadWithExpiry { get; set; }
        public virtual int TotalAnonymousLinksWithReadWithoutExpiry { get; set; }
        public virtual int TotalAnonymousLinksWithEditWithExpiry { get; set; }
        public virtual int TotalAnonymousLinksWithEditWithoutExpiry { get; set; }
        public virtual int TotalAnonymousLinksWithEditWithoutPassWord { get; set; }
        public virtual int TotalAnonymousLinksWithEditWithPassWord { get; set; }
        /// <summary>
        /// Each explicit anonymous count is derived in AssignUsersAndGroups as the matching overall
        /// count minus the matching inherited count.
        /// </summary>
        public virtual int totalExplicitAnonymousLinks { get; set; }
        public virtual int totalExplicitAnonymousLinksRead { get; set; }
        public virtual int totalExplicitAnonymousLinksWrite { get; set; }
        public virtual int totalExplicitAnonymousLinksReview { get; set; }
        public virtual int totalExplicitAnonymousLinksWithExpiry { get; set; }
        public virtual int totalExplicitAnonymousLinksWithoutExpiry { get; set; }
        public virtual int TotalExplicitAnonymousLinkWithPassword { get; set; }
        public virtual int TotalExplicitAnonymousLinksWithoutPassword { get; set; }
        public virtual int TotalExplicitAnonymousLinksWithPasswordWithExpiry { get; set; }
        public virtual int TotalExplicitAnonymousLinksWithPasswordWithoutExpiry { get; set; }
        public virtual int TotalExplicitAnonymousLinksWithoutPasswordWithExpiry { get; set; }
        public virtual int TotalExplicitAnonymousLinksWithoutPasswordWithoutExpiry { get; set; }
        public virtual int TotalExplicitAnonymousLinksWithBLockDownload { get; set; }
        public virtual int TotalExplicitAnonymousLinksWithoutBlockDownload { get; set; }
        public virtual int totalInheritedAnonymousLinks { get; set; }
        public virtual int totalInheritedAnonymousLinksRead { get; set; }
        public virtual int totalInheritedAnonymousLinksWrite { get; set; }
        public virtual int totalInheritedAnonymousLinksReview { get; set; }
        public virtual int totalInheritedAnonymousLinksWithExpiry { get; set; }
        public virtual int totalInheritedAnonymousLinksWithoutExpiry { get; set; }
        public virtual int TotalInheritedAnonymousLinkWithPassword { get; set; }
        public virtual int TotalInheritedAnonymousLinksWithoutPassword { get; set; }
        public virtual int TotalInheritedAnonymousLinksWithPasswordWithExpiry { get; set; }
        public virtual int TotalInheritedAnonymousLinksWithPasswordWithoutExpiry { get; set; }
        public virtual int TotalInheritedAnonymousLinksWithoutPasswordWithExpiry { get; set; }
        public virtual int TotalInheritedAnonymousLinksWithoutPasswordWithoutExpiry { get; set; }
        public virtual int TotalInheritedAnonymousLinksWithBLockDownload { get; set; }
        public virtual int TotalInheritedAnonymousLinksWithoutBlockDownload { get; set; }
        /// <summary>
        /// These anonymous-link flags are only ever set to true, by
        /// setRequiredFieldsForStatsCalculation(list), for anonymous link permissions that have
        /// external users.
        /// </summary>
        public virtual bool hasExternalUsersInheritedFromAnonymousLinks { get; set; }
        public virtual bool hasExternalUsersInAnonymousLinksExplicitly { get; set; }
        public virtual bool hasExternalUsersInAnonymousLinks { get; set; }
        public virtual bool hasExternalUsersInAnonymousLinksView { get; set; }
        public virtual bool hasExternalUsersInAnonymousLinksEdit { get; set; }
        public virtual bool hasExternalUsersInAnonymousLinksReview { get; set; }
        public virtual bool hasExternalUsersInAnonymousLinksWithPassword { get; set; }
        public virtual bool hasExternalUsersInAnonymousLinksWithoutPassword { get; set; }
        public virtual bool hasExternalUsersInAnonymousLinksExpires { get; set; }
        public virtual bool hasExternalUsersInAnonymousLinksNeverExpires { get; set; }
        public virtual bool hasAnonymousLinks { get; set; }
        /// <summary>
        /// True only when there is at least one sharing link and all sharing links are anonymous;
        /// see AssignPermissionProperties.
        /// </summary>
        public virtual bool hasOnlyAnonymousLink { get; set; }
        public virtual int totalExternalUsersInvitedFromAnonymousLinks { get; set; }
        /// <summary>
        /// Set in AssignPermissionProperties when at least one anonymous and at least one
        /// organization link exist.
        /// </summary>
        public virtual bool hasBothAnonymousAndOrganizationLinks { get; set; }
        public virtual bool hasExternalUsersInAnonymousLinksViewAndEdit { get; set; }
        #endregion

        #region Specific People link related Perm Props

        public virtual int totalSpecificPeopleLink { get; set; }
        public virtual int TotalSpecificPeopleLinkViewWithBlockDownload { get; set; }
        public virtual int TotalSpecificPeopleLinkViewWithoutBlockDownload { get; set; }
        public virtual int TotalSpecificPeopleLinksWithExternalUsers { get; set; }
        public virtual int TotalSpecificPeopleLinksWithOnlyExternalUsers { get; set; }
        public virtual int TotalSpecificPeopleLinkWithRead { get; set; }
        public virtual int TotalSpecificPeopleLinkWithReview { get; set; }
        public virtual int TotalSPecificPeopleLinkWithWrite { get; set; }
        /// <summary>
        /// Each explicit specific-people count is the overall count minus the inherited count,
        /// computed in AssignUsersAndGroups.
        /// </summary>
        public virtual int totalExplicitSpecificPeopleLinks { get; set; }
        public virtual int totalExplicitSpecificPeopleLinksWithExternalUsers { get; set; }
        public virtual int totalExplicitSpecificPeopleLinksWithOnlyExternalUsers { get; set; }
        public virtual int totalExplicitSpecificPeopleLinksRead { get; set; }
        public virtual int totalExplicitSpecificPeopleLinksWrite { get; set; }
        public virtual int totalExplicitSpecificPeopleLinksReview { get; set; }
        public virtual int totalInheritedSpecificPeopleLinks { get; set; }
        public virtual int totalInheritedSpecificPeopleLinksWithExternalUsers { get; set; }
        public virtual int totalInheritedSpecificPeopleLinksWithOnlyExternalUsers { get; set; }
        public virtual int totalInheritedSpecificPeopleLinksRead { get; set; }
        public virtual int totalInheritedSpecificPeopleLinksWrite { get; set; }
        public virtual int totalInheritedSpecificPeopleLinksReview { get; set; }
        /// <summary>
        /// Set in AssignPermissionProperties from link totals, and also set to true by the
        /// parameterless setRequiredFieldsForStatsCalculation when onlyHasLinkWithScope carries the
        /// users bit.
        /// </summary>
        public virtual bool hasOnlySpecificPeopleLinks { get; set; }
        public virtual bool hasExternalUsersInSpecificPeopleLinksView { get; set; }
        public virtual bool hasExternalUsersInSpecificPeopleLinksEdit { get; set; }
        public virtual bool hasExternalUsersInSpecificPeopleLinksReview { get; set; }
        public virtual bool hasExternalUsersInSpecificPeopleLinksBlockDownload { get; set; }
        public virtual bool hasExternalUsersInSpecificPeopleLinksNoBlockDownload { get; set; }
        public virtual bool hasExternalUsersInSpecificPeopleLinks { get; set; }
        public virtual bool hasExternalUsersInSpecificPeopleLinksViewAndEdit { get; set; }

        public virtual bool hasExternalUsersInheritedFromSpecificPeopleLinks { get; set; }
        public virtual bool hasExternalUsersInSpecificPeopleLinksExplicitly { get; set; }
        #endregion


        #region Organization link related Perm Props

        public virtual int totalOrganizationLinks { get; set; }
        public virtual int TotalOrganizationLinksWithRead { get; set; }
        public virtual int TotalOrganizationLinksWithWrite { get; set; }
        public virtual int TotalOrganizationLinksWithReview { get; set; }
        public virtual int TotalOrganizationLinksViewWithBlockDownload { get; set; }
        public virtual int TotalOrganizationLinksViewWithoutBlockDownload { get; set; }
        public virtual int totalExplicitOrganizationLinks { get; set; }
        public virtual int totalExplicitOrganizationLinksRead { get; set; }
        public virtual int totalExplicitOrganizationLinksWrite { get; set; }
        public virtual int totalExplicitOrganizationLinksReview { get; set; }
        public virtual int totalExplicitOrganizationLinksViewWithBlockDownload { get; set; }
        public virtual int totalExplicitOrganizationLinksViewWithoutBlockDownload { get; set; }
        public virtual int totalInheritedOrganizationLinks { get; set; }
        public virtual int totalInheritedOrganizationLinksRead { get; set; }
        public virtual int totalInheritedOrganizationLinksWrite { get; set; }
        public virtual int totalInheritedOrganizationLinksReview { get; set; }
        public virtual int totalInheritedOrganizationLinksViewWithBlockDownload { get; set; }
        public virtual int totalInheritedOrganizationLinksViewWithoutBlockDownload { get; set; }
        public virtual bool hasOnlyOrganizationLinks { get; set; }
        #endregion

        /// <summary>
        /// onlyHasLinkOfType is one link type chosen in AssignPermissionProperties, while
        /// HasLinkWithScope combines the bits of every type present; onlyHasLinkWithScope and
        /// hasLinksWithScope hold them as ints.
        /// </summary>
        public virtual SPFilePermissionLinkType onlyHasLinkOfType { get; set; }
        public virtual int onlyHasLinkWithScope { get; set; }
        public virtual SPFilePermissionLinkType HasLinkWithScope { get; set; }
        public virtual int hasLinksWithScope { get; set; }

        #endregion
        #endregion

        #region permission Related

        #region Permission
        /// <summary>
        /// Copied into sharedWithMemberType in AssignPermissionProperties; the parameterless
        /// setRequiredFieldsForStatsCalculation reads that int as SPMemberType flags.
        /// </summary>
        public virtual SPMemberType EsharedWithMemberType { get; set; }
        public virtual int sharedWithMemberType { get; set; }
        public virtual int assignedRoles { get; set; }
        public virtual int permissionClassification { get; set; }

        public virtual int totalInheritedInternalUsers { get; set; }
        public virtual int totalExternalUsersInheritedFromParent { get; set; }
        public virtual int TotalInheritedGroups { get; set; }
        public virtual int TotalInheritedLinks { get; set; }
        public virtual int TotalInheritedPermissions { get; set; }
        public virtual int TotalInheritedUser { get; set; }
        public virtual int totalPermissions { get; set; }
        public virtual int TotalUniquePermissions { get; set; }
        public virtual int TotalUniqueSharingLinks { get; set; }
        /// <summary>
        /// With totalPermissions, this decides hasInternalAndExternalPermissions: some but not all
        /// permissions are external.
        /// </summary>
        public virtual int externalPermissionCount { get; set; }
        public virtual int externalSharingLinkCount { get; set; }
        public virtual int nonInheritedExternalSharingLinkCount { get; set; }

        public virtual int totalExternalUsersAccessFromUserLinks { get; set; }
        /// <summary>
        /// internalUsersCount is usersCount minus externalUsersCount, and externalDomainsCount is
        /// the size of hashExternalDomains, both set in AssignUsersAndGroups.
        /// </summary>
        public virtual int internalUsersCount { get; set; }
        public virtual int externalDomainsCount { get; set; }
        #endregion

        #region additional Properties
        //Newly Added Props for Zalmevan
        public virtual bool hasPermissionChanges
        {
            get
            {
                // True when sharedChanged, forceGetPermission, isNewFile, isRestrored or isMoved
                // is set; PostTransform uses the same terms plus the preservation-hold drive flag.
                // The empty setter discards writes, so the value always follows those flags.
                return ((sharedChanged || forceGetPermission || isNewFile || isRestrored) || isMoved);
            }
            set { }
        }
        public virtual bool hasOnlyExternalUsers { get; set; }
        public virtual bool hasInternalAndExternalPermissions { get; set; }
        public virtual bool hasInternalAndExternalUsers { get; set; }
        /// <summary>
        /// Sticky: transform sets it when creator and last modifier ids differ and never clears it.
        /// </summary>
        public virtual bool isModifiedByOtherUser { get; set; }
        /// <summary>
        /// Set in transform when the drive is a personal cache library.
        /// </summary>
        public virtual bool isUnknownOrHidden { get; set; }
        /// <summary>
        /// Set by the parameterless setRequiredFieldsForStatsCalculation when sharedSources equals
        /// the users scope.
        /// </summary>
        public virtual bool hasOnlyRootPermissions { get; set; }
        /// <summary>
        /// Set together with the O365 or SharePoint group flag, whichever member-type bit is
        /// present.
        /// </summary>
        public virtual bool sharedWithGroups { get; set; }
        public virtual bool sharedWithSharepointGroups { get; set; }
        public virtual bool sharedWithO365Groups { get; set; }

        #region Links Count
        public virtual bool hasLinksWhichExpires { get; set; }
        public virtual bool hasLinkTypePermission { get; set; }
        public virtual bool hasLinkNeverExpires { get; set; }
        public virtual bool hasLinkWithPassword { get; set; }
        public virtual bool hasLinkWithoutPassword { get; set; }
        public virtual bool hasExternalSharingLinkNeverExpires { get; set; }
        public virtual bool hasOnlyExternalUsersAndNeverExpires { get; set; }
        public virtual bool hasPassWordLinksNeverExpires { get; set; }
        public virtual bool hasLinkWithoutPasswordNeverExpires { get; set; }
        public virtual bool hasExternalSharingLinkExpires { get; set; }
        public virtual bool hasOnlyExternalUsersAndExpires { get; set; }
        public virtual bool hasPassWordLinksExpires { get; set; }
        public virtual bool hasLinkWithoutPasswordExpires { get; set; }

        #endregion

        #region external user count
        /// <summary>
        /// The direct-permission flags come from permissions that have external users and are not
        /// links; the role flags read the permission's role, not its link role.
        /// </summary>
        public virtual bool hasExternalUsersInDirectPermissions { get; set; }
        public virtual bool hasExternalUsersInDirectPermissionsRead { get; set; }
        public virtual bool hasExternalUsersInDirectPermissionsWrite { get; set; }
        public virtual bool hasExternalUsersInDirectPermissionsOwner { get; set; }
        /// <summary>
        /// Each permission with external users sets one of these two, chosen by its
        /// isInheritedFromRoot value.
        /// </summary>
        public virtual bool hasExternalUsersInheritedFromSites { get; set; }
        public virtual bool hasExternalUsersInheritedFromParent { get; set; }
        public virtual bool hasInheritedExternalUsers { get; set; }
        public virtual bool hasInheritedExternalUsersView { get; set; }
        public virtual bool hasInheritedExternalUsersEdit { get; set; }
        public virtual bool hasInheritedExternalUsersReview { get; set; }

        public virtual bool hasExplicitExternalUsersView { get; set; }
        public virtual bool hasExplicitExternalUsersEdit { get; set; }
        public virtual bool hasExplicitExternalUsersReview { get; set; }
        public virtual bool hasExternalUsersInheritedFromDirectPermissions { get; set; }
        public virtual bool hasExternalUsersInDirectPermissionsExplicitly { get; set; }
        #endregion

        #endregion
        #endregion


        #region Activity audit Props

        #region Other Props
        /// <summary>
        /// All hash sets start empty on a new instance. AddHashUsersManually replaces hashUsers,
        /// hashUsersInherited and hashUniquePermissionUsers with new sets.
        /// </summary>
        public virtual HashSet<string> hashUsers { get; set; } = new HashSet<string>();
        public virtual HashSet<string> hashGroups { get; set; } = new HashSet<string>();
        public virtual HashSet<string> hashExternalUsers { get; set; } = new HashSet<string>();
        public virtual HashSet<string> hashExternalDomains { get; set; } = new HashSet<string>();
        public virtual HashSet<string> hashInheritedPermissions { get; set; } = new HashSet<string>();
        public virtual HashSet<string> hashUsersInherited { get; set; } = new HashSet<string>();
        public virtual HashSet<string> hashGroupsInherited { get; set; } = new HashSet<string>();
        public virtual HashSet<string> hashExternalUsersInherited { get; set; } = new HashSet<string>();

        public virtual HashSet<string> hashInternalUsersInherited { get; set; } = new HashSet<string>();
        public virtual HashSet<string> hashUniquePermissions { get; set; } = new HashSet<string>();
        public virtual HashSet<string> hashUniquePermissionUsers { get; set; } = new HashSet<string>();
        public virtual HashSet<string> hashUniquePermissionGroups { get; set; } = new HashSet<string>();
        public virtual HashSet<string> hashUniquePermissionExternalUsers { get; set; } = new HashSet<string>();
        public virtual HashSet<string> usersInvitedFromAnonymousLinks { get; set; } = new HashSet<string>();
        public virtual HashSet<string> hashExternalUsersInvitedFromAnonymousLinks { get; set; } = new HashSet<string>();
        public virtual HashSet<string> hashExternalUsersAccessFromUserLinks { get; set; } = new HashSet<string>();
        

        #endregion
        

        /// <summary>
        /// Bit flags: each member is a distinct power of two, so values combine, e.g. anonymous |
        /// users = 5. transform stores the bits for the item's sharing scope in sharedWithType.
        /// </summary>
        [Flags]

        public enum E_Shared
        {
            None = 0,
            anonymous = 1,
            organization = 2,
            users = 4
        }

        #endregion
        /// <summary>
        /// Meaningfull Data Added in this Region
        /// </summary>
        #region Pre-Transform
        

        /// <summary>
        ///This Method would perform transformation of fresh base Model to required Model
        /// </summary>
        public virtual void PreTransform(SpodSyncCache currentSyncCache, bool forceGetPermissions)
        {
            // Must run before transform, which reads parentId, isRoot, driveId, isDeleted and the
            // file or folder kind set here. parentReference is read without a null check, so the
            // fetched item needs one.
            this.tenantIdPk = currentSyncCache.TenantId;
            this.forceGetPermission = forceGetPermissions;
            this.driveId = this.parentReference.driveId;
            this.parentId = this.parentReference.id;
            // True whenever the fetched deleted facet is present, whatever it contains.
            this.isDeleted = this.deleted != null;

            // A missing parent id marks the drive's root item; "0" gives it a non-null parent key
            // for equality, hashing and the cache id.
            if (this.parentId == null)
            {
                this.parentId = "0";
                isRoot = true;
            }

            // With forceFalse set, the kind is left as it is. Otherwise an item is a folder only
            // if its folder facet reports a childCount; anything else, including a folder facet
            // without a count, becomes a file.
            if (!this.forceFalse)
            {
                if (this.folder?.childCount != null)
                {
                    this.isFolder = true;
                }
                else
                    this.isFile = true;
            }

            // Looks up the parent in the current sync cache. A folder whose cached parent is a
            // file becomes a file, and live non-root items record in hasNonFolderParent whether
            // their parent is a file. With no cached parent neither change happens.
            var parentItem = currentSyncCache.GetItem(parentId);
            if (parentItem != null)
            {
                if (parentItem.isFile && this.isFolder)
                {
                    this.isFolder = false;
                    this.isFile = true;
                }
                
                if ( !this.isDeleted && !this.isRoot)
                {
                    this.hasNonFolderParent = parentItem.isFile;
                }
            }
        }

        #endregion

        #region Transformation
        /// <summary>
        /// This Method Adds additional Info in Fetched Data
        /// Older values for existing Object is assigned if Newly fetched object has default value
        /// </summary>
        /// <param name="DbItem">Database record is needed for this transformation</param>
        public virtual void transform(DriveItem DbItem, DriveCollection driveObj)
        {
            // Expects PreTransform to have run and DbItem to be the stored row for this item, or
            // null. The root item takes the drive's name as its own.
            if (this.isRoot)
                this.name = driveObj.name;


            

            //DB
            siteIdPk = driveObj.siteId;
            // With siteIdPk above, these keys complete the identity used by Equals and
            // GetHashCode.
            driveIdPk = driveObj.driveId;
            ESiteType = driveObj.isOneDrive ? SPSiteType.OneDrive : SPSiteType.SharepointSite;
            isPreservationHoldLibraryItem = driveObj.isPreservationHoldLibrary;
            siteType = (int)ESiteType;
            // Stamps the processing time in UTC on every call.
            logData = DateTime.UtcNow;
            folderChildCount = folder?.childCount;

            //Computing Transformation
            parentReferencePath = parentReference?.path;
            // Joins parent path and name with "/"; a null parent path gives "/" plus the name.
            // Root items overwrite this value below.
            fileReferencePath = parentReferencePath + "/" + name;
            sharedScope = shared?.scope;
            fileMimeType = file?.mimeType;
            packageType = package?.type;
            // GetEnumOf returns the identity-kind bits of createdBy and leaves the last identity
            // found in identity; 0 means no identity was present, which is recorded as
            // system-created.
            createdByFlag = GetEnumOf(createdBy);
            if (createdByFlag == 0)
                isSystemCreatedFile = true;

            if (driveObj.isPersonalCacheLibrary)
                isUnknownOrHidden = true;

            // These reads depend on identity still holding the createdBy result, so they must stay
            // between the two GetEnumOf calls. An empty email falls back to the display name.
            createdByEmail = identity?.email;
            createdByDisplayName = identity?.displayName;
            if (createdByEmail.IsNullOrEmpty())
                createdByEmail = createdByDisplayName;
            createdById = identity?.id;

            // Checks the creator only when the flag equals the User value exactly; the
            // parameterless setRequiredFieldsForStatsCalculation repeats the check with HasFlag,
            // so a combined flag is checked there.
            if(createdByFlag == (int)SPIdentitySetEnum.User)
            {
                createdByExternalUser = IsExternal(tenantIdPk, createdBy?.user?.email, createdBy?.user?.displayName);
            }

            // The second GetEnumOf call overwrites identity, so the fields below describe the last
            // modifier, with the same email fallback.
            lastModifiedByFlag = GetEnumOf(lastModifiedBy);
            if (lastModifiedByFlag == 0)
                isSystemModifiedFile = true;

            lastModifiedByDisplayName = identity?.displayName;
            lastModifiedByEmail = identity?.email;
            if (lastModifiedByEmail.IsNullOrEmpty())
                lastModifiedByEmail = lastModifiedByDisplayName;
            lastModifiedById = identity?.id;

            sharepointIdsListId = sharepointIds?.listId;
            sharepointIdsListItemUniqueId = sharepointIds?.listItemUniqueId;
            sharepointIdsSiteId = sharepointIds?.siteId;
            sharepointIdsWebId = sharepointIds?.webId;
            siteName = sharepointIds?.siteUrl;
            deletedstate = deleted?.state;
            // Stores the E_Shared bits that getflag derives from the sharing scope text; with no
            // shared facet, null is passed.
            sharedWithType = getflag<E_Shared>(shared?.scope);
            isMalware = malware != null;

            // Only live items are checked. An item is new unless a stored row exists, isMovedTo is
            // false and the stored id equals this id; a stored row with the same id but isMovedTo
            // true still gives isNewFile true.
            if (!isDeleted)
            {
                DBid = DbItem != null ? DbItem.id : null;
                if (DBid == null)
                    isNewFile = true;
                if (DBid != null && isMovedTo == false && DBid == id)
                    isNewFile = false;
                else
                    isNewFile = true;

                // A rename needs a stored, not-new item whose stored name differs from the fetched
                // one.
                if (!isNewFile && DbItem?.name != name)
                    isRenamed = true;
                else
                    isRenamed = false;
            }
            else if (DbItem == null)
            {
                // A deleted item with no stored row counts as new; a deleted item with a stored
                // row keeps whatever isNewFile already held.
                isNewFile = true;
            }
            // isRestrored is cleared here so that only the restore check below can set it on this
            // pass.
            cTagCount = getCount(cTag);
            eTagCount = getCount(eTag);
            isRestrored = false;

            // Uses the isNewFile just computed, so a new or moved-from-elsewhere item does not add
            // to the count.
            if (!isNewFile && DbItem?.name != name)
                RenamedCount++;

            // isRoot keeps the value PreTransform derived from a missing parent id, and is also
            // set when the parent reference carries neither a path nor an id.
            isRoot = isRoot || (parentReference?.path == null && parentReference?.id == null);
            driveName = driveObj.name;
            var fileDriveId = driveObj?.hexId;
            var siteHexId = driveObj?.siteHexId;
            string[] pathWithDrive = Array.Empty<string>();
            // Starts as site hex id, "/", drive hex id; non-root live items append "/root" and the
            // parent's relative path.
            hexParentPath = siteHexId + "/" + fileDriveId;
            if (!isDeleted)
            {
                if (!isRoot)
                {
                    // For a parent path such as "/drive/root:/A", splitting on ':' gives "/A" at
                    // index 1, which must exist. For "/drive/root:" index 1 is empty and
                    // parentPath becomes "/".
                    pathWithDrive = parentReference?.path.Split(':');
                    if (pathWithDrive[1].IsNullOrEmpty())
                        parentPath = "/";
                    else
                        parentPath = pathWithDrive[1];
                    // Example: site hex S, drive hex D, relative part "/A" and name "f" give
                    // hexParentPath "S/D/root/A" and hexFilePath "S/D/root/A/f".
                    hexParentPath = hexParentPath + "/root" + pathWithDrive[1];
                    hexFilePath = hexParentPath + "/" + name;

                }
                else
                {
                    hexParentPath = hexParentPath;
                    // The root item's hex file path is "S/D/root".
                    hexFilePath = hexParentPath + "/root";
                }
                if (hexFilePath != null)
                {
                    // Segment count minus two: "S/D/root" gives 1, "S/D/root/f" gives 2 and
                    // "S/D/root/A/f" gives 3, so the root sits at level 1.
                    string[] levelPath = hexFilePath.Split('/');
                    level = levelPath.Length - 2 ;                  
                }
                if (!isNewFile)
                {
                    // A live, not-new item whose stored row is deleted has come back; its restore
                    // time is the last-modified time. This must run before the move check, which
                    // reads isRestrored.
                    if (DbItem != null && DbItem.isDeleted)
                    {
                        isRestrored = true;
                        restoredTime = fileSystemInfo.lastModifiedDateTime;
                    }
                    
                    // DbItem is non-null here, since isNewFile is true above whenever no stored
                    // row exists. A parent or drive change is a move only for non-root items whose
                    // stored row was live or which were just restored; a move keeps the old
                    // parentPath and sets isNewFile.
                    var DBParentId = DbItem.parentId;
                    if (parentId != DBParentId || driveId != DbItem.driveId)
                    {
                        if (!isRoot && (!DbItem.isDeleted || isRestrored))
                        {
                            isMoved = true;
                            movedFrom = DbItem.parentPath;
                            isNewFile = true;
                        }
                    }
                }
            }

            if (!isRoot)
            {
                // Example: parentPath "/A" and name "f" give "/A/f", while parentPath "/" gives
                // "/f". Deleted items do not get parentPath assigned in this method, so it keeps
                // its current value.
                if (parentPath == "/")
                    filePath = parentPath + name;
                else
                    filePath = parentPath + "/" + name;
            }
            else
            {
                // The root gets a drive-based path built from driveId and the drive name, and its
                // parent key is reset to "0".
                filePath = "/drives/" + $"{driveId}/{driveObj.name}:";
                fileReferencePath = "/drives/" + $"{driveId}/root:";
                parentId = "0";

            }


            // Files with a MIME type get a type from it. A folder without a MIME type becomes an
            // internet shortcut when its package type is onenote, in any letter case, and a folder
            // otherwise. Any exception here is swallowed and fileType keeps its previous value.
            try
            {
                if (fileMimeType != null)
                {
                    if (isFile)
                        fileType = (int)SpodUtil.GetFileTypeFromMimeType(fileMimeType, name);
                }
                else if (isFolder)
                {
                    if (package != null && package?.type.ToLower().IsEqual("onenote") == true)
                        fileType = (int)SpodUtil.fileType.InternetShortcut;
                    else
                        fileType = (int)SpodUtil.fileType.Folder;
                }

            }
            catch (Exception e) { }

            if (fileType == (int)SpodUtil.fileType.InternetShortcut)
            {
                hasChildObjects = true;
            }

            // Sticky: set once by a move in this pass or by move flags on the stored row, and
            // never cleared here.
            if (!movedAtleastOneTime && (isMoved == true || isMovedTo == true))
            {
                movedAtleastOneTime = true;
            }
            if (!movedAtleastOneTime && DbItem != null && (DbItem.isMoved || DbItem.isMovedTo))
                movedAtleastOneTime = true;

            // Clears deleted, moved and restored state only at the end, after the path and move
            // logic above has already used those values.
            if (forceFalse)
            {
                isDeleted = false;
                isMovedTo = false;
                isMoved = false;
                isRestrored = false;
            }
            
            if (!isModifiedByOtherUser && createdById != lastModifiedById)
                isModifiedByOtherUser = true;
            // fileSystemInfo is read without a null check, so the fetched item must carry it.
            fileSystemInfoCreatedDateTime = fileSystemInfo.createdDateTime;
            fileSystemInfoLastModifiedDateTime = fileSystemInfo.lastModifiedDateTime;
            fileSystemInfoLastAccessedDateTime = fileSystemInfo.lastAccessedDateTime;

        }


        /// <summary>
        /// This method will perform transformation which has a dependency on all properties.
        /// (Which Mean this should be placed after the translation of all objects)
        /// </summary>
        /// <param name="driveObj"></param>
        public virtual void PostTransform(DriveCollection driveObj) 
        {
            // Must run after transform, which sets isNewFile, isMoved and isRestrored. Items in a
            // preservation hold library always have permissions fetched, even with no change flag
            // set.
            ShouldGetPermissions = (sharedChanged || isNewFile || isRestrored || forceGetPermission || isMoved) || driveObj.isPreservationHoldLibrary;
        }


        public virtual void AddHashUsersManually(SpodSyncCache cache)
        {
            // Rebuilds user sets from the permissions the cache holds for this id, counting by
            // email only members with memberType 1 and addUserToFileStat. Example: users {a, b, c}
            // with inherited {b} give unique users {a, c}. With no stored permissions the sets
            // stay as they were; an exception is logged as a warning.
            try
            {
                var filePermissions = cache.GetDbFilePermissions(id);
                if (filePermissions != null && filePermissions.Count > 0)
                {
                    hashUsers = filePermissions.SelectMany(x => x.UsersInPermission.Where(c => c.memberType == 1 && c.addUserToFileStat).Select(y => y.email)).ToHashSet();
                    hashUsersInherited = filePermissions.SelectMany(x => x.UsersInPermission.Where(c => c.isInherited && c.memberType == 1 && c.addUserToFileStat).Select(y => y.email)).ToHashSet();
                    hashUniquePermissionUsers = hashUsers.Except(hashUsersInherited).ToHashSet();
                }
            }
            catch (Exception e)
            {
                Log.Warn($"{e.Message}");
            }
        }

        /// <summary>
        /// This Function Set Additional Props which are required for calculation from permissions and its UsersInPermission.
        /// The Function has the required logic which was earlier maintaining the BuildTimeLineForUser function Count Props
        /// At present iam getting rid of additional lists and CM object.
        /// </summary>
        public virtual void setRequiredFieldsForStatsCalculation(List<FilePermissionCollection> permissions)
        {
            // Returns at once for an empty list. Every flag here is only set to true, so calling
            // again, or after flags were loaded, can add flags but never clear them.
            if (this == null || permissions.Count == 0)
                return;

            foreach (var permission in permissions)
            {
                // Marks each permission with a positive linkType as a link; this writes to the
                // caller's permission objects.
                if (permission.linkType > 0)
                    permission.isLink = true;

                // Only permissions with external users affect flags. isInheritedFromRoot picks the
                // sites or parent flag for each one, and isInherited separately sets
                // hasInheritedExternalUsers.
                if (permission.externalUsersCount > 0)
                {
                    if (permission.isInheritedFromRoot)
                        hasExternalUsersInheritedFromSites = true;
                    else
                        hasExternalUsersInheritedFromParent = true;
                    
                    if(permission.isInherited)
                        hasInheritedExternalUsers = true;

                    // Link permissions split by inherited or explicit and then by linkRole; the
                    // role checks are separate, so a role matching none of the three checked roles
                    // sets no role flag.
                    if (permission.isLink)
                    {
                        if (permission.isInherited)
                        {
                            if(permission.linkRole == ((int)SPFileRole.Read))
                            {
                                hasInheritedExternalUsersView = true;
                            }
                            if (permission.linkRole == ((int)SPFileRole.Write))
                            {
                                hasInheritedExternalUsersEdit = true;
                            }
                            if(permission.linkRole == ((int)SPFileRole.Review))
                            {
                                hasInheritedExternalUsersReview = true;
                            }

                        }
                        else
                        {
                            
                            if (permission.linkRole == ((int)SPFileRole.Read))
                            {
                                hasExplicitExternalUsersView = true;
                            }
                            if (permission.linkRole == ((int)SPFileRole.Write))
                            {
                                hasExplicitExternalUsersEdit = true;
                            }
                            if (permission.linkRole == ((int)SPFileRole.Review))
                            {
                                hasExplicitExternalUsersReview = true;
                            }
                        }
                        // Anonymous links with external users also set the anonymous view, edit
                        // and other role flags by linkRole.
                        if (permission.linkType == ((int)SPFilePermissionLinkType.anonymous))
                        {
                            if (permission.isInherited)
                                hasExternalUsersInheritedFromAnonymousLinks = true;
                            else
                                hasExternalUsersInAnonymousLinksExplicitly = true;

                            if ( permission.linkRole == ((int)SPFileRole.Read))
                            {
                                hasExternalUsersInAnonymousLinksView = true;
                            }
                            if (permission.linkRole == ((int)SPFileRole.Write))
                            {
                                hasExternalUsersInAnonymousLinksEdit = true;
                            }
                            if (permission.linkRole == ((int)SPFileRole.Review))
                            {
                                hasExternalUsersInAnonymousLinksReview = true;
                            }


                            // Password and expiry each set one flag of a pair, so every such
                            // anonymous link sets exactly one password flag and one expiry flag.
                            if (permission.hasPassword)
                                hasExternalUsersInAnonymousLinksWithPassword = true;
                            else
                                hasExternalUsersInAnonymousLinksWithoutPassword = true;

                            if (permission.expirationDateTime.IsSet())
                                hasExternalUsersInAnonymousLinksExpires = true;
                            else
                                hasExternalUsersInAnonymousLinksNeverExpires = true;
                        }

                        // Specific-people links follow the same pattern, with a block-download
                        // pair in place of password and expiry.
                        if (permission.linkType == ((int)SPFilePermissionLinkType.users))
                        {
                            if (permission.isInherited)
                                hasExternalUsersInheritedFromSpecificPeopleLinks = true;
                            else
                                hasExternalUsersInSpecificPeopleLinksExplicitly = true;

                            if (permission.linkRole == ((int)SPFileRole.Read))
                            {
                                hasExternalUsersInSpecificPeopleLinksView = true;
                            }
                            if (permission.linkRole == ((int)SPFileRole.Write))
                            {
                                hasExternalUsersInSpecificPeopleLinksEdit = true;
                            }
                            if (permission.linkRole == ((int)SPFileRole.Review))
                            {
                                hasExternalUsersInSpecificPeopleLinksReview = true;
                            }

                            if (permission.link_PreventsDownload)
                                hasExternalUsersInSpecificPeopleLinksBlockDownload = true;
                            else
                                hasExternalUsersInSpecificPeopleLinksNoBlockDownload = true;

                        }
                    }
                    else
                    {
                        // Non-link permissions set the direct flags; every one of them sets
                        // hasExternalUsersInDirectPermissions.
                        if (permission.isInherited)
                            hasExternalUsersInheritedFromDirectPermissions = true;
                        else
                            hasExternalUsersInDirectPermissionsExplicitly = true;

                        hasExternalUsersInDirectPermissions = true;
                        if (permission.role == (int)SPFileRole.Read)
                            hasExternalUsersInDirectPermissionsRead = true;
                        if (permission.role == (int)SPFileRole.Write)
                            hasExternalUsersInDirectPermissionsWrite = true;
                        if (permission.role == (int)SPFileRole.Owner)
                            hasExternalUsersInDirectPermissionsOwner = true;

                    }
                }
            }
            
        }

        /// <summary>
        /// This Function Set Additional Props which are required for calculation  and For Legacy CSV Files.
        /// The Function No longer used any additional object as it used SingleTon Class object Before.
        /// </summary>
        public virtual void setRequiredFieldsForStatsCalculation()
        {
            // Derives flags from values other stages stored, so it belongs after
            // AssignPermissionProperties, which fills sharedWithMemberType and
            // onlyHasLinkWithScope, and after the list overload, whose link-role flags the last
            // two checks combine. Flags are only set to true.
            if (this == null)
                return;
            if (sharedSources == (int)SPFileSharedScope.users)
                hasOnlyRootPermissions = true;

            // The User bit sets createdByUser and may mark the creator external; the Application
            // bit is checked separately, so both can be set.
            if (((SPIdentitySetEnum)createdByFlag).HasFlag(SPIdentitySetEnum.User))
            {
                createdByUser = true;
                if (IsExternal(tenantIdPk, createdBy?.user?.email, createdBy?.user?.displayName))
                    createdByExternalUser = true;
            }

            if (((SPIdentitySetEnum)createdByFlag).HasFlag(SPIdentitySetEnum.Application))
                createdByApplication = true;


            if (((SPIdentitySetEnum)lastModifiedByFlag).HasFlag(SPIdentitySetEnum.Application))
                lastModifiedByApplication = true;
            if (((SPIdentitySetEnum)lastModifiedByFlag).HasFlag(SPIdentitySetEnum.User))
            {
                lastModifiedByUser = true;
                if (IsExternal(tenantIdPk, lastModifiedBy?.user?.email, lastModifiedBy?.user?.displayName))
                    lastModifiedByExternalUser = true;
            }

            // A Group bit sets the general and O365 group flags, a SharepointGroup bit the general
            // and SharePoint group flags; with both bits all three become true.
            if(sharedWithMemberType > 0)
            {
                var flags = (SPMemberType)sharedWithMemberType;
                if(flags.HasFlag(SPMemberType.Group))
                {
                    sharedWithGroups = true;
                    sharedWithO365Groups = true;
                }
                if (flags.HasFlag(SPMemberType.SharepointGroup))
                {
                    sharedWithGroups = true;
                    sharedWithSharepointGroups = true;
                }
            }


            // Reads the int copy of onlyHasLinkOfType. The anonymous bit is not checked here;
            // hasOnlyAnonymousLink is set in AssignPermissionProperties.
            if(onlyHasLinkWithScope > 0)
            {
                var flags = (SPFilePermissionLinkType)onlyHasLinkWithScope;
                if (flags.HasFlag(SPFilePermissionLinkType.organization))
                    hasOnlyOrganizationLinks = true;
                if (flags.HasFlag(SPFilePermissionLinkType.users))
                    hasOnlySpecificPeopleLinks = true;
            }

            
            // Comparisons with a null long? are false, so an item whose cTag or eTag gave no count
            // is never marked; counts of 1 and 1, for example, mark it as never modified.
            if (cTagCount < 2 && eTagCount < 2)
            {
                neverModified = true;
            }
            
            
            // A folder facet reporting 0 children marks an empty folder unless the item is
            // classified as a file; a null folder facet gives a null count, which is not 0.
            if (folder?.childCount == 0 && !this.isFile)
                isEmptyFolder = true;
            // Needs the view flag plus the edit flag or the other role flag from the list
            // overload.
            if(hasExternalUsersInAnonymousLinksView && (hasExternalUsersInAnonymousLinksEdit || hasExternalUsersInAnonymousLinksReview))
                hasExternalUsersInAnonymousLinksViewAndEdit = true;
            if(hasExternalUsersInSpecificPeopleLinksView && (hasExternalUsersInSpecificPeopleLinksEdit || hasExternalUsersInSpecificPeopleLinksReview))
                hasExternalUsersInSpecificPeopleLinksViewAndEdit = true;
            
        }

        public virtual void AddTimingAttributes(DriveItem DbItem)
        {
            // Fills DateTime properties still at their default from the stored row; see
            // setDbValueIfDefault.
            setDbValueIfDefault(DbItem);
        }

        public virtual void ChangeValueBasedOnDbValue(DriveItem dbItem)
        {

        }


        /// <summary>
        /// This function would assign the values from the filePermissions collection for the file.
        /// </summary>
        public virtual void AssignPermissionProperties()
        {
           
            // Call after the link counters are filled and before AssignUsersAndGroups, which reads
            // TotalAnonymousLinksWithoutPassword from here. Any anonymous link marks the item
            // shared externally, and nothing here sets it back to false.
            if (totalAnonymousLinks > 0)
                isSharedExternally = true;
            sharedSources = (int)SharedFromSources;
            externallySharedSources = (int)SharedExternallyScope;
            // The only-one-type flags need at least one link: 3 sharing links that are all
            // anonymous make hasOnlyAnonymousLink true, and with 0 links all three are false.
            hasOnlyAnonymousLink = totalSharingLinks > 0 ? totalAnonymousLinks == totalSharingLinks : false;
            hasOnlyOrganizationLinks = totalSharingLinks > 0 ? totalOrganizationLinks == totalSharingLinks : false;
            hasOnlySpecificPeopleLinks = totalSharingLinks > 0 ? totalSpecificPeopleLink == totalSharingLinks : false;

            // Gains one bit per link type with a positive count and is only ORed, so earlier bits
            // stay; anonymous plus organization links give both bits.
            HasLinkWithScope = HasLinkWithScope | (totalAnonymousLinks > 0 ? SPFilePermissionLinkType.anonymous : SPFilePermissionLinkType.none);
            HasLinkWithScope = HasLinkWithScope | (totalOrganizationLinks > 0 ? SPFilePermissionLinkType.organization : SPFilePermissionLinkType.none);
            HasLinkWithScope = HasLinkWithScope | (totalSpecificPeopleLink > 0 ? SPFilePermissionLinkType.users : SPFilePermissionLinkType.none);

            hasLinksWithScope = (int)HasLinkWithScope;

            if (totalAnonymousLinks > 0 && totalOrganizationLinks > 0)
                hasBothAnonymousAndOrganizationLinks = true;
            // Priority is anonymous, organization, then users; if no only-type flag holds,
            // onlyHasLinkOfType keeps its previous value.
            if (hasOnlyAnonymousLink)
                onlyHasLinkOfType = SPFilePermissionLinkType.anonymous;
            else if (hasOnlyOrganizationLinks)
                onlyHasLinkOfType = SPFilePermissionLinkType.organization;
            else if (hasOnlySpecificPeopleLinks)
                onlyHasLinkOfType = SPFilePermissionLinkType.users;
            onlyHasLinkWithScope = (int)onlyHasLinkOfType;
            
            sharedWithMemberType = (int)EsharedWithMemberType;
            // Example: 5 anonymous links with 2 password-protected give 3 without a password.
            TotalAnonymousLinksWithoutPassword = totalAnonymousLinks - TotalAnonymousLinkWithPassword;

            // Both mixed flags need some but not all to be external: 4 permissions with 1 external
            // set the flag, 4 with 4 external do not.
            hasInternalAndExternalPermissions = externalPermissionCount > 0 && totalPermissions != externalPermissionCount ? true : false;
            hasInternalAndExternalUsers = externalUsersCount > 0 && usersCount != externalUsersCount ? true : false;

            totalExternalUsersInvitedFromAnonymousLinks = hashExternalUsersInvitedFromAnonymousLinks.Count();
            totalExternalUsersAccessFromUserLinks = hashExternalUsersAccessFromUserLinks.Count();
        }

        /// <summary>
        /// This function would assign users assigned to perimsison and its count to file.
        /// </summary>
        public virtual bool AssignUsersAndGroups()
        {
            // Null sets count as 0. internalUsersCount is the difference, so 10 users with 3
            // external give 7 internal, and hasOnlyExternalUsers needs at least one user with all
            // of them external.
            externalUsersCount = hashExternalUsers == null ? 0 : hashExternalUsers.Count;
            usersCount = hashUsers == null ? 0 : hashUsers.Count;
            internalUsersCount = usersCount - externalUsersCount;
            groupsCount = hashGroups?.Count;
            hasOnlyExternalUsers = usersCount > 0 ? usersCount == externalUsersCount : false;
            externalDomainsCount = hashExternalDomains.Count();
            if (hashExternalDomains != null)
            {
                // Each summary string is built from its non-null set with a limit of 5.
                domains = (hashExternalDomains).GetTopWithCount(5);
            }
            if (hashUsers != null)
                usersString = hashUsers.GetTopWithCount(5);
            if (hashExternalUsers != null)
                externalUsersString = hashExternalUsers.GetTopWithCount(5);
            if (hashGroups != null)
                groupsString = hashGroups.GetTopWithCount(5);
            // Cuts hashGroups to at most five entries after groupsCount and groupsString were
            // taken from the full set; which five remain follows the set's enumeration order.
            hashGroups = hashGroups.Take(5).ToHashSet();

            // Sticky: once isSharedExternally is true, this stays true.
            if (isSharedExternallyBefore == false && isSharedExternally == true)
                isSharedExternallyBefore = true;

            // Explicit values are overall minus inherited: 4 anonymous links with 1 inherited give
            // 3 explicit. The without-password overall count comes from
            // AssignPermissionProperties, so that method must run first.
            totalExplicitInternalUsers = internalUsersCount - hashInternalUsersInherited.Count;
            totalExplicitAnonymousLinks = totalAnonymousLinks - totalInheritedAnonymousLinks;
            totalExplicitAnonymousLinksRead = TotalAnonymousLinksWithRead - totalInheritedAnonymousLinksRead;
            totalExplicitAnonymousLinksWrite = TotalAnonymousLinksWithWrite - totalInheritedAnonymousLinksWrite;
            totalExplicitAnonymousLinksReview = TotalAnonymousLinskWithReview - totalInheritedAnonymousLinksReview;
            totalExplicitAnonymousLinksWithExpiry = TotalAnonymousLinksWithExpiry - totalInheritedAnonymousLinksWithExpiry;
            totalExplicitAnonymousLinksWithoutExpiry = TotalAnonymousLinksWithoutExpiry - totalInheritedAnonymousLinksWithoutExpiry;
            TotalExplicitAnonymousLinkWithPassword = TotalAnonymousLinkWithPassword - TotalInheritedAnonymousLinkWithPassword;
            TotalExplicitAnonymousLinksWithoutPassword = TotalAnonymousLinksWithoutPassword - TotalInheritedAnonymousLinksWithoutPassword;
            TotalExplicitAnonymousLinksWithPasswordWithExpiry = TotalAnonymousLinksWithPasswordWithExpiry - TotalInheritedAnonymousLinksWithPasswordWithExpiry;
            TotalExplicitAnonymousLinksWithPasswordWithoutExpiry = TotalAnonymousLinksWithPasswordWithoutExpiry - TotalInheritedAnonymousLinksWithPasswordWithoutExpiry;
            TotalExplicitAnonymousLinksWithoutPasswordWithExpiry = TotalAnonymousLinksWithoutPasswordWithExpiry - TotalInheritedAnonymousLinksWithoutPasswordWithExpiry;
            TotalExplicitAnonymousLinksWithoutPasswordWithoutExpiry = TotalAnonymousLinksWithoutPasswordWithoutExpiry - TotalInheritedAnonymousLinksWithoutPasswordWithoutExpiry;
            TotalExplicitAnonymousLinksWithBLockDownload = TotalAnonymousLinksWithBLockDownload - TotalInheritedAnonymousLinksWithBLockDownload;
            TotalExplicitAnonymousLinksWithoutBlockDownload = TotalAnonymousLinksWithoutBlockDownload - TotalInheritedAnonymousLinksWithoutBlockDownload;

            totalExplicitOrganizationLinks = totalOrganizationLinks - totalInheritedOrganizationLinks;
            totalExplicitOrganizationLinksRead = TotalOrganizationLinksWithRead - totalInheritedOrganizationLinksRead;
            totalExplicitOrganizationLinksWrite = TotalOrganizationLinksWithWrite - totalInheritedOrganizationLinksWrite;
            totalExplicitOrganizationLinksReview = TotalOrganizationLinksWithReview - totalInheritedOrganizationLinksReview;
            totalExplicitOrganizationLinksViewWithBlockDownload = TotalOrganizationLinksViewWithBlockDownload - totalInheritedOrganizationLinksViewWithBlockDownload;
            totalExplicitOrganizationLinksViewWithoutBlockDownload = TotalOrganizationLinksViewWithoutBlockDownload - totalInheritedOrganizationLinksViewWithoutBlockDownload;

            // specific Users Link
            totalExplicitSpecificPeopleLinks = totalSpecificPeopleLink - totalInheritedSpecificPeopleLinks;
            totalExplicitSpecificPeopleLinksWithExternalUsers = TotalSpecificPeopleLinksWithExternalUsers - totalInheritedSpecificPeopleLinksWithExternalUsers;
            totalExplicitSpecificPeopleLinksWithOnlyExternalUsers = TotalSpecificPeopleLinksWithOnlyExternalUsers - totalInheritedSpecificPeopleLinksWithOnlyExternalUsers;
            totalExplicitSpecificPeopleLinksRead = TotalSpecificPeopleLinkWithRead - totalInheritedSpecificPeopleLinksRead;
            totalExplicitSpecificPeopleLinksWrite = TotalSPecificPeopleLinkWithWrite - totalInheritedSpecificPeopleLinksWrite;
            totalExplicitSpecificPeopleLinksReview = TotalSpecificPeopleLinkWithReview - totalInheritedSpecificPeopleLinksReview;

            // Always returns false.
            return false;
        }

        /// <summary>
        /// This Function would format the string cTag and eTag and return counts
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public virtual long? getCount(string data)
        {
            // Splits the tag on commas, drops the last character of the second part and parses the
            // rest; a second part of "7" plus one trailing character gives 7. A null tag gives
            // null; a tag without such a second part throws.
            var retData = data?.Split(",");
            if (retData != null)
            {
                retData[1] = retData[1].Remove(retData[1].Length - 1, 1);
                return long.Parse(retData[1]);
            }
            return null;
        }

        /// <summary>
        /// Assigns each flags present inside IdentitySetEnum.
        /// Used to check who have performed actions on the file.
        /// As its an high number of enum normal flag<int> wont perform. Hence used Enum.Flags
        /// </summary>
        /// <param name="data"> data is IdentitySEt object</param>
        /// <returns> Returns a concatinated Int rep. flags present in IdentitySetEnum.</returns>
        public virtual int GetEnumOf(IdentitySet data)
        {
            // Resets identity, then walks every public property of the identity set. Each non-null
            // one adds the SPIdentitySetEnum bit named after the property, first letter
            // upper-cased, and becomes identity, so with several set, flags hold all bits and
            // identity the last visited. A null set returns 0.
            identity = null;
            var flags = 0;
            if (data != null)
            {
                foreach (var prop in data?.GetType()?.GetProperties())
                {
                    var value = prop.GetValue(data);
                    if (value != null)
                    {
                        flags |= DriveCollection.getflag<SPIdentitySetEnum>(prop.Name.FirstCharacterToUpper());
                        identity = (Identity)value;
                    }
                }
            }
            return flags;
        }

        public virtual void GetFromDB()
        {
            // Loads the first stored row with this id and copies only its
            // isSharedExternallyBefore. If the lookup throws, the exception is logged and the
            // current value stays.
            bool? DBIsSharedExternallyBefore =  null;
            string DBSharedScope = null;
            try
            {
                 DriveItem record = DBService.FetchDatabaseFirstItem<DriveItem>(Restrictions.Eq("id", id));
                 DBIsSharedExternallyBefore = record.isSharedExternallyBefore;
                 DBSharedScope = record.shared?.scope;
            }
            catch(Exception e)
            {
                Log.Exception(e);
            }
            
            if (DBIsSharedExternallyBefore != null)
                isSharedExternallyBefore = (bool)DBIsSharedExternallyBefore;
        }
        #endregion

        #region Utils

        public override bool Equals(object obj)
        {
            // Items are equal when tenant, site, drive, parent id, id and site type all match;
            // anything that is not a DriveItem, including null, is unequal.
            if (obj is DriveItem)
            {
                DriveItem o = obj as DriveItem;

                if (o?.tenantIdPk == tenantIdPk &&
                    o?.siteIdPk == siteIdPk &&
                    o?.driveIdPk == driveIdPk &&
                    o?.parentId == parentId &&
                    o?.id == id &&
                    o?.siteType == siteType )
                    return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the same six fields Equals compares, so equal items get equal hash codes;
            // changing any of them while the item sits in a hashed collection changes its hash.
            return $"{tenantIdPk}|{siteType}|{siteIdPk}|{driveIdPk}|{parentId}|{id}".GetHashCode();
        }


        public virtual string GetTop5(List<String> T)
        {
            // Serializes at most five entries as a JSON array: 7 entries give the first 5, 3 give
            // all 3, and a null list gives null.
            string top = null;
            if (T != null)
                top = JsonConvert.SerializeObject(T.GetRange(0, T.Count > 4 ? 5 : T.Count));
            return top;
        }

        public virtual void setDbValueIfDefault(DriveItem DbItem)
        {
            // Collects properties whose type is exactly DateTime; DateTime? properties have a
            // different full type name and are not included.
            IEnumerable<PropertyInfo> detailedDateTimeProps = GetType().GetProperties().Where(prop => Attribute.IsDefined(prop, typeof(permissionRelatedProps.dateTime)));
            IEnumerable<PropertyInfo> Properties = GetType().GetProperties().Where(p => p.PropertyType.FullName == typeof(DateTime).FullName);
            DriveItem returnItem = DbItem;
            // For items that are not new, each such property still at default(DateTime) takes the
            // stored row's value of the same name, so DbItem must be non-null then. New items keep
            // their defaults.
            if (!isNewFile)
            {
                foreach (var prop in Properties)
                {
                    if (prop.GetValue(this).Equals(new DateTime()))
                        prop.SetValue(this, returnItem.GetType().GetProperty(prop.Name).GetValue(returnItem));
                }
            }
        }
        #endregion
    }
}
