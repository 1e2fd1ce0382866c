// Stands in for Microsoft.Online.SharePoint.Client.Tenant (SharePoint Online tenant administration CSOM: Tenant,
// SiteProperties, site enumeration, hub sites, sharing settings), which is not served. Only the members the callers
// use. The tenant works on the sites of the stand-in (SharePointOnlineFarm): create, list, read, update and remove them;
// its settings and hub sites are kept with them (FarmState.cs).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Online.SharePoint.TenantManagement;
using Microsoft.SharePoint.Client;

namespace Microsoft.Online.SharePoint.TenantManagement
{
    public enum SharingCapabilities { Disabled = 0, ExternalUserSharingOnly = 1, ExternalUserAndGuestSharing = 2, ExistingExternalUserSharingOnly = 3 }

    public enum SharingLinkType { None = 0, Direct = 1, Internal = 2, AnonymousAccess = 3 }

    public enum SharingPermissionType { None = 0, View = 1, Edit = 2 }

    public enum AnonymousLinkType { None = 0, View = 1, Edit = 2 }

    public enum SharingDomainRestrictionModes { None = 0, AllowList = 1, BlockList = 2 }
}

namespace Microsoft.Online.SharePoint.TenantAdministration
{
    public enum PersonalSiteFilter { UseServerDefault = 0, Include = 1, Exclude = 2 }

    public enum DenyAddAndCustomizePagesStatus { Unknown = 0, Disabled = 1, Enabled = 2 }

    public enum CompanyWideSharingLinksPolicy { Unknown = 0, Disabled = 1, Enabled = 2 }

    public enum SPOConditionalAccessPolicyType { AllowFullAccess = 0, AllowLimitedAccess = 1, BlockAccess = 2, AuthenticationContext = 3 }

    public class SpoOperation : ClientObject
    {
        public bool IsComplete { get; internal set; }
        public int PollingInterval { get; internal set; }
    }

    public class SiteCreationProperties
    {
        public string Owner { get; set; }
        public long StorageMaximumLevel { get; set; }
        public string Template { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public uint Lcid { get; set; } = 1033;
        public int TimeZoneId { get; set; }
    }

    public class SPOSitePropertiesEnumerableFilter
    {
        public bool IncludeDetail { get; set; }
        public PersonalSiteFilter IncludePersonalSite { get; set; }
        public string StartIndex { get; set; }
        public string Template { get; set; }
        public string Filter { get; set; }
    }

    /// <summary>One page of site properties; NextStartIndexFromSharePoint is null on the last page.</summary>
    public class SPOSitePropertiesEnumerable : ClientObjectCollection<SiteProperties>
    {
        internal const int PageSize = 300;

        public int NextStartIndex { get; internal set; } = -1;

        public string NextStartIndexFromSharePoint { get; internal set; }
    }

    /// <summary>The properties of a site collection as the tenant admin sees them; Update writes them back to the site.</summary>
    public class SiteProperties : ClientObject
    {
        internal Site Site { get; set; }

        public string Url { get; set; }
        public string NewUrl { get; set; }
        public string Title { get; set; }
        public string Owner { get; set; }
        public string Template { get; set; }
        public string Status { get; set; } = "Active";
        public string LockState { get; set; } = "Unlock";
        public string LockIssue { get; set; }
        public Guid SiteId { get; set; }
        public Guid HubSiteId { get; set; }
        public bool IsHubSite { get; set; }
        public uint Lcid { get; set; } = 1033;
        public int TimeZoneId { get; set; }
        public int CompatibilityLevel { get; set; } = 15;
        public int WebsCount { get; set; }
        public DateTime LastContentModifiedDate { get; set; }
        public long StorageMaximumLevel { get; set; }
        public long StorageWarningLevel { get; set; }
        public long StorageUsage { get; set; }
        public string StorageQuotaType { get; set; }
        public double AverageResourceUsage { get; set; }
        public double CurrentResourceUsage { get; set; }
        public double UserCodeMaximumLevel { get; set; }
        public double UserCodeWarningLevel { get; set; }
        public bool AllowSelfServiceUpgrade { get; set; }
        public int AnonymousLinkExpirationInDays { get; set; }
        public SharingPermissionType DefaultLinkPermission { get; set; }
        public bool DefaultLinkToExistingAccess { get; set; }
        public SharingLinkType DefaultSharingLinkType { get; set; }
        public DenyAddAndCustomizePagesStatus DenyAddAndCustomizePages { get; set; }
        public AppViewsPolicy DisableAppViews { get; set; }
        public CompanyWideSharingLinksPolicy DisableCompanyWideSharingLinks { get; set; }
        public FlowsPolicy DisableFlows { get; set; }
        public int ExternalUserExpirationInDays { get; set; }
        public bool IsTeamsChannelConnected { get; set; }
        public bool IsTeamsConnected { get; set; }
        public bool OverrideTenantAnonymousLinkExpirationPolicy { get; set; }
        public bool OverrideTenantExternalUserExpirationPolicy { get; set; }
        public PWAEnabledStatus PWAEnabled { get; set; }
        public bool RequestFilesLinkEnabled { get; set; }
        public int RequestFilesLinkExpirationInDays { get; set; }
        public SandboxedCodeActivationCapabilities SandboxedCodeActivationCapability { get; set; }
        public SharingCapabilities SharingCapability { get; set; }
        public string SharingAllowedDomainList { get; set; }
        public string SharingBlockedDomainList { get; set; }
        public SharingDomainRestrictionModes SharingDomainRestrictionMode { get; set; }
        public bool ShowPeoplePickerSuggestionsForGuestUsers { get; set; }
        public TeamsChannelTypeValue TeamsChannelType { get; set; }

        /// <summary>Reads the site collection into a new properties object.</summary>
        internal static SiteProperties Of(Site site, ClientRuntimeContext context)
        {
            var webs = site.AllWebs().ToList();
            var storage = site.Usage?.Storage ?? 0;
            var p = new SiteProperties
            {
                Site = site,
                Context = context,
                Url = site.Url,
                Title = site.RootWeb.Title,
                Owner = site.Owner?.Email,
                Template = site.RootWeb.WebTemplate,
                SiteId = site.Id,
                LockIssue = site.LockIssue,
                WebsCount = webs.Count,
                LastContentModifiedDate = webs.Max(w => w.LastItemModifiedDate),
                StorageUsage = storage,
                CompatibilityLevel = site.CompatibilityLevel,
                AllowSelfServiceUpgrade = site.AllowSelfServiceUpgrade,
                ExternalUserExpirationInDays = site.ExternalUserExpirationInDays,
                ShowPeoplePickerSuggestionsForGuestUsers = site.ShowPeoplePickerSuggestionsForGuestUsers,
            };
            if (site.Tag is SiteProperties stored)
                p.CopySettingsFrom(stored);
            return p;
        }

        void CopySettingsFrom(SiteProperties s)
        {
            foreach (var prop in typeof(SiteProperties).GetProperties().Where(pr => pr.CanWrite && pr.DeclaringType == typeof(SiteProperties)))
                if (prop.Name is not (nameof(Url) or nameof(Title) or nameof(Owner) or nameof(Template) or nameof(SiteId) or nameof(WebsCount) or nameof(LastContentModifiedDate) or nameof(StorageUsage) or nameof(LockIssue)))
                    prop.SetValue(this, prop.GetValue(s));
        }

        public SpoOperation Update()
        {
            var op = new SpoOperation { Context = Context };
            Context?.Enqueue(() =>
            {
                var site = Site ?? SharePointOnlineFarm.GetSite(Url) ?? throw new ServerException($"Cannot get site {Url}.", -1, "Microsoft.Online.SharePoint.Common.SpoNoSiteException");
                site.RootWeb.Title = Title;
                site.AllowSelfServiceUpgrade = AllowSelfServiceUpgrade;
                site.ExternalUserExpirationInDays = ExternalUserExpirationInDays;
                site.ShowPeoplePickerSuggestionsForGuestUsers = ShowPeoplePickerSuggestionsForGuestUsers;
                site.LockIssue = LockIssue;
                site.ReadOnly = LockState == "ReadOnly";
                site.Tag = this;
                op.IsComplete = true;
            });
            return op;
        }
    }

    public enum AppViewsPolicy { Unknown = 0, Disabled = 1, NotDisabled = 2 }

    public enum FlowsPolicy { Unknown = 0, Disabled = 1, NotDisabled = 2 }

    public enum PWAEnabledStatus { Unknown = 0, Disabled = 1, Enabled = 2 }

    public enum SandboxedCodeActivationCapabilities { Unknown = 0, Check = 1, Disabled = 2, Enabled = 3 }

    public enum TeamsChannelTypeValue { None = 0, PrivateChannel = 1, SharedChannel = 2, StandardChannel = 3 }

    public class HubSiteProperties : ClientObject
    {
        public Guid ID { get; set; }
        public Guid SiteId { get; set; }
        public string SiteUrl { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string LogoUrl { get; set; }

        public HubSiteProperties Update() => this;
    }

    public class SPOTenantInstance : ClientObject
    {
        public string DataLocation { get; set; }
        public bool IsDefaultDataLocation { get; set; }
        public string MySiteHostUrl { get; set; }
        public string RootSiteUrl { get; set; }
        public string TenantAdminUrl { get; set; }
    }

    /// <summary>The tenant of the admin site the context points at (https://name-admin.sharepoint.com).</summary>
    public class Tenant : ClientObject
    {
        internal static readonly ConcurrentDictionary<string, TenantSettings> settings = new ConcurrentDictionary<string, TenantSettings>();
        internal static readonly ConcurrentDictionary<string, HubSiteProperties> hubSites = new ConcurrentDictionary<string, HubSiteProperties>(StringComparer.OrdinalIgnoreCase);

        readonly string tenantName;
        readonly TenantSettings s;

        public Tenant(ClientRuntimeContext context)
        {
            Context = context;
            tenantName = SharePointOnlineFarm.TenantName(context.Url);
            s = settings.GetOrAdd(tenantName, _ => new TenantSettings());
        }

        /// <summary>The tenant-wide settings, kept per tenant across contexts.</summary>
        internal class TenantSettings
        {
            internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
            internal string idleSignOut = "False,00:00:00,00:00:00";
        }

        T Get<T>(string name, T fallback = default) => s.values.TryGetValue(name, out var v) ? (T)v : fallback;

        void Set<T>(string name, T value) => s.values[name] = value;

        public IList<string> AllowSelectSGsInODBListInTenant { get => Get<IList<string>>(nameof(AllowSelectSGsInODBListInTenant)); set => Set(nameof(AllowSelectSGsInODBListInTenant), value); }
        public SPOConditionalAccessPolicyType ConditionalAccessPolicy { get => Get<SPOConditionalAccessPolicyType>(nameof(ConditionalAccessPolicy)); set => Set(nameof(ConditionalAccessPolicy), value); }
        public bool CoreRequestFilesLinkEnabled { get => Get<bool>(nameof(CoreRequestFilesLinkEnabled)); set => Set(nameof(CoreRequestFilesLinkEnabled), value); }
        public int CoreRequestFilesLinkExpirationInDays { get => Get<int>(nameof(CoreRequestFilesLinkExpirationInDays)); set => Set(nameof(CoreRequestFilesLinkExpirationInDays), value); }
        public SharingPermissionType DefaultLinkPermission { get => Get<SharingPermissionType>(nameof(DefaultLinkPermission)); set => Set(nameof(DefaultLinkPermission), value); }
        public SharingLinkType DefaultSharingLinkType { get => Get<SharingLinkType>(nameof(DefaultSharingLinkType)); set => Set(nameof(DefaultSharingLinkType), value); }
        public bool EnableAutoExpirationVersionTrim { get => Get<bool>(nameof(EnableAutoExpirationVersionTrim)); private set => Set(nameof(EnableAutoExpirationVersionTrim), value); }
        public IList<string> ExcludedFileExtensionsForSyncClient { get => Get<IList<string>>(nameof(ExcludedFileExtensionsForSyncClient)); set => Set(nameof(ExcludedFileExtensionsForSyncClient), value); }
        public int ExpireVersionsAfterDays { get => Get<int>(nameof(ExpireVersionsAfterDays)); private set => Set(nameof(ExpireVersionsAfterDays), value); }
        public AnonymousLinkType FileAnonymousLinkType { get => Get<AnonymousLinkType>(nameof(FileAnonymousLinkType)); set => Set(nameof(FileAnonymousLinkType), value); }
        public AnonymousLinkType FolderAnonymousLinkType { get => Get<AnonymousLinkType>(nameof(FolderAnonymousLinkType)); set => Set(nameof(FolderAnonymousLinkType), value); }
        public string IPAddressAllowList { get => Get<string>(nameof(IPAddressAllowList)); set => Set(nameof(IPAddressAllowList), value); }
        public bool IPAddressEnforcement { get => Get<bool>(nameof(IPAddressEnforcement)); set => Set(nameof(IPAddressEnforcement), value); }
        public bool LegacyAuthProtocolsEnabled { get => Get(nameof(LegacyAuthProtocolsEnabled), true); set => Set(nameof(LegacyAuthProtocolsEnabled), value); }
        public int MajorVersionLimit { get => Get(nameof(MajorVersionLimit), 500); private set => Set(nameof(MajorVersionLimit), value); }
        /// <summary>No more permissive than the tenant's SharePoint sharing; a wider one is refused.</summary>
        public SharingCapabilities ODBSharingCapability
        {
            get => Get<SharingCapabilities>(nameof(ODBSharingCapability));
            set => Set(nameof(ODBSharingCapability), Openness(value) <= Openness(SharingCapability) ? value
                : throw new ServerException("The OneDrive sharing capability can't be more permissive than the SharePoint sharing capability.", -2147024809, "System.ArgumentException"));
        }

        static int Openness(SharingCapabilities c) => c switch
        {
            SharingCapabilities.Disabled => 0, SharingCapabilities.ExistingExternalUserSharingOnly => 1, SharingCapabilities.ExternalUserSharingOnly => 2, _ => 3
        };
        public bool OneDriveRequestFilesLinkEnabled { get => Get<bool>(nameof(OneDriveRequestFilesLinkEnabled)); set => Set(nameof(OneDriveRequestFilesLinkEnabled), value); }
        public int OneDriveRequestFilesLinkExpirationInDays { get => Get<int>(nameof(OneDriveRequestFilesLinkExpirationInDays)); set => Set(nameof(OneDriveRequestFilesLinkExpirationInDays), value); }
        public long OneDriveStorageQuota { get => Get<long>(nameof(OneDriveStorageQuota)); set => Set(nameof(OneDriveStorageQuota), value); }
        /// <summary>Kept from 30 to 3650 days; another value is refused.</summary>
        public int OrphanedPersonalSitesRetentionPeriod
        {
            get => Get(nameof(OrphanedPersonalSitesRetentionPeriod), 30);
            set => Set(nameof(OrphanedPersonalSitesRetentionPeriod), value is >= 30 and <= 3650 ? value
                : throw new ServerException("The retention period of orphaned personal sites must be between 30 and 3650 days.", -2146233086, "System.ArgumentOutOfRangeException"));
        }
        public bool PreventExternalUsersFromResharing { get => Get<bool>(nameof(PreventExternalUsersFromResharing)); set => Set(nameof(PreventExternalUsersFromResharing), value); }
        public bool PublicCdnEnabled { get => Get<bool>(nameof(PublicCdnEnabled)); set => Set(nameof(PublicCdnEnabled), value); }
        public int RequireAnonymousLinksExpireInDays { get => Get(nameof(RequireAnonymousLinksExpireInDays), -1); set => Set(nameof(RequireAnonymousLinksExpireInDays), value); }
        public double ResourceQuota { get => Get<double>(nameof(ResourceQuota)); set => Set(nameof(ResourceQuota), value); }
        public double ResourceQuotaAllocated => SharePointOnlineFarm.SitesOf(tenantName).Sum(site => site.Tag is SiteProperties p ? p.UserCodeMaximumLevel : 0);
        public string SharingAllowedDomainList { get => Get<string>(nameof(SharingAllowedDomainList)); set => Set(nameof(SharingAllowedDomainList), value); }
        public string SharingBlockedDomainList { get => Get<string>(nameof(SharingBlockedDomainList)); set => Set(nameof(SharingBlockedDomainList), value); }
        public SharingCapabilities SharingCapability { get => Get<SharingCapabilities>(nameof(SharingCapability)); set => Set(nameof(SharingCapability), value); }
        public SharingDomainRestrictionModes SharingDomainRestrictionMode { get => Get<SharingDomainRestrictionModes>(nameof(SharingDomainRestrictionMode)); set => Set(nameof(SharingDomainRestrictionMode), value); }
        public long StorageQuota { get => Get<long>(nameof(StorageQuota)); set => Set(nameof(StorageQuota), value); }
        public long StorageQuotaAllocated => SharePointOnlineFarm.SitesOf(tenantName).Sum(site => site.Tag is SiteProperties p ? p.StorageMaximumLevel : 0);

        public void Update() { }

        Site RequireSite(string url) => SharePointOnlineFarm.GetSite(url) ?? throw NoSite(url);

        SpoOperation Operation(Action action)
        {
            var op = new SpoOperation { Context = Context };
            Context.Enqueue(() =>
            {
                action();
                op.IsComplete = true;
            });
            return op;
        }

        /// <summary>Creates the site collection with its root web, the owner as site admin and the three default groups.</summary>
        public SpoOperation CreateSite(SiteCreationProperties siteCreationProperties) => Operation(() =>
        {
            var site = new Site { Url = siteCreationProperties.Url.TrimEnd('/') };
            site.RootWeb.Title = siteCreationProperties.Title;
            site.RootWeb.WebTemplate = siteCreationProperties.Template;
            site.RootWeb.Language = siteCreationProperties.Lcid;
            if (!string.IsNullOrEmpty(siteCreationProperties.Owner))
            {
                site.Owner = site.RootWeb.EnsureUser(siteCreationProperties.Owner);
                site.Owner.IsSiteAdmin = true;
            }
            foreach (var (suffix, role) in new[] { (" Owners", "Full Control"), (" Members", "Edit"), (" Visitors", "Read") })
            {
                var group = site.RootWeb.SiteGroups.Add(new GroupCreationInformation { Title = siteCreationProperties.Title + suffix });
                var bindings = new RoleDefinitionBindingCollection();
                bindings.Add(site.RootWeb.RoleDefinitions.Items.First(r => r.Name == role));
                site.RootWeb.RoleAssignments.Add(group, bindings);
            }
            site.RootWeb.AssociatedOwnerGroup = site.RootWeb.SiteGroups.Items[0];
            site.RootWeb.AssociatedMemberGroup = site.RootWeb.SiteGroups.Items[1];
            site.RootWeb.AssociatedVisitorGroup = site.RootWeb.SiteGroups.Items[2];
            if (site.Owner != null)
                site.RootWeb.AssociatedOwnerGroup.Users.AddUser(site.Owner);
            site.Tag = new SiteProperties { StorageMaximumLevel = siteCreationProperties.StorageMaximumLevel, TimeZoneId = siteCreationProperties.TimeZoneId, Lcid = siteCreationProperties.Lcid };
            SharePointOnlineFarm.AddSite(site);
        });

        public SpoOperation RemoveSite(string siteUrl) => Operation(() =>
        {
            if (!SharePointOnlineFarm.DeleteSite(siteUrl))
                RequireSite(siteUrl);
        });

        public SpoOperation RestoreDeletedSite(string siteUrl) => Operation(() =>
        {
            if (!SharePointOnlineFarm.RestoreSite(siteUrl))
                throw new ServerException($"Cannot find deleted site {siteUrl}.", -1, "Microsoft.Online.SharePoint.Common.SpoNoSiteException");
        });

        public SpoOperation RemoveDeletedSite(string siteUrl) => Operation(() =>
        {
            if (!SharePointOnlineFarm.PurgeSite(siteUrl))
                throw new ServerException($"Cannot find deleted site {siteUrl}.", -1, "Microsoft.Online.SharePoint.Common.SpoNoSiteException");
        });

        public SpoOperation ArchiveSiteByUrl(string siteUrl) => Operation(() =>
        {
            var site = RequireSite(siteUrl);
            var p = SiteProperties.Of(site, Context);
            p.Status = "Archived";
            p.LockState = "NoAccess";
            site.Tag = p;
        });

        public SpoOperation UnarchiveSiteByUrl(string siteUrl) => Operation(() =>
        {
            var site = RequireSite(siteUrl);
            var p = SiteProperties.Of(site, Context);
            p.Status = "Active";
            p.LockState = "Unlock";
            site.Tag = p;
        });

        /// <summary>A site the tenant lacks (a deleted one too) is refused when a query loads it, as the service refuses it.</summary>
        public Site GetSiteByUrl(string url)
        {
            var site = SharePointOnlineFarm.GetSite(url) ?? new Site { Url = url.TrimEnd('/'), Missing = NoSite(url) };
            site.Context ??= Context;
            return site;
        }

        public SiteProperties GetSitePropertiesByUrl(string url, bool includeDetail) => SharePointOnlineFarm.GetSite(url) is { } site
            ? SiteProperties.Of(site, Context) : new SiteProperties { Context = Context, Url = url, Missing = NoSite(url) };

        static ServerException NoSite(string url) => new ServerException($"Cannot get site {url}.", -1, "Microsoft.Online.SharePoint.Common.SpoNoSiteException");

        public DeletedSiteProperties GetDeletedSitePropertiesByUrl(string siteUrl)
        {
            var site = SharePointOnlineFarm.GetDeletedSite(siteUrl) ?? throw new ServerException($"Cannot find deleted site {siteUrl}.", -1, "Microsoft.Online.SharePoint.Common.SpoNoSiteException");
            return new DeletedSiteProperties { Context = Context, Url = site.Url, SiteId = site.Id, Status = "Recycled" };
        }

        /// <summary>Pages through the sites of the tenant, PageSize at a time, from StartIndex; personal sites only when included.</summary>
        public SPOSitePropertiesEnumerable GetSitePropertiesFromSharePointByFilters(SPOSitePropertiesEnumerableFilter speFilter)
        {
            var page = new SPOSitePropertiesEnumerable { Context = Context };
            Context.Enqueue(() =>
            {
                var all = SharePointOnlineFarm.SitesOf(tenantName)
                    .Where(site => speFilter.IncludePersonalSite == PersonalSiteFilter.Include || !new Uri(site.Url).Host.Contains("-my."))
                    .ToList();
                int.TryParse(speFilter.StartIndex, out var start);
                foreach (var site in all.Skip(start).Take(SPOSitePropertiesEnumerable.PageSize))
                    page.AddItem(SiteProperties.Of(site, Context));
                var next = start + SPOSitePropertiesEnumerable.PageSize;
                page.NextStartIndex = next < all.Count ? next : -1;
                page.NextStartIndexFromSharePoint = next < all.Count ? next.ToString() : null;
            });
            return page;
        }

        public HubSiteProperties RegisterHubSite(string siteUrl)
        {
            var site = RequireSite(siteUrl);
            var hub = hubSites.GetOrAdd(siteUrl.TrimEnd('/'), _ => new HubSiteProperties { ID = site.Id, SiteId = site.Id, SiteUrl = site.Url, Title = site.RootWeb.Title });
            hub.Context = Context;
            return hub;
        }

        public void UnregisterHubSite(string siteUrl)
        {
            Context.Enqueue(() =>
            {
                if (!hubSites.TryRemove(siteUrl.TrimEnd('/'), out _))
                    throw new ServerException($"This site is not a HubSite.");
            });
        }

        public HubSiteProperties GetHubSitePropertiesByUrl(string hubSiteUrl) =>
            hubSites.TryGetValue(hubSiteUrl.TrimEnd('/'), out var hub) ? hub : throw new ServerException($"This site is not a HubSite.");

        public void ConnectSiteToHubSiteById(string siteUrl, Guid hubSiteId) => Context.Enqueue(() =>
        {
            var site = RequireSite(siteUrl);
            if (!hubSites.Values.Any(h => h.ID == hubSiteId))
                throw new ServerException($"Hub site {hubSiteId} not found.");
            var p = SiteProperties.Of(site, Context);
            p.HubSiteId = hubSiteId;
            site.Tag = p;
        });

        public void DisconnectSiteFromHubSite(string siteUrl) => Context.Enqueue(() =>
        {
            var site = RequireSite(siteUrl);
            var p = SiteProperties.Of(site, Context);
            p.HubSiteId = Guid.Empty;
            site.Tag = p;
        });

        /// <summary>Moves the site at sourceUrl to the root (targetUrl), the old root to archiveUrl.</summary>
        public SpoOperation SwapSiteWithSmartGestureOptionForce(string sourceUrl, string targetUrl, string archiveUrl, bool includeSmartGestures, bool force) => Operation(() =>
        {
            var source = RequireSite(sourceUrl);
            var target = RequireSite(targetUrl);
            SharePointOnlineFarm.DeleteSite(sourceUrl);
            SharePointOnlineFarm.PurgeSite(sourceUrl);
            SharePointOnlineFarm.DeleteSite(targetUrl);
            SharePointOnlineFarm.PurgeSite(targetUrl);
            target.Url = archiveUrl.TrimEnd('/');
            source.Url = targetUrl.TrimEnd('/');
            SharePointOnlineFarm.AddSite(target);
            SharePointOnlineFarm.AddSite(source);
        });

        public void SetFileVersionPolicy(bool isAutoTrimEnabled, int majorVersionLimit, int expireVersionsAfterDays) => Context.Enqueue(() =>
        {
            EnableAutoExpirationVersionTrim = isAutoTrimEnabled;
            MajorVersionLimit = majorVersionLimit;
            ExpireVersionsAfterDays = expireVersionsAfterDays;
        });

        /// <summary>"Enabled,WarnAfter,SignOutAfter", as the service returns it.</summary>
        public ClientResult<string> GetIdleSessionSignOutForUnmanagedDevices()
        {
            var result = new ClientResult<string>();
            Context.Enqueue(() => result.Value = s.idleSignOut);
            return result;
        }

        public void SetIdleSessionSignOutForUnmanagedDevices(bool enabled, TimeSpan warnAfter, TimeSpan signOutAfter) =>
            Context.Enqueue(() => s.idleSignOut = $"{enabled},{warnAfter},{signOutAfter}");
    }

    public class DeletedSiteProperties : ClientObject
    {
        public string Url { get; set; }
        public Guid SiteId { get; set; }
        public string Status { get; set; }
    }
}
