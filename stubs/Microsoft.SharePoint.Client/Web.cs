// Stands in for Microsoft.SharePoint.Client (SharePoint Online CSOM object model: Site, Web, List, ListItem, users,
// groups, roles, files, folders), which is not served. Only the members the callers use; objects live in memory, in
// SharePointOnlineFarm, which keeps them across a restart (FarmState.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    public class UsageInfo : ClientObject
    {
        public long Bandwidth { get; set; }
        public long DiscussionStorage { get; set; }
        public long Hits { get; set; }
        public long Storage { get; set; }
        public double StoragePercentageUsed { get; set; }
        public long Visits { get; set; }
    }

    public class UpgradeInfo : ClientObject
    {
        public string ErrorFile { get; set; }
        public int Errors { get; set; }
        public DateTime LastUpdated { get; set; }
        public string LogFile { get; set; }
        public DateTime RequestDate { get; set; }
        public int RetryCount { get; set; }
        public DateTime StartTime { get; set; }
        public UpgradeStatus Status { get; set; }
        public UpgradeType UpgradeType { get; set; }
        public int Warnings { get; set; }
    }

    public enum UpgradeStatus { None, InProgress, Failed, Completed }

    public enum UpgradeType { Build, Version }

    public class Audit : ClientObject
    {
        public AuditMaskType AuditFlags { get; set; }

        public void Update() { }
    }

    [Flags]
    public enum AuditMaskType
    {
        None = 0, CheckOut = 1, CheckIn = 2, View = 4, Delete = 8, Update = 16, ProfileChange = 32, ChildDelete = 64,
        SchemaChange = 128, SecurityChange = 256, Undelete = 512, Workflow = 1024, Copy = 2048, Move = 4096, Search = 8192,
        All = -1
    }

    public class Feature : ClientObject
    {
        public Guid DefinitionId { get; internal set; }
    }

    public enum FeatureDefinitionScope { None, Farm, WebApplication, Site, Web }

    public class FeatureCollection : ClientObjectCollection<Feature>
    {
        public Feature Add(Guid featureId, bool force, FeatureDefinitionScope featdefScope)
        {
            var feature = Items.FirstOrDefault(f => f.DefinitionId == featureId);
            if (feature != null)
            {
                if (!force)
                    throw new ServerException($"Feature with Id '{featureId}' is already activated at this scope.");
                return feature;
            }
            return AddItem(new Feature { DefinitionId = featureId });
        }

        public void Remove(Guid featureId, bool force)
        {
            var feature = Items.FirstOrDefault(f => f.DefinitionId == featureId);
            if (feature == null && !force)
                throw new ServerException($"Feature with Id '{featureId}' is not activated at this scope.");
            if (feature != null)
                RemoveItem(feature);
        }

        /// <summary>The activated feature, or a null object (ServerObjectIsNull) when it is not active.</summary>
        public Feature GetById(Guid featureId) => Bind(Items.FirstOrDefault(f => f.DefinitionId == featureId) ?? new Feature { DefinitionId = featureId, IsNullObject = true });
    }

    public class PropertyValues : ClientObject
    {
        public Dictionary<string, object> FieldValues { get; } = new Dictionary<string, object>();

        public object this[string fieldName]
        {
            get => FieldValues.TryGetValue(fieldName, out var v) ? v : null;
            set => FieldValues[fieldName] = value;
        }
    }

    public class SensitivityLabelInfo
    {
        public string DisplayName { get; set; }
        public string Id { get; set; }
    }

    public class Site : ClientObject
    {
        public Site()
        {
            RootWeb = new Web { Site = this };
        }

        public Guid Id { get; set; } = Guid.NewGuid();
        public string Url { get; set; }
        public string ServerRelativeUrl => new Uri(Url).AbsolutePath;
        public string PrimaryUri => Url;
        public Web RootWeb { get; }
        public User Owner { get; set; }
        User secondaryContact;

        /// <summary>A site without a secondary contact answers with a null object, as the service does.</summary>
        public User SecondaryContact { get => Bind(secondaryContact ?? new User { IsNullObject = true }); set => secondaryContact = value; }
        public Guid GroupId { get; set; }
        public UsageInfo Usage { get; set; } = new UsageInfo();
        public UpgradeInfo UpgradeInfo { get; set; } = new UpgradeInfo();
        public Audit Audit { get; } = new Audit();
        public int AuditLogTrimmingRetention { get; set; }
        public bool TrimAuditLog { get; set; }
        public FeatureCollection Features { get; } = new FeatureCollection();
        public RecycleBinItemCollection RecycleBin => Bind(AllWebs().Aggregate(new RecycleBinItemCollection(), (all, w) => { all.Items.AddRange(w.RecycleBin.Items); return all; }));
        public bool AllowCreateDeclarativeWorkflow { get; set; }
        public bool AllowDesigner { get; set; }
        public bool AllowMasterPageEditing { get; set; }
        public bool AllowRevertFromTemplate { get; set; }
        public bool AllowSaveDeclarativeWorkflowAsTemplate { get; set; }
        public bool AllowSavePublishDeclarativeWorkflow { get; set; }
        public bool AllowSelfServiceUpgrade { get; set; }
        public bool AllowSelfServiceUpgradeEvaluation { get; set; }
        public bool CanUpgrade { get; set; }
        public string Classification { get; set; }
        public int CompatibilityLevel { get; set; } = 15;
        public bool DisableAppViews { get; set; }
        public bool DisableCompanyWideSharingLinks { get; set; }
        public bool DisableFlows { get; set; }
        public bool ExternalSharingTipsEnabled { get; set; }
        public int ExternalUserExpirationInDays { get; set; }
        public string LockIssue { get; set; }
        public uint MaxItemsPerThrottledOperation { get; set; } = 5000;
        public bool NeedsB2BUpgrade { get; set; }
        public bool ReadOnly { get; set; }
        public string RequiredDesignerVersion { get; set; }
        public int SandboxedCodeActivationCapability { get; set; }
        public Guid SensitivityLabel { get; set; }
        public string SensitivityLabelId { get; set; }
        public SensitivityLabelInfo SensitivityLabelInfo { get; set; } = new SensitivityLabelInfo();
        public bool ShareByEmailEnabled { get; set; }
        public bool ShareByLinkEnabled { get; set; }
        public bool ShowPeoplePickerSuggestionsForGuestUsers { get; set; }
        public bool ShowUrlStructure { get; set; }
        public string StatusBarLink { get; set; }
        public string StatusBarText { get; set; }
        public bool UIVersionConfigurationEnabled { get; set; }
        public DateTime UpgradeReminderDate { get; set; }
        public bool UpgradeScheduled { get; set; }
        public DateTime UpgradeScheduledDate { get; set; }
        public bool Upgrading { get; set; }
        public SiteVersionPolicyManager VersionPolicyForNewLibrariesTemplate { get; } = new SiteVersionPolicyManager();

        internal IEnumerable<Web> AllWebs()
        {
            var stack = new Stack<Web>();
            stack.Push(RootWeb);
            while (stack.Count > 0)
            {
                var web = stack.Pop();
                yield return web;
                foreach (var sub in web.Webs.Items)
                    stack.Push(sub);
            }
        }

        public void Update() { }

        public Web OpenWebById(Guid gWebId) => Bind(AllWebs().FirstOrDefault(w => w.Id == gWebId))
            ?? throw new ServerException("The web does not exist.", -2147024894, "System.IO.FileNotFoundException");
    }

    public class ContentType : ClientObject
    {
        public string Name { get; set; }
    }

    public class ContentTypeCollection : ClientObjectCollection<ContentType>
    {
    }

    public class SiteVersionPolicyManager : ClientObject
    {
        public int MajorVersionLimit { get; set; } = 500;
        public VersionPolicyManager VersionPolicies { get; } = new VersionPolicyManager();

        public void SetAutoExpiration()
        {
            VersionPolicies.DefaultTrimMode = VersionPolicyTrimMode.AutoExpiration;
            VersionPolicies.DefaultExpireAfterDays = 0;
        }

        public void SetExpireAfter(int majorVersionLimit, int expireAfterDays)
        {
            MajorVersionLimit = majorVersionLimit;
            VersionPolicies.DefaultTrimMode = VersionPolicyTrimMode.ExpireAfter;
            VersionPolicies.DefaultExpireAfterDays = expireAfterDays;
        }

        public void SetNoExpiration(int majorVersionLimit)
        {
            MajorVersionLimit = majorVersionLimit;
            VersionPolicies.DefaultTrimMode = VersionPolicyTrimMode.NoExpiration;
            VersionPolicies.DefaultExpireAfterDays = 0;
        }
    }

    public class VersionPolicyManager : ClientObject
    {
        public int DefaultExpireAfterDays { get; set; }
        public VersionPolicyTrimMode DefaultTrimMode { get; set; } = VersionPolicyTrimMode.NoExpiration;
    }

    public enum VersionPolicyTrimMode { AutoExpiration, ExpireAfter, NoExpiration }

    public class WebCollection : ClientObjectCollection<Web>
    {
        internal Web Parent { get; set; }

        public Web Add(WebCreationInformation parameters)
        {
            var url = Parent.Url.TrimEnd('/') + "/" + parameters.Url.Trim('/');
            if (Items.Any(w => string.Equals(w.Url, url, StringComparison.OrdinalIgnoreCase)))
                throw new ServerException($"The Web site address \"{new Uri(url).AbsolutePath}\" is already in use.");
            var web = new Web
            {
                Site = Parent.Site,
                Parent = Parent,
                Url = url,
                Title = parameters.Title,
                Description = parameters.Description,
                Language = (uint)parameters.Language,
                WebTemplate = parameters.WebTemplate,
                HasUniqueRoleAssignments = !parameters.UseSamePermissionsAsParentSite,
            };
            return AddItem(web);
        }
    }

    public class WebCreationInformation
    {
        public string Description { get; set; }
        public int Language { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public bool UseSamePermissionsAsParentSite { get; set; }
        public string WebTemplate { get; set; }
    }

    public class Web : SecurableObject
    {
        public Web()
        {
            Webs = new WebCollection { Parent = this };
            Lists = new ListCollection { ParentWeb = this };
            SiteGroups = new GroupCollection { ParentWeb = this };
            SiteUsers = new UserCollection { ParentWeb = this };
            RoleDefinitions = RoleDefinitionCollection.Defaults();
            Created = DateTime.UtcNow;
            LastItemModifiedDate = Created;
            LastItemUserModifiedDate = Created;
        }

        string url;

        public Site Site { get; internal set; }
        internal Web Parent { get; set; }
        /// <summary>The parent web; for a root web a null object (ServerObjectIsNull), as the server answers.</summary>
        public Web ParentWeb => Bind(Parent ?? new Web { IsNullObject = true });
        public string Url { get => url ?? Site?.Url; set => url = value; }
        public string ServerRelativeUrl => new Uri(Url).AbsolutePath;
        public Guid Id { get; } = Guid.NewGuid();
        public string Title { get; set; }
        public string Description { get; set; }
        public uint Language { get; set; } = 1033;
        public string WebTemplate { get; set; }
        public short Configuration { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastItemModifiedDate { get; set; }
        public DateTime LastItemUserModifiedDate { get; set; }
        public DateTime LastItemDeletedDate { get; set; }
        public RecycleBinItemCollection RecycleBin { get; } = new RecycleBinItemCollection();
        public ContentTypeCollection ContentTypes { get; } = new ContentTypeCollection();
        /// <summary>The "Site Pages" library of the web, when it has one.</summary>
        public List SitePages => Lists.Items.FirstOrDefault(l => string.Equals(l.RootFolder.Name, "SitePages", StringComparison.OrdinalIgnoreCase));
        public WebCollection Webs { get; }
        public ListCollection Lists { get; }
        public GroupCollection SiteGroups { get; }
        public UserCollection SiteUsers { get; }
        public RoleDefinitionCollection RoleDefinitions { get; }
        public FeatureCollection Features { get; } = new FeatureCollection();
        public PropertyValues AllProperties { get; } = new PropertyValues();
        public User CurrentUser => SiteUsers.Items.FirstOrDefault(u => u.IsSiteAdmin);
        public Group AssociatedMemberGroup { get; set; }
        public Group AssociatedOwnerGroup { get; set; }
        public Group AssociatedVisitorGroup { get; set; }
        public IEnumerable<int> SupportedUILanguageIds { get; set; } = new[] { 1033 };
        public bool AllowAutomaticASPXPageIndexing { get; set; }
        public bool AllowCreateDeclarativeWorkflowForCurrentUser { get; set; }
        public bool AllowDesignerForCurrentUser { get; set; }
        public bool AllowMasterPageEditingForCurrentUser { get; set; }
        public bool AllowRevertFromTemplateForCurrentUser { get; set; }
        public bool AllowRssFeeds { get; set; }
        public bool AllowSaveDeclarativeWorkflowAsTemplateForCurrentUser { get; set; }
        public bool AllowSavePublishDeclarativeWorkflowForCurrentUser { get; set; }
        public string AlternateCssUrl { get; set; }
        public Guid AppInstanceId { get; set; }
        public bool CommentsOnSitePagesDisabled { get; set; }
        public bool ContainsConfidentialInfo { get; set; }
        public string CustomMasterUrl { get; set; }
        public string DesignerDownloadUrlForCurrentUser { get; set; }
        public bool DisableAppViews { get; set; }
        public bool DisableFlows { get; set; }
        public bool DocumentLibraryCalloutOfficeWebAppPreviewersDisabled { get; set; }
        public bool EnableMinimalDownload { get; set; }
        public bool ExcludeFromOfflineClient { get; set; }
        public bool HideTitleInHeader { get; set; }
        public bool IsMultilingual { get; set; }
        public string MasterUrl { get; set; }
        public bool MembersCanShare { get; set; }
        public bool NavAudienceTargetingEnabled { get; set; }
        public bool NoCrawl { get; set; }
        public bool NotificationsInOneDriveForBusinessEnabled { get; set; }
        public bool NotificationsInSharePointEnabled { get; set; }
        public bool OverwriteTranslationsOnChange { get; set; }
        public bool PreviewFeaturesEnabled { get; set; }
        public bool QuickLaunchEnabled { get; set; }
        public bool RecycleBinEnabled { get; set; } = true;
        public string RequestAccessEmail { get; set; }
        public bool SaveSiteAsTemplateEnabled { get; set; }
        public bool ShowUrlStructureForCurrentUser { get; set; }
        public string SiteLogoDescription { get; set; }
        public string SiteLogoUrl { get; set; }
        public bool SyndicationEnabled { get; set; }
        public bool TenantTagPolicyEnabled { get; set; }
        public string ThemedCssFolderUrl { get; set; }
        public bool ThirdPartyMdmEnabled { get; set; }
        public bool TreeViewEnabled { get; set; }
        public int UIVersion { get; set; } = 15;
        public bool UIVersionConfigurationEnabled { get; set; }
        public bool UseAccessRequestDefault { get; set; }

        protected override SecurableObject ParentSecurable => Parent;

        internal override Web OwnerWeb => this;

        public void Update() { }

        public void DeleteObject()
        {
            if (Parent == null)
                throw new ServerException("The root web of a site collection can not be deleted.");
            Context?.Enqueue(() => Parent.Webs.RemoveItem(this));
        }

        public void SetUseAccessRequestDefaultAndUpdate(bool useAccessRequestDefault)
        {
            UseAccessRequestDefault = useAccessRequestDefault;
        }

        /// <summary>Finds the user by login name or e-mail among the site users, adding a site user the first time.</summary>
        public User EnsureUser(string logonName)
        {
            if (string.IsNullOrEmpty(logonName))
                throw new ArgumentNullException(nameof(logonName));
            var root = Site?.RootWeb ?? this;
            var user = root.SiteUsers.Find(logonName);
            if (user != null)
                return Bind(user);
            var login = logonName.Contains('|') ? logonName : "i:0#.f|membership|" + logonName;
            var email = logonName.Split('|').Last();
            return Bind(root.SiteUsers.AddItem(new User
            {
                Id = root.SiteUsers.NextId(),
                LoginName = login,
                Title = email,
                Email = email,
                UserPrincipalName = email,
                IsShareByEmailGuestUser = email.Contains("#ext#", StringComparison.OrdinalIgnoreCase),
            }));
        }

        public List GetList(string strUrl)
        {
            var list = AllLists().FirstOrDefault(l => string.Equals(l.RootFolder.ServerRelativeUrl.TrimEnd('/'), ToServerRelative(strUrl).TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
            return list == null ? throw new ServerException($"List '{strUrl}' does not exist at site with URL '{Url}'.", -2130575322) : Bind(list);
        }

        public File GetFileByUrl(string fileUrl) => GetFileByServerRelativeUrl(fileUrl);

        public List GetListByTitle(string title) => Lists.GetByTitle(title);

        /// <summary>The composed look last applied to the web: color palette, font scheme and background image urls.</summary>
        internal string[] AppliedTheme { get; private set; }

        /// <summary>Applies the .spcolor palette and .spfont scheme (server-relative urls of files in the web) at the next query; a missing file fails it.</summary>
        public void ApplyTheme(string colorPaletteUrl, string fontSchemeUrl, string backgroundImageUrl, bool shareGenerated)
        {
            Context?.Enqueue(() =>
            {
                foreach (var url in new[] { colorPaletteUrl, fontSchemeUrl, backgroundImageUrl }.Where(u => !string.IsNullOrEmpty(u)))
                    GetFileByServerRelativeUrl(url);
                AppliedTheme = new[] { colorPaletteUrl, fontSchemeUrl, backgroundImageUrl };
                ThemedCssFolderUrl = ServerRelativeUrl.TrimEnd('/') + "/_catalogs/theme/Themed/" + Math.Abs(string.Join("|", AppliedTheme).GetHashCode()).ToString("X8");
            });
        }

        public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl)
        {
            var path = ToServerRelative(serverRelativeUrl).TrimEnd('/');
            var folder = FindFolder(path);
            if (folder != null)
                return Bind(folder);
            // A folder the web lacks is reported when the query is sent, as the server reports it, unless a folder
            // added under it in that query made it: Folders.Add makes the missing folders of its url in their library.
            var missing = new ServerException("File Not Found.", -2147024894, "System.IO.FileNotFoundException");
            if (Context == null)
                throw missing;
            Context.Enqueue(() => { if (FindFolder(path) == null) throw missing; });
            return new Folder { Context = Context, ServerRelativeUrl = path, Make = () => MakeFolder(path) };
        }

        Folder FindFolder(string path) => AllLists().Select(l => l.RootFolder.FindFolder(path)).FirstOrDefault(f => f != null);

        /// <summary>The folder at path with the missing folders above it, in the library that holds the path; null outside a library.</summary>
        Folder MakeFolder(string path)
        {
            var folder = AllLists().Select(l => l.RootFolder).FirstOrDefault(r => path.StartsWith(r.ServerRelativeUrl.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase));
            foreach (var name in folder == null ? new string[0] : path.Substring(folder.ServerRelativeUrl.TrimEnd('/').Length).Split('/', StringSplitOptions.RemoveEmptyEntries))
                folder = folder.Folders.Add(name);
            return folder;
        }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            var path = ToServerRelative(serverRelativeUrl);
            var folderPath = path.Substring(0, Math.Max(0, path.LastIndexOf('/')));
            foreach (var list in AllLists())
            {
                var file = list.RootFolder.FindFolder(folderPath)?.Files.Items.FirstOrDefault(f => string.Equals(f.ServerRelativeUrl, path, StringComparison.OrdinalIgnoreCase));
                if (file != null)
                    return Bind(file);
            }
            throw new ServerException("File Not Found.", -2147024894, "System.IO.FileNotFoundException");
        }

        IEnumerable<List> AllLists() => Lists.Items;

        string ToServerRelative(string url) => url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? Uri.UnescapeDataString(new Uri(url).AbsolutePath) : url.StartsWith("/") ? url : ServerRelativeUrl.TrimEnd('/') + "/" + url;

        /// <summary>Shares the site or document at url with the resolved people under the role "role:&lt;id&gt;".</summary>
        public static SharingResult ShareObject(ClientRuntimeContext context, string url, string peoplePickerInput, string roleValue, int groupId,
            bool propagateAcl, bool sendEmail, bool includeAnonymousLinkInEmail, string emailSubject, string emailBody, bool useSimplifiedRoles = false)
        {
            var web = SharePointOnlineFarm.FindWeb(url);
            if (web == null)
                throw new ServerException($"No web at {url}");
            var result = new SharingResult { Context = context, Url = url };
            var kind = roleValue.Split(':').First();
            var id = int.Parse(roleValue.Split(':').Last());
            var role = kind == "role" ? web.RoleDefinitions.Items.FirstOrDefault(r => r.Id == id) : null;
            var group = kind == "group" ? web.Site.RootWeb.SiteGroups.Items.FirstOrDefault(g => g.Id == id) : null;
            if (role == null && group == null)
            {
                result.ErrorMessage = $"{roleValue} not found";
                result.StatusCode = -1;
                return result;
            }
            var logins = PeoplePicker.Keys(peoplePickerInput).ToList();
            if (logins.Count == 0)
            {
                // Nobody the people picker resolved: the service shares with no one and says so.
                result.ErrorMessage = "Please specify at least one user or group to share with.";
                result.StatusCode = -1;
                return result;
            }
            foreach (var login in logins)
            {
                var user = web.EnsureUser(login);
                if (group != null)
                    group.Users.AddUser(user);
                else
                {
                    var bindings = new RoleDefinitionBindingCollection();
                    bindings.Add(role);
                    web.RoleAssignments.Add(user, bindings);
                }
            }
            result.StatusCode = 0;
            return result;
        }
    }

    /// <summary>Reads the keys out of a people picker result (a JSON array of entities with a "Key").</summary>
    internal static class PeoplePicker
    {
        internal static IEnumerable<string> Keys(string json)
        {
            var array = Newtonsoft.Json.Linq.JArray.Parse(json);
            return array.Select(e => (string)e["Key"]).Where(k => !string.IsNullOrEmpty(k));
        }
    }
}
