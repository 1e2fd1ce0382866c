/*
 * Holds one SharePoint Online site collection as a persisted, partitioned record that is filled in
 * stages. The constructor copies the client-side Site object, reading the entries listed in
 * Properties. UpdateSiteProperties then adds tenant-admin SiteProperties data and derives site
 * type, language, inactivity and quota flags. UpdateStats adds subsite counts and the site's share
 * of tenant storage, and uses the storage value the constructor took from Site.Usage. Identity for
 * equality and hashing is partitionId, siteType, tenantId and id, and GetSpoSite loads a stored
 * record by its url.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.SharePoint.Configuration;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using Microsoft.Online.SharePoint.TenantAdministration;
using Polly;
using Microsoft.SharePoint.Client;
using Quartz;
using Site = Microsoft.SharePoint.Client.Site;
using System;
using Zalmevan.Common.Extensions;
using System.Linq;
using System.Linq.Expressions;


namespace Zalmevan.Office365.SharePoint.PersistentObjects
{
    public class SpoSite: IPartitionRecord
    {

        /// <summary>
        /// Lambda selectors over the client Site, including nested Owner, SecondaryContact and
        /// Audit members whose values the constructor reads defensively; getPropertiesForReadOnly
        /// returns this list minus ExcludedProperties.
        /// </summary>
        public static Expression<Func<Microsoft.SharePoint.Client.Site, object>>[] Properties = new Expression<Func<Microsoft.SharePoint.Client.Site, object>>[]{
			s => s.AllowCreateDeclarativeWorkflow,
			s => s.AllowDesigner,
			s => s.AllowMasterPageEditing,
			s => s.AllowRevertFromTemplate,
			s => s.AllowSaveDeclarativeWorkflowAsTemplate,
			s => s.AllowSavePublishDeclarativeWorkflow,
			s => s.AllowSelfServiceUpgrade,
			s => s.AllowSelfServiceUpgradeEvaluation,
			s => s.Audit.AuditFlags,
			s => s.AuditLogTrimmingRetention,
			s => s.CanUpgrade,
			s => s.Classification,
			s => s.CompatibilityLevel,
			s => s.DisableAppViews,
			s => s.DisableCompanyWideSharingLinks,
			s => s.DisableFlows,
			s => s.ExternalSharingTipsEnabled,
			s => s.ExternalUserExpirationInDays,
			s => s.GroupId,
			s => s.Id,
			s => s.LockIssue,
			s => s.MaxItemsPerThrottledOperation,
			s => s.NeedsB2BUpgrade,
			s => s.Owner.LoginName,
			s => s.Owner.Email,
			s => s.Owner.Title,
			s => s.PrimaryUri,
			s => s.ReadOnly,
			s => s.RequiredDesignerVersion,
			s => s.SandboxedCodeActivationCapability,
			s => s.SecondaryContact.LoginName,
			s => s.SecondaryContact.Email,
			s => s.SecondaryContact.Title,
			s => s.SensitivityLabel,
			s => s.SensitivityLabelId,
			s => s.SensitivityLabelInfo,
			s => s.ServerRelativeUrl,
			s => s.ShareByEmailEnabled,
			s => s.ShareByLinkEnabled,
			s => s.ShowPeoplePickerSuggestionsForGuestUsers,
			s => s.ShowUrlStructure,
			s => s.StatusBarLink,
			s => s.StatusBarText,
			s => s.TrimAuditLog,
			s => s.UIVersionConfigurationEnabled,
			s => s.UpgradeInfo,
			s => s.UpgradeReminderDate,
			s => s.UpgradeScheduled,
			s => s.UpgradeScheduledDate,
			s => s.Upgrading,
			s => s.Url,
			s => s.Usage,
	    };

		/// <summary>
		/// The seven nested-member selectors that getPropertiesForReadOnly removes from Properties;
		/// each must match a Properties entry textually to have any effect.
		/// </summary>
		public static Expression<Func<Microsoft.SharePoint.Client.Site, object>>[] ExcludedProperties = new Expression<Func<Microsoft.SharePoint.Client.Site, object>>[]
		{
			s => s.Audit.AuditFlags,
			s => s.Owner.LoginName,
			s => s.Owner.Email,
			s => s.Owner.Title,
			s => s.SecondaryContact.LoginName,
			s => s.SecondaryContact.Email,
			s => s.SecondaryContact.Title
		};

		public static Expression<Func<Microsoft.SharePoint.Client.Site, object>>[] getPropertiesForReadOnly()
		{
			// Entries are compared by their expression text, and a Properties entry is dropped
			// when its text contains any excluded entry's text. Both arrays use the same parameter
			// name, so identical selectors print identically, and 52 entries become 45.
			return Properties.Where(prop => !ExcludedProperties.Any(exclude => prop.ToString().Contains(exclude.ToString()))).ToArray();
		}

		/// <summary>
		/// partitionId, siteType, tenantId and id together form the identity used by Equals and
		/// GetHashCode.
		/// </summary>
		public virtual long partitionId { get; set; }
        public virtual int siteType { get; set; }
        [SubPartitionId]
        public virtual int tenantId { get; set; }
        /// <summary>
        /// Taken from Site.Id in the constructor or SiteProperties.SiteId in UpdateSiteProperties;
        /// Guid.Empty means identity has not been set yet.
        /// </summary>
        public virtual Guid id { get; set; }
        public virtual bool allowCreateDeclarativeWorkflow { get; set; }
		public virtual bool allowDesigner { get; set; }
		public virtual bool allowMasterPageEditing { get; set; }
		public virtual bool allowRevertFromTemplate { get; set; }
		public virtual bool allowSaveDeclarativeWorkflowAsTemplate { get; set; }
		public virtual bool allowSavePublishDeclarativeWorkflow { get; set; }
		public virtual bool allowSelfServiceUpgrade { get; set; }
		public virtual bool allowSelfServiceUpgradeEvaluation { get; set; }
		/// <summary>
		/// Integer value of Audit.AuditFlags, or 0 when reading the flags throws.
		/// </summary>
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
		/// <summary>
		/// First non-null of the owner's Email, Title and LoginName, or null when the owner is
		/// missing or reading it throws; secondaryContact is built the same way.
		/// </summary>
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
		public virtual string upgradeInfo { get; set; }
		public virtual DateTime upgradeReminderDate { get; set; }
		public virtual bool upgradeScheduled { get; set; }
		public virtual DateTime upgradeScheduledDate { get; set; }
		public virtual bool upgrading { get; set; }
		public virtual string url { get; set; }
		/// <summary>
		/// UpdateSiteProperties writes this capitalised property; the lower-case geoLocation below
		/// is not set by any method here.
		/// </summary>
		public virtual string GeoLocation { get; set; }
		/// <summary>
		/// Set by UpdateStats to the subsite count plus one, so the root web is counted.
		/// </summary>
		public virtual int websCount { get; set; }
		public virtual int level { get; set; }
		public virtual int child { get; set; }
		public virtual int immediateChild { get; set; }
		public virtual int depth { get; set; }
		public virtual long bandwidth { get; set; }
		public virtual long discussionStorage { get; set; }
		public virtual long hits { get; set; }
		public virtual long storage { get; set; }
		/// <summary>
		/// Percentage with two decimals, converted from the fraction that Site.Usage reports.
		/// </summary>
		public virtual double storagePercentageUsed { get; set; }
		public virtual double storagePercentageUsedInTenant { get; set; }
		public virtual long visits { get; set; }
		/// <summary>
		/// Whole days since the last content change, computed in UpdateSiteProperties.
		/// </summary>
		public virtual int inactiveDays { get; set; }
		public virtual long Id { get; set; }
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
		public virtual string templateId { get; set; }
		public virtual string template { get; set; }
		public virtual int timeZoneId { get; set; }
		public virtual string title { get; set; }
		public virtual double userCodeMaximumLevel { get; set; }
		public virtual double userCodeWarningLevel { get; set; }
		public virtual double warningStoragePercentage { get; set; }
		/// <summary>
		/// Only recalculated when a positive warning level is present, so otherwise it keeps its
		/// earlier value.
		/// </summary>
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
		/// Unrounded share of tenant storage in percent; storagePercentageUsedInTenant holds the
		/// same ratio rounded to five places.
		/// </summary>
		public virtual double storageUsedPercentFromTenant { get; set; }
		public virtual Guid sensitivityLabel { get; set; }
		public virtual string sensitivityLabelId { get; set; }
		public virtual string sensitivityLabelInfo { get; set; }
		public virtual int externalUserExpirationInDays { get; set; }
		/// <summary>
		/// Set only in the constructor, and only ever to true.
		/// </summary>
		public virtual bool IsOrphanedSite { get; set; }
		public virtual string geoLocation { get; set; }
		public virtual bool isLocatedAtDefaultGeoLocation { get; set; }
		public virtual bool isDeleted { get; set; }
		public virtual bool isTeamsConnected { get; set; }
		public virtual bool isTeamsChannelConnected { get; set; }
		public virtual int teamsChannelType { get; set; }
		/// <summary>
		/// Holds the same number as sharingCapability.
		/// </summary>
		public virtual int sharingCapabilityFriendlyName { get; set; }


		/// <summary>
		/// Parameterless constructor for materialising records from the database; identity is then
		/// set by the persistence layer or by UpdateSiteProperties.
		/// </summary>
		public SpoSite() { }

		/// <summary>
		/// Copies a loaded client Site into a new record. Nested objects that may be missing or
		/// unloaded are read through ExceptionUtil.JustTry with a fallback, so one failed read does
		/// not abort the whole copy.
		/// </summary>
		public SpoSite(int tenantId, Microsoft.SharePoint.Client.Site source) {
			this.tenantId = tenantId;
			this.allowCreateDeclarativeWorkflow = source.AllowCreateDeclarativeWorkflow;
			this.allowDesigner = source.AllowDesigner;
			this.allowMasterPageEditing = source.AllowMasterPageEditing;
			this.allowRevertFromTemplate = source.AllowRevertFromTemplate;
			this.allowSaveDeclarativeWorkflowAsTemplate = source.AllowSaveDeclarativeWorkflowAsTemplate;
			this.allowSavePublishDeclarativeWorkflow = source.AllowSavePublishDeclarativeWorkflow;
			this.allowSelfServiceUpgrade = source.AllowSelfServiceUpgrade;
			this.allowSelfServiceUpgradeEvaluation = source.AllowSelfServiceUpgradeEvaluation;
			this.audit = ExceptionUtil.JustTry(() => (int)(source.Audit.AuditFlags), 0);
			this.auditLogTrimmingRetention = source.AuditLogTrimmingRetention;
			this.canUpgrade = source.CanUpgrade;
			this.classification = source.Classification;
			this.compatibilityLevel = source.CompatibilityLevel;
			this.disableAppViews = source.DisableAppViews;
			this.disableCompanyWideSharingLinks = source.DisableCompanyWideSharingLinks;
			this.disableFlows = source.DisableFlows;
			this.externalSharingTipsEnabled = source.ExternalSharingTipsEnabled;
			this.groupId = source.GroupId;
			this.id = source.Id;
			this.lockIssue = source.LockIssue;
			// The numeric cast narrows MaxItemsPerThrottledOperation to int.
			this.maxItemsPerThrottledOperation = (int) source.MaxItemsPerThrottledOperation;
			this.needsB2BUpgrade = source.NeedsB2BUpgrade;
			// Example: an owner with a null Email but the Title "Site Admin" stores "Site Admin";
			// LoginName is used only when both are null.
			this.owner = ExceptionUtil.JustTry(() => (source.Owner?.Email ?? source.Owner?.Title ?? source.Owner?.LoginName), null);
			this.primaryUri = source.PrimaryUri;
			this.readOnly = source.ReadOnly;
			this.requiredDesignerVersion = source.RequiredDesignerVersion;
			this.sandboxedCodeActivationCapability = (int) source.SandboxedCodeActivationCapability;
			this.secondaryContact = ExceptionUtil.JustTry(() => (source.SecondaryContact?.Email ?? source.SecondaryContact?.Title ?? source.SecondaryContact?.LoginName), null);
			this.serverRelativeUrl = source.ServerRelativeUrl;
			this.shareByEmailEnabled = source.ShareByEmailEnabled;
			this.shareByLinkEnabled = source.ShareByLinkEnabled;
			this.showPeoplePickerSuggestionsForGuestUsers = source.ShowPeoplePickerSuggestionsForGuestUsers;
			this.showUrlStructure = source.ShowUrlStructure;
			this.statusBarLink = source.StatusBarLink;
			this.statusBarText = source.StatusBarText;
			this.trimAuditLog = source.TrimAuditLog;
			this.uIVersionConfigurationEnabled = source.UIVersionConfigurationEnabled;
			this.upgradeScheduled = source.UpgradeScheduled;
			// The reminder and scheduled dates are copied only when an upgrade is scheduled;
			// otherwise both stay at DateTime's default value.
			if(this.upgradeScheduled) {
				this.upgradeReminderDate = source.UpgradeReminderDate;
				this.upgradeScheduledDate = source.UpgradeScheduledDate;
			}

			this.upgrading = source.Upgrading;
			this.url = source.Url;
			// Without a Usage object, bandwidth, storage, hits and the other usage counters stay
			// 0, so UpdateStats then computes a 0 tenant share.
			if(source.Usage != null) {
				this.bandwidth = source.Usage.Bandwidth;
				this.discussionStorage = source.Usage.DiscussionStorage;
				this.hits = source.Usage.Hits;
				this.storage = source.Usage.Storage;
				// Example: a fraction of 0.123456 is stored as 12.35.
				this.storagePercentageUsed = Math.Round(source.Usage.StoragePercentageUsed * 100d, 2);
				this.visits = source.Usage.Visits;
			}
			// Upgrade details are copied only when UpgradeInfo exists; otherwise the upgrade
			// fields keep their defaults.
			if (source.UpgradeInfo != null) {
				this.upgradeErrorFile = source.UpgradeInfo.ErrorFile;
				this.upgradeErrors = source.UpgradeInfo.Errors;
				this.upgradeLastUpdated = source.UpgradeInfo.LastUpdated;
				this.upgradeLogFile = source.UpgradeInfo.LogFile;
				this.upgradeRequestDate = source.UpgradeInfo.RequestDate;
				this.upgradeRetryCount = source.UpgradeInfo.RetryCount;
				this.upgradeStartTime = source.UpgradeInfo.StartTime;
				this.upgradeStatus = (int) source.UpgradeInfo.Status;
				this.upgradeType = (int) source.UpgradeInfo.UpgradeType;
				this.upgradeWarnings = source.UpgradeInfo.Warnings;
			}
			this.externalUserExpirationInDays = source.ExternalUserExpirationInDays;
			this.sensitivityLabel = source.SensitivityLabel;
			this.sensitivityLabelId = source.SensitivityLabelId;
			// The label info object is serialised to JSON text so that it fits a string column.
			this.sensitivityLabelInfo = source.SensitivityLabelInfo.ToJsonString();
			// A site with no owner and no lock issue is marked orphaned; a locked site without an
			// owner is not.
			if (source.Owner == null && source.LockIssue == null)
			{
				this.IsOrphanedSite = true;
			}
		}

		/// <summary>
		/// Adds tenant-admin data to an existing record. On a record with an empty id it also fills
		/// tenantId, id and url; on a record that already has an identity those values are kept and
		/// the tenantId argument is ignored.
		/// </summary>
		public virtual void UpdateSiteProperties(int tenantId, SiteProperties source, string geoLocation) {
			if (this.id == Guid.Empty) {
				this.tenantId = tenantId;
				this.id = source.SiteId;
				this.url = source.Url;
			}

			if(source.Url.ToLower().Contains("-my.sharepoint.com/personal/") || source.Template == "SPSMSITEHOST#0") {
				this.siteType = 1;/*OneDriveSite*/
			} else {
				this.siteType = 2;/*TeamSite*/
			}
			GeoLocation = geoLocation;
			this.averageResourceUsage = source.AverageResourceUsage;
			this.currentResourceUsage = source.CurrentResourceUsage;
			this.denyAddAndCustomizePages = (int)source.DenyAddAndCustomizePages;
			this.lastContentModifiedDate = source.LastContentModifiedDate;
			this.lcid = source.Lcid;
			// The display language is looked up from the numeric locale id after narrowing it to
			// int.
			this.language = LanguageIdInfo.Get((int)lcid).ToString();
			this.lockState = source.LockState;
			this.pWAEnabled = (int)source.PWAEnabled;
			this.sharingAllowedDomainList = source.SharingAllowedDomainList;
			this.sharingBlockedDomainList = source.SharingBlockedDomainList;
			this.sharingCapability = (int)source.SharingCapability;
			this.sharingCapabilityFriendlyName = (int)this.sharingCapability;
			this.sharingDomainRestrictionMode = (int)source.SharingDomainRestrictionMode;
			this.status = source.Status;
			this.storageMaximumLevel = source.StorageMaximumLevel;
			this.storageQuotaType = source.StorageQuotaType;
			this.storageUsage = source.StorageUsage;
			this.storageWarningLevel = source.StorageWarningLevel;
			// templateId keeps the raw template code, while template stores the name that
			// WebTemplates.Get returns for it.
			this.templateId = source.Template;
			this.template = WebTemplates.Get(source.Template);
			this.timeZoneId = source.TimeZoneId;
			this.title = source.Title;
			this.userCodeMaximumLevel = source.UserCodeMaximumLevel;
			this.userCodeWarningLevel = source.UserCodeWarningLevel;

			// Measured from today's midnight and truncated to whole days, so a change made 9.6
			// days before midnight counts as 9; a date after midnight gives a negative value.
			this.inactiveDays = (DateTime.Today - this.lastContentModifiedDate).Days;
			// Both levels must be nonzero, which avoids dividing by zero. Example: a warning level
			// of 900 against a maximum of 1000 gives 90.
			if (source.StorageWarningLevel != 0 && source.StorageMaximumLevel != 0) this.warningStoragePercentage = Math.Round((double)this.storageWarningLevel / this.storageMaximumLevel * 100d, 2);
			else this.warningStoragePercentage = 0;
			if (source.StorageWarningLevel > 0) {
				// The site is over quota only when it has positive usage that strictly exceeds the
				// warning level; usage equal to the warning level is false.
				this.isOverWarningQuota = this.storageUsage > 0 && this.storageUsage > this.storageWarningLevel;
			}
			this.isTeamsConnected = source.IsTeamsConnected;
			this.isTeamsChannelConnected = source.IsTeamsChannelConnected;
			this.teamsChannelType= (int)source.TeamsChannelType;
		}

		/// <summary>
		/// Adds hierarchy and tenant-share figures and returns the same instance so calls can be
		/// chained. It relies on storage having been set by the constructor.
		/// </summary>
		public virtual SpoSite UpdateStats(DataCollector.SiteStats siteStats, int siteLevel, long teantStorageQuota) {
			this.child = siteStats.subsiteCount;
			this.immediateChild = siteStats.immediateSubsiteCount;
			this.depth = siteStats.siteDepth;
			this.level = siteLevel;
			this.websCount = this.child + 1;
			// Storage is divided by 1048576 to turn bytes into megabytes, against a quota in
			// megabytes. Example: 524288000 bytes with a quota of 1000 gives 50. A zero quota
			// yields Infinity or NaN, because the division is in double.
			this.storageUsedPercentFromTenant = (this.storage / 1048576.0) / teantStorageQuota * 100;
			// The quota is converted to bytes in double arithmetic, so the multiplication cannot
			// overflow long; the result is rounded to five decimals.
			this.storagePercentageUsedInTenant = Math.Round( this.storage / (teantStorageQuota * 1024d * 1024d) * 100d,5);
			return this;
		}


		/// <summary>
		/// Table name comes from the SpoSiteMap mapping so that partition handling and the mapping
		/// agree.
		/// </summary>
		public virtual string GetTableName()
		{
			return SpoSiteMap.tableName;
		}

		/// <summary>
		/// Two records are equal when the four identity fields match; all the copied site data is
		/// ignored.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			if (obj is SpoSite)
			{
				SpoSite that = (SpoSite)obj;
				if (this.partitionId != that.partitionId) return false;
				if (this.siteType != that.siteType) return false;
				if (this.tenantId != that.tenantId) return false;
				if (this.id != that.id) return false;
				return true;
			}
			return false;
		}

		public override int GetHashCode()
		{
			// The four fields are concatenated without separators, so different tuples can produce
			// the same string, for example partitionId 1 with siteType 12 and partitionId 11 with
			// siteType 2. That only causes hash collisions, because Equals compares the fields one
			// by one.
			string hashCodeString = "" + partitionId + siteType + tenantId + id;
			return hashCodeString.GetHashCode();
		}

		/// <summary>
		/// Returns the first stored record whose url equals siteUrl exactly, or null when there is
		/// none. Exceptions are logged and also turned into null, so callers cannot tell a failure
		/// from a miss.
		/// </summary>
		public static SpoSite GetSpoSite(string siteUrl) {
			try {
				var criterions = Restrictions.Eq("url", siteUrl);
				return DBService.FetchDatabaseItems<SpoSite>(criterions).FirstOrDefault();
			} catch (Exception ex) {
				Log.Exception(ex);
			}
			return null;
		}
	}
}
