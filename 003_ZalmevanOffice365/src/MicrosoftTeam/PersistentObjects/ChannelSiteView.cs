/*
 * Describes one channel row of a read-only report view that joins team and channel data with the
 * settings and usage figures of the channel's site. The type does not derive from ReportsAPI and
 * has no NHibernate class mapping here; ChannelSiteViewMap supplies only the view name that
 * GetTableName returns. Identity is tenantId, partitionId and channelId, used alike by Equals and
 * GetHashCode. The static constructor registers this type as an alias of SpoSite with the
 * partition record manager before the type is first used.
 */
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;




namespace Zalmevan.Office365.MicrosoftTeam.PersistentObjects
{
    public class ChannelSiteView :IPartitionRecord
    {
        static ChannelSiteView()
        {
            // Runs once per application domain, before the first instance is created or a static
            // member is accessed, so the alias is in place before any ChannelSiteView is handled.
            PartitionRecordManager.PartitionRecordInfo.RegisterAlias<SpoSite, ChannelSiteView>();
        }

        
        /// <summary>
        /// An int here, unlike the GUID tenant fields of the member records; together with
        /// partitionId and channelId it forms the record's identity.
        /// </summary>
        public virtual int tenantId { get; set; }
        public virtual string groupName { get; set; }
        public virtual string displayName { get; set; }        
        public virtual string description { get; set; }
        public virtual string email { get; set; }
        public virtual string webUrl { get; set; }
        public virtual Guid teamsId { get; set; }
        public virtual string teamsInternalId { get; set; }
        public virtual string membershipType { get; set; }

        /// <summary>
        /// Nullable, so a row can hold no value, unlike the plain bool flags below, which default
        /// to false.
        /// </summary>
        public virtual bool? isFavoriteByDefault { get; set; }



        /// <summary>
        /// Compared with string equality in Equals, so two rows that both lack a channel id still
        /// count as the same channel when tenant and partition match.
        /// </summary>
        public virtual string channelId { get; set; }
        public virtual int tabsCount { get; set; }
        public virtual int totalMemberCount { get; set; }
        public virtual int ownerCount { get; set; }
        public virtual int memberCount { get; set; }
        public virtual int guestCount { get; set; }
        public virtual int membershipTypeCode { get; set; }        
        public virtual bool isnonOwnerPrivateChannel { get; set; }
        /// <summary>
        /// A dictionary with no mapping shown; the flat restriction and allow fields below are
        /// separate properties with their own values.
        /// </summary>
        public virtual Dictionary<string, object> moderationSettings { get; set; }
        public virtual int userNewMessageRestriction { get; set; }
        public virtual int replyRestriction { get; set; }
        public virtual bool allowNewMessageFromBots { get; set; }
        public virtual bool allowNewMessageFromConnectors { get; set; }       
        /// <summary>
        /// Non-nullable DateTime fields such as this one hold DateTime.MinValue when the source
        /// gives no value.
        /// </summary>
        public virtual DateTime createdDateTime { get; set; }
        public virtual string filesFolderWebUrl { get; set; }
        public virtual string channelSiteUri { get; set; }
        public virtual bool isnonOwnerSharedChannel { get; set; }
        public virtual int sharedChannelTypeCode { get; set; }
        public virtual int externalMemberCount { get; set; }
        








        /// <summary>
        /// Guid.Empty when unset; the fields from here down carry site-level settings, quotas,
        /// usage and upgrade state next to the channel columns above.
        /// </summary>
        public virtual Guid siteId { get; set; }
        public virtual bool allowCreateDeclarativeWorkflow { get; set; }
        public virtual bool allowDesigner { get; set; }
        public virtual bool allowMasterPageEditing { get; set; }
        public virtual bool allowRevertFromTemplate { get; set; }
        public virtual bool allowSaveDeclarativeWorkflowAsTemplate { get; set; }
        public virtual bool allowSavePublishDeclarativeWorkflow { get; set; }
        public virtual bool allowSelfServiceUpgrade { get; set; }
        public virtual bool allowSelfServiceUpgradeEvaluation { get; set; }
        public virtual int audit { get; set; }
        public virtual int auditLogTrimmingRetention { get; set; }
        public virtual bool canUpgrade { get; set; }
        public virtual string classification { get; set; }
        public virtual int compatibilityLevel { get; set; }
        public virtual bool disableAppViews { get; set; }
        public virtual bool disableCompanyWideSharingLinks { get; set; }
        public virtual bool disableFlows { get; set; }
        public virtual bool externalSharingTipsEnabled { get; set; }
        public virtual Guid groupId { get; set; }
        public virtual string lockIssue { get; set; }
        public virtual int maxItemsPerThrottledOperation { get; set; }
        public virtual bool needsB2BUpgrade { get; set; }
        public virtual string owner { get; set; }
        public virtual string primaryUri { get; set; }
        public virtual bool readOnly { get; set; }
        public virtual string requiredDesignerVersion { get; set; }
        public virtual int sandboxedCodeActivationCapability { get; set; }
        public virtual string secondaryContact { get; set; }
        public virtual string serverRelativeUrl { get; set; }
        public virtual bool shareByEmailEnabled { get; set; }
        public virtual bool shareByLinkEnabled { get; set; }
        public virtual bool showPeoplePickerSuggestionsForGuestUsers { get; set; }
        public virtual bool showUrlStructure { get; set; }
        public virtual string statusBarLink { get; set; }
        public virtual string statusBarText { get; set; }
        public virtual bool trimAuditLog { get; set; }
        public virtual bool uIVersionConfigurationEnabled { get; set; }
        public virtual DateTime upgradeReminderDate { get; set; }
        public virtual bool upgradeScheduled { get; set; }
        public virtual DateTime upgradeScheduledDate { get; set; }
        public virtual bool upgrading { get; set; }
        public virtual string url { get; set; }
        public virtual int level { get; set; }
        public virtual int child { get; set; }
        public virtual int immediateChild { get; set; }
        public virtual int depth { get; set; }
        public virtual long bandwidth { get; set; }
        public virtual long discussionStorage { get; set; }
        public virtual long hits { get; set; }
        public virtual long storage { get; set; }
        /// <summary>
        /// A double alongside the long byte counters such as storage and storageUsage, so
        /// fractional percentages survive.
        /// </summary>
        public virtual double storagePercentageUsed { get; set; }
        public virtual long visits { get; set; }
        public virtual int inactiveDays { get; set; }
        public virtual int websCount { get; set; }
        public virtual double averageResourceUsage { get; set; }
        public virtual double currentResourceUsage { get; set; }
        public virtual int denyAddAndCustomizePages { get; set; }
        public virtual DateTime lastContentModifiedDate { get; set; }
        public virtual long lcid { get; set; }
        public virtual string language { get; set; }
        public virtual string lockState { get; set; }
        public virtual string newUrl { get; set; }
        public virtual int pWAEnabled { get; set; }
        public virtual string sharingAllowedDomainList { get; set; }
        public virtual string sharingBlockedDomainList { get; set; }
        public virtual int sharingCapability { get; set; }
        public virtual int sharingDomainRestrictionMode { get; set; }
        public virtual string status { get; set; }
        public virtual long storageMaximumLevel { get; set; }
        public virtual string storageQuotaType { get; set; }
        public virtual long storageUsage { get; set; }
        public virtual long storageWarningLevel { get; set; }
        public virtual string template { get; set; }
        public virtual int timeZoneId { get; set; }
        public virtual string title { get; set; }
        public virtual double userCodeMaximumLevel { get; set; }
        public virtual double userCodeWarningLevel { get; set; }
        public virtual double warningStoragePercentage { get; set; }
        public virtual bool isOverWarningQuota { get; set; }
        public virtual string upgradeErrorFile { get; set; }
        public virtual int upgradeErrors { get; set; }
        public virtual DateTime upgradeLastUpdated { get; set; }
        public virtual string upgradeLogFile { get; set; }
        public virtual DateTime upgradeRequestDate { get; set; }
        public virtual int upgradeRetryCount { get; set; }
        public virtual DateTime upgradeStartTime { get; set; }
        public virtual int upgradeStatus { get; set; }
        public virtual int upgradeType { get; set; }
        public virtual int upgradeWarnings { get; set; }
        /// <summary>
        /// One of the three identity fields read by Equals and GetHashCode.
        /// </summary>
        public virtual long partitionId { get; set; }
        public virtual string templateId { get; set; }


        public override bool Equals(object obj)
		{
            // Requires the exact runtime type, so an instance of any derived type compares false
            // even when its key fields match.
            if (obj == null||obj.GetType()!=typeof(ChannelSiteView))
                return false;
            ChannelSiteView ot = (ChannelSiteView)obj;
            if (channelId == ot.channelId && tenantId == ot.tenantId && partitionId == ot.partitionId)
                return true;
            return false;

        }

        public override int GetHashCode()
		{
            // Joins the same three fields as Equals with "|"; e.g. tenantId 7, partitionId 3 and
            // channelId "c1" hash "7|3|c1", and a null channelId contributes an empty segment.
            return string.Join("|", new List<object>() { tenantId, partitionId,channelId }).GetHashCode();
        }

        /// <summary>
        /// Returns the view name, not a mapped table, because this record is read from a view.
        /// </summary>
        public virtual string GetTableName()
        {
            return ChannelSiteViewMap.viewName;
        }
    }
    /// <summary>
    /// Holds the view name; it does not derive from ClassMapping like the member maps.
    /// </summary>
    public class ChannelSiteViewMap
    {
        /// <summary>
        /// Returns true for any partitionId, including the default -1, and does nothing else.
        /// </summary>
        public static bool CreateView(long partitionId = -1)
        {
            return true;
        }

        /// <summary>
        /// Uses ReportsAPI.GetTableName, so the view gets the same prefix and underscore naming as
        /// the report tables.
        /// </summary>
        public static string viewName = ReportsAPI.GetTableName(typeof(ChannelSiteView));
    }
}
