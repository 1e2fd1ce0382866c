/*
 * A persistent snapshot of one SharePoint Online site collection's tenant-level properties. The
 * SiteProperties constructor copies each value across and turns the library's enum-typed settings
 * into ints, so they are stored as plain numbers. Id is left for the database sequence. SiteMap
 * maps each of these properties to a column, the empty constructor is the one NHibernate uses when
 * loading rows, and virtual members let NHibernate proxy the class.
 */
using Microsoft.Online.SharePoint.TenantAdministration;
using System;

namespace Zalmevan.Office365.SharePoint.PersistentObjects
{
    public class Site
    {
        /// <summary>
        /// The key comes from a database sequence on save. Neither constructor sets it, so it is 0
        /// until the object is persisted.
        /// </summary>
        public virtual long Id
        { get; set; }

        public virtual bool allowSelfServiceUpgrade
        {
            get;
            set;
        }

        public virtual double averageResourceUsage
        {
            get;
            set;
        }

        public virtual int compatibilityLevel
        {
            get;
            set;
        }

        public virtual double currentResourceUsage
        {
            get;
            set;
        }

        /// <summary>
        /// This field and the other int fields copied with a cast hold the numeric value of the
        /// matching SiteProperties enum. Cast back to that enum type to read them as named values.
        /// </summary>
        public virtual int denyAddAndCustomizePages
        {
            get;
            set;
        }

        public virtual int disableAppViews
        {
            get;
            set;
        }

        public virtual int disableCompanyWideSharingLinks
        {
            get;
            set;
        }

        public virtual int disableFlows
        {
            get;
            set;
        }

        /// <summary>
        /// Taken as-is from SiteProperties, with no time zone conversion here.
        /// </summary>
        public virtual DateTime lastContentModifiedDate
        {
            get;
            set;
        }

        public virtual long lcid
        {
            get;
            set;
        }

        /// <summary>
        /// lockIssue and lockState are strings copied straight from SiteProperties; nothing here
        /// checks their contents.
        /// </summary>
        public virtual string lockIssue
        {
            get;
            set;
        }

        public virtual string lockState
        {
            get;
            set;
        }

        public virtual string newUrl
        {
            get;
            set;
        }

        public virtual string owner
        {
            get;
            set;
        }

        public virtual int pWAEnabled
        {
            get;
            set;
        }

        public virtual int sandboxedCodeActivationCapability
        {
            get;
            set;
        }

        public virtual string sharingAllowedDomainList
        {
            get;
            set;
        }

        public virtual string sharingBlockedDomainList
        {
            get;
            set;
        }

        public virtual int sharingCapability
        {
            get;
            set;
        }

        public virtual int sharingDomainRestrictionMode
        {
            get;
            set;
        }

        public virtual bool showPeoplePickerSuggestionsForGuestUsers
        {
            get;
            set;
        }

        public virtual string status
        {
            get;
            set;
        }

        /// <summary>
        /// storageUsage, storageWarningLevel and storageMaximumLevel keep the values SiteProperties
        /// reports, so any comparison between them must use the library's units.
        /// </summary>
        public virtual long storageMaximumLevel
        {
            get;
            set;
        }

        public virtual string storageQuotaType
        {
            get;
            set;
        }

        public virtual long storageUsage
        {
            get;
            set;
        }

        public virtual long storageWarningLevel
        {
            get;
            set;
        }

        public virtual string template
        {
            get;
            set;
        }

        public virtual int timeZoneId
        {
            get;
            set;
        }

        public virtual string title
        {
            get;
            set;
        }

        public virtual string url
        {
            get;
            set;
        }

        public virtual double userCodeMaximumLevel
        {
            get;
            set;
        }

        public virtual double userCodeWarningLevel
        {
            get;
            set;
        }

        public virtual int websCount
        {
            get;
            set;
        }

        public Site()
        { }

        /// <summary>
        /// SiteProperties values come from a CSOM query, so the object must be loaded and the query
        /// executed first. Reading a property that was not loaded throws, and a null source throws
        /// NullReferenceException on the first line.
        /// </summary>
        public Site(SiteProperties source)
        {
            this.allowSelfServiceUpgrade = source.AllowSelfServiceUpgrade;
            this.averageResourceUsage = source.AverageResourceUsage;
            this.compatibilityLevel = source.CompatibilityLevel;
            this.currentResourceUsage = source.CurrentResourceUsage;
            // The cast keeps only the enum's underlying number, so the column holds that number
            // and no name.
            this.denyAddAndCustomizePages = (int)source.DenyAddAndCustomizePages;
            this.disableAppViews = (int)source.DisableAppViews;
            this.disableCompanyWideSharingLinks = (int)source.DisableCompanyWideSharingLinks;
            this.disableFlows = (int)source.DisableFlows;
            this.lastContentModifiedDate = source.LastContentModifiedDate;
            this.lcid = source.Lcid;
            this.lockIssue = source.LockIssue;
            this.lockState = source.LockState;
            this.newUrl = source.NewUrl;
            this.owner = source.Owner;
            this.pWAEnabled = (int)source.PWAEnabled;
            this.sandboxedCodeActivationCapability = (int)source.SandboxedCodeActivationCapability;
            // Both domain lists are copied as single strings, without parsing.
            this.sharingAllowedDomainList = source.SharingAllowedDomainList;
            this.sharingBlockedDomainList = source.SharingBlockedDomainList;
            this.sharingCapability = (int)source.SharingCapability;
            this.sharingDomainRestrictionMode = (int)source.SharingDomainRestrictionMode;
            this.showPeoplePickerSuggestionsForGuestUsers = source.ShowPeoplePickerSuggestionsForGuestUsers;
            this.status = source.Status;
            this.storageMaximumLevel = source.StorageMaximumLevel;
            this.storageQuotaType = source.StorageQuotaType;
            this.storageUsage = source.StorageUsage;
            this.storageWarningLevel = source.StorageWarningLevel;
            this.template = source.Template;
            this.timeZoneId = source.TimeZoneId;
            this.title = source.Title;
            this.url = source.Url;
            this.userCodeMaximumLevel = source.UserCodeMaximumLevel;
            this.userCodeWarningLevel = source.UserCodeWarningLevel;
            this.websCount = source.WebsCount;
        }
    }
}
