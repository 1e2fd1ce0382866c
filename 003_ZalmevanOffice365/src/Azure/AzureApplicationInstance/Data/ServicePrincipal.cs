/*
 * Plain property bag for a service principal record: an id, directory settings such as
 * accountEnabled, the sign-in audience and single sign-on preferences, and collections of the
 * nested records defined alongside it, including app roles, permission scopes, key and password
 * credentials, add-ins and informational URLs. It holds no logic. Its value-type members are
 * nullable, so an absent value stays null rather than falling back to false, zero or an empty
 * Guid. Only id and deletedDateTime are virtual, so a subclass can override just those two.
 */
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Azure.AzureApplicationInstance.Data;

public class ServicePrincipal
{
    public virtual string id { get; set; }
    public virtual DateTime? deletedDateTime { get; set; }

    public VerifiedPublisher verifiedPublisher { get; set; }
    public Guid? tokenEncryptionKeyId { get; set; }
    public IEnumerable<string> tags { get; set; }
    public string signInAudience { get; set; }
    public bool? accountEnabled { get; set; }
    public IEnumerable<AddIn> addIns { get; set; }
    public IEnumerable<string> alternativeNames { get; set; }
    public string appDescription { get; set; }
    public string appDisplayName { get; set; }
    public string appId { get; set; }
    public string applicationTemplateId { get; set; }
    public Guid? appOwnerOrganizationId { get; set; }
    public bool? appRoleAssignmentRequired { get; set; }
    public IEnumerable<AppRole> appRoles { get; set; }
    public string description { get; set; }
    public string disabledByMicrosoftStatus { get; set; }
    public string displayName { get; set; }
    public string homepage { get; set; }
    public InformationalUrl info { get; set; }
    public IEnumerable<KeyCredential> keyCredentials { get; set; }
    public string loginUrl { get; set; }
    public string logoutUrl { get; set; }
    public string notes { get; set; }
    public IEnumerable<string> notificationEmailAddresses { get; set; }
    public IEnumerable<PermissionScope> oauth2PermissionScopes { get; set; }
    public IEnumerable<PasswordCredential> passwordCredentials { get; set; }
    public string preferredSingleSignOnMode { get; set; }
    public string preferredTokenSigningKeyThumbprint { get; set; }
    public IEnumerable<string> replyUrls { get; set; }
    public IEnumerable<ResourceSpecificPermission> resourceSpecificApplicationPermissions { get; set; }
    public SamlSingleSignOnSettings samlSingleSignOnSettings { get; set; }
    public IEnumerable<string> servicePrincipalNames { get; set; }
    public string servicePrincipalType { get; set; }
}
