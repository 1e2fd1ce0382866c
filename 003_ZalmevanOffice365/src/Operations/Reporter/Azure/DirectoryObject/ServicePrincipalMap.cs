/*
 * Maps the ServicePrincipal entity to a relational table with NHibernate's mapping-by-code API.
 * The table name comes from a shared helper on DirectoryObject, and rows are keyed by the tenant
 * and object identifiers together. Every other member is mapped as a single column. Many members
 * get a declared length of 4001, and three role flag members are stored through a bit-array custom
 * user type in varbit columns. NHibernate reads this configuration when the mapping class is
 * instantiated and added to its model.
 */
using Zalmevan.ProductCore.Essentials.CustomUserTypes;
using BitArrayCustomUserType = Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Office365.Configurations;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class ServicePrincipalMap : ClassMapping<ServicePrincipal>
    {
        /// <summary>
        /// Computed once, when the class is first touched, from the entity type. The table name
        /// therefore follows whatever naming DirectoryObject.GetTableName applies to
        /// ServicePrincipal, and the constructor below uses it.
        /// </summary>
        public static string tableName = DirectoryObject.GetTableName(typeof(ServicePrincipal));
        public ServicePrincipalMap()
        {
            Table(tableName);
            // The key is the pair of tenantId and objectId, so the same objectId seen under two
            // tenants becomes two separate rows. A composite key declared this way is compared
            // through the entity's own Equals and GetHashCode.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.objectId);
            });
            Property(x => x.accountEnabled);
            Property(x => x.appDisplayName);
            Property(x => x.appId);
            Property(x => x.appOwnerTenantId);
            Property(x => x.appRoleAssignmentRequired);
            // These members are given an explicit length of 4001 instead of the length NHibernate
            // would otherwise assume. That length drives the column size used for schema
            // generation and parameter sizing.
            Property(x => x.appRoles, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.displayName);
            Property(x => x.homepage);
            Property(x => x.keyCredentials);
            Property(x => x.logoutUrl);
            Property(x => x.oauth2Permissions, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.passwordCredentials);
            Property(x => x.preferredTokenSigningKeyThumbprint);
            Property(x => x.publisherName);
            Property(x => x.replyUrls, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.samlMetadataUrl);
            Property(x => x.servicePrincipalNames, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.tags, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.appRoleAssignedTo);
            Property(x => x.appRoleAssignments, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.oauth2PermissionGrants, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.objectType);
            Property(x => x.deletionTimestamp);
            Property(x => x.createdDateTime);
            Property(x => x.appDescription, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.addIns, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.alternativeNames, mapping =>{
                mapping.Length(4001);
            });
            Property(x => x.resourceSpecificApplicationPermissions, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.signInAudience);
            Property(x => x.availableToOtherTenants);
            Property(x => x.loginUrl);
            Property(x => x.preferredSingleSignOnMode);
            Property(x => x.notificationEmailAddresses, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.deviceManagementAppType);
            Property(x => x.applicationTemplateId);
            Property(x => x.description, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.disabledByMicrosoftStatus);
            Property(x => x.isAuthorizationServiceEnabled);
            Property(x => x.isManagementRestricted);
            Property(x => x.notes, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.preferredTokenSigningKeyEndDateTime);
            Property(x => x.samlSLOBindingType);
            Property(x => x.tokenEncryptionKeyId);
            Property(x => x.samlSingleSignOnSettings, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.samlSSORelayState);
            Property(x => x.verifiedPublisher, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.verifiedPublisherName);
            Property(x => x.verifiedPublisherId);
            Property(x => x.verifiedPublisherAddedDateTime);
            Property(x => x.aad_isDeleted);
            Property(x => x.aad_isSoftDeleted);
            Property(x => x.customSecurityAttributes, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.info, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.logoUrl, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.marketingUrl, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.privacyStatementUrl, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.supportUrl, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.termsOfServiceUrl, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.servicePrincipalType);
            Property(x => x.applicationType);
            Property(x => x.ownersCount);
            Property(x => x.memberOf);
            Property(x => x.supportedAccountTypeCode);
            Property(x => x.ownerOf);
            Property(x => x.totalAppRoles);
            Property(x => x.totalScopes);
            Property(x => x.appGuid);
            // Each property expression must name the member exactly as it is declared on
            // ServicePrincipal, so the spelling here has to match the entity class rather than be
            // corrected.
            Property(x => x.servicePrinicpalClassification);

            // The Class parameter tells the custom user type which bit-array wrapper to build,
            // passed as an assembly-qualified name so it can be resolved by type name at runtime.
            // The varbit SqlType sets the column type used when the schema is generated.
            Property(x => x.roleFlags, mapping =>
            {
                mapping.Type<BitArrayCustomUserType.BitArrayUserType>(new { 
                    Class = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName,
                });
                mapping.Column(col => col.SqlType("varbit"));
            });
            // This has the same configuration as roleFlags, so all three flag columns share one
            // wrapper type and one column type. Changing the wrapper for one of them without the
            // others would make them store values differently.
            Property(x => x.managementRoleFlags, mapping =>
            {
                mapping.Type<BitArrayCustomUserType.BitArrayUserType>(new
                {
                    Class = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName,
                });
                mapping.Column(col => col.SqlType("varbit"));
            });
            Property(x => x.nonManagementRoleFlags, mapping =>
            {
                mapping.Type<BitArrayCustomUserType.BitArrayUserType>(new
                {
                    Class = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName,
                });
                mapping.Column(col => col.SqlType("varbit"));
            });
            // This is the last column mapped. Like the other plain Property calls, it sets no
            // explicit length or SQL type here.
            Property(x => x.createdMonth);
        }
    }
}
