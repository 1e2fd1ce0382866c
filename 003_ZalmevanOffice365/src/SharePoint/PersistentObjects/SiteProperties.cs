/*
 * Holds a storable copy of a SharePoint tenant site's properties, each exposed as a virtual
 * get/set property. The copying constructor reads a tenant-administration SiteProperties object
 * field by field and stores enum-valued settings as their integer values. It does not fill Id,
 * newUrl, level, child, immediateChild or depth, which keep their defaults until other code sets
 * them.
 */
using System;
using Microsoft.Online.SharePoint.TenantAdministration;

namespace Zalmevan.Office365.SharePoint.PersistentObjects;
public class SiteProperties
{
    /// <summary>
    /// Neither constructor sets this, so it is 0 until it is assigned.
    /// </summary>
    public virtual long Id { get; set; }

    public virtual bool allowSelfServiceUpgrade { get; set; }

    public virtual double averageResourceUsage { get; set; }

    public virtual int compatibilityLevel { get; set; }

    public virtual double currentResourceUsage { get; set; }

    public virtual int denyAddAndCustomizePages { get; set; }

    public virtual int disableAppViews { get; set; }

	public virtual int disableCompanyWideSharingLinks { get; set; }

    public virtual int disableFlows { get; set; }

	public virtual DateTime lastContentModifiedDate { get; set; }

	public virtual long lcid { get; set; }

	public virtual string lockIssue { get; set; }

	public virtual string lockState { get; set; }

	/// <summary>
	/// This is never copied from the source object, so it stays null after the copying constructor.
	/// </summary>
	public virtual string newUrl { get; set; }

	public virtual string owner { get; set; }

	public virtual int pWAEnabled { get; set; }

	public virtual int sandboxedCodeActivationCapability { get; set; }

	public virtual string sharingAllowedDomainList { get; set; }

	public virtual string sharingBlockedDomainList { get; set; }

	public virtual int sharingCapability { get; set; }

	public virtual int sharingDomainRestrictionMode { get; set; }

	public virtual bool showPeoplePickerSuggestionsForGuestUsers { get; set; }

	public virtual string status { get; set; }

	public virtual long storageMaximumLevel { get; set; }

	public virtual string storageQuotaType { get; set; }

	public virtual long storageUsage { get; set; }

	public virtual long storageWarningLevel { get; set; }

	public virtual string template { get; set; }

	public virtual int timeZoneId { get; set; }

	public virtual string title { get; set; }

	public virtual string url { get; set; }

	public virtual double userCodeMaximumLevel { get; set; }

	public virtual double userCodeWarningLevel { get; set; }

	public virtual int websCount { get; set; }

	/// <summary>
	/// Both constructors leave level, child, immediateChild and depth at 0.
	/// </summary>
	public virtual int level { get; set; }

	public virtual int child { get; set; }

	public virtual int immediateChild { get; set; }

	public virtual int depth { get; set; }

	/// <summary>
	/// Leaves every property at its default: null strings, zero numbers, false flags and
	/// DateTime.MinValue.
	/// </summary>
	public SiteProperties()
    {
    }

	/// <summary>
	/// The first assignment dereferences the source, so a null argument throws
	/// NullReferenceException before any field is set. A null string in the source stays null here.
	/// </summary>
	public SiteProperties(Microsoft.Online.SharePoint.TenantAdministration.SiteProperties source)
    {
        allowSelfServiceUpgrade = source.AllowSelfServiceUpgrade;
        averageResourceUsage = source.AverageResourceUsage;
        compatibilityLevel = source.CompatibilityLevel;
        currentResourceUsage = source.CurrentResourceUsage;
        // Each (int) cast keeps the enum member's numeric value, so turning these back into enums
        // needs a cast to the matching SharePoint enum type.
        denyAddAndCustomizePages = (int)source.DenyAddAndCustomizePages;
        disableAppViews = (int)source.DisableAppViews;
        disableCompanyWideSharingLinks = (int)source.DisableCompanyWideSharingLinks;
        disableFlows = (int)source.DisableFlows;
        // The value is copied as-is with its Kind unchanged, and no time-zone conversion happens
        // here.
        lastContentModifiedDate = source.LastContentModifiedDate;
        lcid = source.Lcid;
        lockIssue = source.LockIssue;
        lockState = source.LockState;
        owner = source.Owner;
        pWAEnabled = (int)source.PWAEnabled;
        sandboxedCodeActivationCapability = (int)source.SandboxedCodeActivationCapability;
        sharingAllowedDomainList = source.SharingAllowedDomainList;
        sharingBlockedDomainList = source.SharingBlockedDomainList;
        sharingCapability = (int)source.SharingCapability;
        sharingDomainRestrictionMode = (int)source.SharingDomainRestrictionMode;
        showPeoplePickerSuggestionsForGuestUsers = source.ShowPeoplePickerSuggestionsForGuestUsers;
        status = source.Status;
        // Storage figures are copied unchanged, with no unit conversion.
        storageMaximumLevel = source.StorageMaximumLevel;
        storageQuotaType = source.StorageQuotaType;
        storageUsage = source.StorageUsage;
        storageWarningLevel = source.StorageWarningLevel;
        template = source.Template;
        timeZoneId = source.TimeZoneId;
        title = source.Title;
        url = source.Url;
        userCodeMaximumLevel = source.UserCodeMaximumLevel;
        userCodeWarningLevel = source.UserCodeWarningLevel;
        websCount = source.WebsCount;
    }
}
