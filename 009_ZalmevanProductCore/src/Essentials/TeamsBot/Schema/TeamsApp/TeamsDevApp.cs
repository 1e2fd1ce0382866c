/*
 * Models an app record that Newtonsoft maps to and from JSON, along with four helper classes it
 * refers to: User, LocalizationInfo, Bot and StaticTab. Every TeamsDevApp property carries a
 * JsonProperty key, while the helper classes carry none, so Newtonsoft matches their properties by
 * name, case-insensitively when reading. Many members are typed object or List<object>, so their
 * JSON keeps no fixed shape: objects and arrays arrive as JToken values and primitives as boxed
 * values. Non-nullable DateTime, Guid and bool properties keep their defaults when the key is
 * absent.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp
{
    /// <summary>
    /// Each key is fixed by its attribute, so renaming a C# property here leaves the JSON mapping
    /// unchanged, while editing a key string changes which JSON member fills the property.
    /// </summary>
    public class TeamsDevApp
    {
        [JsonProperty("teamsAppId")]
        public string TeamsAppId { get; set; }

        [JsonProperty("tenantId")]
        public string TenantId { get; set; }

        [JsonProperty("ownerAadId")]
        public string OwnerAadId { get; set; }

        /// <summary>
        /// Elements bind to the User class below, which has no attributes, so its members match
        /// JSON by name.
        /// </summary>
        [JsonProperty("userList")]
        public List<User> UserList { get; set; }

        /// <summary>
        /// Typed object, so a JSON object here stays a JObject and must be cast or queried before
        /// use; the other object-typed members below behave the same way.
        /// </summary>
        [JsonProperty("userAppSettings")]
        public object UserAppSettings { get; set; }

        [JsonProperty("environments")]
        public object Environments { get; set; }

        [JsonProperty("globalEnvironmentProperties")]
        public object GlobalEnvironmentProperties { get; set; }

        /// <summary>
        /// DateTime is not nullable, so a missing createdAt leaves DateTime.MinValue and a JSON
        /// null fails deserialization.
        /// </summary>
        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// The same default and null rules as createdAt apply here.
        /// </summary>
        [JsonProperty("updatedAt")]
        public DateTime UpdatedAt { get; set; }

        [JsonProperty("appId")]
        public string AppId { get; set; }

        [JsonProperty("appName")]
        public string AppName { get; set; }

        [JsonProperty("appStudioVersion")]
        public string AppStudioVersion { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("manifestVersion")]
        public string ManifestVersion { get; set; }

        [JsonProperty("packageName")]
        public string PackageName { get; set; }

        [JsonProperty("shortName")]
        public string ShortName { get; set; }

        [JsonProperty("longName")]
        public string LongName { get; set; }

        [JsonProperty("developerName")]
        public string DeveloperName { get; set; }

        [JsonProperty("websiteUrl")]
        public string WebsiteUrl { get; set; }

        [JsonProperty("privacyUrl")]
        public string PrivacyUrl { get; set; }

        [JsonProperty("termsOfUseUrl")]
        public string TermsOfUseUrl { get; set; }

        [JsonProperty("mpnId")]
        public string MpnId { get; set; }

        [JsonProperty("shortDescription")]
        public string ShortDescription { get; set; }

        [JsonProperty("longDescription")]
        public string LongDescription { get; set; }

        [JsonProperty("colorIcon")]
        public string ColorIcon { get; set; }

        [JsonProperty("outlineIcon")]
        public string OutlineIcon { get; set; }

        [JsonProperty("accentColor")]
        public string AccentColor { get; set; }

        /// <summary>
        /// List&lt;object&gt; keeps each element in whatever form Newtonsoft produces for it, so
        /// neither this list nor the other untyped lists check their item types.
        /// </summary>
        [JsonProperty("configurableTabs")]
        public List<object> ConfigurableTabs { get; set; }

        /// <summary>
        /// Unlike the untyped lists around it, staticTabs and bots bind to StaticTab and Bot, so
        /// their elements must fit those classes' property types or deserialization throws.
        /// </summary>
        [JsonProperty("staticTabs")]
        public List<StaticTab> StaticTabs { get; set; }

        [JsonProperty("bots")]
        public List<Bot> Bots { get; set; }

        [JsonProperty("connectors")]
        public List<object> Connectors { get; set; }

        [JsonProperty("subscriptionOffer")]
        public object SubscriptionOffer { get; set; }

        [JsonProperty("graphConnector")]
        public object GraphConnector { get; set; }

        [JsonProperty("messagingExtensions")]
        public List<object> MessagingExtensions { get; set; }

        [JsonProperty("validDomains")]
        public List<object> ValidDomains { get; set; }

        [JsonProperty("appStudioChecklistChecked")]
        public List<object> AppStudioChecklistChecked { get; set; }

        [JsonProperty("webApplicationInfoId")]
        public string WebApplicationInfoId { get; set; }

        [JsonProperty("webApplicationInfoResource")]
        public string WebApplicationInfoResource { get; set; }

        [JsonProperty("devicePermissions")]
        public List<object> DevicePermissions { get; set; }

        [JsonProperty("applicationPermissions")]
        public List<object> ApplicationPermissions { get; set; }

        /// <summary>
        /// A plain bool, so an absent key reads as false, the same as an explicit false.
        /// </summary>
        [JsonProperty("showLoadingIndicator")]
        public bool ShowLoadingIndicator { get; set; }

        [JsonProperty("isFullScreen")]
        public bool IsFullScreen { get; set; }

        [JsonProperty("isPublic")]
        public bool IsPublic { get; set; }

        /// <summary>
        /// The C# name IsAppIOSAcquirable differs in casing from the key isAppIosAcquirable, and
        /// the attribute links them.
        /// </summary>
        [JsonProperty("isAppIosAcquirable")]
        public object IsAppIOSAcquirable { get; set; }

        [JsonProperty("defaultInstallScope")]
        public object DefaultInstallScope { get; set; }

        [JsonProperty("defaultGroupCapability")]
        public object DefaultGroupCapability { get; set; }

        [JsonProperty("configurableProperties")]
        public List<object> ConfigurableProperties { get; set; }

        [JsonProperty("meetingExtensionDefinition")]
        public object MeetingExtensionDefinition { get; set; }

        /// <summary>
        /// These flag-like members are typed object, so a JSON true arrives as a boxed bool and a
        /// JSON null as null. An unboxing cast such as (bool) throws on the null case.
        /// </summary>
        [JsonProperty("isTeamsOwned")]
        public object IsTeamsOwned { get; set; }

        [JsonProperty("isBlockable")]
        public object IsBlockable { get; set; }

        [JsonProperty("isCoreApp")]
        public object IsCoreApp { get; set; }

        [JsonProperty("isPinnable")]
        public object IsPinnable { get; set; }

        [JsonProperty("isFullTrust")]
        public object IsFullTrust { get; set; }

        [JsonProperty("isTenantConfigurable")]
        public object IsTenantConfigurable { get; set; }

        [JsonProperty("supportedTenantRegions")]
        public List<object> SupportedTenantRegions { get; set; }

        [JsonProperty("applicableLicenseCategories")]
        public List<object> ApplicableLicenseCategories { get; set; }

        [JsonProperty("restrictedTenantTypes")]
        public List<object> RestrictedTenantTypes { get; set; }

        [JsonProperty("screenshotUrls")]
        public List<object> ScreenshotUrls { get; set; }

        [JsonProperty("keywords")]
        public List<object> Keywords { get; set; }

        [JsonProperty("videoUrl")]
        public object VideoUrl { get; set; }

        [JsonProperty("categories")]
        public List<object> Categories { get; set; }

        [JsonProperty("disabledScopes")]
        public List<object> DisabledScopes { get; set; }

        [JsonProperty("thirdPartyNoticesUrl")]
        public object ThirdPartyNoticesUrl { get; set; }

        [JsonProperty("mobileModules")]
        public List<object> MobileModules { get; set; }

        [JsonProperty("isPreinstallable")]
        public object IsPreinstallable { get; set; }

        [JsonProperty("activities")]
        public List<object> Activities { get; set; }

        [JsonProperty("hostedCapabilities")]
        public List<object> HostedCapabilities { get; set; }

        [JsonProperty("supportsChannelFeatures")]
        public string SupportsChannelFeatures { get; set; }

        [JsonProperty("validTrouterPaths")]
        public List<object> ValidTrouterPaths { get; set; }

        [JsonProperty("industries")]
        public List<object> Industries { get; set; }

        [JsonProperty("appCatalogExtension")]
        public object AppCatalogExtension { get; set; }

        [JsonProperty("authorization")]
        public object Authorization { get; set; }

        [JsonProperty("supportedChannelTypes")]
        public List<object> SupportedChannelTypes { get; set; }

        [JsonProperty("defaultBlockUntilAdminAction")]
        public object DefaultBlockUntilAdminAction { get; set; }

        [JsonProperty("publisherDocsUrl")]
        public object PublisherDocsUrl { get; set; }

        [JsonProperty("scopeConstraints")]
        public object ScopeConstraints { get; set; }

        [JsonProperty("actions")]
        public object Actions { get; set; }

        [JsonProperty("hasPreviewFeature")]
        public bool HasPreviewFeature { get; set; }

        /// <summary>
        /// Binds to the LocalizationInfo class below, whose Languages list is untyped like the
        /// others.
        /// </summary>
        [JsonProperty("localizationInfo")]
        public LocalizationInfo LocalizationInfo { get; set; }
    }

    /// <summary>
    /// With no attributes, JSON members match these names case-insensitively when read and are
    /// written with the C# casing unless the serializer settings say otherwise.
    /// </summary>
    public class User
    {
        public string TenantId { get; set; }

        public string AadId { get; set; }

        public string DisplayName { get; set; }

        public string UserPrincipalName { get; set; }

        /// <summary>
        /// A plain bool, so an absent key means false.
        /// </summary>
        public bool IsAdministrator { get; set; }
    }

    /// <summary>
    /// Languages is untyped, so each entry keeps its raw JSON form.
    /// </summary>
    public class LocalizationInfo
    {
        public string DefaultLanguageTag { get; set; }

        public List<object> Languages { get; set; }
    }

    /// <summary>
    /// ObjectId is a string here, while StaticTab.ObjectId is a Guid, so the two accept different
    /// inputs.
    /// </summary>
    public class Bot
    {
        public string ObjectId { get; set; }

        public string BotId { get; set; }

        public string Name { get; set; }

        public bool NeedsChannelSelector { get; set; }

        public bool IsNotificationOnly { get; set; }

        public bool SupportsFiles { get; set; }

        public bool SupportsCalling { get; set; }

        public bool SupportsVideo { get; set; }

        /// <summary>
        /// Scopes and the three command lists hold strings, so a JSON array of objects in any of
        /// them fails to bind.
        /// </summary>
        public List<string> Scopes { get; set; }

        public List<string> TeamCommands { get; set; }

        public List<string> PersonalCommands { get; set; }

        public List<string> GroupChatCommands { get; set; }
    }

    public class StaticTab
    {
        /// <summary>
        /// The JSON string must parse as a GUID or deserialization throws, and an absent key leaves
        /// Guid.Empty.
        /// </summary>
        public Guid ObjectId { get; set; }

        public string EntityId { get; set; }

        public string Name { get; set; }

        public string ContentUrl { get; set; }

        public string WebsiteUrl { get; set; }

        public List<string> Scopes { get; set; }

        public List<string> Context { get; set; }

        /// <summary>
        /// Order and DisplayInNonGeneralChannel are nullable, so an absent key stays null and
        /// remains distinguishable from 0 or false, unlike the plain bools in Bot.
        /// </summary>
        public int? Order { get; set; }

        public bool? DisplayInNonGeneralChannel { get; set; }

        public List<string> ContainerAppIds { get; set; }

        public string SearchUrl { get; set; }

        public string ContentBotId { get; set; }

        public string SupportedPlatform { get; set; }
    }
}
