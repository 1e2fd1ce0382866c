/*
 * Maps AzureApplication to its table through NHibernate's by-code API. The constructor names the
 * table, declares a two-column composite key of tenant and object id, and then registers each
 * remaining property as a column. Text-heavy properties get an explicit length of 4001, and the
 * rest take the default mapping for their property type.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class AzureApplicationMap : ClassMapping<AzureApplication>
    {
        /// <summary>
        /// This is computed once when the class is first used and then read by the constructor, so
        /// every mapping instance targets the same table.
        /// </summary>
        public static string tableName = DirectoryObject.GetTableName(typeof(AzureApplication));

        public AzureApplicationMap()
        {
            Table(tableName);
            // A row is identified by the tenant and object id pair, so one object id can appear
            // once per tenant. NHibernate compares composite identifiers through the entity's
            // Equals and GetHashCode.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.objectId);
            });

            Property(x => x.objectType);

            Property(x => x.appId);

            // A length above 4000 goes beyond the largest bounded Unicode column on SQL Server, so
            // NHibernate's SQL Server dialects emit an unbounded text type instead of the default
            // short string column.
            Property(x => x.appRoles, mapping => mapping.Length(4001));
            Property(x => x.availableToOtherTenants);
            Property(x => x.supportedAccountTypeCode);

            Property(x => x.displayName);
            Property(x => x.errorUrl);
            Property(x => x.groupMembershipClaims);
            Property(x => x.homePageUrl);
            Property(x => x.identifierUris, mapping => mapping.Length(4001));
            // Unlike the list-like columns around it, this one keeps the default length.
            Property(x => x.keyCredentials);

            Property(x => x.knownClientApplications, mapping => mapping.Length(4001));
            Property(x => x.knownClientApplicationIds, mapping => mapping.Length(4001));

            Property(x => x.logoutUrl);
            Property(x => x.oauth2AllowImplicitFlow);
            Property(x => x.oauth2AllowIdTokenImplicitFlow);

            Property(x => x.oauth2PermissionScopes, mapping => mapping.Length(4001));
            Property(x => x.oauth2RequirePostResponse);
            Property(x => x.passwordCredentials);
            Property(x => x.isFallbackPublicClient);

            Property(x => x.replyUrls, mapping => mapping.Length(4001));
            Property(x => x.requiredResourceAccess, mapping => mapping.Length(4001));
            Property(x => x.samlMetadataUrl);

            // Both timestamps use the default mapping for their property type, so their stored
            // precision follows the dialect.
            Property(x => x.deletedDateTime);
            Property(x => x.createdDateTime);

            Property(x => x.aad_isDeleted);
            Property(x => x.aad_isSoftDeleted);

            Property(x => x.addIns, mapping => mapping.Length(4001));
            Property(x => x.applicationTemplateId);
            Property(x => x.description, mapping => mapping.Length(4001));
            Property(x => x.disabledByMicrosoftStatus);
            Property(x => x.info, mapping => mapping.Length(4001));
            Property(x => x.logoUrl, mapping => mapping.Length(4001));
            Property(x => x.marketingUrl, mapping => mapping.Length(4001));
            Property(x => x.privacyStatementUrl, mapping => mapping.Length(4001));
            Property(x => x.supportUrl, mapping => mapping.Length(4001));
            Property(x => x.termsOfServiceUrl, mapping => mapping.Length(4001));
            Property(x => x.isDeviceOnlyAuthSupported);
            Property(x => x.notes, mapping => mapping.Length(4001));
            Property(x => x.optionalClaims, mapping => mapping.Length(4001));
            Property(x => x.publisherDomain);
            Property(x => x.isSignedAuthRequestRequired);
            Property(x => x.allowedWeakAlgorithms);
            Property(x => x.serviceManagementReference);
            Property(x => x.servicePrincipalLockConfiguration, mapping => mapping.Length(4001));
            // The SPLC_ columns sit beside the full servicePrincipalLockConfiguration column
            // mapped above, each as its own column with default options.
            Property(x => x.SPLC_Enabled);
            Property(x => x.SPLC_allProperties);
            Property(x => x.SPLC_credentialsWithUsageVerify);
            Property(x => x.SPLC_credentialsWithUsageSign);
            Property(x => x.SPLC_identifierUris);
            Property(x => x.SPLC_tokenEncryptionKeyId);
            Property(x => x.tags, mapping => mapping.Length(4001));
            Property(x => x.tokenEncryptionKeyId);
            Property(x => x.verifiedPublisherName);
            Property(x => x.verifiedPublisherId);
            Property(x => x.verifiedPublisherAddedDateTime);
            Property(x => x.countriesBlockedForMinors);
            Property(x => x.legalAgeGroupRule);
            Property(x => x.acceptMappedClaims);

            Property(x => x.preAuthorizedApplications, mapping => mapping.Length(4001));
            // The Ids variant gets the same 4001 length as the column it pairs with.
            Property(x => x.preAuthorizedApplicationsIds, mapping => mapping.Length(4001));
            Property(x => x.requestedAccessTokenVersion);
            Property(x => x.authorizedAppIds, mapping => mapping.Length(4001));
            Property(x => x.defaultRedirectUri);

            Property(x => x.certification, mapping => mapping.Length(4001));
            Property(x => x.isCertified);
            // The counts and flags from here to the end are plain columns. The mapping derives
            // none of them, so they hold whatever the entity carries when it is saved.
            Property(x => x.totalPermissions);
            Property(x => x.ownersCount);
            Property(x => x.totalAppRoles);
            Property(x => x.totalScopes);
            Property(x => x.webRedirectUris, mapping => mapping.Length(4001));
            Property(x => x.spaRedirectUris, mapping => mapping.Length(4001));
            Property(x => x.publicClientRedirectUris, mapping => mapping.Length(4001));
            Property(x => x.blockAzureADGraphAccess);
            Property(x => x.activeCertificatesCount);
            Property(x => x.expiredCertificatesCount);
            Property(x => x.activeSecretsCount);
            Property(x => x.expiredSecretsCount);
            Property(x => x.isExpiredAllCertificates);
            Property(x => x.isExpiredAllSecrets);
        }

    }
}
