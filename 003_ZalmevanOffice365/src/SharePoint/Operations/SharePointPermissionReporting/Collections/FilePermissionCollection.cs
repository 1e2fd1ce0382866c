/*
 * Holds one sharing permission of a drive item, read from Graph-style JSON (id, roles, link,
 * grantedToV2, grantedToIdentitiesV2, inheritedFrom), and folds it into the DriveItem's permission
 * statistics. Transform copies the item's keys, derives link type, role and user sets, and bumps
 * the item's counters. setDriveItemStatsForLinks then adds per-link counts.
 * GetSharedClassificationV2 decides whether the permission is inherited or unique and where it
 * came from, and merges its users into the item's matching sets. The steps share state on this
 * object: later ones read linkType, linkRole, the hash sets, isExternal and addUserToFileStat that
 * earlier ones set.
 */
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Cache;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;
using Microsoft.Graph;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
    public class FilePermissionCollection
    {
        public virtual int Index { get; set; }
        /// <summary>
        /// Key of the form tenant:site:drive:parent:file; for example tenant 1, site 2, drive 3,
        /// parent "p" and file "f" give "1:2:3:p:f". The setter discards its value, so the key is
        /// recomputed from the five fields on every read.
        /// </summary>
        public virtual string fileLevelCacheId
        {
            get
            {
                return $"{tenantIdPk}:{siteIdPk}:{driveIdPk}:{parentIdPk}:{fileIdPk}";
            }
            set { }
        }
        /// <summary>
        /// Cache key for this permission: the permission id, or an empty string when id is null so
        /// lookups get a non-null key. The setter discards its value.
        /// </summary>
        public virtual string uniquePermissionCacheId
        {
            get { return id ?? ""; }
            set { }
        }

        /// <summary>
        /// Keys copied from the DriveItem by Transform; together with id they decide Equals.
        /// </summary>
        public virtual int tenantIdPk { get; set; }
        public virtual int siteIdPk { get; set; }
        public virtual int siteType { get; set; }
        public virtual int driveIdPk { get; set; }
        public virtual string parentIdPk { get; set; }
        public virtual string fileIdPk { get; set; }
        public virtual string sharepointIdsListId { get; set; }
        public virtual string sharepointIdsListItemUniqueId { get; set; }
        public virtual Guid? sharepointIdsSiteId { get; set; }
        public virtual Guid? sharepointIdsWebId { get; set; }
        /// <summary>
        /// Permission id from the JSON. It is the cache key, the match against database records in
        /// GetSharedClassificationV2 and part of equality and hashing.
        /// </summary>
        [JsonProperty("id")]
        public virtual string id { get; set; }
        public virtual string[] roles { get; set; }
        public virtual bool hasPassword { get; set; }

        /// <summary>
        /// Read from grantedToIdentitiesV2; when this is non-null, Transform processes it and
        /// ignores grantedTo.
        /// </summary>
        [JsonProperty("grantedToIdentitiesV2")]
        public virtual IdentitySet[] grantedToIdentities { get; set; }
        public virtual SharingLink link { get; set; }
        [JsonProperty("grantedToV2")]
        public virtual IdentitySet grantedTo { get; set; }
        public virtual SharingInvitation invitation { get; set; }
        public virtual string shareId { get; set; }
        /// <summary>
        /// Not nullable, so an unset expiry stays at DateTime.MinValue; the anonymous-link
        /// statistics treat that as no expiry.
        /// </summary>
        public virtual DateTime expirationDateTime { get; set; }
        /// <summary>
        /// Any non-null value marks the permission inherited, in both Transform and
        /// GetSharedClassificationV2.
        /// </summary>
        public virtual ItemReference inheritedFrom { get; set; }

        [Obsolete]
        public virtual SharepointIds? sharepointIds { get; set; }
        [Obsolete]
        public virtual string link_Scope { get; set; }
        [Obsolete]
        public virtual string link_Type { get; set; }
        [Obsolete]
        public virtual string linkWebUrl { get; set; }
        /// <summary>
        /// Although marked obsolete, this is filled by Transform from the link and decides the
        /// block-download counters in setDriveItemStatsForLinks.
        /// </summary>
        [Obsolete]
        public virtual bool link_PreventsDownload { get; set; }
        /// <summary>
        /// Set only when grantedToIdentities is null and grantedTo is present;
        /// GetSharedClassificationV2 compares it with the drive owner to detect an owner
        /// permission.
        /// </summary>
        [Obsolete]
        public virtual string grantedTo_user_email { get; set; }
        [Obsolete]
        public virtual string inhertiedFrom_driveId { get; set; }
        /// <summary>
        /// Combined flag value of the roles strings; any value other than Owner marks the item
        /// shared.
        /// </summary>
        public virtual int role { get; set; }
        /// <summary>
        /// Flag value derived from the link scope; setDriveItemStatsForLinks branches on it,
        /// despite the obsolete mark.
        /// </summary>
        [Obsolete]
        public virtual int linkType { get; set; } //anonymous,organization,specific
        /// <summary>
        /// Flag value derived from the link type string; it picks the per-role counters in
        /// setDriveItemStatsForLinks.
        /// </summary>
        [Obsolete]
        public virtual int linkRole { get; set; } //read,write,review
        /// <summary>
        /// The link roles under the names the permission statistics read: the values of SPFileRole.
        /// </summary>
        public enum SPLinkPermission
        {
            /// <summary>
            /// Each member takes its number from SPFileRole, so casting between the two enums keeps
            /// the value.
            /// </summary>
            Read = SPFileRole.Read,
            Write = SPFileRole.Write,
            Review = SPFileRole.Review
        }
        [Obsolete]
        public virtual string File_Id { get; set; }
        public virtual string displayName { get; set; }
        public virtual DateTime updatedDateTime { get; set; }
        public virtual string SharedSource { get; set; }
        public virtual SPFileSharedScope E_Scope { get; set; }
        /// <summary>
        /// SharedScope is the int that GetSharedClassificationV2 works on; E_Scope is its enum
        /// cast, taken once the scope is settled.
        /// </summary>
        public virtual int SharedScope { get; set; }
        public virtual string filePath { get; set; }
        public virtual SPFilePermissionType PermissionType { get; set; }
        /// <summary>
        /// Integer copy of PermissionType, set at the end of Transform.
        /// </summary>
        public virtual int permissionType { get; set; }
        public virtual bool isDeleted { get; set; }
        /// <summary>
        /// Only ever set to true in this class: by Transform from inheritedFrom, and by
        /// GetSharedClassificationV2 for root, owner or non-Self scopes.
        /// </summary>
        public virtual bool isInherited { get; set; }
        public virtual bool isExternal { get; set; }
        public virtual bool isLink { get; set; }
        public virtual bool isInheritedFromRoot { get; set; }
        /// <summary>
        /// Identity sets filled while Transform passes each identity through
        /// IdentitySetTransformer; the *String properties hold condensed forms and the *Count
        /// properties their sizes.
        /// </summary>
        public virtual HashSet<string> HashExternalUsers { get; set; } = new HashSet<string>();
        public virtual HashSet<string> HashExternalDomains { get; set; } = new HashSet<string>();
        public virtual string hashGroupsString { get; set; }
        public virtual HashSet<string> HashGroups { get; set; } = new HashSet<string>();
        public virtual string hashGroupLoginNameString { get; set; }
        public virtual HashSet<string> HashGroupLoginName { get; set; } = new HashSet<string>();
        public virtual string hashUsersString { get; set; }
        public virtual HashSet<string> HashUsers { get; set; } = new HashSet<string>();
        public virtual string hashUserLoginNameString { get; set; }
        public virtual HashSet<string> HashUserLoginName { get; set; } = new HashSet<string>();
        public virtual string hashExternalDomainsString { get; set; }
        public virtual string hashExternalUsersString { get; set; }
        public virtual string hashIdString { get; set; }
        public virtual HashSet<int> HashId { get; set; } = new HashSet<int>();
        public virtual int GroupsCount { get; set; }
        public virtual int UsersCount { get; set; }
        public virtual int externalUsersCount { get; set; }
        public virtual int externalDomainsCount { get; set; }
        public virtual int internalUsersCount { get; set; }
        /// <summary>
        /// Reset by Transform; GetSharedClassificationV2 stamps every entry with the final
        /// isInherited and SharedSource.
        /// </summary>
        public virtual HashSet<FilePermissionUser> UsersInPermission { get; set; } = new HashSet<FilePermissionUser>();
        public virtual Dictionary<string, List<string>> deletedUsersFromPermission { get; set; } = new Dictionary<string, List<string>>();
        /// <summary>
        /// True by default after Transform and false for link flag values 1 and 2. When false, this
        /// permission's users stay out of the item's inherited and unique sets and the item is not
        /// marked shared externally.
        /// </summary>
        public virtual bool addUserToFileStat { get; set; }
        public virtual bool isGroupOnly { get; set; }
        /// <summary>
        /// Set together with clearing addUserToFileStat, marking the granted users as invitees of
        /// the link.
        /// </summary>
        public virtual bool usersAreInvites { get; set; }

        /// <summary>
        /// Must run first, because it fills the keys, flags and user sets that the other two steps
        /// read. userSetForAItem is passed unchanged with each identity to
        /// ProcessFilePermissions.Get; the optional cache only decides isInheritedFromRoot here.
        /// </summary>
        public virtual void Transform(DriveItem File, HashSet<string> userSetForAItem, UniquePermissionCacheV2? uniquePermissionCache = null)
        {
            tenantIdPk = File.tenantIdPk;
            siteType = File.siteType;
            siteIdPk = File.siteIdPk;
            driveIdPk = File.driveIdPk;
            parentIdPk = File.parentId;
            filePath = File.filePath;
            fileIdPk = File.id;
            sharepointIdsListId = File.sharepointIds?.listId;
            sharepointIdsListItemUniqueId = File.sharepointIds?.listItemUniqueId;
            sharepointIdsSiteId = File.sharepointIds?.siteId;
            sharepointIdsWebId = File.sharepointIds?.webId;


            // Each call counts one permission on the file, so transforming the same permission
            // twice counts it twice.
            File.totalPermissions += 1;


            if (this.inheritedFrom != null)
                isInherited = true;

            // Without a cache, or when the id is not among the root permissions,
            // isInheritedFromRoot is left as it was.
            if (uniquePermissionCache != null && uniquePermissionCache.rootPermissions.Contains(this.id))
                isInheritedFromRoot = true;

            // Starts empty for this pass; identity processing below may add to it.
            UsersInPermission = new HashSet<FilePermissionUser>();
            isLink = this.link != null;

            // A permission with a link counts as a sharing link; any other counts as direct.
            PermissionType = isLink ? SPFilePermissionType.SharingLink : SPFilePermissionType.Direct;

            addUserToFileStat = true;

            if (isLink)
            {
                // link is known non-null inside this block, so PreventsDownload is read without a
                // check.
                this.link_PreventsDownload = this.link.PreventsDownload;

                File.hasLinkTypePermission = true;
                linkWebUrl = this.link?.WebUrl.ToString();
                link_Scope = this.link?.Scope;
                link_Type = this.link?.Type;
                // getflag maps the scope string to a SPFilePermissionLinkType value and the type
                // string to a SPFilePermissionLinkRole value.
                linkType = link_Scope.getflag<SPFilePermissionLinkType>();
                linkRole = link_Type.getflag<SPFilePermissionLinkRole>();

                // For link flag values 1 and 2 the granted users are treated as invitees rather
                // than counted as holders of the file.
                if (linkType == 1 || linkType == 2)
                {
                    addUserToFileStat = false;
                    usersAreInvites = true;
                }
            }

            if (this.roles != null)
            {
                // role gets the combined flag value, while every raw role string is also added to
                // the file's Roles.
                this.role = this.roles.getflag<SPFilePermissionRoles>();

                foreach (var r in this.roles)
                    File.Roles.Add(r);

            }

            // grantedToIdentities takes precedence; grantedTo is read only when it is null, and
            // only then is grantedTo_user_email set.
            if (this.grantedToIdentities != null)
            {

                foreach (var gr in this.grantedToIdentities)
                {
                    IdentitySetTransformer(File, gr, userSetForAItem);

                }

            }
            else if (this.grantedTo != null)
            {
                grantedTo_user_email = this.grantedTo?.siteUser?.email;
                IdentitySetTransformer(File, this.grantedTo, userSetForAItem);
            }
            // internalUsersCount is the difference of the two set sizes; for example 7 users with
            // 2 external ones give 5.
            GroupsCount = HashGroups.Count();
            UsersCount = HashUsers.Count();
            externalUsersCount = HashExternalUsers.Count();
            externalDomainsCount = HashExternalDomains.Count();
            internalUsersCount = UsersCount - externalUsersCount;

            // GetTop(5) condenses each set into one string, with 5 as the limit passed; the full
            // sets stay in the Hash* properties.
            hashGroupLoginNameString = HashGroupLoginName.GetTop(5);
            hashGroupsString = HashGroups.GetTop(5);


            hashUserLoginNameString = HashUserLoginName.GetTop(5);
            hashUsersString = HashUsers.GetTop(5);

            hashIdString = HashId.GetTop(5);

            hashExternalDomainsString = HashExternalDomains.GetTop(5);
            hashExternalUsersString = HashExternalUsers.GetTop(5);

            // UTC time of this transform, not of any change on the server.
            updatedDateTime = DateTime.UtcNow;
            permissionType = (int)PermissionType;
        }

        /// <summary>
        /// Adds this permission's link to the file's link counters and does nothing for direct
        /// permissions. It reads linkType, linkRole, link_PreventsDownload, hasPassword, expiry and
        /// the user sets, so Transform must run before it. It also sets isExternal for anonymous
        /// links, which GetSharedClassificationV2 reads later.
        /// </summary>
        public virtual void setDriveItemStatsForLinks(DriveItem file)
        {
            if (this.link != null)
            {
                file.totalSharingLinks += 1;
                if (this.linkType == (int)Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main.SPFilePermissionLinkType.Anonymous)
                {
                    // Only anonymous links mark the permission external here; specific-people
                    // links with external users add to the counters but leave isExternal
                    // unchanged.
                    isExternal = true;
                    file.externalSharingLinkCount++;
                    // Inherited links still count toward externalSharingLinkCount, but only
                    // non-inherited ones toward the non-inherited count.
                    if (!isInherited)
                        file.nonInheritedExternalSharingLinkCount++;
                    file.PermissionClassification.Add("sharedAnonymously");
                    file.hasAnonymousLinks = true;
                    file.totalAnonymousLinks += 1;

                    // AddBulk's result is assigned back, so the file's sets accumulate users
                    // across all its anonymous links.
                    file.usersInvitedFromAnonymousLinks = file.usersInvitedFromAnonymousLinks.AddBulk(HashUsers);
                    file.hashExternalUsersInvitedFromAnonymousLinks = file.hashExternalUsersInvitedFromAnonymousLinks.AddBulk(HashExternalUsers);

                    if (HashExternalUsers.Count() > 0)
                        file.hasExternalUsersInAnonymousLinks = true;

                    if (this.hasPassword)
                    {
                        file.TotalAnonymousLinkWithPassword += 1;
                        file.hasLinkWithPassword = true;
                    }
                    else
                        file.hasLinkWithoutPassword = true;

                    //Expiry
                    if (expirationDateTime.IsSet())
                    {
                        if (hasPassword)
                        {
                            file.hasPassWordLinksExpires = true;
                            file.TotalAnonymousLinksWithPasswordWithExpiry += 1;
                        }
                        else
                        {
                            file.hasLinkWithoutPasswordExpires = true;
                            file.TotalAnonymousLinksWithoutPasswordWithExpiry += 1;
                        }
                        file.hasLinksWhichExpires = true;
                        file.TotalAnonymousLinksWithExpiry += 1;

                        // Tests the file's accumulated set, so external users from an earlier
                        // anonymous link also set this flag for the current one.
                        if ((file.hashExternalUsersInvitedFromAnonymousLinks).Count() > 0)
                            file.hasExternalSharingLinkExpires = true;
                        // Compares the file's whole user set with this link's external users only;
                        // for example 3 users on the file and 3 external users on this link set
                        // the flag.
                        if ((file.hashUsers).Count() == (HashExternalUsers).Count())
                            file.hasOnlyExternalUsersAndExpires = true;
                    }
                    else
                    {
                        if (hasPassword)
                        {
                            file.hasPassWordLinksNeverExpires = true;
                            file.TotalAnonymousLinksWithPasswordWithoutExpiry += 1;
                        }
                        else
                        {
                            file.hasLinkWithoutPasswordNeverExpires = true;
                            file.TotalAnonymousLinksWithoutPasswordWithoutExpiry += 1;
                        }

                        file.hasLinkNeverExpires = true;
                        file.TotalAnonymousLinksWithoutExpiry += 1;

                        if ((file.hashExternalUsersInvitedFromAnonymousLinks).Count() > 0)
                            file.hasExternalSharingLinkNeverExpires = true;
                        if ((file.hashUsers).Count() == (HashExternalUsers).Count())
                            file.hasOnlyExternalUsersAndNeverExpires = true;
                    }

                    // Read and Write links get password and expiry splits; Review links get only a
                    // total.
                    if (linkRole == (int)SPFilePermissionLinkRole.Read)
                    {
                        file.TotalAnonymousLinksWithRead += 1;

                        if (hasPassword)
                            file.TotalAnonymousLinksWithReadWithPassWord += 1;
                        else
                            file.TotalAnonymousLinksWithReadWihtoutPassword += 1;
                        // In this branch, no expiry means the value equals DateTime.MinValue.
                        if (!expirationDateTime.Equals(DateTime.MinValue))
                            file.TotalAnonymousLinksWithReadWithExpiry += 1;
                        else
                            file.TotalAnonymousLinksWithReadWithoutExpiry += 1;
                    }
                    else if (linkRole == (int)SPFilePermissionLinkRole.Write)
                    {
                        file.TotalAnonymousLinksWithWrite += 1;
                        if (hasPassword)
                            file.TotalAnonymousLinksWithEditWithPassWord += 1;
                        else
                            file.TotalAnonymousLinksWithEditWithoutPassWord += 1;
                        if (expirationDateTime.IsSet())
                            file.TotalAnonymousLinksWithEditWithExpiry += 1;
                        else
                            file.TotalAnonymousLinksWithEditWithoutExpiry += 1;
                    }
                    else if (linkRole == (int)SPFilePermissionLinkRole.Review)
                    {
                        file.TotalAnonymousLinskWithReview += 1;
                    }

                    // The block-download split is counted for every anonymous link, whatever its
                    // role.
                    if (link_PreventsDownload)
                        file.TotalAnonymousLinksWithBLockDownload += 1;
                    else
                        file.TotalAnonymousLinksWithoutBlockDownload += 1;
                }
                else if (this.linkType == (int)SPFilePermissionLinkType.Organization)
                {
                    file.PermissionClassification.Add("sharedInternally");
                    file.totalOrganizationLinks += 1;

                    if (linkRole == (int)SPFilePermissionLinkRole.Read)
                    {
                        file.TotalOrganizationLinksWithRead += 1;
                    }
                    else if (linkRole == (int)SPFilePermissionLinkRole.Write)
                    {
                        file.TotalOrganizationLinksWithWrite += 1;
                    }
                    else if (linkRole == (int)SPFilePermissionLinkRole.Review)
                    {
                        file.TotalOrganizationLinksWithReview += 1;
                    }

                    if (link_PreventsDownload)
                        file.TotalOrganizationLinksViewWithBlockDownload += 1;
                    else
                        file.TotalOrganizationLinksViewWithoutBlockDownload += 1;
                }
                else if (this.linkType == (int)SPFilePermissionLinkType.Users)
                {
                    file.totalSpecificPeopleLink += 1;
                    // The file gathers the external users of all its specific-people links, even
                    // links that have none.
                    file.hashExternalUsersAccessFromUserLinks = file.hashExternalUsersAccessFromUserLinks.AddBulk(HashExternalUsers);

                    // Only links that include external users count as external sharing links.
                    if (HashExternalUsers.Count > 0)
                    {
                        file.PermissionClassification.Add("sharedExternally");


                        file.hasExternalUsersInSpecificPeopleLinks = true;
                        file.externalSharingLinkCount++;
                        if (!(isInherited))
                            file.nonInheritedExternalSharingLinkCount++;

                        file.TotalSpecificPeopleLinksWithExternalUsers += 1;
                        // For example, 4 users of whom all 4 are external add to the only-external
                        // counter.
                        if (this.externalUsersCount == this.UsersCount)
                        {
                            file.TotalSpecificPeopleLinksWithOnlyExternalUsers += 1;
                        }
                    }

                    // Adds sharedInternally when at least one user is not external. With no users
                    // at all, both counts are 0 and nothing is added.
                    if (!(this.HashUsers.Count == this.HashExternalUsers.Count))
                    {
                        file.PermissionClassification.Add("sharedInternally");

                    }

                    if (this.linkRole == (int)SPFilePermissionLinkRole.Read)
                    {
                        file.TotalSpecificPeopleLinkWithRead += 1;
                    }
                    else if (this.linkRole == (int)SPFilePermissionLinkRole.Write)
                    {
                        file.TotalSPecificPeopleLinkWithWrite += 1;

                    }
                    else if (this.linkRole == (int)SPFilePermissionLinkRole.Review)
                    {
                        file.TotalSpecificPeopleLinkWithReview += 1;
                    }
                    else if (this.linkRole == (int)SPFilePermissionLinkRole.View)
                    {
                        if (link_PreventsDownload)
                            file.TotalSpecificPeopleLinkViewWithBlockDownload += 1;
                        else
                            file.TotalSpecificPeopleLinkViewWithoutBlockDownload += 1;
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether this permission is inherited or unique on driveItem and which scope and
        /// source it comes from. It then merges its users into the matching driveItem sets.
        /// _permissionsFromDb supplies stored records matched by id. Run it after Transform and
        /// setDriveItemStatsForLinks, since it reads isInherited, isExternal, addUserToFileStat,
        /// role and the user sets. Any exception is logged and swallowed, leaving the updates
        /// already made in place.
        /// </summary>
        public virtual void GetSharedClassificationV2(DriveItem driveItem, List<FilePermissionCollection> _permissionsFromDb, UniquePermissionCacheV2? uniquePermissionCache = null)
        {
            //intentionally larger function
            try
            {
                // Starts from 0 so a scope from an earlier call does not carry over.
                SharedScope = 0;

                // Without a cache the permission is treated as neither a root nor an owner
                // permission.
                var isRootPermission = uniquePermissionCache != null && uniquePermissionCache.rootPermissions.Contains(this.id);
                // The owner test relies on grantedTo_user_email, which Transform sets only from
                // grantedTo.
                var isOwner = uniquePermissionCache != null && uniquePermissionCache.driveOwner == this.grantedTo_user_email;

                // First stored record with the same id, or null when none matches.
                var _permission_from_db = _permissionsFromDb.Where(x => x.id == id).FirstOrDefault();
                bool shared_scope_inherited = false;

                // A stored scope other than None is taken over with its source as a starting
                // point; the rules below may overwrite it.
                if (_permission_from_db?.SharedScope is not null && (_permission_from_db?.SharedScope != (int)SPFileSharedScope.None))
                {
                    SharedScope = _permission_from_db.SharedScope;
                    SharedSource = _permission_from_db.SharedSource;
                }
                //parent or site owner
                if (isInherited && isRootPermission)
                {
                    // This branch and the next override the stored scope: an inherited root
                    // permission is scoped to the site, and a non-inherited one to the item
                    // itself. An inherited non-root permission keeps the stored scope or 0.
                    E_Scope = SPFileSharedScope.Site;
                    SharedScope = (int)SPFileSharedScope.Site;
                    SharedSource = "Site";

                }
                else if (!isInherited)
                {

                    SharedScope = (int)SPFileSharedScope.Self;
                    E_Scope = SPFileSharedScope.Self;
                    SharedSource = "Self";



                }

                if (uniquePermissionCache is not null)
                {
                    // Key is the cached scope and Value the source path; a null Value skips this
                    // step.
                    var source = uniquePermissionCache.GetSource(uniquePermissionCacheId);
                    if (source.Value != null)
                    {
                        // Stays 0 when the item lies outside the source path, which then replaces
                        // a different stored scope with 0.
                        int _sharedscope = 0;
                        // The cached scope only applies to items under the source path. For
                        // example, a source of "/Docs" matches "/Docs/a.txt", but not
                        // "/DocsOld/b.txt".
                        if (driveItem.filePath == source.Value || driveItem.filePath.StartsWith(source.Value.EndsWith("/") ? source.Value : source.Value + "/"))
                            _sharedscope = (int)source.Key;

                        // Overwrites only when there is no stored record or the stored scope
                        // differs; when they match, the scope chosen above is kept.
                        if (_permission_from_db is null || _permission_from_db.SharedScope != _sharedscope)
                        {
                            SharedScope = _sharedscope;
                        }

                    }

                }
                // From here on E_Scope reflects the settled SharedScope.
                E_Scope = (SPFileSharedScope)SharedScope;


                bool _isschanged = false;

                // Any scope other than None and Self, such as Site, counts as reached through
                // inheritance.
                if (E_Scope != SPFileSharedScope.None && E_Scope != SPFileSharedScope.Self)
                    _isschanged = true;

                if (isRootPermission || isOwner || _isschanged)
                {
                    isInherited = true;
                }



                if (inheritedFrom != null)
                    isInherited = true;

                // isExternal is set only by setDriveItemStatsForLinks for anonymous links, and
                // invite-style links are excluded by addUserToFileStat.
                if (isExternal && addUserToFileStat)
                    driveItem.isSharedExternally = true;

                if (isInherited)
                {
                    if (uniquePermissionCache is not null)
                    {
                        // For inherited permissions the cache entry replaces source and scope
                        // outright, without the path check above, while E_Scope keeps the value
                        // set earlier.
                        SharedSource = uniquePermissionCache.GetSource(uniquePermissionCacheId).Value;
                        SharedScope = (int)uniquePermissionCache.GetSource(uniquePermissionCacheId).Key;
                    }
                    driveItem.hasInheritedPermissions = true;
                    // Inherited permissions are tracked on the item by id; unique ones on folders
                    // are tracked by uniquePermissionCacheId.
                    driveItem.hashInheritedPermissions.Add(id);




                    if (isRootPermission)
                        this.isInheritedFromRoot = true;
                    // Flags inheritance that comes from the scope rather than from inheritedFrom.
                    if (this.inheritedFrom == null && _isschanged)
                        driveItem.HasUniqueInheritedPermissions = true;
                    if (addUserToFileStat)
                    {
                        driveItem.hashGroupsInherited = driveItem.hashGroupsInherited.AddBulk(this.HashGroups);
                        driveItem.hashUsersInherited = driveItem.hashUsersInherited.AddBulk(this.HashUsers);
                        driveItem.hashExternalUsersInherited = driveItem.hashExternalUsersInherited.AddBulk(this.HashExternalUsers);

                        // These totals are summed per permission, so a user granted through two
                        // inherited permissions adds to them twice.
                        driveItem.totalInheritedInternalUsers += this.internalUsersCount;
                        driveItem.totalExternalUsersInheritedFromParent += this.externalUsersCount;

                    }

                    if (_isschanged)
                    {
                        driveItem.HasUniqueInheritedPermissions = true;
                    }

                }
                else
                {
                    // Only folders collect unique permission ids, but every item with a unique
                    // permission gets hasUniquePermissions.
                    if (driveItem.isFolder)

                        driveItem.hashUniquePermissions.Add(uniquePermissionCacheId);

                    driveItem.hasUniquePermissions = true;
                    if (addUserToFileStat)
                    {

                        driveItem.hashUniquePermissionUsers = driveItem.hashUniquePermissionUsers.AddBulk(this.HashUsers);
                        driveItem.hashUniquePermissionGroups = driveItem.hashUniquePermissionGroups.AddBulk(this.HashGroups);
                        driveItem.hashUniquePermissionExternalUsers = driveItem.hashUniquePermissionExternalUsers.AddBulk(this.HashExternalUsers);
                    }

                }

                // Every role but Owner marks the item shared.
                if (this.role != (int)SPFilePermissionRoles.Owner)
                {
                    driveItem.isShared = true;

                }


                // ORs this permission's scope into the item's accumulated scopes, so each
                // permission adds its bits; sharedSources holds the same value as an int.
                driveItem.SharedFromSources |= E_Scope;
                driveItem.sharedSources = (int)driveItem.SharedFromSources;

                // Select is lazy; ToList forces it to run so each user object is stamped with the
                // final isInherited and SharedSource. The resulting list itself is discarded.
                UsersInPermission.Select(x =>
                {
                    x.isInherited = isInherited;
                    x.sharedSource = SharedSource;

                    return x;
                }).ToList();

                // Called last so the inheritance statistics see the final isInherited, scope and
                // source.
                UpdateStats.setDriveItemStatsRelatedToInheritance(driveItem, this);

            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true);
            }
        }

        /// <summary>
        /// Looks up id in UniquePermissionCache and returns the entry with the first 18 characters
        /// of its path removed; a null path is returned unchanged. A non-null path shorter than 18
        /// characters makes Substring throw ArgumentOutOfRangeException.
        /// </summary>
        public virtual KeyValuePair<SPFileSharedScope, string> GetSource(string id)
        {
            var source = UniquePermissionCache.Get(id);
            if (source.Value == null)
                return source;
            return new KeyValuePair<SPFileSharedScope, string>(source.Key, source.Value.Substring(18));
        }

        /// <summary>
        /// Forwards one identity, with this permission and the file, to ProcessFilePermissions.Get.
        /// A failure for one identity is logged and swallowed, so Transform continues with the
        /// rest.
        /// </summary>
        public virtual void IdentitySetTransformer(DriveItem File, IdentitySet user, HashSet<string> userSetForAItem)
        {
            try
            {
                ProcessFilePermissions.Get(File, this, user, userSetForAItem);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true);
            }
        }

        /// <summary>
        /// Two records are equal when permission id, file, site type, site, tenant and drive all
        /// match; parentIdPk and the permission details are ignored. Any object of another type,
        /// including null, is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is FilePermissionCollection)
            {
                FilePermissionCollection c = (FilePermissionCollection)obj;
                if (c?.id == id && c.fileIdPk == fileIdPk && c.siteType == siteType
                    && c.siteIdPk == siteIdPk && c.tenantIdPk == tenantIdPk && c.driveIdPk == driveIdPk
                    )
                    return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Built only from fields that Equals also compares, with fileIdPk twice and tenantIdPk
            // left out, so equal records hash alike. For example, id "a", fileIdPk "f", siteType
            // 2, siteIdPk 10 and driveIdPk 4 give "a|f|2|10|4|f".
            var hash = $"{id}" + "|" + $"{fileIdPk}" + "|" + $"{siteType}" + "|" + $"{siteIdPk}" + "|" + $"{driveIdPk}" + "|" + $"{fileIdPk}";
            return hash.GetHashCode();
        }

    }
}
