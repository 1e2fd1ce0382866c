/*
 * Builds one stored record per SharePoint web from a loaded CSOM Web object. It copies the web's
 * settings and derives its title, language, membership, guest, list and inactivity figures. While
 * the constructor walks the site groups, site users and lists, it also creates SpoSiteGroup,
 * SpoSiteGroupMember, SpoSiteUser and SpoList records and hands each one to the DataUpdater, so
 * building one web also writes its child data. The owner, member and visitor sets filled during
 * the group pass set the role flags in the user pass, so groups must be walked before users.
 * Static DataCollector flags can skip each of the three passes, and Update sets the parent and
 * hierarchy fields separately.
 */
using Zalmevan.Office365.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.SharePoint.Configuration;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using static Zalmevan.Office365.SharePoint.Data.SpoProperties;
using DataCollector = Zalmevan.Office365.SharePoint.Operations.Reporting.DataCollector;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Entity;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using System;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.CompliancePolicy;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Zalmevan.Office365.MicrosoftTeam.Extensions;

namespace Zalmevan.Office365.SharePoint.PersistentObjects
{
    /// <summary>
    /// Most properties are plain columns filled once by the constructor. ScopeType, ScopeId, Ids
    /// and Name are instead computed on every read, and their setters discard what is assigned.
    /// </summary>
    public class SpoWeb : IPartitionRecord, IEntity
    {
        /// <summary>
        /// Each entry selects one member of a CSOM Web, which is the expression shape that
        /// ClientContext.Load accepts for choosing which properties to retrieve.
        /// </summary>
        public static Expression<Func<Web, object>>[] Properties;
        public virtual System.Int64 partitionId { get; set; }
        public virtual System.Int32 siteType { get; set; }
        [SubPartitionId]
        public virtual System.Int32 tenantId { get; set; }
        public virtual System.Guid siteId { get; set; }
        public virtual System.Int32 ScopeType
        {
            // A nonzero tenantId gives the tenant delegation scope id, and a zero tenantId gives
            // 0. The result always follows tenantId, whatever is assigned.
            get => tenantId != 0 ? Office365DelegationControl.Tenant.id : 0;
            set { }
        }
        public virtual System.Int32 ScopeId
        {
            // Returns tenantId only when the scope is the tenant scope. For example, tenantId 7
            // gives ScopeId 7, while tenantId 0 gives ScopeType 0 and so ScopeId 0.
            get => ScopeType == Office365DelegationControl.Tenant.id ? tenantId : 0;
            set { }
        }
        public virtual System.String Ids
        {
            // Recomputed from this record by EntityExtension.Ids on each read.
            get => EntityExtension.Ids(this);
            set { }
        }
        public virtual System.String Name
        {
            // Reads back siteTitle, which the constructor fills through a chain of fallbacks.
            get => siteTitle;
            set { }
        }
        
        public virtual System.Boolean allowAutomaticASPXPageIndexing { get; set; }
        public virtual System.Boolean allowCreateDeclarativeWorkflowForCurrentUser { get; set; }
        public virtual System.Boolean allowDesignerForCurrentUser { get; set; }
        public virtual System.Boolean allowMasterPageEditingForCurrentUser { get; set; }
        public virtual System.Boolean allowRevertFromTemplateForCurrentUser { get; set; }
        public virtual System.Boolean allowRssFeeds { get; set; }
        public virtual System.Boolean allowSaveDeclarativeWorkflowAsTemplateForCurrentUser { get; set; }
        public virtual System.Boolean allowSavePublishDeclarativeWorkflowForCurrentUser { get; set; }
        public virtual System.String alternateCssUrl { get; set; }
        public virtual System.Guid appInstanceId { get; set; }
        public virtual System.String associatedOwnerGroup { get; set; }
        public virtual System.Int16 configuration { get; set; }
        public virtual System.Boolean containsConfidentialInfo { get; set; }
        public virtual System.DateTime created { get; set; }
        public virtual System.String currentUserInfo { get; set; }
        public virtual System.String customMasterUrl { get; set; }
        public virtual System.String description { get; set; }
        public virtual System.String designerDownloadUrlForCurrentUser { get; set; }
        public virtual System.Boolean disableAppViews { get; set; }
        public virtual System.Boolean disableFlows { get; set; }
        public virtual System.Boolean documentLibraryCalloutOfficeWebAppPreviewersDisabled { get; set; }
        public virtual System.Boolean enableMinimalDownload { get; set; }
        public virtual System.Boolean excludeFromOfflineClient { get; set; }
        public virtual System.Guid id { get; set; }
        public virtual System.Boolean isMultilingual { get; set; }
        public virtual System.Int32 language { get; set; }
        /// <summary>
        /// Name of the language resolved by LanguageIdInfo from the numeric id held in language.
        /// </summary>
        public virtual System.String actualLanguage { get; set; }
        public virtual System.DateTime lastItemModifiedDate { get; set; }
        public virtual System.DateTime lastItemUserModifiedDate { get; set; }
        public virtual System.String masterUrl { get; set; }
        public virtual System.Boolean membersCanShare { get; set; }
        public virtual System.Boolean noCrawl { get; set; }
        public virtual System.Boolean notificationsInOneDriveForBusinessEnabled { get; set; }
        public virtual System.Boolean notificationsInSharePointEnabled { get; set; }
        public virtual System.Boolean overwriteTranslationsOnChange { get; set; }
        public virtual System.Boolean previewFeaturesEnabled { get; set; }
        public virtual System.Boolean quickLaunchEnabled { get; set; }
        public virtual System.Boolean recycleBinEnabled { get; set; }
        public virtual System.String requestAccessEmail { get; set; }
        public virtual System.Boolean saveSiteAsTemplateEnabled { get; set; }
        public virtual System.String serverRelativeUrl { get; set; }
        public virtual System.Boolean showUrlStructureForCurrentUser { get; set; }
        public virtual System.String siteLogoDescription { get; set; }
        public virtual System.String siteLogoUrl { get; set; }
        /// <summary>
        /// After construction this holds a readable summary such as a count followed by language
        /// names, not the raw id list.
        /// </summary>
        public virtual System.String supportedUILanguageIds { get; set; }
        public virtual System.Boolean syndicationEnabled { get; set; }
        public virtual System.Boolean tenantTagPolicyEnabled { get; set; }
        public virtual System.String themedCssFolderUrl { get; set; }
        public virtual System.Boolean thirdPartyMdmEnabled { get; set; }
        public virtual System.String title { get; set; }
        public virtual System.String urlTitle { get; set; }
        public virtual System.Boolean treeViewEnabled { get; set; }
        public virtual System.Int32 uIVersion { get; set; }
        public virtual System.Boolean uIVersionConfigurationEnabled { get; set; }
        public virtual System.String url { get; set; }
        public virtual System.String webs { get; set; }
        
        public virtual System.String webTemplate { get; set; }
        
        /// <summary>
        /// level, child, immediateChild and depth are set only by Update and stay 0 until it runs.
        /// </summary>
        public virtual System.Int32 level { get; set; }
        public virtual System.Int32 child { get; set; }
        public virtual System.Int32 immediateChild { get; set; }
        public virtual System.Int32 depth { get; set; }
        /// <summary>
        /// The parent fields are likewise set only by Update.
        /// </summary>
        public virtual System.Guid parentId { get; set; }
        public virtual System.String parentUrl { get; set; }
        public virtual System.String parentTitle { get; set; }
        public virtual System.Int32 userCount { get; set; }
        /// <summary>
        /// Counts of distinct emails split by SpodUtil.ClassifyUser. Users without an email are not
        /// counted here.
        /// </summary>
        public virtual System.Int32 uniqueInternalUserCount { get; set; }
        public virtual System.Int32 uniqueExternalUserCount { get; set; }
        public virtual System.Int32 externalOwnerCount { get; set; }
        public virtual System.Int32 externalMemberCount { get; set; }
        public virtual System.Int32 externalVisitorCount { get; set; }
        public virtual System.Int32 externalAdminCount { get; set; }
        /// <summary>
        /// Incremented once per group membership of an external user, so one external user in three
        /// groups adds 3, while uniqueExternalUserCount counts that user once.
        /// </summary>
        public virtual System.Int32 externalMembershipCount { get; set; }
        public virtual System.Int32 adminCount { get; set; }
        public virtual System.Int32 ownerCount { get; set; }
        public virtual System.Int32 memberCount { get; set; }
        public virtual System.Int32 visitorCount { get; set; }
        public virtual System.Int32 groupCount { get; set; }
        public virtual System.Int32 listCount { get; set; }
        public virtual System.Int32 documentLibraryCount { get; set; }
        public virtual System.String siteUrl { get; set; }
        public virtual System.String GeoLocation { get; set; }
        public virtual System.String siteTitle { get; set; }

        public virtual System.Boolean hasUniqueRoleAssignments { get; set; }
        public virtual System.Boolean rootWeb { get; set; }
        /// <summary>
        /// Whole days between today and the last user edit, or the creation date when the last edit
        /// holds the 1900-01-01 placeholder.
        /// </summary>
        public virtual System.Int32 inactiveDays { get; set; }
        public virtual System.Boolean associatedMemberGroupAllowMembersEditMembership { get; set; }
        public virtual System.Boolean IsSitePublic { get; set; }
        /// <summary>
        /// JSON array of the distinct compliance tags passed to the constructor. It stays null if
        /// reading them fails.
        /// </summary>
        public virtual System.String availableRetentionLable { get; set; }
        public virtual System.Boolean useAccessRequestDefault { get; set; }
        public virtual System.Int32 guestUserCount { get; set; }
        public virtual System.Int32 guestUserInvititedByMail { get; set; }
        public virtual System.Int32 annonymousLinkCount { get; set; }
        public virtual System.Int32 emailAuthenticationGuestUser { get; set; }
        public virtual System.Int32 sharingCapability { get; set; }
        /// <summary>
        /// The constructor stores the same integer here as in sharingCapability.
        /// </summary>
        public virtual System.Int32 sharingCapabilityFriendlyName { get; set; }

        /// <summary>
        /// The constructor writes the same value to this field and to GeoLocation.
        /// </summary>
        public virtual System.String geoLocation { get; set; }
        public virtual System.Boolean isLocatedAtDefaultGeoLocation { get; set; }
        public virtual System.Boolean isDeleted { get; set; }
        /// <summary>
        /// Leaves every field at its default value. No CSOM data is read and no child records are
        /// written.
        /// </summary>
        public SpoWeb()
        {
        }

        /// <summary>
        /// Reads source property by property, and several reads are wrapped in try/catch so that
        /// one failing property only logs and leaves its field at its default instead of aborting
        /// the record. The group, user and list passes call dataUpdater for every child record as
        /// they go, so a partly built web may already have written children. taskInfo decides
        /// whether those children are also queued for initial-sync statistics.
        /// </summary>
        public SpoWeb(
            DataUpdater dataUpdater,
            System.Int32 tenantId,
            System.Guid siteId,
            System.String siteUrl,
            System.String siteTitle,
            System.Int32 siteType,
            Web source,
            System.Int32 sharingCapability,
            System.Collections.Generic.List<ComplianceTag> retentionLabelSource,
            System.String geoLocation,
            System.Boolean isDefaultGeoLocation)
        {
            this.tenantId = tenantId;
            this.siteId = siteId;
            this.siteUrl = siteUrl;
            this.siteType = siteType;
            this.sharingCapability= sharingCapability;
            this.sharingCapabilityFriendlyName= sharingCapability;
            this.geoLocation = geoLocation;
            this.isLocatedAtDefaultGeoLocation = isDefaultGeoLocation;
            this.GeoLocation = geoLocation;

            // Login names of the associated owner group's users. The same set is handed to every
            // SpoSiteUser.
            var groupOwnersLoginNames = new HashSet<string>();
            // Login names of the users of every group whose Title equals its OwnerTitle. The set
            // grows across groups and is passed to each SpoSiteGroupMember, so later groups see
            // the owners found in earlier ones.
            var groupOwners = new HashSet<string>();

            // Role sets are keyed by email, so a person reached through several groups counts
            // once. Owners without an email are stored by login name instead.
            var siteOwners = new HashSet<string>();
            var siteMemberCookies = new HashSet<string>();
            var siteMembers = new HashSet<string>();
            var siteVisitors = new HashSet<string>();

            // Filled during the user pass from SpoSiteUser.isSiteAdmin.
            var siteAdmins = new HashSet<string>();
            var externalSiteAdmins = new HashSet<string>();

            var externalSiteOwners = new HashSet<string>();
            var externalSiteMembers = new HashSet<string>();
            var externalSiteVisitors = new HashSet<string>();

            // Every user with an email lands in exactly one of these two sets, chosen by
            // SpodUtil.ClassifyUser.
            var internalUsers = new HashSet<string>();
            var externalUsers = new HashSet<string>();

            var retentionLabelNotNullSet = new HashSet<ComplianceTag>();
            // Can be null. Every use checks for null, and queuing happens only when the task is on
            // its first execution.
            var taskInfo = TaskContext.GetCurrent();

            // Last segment of the web URL, so a Url ending in /sites/team gives team. A Url ending
            // with a slash gives an empty segment, and a null Url gives null.
            this.urlTitle = source.Url?.Split('/').Last();
            // Title falls back to urlTitle, and siteTitle then falls back to that title, so an
            // untitled web is named after its URL segment.
            this.title = source.Title.IsNullOrEmpty() ? urlTitle : source.Title;
            this.siteTitle = siteTitle.IsNullOrEmpty() ? title : siteTitle;

            this.allowAutomaticASPXPageIndexing = source.AllowAutomaticASPXPageIndexing;
            this.allowCreateDeclarativeWorkflowForCurrentUser = source.AllowCreateDeclarativeWorkflowForCurrentUser;
            this.allowDesignerForCurrentUser = source.AllowDesignerForCurrentUser;
            this.allowMasterPageEditingForCurrentUser = source.AllowMasterPageEditingForCurrentUser;
            this.allowRevertFromTemplateForCurrentUser = source.AllowRevertFromTemplateForCurrentUser;
            this.allowRssFeeds = source.AllowRssFeeds;
            this.allowSaveDeclarativeWorkflowAsTemplateForCurrentUser = source.AllowSaveDeclarativeWorkflowAsTemplateForCurrentUser;
            this.allowSavePublishDeclarativeWorkflowForCurrentUser = source.AllowSavePublishDeclarativeWorkflowForCurrentUser;
            this.alternateCssUrl = source.AlternateCssUrl;
            this.appInstanceId = source.AppInstanceId;
            // If the associated owner group or its users cannot be read, the exception is logged
            // and associatedOwnerGroup stays null. groupOwnersLoginNames keeps any names collected
            // before the failure.
            try
            {
                foreach (var user in source.AssociatedOwnerGroup.Users)
                    groupOwnersLoginNames.Add(user.LoginName);
                this.associatedOwnerGroup = groupOwnersLoginNames.ToJsonString();
            }
            catch (Exception ex)
            {
                Log.Info($"Associated owner group not found for this site : {siteUrl}");
                Log.Info($"Error message : {ex}");
            }

            try
            {
                // A missing associated member group leaves this flag false.
                this.associatedMemberGroupAllowMembersEditMembership = source.AssociatedMemberGroup.AllowMembersEditMembership;
            }
            catch (Exception ex)
            {
                Log.Info($"Allow Member Group is not found for this site : {siteUrl}");
                Log.Info($"Error Message : {ex}");
            }
            this.configuration = source.Configuration;
            this.containsConfidentialInfo = source.ContainsConfidentialInfo;
            this.created = source.Created;
            this.currentUserInfo = ExceptionUtil.JustTry(() => source.CurrentUser?.LoginName);
            this.customMasterUrl = source.CustomMasterUrl;
            this.description = source.Description;
            this.designerDownloadUrlForCurrentUser = source.DesignerDownloadUrlForCurrentUser;
            this.disableAppViews = source.DisableAppViews;
            this.disableFlows = source.DisableFlows;
            this.documentLibraryCalloutOfficeWebAppPreviewersDisabled = source.DocumentLibraryCalloutOfficeWebAppPreviewersDisabled;
            this.enableMinimalDownload = source.EnableMinimalDownload;
            this.excludeFromOfflineClient = source.ExcludeFromOfflineClient;
            this.id = source.Id;
            this.isMultilingual = source.IsMultilingual;
            try
            {
                // Scans every property bag key containing GroupType. A value containing Public
                // sets true and any other value sets false, with the last matching key deciding.
                // With no matching key the flag stays false.
                foreach (var i in source.AllProperties.FieldValues)
                {
                    if (i.Key.Contains("GroupType"))
                    {
                        if (i.Value.ToString().Contains("Public"))
                            this.IsSitePublic = true;
                        else
                            this.IsSitePublic = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Info($"the site {this.siteUrl} is not a Modern Team site");
                Log.Info($"Error message : {ex}");
            }
            this.language = (int)source.Language;
            // The language number is converted to a name once here and stored alongside the
            // number.
            this.actualLanguage = LanguageIdInfo.Get(this.language).ToString();
            this.lastItemModifiedDate = source.LastItemModifiedDate;
            this.lastItemUserModifiedDate = source.LastItemUserModifiedDate;
            this.masterUrl = source.MasterUrl;
            this.membersCanShare = source.MembersCanShare;
            this.noCrawl = source.NoCrawl;
            this.notificationsInOneDriveForBusinessEnabled = source.NotificationsInOneDriveForBusinessEnabled;
            this.notificationsInSharePointEnabled = source.NotificationsInSharePointEnabled;
            this.overwriteTranslationsOnChange = source.OverwriteTranslationsOnChange;
            this.previewFeaturesEnabled = source.PreviewFeaturesEnabled;
            this.quickLaunchEnabled = source.QuickLaunchEnabled;
            this.recycleBinEnabled = source.RecycleBinEnabled;
            try
            {
                // When the default access-request handling is on, the owner group title is stored
                // instead of the configured email. A failure leaves the field null.
                this.requestAccessEmail = source.UseAccessRequestDefault ? source.AssociatedOwnerGroup.Title: source.RequestAccessEmail;
            }
            catch (Exception ex)
            {
                Log.Info($"Associated owner group or RequestAccessEmail is not found for this site : {siteUrl}");
                Log.Info($"Error message : {ex}");
            }
            this.saveSiteAsTemplateEnabled = source.SaveSiteAsTemplateEnabled;
            this.serverRelativeUrl = source.ServerRelativeUrl;
            this.showUrlStructureForCurrentUser = source.ShowUrlStructureForCurrentUser;
            this.siteLogoDescription = source.SiteLogoDescription;
            this.siteLogoUrl = source.SiteLogoUrl;
            this.supportedUILanguageIds = source.SupportedUILanguageIds.ToJsonString();
            // The ids are serialized and then read straight back as a list of ints, which is then
            // turned into language names.
            var setOfLanguageIds = this.supportedUILanguageIds.DeserializeFromJson<List<int>>();
            var setOfLanguages = new List<string>();
            foreach (int setOfLanguageId in setOfLanguageIds)
            {
                setOfLanguages.Add(LanguageIdInfo.Get(setOfLanguageId).ToString());
            }
            // Two ids give "2 Languages (" followed by both names as JSON strings with the outer
            // brackets trimmed, then ")". One id gives "1 Language (...)", and an empty list gives
            // "0 Language ()" because only counts above one take the plural.
            this.supportedUILanguageIds = $"{setOfLanguages.Count} {(setOfLanguages.Count > 1 ? "Languages" : "Language")} ({setOfLanguages.ToJsonString(true).TrimStartEnd("[", "]")})";
            this.syndicationEnabled = source.SyndicationEnabled;
            this.tenantTagPolicyEnabled = source.TenantTagPolicyEnabled;
            this.themedCssFolderUrl = source.ThemedCssFolderUrl;
            this.thirdPartyMdmEnabled = source.ThirdPartyMdmEnabled;
            this.treeViewEnabled = source.TreeViewEnabled;
            this.uIVersion = source.UIVersion;
            this.uIVersionConfigurationEnabled = source.UIVersionConfigurationEnabled;
            this.url = source.Url;
            // Stores whatever WebTemplates.Get returns for the raw template value rather than the
            // raw value itself.
            this.webTemplate = WebTemplates.Get(source.WebTemplate);
            
            this.hasUniqueRoleAssignments = source.HasUniqueRoleAssignments;

            // Group pass. It must run before the user pass, because siteOwners, siteMembers and
            // siteVisitors filled here set the role flags of each SpoSiteUser below.
            if (!DataCollector.skipSpoSiteGroup)
            {
                foreach (Group group in source.SiteGroups)
                {
                    var siteGroupInfo = new SpoSiteGroup(this, group, geoLocation);
                    // The group record is written before its members are read, so it is stored
                    // even if reading the members fails.
                    dataUpdater.UpdateGroup(siteGroupInfo);
                    // A group owned by itself has its users added to groupOwners before its own
                    // members are processed, so each of them can be marked as an owner in this
                    // same loop.
                    if (group.Title == group.OwnerTitle)
                    {
                        foreach (User groupOwner in group.Users)
                            groupOwners.Add(groupOwner.LoginName);
                    }
                    // The try covers one group's members. An exception logs only the message,
                    // skips that group's remaining users and moves on to the next group.
                    try
                    {
                        foreach (User user in group.Users)
                        {
                            if (user.Email.IsNotNullOrNonEmpty())
                            {
                                var isExternalUser = false;
                                // The classification is computed once per membership and reused
                                // for the member and visitor checks below.
                                isExternalUser = SpodUtil.ClassifyUser(tenantId, user.Email) == (int)classification.EXTERNAL_USER;
                                if (isExternalUser)
                                {
                                    externalUsers.Add(user.Email);
                                    this.externalMembershipCount++;
                                }
                                else
                                {
                                    internalUsers.Add(user.Email);
                                }

                                // Associated member group
                                ExceptionUtil.JustTry(() => {
                                    // Compares against the associated member group inside
                                    // ExceptionUtil.JustTry, so a web without that group yields no
                                    // site members here.
                                    if (group.Id == source.AssociatedMemberGroup.Id)
                                    {
                                        siteMembers.Add(user.Email);
                                        if(isExternalUser)
                                            externalSiteMembers.Add(user.Email);
                                    }
                                });

                                // Associated visitor group
                                ExceptionUtil.JustTry(() => {
                                    if (group.Id == source.AssociatedVisitorGroup.Id)
                                    {
                                        siteVisitors.Add(user.Email);
                                        if (isExternalUser)
                                            externalSiteVisitors.Add(user.Email);
                                    }
                                });
                            }

                            // Built for every user, including those without an email, so each
                            // membership becomes one SpoSiteGroupMember record.
                            var groupMemberInfo = new SpoSiteGroupMember(source, siteGroupInfo, user, groupOwners, geoLocation);

                            ExceptionUtil.JustTry(() => {
                                // A user counts as an owner either by the group member's own
                                // isOwner result or by belonging to the associated owner group.
                                // Owners without an email fall back to their login name.
                                if (groupMemberInfo.isOwner || group.Id == source.AssociatedOwnerGroup.Id)
                                {
                                    if (user.Email.IsNotNullOrNonEmpty())
                                    {
                                        siteOwners.Add(user.Email);
                                        if (SpodUtil.ClassifyUser(tenantId, user.Email) == (int)classification.EXTERNAL_USER)
                                            externalSiteOwners.Add(user.Email);
                                    }
                                    else
                                        siteOwners.Add(user.LoginName);
                                }
                            });

                            dataUpdater.UpdateSiteGroupMember(groupMemberInfo);
                            // The group, not the member, is queued, so a group with five users is
                            // queued five times on a first execution.
                            if (taskInfo != null && taskInfo.isFirstExecution)
                                InitialSyncStatsController.AddToQueue(siteGroupInfo, taskInfo.id);
                        }
                    }

                    catch (Exception ex)
                    {
                        Log.Info(ex.Message);
                    }

                }
            }
            try
            {
                // User pass. Role bits are ORed, so a user who is both an owner and a member
                // carries both flags. Matching is by email, so users without an email get no flag
                // from these sets.
                if (!DataCollector.skipSpoSiteUser)
                {
                    foreach (User siteUser in source.SiteUsers)
                    {
                        // The SpoSiteUser receives the associated owner group's login names, not
                        // the group-derived owner set.
                        var userInfo = new SpoSiteUser(this, siteUser, groupOwnersLoginNames, geoLocation);

                        if (siteAdmins.Contains(userInfo.email))
                            userInfo.userRoleType |= (int)UserRoleType.SiteAdmin;
                        if (siteOwners.Contains(userInfo.email))
                            userInfo.userRoleType |= (int)UserRoleType.SiteOwner;
                        if (siteMembers.Contains(userInfo.email))
                            userInfo.userRoleType |= (int)UserRoleType.SiteMember;
                        if (siteVisitors.Contains(userInfo.email))
                            userInfo.userRoleType |= (int)UserRoleType.SiteVisitor;
                        dataUpdater.UpdateSiteUser(userInfo);

                        // Login names containing either guest marker add to guestUserCount.
                        // Anonymous-link users and share-by-email guests are tallied separately
                        // below, so one user can add to more than one counter.
                        if (siteUser.LoginName.Contains("#ext#") || siteUser.LoginName.Contains("urn%3aspo%3aguest#"))
                            this.guestUserCount++;
                        if (siteUser.LoginName.Contains("urn%3aspo%3aanon#"))
                            this.annonymousLinkCount++;
                        if (siteUser.IsShareByEmailGuestUser)
                            this.guestUserInvititedByMail++;

                        // Only admins with an email are collected, and externalAdminCount counts
                        // those that SpoSiteUser marks as external.
                        if (userInfo.isSiteAdmin)
                        {
                            if (userInfo.email.IsNotNullOrNonEmpty())
                            {
                                siteAdmins.Add(userInfo.email);
                                if (userInfo.isExternalUser)
                                    externalSiteAdmins.Add(userInfo.email);
                            }
                        }
                    }
                }

                // Counts every site user, with or without an email, and is set even when the user
                // pass is skipped. If anything in this try throws, the exception is logged and
                // userCount keeps its previous value of 0.
                this.userCount = source.SiteUsers.Count;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            // Role counts are taken from the sets, so they hold distinct emails or login names
            // rather than membership totals.
            this.groupCount = source.SiteGroups.Count;
            this.ownerCount = siteOwners.Count;
            this.adminCount = siteAdmins.Count;
            this.memberCount = siteMembers.Count;
            this.visitorCount = siteVisitors.Count;

            this.externalOwnerCount = externalSiteOwners.Count;
            this.externalAdminCount = externalSiteAdmins.Count;
            this.externalMemberCount = externalSiteMembers.Count;
            this.externalVisitorCount = externalSiteVisitors.Count;
            this.uniqueInternalUserCount = internalUsers.Count;
            this.uniqueExternalUserCount = externalUsers.Count;

            // List pass. Each list is written through UpdateList, whose return value decides
            // whether the list is queued for initial-sync statistics on a first execution.
            if (!DataCollector.skipSpoList)
            {
                foreach (List list in source.Lists)
                {
                    var listInfo = new SpoList(tenantId, siteId, siteUrl, this, list, geoLocation);
                    bool isRecentlyModified = dataUpdater.UpdateList(listInfo);
                    if (isRecentlyModified)
                    {
                        if (taskInfo != null && taskInfo.isFirstExecution)
                            InitialSyncStatsController.AddToQueue(listInfo, taskInfo.id);
                    }
                    // Base type 0 adds to listCount and base type 1 adds to documentLibraryCount.
                    // Lists of any other base type add to neither count.
                    if (listInfo.baseType == 0)
                        this.listCount++;
                    else if (listInfo.baseType == 1)
                        this.documentLibraryCount++;

                }
            }
            var actualDate = this.lastItemUserModifiedDate.Date;
            // The 1900-01-01 date is treated as "never edited", and the creation date is used
            // instead. For example, a last user edit 30 days ago gives 30. The time of day is
            // dropped from the edit date but not from created.
            this.inactiveDays = (int)(DateTime.Today - (actualDate == new DateTime(1900, 01, 01) ? this.created : actualDate)).TotalDays;
            
            try
            {
                // Labels are copied into a HashSet, so duplicates under ComplianceTag equality are
                // stored once. A null list throws inside the try, which is logged and leaves
                // availableRetentionLable null.
                foreach (var x in retentionLabelSource)
                {
                    retentionLabelNotNullSet.Add(x);
                }
                this.availableRetentionLable = retentionLabelNotNullSet.ToJsonString(); 
            }
            catch(Exception ex)
            {
                Log.Info($"Associated Retention Labels not found for this site : {siteUrl}");
                Log.Info($"Error message : {ex}");
            }
            
            // True when default access-request handling is on or when any access-request email
            // other than the empty string is set.
            this.useAccessRequestDefault = source.UseAccessRequestDefault || source.RequestAccessEmail != "";
        }
        
        /// <summary>
        /// Fills the parent link and hierarchy figures that the constructor cannot know. siteStats
        /// supplies the subsite counts and depth, while siteLevel comes from the caller.
        /// </summary>
        public virtual void Update(Guid parentGuid, String parentUrl, String parentTitle, DataCollector.SiteStats siteStats, Int32 siteLevel)
        {
            this.parentId = parentGuid;
            this.parentUrl = parentUrl;
            this.parentTitle = parentTitle;

            this.child = siteStats.subsiteCount;
            this.level = siteLevel;
            this.depth = siteStats.siteDepth;
            this.immediateChild = siteStats.immediateSubsiteCount;
            
        }

        /// <summary>
        /// Table name comes from the mapping class, keeping the record and its map in agreement.
        /// </summary>
        public virtual string GetTableName()
        {
            return SpoWebMap.tableName;
        }

        #region Generate

        /// <summary>
        /// Two records are equal when partitionId, tenantId, siteId and web id all match. Every
        /// other column is ignored, so two snapshots of the same web compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (obj is SpoWeb)
            {
                var instance = (SpoWeb)obj;
                if (this.partitionId == instance.partitionId
                    && this.tenantId == instance.tenantId
                    && this.siteId == instance.siteId
                    && this.id == instance.id)
                    return true;
            }

            return false;
        }

        public override int GetHashCode()
        {

            // Hashes the same four identity values that Equals compares, joined into one string,
            // so equal records always produce equal hash codes.
            return string.Format("{0}{1}{2}{3}",
            this.partitionId,
            this.tenantId,
            this.siteId,
            this.id).GetHashCode();
        }

        #endregion

    }

}
