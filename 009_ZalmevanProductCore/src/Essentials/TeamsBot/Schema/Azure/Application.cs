/*
 * Models an application registration as plain property bags for JSON mapping, with nested types
 * for its API, public client, web, SPA and publisher settings. Many collection members are
 * List<object>, so their elements stay untyped after deserializing. No member validates or derives
 * anything; the only logic is in the two constructors.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Azure
{
    public class Application
    {
        public string ODataContext { get; set; }
        public string Id { get; set; }
        public string ObjectId { get; set; }
        /// <summary>
        /// Nullable, so a missing value stays null; CreatedDateTime below is not nullable and stays
        /// DateTime.MinValue when absent.
        /// </summary>
        public DateTime? DeletedDateTime { get; set; }
        public string AppId { get; set; }
        public string ApplicationTemplateId { get; set; }
        public string DisabledByMicrosoftStatus { get; set; }
        public DateTime CreatedDateTime { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string GroupMembershipClaims { get; set; }
        public List<string> IdentifierUris { get; set; }
        public string IsDeviceOnlyAuthSupported { get; set; }
        public string IsFallbackPublicClient { get; set; }
        public string Notes { get; set; }
        public string PublisherDomain { get; set; }
        public string SignInAudience { get; set; }
        public List<string> Tags { get; set; }
        public string TokenEncryptionKeyId { get; set; }
        public string SamlMetadataUrl { get; set; }
        public string DefaultRedirectUri { get; set; }
        public string Certification { get; set; }
        public string OptionalClaims { get; set; }
        public string ServicePrincipalLockConfiguration { get; set; }
        public string RequestSignatureVerification { get; set; }
        public List<object> AddIns { get; set; }
        public Api Api { get; set; }
        public List<object> AppRoles { get; set; }
        public Info Info { get; set; }
        public List<KeyCredential> KeyCredentials { get; set; }
        public ParentalControlSettings ParentalControlSettings { get; set; }
        public List<PasswordCredential> PasswordCredentials { get; set; }
        public PublicClient PublicClient { get; set; }
        public List<object> RequiredResourceAccess { get; set; }
        public VerifiedPublisher VerifiedPublisher { get; set; }
        public Web Web { get; set; }
        public Spa Spa { get; set; }

        /// <summary>
        /// Sets only DisplayName; every other member keeps its default of null, false or zero, so
        /// callers building a new registration must fill in the rest.
        /// </summary>
        public Application(string displayName)
        {
            this.DisplayName=displayName;
        }

        /// <summary>
        /// Parameterless form, which lets a serializer or object initializer create an instance
        /// with every member left at its default.
        /// </summary>
        public Application()
        {
        }
    }

    public class Api
    {
        public string AcceptMappedClaims { get; set; }
        public List<object> KnownClientApplications { get; set; }
        /// <summary>
        /// Value type, so an absent version reads as 0 rather than null.
        /// </summary>
        public int RequestedAccessTokenVersion { get; set; }
        public List<object> Oauth2PermissionScopes { get; set; }
        public List<object> PreAuthorizedApplications { get; set; }
    }

    /// <summary>
    /// Has no members, so each key credential keeps only its presence in the list; any fields in
    /// the source data are dropped when mapped onto it.
    /// </summary>
    public class KeyCredential
    {
    }

    public class ParentalControlSettings
    {
        public List<object> CountriesBlockedForMinors { get; set; }
        public string LegalAgeGroupRule { get; set; }
    }

    public class PublicClient
    {
        public List<object> RedirectUris { get; set; }
    }

    public class VerifiedPublisher
    {
        public string DisplayName { get; set; }
        public string VerifiedPublisherId { get; set; }
        /// <summary>
        /// Nullable, so a publisher with no added date keeps null.
        /// </summary>
        public DateTime? AddedDateTime { get; set; }
    }

    public class Web
    {
        public string HomePageUrl { get; set; }
        public string LogoutUrl { get; set; }
        public List<string> RedirectUris { get; set; }
        public ImplicitGrantSettings ImplicitGrantSettings { get; set; }
        public List<object> RedirectUriSettings { get; set; }
    }

    public class ImplicitGrantSettings
    {
        /// <summary>
        /// Both flags are plain bools, so a missing value reads as false.
        /// </summary>
        public bool EnableAccessTokenIssuance { get; set; }
        public bool EnableIdTokenIssuance { get; set; }
    }

    public class Spa
    {
        public List<object> RedirectUris { get; set; }
    }

    /// <summary>
    /// Holds on-premises publishing URLs and flags; each bool defaults to false when not set.
    /// </summary>
    public class OnPremisesPublishing
    {
        public string ExternalAuthenticationType { get; set; }
        public string InternalUrl { get; set; }
        public string ExternalUrl { get; set; }
        public bool IsHttpOnlyCookieEnabled { get; set; }
        public bool IsOnPremPublishingEnabled { get; set; }
        public bool IsPersistentCookieEnabled { get; set; }
        public bool IsSecureCookieEnabled { get; set; }
        public bool IsStateSessionEnabled { get; set; }
        public bool IsTranslateHostHeaderEnabled { get; set; }
        public bool IsTranslateLinksInBodyEnabled { get; set; }
    }
}
